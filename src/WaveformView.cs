/*
 * Paints a live three-channel (X/Y/Z) plot by copying the newest window of samples from a
 * WaveformBuffer into reusable float arrays, then drawing the grid, traces, frame, legend and,
 * when no samples were copied, a status hint. Draw is the single rendering path for both OnPaint
 * and off-screen bitmaps. Inside it the order matters: EnsureBuffers sizes the arrays before
 * CopyLatest fills them, and ComputeRange fills _dcMean and the remembered range that DrawChannel
 * and DrawLegend then read. The auto-scale range in _curMin/_curMax persists across frames, so it
 * widens at once and narrows gradually; ResetRange clears it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace Collect
{
    /// <summary>
    /// 实时三轴波形：直接从 <see cref="WaveformBuffer"/> 取最近一屏数据绘制。
    /// 使用 double buffer，避免闪烁。
    /// </summary>
    public sealed class WaveformView : Control
    {
        private static readonly Color PlotBack = Color.FromArgb(16, 20, 24);
        private static readonly Color GridColor = Color.FromArgb(44, 52, 60);
        private static readonly Color AxisColor = Color.FromArgb(150, 160, 170);
        private static readonly Color TextColor = Color.FromArgb(205, 212, 220);
        private static readonly Color WarnColor = Color.FromArgb(255, 190, 80);

        private static readonly Color[] TraceColors =
        {
            Color.FromArgb(240, 76, 76),   // X 红
            Color.FromArgb(70, 210, 100),  // Y 绿
            Color.FromArgb(84, 156, 255)   // Z 蓝
        };
        private static readonly string[] ChannelNames = { "X", "Y", "Z" };

        /// <summary>
        /// Indexed by channel number, so entries 0..2 must stay in step with TraceColors and
        /// ChannelNames; these pens are static and shared by every instance.
        /// </summary>
        private static readonly Pen[] TracePens =
        {
            new Pen(TraceColors[0], 1.2f),
            new Pen(TraceColors[1], 1.2f),
            new Pen(TraceColors[2], 1.2f)
        };
        private static readonly Pen GridPen = new Pen(GridColor, 1f);
        private static readonly Pen AxisPen = new Pen(Color.FromArgb(90, 100, 110), 1f);
        private static readonly Font LegendFont = new Font("Consolas", 9f);

        /// <summary>
        /// The left margin holds the Y-axis value labels and the bottom margin holds the time
        /// labels; the legend and hint are drawn inside the plot area.
        /// </summary>
        private const int PadLeft = 64;
        private const int PadTop = 10;
        private const int PadRight = 14;
        private const int PadBottom = 24;

        /// <summary>
        /// Reused on every frame and only ever grown, never shrunk, by EnsureBuffers; only indices
        /// below the count returned by CopyLatest hold current data.
        /// </summary>
        private float[] _x, _y, _z;            // 裁剪复制及绘图缓冲（避免每帧分配）
        private PointF[] _points;
        /// <summary>
        /// Holds an exact-length copy of the used part of _points, because DrawLines draws the
        /// whole array it is given.
        /// </summary>
        private PointF[] _drawPoints;
        /// <summary>
        /// Hidden channels are skipped both when drawing and when the auto-scale range is computed.
        /// </summary>
        private readonly bool[] _visible = { true, true, true };
        /// <summary>
        /// Per-channel mean in raw (unscaled) units. ComputeRange resets it to zero every frame and
        /// fills it only when RemoveDc is on; DrawChannel and DrawLegend subtract it.
        /// </summary>
        private readonly double[] _dcMean = new double[3];
        /// <summary>
        /// NaN means no range is remembered, so the next auto-scale frame adopts its target range
        /// outright instead of easing toward it.
        /// </summary>
        private double _curMin = double.NaN;
        private double _curMax = double.NaN;
        private string _hint = "等待数据...";

        public WaveformView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
                     true);
            BackColor = PlotBack;
            DoubleBuffered = true;
        }

        public WaveformBuffer Buffer { get; set; }
        /// <summary>
        /// Number of samples requested per frame. It also fixes the horizontal sample spacing and
        /// the time-axis length, so a window that is only partly filled is drawn in the right-hand
        /// part of the plot.
        /// </summary>
        public int WindowSamples { get; set; }
        public int SampleRate { get; set; }
        /// <summary>
        /// Multiplies raw samples, after DC removal, into displayed units; zero is treated as 1
        /// everywhere it is used.
        /// </summary>
        public double ValueScale { get; set; }
        public string UnitName { get; set; }
        public bool AutoScale { get; set; }

        /// <summary>手动量程下界（AutoScale == false 时使用）。</summary>
        public double FixedYMin { get; set; }

        /// <summary>手动量程上界（AutoScale == false 时使用）。</summary>
        public double FixedYMax { get; set; }

        /// <summary>是否去中间直流（每帧对当前窗口各轴减去均值）。</summary>
        public bool RemoveDc { get; set; }

        /// <summary>当前实际纵轴范围（自动量程时为估算值，否则为手动值）。</summary>
        public double CurrentYMin =>
            !double.IsNaN(_curMin) && _curMax > _curMin ? _curMin : (AutoScale ? -1 : FixedYMin);

        /// <summary>
        /// Like CurrentYMin, this falls back to ±1 under auto-scale, or to the fixed bound
        /// otherwise, while no valid remembered range exists.
        /// </summary>
        public double CurrentYMax =>
            !double.IsNaN(_curMax) && _curMax > _curMin ? _curMax : (AutoScale ? 1 : FixedYMax);
        public bool Capturing { get; set; }
        /// <summary>
        /// DrawHint compares this with DateTime.UtcNow, so it must be set in UTC.
        /// </summary>
        public DateTime LastDataUtc { get; set; }
        public bool DeviceFinished { get; set; }

        public bool IsChannelVisible(int channel) =>
            channel >= 0 && channel < 3 && _visible[channel];

        /// <summary>
        /// Out-of-range indices are clamped rather than rejected: -1 yields the X colour and 5
        /// yields the Z colour.
        /// </summary>
        public static Color TraceColor(int channel) =>
            TraceColors[channel < 0 ? 0 : (channel > 2 ? 2 : channel)];

        public void SetChannelVisible(int channel, bool visible)
        {
            // Indices outside 0..2 are ignored silently.
            if (channel >= 0 && channel < 3)
            {
                _visible[channel] = visible;
            }
        }

        /// <summary>重置自动量程记忆（开始新采集时调用）。</summary>
        public void ResetRange()
        {
            // After this, the next auto-scale frame takes its computed range immediately, with no
            // easing from the old one.
            _curMin = double.NaN;
            _curMax = double.NaN;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Draw(e.Graphics, Width, Height);
        }

        /// <summary>可在屏幕或离屏 Bitmap 上调用（截屏复用此方法）。</summary>
        public void Draw(Graphics g, int width, int height)
        {
            g.Clear(PlotBack);
            g.SmoothingMode = SmoothingMode.None;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            // Each side is held to at least 30 pixels, so on a very small control the plot
            // rectangle can extend past the control's bounds.
            var plot = new Rectangle(PadLeft, PadTop,
                Math.Max(30, width - PadLeft - PadRight),
                Math.Max(30, height - PadTop - PadBottom));

            int n = 0;
            var buffer = Buffer;
            if (buffer != null)
            {
                // The arrays must be able to hold WindowSamples values before CopyLatest writes
                // into them; n is the count it reports.
                EnsureBuffers(plot.Width);
                n = buffer.CopyLatest(WindowSamples, _x, _y, _z);
            }

            // This runs even with n == 0 so the grid still gets labels; with auto-scale and no
            // data, the target range becomes -1.24..1.24.
            ComputeRange(n, out double yMin, out double yMax);
            DrawGrid(g, plot, yMin, yMax);

            if (n > 0)
            {
                // Clipping keeps values outside the range from drawing over the axis labels;
                // restoring it lets the frame and legend draw unclipped.
                var state = g.Save();
                g.SetClip(plot);
                DrawChannel(g, plot, 0, _x, n, yMin, yMax);
                DrawChannel(g, plot, 1, _y, n, yMin, yMax);
                DrawChannel(g, plot, 2, _z, n, yMin, yMax);
                g.Restore(state);
            }

            DrawFrame(g, plot);
            DrawLegend(g, plot, n);
            if (n == 0)
            {
                DrawHint(g, plot);
            }
        }

        private void EnsureBuffers(int plotWidth)
        {
            // The floor of 64 gives even a zero or negative WindowSamples usable arrays. The
            // min/max branch needs two points per pixel column, and the per-sample branch is only
            // taken when n is at most the plot width.
            int need = Math.Max(64, WindowSamples);
            if (_x == null || _x.Length < need)
            {
                _x = new float[need];
                _y = new float[need];
                _z = new float[need];
            }
            int ptNeed = plotWidth * 2 + 4;
            if (_points == null || _points.Length < ptNeed)
            {
                _points = new PointF[ptNeed];
            }
        }

        private void ComputeRange(int n, out double yMin, out double yMax)
        {
            double scale = ValueScale == 0 ? 1 : ValueScale;
            // Cleared every frame, so with RemoveDc off every offset is zero and the subtractions
            // elsewhere change nothing.
            _dcMean[0] = _dcMean[1] = _dcMean[2] = 0;
            if (RemoveDc && n > 0)
            {
                for (int ci = 0; ci < 3; ci++)
                {
                    var s = ci == 0 ? _x : (ci == 1 ? _y : _z);
                    if (s == null) continue;
                    double sum = 0;
                    for (int i = 0; i < n; i++)
                    {
                        sum += s[i];
                    }
                    _dcMean[ci] = sum / n;
                }
            }

            // A manual range of zero or negative height is widened by 1; for example 5..5 becomes
            // 5..6. Storing it also means that switching back to auto-scale eases from this range.
            if (!AutoScale)
            {
                yMin = FixedYMin;
                yMax = FixedYMax;
                if (yMax <= yMin)
                {
                    yMax = yMin + 1;
                }
                _curMin = yMin;
                _curMax = yMax;
                return;
            }

            // Extremes are taken over visible channels only, after DC removal and scaling.
            double min = double.MaxValue, max = double.MinValue;
            for (int c = 0; c < 3; c++)
            {
                if (!_visible[c])
                {
                    continue;
                }
                var s = c == 0 ? _x : (c == 1 ? _y : _z);
                if (s == null)
                {
                    continue;
                }
                for (int i = 0; i < n; i++)
                {
                    double v = (s[i] - _dcMean[c]) * scale;
                    if (v < min) min = v;
                    if (v > max) max = v;
                }
            }
            // No visible channel or no samples leaves min above max, so a default of -1..1 is
            // used.
            if (min > max)
            {
                min = -1;
                max = 1;
            }
            // Adds 12% of the span on each side; for example data -2..3 gives pad 0.6 and a target
            // of -2.6..3.6. A flat signal gets max(1, 12% of |max|) instead: a constant 50 gives
            // 44..56 and a constant 0.5 gives -0.5..1.5.
            double pad = (max - min) * 0.12;
            if (pad <= 0) pad = Math.Max(1.0, Math.Abs(max) * 0.12);
            double targetMin = min - pad;
            double targetMax = max + pad;
            if (double.IsNaN(_curMin) || double.IsNaN(_curMax) || _curMax <= _curMin)
            {
                _curMin = targetMin;
                _curMax = targetMax;
            }
            else
            {
                // 向上取更大，向下取更小；其余情况缓慢收敛，视觉稳定不抖动
                _curMin = targetMin < _curMin ? targetMin : _curMin + (targetMin - _curMin) * 0.15;
                // Example of the slow path: with a current max of 10 and a target of 4, the max
                // becomes 10 + (4 - 10) * 0.15 = 9.1 this frame.
                _curMax = targetMax > _curMax ? targetMax : _curMax + (targetMax - _curMax) * 0.15;
            }
            yMin = _curMin;
            yMax = _curMax;
        }

        private void DrawGrid(Graphics g, Rectangle plot, double yMin, double yMax)
        {
            const int yDivisions = 4;
            for (int i = 0; i <= yDivisions; i++)
            {
                // Five lines for i = 0..4, from plot.Top down to plot.Bottom - 1, labelled from
                // yMax down to yMin; a range of -1..1 gives 1, 0.5, 0, -0.5 and -1.
                int py = plot.Top + (int)Math.Round(i * (plot.Height - 1) / (double)yDivisions);
                g.DrawLine(GridPen, plot.Left, py, plot.Right - 1, py);
                double value = yMax - (yMax - yMin) * i / yDivisions;
                string label = FormatValue(value);
                var size = g.MeasureString(label, LegendFont);
                using (var brush = new SolidBrush(AxisColor))
                {
                    g.DrawString(label, LegendFont, brush,
                        plot.Left - 6 - size.Width, py - size.Height / 2f);
                }
            }

            // The time grid is drawn only when SampleRate is positive; t counts seconds from the
            // left edge (oldest end) of the full window.
            double windowSeconds = SampleRate > 0 ? WindowSamples / (double)SampleRate : 0;
            if (windowSeconds <= 0)
            {
                return;
            }
            // Aims at about four divisions. For example, 1000 samples at 200 Hz is 5 s; 1.25
            // rounds to a step of 2, so lines are drawn at 2 s and 4 s. The 1e-9 margin stops
            // accumulated rounding from placing a line on the right edge.
            double step = NiceStep(windowSeconds / 4.0);
            for (double t = step; t < windowSeconds - 1e-9; t += step)
            {
                int px = plot.Right - 1 - (int)Math.Round((windowSeconds - t) / windowSeconds * (plot.Width - 1));
                // Lines that round onto or left of the plot's left edge are skipped.
                if (px <= plot.Left)
                {
                    continue;
                }
                g.DrawLine(GridPen, px, plot.Top, px, plot.Bottom - 1);
                string label = FormatSeconds(t);
                var size = g.MeasureString(label, LegendFont);
                using (var brush = new SolidBrush(AxisColor))
                {
                    g.DrawString(label, LegendFont, brush,
                        px - size.Width / 2f, plot.Bottom + 2);
                }
            }
        }

        private void DrawFrame(Graphics g, Rectangle plot)
        {
            // Subtracting 1 keeps the right and bottom edges inside the plot rectangle.
            g.DrawRectangle(AxisPen, plot.Left, plot.Top, plot.Width - 1, plot.Height - 1);
        }

        private void DrawChannel(Graphics g, Rectangle plot, int channel, float[] src, int n,
            double yMin, double yMax)
        {
            if (!_visible[channel] || src == null || n < 1)
            {
                return;
            }
            double scale = ValueScale == 0 ? 1 : ValueScale;
            double rangeValue = yMax - yMin;
            if (rangeValue <= 0) rangeValue = 1;
            float yScale = (float)((plot.Height - 1) / rangeValue);
            // Spacing comes from WindowSamples, not n; for example 1001 samples across a 501-pixel
            // plot gives 0.5 px per sample.
            float xScale = (plot.Width - 1f) / Math.Max(1, WindowSamples - 1);
            float dcOffset = (float)_dcMean[channel];

            int pts = 0;
            if (n <= plot.Width)
            {
                // 采样点少于像素列：每个样本一个点，右对齐（最新样本在右端）
                for (int i = 0; i < n; i++)
                {
                    float px = plot.Right - 1 - (n - 1 - i) * xScale;
                    // Maps yMin to plot.Bottom - 1 and yMax to plot.Top.
                    float py = plot.Bottom - 1 - (float)(((src[i] - dcOffset) * scale - yMin) * yScale);
                    _points[pts++] = new PointF(px, py);
                }
            }
            else
            {
                // 每列 min/max 绘制竖线：抽取图与峰峰值不失真
                for (int col = 0; col < plot.Width; col++)
                {
                    // Splits the n samples into plot.Width contiguous buckets using 64-bit
                    // products; for example n = 1000 and a width of 400 gives buckets 0..2 and
                    // 2..5, holding 2 or 3 samples each.
                    int i0 = (int)((long)col * n / plot.Width);
                    int i1 = (int)((long)(col + 1) * n / plot.Width);
                    // Each bucket gets at least one sample and stays within n, so src[i0] is
                    // always a valid index here.
                    if (i1 <= i0) i1 = i0 + 1;
                    if (i1 > n) i1 = n;
                    float min = src[i0] - dcOffset, max = min;
                    for (int i = i0 + 1; i < i1; i++)
                    {
                        float v = src[i] - dcOffset;
                        if (v < min) min = v;
                        else if (v > max) max = v;
                    }
                    // x is placed at the bucket's middle sample index, (i0 + i1 - 1) / 2, using
                    // the same right-aligned mapping as the per-sample branch.
                    float px = plot.Right - 1 - (n - 1 - (i0 + i1 - 1) * 0.5f) * xScale;
                    float yMinPx = plot.Bottom - 1 - (float)((min * scale - yMin) * yScale);
                    float yMaxPx = plot.Bottom - 1 - (float)((max * scale - yMin) * yScale);
                    // Two points per column, so the polyline runs down each column's min-to-max
                    // span and on to the next column, keeping peaks visible after decimation.
                    _points[pts++] = new PointF(px, yMinPx);
                    _points[pts++] = new PointF(px, yMaxPx);
                }
            }
            // DrawLines needs at least two points, so a single sample draws nothing.
            if (pts < 2)
            {
                return;
            }
            // The copy must be exactly pts long, so it is reallocated whenever the point count
            // changes.
            if (_drawPoints == null || _drawPoints.Length != pts)
            {
                _drawPoints = new PointF[pts];
            }
            Array.Copy(_points, _drawPoints, pts);
            g.DrawLines(TracePens[channel], _drawPoints);
        }

        private void DrawLegend(Graphics g, Rectangle plot, int n)
        {
            int y = plot.Top + 4;
            int x = plot.Left + 6;
            double scale = ValueScale == 0 ? 1 : ValueScale;
            string unitSuffix = string.IsNullOrEmpty(UnitName) ? "" : " " + UnitName;
            for (int c = 0; c < 3; c++)
            {
                string text;
                if (_visible[c] && n > 0)
                {
                    var s = c == 0 ? _x : (c == 1 ? _y : _z);
                    // Shows the newest sample, with its DC offset removed and the scale applied.
                    double last = (s[n - 1] - _dcMean[c]) * scale;
                    text = string.Format("{0}: {1}{2}", ChannelNames[c], FormatValue(last), unitSuffix);
                }
                else
                {
                    text = string.Format("{0}: --", ChannelNames[c]);
                }
                g.DrawLine(TracePens[c], x, y + 7, x + 18, y + 7);
                // A hidden channel keeps its coloured swatch, but its text is dimmed to the grid
                // colour.
                using (var brush = new SolidBrush(_visible[c] ? TextColor : GridColor))
                {
                    g.DrawString(text, LegendFont, brush,
                        x + 23, y);
                }
                // Advances past the 23-pixel swatch area, the measured text and an 18-pixel gap.
                x += 23 + (int)g.MeasureString(text, LegendFont).Width + 18;
            }
            if (RemoveDc)
            {
                // Shows the removed means in display units, right-aligned on the same row as the
                // channel legend.
                string dcText = string.Format("已去直流  X:{0} Y:{1} Z:{2}",
                    FormatValue(_dcMean[0] * scale), FormatValue(_dcMean[1] * scale),
                    FormatValue(_dcMean[2] * scale));
                var size = g.MeasureString(dcText, LegendFont);
                using (var brush = new SolidBrush(WarnColor))
                {
                    g.DrawString(dcText, LegendFont, brush,
                        plot.Right - size.Width - 6, plot.Top + 4);
                }
            }
        }

        private void DrawHint(Graphics g, Rectangle plot)
        {
            string text = _hint;
            // Without Capturing, the default _hint is shown. While capturing, the finished flag
            // wins first, then more than 2 s of silence, then a plain waiting message.
            if (Capturing)
            {
                double silentSeconds = (DateTime.UtcNow - LastDataUtc).TotalSeconds;
                if (DeviceFinished)
                {
                    text = "设备已结束本次采集（收到结束标志包）";
                }
                else if (silentSeconds > 2)
                {
                    text = string.Format("已连接，{0:F1} 秒没有收到数据，请检查设备是否在采集", silentSeconds);
                }
                else
                {
                    text = "正在等待数据...";
                }
            }
            // Font and brush are created per call and disposed on exit.
            using (var font = new Font("Microsoft YaHei", 10f))
            using (var brush = new SolidBrush(WarnColor))
            {
                var size = g.MeasureString(text, font);
                g.DrawString(text, font, brush,
                    plot.Left + (plot.Width - size.Width) / 2f,
                    plot.Top + (plot.Height - size.Height) / 2f);
            }
        }

        /// <summary>按量级选择小数位数，保证大/小数值都可读且分辨率足够。</summary>
        internal static string FormatValue(double value)
        {
            // Decimal places shrink as magnitude grows, formatted in the current culture: 1234.6
            // gives "1235", 12.3 gives "12.30", 0.0123 gives "0.0123", values at most 1e-7 give
            // "0", and anything in between uses exponent form.
            double a = Math.Abs(value);
            if (a >= 1000) return value.ToString("F0");
            if (a >= 100) return value.ToString("F1");
            if (a >= 1) return value.ToString("F2");
            if (a >= 0.001) return value.ToString("F4");
            if (a <= 1e-7) return "0";
            return value.ToString("E2");
        }

        private static string FormatSeconds(double seconds)
        {
            // Examples: 2 gives "2.00s", 0.05 gives "0.050s" and 0.005 gives "5ms".
            if (seconds >= 1) return seconds.ToString("F2") + "s";
            if (seconds >= 0.01) return seconds.ToString("F3") + "s";
            return (seconds * 1000).ToString("F0") + "ms";
        }

        /// <summary>取 1/2/5×10^k 形式的网格步长。</summary>
        internal static double NiceStep(double raw)
        {
            // Non-positive input returns 0.1; DrawGrid only calls this with a positive value.
            if (raw <= 0)
            {
                return 0.1;
            }
            // Splits the input into a power of ten and a factor, then rounds the factor up to 1,
            // 2, 5 or 10: 0.3 gives 0.5, 1.25 gives 2, and 7 gives 10.
            double exp = Math.Floor(Math.Log10(raw));
            double baseValue = Math.Pow(10, exp);
            double f = raw / baseValue;
            double nice;
            if (f <= 1) nice = 1;
            else if (f <= 2) nice = 2;
            else if (f <= 5) nice = 5;
            else nice = 10;
            return nice * baseValue;
        }
    }
}
