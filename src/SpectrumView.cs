/*
 * Draws an amplitude spectrum for three channels taken from a shared WaveformBuffer. Update must
 * run before painting to refresh the data. It copies the newest FftSize samples of each channel,
 * removes the mean, applies a Hann window and runs an in-place radix-2 FFT. It then stores scaled
 * magnitudes and one peak per channel. Draw only reads those stored results. It picks a vertical
 * range from the shared, fixed or auto settings and renders the grid, traces and legend, plus a
 * waiting hint when no valid spectrum exists. Changing FftSize clears the cached state so that the
 * next Update rebuilds the work buffers.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Collect
{
    // 频谱面板。
    //
    // 取 WaveformBuffer 中最新的 FftSize 点（默认 8192 点）X/Y/Z 三路采样，
    // 去均值、加汉宁窗后做 FFT，画出幅值谱并在图例中标出各路峰值。
    //
    // 三路共用一份 FFT 工作区(_samples/_re/_im/_window)，逐路顺序计算。
    public sealed class SpectrumView : Control
    {
        // 主题色；X/Y/Z 曲线颜色取自 WaveformView.TraceColor
        private static readonly Color PlotBack = Color.FromArgb(16, 20, 24);
        private static readonly Color GridColor = Color.FromArgb(44, 52, 60);
        private static readonly Color AxisColor = Color.FromArgb(150, 160, 170);
        private static readonly Color TextColor = Color.FromArgb(205, 212, 220);
        private static readonly Color WarnColor = Color.FromArgb(255, 190, 80);
        private static readonly string[] ChannelNames = { "X", "Y", "Z" };
        private static readonly Pen[] TracePens =
        {
            new Pen(WaveformView.TraceColor(0), 1.1f),
            new Pen(WaveformView.TraceColor(1), 1.1f),
            new Pen(WaveformView.TraceColor(2), 1.1f),
        };
        private static readonly Pen GridPen = new Pen(GridColor, 1f);
        private static readonly Pen AxisPen = new Pen(Color.FromArgb(90, 100, 110), 1f);
        private static readonly Font LegendFont = new Font("Consolas", 9f);

        private const int PadLeft = 64;
        private const int PadTop = 10;
        private const int PadRight = 14;
        private const int PadBottom = 36;

        /// <summary>
        /// Per-channel arrays are indexed 0 = X, 1 = Y, 2 = Z; visibility affects drawing and the
        /// auto range, not the computation.
        /// </summary>
        private readonly bool[] _visible = { true, true, true };
        private readonly float[][] _spectrum = new float[3][];
        private readonly double[] _peakFreq = new double[3];
        private readonly double[] _peakAmp = new double[3];

        private int _fftSize = 8192;
        private int _binCount;
        /// <summary>
        /// -1 can never equal a sample total, so the first Update always computes.
        /// </summary>
        private long _lastTotalSamples = -1;
        /// <summary>
        /// NaN means that no auto range has been chosen yet; ComputeRange seeds it from the next
        /// peak.
        /// </summary>
        private double _autoMax = double.NaN;

        // FFT 工作区
        private int _tableSize;
        private double[] _twiddleRe, _twiddleIm;
        private double[] _window;
        private double _windowSum;
        private float[] _samples;
        private double[] _re, _im;
        private PointF[] _points;
        private int _availableSamples;
        private bool _valid;

        public SpectrumView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = PlotBack;
            DoubleBuffered = true;
            AutoScale = true;
        }

        public WaveformBuffer Buffer { get; set; }
        public int SampleRate { get; set; }

        public int FftSize
        {
            get { return _fftSize; }
            set
            {
                // Rounded up to a power of two with a floor of 256, as the radix-2 FFT needs: 100
                // becomes 256, 1000 becomes 1024, 8192 stays.
                int n = value < 256 ? 256 : value;
                int p = 1;
                while (p < n) { p <<= 1; }
                n = p;
                if (n == _fftSize) { return; }
                _fftSize = n;
                _lastTotalSamples = -1;
                _valid = false;
                _autoMax = double.NaN;
                // Zeroing _binCount makes EnsureBuffers reallocate the work arrays for the new
                // size on the next Update.
                _binCount = 0;
            }
        }

        public double ValueScale { get; set; }
        public string UnitName { get; set; }

        // 多路共用量程：由外部统一设置，X/Y/Z 才互相可比
        public bool UseSharedRange { get; set; }
        public double SharedYMin { get; set; }
        public double SharedYMax { get; set; }
        public void SetSharedRange(double yMin, double yMax) { SharedYMin = yMin; SharedYMax = yMax; }

        public bool AutoScale { get; set; }
        public double FixedYMin { get; set; }
        public double FixedYMax { get; set; }

        public bool HasData { get { return _valid; } }
        public long UpdateCount { get; private set; }

        /// <summary>
        /// Width of one FFT bin, e.g. 25600 Hz / 8192 = 3.125 Hz.
        /// </summary>
        public double FrequencyResolution { get { return SampleRate > 0 ? (double)SampleRate / _fftSize : 0; } }
        public double MaxFrequency { get { return SampleRate / 2.0; } }

        public double PeakFrequency(int channel) { return channel < 0 || channel >= 3 ? 0 : _peakFreq[channel]; }
        public double PeakAmplitude(int channel) { return channel < 0 || channel >= 3 ? 0 : _peakAmp[channel]; }
        public bool IsChannelVisible(int channel) { return channel >= 0 && channel < 3 && _visible[channel]; }
        public void SetChannelVisible(int channel, bool visible) { if (channel >= 0 && channel < 3) { _visible[channel] = visible; } }
        public void ResetRange() { _autoMax = double.NaN; }

        public void Update(bool force)
        {
            WaveformBuffer buffer = Buffer;
            if (buffer == null) { _valid = false; return; }

            int n = _fftSize;
            int available = buffer.Count;
            _availableSamples = available;
            // With too few samples buffered the view shows the hint, which uses _availableSamples
            // stored just above.
            if (available < n) { _valid = false; return; }

            long total = buffer.TotalSamples;
            // An unchanged total means no samples were appended, so the previous spectrum is kept
            // unless force is set.
            if (!force && total == _lastTotalSamples) { return; }
            _lastTotalSamples = total;

            EnsureBuffers(n);
            bool ok = true;
            for (int ch = 0; ch < 3; ch++)
            {
                // A short copy marks the whole update invalid; channels after it keep their old
                // spectra and peaks.
                if (buffer.CopyLatest(ch, n, _samples) < n) { ok = false; break; }

                double mean = 0;
                for (int i = 0; i < n; i++) { mean += _samples[i]; }
                mean /= n;
                // Removing the mean keeps a DC offset out of the low bins, and the window tapers
                // both ends of the block before the transform.
                for (int i = 0; i < n; i++) { _re[i] = (_samples[i] - mean) * _window[i]; _im[i] = 0; }

                Fft(_re, _im, n);

                // Doubling and dividing by the window sum turns a one-sided magnitude into sine
                // amplitude: a bin-centred sine of amplitude A gives about A·n/4, times 2/(n/2)
                // gives A. ValueScale then converts raw counts to units, and 0 is treated as 1.
                double scale = 2.0 * (ValueScale == 0 ? 1 : ValueScale) / _windowSum;
                float[] spectrum = _spectrum[ch];
                // Only bins 0 to n/2 are kept, e.g. 4097 bins for n = 8192.
                for (int k = 0; k < _binCount; k++)
                {
                    double mag = Math.Sqrt(_re[k] * _re[k] + _im[k] * _im[k]) * scale;
                    spectrum[k] = (float)mag;
                }

                double best = 0;
                int bestBin = 0;
                // Starts at bin 1 so the DC bin is never chosen; if every bin is zero, bestBin
                // stays 0 and the peak reads 0 at 0 Hz.
                for (int k = 1; k < _binCount; k++)
                {
                    if (spectrum[k] > best) { best = spectrum[k]; bestBin = k; }
                }
                // 峰值幅值取相邻三个频点幅值之和的一半
                if (bestBin > 0 && bestBin + 1 < _binCount)
                {
                    // With the Hann window a bin-centred sine shows A/2, A, A/2 in these three
                    // bins, so half their sum gives A back, e.g. 0.5 + 1 + 0.5 → 1.
                    double alpha = spectrum[bestBin - 1], beta = spectrum[bestBin], gamma = spectrum[bestBin + 1];
                    best = 0.5 * (alpha + beta + gamma);
                }
                _peakAmp[ch] = best;
                // Bin index to hertz, e.g. bin 32 at 25600 Hz with n = 8192 gives 100 Hz.
                _peakFreq[ch] = (double)bestBin * SampleRate / n;
            }
            _valid = ok;
            if (ok) { UpdateCount++; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Draw(e.Graphics, Width, Height);
        }

        public void Draw(Graphics g, int width, int height)
        {
            g.Clear(PlotBack);
            g.SmoothingMode = SmoothingMode.None;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The plot area never shrinks below 30×30 pixels, even on a tiny control.
            Rectangle plot = new Rectangle(PadLeft, PadTop, Math.Max(30, width - PadLeft - PadRight), Math.Max(30, height - PadTop - PadBottom));
            // Guards the frequency scaling against division by zero when SampleRate is 0.
            double maxFrequency = Math.Max(1, MaxFrequency);
            double yMin, yMax;
            ComputeRange(out yMin, out yMax);

            DrawGrid(g, plot, maxFrequency, yMin, yMax);

            if (_valid && _binCount > 0)
            {
                EnsurePointBuffer(plot.Width);
                // Clipping keeps values above yMax from drawing over the axes; the state is
                // restored before the border and legend are drawn.
                GraphicsState saved = g.Save();
                g.SetClip(plot);
                for (int i = 0; i < 3; i++) { DrawTrace(g, plot, i, yMin, yMax); }
                g.Restore(saved);
            }
            g.DrawRectangle(AxisPen, plot.Left, plot.Top, plot.Width - 1, plot.Height - 1);
            DrawLegend(g, plot);
            if (!_valid) { DrawHint(g, plot); }
        }

        // ---------- 数据准备 ----------

        private void EnsureBuffers(int n)
        {
            // FftSize 改变时 _binCount 被清零，据此重建工作区
            if (_binCount == n / 2 + 1) { return; }
            // A real input of n points has n/2 + 1 distinct bins.
            _binCount = n / 2 + 1;
            for (int i = 0; i < 3; i++) { _spectrum[i] = new float[_binCount]; }
            _window = new double[n];
            _windowSum = 0;
            // Periodic Hann form (divided by n, not n − 1), so the cosine terms cancel and
            // _windowSum is exactly n/2, e.g. 4096 for n = 8192.
            for (int i = 0; i < n; i++) { _window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n); _windowSum += _window[i]; }
            _samples = new float[n]; _re = new double[n]; _im = new double[n];
            EnsureTwiddle(n);
            // A new size changes the magnitudes, so the old auto range no longer applies.
            _autoMax = double.NaN;
        }

        private void EnsurePointBuffer(int plotWidth)
        {
            // One point per pixel column, with a small margin and a floor of 16.
            int need = Math.Max(16, plotWidth + 2);
            if (_points == null || _points.Length < need) { _points = new PointF[need]; }
        }

        // 旋转因子表：e^{-j2πk/N}, k = 0 ... N/2-1
        private void EnsureTwiddle(int n)
        {
            // The tables are kept while the size is unchanged, so repeated updates reuse them.
            if (_tableSize == n && _twiddleRe != null) { return; }
            int half = n / 2;
            _twiddleRe = new double[half]; _twiddleIm = new double[half];
            for (int k = 0; k < half; k++)
            {
                double a = -2 * Math.PI * k / n;
                _twiddleRe[k] = Math.Cos(a);
                _twiddleIm[k] = Math.Sin(a);
            }
            _tableSize = n;
        }

        // 基 2 原位迭代 FFT：先按位反序重排，再逐级做蝶形运算
        private void Fft(double[] re, double[] im, int n)
        {
            // j holds the bit reversal of i and is advanced by adding one from the top bit down;
            // swapping only when i < j exchanges each pair once, e.g. for n = 8, i = 1 pairs with
            // j = 4.
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) { j ^= bit; }
                j ^= bit;
                if (i < j)
                {
                    double t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                int half = len >> 1;
                // step maps this stage's twiddle index onto the n-point table: for len = 2 only
                // index 0 (w = 1) is used, for len = n every entry is used.
                int step = n / len;
                for (int start = 0; start < n; start += len)
                {
                    for (int k = 0; k < half; k++)
                    {
                        int idx = k * step;
                        double wr = _twiddleRe[idx], wi = _twiddleIm[idx];
                        int a = start + k, b = a + half;
                        // v = w·x[b] as a complex product; the butterfly then sets x[a] ± v.
                        double vr = re[b] * wr - im[b] * wi;
                        double vi = re[b] * wi + im[b] * wr;
                        re[b] = re[a] - vr; im[b] = im[a] - vi;
                        re[a] += vr; im[a] += vi;
                    }
                }
            }
        }

        // ---------- 量程 ----------

        private void ComputeRange(out double yMin, out double yMax)
        {
            // Shared range takes priority, then fixed range, and auto range applies only when both
            // are off.
            if (UseSharedRange)
            {
                yMin = SharedYMin; yMax = SharedYMax;
                // A shared range with max not above min is replaced by −1..1.
                if (yMax <= yMin) { yMin = -1; yMax = 1; }
                _autoMax = double.NaN;        // 共享量程下不用本地自动量程状态
                return;
            }
            if (!AutoScale)
            {
                yMin = FixedYMin; yMax = FixedYMax;
                // An invalid fixed range becomes one unit tall, starting at FixedYMin.
                if (yMax <= yMin) { yMax = yMin + 1; }
                _autoMax = double.NaN;
                return;
            }
            double peak = 0;
            // Only visible channels count, and a zero peak falls back to 1 so the range is never
            // empty.
            for (int i = 0; i < 3; i++) { if (_visible[i] && _peakAmp[i] > peak) { peak = _peakAmp[i]; } }
            if (peak <= 0) { peak = 1; }
            double target = peak * 1.1;
            // The top rises at once to 110% of the peak but falls only by 20% of the gap on each
            // call (each paint), e.g. 10 with a target of 5 becomes 9, then 8.2.
            if (double.IsNaN(_autoMax) || _autoMax <= 0)
            {
                _autoMax = target;
            }
            else if (target > _autoMax)
            {
                _autoMax = target;
            }
            else
            {
                _autoMax += (target - _autoMax) * 0.2;
            }
            yMin = 0;
            yMax = _autoMax;
        }

        // ---------- 绘制 ----------

        private void DrawGrid(Graphics g, Rectangle plot, double maxFrequency, double yMin, double yMax)
        {
            for (int i = 0; i <= 4; i++)
            {
                // Five evenly spaced lines, labelled from yMax at the top down to yMin at the
                // bottom.
                int y = plot.Top + (int)Math.Round((double)i * (plot.Height - 1) / 4.0);
                g.DrawLine(GridPen, plot.Left, y, plot.Right - 1, y);
                double value = yMax - (yMax - yMin) * i / 4.0;
                string s = WaveformView.FormatValue(value);
                SizeF size = g.MeasureString(s, LegendFont);
                using (SolidBrush b = new SolidBrush(AxisColor))
                {
                    g.DrawString(s, LegendFont, b, plot.Left - 6 - size.Width, y - size.Height / 2);
                }
            }
            if (yMin < 0 && yMax > 0)
            {
                // The zero line is drawn only when the range crosses zero, as the −1..1 shared
                // fallback does.
                int zero = plot.Bottom - 1 - (int)Math.Round((0 - yMin) / (yMax - yMin) * (plot.Height - 1));
                g.DrawLine(AxisPen, plot.Left, zero, plot.Right - 1, zero);
            }
            // 横轴频率刻度：约 4 段的整齐步长，标签与前一个重叠时跳过
            const int xTicksCountTarget = 5;
            double currentStep = WaveformView.NiceStep(maxFrequency / (xTicksCountTarget - 1));
            if (currentStep <= 0) { currentStep = maxFrequency; }
            float lastLabelRight = float.MinValue;
            int tickCount = 0;
            // The epsilon absorbs rounding in the running sum, and the 64-tick cap bounds the loop
            // when the step is tiny.
            for (double f = 0; f <= maxFrequency + 1e-9 && tickCount < 64; f += currentStep)
            {
                tickCount++;
                // The last tick is moved onto the Nyquist edge: with a maximum of 12800 and a step
                // of 2500, the tick at 12500 is drawn at 12800 instead.
                double fNow = f + currentStep > maxFrequency + 1e-9 ? maxFrequency : f;
                int x = plot.Left + (int)Math.Round(fNow / maxFrequency * (plot.Width - 1));
                // Ticks on the plot edges get no grid line because the border covers them.
                if (x <= plot.Left) { x = plot.Left; }
                else if (x >= plot.Right) { x = plot.Right - 1; }
                else { g.DrawLine(GridPen, x, plot.Top, x, plot.Bottom - 1); }
                string label = FormatFrequency(fNow);
                SizeF size = g.MeasureString(label, LegendFont);
                float left = x - size.Width / 2;
                if (left < plot.Left) { left = plot.Left; }
                if (left + size.Width > plot.Right) { left = plot.Right - size.Width; }
                // lastLabelRight is not updated for a skipped label, so the next label is checked
                // against the last one drawn.
                if (left < lastLabelRight + 4) { continue; }    // 与上一个标签挤到一起，跳过这一个
                lastLabelRight = left + size.Width;
                using (SolidBrush b = new SolidBrush(AxisColor))
                {
                    g.DrawString(label, LegendFont, b, left, plot.Bottom + 2);
                }
            }
            string xLabel = "频率 (Hz)";
            SizeF xSize = g.MeasureString(xLabel, LegendFont);
            using (SolidBrush b = new SolidBrush(AxisColor))
            {
                g.DrawString(xLabel, LegendFont, b, plot.Left + (plot.Width - xSize.Width) / 2, plot.Bottom + 18);
            }
        }

        private static string FormatFrequency(double frequency)
        {
            // For example, 12800 is shown as "12.8k" and 3.125 as "3.1".
            if (frequency >= 1000) { return (frequency / 1000).ToString("0.###") + "k"; }
            return frequency.ToString("0.#");
        }

        private void DrawTrace(Graphics g, Rectangle plot, int channel, double yMin, double yMax)
        {
            if (!_visible[channel] || _spectrum[channel] == null) { return; }
            double range = yMax - yMin;
            if (range <= 0) { range = 1; }
            float[] spectrum = _spectrum[channel];
            int plotW = plot.Width;
            int count = 0;
            for (int i = 0; i < plotW; i++)
            {
                // Each pixel column covers a range of bins and plots their maximum, so narrow
                // peaks stay visible, e.g. 4097 bins on 800 columns is about 5 bins each; with
                // fewer bins than columns, a bin repeats across columns.
                int start = (int)((long)i * _binCount / plotW);
                int end = (int)((long)(i + 1) * _binCount / plotW);
                if (end <= start) { end = start + 1; }
                if (end > _binCount) { end = _binCount; }
                float vMax = spectrum[start];
                for (int k = start + 1; k < end; k++)
                {
                    if (spectrum[k] > vMax) { vMax = spectrum[k]; }
                }
                // Maps yMin..yMax onto the plot's bottom..top rows.
                float y = plot.Bottom - 1 - (float)((vMax - yMin) / range * (plot.Height - 1));
                _points[count++] = new PointF(plot.Left + i, y);
            }
            if (count < 2) { return; }
            // DrawLines uses the whole array, so the used part of the reusable _points buffer is
            // copied to an array of exact length.
            PointF[] points = new PointF[count];
            Array.Copy(_points, points, count);
            g.DrawLines(TracePens[channel], points);
        }

        private void DrawLegend(Graphics g, Rectangle plot)
        {
            int top = plot.Top + 4, x = plot.Left + 6;
            using (SolidBrush on = new SolidBrush(TextColor), off = new SolidBrush(GridColor))
            {
                for (int i = 0; i < 3; i++)
                {
                    // Hidden channels still get a legend entry, drawn in the dim grid colour.
                    string s = _valid
                        ? string.Format("{0}: {1} @ {2}Hz", ChannelNames[i], WaveformView.FormatValue(_peakAmp[i]), WaveformView.FormatValue(_peakFreq[i]))
                        : string.Format("{0}: --", ChannelNames[i]);
                    g.DrawLine(TracePens[i], x, top + 7, x + 18, top + 7);
                    g.DrawString(s, LegendFont, _visible[i] ? on : off, x + 23, top);
                    // Entries are laid out left to right by their measured text widths.
                    x += 23 + (int)g.MeasureString(s, LegendFont).Width + 16;
                }
                // The right-aligned info shows FFT size, bin width and unit, with "raw" when no
                // unit is set.
                string info = string.Format("N={0}  Δf={1}Hz  单位:{2}",
                    _fftSize, WaveformView.FormatValue(FrequencyResolution), string.IsNullOrEmpty(UnitName) ? "raw" : UnitName);
                SizeF size = g.MeasureString(info, LegendFont);
                g.DrawString(info, LegendFont, on, plot.Right - size.Width - 6, plot.Top + 4);
            }
        }

        private void DrawHint(Graphics g, Rectangle plot)
        {
            // Tells the user how many samples are needed against how many are buffered.
            string message = string.Format("等待数据做频谱：需要 {0} 点，当前 {1} 点", _fftSize, _availableSamples);
            using (Font font = new Font("Microsoft YaHei", 9f))
                using (SolidBrush brush = new SolidBrush(WarnColor))
            {
                SizeF size = g.MeasureString(message, font);
                g.DrawString(message, font, brush, plot.Left + (plot.Width - size.Width) / 2, plot.Top + (plot.Height - size.Height) / 2);
            }
        }
    }
}
