/*
 * Configures and runs a three-axis (X, Y, Z) capture from a network device, or from locally
 * generated demo data, and shows it as a scrolling waveform above a spectrum, with optional CSV
 * recording. Samples reach OnPacketReceived from either a CaptureClient's PacketReceived event or
 * the demo timer. They are appended to one WaveformBuffer that both views read, and the same array
 * is handed to the recorder. A 33 ms UI timer repaints the waveform and, on every eighth tick,
 * recomputes the spectrum and the status counters. Control changes reach the views through
 * ApplySettingsToView, and the two _updating flags keep range-list rebuilds from re-entering it.
 * StopCapture can pump messages while it waits for the device's tail data, so several methods
 * check _stopInProgress and _closingConfirmed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Collect
{
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Fixed pixel height for each of the four control rows; the fifth layout row takes the
        /// rest of the client area for the charts.
        /// </summary>
        private const int RowHeight = 34;

        // ---- controls ----
        private readonly TextBox _txtIp = new TextBox();
        private readonly TextBox _txtPort = new TextBox();
        private readonly TextBox _txtDuration = new TextBox();
        private readonly TextBox _txtRate = new TextBox();
        private readonly ComboBox _cboRange = new ComboBox();
        private readonly ComboBox _cboUnit = new ComboBox();
        private readonly CheckBox _chkRemoveDc = new CheckBox();
        private readonly Button _btnStart = new Button();
        private readonly Button _btnStop = new Button();
        private readonly Button _btnClear = new Button();
        private readonly CheckBox _chkCsv = new CheckBox();
        private readonly TextBox _txtCsvPath = new TextBox();
        private readonly Button _btnBrowse = new Button();
        private readonly ComboBox _cboFormat = new ComboBox();
        /// <summary>
        /// The array entries stay null until BuildRow3 creates the check boxes, so BuildUi wires
        /// their events only after the rows are built.
        /// </summary>
        private readonly CheckBox[] _chkChannel = new CheckBox[3];
        private readonly ComboBox _cboWindow = new ComboBox();
        private readonly ComboBox _cboYRange = new ComboBox();
        private readonly ComboBox _cboFftSize = new ComboBox();
        private readonly ComboBox _cboSpecRange = new ComboBox();
        private readonly TextBox _txtYMin = new TextBox();
        private readonly TextBox _txtYMax = new TextBox();
        private readonly TextBox _txtSpecYMin = new TextBox();
        private readonly TextBox _txtSpecYMax = new TextBox();
        private readonly ToolTip _tips = new ToolTip();
        private readonly WaveformView _view = new WaveformView();
        private readonly SpectrumView _spectrum = new SpectrumView();
        private readonly StatusStrip _statusStrip = new StatusStrip();
        private readonly ToolStripStatusLabel _lblStatus = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel _lblCounters = new ToolStripStatusLabel();

        // ---- runtime state ----
        private readonly WaveformBuffer _buffer = new WaveformBuffer(200000);
        /// <summary>
        /// Live network client; null while idle and in demo mode. Readers copy it into a local
        /// first because StopCapture sets it to null part-way through a stop.
        /// </summary>
        private CaptureClient _client;
        // Stats of the last stopped client, so the counters keep its error totals after 停止.
        private CaptureStats _lastStats;
        /// <summary>
        /// Created in StartCapture only when the CSV box is ticked. StopCapture only stops it, so
        /// its path, line count and error stay readable for the status text. It is disposed at the
        /// next start or on close.
        /// </summary>
        private CsvRecorder _recorder;
        private SettingsStore _settings;
        private System.Windows.Forms.Timer _uiTimer;
        private System.Windows.Forms.Timer _demoTimer;
        private bool _demoMode;
        /// <summary>
        /// Set by --demo on the command line and cleared by the next StartCapture, so only that one
        /// start runs in demo mode.
        /// </summary>
        private bool _demoRequested;
        /// <summary>
        /// Set by ApplyCommandLine and read once in OnShown.
        /// </summary>
        private bool _autoStart;
        /// <summary>
        /// Re-entrancy guard. While StopCapture pumps messages, a second stop from the button, a
        /// client error or the closing handler returns at once, and IsCapturing reports true for
        /// the whole stop.
        /// </summary>
        private bool _stopInProgress;
        /// <summary>
        /// Set when the user agrees to close during capture. It ends a drain wait early and skips
        /// the question if closing runs again.
        /// </summary>
        private bool _closingConfirmed;
        /// <summary>
        /// Raised while a range list is being rebuilt. SelectedIndexChanged handlers fired by
        /// Items.Clear and the reselect then return early instead of applying settings against a
        /// half-built list.
        /// </summary>
        private bool _updatingYRange;
        private bool _updatingSpecRange;
        // 波形 / 频谱量程档位：相对满量程的比例
        private static readonly double[] YRangeFractions = new double[] { 1.0, 0.5, 0.25, 0.125, 0.0625, 0.03125 };
        /// <summary>
        /// Seven spectrum steps against six waveform steps. The spectrum list puts two items ahead
        /// of them and the waveform list one, so the index offsets differ.
        /// </summary>
        private static readonly double[] SpecRangeFractions = new double[] { 1.0, 0.5, 0.25, 0.125, 0.0625, 0.03125, 0.015625 };
        /// <summary>
        /// Running sample index for the demo generator, so each block's sine phases continue from
        /// the previous block.
        /// </summary>
        private long _demoSampleIndex;
        private long _packets;
        private long _totalFrames;
        /// <summary>
        /// Frames counted since the last rate reading in UpdateCounters. It is reset there, by the
        /// clear button and by StartCapture.
        /// </summary>
        private long _rateSamples;
        private readonly Stopwatch _rateWatch = new Stopwatch();
        private double _rate;
        private string _lastMessage = "未连接";
        /// <summary>
        /// UI-timer tick count; every eighth tick triggers the slower spectrum and counter work.
        /// </summary>
        private int _tick;
        /// <summary>
        /// Counts UI ticks, each of which invalidates the waveform, and is turned into the FPS
        /// figure by UpdateCounters.
        /// </summary>
        private int _paintCount;
        private double _fps;

        /// <summary>
        /// The order matters: controls and their handlers must exist before stored values are
        /// pushed into them. Because the handlers are already wired, restoring a different unit or
        /// range rebuilds the range lists before their stored indices are selected. The final
        /// ApplySettingsToView then brings both views in line with the restored values.
        /// </summary>
        public MainForm()
        {
            _settings = SettingsStore.Load();
            BuildUi();
            LoadSettingsFromStore();
            ApplySettingsToView();
        }

        // ---------------------------------------------------------- UI layout

        private void BuildUi()
        {
            // Builds the layout, wires every control event and creates, but does not start, the UI
            // timer. The channel loop further down depends on BuildRow3 having already created the
            // check boxes.
            Text = "振动数据采集工具 — 实时波形";
            ClientSize = new System.Drawing.Size(1140, 760);
            MinimumSize = new System.Drawing.Size(1090, 620);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            Font = new System.Drawing.Font("Microsoft YaHei", 9f);

            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 1;
            panel.RowCount = 5;
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, RowHeight));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, RowHeight));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, RowHeight));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, RowHeight));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.Controls.Add(BuildRow1(), 0, 0);
            panel.Controls.Add(BuildRow2(), 0, 1);
            panel.Controls.Add(BuildRow3(), 0, 2);
            panel.Controls.Add(BuildRow4(), 0, 3);

            _view.Dock = DockStyle.Fill;
            _view.Margin = new Padding(0);
            _spectrum.Dock = DockStyle.Fill;
            _spectrum.Margin = new Padding(0);
            // 波形窗与频谱图之间的分隔条。
            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Horizontal;
            split.Margin = new Padding(6, 0, 6, 6);
            split.SplitterWidth = 5;
            split.Panel1MinSize = 80;
            split.Panel2MinSize = 80;
            split.TabStop = false;
            split.Panel1.Controls.Add(_view);
            split.Panel2.Controls.Add(_spectrum);
            // 窗口还没算好真实大小时 SplitterDistance 赋值会抛 InvalidOperationException，
            // 所以默认切分点放到窗体第一次拿到真实高度之后再做（而且只做一次，
            // 用户之后自己拖动分隔条就不再干扰）。
            bool splitInitialized = false;
            // For example, a pane height of 600 puts the splitter at 348, giving the waveform 58
            // percent. Heights of 240 or less are ignored as not yet laid out.
            split.SizeChanged += delegate { if (!splitInitialized && split.Height > 240) { splitInitialized = true; try { split.SplitterDistance = (int)(split.Height * 0.58); } catch (InvalidOperationException) { } } };
            panel.Controls.Add(split, 0, 4);

            _lblStatus.Text = "未连接";
            _lblStatus.Spring = false;
            _lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            _lblCounters.Spring = true;
            _lblCounters.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            _statusStrip.Items.Add(_lblStatus);
            _statusStrip.Items.Add(_lblCounters);
            _statusStrip.SizingGrip = false;
            Controls.Add(_statusStrip);
            Controls.Add(panel);

            _btnStart.Click += delegate { StartCapture(); };
            _btnStop.Click += delegate { StopCapture(true, true); };
            // Clear resets the buffer and the packet and frame counters. It leaves _rateWatch
            // running and leaves the error totals alone, since those come from client stats.
            _btnClear.Click += delegate { _buffer.Clear(); _totalFrames = 0; _packets = 0; _rateSamples = 0; _view.ResetRange(); _view.Invalidate(); _spectrum.ResetRange(); _spectrum.Update(true); _spectrum.Invalidate(); UpdateCounters(); };
            _btnBrowse.Click += OnBrowse;
            _chkCsv.CheckedChanged += delegate { EnableCsvControls(); };
            // A new window size only affects the waveform, and its range is not reset, so an
            // automatic or fixed range carries over.
            _cboWindow.SelectedIndexChanged += delegate { ApplySettingsToView(); _view.Invalidate(); };
            // The new FFT size is pushed by ApplySettingsToView; resetting the spectrum range lets
            // automatic scaling start over.
            _cboFftSize.SelectedIndexChanged += delegate { ApplySettingsToView(); _spectrum.ResetRange(); _spectrum.Invalidate(); };
            _cboYRange.SelectedIndexChanged += delegate
            {
                if (_updatingYRange) { return; }
                ApplySettingsToView();
                _view.ResetRange();
                _view.Invalidate();
            };
            _cboSpecRange.SelectedIndexChanged += delegate
            {
                if (_updatingSpecRange) { return; }
                ApplySettingsToView();
                _spectrum.ResetRange();
                _spectrum.Invalidate();
            };
            // 切换单位 / 量程时，Y 轴量程档位标签要跟着按当前单位、量程重算（+/- 值随之
            // 变化）；画什么、怎么画都交给下面的 ApplySettingsToView，频谱部分(共用量程
            // 联动也在里面做)随之刷新。
            _cboUnit.SelectedIndexChanged += delegate { RebuildYRangeItems(); RebuildSpecRangeItems(); ApplySettingsToView(); _view.ResetRange(); _view.Invalidate(); _spectrum.ResetRange(); _spectrum.Invalidate(); };
            // The ±N labels in both lists depend on the full scale, so the lists are rebuilt
            // first, keeping their selected index, and only then applied to the views.
            _cboRange.SelectedIndexChanged += delegate { RebuildYRangeItems(); RebuildSpecRangeItems(); ApplySettingsToView(); _view.ResetRange(); _view.Invalidate(); _spectrum.ResetRange(); _spectrum.Invalidate(); };
            _chkRemoveDc.CheckedChanged += delegate { ApplySettingsToView(); _view.ResetRange(); _view.Invalidate(); };
            _txtYMin.TextChanged += delegate { ApplySettingsToView(); _view.Invalidate(); };
            _txtYMax.TextChanged += delegate { ApplySettingsToView(); _view.Invalidate(); };
            _txtSpecYMin.TextChanged += delegate { ApplySettingsToView(); _spectrum.Invalidate(); };
            _txtSpecYMax.TextChanged += delegate { ApplySettingsToView(); _spectrum.Invalidate(); };
            // The loop copies i into channel because a for-loop variable is shared across
            // iterations. Without the copy, every handler would see 3 and index past the array.
            for (int i = 0; i < 3; i++)
            {
                int channel = i;
                _chkChannel[i].CheckedChanged += delegate
                {
                    _view.SetChannelVisible(channel, _chkChannel[channel].Checked);
                    _view.ResetRange();
                    _view.Invalidate();
                    _spectrum.SetChannelVisible(channel, _chkChannel[channel].Checked);
                    _spectrum.ResetRange();
                    _spectrum.Invalidate();
                };
            }

            _uiTimer = new System.Windows.Forms.Timer();
            // 33 ms gives roughly 30 ticks a second. StartCapture starts the timer and StopCapture
            // stops it, so nothing repaints on the timer while idle.
            _uiTimer.Interval = 33;
            _uiTimer.Tick += OnUiTick;

            _cboYRange.DropDownStyle = ComboBoxStyle.DropDownList;
            _cboSpecRange.DropDownStyle = ComboBoxStyle.DropDownList;
            // Both range lists are filled for the first time here. Their guards make the selection
            // events return early, and the closing ApplySettingsToView applies the result.
            RebuildYRangeItems();
            RebuildSpecRangeItems();
            EnableCsvControls();
            ApplySettingsToView();
        }

        private Panel BuildRow1()
        {
            Panel row = NewRow();
            // Built-in defaults; stored settings overwrite them later in the constructor, and
            // command-line arguments overwrite those.
            _txtIp.Text = "192.168.71.88";
            _txtPort.Text = "5001";
            _txtDuration.Text = "0";
            _txtRate.Text = "4000";
            SetBounds(_txtIp, 66, 5, 108);
            SetBounds(_txtPort, 226, 5, 52);
            SetBounds(_txtDuration, 386, 5, 52);
            SetBounds(_txtRate, 582, 5, 56);
            // The range items carry a g suffix, which SelectedRange and SelectComboValue strip
            // before parsing.
            FillCombo(_cboRange, new string[] { "16g", "8g", "4g", "2g" }, 0, 62);
            SetBounds(_cboRange, 686, 4, 62);
            // Item order must match the SampleUnit order, because SelectedUnit casts the index
            // directly.
            FillCombo(_cboUnit, new string[] { "原始值", "g", "m/s²" }, 0, 92);
            SetBounds(_cboUnit, 828, 4, 92);

            row.Controls.Add(MakeLabel("设备IP:", 6, 5, 58));
            row.Controls.Add(_txtIp);
            row.Controls.Add(MakeLabel("端口:", 186, 5, 40));
            row.Controls.Add(_txtPort);
            row.Controls.Add(MakeLabel("采集时长(秒):", 292, 5, 90));
            row.Controls.Add(_txtDuration);
            row.Controls.Add(MakeLabel("0=连续", 442, 5, 56));
            row.Controls.Add(MakeLabel("采样率(Hz):", 506, 5, 74));
            row.Controls.Add(_txtRate);
            row.Controls.Add(MakeLabel("量程:", 646, 5, 38));
            row.Controls.Add(_cboRange);
            row.Controls.Add(MakeLabel("显示单位:", 760, 5, 66));
            row.Controls.Add(_cboUnit);
            _chkRemoveDc.Text = "去掉直流分量";
            SetBounds(_chkRemoveDc, 934, 8, 118, 20);
            row.Controls.Add(_chkRemoveDc);
            return row;
        }

        private Panel BuildRow2()
        {
            Panel row = NewRow();
            SetBounds(_btnStart, 6, 4, 96, 26);
            _btnStart.Text = "开始采集";
            SetBounds(_btnStop, 108, 4, 72, 26);
            _btnStop.Text = "停止";
            SetBounds(_btnClear, 186, 4, 92, 26);
            _btnClear.Text = "清空波形";
            _chkCsv.Text = "保存为 CSV";
            SetBounds(_chkCsv, 288, 8, 104, 20);
            SetBounds(_txtCsvPath, 396, 4, 350);
            SetBounds(_btnBrowse, 752, 4, 64, 26);
            _btnBrowse.Text = "浏览...";
            // SelectedFormat maps index 1 to the detailed CSV format and any other index to the
            // simple one.
            FillCombo(_cboFormat, new string[] { "简单 (x,y,z)", "详细 (序号+时间)" }, 0, 150);
            SetBounds(_cboFormat, 878, 4, 150);

            row.Controls.Add(_btnStart);
            row.Controls.Add(_btnStop);
            row.Controls.Add(_btnClear);
            row.Controls.Add(_chkCsv);
            row.Controls.Add(_txtCsvPath);
            row.Controls.Add(_btnBrowse);
            row.Controls.Add(MakeLabel("格式:", 836, 5, 40));
            row.Controls.Add(_cboFormat);
            return row;
        }

        private Panel BuildRow3()
        {
            Panel row = NewRow();
            row.Controls.Add(MakeLabel("显示通道:", 6, 5, 72));
            string[] names = new string[] { "X", "Y", "Z" };
            for (int i = 0; i < 3; i++)
            {
                _chkChannel[i] = new CheckBox();
                _chkChannel[i].Text = names[i];
                _chkChannel[i].Checked = true;
                SetBounds(_chkChannel[i], 80 + i * 44, 8, 44, 20);
                row.Controls.Add(_chkChannel[i]);
            }
            // Index 2 (2000 points) is the default and is also SelectedWindow's fallback.
            FillCombo(_cboWindow, new string[] { "500", "1000", "2000", "5000", "10000", "20000" }, 2, 110);
            SetBounds(_cboWindow, 284, 4, 110);
            SetBounds(_cboYRange, 470, 4, 140);
            // The manual bounds start disabled; ApplySettingsToView enables them only while the
            // last, custom entry is selected.
            SetBounds(_txtYMin, 674, 4, 76);
            _txtYMin.Text = "-2500";
            _txtYMin.Enabled = false;
            SetBounds(_txtYMax, 774, 4, 76);
            _txtYMax.Text = "2500";
            _txtYMax.Enabled = false;

            row.Controls.Add(MakeLabel("窗口点数:", 214, 5, 68));
            row.Controls.Add(_cboWindow);
            row.Controls.Add(MakeLabel("波形量程:", 402, 5, 68));
            row.Controls.Add(_cboYRange);
            row.Controls.Add(MakeLabel("Y范围:", 618, 5, 54));
            row.Controls.Add(_txtYMin);
            row.Controls.Add(MakeLabel("~", 754, 5, 16));
            row.Controls.Add(_txtYMax);
            row.Controls.Add(MakeLabel("显示通道同时控制频谱", 858, 5, 200));
            _tips.SetToolTip(_cboWindow, "波形显示的采样点个数（最新数据在右侧，波形向左滚动）");
            _tips.SetToolTip(_cboYRange, "波形纵轴量程：自动调整、固定满量程档位或自定义上下限");
            _tips.SetToolTip(_txtYMin, "自定义波形量程下限（仅“自定义...”时生效）");
            _tips.SetToolTip(_txtYMax, "自定义波形量程上限（仅“自定义...”时生效）");
            return row;
        }

        private Panel BuildRow4()
        {
            Panel row = NewRow();
            // Index 1 (8192) is the default and matches SelectedFftSize's fallback.
            FillCombo(_cboFftSize, new string[] { "4096", "8192", "16384", "32768" }, 1, 100);
            SetBounds(_cboFftSize, 78, 4, 100);
            _cboSpecRange.DropDownStyle = ComboBoxStyle.DropDownList;
            SetBounds(_cboSpecRange, 258, 4, 150);
            SetBounds(_txtSpecYMin, 474, 4, 76);
            _txtSpecYMin.Text = "0";
            _txtSpecYMin.Enabled = false;
            SetBounds(_txtSpecYMax, 574, 4, 76);
            _txtSpecYMax.Text = "2000";
            _txtSpecYMax.Enabled = false;

            row.Controls.Add(MakeLabel("频谱点数:", 6, 5, 68));
            row.Controls.Add(_cboFftSize);
            row.Controls.Add(MakeLabel("频谱量程:", 186, 5, 70));
            row.Controls.Add(_cboSpecRange);
            row.Controls.Add(MakeLabel("Y范围:", 416, 5, 54));
            row.Controls.Add(_txtSpecYMin);
            row.Controls.Add(MakeLabel("~", 554, 5, 16));
            row.Controls.Add(_txtSpecYMax);
            row.Controls.Add(MakeLabel("频谱为单边幅度谱，横轴 0 ~ 采样率/2", 658, 5, 340));
            _tips.SetToolTip(_cboFftSize, "频谱分析的采样点数（频率分辨率 = 采样率 / 点数）");
            _tips.SetToolTip(_cboSpecRange, "频谱纵轴：自动调整 / 与波形量程相同 / 固定上限 / 自定义");
            _tips.SetToolTip(_txtSpecYMin, "自定义频谱纵轴下限（仅“自定义...”时生效）");
            _tips.SetToolTip(_txtSpecYMax, "自定义频谱纵轴上限（仅“自定义...”时生效）");
            return row;
        }

        private static Panel NewRow()
        {
            // Each row is a plain panel with absolutely positioned children. Every x offset in the
            // row builders is in pixels from the row's left edge, and with AutoScaleMode.None
            // nothing rescales them.
            Panel row = new Panel();
            row.Dock = DockStyle.Fill;
            row.Margin = new Padding(0);
            return row;
        }

        private static Label MakeLabel(string text, int x, int y, int width)
        {
            Label label = new Label();
            label.Text = text;
            label.AutoSize = false;
            label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            SetBounds(label, x, y, width, 20);
            return label;
        }

        private static void SetBounds(Control control, int x, int y, int width, int height)
        {
            control.Bounds = new System.Drawing.Rectangle(x, y, width, height);
        }

        private static void SetBounds(Control control, int x, int y, int width)
        {
            // Single-line controls default to 24 px high, which fits the 34 px row at the y
            // offsets of 4 or 5 used above.
            SetBounds(control, x, y, width, 24);
        }

        private static void FillCombo(ComboBox combo, string[] items, int selectedIndex, int width)
        {
            // Forces a non-editable list, so SelectedItem is always one of the given strings. An
            // out-of-range index leaves nothing selected, which the Selected helpers treat as
            // their fallback.
            combo.DropDownStyle = ComboBoxStyle.DropDownList;
            combo.Items.Clear();
            combo.Items.AddRange(items);
            if (selectedIndex >= 0 && selectedIndex < items.Length)
            {
                combo.SelectedIndex = selectedIndex;
            }
            combo.Width = width;
        }

        private void EnableCsvControls()
        {
            // Looks only at the check box; SetCapturingUi applies the same rule and also takes the
            // capture state into account.
            bool enabled = _chkCsv.Checked;
            _txtCsvPath.Enabled = enabled;
            _btnBrowse.Enabled = enabled;
            _cboFormat.Enabled = enabled;
        }

        private void ApplySettingsToView()
        {
            // Every display setting is pushed into both views on each call, so any handler can
            // call this after a single change. Clear and start call the same spectrum Update(true)
            // afterwards.
            _view.Buffer = _buffer;
            _view.WindowSamples = SelectedWindow();
            _view.SampleRate = SelectedRate();
            _view.UnitName = SampleUnits.DisplayName(SelectedUnit());
            _view.ValueScale = SampleUnits.Factor(SelectedUnit(), SelectedRange());
            _view.RemoveDc = _chkRemoveDc.Checked;
            _spectrum.Buffer = _buffer;
            _spectrum.SampleRate = SelectedRate();
            _spectrum.ValueScale = SampleUnits.Factor(SelectedUnit(), SelectedRange());
            _spectrum.UnitName = SampleUnits.DisplayName(SelectedUnit());
            _spectrum.FftSize = SelectedFftSize();
            // 频谱纵轴量程在波形固定上下限更新之前设置。
            ApplySpectrumRange();
            _spectrum.Update(true);
            // Waveform list layout: index 0 is automatic, indices 1 to 6 are symmetric
            // ±full×fraction, and index 7 is custom. For 16g shown in g, index 2 gives 16×0.5 = 8,
            // so the axis runs from -8 to 8. An index of -1 also means automatic.
            int selection = _cboYRange.SelectedIndex;
            bool custom = selection > YRangeFractions.Length;
            if (selection <= 0)
            {
                _view.AutoScale = true;
            }
            else if (selection <= YRangeFractions.Length)
            {
                double bound = FullScaleInUnit() * YRangeFractions[selection - 1];
                _view.AutoScale = false;
                _view.FixedYMin = -bound;
                _view.FixedYMax = bound;
            }
            else
            {
                double minimum;
                double maximum;
                // Custom bounds are parsed with the invariant culture, so text with a comma
                // decimal separator fails to parse and falls back to ±2500.
                _view.FixedYMin = double.TryParse(_txtYMin.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out minimum) ? minimum : -2500.0;
                _view.FixedYMax = double.TryParse(_txtYMax.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out maximum) ? maximum : 2500.0;
                _view.AutoScale = false;
            }
            // 仅在“自定义...”分档时启用 Y 范围手动输入框
            _txtYMin.Enabled = custom;
            _txtYMax.Enabled = custom;
        }

        // 当前“单位 + 量程”下的满量程绝对值（单位同显示单位）。
        private double FullScaleInUnit()
        {
            // Raw values use 32768 whatever the range. The g unit returns the range number itself,
            // so 8g gives 8, and m/s² multiplies that number by SampleUnits.Gravity.
            switch (SelectedUnit())
            {
                case SampleUnit.G: return SelectedRange();
                case SampleUnit.Mps2: return SelectedRange() * SampleUnits.Gravity;
                default: return 32768.0;
            }
        }

        // 按 _cboSpecRange 当前选中的档位给频谱设置纵轴量程模式。
        private void ApplySpectrumRange()
        {
            // Spectrum list layout: 0 is automatic, 1 is shared with the waveform, 2 to 8 are
            // fixed from zero up to full×fraction, and 9 is custom. A fixed step uses fraction
            // index selection-2, so for 8g shown in g, index 4 gives 8×0.25 = 2. An index of -1
            // falls through to automatic.
            int selection = _cboSpecRange.SelectedIndex;
            bool custom = selection > SpecRangeFractions.Length + 1;
            // The shared bounds are handed over on every call, whatever the mode, so switching to
            // shared later already has values. They are the waveform's range before this call
            // changes it; OnUiTick keeps them in step afterwards.
            _spectrum.SetSharedRange(_view.CurrentYMin, _view.CurrentYMax);
            if (selection == 1)
            {
                _spectrum.UseSharedRange = true;
                _spectrum.AutoScale = false;
            }
            else if (selection >= 2 && selection <= SpecRangeFractions.Length + 1)
            {
                _spectrum.UseSharedRange = false;
                _spectrum.AutoScale = false;
                _spectrum.FixedYMin = 0.0;
                _spectrum.FixedYMax = FullScaleInUnit() * SpecRangeFractions[selection - 2];
            }
            else if (custom)
            {
                double minimum;
                double maximum;
                _spectrum.UseSharedRange = false;
                _spectrum.AutoScale = false;
                _spectrum.FixedYMin = double.TryParse(_txtSpecYMin.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out minimum) ? minimum : 0.0;
                _spectrum.FixedYMax = double.TryParse(_txtSpecYMax.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out maximum) ? maximum : 2000.0;
            }
            else
            {
                _spectrum.UseSharedRange = false;
                _spectrum.AutoScale = true;
            }
            _txtSpecYMin.Enabled = custom;
            _txtSpecYMax.Enabled = custom;
        }

        // 频谱纵轴量程档位列表：自动 + 同波形 + 按当前满量程的 ≤N 档 + 自定义...
        private void RebuildSpecRangeItems()
        {
            // Remembers the selected index, refills the list and reselects that index if the list
            // is long enough, otherwise 0. As an example of the labels, at 2g in g the smallest
            // step is 2×0.015625 = 0.03125, shown as ≤0.031.
            if (_updatingSpecRange) { return; }
            _updatingSpecRange = true;
            try
            {
                int keep = _cboSpecRange.SelectedIndex;
                if (keep < 0) { keep = 0; }
                _cboSpecRange.Items.Clear();
                _cboSpecRange.Items.Add("自动调整");
                _cboSpecRange.Items.Add("同波形量程");
                double full = FullScaleInUnit();
                for (int i = 0; i < SpecRangeFractions.Length; i++)
                {
                    _cboSpecRange.Items.Add("≤" + FormatRangeNumber(full * SpecRangeFractions[i]));
                }
                _cboSpecRange.Items.Add("自定义...");
                if (keep >= _cboSpecRange.Items.Count) { keep = 0; }
                _cboSpecRange.SelectedIndex = keep;
            }
            finally
            {
                _updatingSpecRange = false;
            }
        }

        // “波形量程”档位列表：按当前“单位 + 量程”显示 ±N。
        private void RebuildYRangeItems()
        {
            // Same pattern as the spectrum list. At 16g shown in g the labels are ±16, ±8, ±4, ±2,
            // ±1 and ±0.5.
            if (_updatingYRange) { return; }
            _updatingYRange = true;
            try
            {
                int keep = _cboYRange.SelectedIndex;
                if (keep < 0) { keep = 0; }
                _cboYRange.Items.Clear();
                _cboYRange.Items.Add("自动调整");
                double full = FullScaleInUnit();
                for (int i = 0; i < YRangeFractions.Length; i++)
                {
                    _cboYRange.Items.Add(FormatRangeLabel(full * YRangeFractions[i]));
                }
                _cboYRange.Items.Add("自定义...");
                if (keep >= _cboYRange.Items.Count) { keep = 0; }
                _cboYRange.SelectedIndex = keep;
            }
            finally
            {
                _updatingYRange = false;
            }
        }

        private static string FormatRangeLabel(double value)
        {
            return "±" + FormatRangeNumber(value);
        }

        private static string FormatRangeNumber(double value)
        {
            // Fewer decimals for larger numbers: 32768 prints as 32768, 12.5 as 12.5, and 0.03125
            // as 0.031 after rounding to three places.
            if (value >= 100.0)
            {
                return value.ToString("F0", CultureInfo.InvariantCulture);
            }
            if (value >= 10.0)
            {
                return value.ToString("0.#", CultureInfo.InvariantCulture);
            }
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private int SelectedWindow()
        {
            int value;
            // Parses the selected item text. A missing selection or a non-positive value falls
            // back to 2000.
            if (int.TryParse(Convert.ToString(_cboWindow.SelectedItem), out value) && value > 0)
            {
                return value;
            }
            return 2000;
        }

        private int SelectedFftSize()
        {
            int value;
            // Values under 256 are rejected as well as unparsable ones, and both fall back to
            // 8192.
            if (int.TryParse(Convert.ToString(_cboFftSize.SelectedItem), out value) && value >= 256)
            {
                return value;
            }
            return 8192;
        }

        private int SelectedRate()
        {
            int value;
            // An empty, unparsable or non-positive rate falls back to 4000, so the views never
            // receive zero. StartCapture rejects such input separately with a message.
            if (int.TryParse(_txtRate.Text.Trim(), out value) && value > 0)
            {
                return value;
            }
            return 4000;
        }

        private int SelectedRange()
        {
            // "8g" becomes "8". A null SelectedItem converts to an empty string, which fails to
            // parse and gives 16.
            string text = Convert.ToString(_cboRange.SelectedItem);
            int value;
            if (int.TryParse(text.Replace("g", ""), out value) && value > 0)
            {
                return value;
            }
            return 16;
        }

        private SampleUnit SelectedUnit()
        {
            // An index of -1, meaning no selection, is clamped to 0, the raw unit.
            return (SampleUnit)Math.Max(0, _cboUnit.SelectedIndex);
        }

        private CsvFormat SelectedFormat()
        {
            return (_cboFormat.SelectedIndex == 1) ? CsvFormat.Detailed : CsvFormat.Simple;
        }

        // ------------------------------------------------------- persistence

        private void LoadSettingsFromStore()
        {
            // Each Get passes the control's current value as its default, so a missing key keeps
            // the built-in value. Text boxes with TextChanged handlers reapply the view settings
            // as they are restored.
            SettingsStore store = _settings;
            if (store == null)
            {
                return;
            }
            _txtIp.Text = store.Get("ip", _txtIp.Text);
            _txtPort.Text = store.Get("port", _txtPort.Text);
            _txtDuration.Text = store.Get("duration", _txtDuration.Text);
            _txtRate.Text = store.Get("rate", _txtRate.Text);
            _txtCsvPath.Text = store.Get("csvPath", _txtCsvPath.Text);
            _txtYMin.Text = store.Get("yMin", _txtYMin.Text);
            _txtYMax.Text = store.Get("yMax", _txtYMax.Text);
            _txtSpecYMin.Text = store.Get("specYMin", _txtSpecYMin.Text);
            _txtSpecYMax.Text = store.Get("specYMax", _txtSpecYMax.Text);
            _chkRemoveDc.Checked = store.GetBool("removeDc", _chkRemoveDc.Checked);
            _chkCsv.Checked = store.GetBool("csv", _chkCsv.Checked);
            for (int i = 0; i < 3; i++)
            {
                _chkChannel[i].Checked = store.GetBool("channel" + i, _chkChannel[i].Checked);
            }
            // Unit and range are restored before the range-list indices because changing them
            // rebuilds those lists.
            SelectComboIndex(_cboUnit, store.GetInt("unit", _cboUnit.SelectedIndex));
            // Numeric lists are restored by value through SelectComboValue. A stored value that is
            // no longer in the list leaves the current choice.
            SelectComboValue(_cboRange, store.GetInt("rangeG", SelectedRange()));
            SelectComboValue(_cboWindow, store.GetInt("windowPoints", SelectedWindow()));
            SelectComboValue(_cboFftSize, store.GetInt("fftSize", SelectedFftSize()));
            SelectComboIndex(_cboFormat, store.GetInt("csvFormat", _cboFormat.SelectedIndex));
            // Range lists are restored by index, so the meaning depends on the current list
            // layout; an index past the end is ignored.
            SelectComboIndex(_cboYRange, store.GetInt("yRangeIndex", _cboYRange.SelectedIndex));
            SelectComboIndex(_cboSpecRange, store.GetInt("specRangeIndex", _cboSpecRange.SelectedIndex));
        }

        private void SaveSettings()
        {
            SettingsStore store = _settings;
            if (store == null)
            {
                return;
            }
            // Text fields are saved trimmed. Numeric combos are saved by value and the rest by
            // index, mirroring how LoadSettingsFromStore reads them back.
            store.Set("ip", _txtIp.Text.Trim());
            store.Set("port", _txtPort.Text.Trim());
            store.Set("duration", _txtDuration.Text.Trim());
            store.Set("rate", _txtRate.Text.Trim());
            store.Set("csvPath", _txtCsvPath.Text.Trim());
            store.Set("yMin", _txtYMin.Text.Trim());
            store.Set("yMax", _txtYMax.Text.Trim());
            store.Set("specYMin", _txtSpecYMin.Text.Trim());
            store.Set("specYMax", _txtSpecYMax.Text.Trim());
            store.Set("removeDc", _chkRemoveDc.Checked);
            store.Set("csv", _chkCsv.Checked);
            for (int i = 0; i < 3; i++)
            {
                store.Set("channel" + i, _chkChannel[i].Checked);
            }
            store.Set("unit", _cboUnit.SelectedIndex);
            store.Set("rangeG", SelectedRange());
            store.Set("windowPoints", SelectedWindow());
            store.Set("fftSize", SelectedFftSize());
            store.Set("csvFormat", _cboFormat.SelectedIndex);
            store.Set("yRangeIndex", _cboYRange.SelectedIndex);
            store.Set("specRangeIndex", _cboSpecRange.SelectedIndex);
            store.Save();
        }

        private static void SelectComboValue(ComboBox combo, int value)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                int item;
                // Stripping g lets "16g" and plain numbers such as "8192" be compared the same
                // way. The first match wins, and no match leaves the selection unchanged.
                if (int.TryParse(Convert.ToString(combo.Items[i]).Replace("g", ""), out item) && item == value)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }

        private static void SelectComboIndex(ComboBox combo, int index)
        {
            if (index >= 0 && index < combo.Items.Count)
            {
                combo.SelectedIndex = index;
            }
        }

        // ---------------------------------------------------- command line / auto start

        // 解析命令行：[ip] [采集秒数] [csv文件]，另外支持 --demo（演示模式，用本地
        // 模拟数据代替网络接收）。带参数时自动开始采集。
        public void ApplyCommandLine(string[] args)
        {
            // Blank arguments are skipped and do not shift the positions. The arguments {"--demo"}
            // give no positional values, so they only request demo mode and auto start. Three
            // positional values also tick CSV and set its path. This must run before the form is
            // shown, since OnShown reads _autoStart once.
            if (args == null || args.Length == 0)
            {
                return;
            }
            List<string> positional = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string token = args[i] == null ? "" : args[i].Trim();
                if (token.Length == 0)
                {
                    continue;
                }
                if (string.Equals(token, "--demo", StringComparison.OrdinalIgnoreCase))
                {
                    _demoRequested = true;
                    continue;
                }
                positional.Add(token);
            }
            if (positional.Count >= 1)
            {
                _txtIp.Text = positional[0];
            }
            if (positional.Count >= 2)
            {
                _txtDuration.Text = positional[1];
            }
            if (positional.Count >= 3)
            {
                _chkCsv.Checked = true;
                _txtCsvPath.Text = positional[2];
            }
            if (positional.Count >= 1 || _demoRequested)
            {
                _autoStart = true;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting here rather than in the constructor means the window handle exists for
            // message boxes and for the BeginInvoke used by client messages.
            if (_autoStart)
            {
                StartCapture();
            }
        }

        // ---------------------------------------------------------- capture

        private void StartCapture()
        {
            // A running client makes a second start do nothing. All input is validated before any
            // state is touched, so a rejected field leaves the previous run's data and status in
            // place.
            if (_client != null && _client.IsRunning)
            {
                return;
            }
            string ip = _txtIp.Text.Trim();
            // An empty IP passes only when demo mode was requested.
            if (ip.Length == 0 && !_demoRequested)
            {
                MessageBox.Show(this, "请填写设备 IP 地址。", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            int port;
            if (!int.TryParse(_txtPort.Text.Trim(), out port) || port < 1 || port > 65535)
            {
                MessageBox.Show(this, "端口号不正确。", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            int seconds;
            if (!int.TryParse(_txtDuration.Text.Trim(), out seconds) || seconds < 0)
            {
                MessageBox.Show(this, "采集时长请填 0（连续采集）或正整数。", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            int rate;
            if (!int.TryParse(_txtRate.Text.Trim(), out rate) || rate < 1 || rate > 1000000)
            {
                MessageBox.Show(this, "采样率不正确（例如 4000）。", "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Any previous demo timer or client is torn down without waiting for tail data and
            // without changing the status text. The previous recorder is disposed before a new
            // file is opened.
            StopCapture(false, false);
            ApplySettingsToView();
            if (_recorder != null)
            {
                _recorder.Dispose();
                _recorder = null;
            }
            // Clearing the request means only this start uses demo data.
            _demoMode = _demoRequested || ip.Length == 0;
            _demoRequested = false;
            // The buffer, ranges, counters and previous stats are reset, and _rateWatch restarts,
            // so the first rate reading covers only this run.
            _buffer.Clear();
            _view.ResetRange();
            _view.DeviceFinished = false;
            _spectrum.ResetRange();
            _spectrum.Update(true);
            _packets = 0;
            _totalFrames = 0;
            _lastStats = null;
            _rateSamples = 0;
            _rate = 0;
            _rateWatch.Restart();
            _lastMessage = _demoMode ? "演示模式：本地模拟数据" : string.Format(CultureInfo.InvariantCulture, "正在连接 {0}:{1} ...", ip, port);

            // An empty path gets a timestamped default, written back to the box so it is saved
            // too. If the file cannot be created, the error is shown and capture goes on without
            // recording.
            if (_chkCsv.Checked)
            {
                string path = _txtCsvPath.Text.Trim();
                if (path.Length == 0)
                {
                    path = DefaultCsvPath();
                    _txtCsvPath.Text = path;
                }
                try
                {
                    // The recorder gets the same unit factor as the views and the validated rate
                    // rather than SelectedRate's result.
                    _recorder = new CsvRecorder(path, SelectedFormat(), SelectedUnit(), SampleUnits.Factor(SelectedUnit(), SelectedRange()), rate);
                    _lastMessage = _lastMessage + "  CSV: " + Path.GetFileName(path);
                }
                catch (Exception ex)
                {
                    _recorder = null;
                    MessageBox.Show(this, "无法创建 CSV 文件：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

            SetCapturingUi(true);
            _view.Invalidate();
            _uiTimer.Start();

            // Demo blocks come from a 250 ms WinForms timer. Otherwise a new client is created for
            // each run, and its events are subscribed before Start so no early packet or message
            // is missed.
            if (_demoMode)
            {
                _demoTimer = new System.Windows.Forms.Timer();
                _demoTimer.Interval = 250;
                _demoTimer.Tick += OnDemoTick;
                _demoTimer.Start();
            }
            else
            {
                _client = new CaptureClient();
                _client.PacketReceived += OnPacketReceived;
                _client.Message += OnClientMessage;
                _client.Start(ip, port, seconds, 0);
            }
            UpdateCounters();
            // Settings are saved on every successful start, so the values used for this run
            // persist.
            SaveSettings();
        }

        private void StopCapture(bool updateStatus, bool waitForDrain = true)
        {
            // With updateStatus false, the status text is left to the caller. With waitForDrain
            // false, the tail wait is skipped, as StartCapture and the closing handler require.
            if (_stopInProgress)
            {
                return;
            }
            _stopInProgress = true;
            try
            {
                if (_demoTimer != null)
                {
                    _demoTimer.Stop();
                    _demoTimer.Dispose();
                    _demoTimer = null;
                }
                CaptureClient client = _client;
                // The field is cleared before draining, so IsCapturing relies on _stopInProgress
                // during the wait and the UI timer stops reading the device state from this client;
                // the counters go on reading its stats through _lastStats.
                _client = null;
                if (client != null)
                {
                    _lastStats = client.Stats;
                }
                long drained = 0;
                bool drainTimeout = false;
                // Only a client that is still running gets the stop request and the wait. The stop
                // button is disabled first, and UpdateCounters shows the waiting message at once.
                if (client != null && waitForDrain && client.IsRunning)
                {
                    _lastMessage = "正在停止：等待设备把余下数据发完 ...";
                    _btnStop.Enabled = false;
                    UpdateCounters();
                    client.RequestStop();
                    drained = DrainRemainingData(client, out drainTimeout);
                }
                // Handlers are removed only after the drain, so tail packets still reach the
                // buffer and the CSV queue. Abort and Dispose then run in every case.
                if (client != null)
                {
                    client.PacketReceived -= OnPacketReceived;
                    client.Message -= OnClientMessage;
                    client.Abort();
                    client.Dispose();
                }
                // The recorder is stopped but kept, so its file name, line count and any error can
                // go into the message. With a recorder, a drain timeout is not reported
                // separately, only the extra packet count.
                if (_recorder != null)
                {
                    _recorder.Stop();
                    if (updateStatus)
                    {
                        string error = _recorder.LastError;
                        _lastMessage = (error == null)
                            ? string.Format(CultureInfo.InvariantCulture, "已停止。CSV: {0}（{1} 行）", Path.GetFileName(_recorder.FilePath), _recorder.LinesWritten)
                            : "已停止。CSV 写入异常：" + error;
                        // For example, 6 packets arriving after stop add that count of 6 after the
                        // CSV line total.
                        if (drained > 0)
                        {
                            _lastMessage += string.Format(CultureInfo.InvariantCulture, "，发出 stop 后再收到 {0} 个数据包", drained);
                        }
                    }
                }
                else if (updateStatus)
                {
                    if (drainTimeout)
                    {
                        _lastMessage = string.Format(CultureInfo.InvariantCulture, "已停止（等待设备收尾超时，已强制断开；另收到 {0} 包）", drained);
                    }
                    else if (drained > 0)
                    {
                        _lastMessage = string.Format(CultureInfo.InvariantCulture, "已停止（发出 stop 后再收到 {0} 个数据包）", drained);
                    }
                    else
                    {
                        _lastMessage = "已停止";
                    }
                }
                // Inputs are unlocked and the UI timer stops. The final repaint is skipped when
                // the form is already disposed during close.
                SetCapturingUi(false);
                if (_uiTimer != null)
                {
                    _uiTimer.Stop();
                }
                _view.Capturing = false;
                UpdateCounters();
                if (!IsDisposed)
                {
                    _view.Invalidate();
                }
            }
            finally
            {
                _stopInProgress = false;
            }
        }

        // 发完 stop 之后持续接收尾巴数据，直到接收结束、本地超时兜底或用户确认
        // 关闭程序。返回这段时间收到的数据包数增量；等待期间消息泵继续跑，
        // 主界面保持响应。
        private long DrainRemainingData(CaptureClient client, out bool drainTimeout)
        {
            // Waits up to 6.5 s, pumping messages every 10 ms, so repaints, the still-running UI
            // timer and a close request keep working. A confirmed close ends the loop early. The
            // result is the packet delta: a baseline of 1200 and 1206 at the end returns 6.
            // drainTimeout is true whenever the client is still running after the loop, including
            // the early exit for closing.
            long baseline = client.Stats.Packets;
            Stopwatch wait = Stopwatch.StartNew();
            while (client.IsRunning && !_closingConfirmed && wait.ElapsedMilliseconds < 6500)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            drainTimeout = client.IsRunning;
            if (drainTimeout)
            {
                client.Abort();
            }
            return client.Stats.Packets - baseline;
        }

        private bool IsCapturing()
        {
            // Counts as capturing while a demo timer exists, for the whole of StopCapture, and
            // while a client is running or stopping. OnFormClosing uses this to decide whether to
            // ask before closing.
            if (_demoTimer != null || _stopInProgress)
            {
                return true;
            }
            CaptureClient client = _client;
            return client != null && (client.IsRunning || client.IsStopping);
        }

        private void SetCapturingUi(bool capturing)
        {
            // The address, port, duration, rate, range, unit and CSV inputs are locked during
            // capture because the client and the recorder were set up from them at start. The
            // final ApplySettingsToView reapplies the display settings.
            _view.Capturing = capturing;
            _btnStart.Enabled = !capturing;
            _btnStop.Enabled = capturing;
            _txtIp.Enabled = !capturing;
            _txtPort.Enabled = !capturing;
            _txtDuration.Enabled = !capturing;
            _txtRate.Enabled = !capturing;
            _cboRange.Enabled = !capturing;
            _cboUnit.Enabled = !capturing;
            _chkCsv.Enabled = !capturing;
            _cboFormat.Enabled = !capturing && _chkCsv.Checked;
            _txtCsvPath.Enabled = !capturing && _chkCsv.Checked;
            _btnBrowse.Enabled = !capturing && _chkCsv.Checked;
            ApplySettingsToView();
        }

        // ------------------------------------------ data handling (UI thread)

        private void OnPacketReceived(AccPacket packet)
        {
            // Packets without samples are ignored. The whole array goes into the shared buffer
            // and, while recording, is passed to Enqueue. Frame counts feed both the running total
            // and the rate counter.
            if (packet.Samples == null)
            {
                return;
            }
            _buffer.Append(packet.Samples, packet.Samples.Length);
            _packets++;
            _totalFrames += packet.FrameCount;
            _rateSamples += packet.FrameCount;
            CsvRecorder recorder = _recorder;
            if (recorder != null)
            {
                recorder.Enqueue(packet.Samples);
            }
        }

        // 客户端线程发来的消息，切回 UI 线程处理
        private void OnClientMessage(string text, bool isError)
        {
            // If the form is closing and BeginInvoke cannot post, the handle check and the caught
            // InvalidOperationException drop the message quietly.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            try
            {
                BeginInvoke(new Action<string, bool>(HandleClientMessage), text, isError);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void HandleClientMessage(string text, bool isError)
        {
            // An error stops the run with a tail wait but without overwriting the status, so the
            // error text stays visible. The box appears after the stop, when the inputs are
            // already unlocked.
            _lastMessage = text;
            UpdateCounters();
            if (isError)
            {
                StopCapture(false, true);
                MessageBox.Show(this, text, "采集出错", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OnDemoTick(object sender, EventArgs e)
        {
            // Fills SamplesPerPacket frames interleaved as X, Y, Z at three shorts each, so
            // PayloadShorts must be at least three times SamplesPerPacket. Time is derived from
            // the selected rate, so the tones keep their frequencies at any rate, while blocks
            // still arrive every 250 ms. X is 50 Hz at amplitude 1500 plus 430 Hz at 60, Y is 8 Hz
            // at 260, and Z is a 2000 offset plus 2 Hz at 180.
            short[] block = new short[AccProtocol.PayloadShorts];
            double sampleRate = Math.Max(1, SelectedRate());
            for (int i = 0; i < AccProtocol.SamplesPerPacket; i++)
            {
                double t = (_demoSampleIndex + i) / sampleRate;
                block[i * 3] = (short)(1500.0 * Math.Sin(2 * Math.PI * 50.0 * t) + 60.0 * Math.Sin(2 * Math.PI * 430.0 * t));
                block[i * 3 + 1] = (short)(260.0 * Math.Sin(2 * Math.PI * 8.0 * t));
                block[i * 3 + 2] = (short)(2000.0 + 180.0 * Math.Sin(2 * Math.PI * 2.0 * t));
            }
            _demoSampleIndex += AccProtocol.SamplesPerPacket;
            AccPacket packet = new AccPacket();
            packet.Samples = block;
            packet.CrcValid = true;
            // Packet numbers follow the packet counter and so rise by one per block; CRC is marked
            // valid.
            packet.PacketNumber = (uint)(_packets + 1);
            OnPacketReceived(packet);
        }

        private void OnBrowse(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "CSV 文件 (*.csv)|*.csv|所有文件 (*.*)|*.*";
                dialog.Title = "选择 CSV 保存位置";
                // Only the file name of the current or default path is prefilled in the dialog.
                dialog.FileName = _txtCsvPath.Text.Trim().Length > 0 ? Path.GetFileName(_txtCsvPath.Text.Trim()) : Path.GetFileName(DefaultCsvPath());
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _txtCsvPath.Text = dialog.FileName;
                }
            }
        }

        // 默认保存位置：程序目录，文件名带时间戳。
        private static string DefaultCsvPath()
        {
            // The timestamp has one-second resolution, so two starts within the same second
            // produce the same name.
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            return Path.Combine(Application.StartupPath, "data-" + stamp + ".csv");
        }

        private void OnUiTick(object sender, EventArgs e)
        {
            _tick++;
            _paintCount++;
            // 共用量程时频谱每帧同步波形当前的上下限，两张图逐帧保持一致。
            if (_spectrum.UseSharedRange)
            {
                _spectrum.SetSharedRange(_view.CurrentYMin, _view.CurrentYMax);
            }
            _view.Invalidate();
            // Every eighth tick, about every 264 ms, updates the device-finished flag, the
            // last-packet time, the spectrum and the counters. With no client, as in demo mode,
            // the last data time is set to now.
            if (_tick % 8 == 0)
            {
                CaptureClient client = _client;
                _view.DeviceFinished = (client != null) && client.Stats.DeviceFinished;
                // 设备最后一包的本机接收时间。
                _view.LastDataUtc = (client != null) ? client.Stats.LastPacketUtc : DateTime.UtcNow;
                _spectrum.Update(false);
                _spectrum.Invalidate();
                UpdateCounters();
            }
        }

        private void UpdateCounters()
        {
            if (IsDisposed)
            {
                return;
            }
            // Rate and FPS are recalculated only once at least half a second has passed; until
            // then the previous values stay. For example, 2000 frames and 15 ticks in 0.5 s give
            // 4000 sps and 30 FPS.
            double elapsed = _rateWatch.Elapsed.TotalSeconds;
            if (elapsed >= 0.5)
            {
                _rate = _rateSamples / elapsed;
                _rateSamples = 0;
                _fps = _paintCount / elapsed;
                _paintCount = 0;
                _rateWatch.Restart();
            }
            CaptureClient client = _client;
            long crc = 0, gaps = 0, lost = 0;
            // Uses the live client's stats, otherwise the last stopped client's, so the error
            // totals survive a stop. StartCapture clears _lastStats, so in demo mode all three
            // totals read zero.
            CaptureStats stats = (client != null) ? client.Stats : _lastStats;
            if (stats != null)
            {
                crc = stats.CrcErrors;
                gaps = stats.PkGaps;
                lost = stats.LostBytes;
            }
            CsvRecorder recorder = _recorder;
            long lines = (recorder != null) ? recorder.LinesWritten : 0;
            string dropped = "";
            if (recorder != null && recorder.DroppedPackets > 0)
            {
                dropped = string.Format(" (丢弃 {0} 包)", recorder.DroppedPackets);
            }
            _lblStatus.Text = _lastMessage;
            _lblCounters.Text = string.Format(CultureInfo.InvariantCulture,
                "包: {0}   采样点: {1}   速率: {2:F0} sps   显示: {3:F0} FPS   CRC错误: {4}   丢包: {5}   解析丢弃: {6} 字节   CSV: {7} 行{8}",
                _packets, _totalFrames, _rate, _fps, crc, gaps, lost, lines, dropped);
        }

        // 采集中关闭窗口（X 按钮 / 任务栏关闭 / Alt+F4）时先弹窗确认。
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The question defaults to No. Once confirmed, the flag also breaks a running drain
            // loop and skips the question if closing runs again.
            if (!_closingConfirmed && IsCapturing())
            {
                DialogResult answer = MessageBox.Show(this,
                    "程序正在采集数据。\r\n\r\n关闭前建议先点击“停止”按钮，等设备把余下数据发完，\r\n这样波形和 CSV 才不会丢掉尾巴上的数据。\r\n\r\n确定要立即关闭吗？",
                    "正在采集", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (answer != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                _closingConfirmed = true;
            }
            // Settings are saved before teardown. StopCapture returns at once if a stop is already
            // draining; otherwise it stops without waiting. The recorder and the UI timer are then
            // disposed.
            SaveSettings();
            StopCapture(false, false);
            if (_recorder != null)
            {
                _recorder.Dispose();
                _recorder = null;
            }
            if (_uiTimer != null)
            {
                _uiTimer.Stop();
                _uiTimer.Dispose();
                _uiTimer = null;
            }
            base.OnFormClosing(e);
        }
    }
}
