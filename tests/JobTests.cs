/*
 * xUnit tests that open a MainForm through Drive with settings text and a command line. Each feeds
 * the form packets from a LoopbackDevice built with SelfTest.BuildPacket, or runs --demo without a
 * network. They pump until the status and counters settle, then check the commands the device got,
 * the counters, control state and the CSV written. Each form is shut in a finally block, so a
 * failed assertion still closes the window. CaptureClient, CsvRecorder and SelfTest are also
 * called directly without a window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;
using static Collect.Tests.Drive;

namespace Collect.Tests
{
    /// <summary>One test per job of JOBS.md, through the window as the program joins it.</summary>
    public class JobTests
    {
        /// <summary>
        /// The "N" Guid format gives 32 hex digits with no hyphens, so no two runs share a file.
        /// </summary>
        private static string TempCsv() => Path.Combine(Path.GetTempPath(), "collect-test-" + Guid.NewGuid().ToString("N") + ".csv");

        // Jobs 2, 3, 5, 9: "collect.exe 127.0.0.1 1 <csv>" captures a timed run into the CSV.
        [Fact]
        public void CommandLineCaptureRecordsEveryFrameSent()
        {
            // Three distinct patterns, so the CSV check can tell the packets apart and see their
            // order.
            short[][] sent = { SelfTest.MakePattern(1), SelfTest.MakePattern(2), SelfTest.MakePattern(3) };
            string csv = TempCsv();
            // Only the third packet has its second argument set, making it the end-tagged one
            // after which the device hangs up.
            using (LoopbackDevice device = new LoopbackDevice(new[] { SelfTest.BuildPacket(1, false, sent[0], false), SelfTest.BuildPacket(2, false, sent[1], false), SelfTest.BuildPacket(3, true, sent[2], false) }))
            {
                MainForm form = Open("port=" + device.Port, "127.0.0.1", "1", csv);
                try
                {
                    Assert.True(Pump(() => Counter(form, "包") == 3 && Status(form) == "采集已停止"), Status(form));
                    // Exactly one command is expected: start with the duration 1 from the command
                    // line and 0.
                    Assert.Equal("start 1 0", device.Commands);
                    // Three packets of 1024 samples each gives 3072.
                    Assert.Equal(3 * 1024, Counter(form, "采样点"));
                    Click(form, "停止");
                }
                finally
                {
                    Shut(form);
                }
            }
            // Each pattern interleaves X, Y, Z, so sample i is s[i*3], s[i*3+1], s[i*3+2]. Every
            // line is a leading space and three comma-separated values, for 3 × 1024 = 3072 lines
            // in packet order.
            string[] expected = sent.SelectMany(s => Enumerable.Range(0, 1024).Select(i => " " + s[i * 3] + "," + s[i * 3 + 1] + "," + s[i * 3 + 2])).ToArray();
            Assert.Equal(expected, File.ReadAllLines(csv));
            File.Delete(csv);
        }

        // Jobs 3, 9: a stop that lands while the reader thread is handing the recorder a packet does not throw on that thread.
        [Fact]
        public void RecorderStopWhileEnqueuingDoesNotThrow()
        {
            // The stop has to land in the middle of an Enqueue, so the race is tried 200 times.
            for (int run = 0; run < 200; run++)
            {
                string csv = TempCsv();
                CsvRecorder recorder = new CsvRecorder(csv, CsvFormat.Simple, SampleUnit.Raw, 1.0, 4000);
                Exception error = null;
                var done = new System.Threading.ManualResetEventSlim();
                var reader = new System.Threading.Thread(() =>
                {
                    // Any exception is stored so it fails this test on the test thread instead of
                    // escaping on the worker thread.
                    try { while (!done.IsSet) recorder.Enqueue(new short[3]); }
                    catch (Exception ex) { error = ex; }
                });
                reader.Start();
                // Waits for a written line so the recorder is busy before it is disposed.
                Assert.True(Pump(() => recorder.LinesWritten > 0));
                // Dispose comes before done.Set, so the worker keeps enqueuing through and after
                // the disposal. Join then makes error final before it is checked.
                recorder.Dispose();
                done.Set();
                reader.Join();
                // Deleted before the assertion, so a failing run still leaves no file behind.
                File.Delete(csv);
                Assert.Null(error);
            }
        }

        // Job 2's counters: junk with a false header before the first packet, a CRC error, a gap in the numbers.
        [Fact]
        public void CountersShowCrcErrorsGapsAndLostBytes()
        {
            byte[] junk = new byte[104];
            // Four 0xFE bytes make a false header, and the test expects all 104 bytes to be
            // counted under 解析丢弃.
            for (int i = 0; i < 4; i++) junk[i] = 0xFE;
            // Packet 2 has its fourth argument set and is the one counted as a CRC error. The
            // numbers that arrive are 1, 2 and 4, so only 3 is missing.
            using (LoopbackDevice device = new LoopbackDevice(new[] { junk, SelfTest.BuildPacket(1, false, SelfTest.MakePattern(1), false), SelfTest.BuildPacket(2, false, SelfTest.MakePattern(2), true), SelfTest.BuildPacket(4, true, SelfTest.MakePattern(4), false) }))
            {
                MainForm form = Open("port=" + device.Port, "127.0.0.1", "1");
                try
                {
                    Assert.True(Pump(() => Counter(form, "解析丢弃") == 104 && Status(form) == "采集已停止"));
                    // Packets 1 and 4 count; the packet that failed its CRC does not.
                    Assert.Equal(2, Counter(form, "包"));
                    Assert.Equal(1, Counter(form, "CRC错误"));
                    Assert.Equal(1, Counter(form, "丢包"));
                }
                finally
                {
                    Shut(form);
                }
            }
        }

        // Job 4: packets the device sends after "stop" still reach the CSV.
        [Fact]
        public void StopKeepsTheDevicesTail()
        {
            string csv = TempCsv();
            // The tail is sent only after "stop" and ends with the end-tagged packet 5. The start
            // packets 1 and 2 carry no end tag, and the duration is 0, so the capture runs until
            // stopped.
            byte[][] tail = { SelfTest.BuildPacket(3, false, SelfTest.MakePattern(3), false), SelfTest.BuildPacket(4, false, SelfTest.MakePattern(4), false), SelfTest.BuildPacket(5, true, SelfTest.MakePattern(5), false) };
            using (LoopbackDevice device = new LoopbackDevice(new[] { SelfTest.BuildPacket(1, false, SelfTest.MakePattern(1), false), SelfTest.BuildPacket(2, false, SelfTest.MakePattern(2), false) }, tail))
            {
                MainForm form = Open("port=" + device.Port, "127.0.0.1", "0", csv);
                try
                {
                    // The buffer shows the packets before the counters label does: the drain ends
                    // once the line has been quiet 800 ms, so 停止 comes soon after packet 2.
                    Assert.True(Pump(() => One<WaveformView>(form).Buffer.TotalSamples == 2 * 1024));
                    // The checks below run without pumping, so the status and the command list
                    // must be in place once PerformClick returns.
                    Click(form, "停止");
                    Assert.Equal("start 0 0|stop", device.Commands);
                    Assert.Contains("发出 stop 后再收到 3 个数据包", Status(form));
                }
                finally
                {
                    Shut(form);
                }
            }
            // Packets 1 to 5 at 1024 samples each give 5120 lines; the tail counts as well.
            Assert.Equal(5 * 1024, File.ReadAllLines(csv).Length);
            File.Delete(csv);
        }

        // Job 5: the detailed format in g writes the header, index, time and scaled values.
        [Fact]
        public void DetailedCsvInGScalesTheValues()
        {
            string csv = TempCsv();
            short[] samples = SelfTest.MakePattern(1);
            using (LoopbackDevice device = new LoopbackDevice(new[] { SelfTest.BuildPacket(1, true, samples, false) }))
            {
                // Settings lines are separated by "\n".
                MainForm form = Open("port=" + device.Port + "\ncsvFormat=1\nunit=1\nrangeG=8", "127.0.0.1", "1", csv);
                try
                {
                    Assert.True(Pump(() => Counter(form, "包") == 1 && Status(form) == "采集已停止"));
                    Click(form, "停止");
                }
                finally
                {
                    Shut(form);
                }
            }
            string[] lines = File.ReadAllLines(csv);
            // At ±8 g, 32768 counts span 8 g, which is 4096 counts per g; a raw 4096 prints as
            // "1.000000".
            Func<int, string> g = k => (samples[k] / 4096.0).ToString("F6", CultureInfo.InvariantCulture);
            Assert.Equal("Index,Time(s),X(g),Y(g),Z(g)", lines[0]);
            // lines[2] is sample 1, after the header and sample 0. Its time is 1 / 4000 = 0.000250
            // s, and its axes are pattern entries 3, 4 and 5.
            Assert.Equal("1,0.000250," + g(3) + "," + g(4) + "," + g(5), lines[2]);
            // One header line plus 1024 sample lines.
            Assert.Equal(1025, lines.Length);
            File.Delete(csv);
        }

        // Job 6: --demo fills the waveform without a network; 停止 ends it.
        [Fact]
        public void DemoFillsTheWaveformUntilStopped()
        {
            MainForm form = Open("", "--demo");
            try
            {
                WaveformView view = One<WaveformView>(form);
                Assert.True(Pump(() => view.Buffer.Count >= 2048));
                Click(form, "停止");
                long total = view.Buffer.TotalSamples;
                // Waits 600 ms after 停止; an unchanged total shows no samples arrived after the
                // stop.
                Pump(() => false, 600);
                Assert.Equal(total, view.Buffer.TotalSamples);
                Assert.Equal("已停止", Status(form));
            }
            finally
            {
                Shut(form);
            }
        }

        // Job 7: 清空波形 empties the waveform and the counters.
        [Fact]
        public void ClearEmptiesWaveformAndCounters()
        {
            MainForm form = Open("", "--demo");
            try
            {
                // Stopped first, so no new demo packets refill the counters after the clear.
                Assert.True(Pump(() => Counter(form, "包") > 0));
                Click(form, "停止");
                Click(form, "清空波形");
                Assert.Equal(0, Counter(form, "包"));
                Assert.Equal(0, Counter(form, "采样点"));
                Assert.Equal(0, One<WaveformView>(form).Buffer.Count);
            }
            finally
            {
                Shut(form);
            }
        }

        // Job 8: unit g at 8g relabels the bands; a fixed band sets the waveform's and the spectrum's range.
        [Fact]
        public void RangeBandsFollowUnitAndRange()
        {
            MainForm form = Open("");
            try
            {
                // "g" only matches the unit box and "8g" only the range box, and the band box is
                // then found by its "±8" item.
                Select(form, "g");
                Select(form, "8g");
                // After 自动调整, the fixed bands halve from ±8 down to ±0.25, followed by 自定义....
                Assert.Equal(new object[] { "自动调整", "±8", "±4", "±2", "±1", "±0.5", "±0.25", "自定义..." }, Combo(form, "±8").Items.Cast<object>());
                Select(form, "±4");
                WaveformView view = One<WaveformView>(form);
                Assert.False(view.AutoScale);
                Assert.Equal(-4.0, view.FixedYMin);
                Assert.Equal(4.0, view.FixedYMax);
                // "≤2" matches the spectrum's band box, which must neither auto-scale nor use the
                // shared range.
                Select(form, "≤2");
                SpectrumView spectrum = One<SpectrumView>(form);
                Assert.False(spectrum.AutoScale || spectrum.UseSharedRange);
                Assert.Equal(2.0, spectrum.FixedYMax);
            }
            finally
            {
                Shut(form);
            }
        }

        // Job 10: settings changed in one window are there in the next.
        [Fact]
        public void SettingsCarryOverToTheNextWindow()
        {
            MainForm form = Open("");
            Select(form, "m/s²");
            Select(form, "5000");
            // Shut closes and disposes the first window; the next one is built without Open, so
            // the settings file is not rewritten in between.
            Shut(form);

            MainForm next = new MainForm();
            try
            {
                Assert.Equal("m/s²", Combo(next, "g").SelectedItem);
                // The box is found by its "20000" item; the chosen 5000 must also reach the
                // waveform's window size.
                Assert.Equal("5000", Combo(next, "20000").SelectedItem);
                Assert.Equal(5000, One<WaveformView>(next).WindowSamples);
            }
            finally
            {
                next.Dispose();
            }
        }

        // Job 12: a refused connection ends the capture with an error message.
        [Fact]
        public void RefusedConnectionEndsWithAnError()
        {
            // Borrows a port the system reports as free and stops listening, so the client has
            // nothing to connect to.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            List<string> errors = new List<string>();
            CaptureClient client = new CaptureClient();
            client.Message += (text, isError) => { if (isError) lock (errors) errors.Add(text); };
            client.Start("127.0.0.1", port, 0, 0);
            // True means the client stopped within 6 s.
            Assert.True(client.WaitForStop(6000));
            Assert.False(client.IsRunning);
            // Exactly one error message is expected, and it starts with 采集出错.
            Assert.StartsWith("采集出错", Assert.Single(errors));
        }

        // Job 12: an empty IP, or a bad port, duration or rate, gives a message and no connection.
        [Theory]
        [InlineData("127.0.0.1", "")]
        [InlineData("PORT", "80a")]
        [InlineData("7", "-1")]
        [InlineData("4000", "0")]
        public void BadInputIsRefusedBeforeConnecting(string field, string typed)
        {
            using (LoopbackDevice device = new LoopbackDevice(new byte[0][]))
            {
                MainForm form = Open("ip=127.0.0.1\nport=" + device.Port + "\nduration=7\nrate=4000");
                string caption = null;
                // A Forms timer ticks on the UI thread while the message box runs its own loop.
                // Each tick records the caption of every window other than the main one and closes
                // it; ToList is needed because closing changes OpenForms.
                Timer dismiss = new Timer { Interval = 50 };
                dismiss.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                    {
                        caption = open.Text;
                        open.Close();
                    }
                };
                try
                {
                    Field(form, field.Replace("PORT", device.Port.ToString())).Text = typed;
                    dismiss.Start();
                    Click(form, "开始采集");
                    // Allows up to 500 ms for a connection that should not come; the wait is
                    // expected to time out.
                    Pump(() => device.Connected, 500);
                    dismiss.Stop();
                    Assert.Equal("参数错误", caption);
                    Assert.False(device.Connected);
                    // 开始采集 stays enabled, so the form did not go into capture.
                    Assert.True(Button(form, "开始采集").Enabled);
                }
                finally
                {
                    dismiss.Dispose();
                    Shut(form);
                }
            }
        }

        // Job 11: closing while capturing asks first; answering No keeps the window and the capture.
        [Fact]
        public void CloseWhileCapturingAsksFirst()
        {
            MainForm form = Open("", "--demo");
            string caption = null;
            Timer answer = new Timer { Interval = 50 };
            answer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                {
                    caption = open.Text;
                    // Clicks No whether the dialog's buttons are in Chinese or English.
                    All(open).OfType<Button>().Single(b => b.Text == "否" || b.Text == "No").PerformClick();
                }
            };
            try
            {
                WaveformView view = One<WaveformView>(form);
                answer.Start();
                // Close blocks while the question is shown, until the timer answers it.
                form.Close();
                answer.Stop();
                Assert.Equal("正在采集", caption);
                Assert.False(form.IsDisposed);
                long total = view.Buffer.TotalSamples;
                // The sample total still grows, so the capture kept running after the No.
                Assert.True(Pump(() => view.Buffer.TotalSamples > total));
            }
            finally
            {
                answer.Dispose();
                Shut(form);
            }
        }

        // Job 13: the built-in self-test passes.
        [Fact]
        public void SelfTestPasses()
        {
            // Run returns 0 when every check of the self-test passes.
            Assert.Equal(0, SelfTest.Run());
        }
    }
}
