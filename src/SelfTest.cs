/*
 * Runs a device-free check of the capture pipeline and reports each result as an OK or FAIL line.
 * Run builds synthetic packets with BuildPacket and MakePattern and feeds them to the packet
 * parser in odd-sized chunks. It then pushes samples through the ring buffer, the CSV recorder,
 * offscreen waveform and spectrum drawing and the settings store, and tests the capture client's
 * stop sequence against a loopback TCP server thread. Every step goes through Check, which shares
 * one report builder and one failure counter, so later steps still run after an earlier failure.
 * The finished report is written to selftest.log beside the executable and, when a console can be
 * attached, to that console; the exit code is 0 only when no check failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Collect
{
    /// <summary>
    /// 不需要设备的自检，用 collect.exe --selftest 运行。<br/>
    /// 用途：在没有测试设备时，本机把报文解析、数值换算、CSV 写文件、波形和频谱渲染、设置保存以及停止流程走一遍。
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Process id that the Win32 AttachConsole call takes as a request to attach to the console
        /// of the parent process.
        /// </summary>
        private const int AttachParentProcess = -1;

        /// <summary>
        /// Win32 import used only at the end of Run; it returns false when there is no parent
        /// console to attach to.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        public static bool IsRequested(string[] args)
        {
            // A null argument array means no self-test, so a normal start never reaches the loop.
            if (args == null) return false;
            for (int i = 0; i < args.Length; i++)
            {
                // Null entries are read as empty strings rather than throwing. Matching ignores
                // surrounding whitespace and case, so " /SelfTest " also selects the self-test,
                // and one matching argument anywhere in the list is enough.
                string a = args[i] == null ? "" : args[i].Trim().ToLowerInvariant();
                if (a == "--selftest" || a == "/selftest" || a == "-selftest") return true;
            }
            return false;
        }

        public static int Run()
        {
            // The report and the failure count are passed by reference through every Check call
            // and both stop tests, so the report lines appear in the order of the calls below.
            StringBuilder report = new StringBuilder();
            int failures = 0;
            report.AppendLine("collect self-test");
            report.AppendLine("----------------");

            // 1. 报文大小和 CRC-32
            Check(report, ref failures, "packet layout (whole packet 6164 bytes, payload 3072 shorts)",
                  AccProtocol.PacketSize == 6164 && AccProtocol.PayloadBytes == 6144 && AccProtocol.PayloadShorts == 3072,
                  "PacketSize=6164 PayloadBytes=6144 PayloadShorts=3072");

            // The ASCII digits 1 to 9 are the standard CRC-32 check input; any table or polynomial
            // error changes the result, which the report shows in hex.
            byte[] crcVector = Encoding.ASCII.GetBytes("123456789");
            uint crc = AccProtocol.Crc32(crcVector, 0, crcVector.Length);
            Check(report, ref failures, "CRC32(\"123456789\") = 0xCBF43926", crc == 0xCBF43926u,
                  "0x" + crc.ToString("X8", CultureInfo.InvariantCulture));

            // 2. 数值换算
            double factorG = SampleUnits.Factor(SampleUnit.G, 16);
            // A 16 g full scale over signed 16-bit counts gives 32768 / 16 = 2048 counts per g, so
            // the factor must equal 1/2048 within 1e-15.
            Check(report, ref failures, "16g range -> 1/2048 g per count",
                  Math.Abs(factorG - 1.0 / 2048.0) < 1e-15, factorG.ToString("G17", CultureInfo.InvariantCulture));

            // 3. 报文解析：三包、任意切分分片
            short[] packet1 = MakePattern(1);
            // Seeds 1, 2 and 3 shift every value by 1000 per packet, so a payload taken from the
            // wrong packet would differ at every index.
            short[] packet2 = MakePattern(2);
            short[] packet3 = MakePattern(3);
            // Three back-to-back packets, 3 × 6164 = 18492 bytes; only the third carries the end
            // tail tag.
            byte[] series = Concat(new byte[][]
                                       {
                                           BuildPacket(1, false, packet1, false),
                                           BuildPacket(2, false, packet2, false),
                                           BuildPacket(3, true, packet3, false)
                                       });
            // One parser instance receives all the chunks, so any partial packet it holds between
            // Feed calls has to carry over to the next call.
            AccPacketParser parser = new AccPacketParser();
            List<AccPacket> seen = new List<AccPacket>();
            int offset = 0;
            while (offset < series.Length)
            {
                // 777 does not divide 6164, so packet boundaries fall inside chunks: 18492 bytes
                // become 23 chunks of 777 and a last one of 621, and each packet is split across
                // at least two Feed calls.
                int n = Math.Min(777, series.Length - offset);
                byte[] part = new byte[n];
                Buffer.BlockCopy(series, offset, part, 0, n);
                parser.Feed(part, n, seen);
                offset += n;
            }
            Check(report, ref failures, "parse 3 packets fed in 777-byte chunks",
                  seen.Count == 3 && seen[0].CrcValid && seen[1].CrcValid && seen[2].CrcValid,
                  "packets=" + seen.Count);
            // The detail shows the third packet's tail tag in hex, so a wrong end flag can be read
            // straight off the report.
            Check(report, ref failures, "pk = 1,2,3 with last-packet flag on the 3rd",
                  seen.Count == 3 && seen[0].PacketNumber == 1 && seen[1].PacketNumber == 2 && seen[2].PacketNumber == 3 &&
                  !seen[0].IsLastPacket && !seen[1].IsLastPacket && seen[2].IsLastPacket,
                  seen.Count == 3 ? ("tail3=0x" + seen[2].TailTag.ToString("X8")) : "n/a");
            // Only packet 1 is compared value by value; the count test comes first so a short
            // result fails the check instead of throwing on seen[0].
            Check(report, ref failures, "payload of packet 1 matches the data sent",
                  seen.Count == 3 && SamplesEqual(packet1, seen[0].Samples), "");

            List<AccPacket> bad = new List<AccPacket>();
            // With corruptCrc set, BuildPacket flips the low 8 bits of the stored CRC; the parser
            // must still return that one packet, marked CrcValid false, rather than dropping it.
            new AccPacketParser().Feed(BuildPacket(1, false, MakePattern(9), true), AccProtocol.PacketSize, bad);
            Check(report, ref failures, "bad CRC detected", bad.Count == 1 && !bad[0].CrcValid, "count=" + bad.Count);

            // 失同步后应跳过垃圾数据重新找到下一包
            AccPacketParser sync = new AccPacketParser();
            // Resync case: 400 bytes of a constant filler arrive in one Feed call, and the two
            // valid packets follow in a second call on the same parser.
            List<AccPacket> afterGarbage = new List<AccPacket>();
            byte[] garbage = new byte[400];
            for (int i = 0; i < garbage.Length; i++) garbage[i] = 0x5A;
            sync.Feed(garbage, garbage.Length, afterGarbage);
            byte[] tail = Concat(new byte[][]
                                     {
                                         BuildPacket(1, false, MakePattern(4), false),
                                         BuildPacket(2, true, MakePattern(5), false)
                                     });
            sync.Feed(tail, tail.Length, afterGarbage);
            // LostBytes must account for at least all 400 filler bytes; it may count more if the
            // parser discards extra bytes while searching for a header.
            Check(report, ref failures, "resync after 400 garbage bytes",
                  afterGarbage.Count == 2 && afterGarbage[0].CrcValid && afterGarbage[1].CrcValid && sync.LostBytes >= 400,
                  "packets=" + afterGarbage.Count + " lostBytes=" + sync.LostBytes);

            // 4. 环形缓冲
            WaveformBuffer buffer = new WaveformBuffer(4096);
            // Capacity 4096 exceeds the 2 × 1024 frames appended below, so nothing wraps here and
            // Count must come to 2048 frames.
            short[] first = MakePattern(6);
            short[] second = MakePattern(7);
            buffer.Append(first, first.Length);
            buffer.Append(second, second.Length);
            float[] outX = new float[16], outY = new float[16], outZ = new float[16];
            // CopyLatest asks for the 16 newest frames, one float per channel per frame, and
            // returns how many it filled.
            int copied = buffer.CopyLatest(16, outX, outY, outZ);
            bool bufferOk = buffer.Count == 2048 && copied == 16;
            if (bufferOk)
            {
                // The newest 16 frames start at short index 3072 − 48 = 3024 of the second packet;
                // outX[i] is checked against the X value at 3024 + 3i, oldest first, so reversed
                // or shifted output fails.
                int newestOffset = second.Length - 16 * 3;
                for (int i = 0; i < 16 && bufferOk; i++)
                {
                    bufferOk = Math.Abs(outX[i] - second[newestOffset + i * 3 + 0]) < 0.001f;
                }
            }
            Check(report, ref failures, "ring buffer returns the newest samples in order", bufferOk,
                  "count=" + buffer.Count + " copied=" + copied);

            // Seed 3 gives a first frame of −27000, −26993, −26986, from 3000 + 7k − 30000 for k =
            // 0, 1 and 2.
            short[] csvPacket = MakePattern(3);
            string simplePath = TempPath("simple");
            long lineCount;
            string header, firstLine;
            // Raw unit with scale 1.0 leaves the counts unchanged; two copies of the packet make 2
            // × 1024 = 2048 data lines.
            bool wrote = WriteCsv(simplePath, CsvFormat.Simple, SampleUnit.Raw, 1.0, 2, csvPacket, out lineCount, out header, out firstLine);
            // For seed 3 the expected simple line is " -27000,-26993,-26986", with the leading
            // space and invariant-culture numbers.
            string expectedFirst = " " + csvPacket[0].ToString(CultureInfo.InvariantCulture) + "," +
                                   csvPacket[1].ToString(CultureInfo.InvariantCulture) + "," +
                                   csvPacket[2].ToString(CultureInfo.InvariantCulture);
            Check(report, ref failures, "csv simple format = \" x,y,z\"",
                  wrote && lineCount == 2048 && firstLine == expectedFirst,
                  "lines=" + lineCount + " first=\"" + firstLine + "\"");

            string detailPath = TempPath("detailed");
            long detailLines;
            string detailHeader, detailFirst;
            // The detailed file converts counts to g with the 16 g factor, so its first data line
            // must start with index 0 and time 0.000000 s before the scaled values.
            bool wroteDetailed = WriteCsv(detailPath, CsvFormat.Detailed, SampleUnit.G, SampleUnits.Factor(SampleUnit.G, 16), 2, csvPacket, out detailLines, out detailHeader, out detailFirst);
            bool headerOk = detailHeader == "Index,Time(s),X(g),Y(g),Z(g)";
            Check(report, ref failures, "csv detailed format = header + index/time/values in g",
                  wroteDetailed && detailLines == 2048 && headerOk && detailFirst.StartsWith("0,0.000000,", StringComparison.Ordinal),
                  "lines=" + detailLines + " first=\"" + detailFirst + "\"");

            // 5. 离屏渲染：三条通道都能画出来
            int redPixels = 0, greenPixels = 0, bluePixels = 0;
            // Holds either the pixel counts or an exception message, so the report line always
            // explains the outcome.
            string renderError;
            try
            {
                // 1024 frames of 50, 30 and 10 Hz sines at 4000 Hz on X, Y and Z, with amplitudes
                // of 1500, 1200 and 900 counts.
                short[] ramp = new short[3072];
                for (int i = 0; i < 1024; i++)
                {
                    double t = i / 4000.0;
                    ramp[i * 3 + 0] = (short)(1500 * Math.Sin(2 * Math.PI * 50 * t));
                    ramp[i * 3 + 1] = (short)(1200 * Math.Sin(2 * Math.PI * 30 * t));
                    ramp[i * 3 + 2] = (short)(900 * Math.Sin(2 * Math.PI * 10 * t));
                }
                WaveformBuffer rampBuffer = new WaveformBuffer(8192);
                rampBuffer.Append(ramp, ramp.Length);
                // Appending the same block twice gives 2048 frames, more than the 2000-sample
                // window, so the window is fully covered with data.
                rampBuffer.Append(ramp, ramp.Length);
                using (WaveformView view = new WaveformView())
                {
                    view.Buffer = rampBuffer;
                    view.WindowSamples = 2000;
                    view.SampleRate = 4000;
                    view.ValueScale = 1.0;
                    view.UnitName = SampleUnits.DisplayName(SampleUnit.Raw);
                    view.AutoScale = true;
                    // Draw takes the target size explicitly, so the view renders into a 900 × 400
                    // bitmap without any window.
                    using (Bitmap bitmap = new Bitmap(900, 400))
                    {
                        using (Graphics g = Graphics.FromImage(bitmap))
                        {
                            view.Draw(g, bitmap.Width, bitmap.Height);
                        }
                        for (int y = 0; y < bitmap.Height; y++)
                        {
                            for (int x = 0; x < bitmap.Width; x++)
                            {
                                Color c = bitmap.GetPixel(x, y);
                                // Pixels are sorted into mostly red, mostly green and mostly blue
                                // with the same thresholds as IsTraceColor; each colour must
                                // exceed 100 pixels, so a single missing channel fails the check.
                                if (c.R > 180 && c.G < 140 && c.B < 140) redPixels++;
                                else if (c.G > 150 && c.R < 140 && c.B < 140) greenPixels++;
                                else if (c.B > 180 && c.R < 140 && c.G < 170) bluePixels++;
                            }
                        }
                    }
                }
                renderError = "red=" + redPixels + " green=" + greenPixels + " blue=" + bluePixels;
            }
            catch (Exception ex)
            {
                renderError = ex.Message;
            }
            Check(report, ref failures, "offscreen render draws X/Y/Z traces",
                  redPixels > 100 && greenPixels > 100 && bluePixels > 100, renderError);

            // 5b. 数据不足一个窗口时，左侧没有数据的那部分坐标区里不应出现轨迹（比如连到左上角的线）。
            int strayPixels = 0;
            // Only 1024 frames against a 20000-sample window, so most of the window holds no data
            // at all.
            string strayError;
            try
            {
                short[] ramp = new short[3072];
                for (int i = 0; i < 1024; i++)
                {
                    double t = i / 4000.0;
                    ramp[i * 3 + 0] = (short)(1500 * Math.Sin(2 * Math.PI * 50 * t));
                    ramp[i * 3 + 1] = (short)(1200 * Math.Sin(2 * Math.PI * 30 * t));
                    ramp[i * 3 + 2] = (short)(900 * Math.Sin(2 * Math.PI * 10 * t));
                }
                WaveformBuffer rampBuffer = new WaveformBuffer(8192);
                rampBuffer.Append(ramp, ramp.Length);
                using (WaveformView view = new WaveformView())
                {
                    view.Buffer = rampBuffer;
                    view.WindowSamples = 20000;
                    view.SampleRate = 4000;
                    view.ValueScale = 1.0;
                    view.UnitName = SampleUnits.DisplayName(SampleUnit.Raw);
                    view.AutoScale = true;
                    using (Bitmap bitmap = new Bitmap(900, 400))
                    {
                        using (Graphics g = Graphics.FromImage(bitmap))
                        {
                            view.Draw(g, bitmap.Width, bitmap.Height);
                        }
                        // The scanned rectangle covers rows 34 to 359 and columns 74 to 399, the
                        // left part of the plot; any trace-coloured pixel found there is counted
                        // as stray.
                        for (int y = 34; y < 360; y++)
                        {
                            for (int x = 74; x < 400; x++)
                            {
                                Color c = bitmap.GetPixel(x, y);
                                bool traceish = (c.R > 180 && c.G < 140 && c.B < 140) ||
                                                (c.G > 150 && c.R < 140 && c.B < 140) ||
                                                (c.B > 180 && c.R < 140 && c.G < 170);
                                if (traceish) strayPixels++;
                            }
                        }
                    }
                }
                strayError = "strayPixels=" + strayPixels;
            }
            catch (Exception ex)
            {
                strayError = ex.Message;
            }
            Check(report, ref failures, "no stray line to top-left corner", strayPixels == 0, strayError);

            // 5c. 去直流：带大直流偏置的数据画在固定 ±9000 坐标上，去直流后轨迹应全部落在坐标区中部，
            //     不去直流时则会落到中部以外。
            int centeredOutside = 0;
            // Offsets of 8000, −6000 and 2000 counts carry small sines; the same buffer is drawn
            // twice on the same fixed ±9000 scale, with and without DC removal.
            int rawOutside = 0;
            string dcError;
            try
            {
                short[] ramp = new short[3072];
                for (int i = 0; i < 1024; i++)
                {
                    double t = i / 4000.0;
                    ramp[i * 3 + 0] = (short)(8000 + 500 * Math.Sin(2 * Math.PI * 50 * t));
                    ramp[i * 3 + 1] = (short)(-6000 + 400 * Math.Sin(2 * Math.PI * 30 * t));
                    ramp[i * 3 + 2] = (short)(2000 + 300 * Math.Sin(2 * Math.PI * 10 * t));
                }
                WaveformBuffer rampBuffer = new WaveformBuffer(8192);
                rampBuffer.Append(ramp, ramp.Length);
                // With DC removal the traces swing at most ±500 counts, under 3% of the
                // 18000-count span, so they must stay in the centre band; without it X near +8000
                // and Y near −6000 must land outside.
                centeredOutside = CountTracePixelsOutsideCenterBand(rampBuffer, true);
                rawOutside = CountTracePixelsOutsideCenterBand(rampBuffer, false);
                dcError = "outsideBand(去直流)=" + centeredOutside + " outsideBand(不去直流)=" + rawOutside;
            }
            catch (Exception ex)
            {
                dcError = ex.Message;
            }
            Check(report, ref failures, "DC removal centers the traces", centeredOutside == 0 && rawOutside > 0, dcError);

            // 6. 频谱分析（500Hz 正弦 + 1.2kHz 0.4 幅值分量）
            bool peakPhysicalOk = false, peakAmpOk = false, resolutionOk = false;
            bool insufficientOk = false, renderedOk = false;
            string specError;
            try
            {
                // 4096 frames at 4000 Hz give a bin width of 4000 / 4096 ≈ 0.977 Hz; 500 Hz falls
                // exactly on bin 512, so its energy is not spread across neighbouring bins.
                const int fftSize = 4096;
                short[] signal = new short[fftSize * 3];
                for (int i = 0; i < fftSize; i++)
                {
                    double t = i / 4000.0;
                    // The summed tone stays below 1400 counts, well inside the short range, and
                    // the same value goes to all three channels.
                    short v = (short)(1000 * Math.Sin(2 * Math.PI * 500 * t) + 400 * Math.Sin(2 * Math.PI * 1200 * t));
                    signal[i * 3 + 0] = v;
                    signal[i * 3 + 1] = v;
                    signal[i * 3 + 2] = v;
                }
                WaveformBuffer specBuffer = new WaveformBuffer(fftSize * 2);
                specBuffer.Append(signal, signal.Length);
                SpectrumView spec = new SpectrumView();
                spec.Buffer = specBuffer;
                spec.SampleRate = 4000;
                spec.FftSize = fftSize;
                spec.ValueScale = 1.0;
                spec.UnitName = "raw";
                spec.Update(true);

                double peakX = spec.PeakFrequency(0);
                double peakY = spec.PeakAmplitude(0);
                // The peak must lie within 1.5 bins, about ±1.46 Hz, of 500 Hz, so the smaller
                // 1200 Hz component must not be picked; its amplitude must be within 20 counts of
                // 1000.
                peakPhysicalOk = spec.HasData && Math.Abs(peakX - 500) <= spec.FrequencyResolution * 1.5;
                peakAmpOk = Math.Abs(peakY - 1000.0) <= 20;
                specError = "peak=" + WaveformView.FormatValue(peakX) + "Hz amp=" + WaveformView.FormatValue(peakY) +
                            " df=" + WaveformView.FormatValue(spec.FrequencyResolution) + "Hz";

                double originalDf = spec.FrequencyResolution;
                // Only FrequencyResolution is read after this change, so 4096 buffered frames are
                // enough: about 0.977 Hz must become about 0.488 Hz.
                spec.FftSize = 8192;
                resolutionOk = Math.Abs(spec.FrequencyResolution * 2 - originalDf) < 1e-9;

                // 数据不足时不该给结果。
                WaveformBuffer tiny = new WaveformBuffer(4096);
                // The first 1024 frames of the signal; BlockCopy counts bytes, hence few.Length ×
                // 2.
                short[] few = new short[1024 * 3];
                Buffer.BlockCopy(signal, 0, few, 0, few.Length * 2);
                tiny.Append(few, few.Length);
                spec.Buffer = tiny;
                // FftSize is still 8192 here, so 1024 frames fall far short of one FFT block and
                // HasData must be false even after a forced update.
                spec.Update(true);
                insufficientOk = !spec.HasData;
                // The full buffer and size 4096 are restored and recomputed before drawing, so the
                // render check below sees a valid spectrum.
                spec.Buffer = specBuffer;
                spec.FftSize = 4096;
                spec.Update(true);

                using (Bitmap bitmap = new Bitmap(900, 300))
                {
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        spec.Draw(g, bitmap.Width, bitmap.Height);
                    }
                    int spectrumColored = 0;
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        for (int x = 0; x < bitmap.Width; x++)
                        {
                            if (IsTraceColor(bitmap.GetPixel(x, y))) spectrumColored++;
                        }
                    }
                    // More than 100 trace-coloured pixels anywhere in the 900 × 300 bitmap count
                    // as a drawn spectrum.
                    renderedOk = spectrumColored > 100;
                }
            }
            catch (Exception ex)
            {
                specError = ex.Message;
            }
            Check(report, ref failures, "FFT peak frequency = 500Hz", peakPhysicalOk, specError);
            Check(report, ref failures, "FFT peak amplitude = 1000 counts", peakAmpOk, specError);
            Check(report, ref failures, "doubling FFT size halves frequency resolution", resolutionOk, "");
            Check(report, ref failures, "no spectrum before enough samples", insufficientOk, "");
            Check(report, ref failures, "offscreen render draws the spectrum", renderedOk, "");

            // 6b. 环形缓冲写满之后，频谱必须继续分析最近 N 点。
            bool rollingOk = false;
            string rollingError;
            try
            {
                // Capacity 8192 frames, but three tones of 4096 frames each are appended, 12288 in
                // total, so the buffer wraps and keeps only the last two tones.
                WaveformBuffer rolling = new WaveformBuffer(8192);
                SpectrumView spec = new SpectrumView();
                spec.Buffer = rolling;
                spec.SampleRate = 4000;
                spec.FftSize = 4096;
                spec.ValueScale = 1.0;
                spec.UnitName = "raw";

                AppendTone(rolling, 500, 1000, 4096);
                spec.Update(true);
                AppendTone(rolling, 1000, 1000, 4096);
                spec.Update(false);
                AppendTone(rolling, 1500, 1000, 4096);
                spec.Update(false);

                double peak = spec.PeakFrequency(0);
                // Passes only if all three Update calls counted and the peak is the newest 1500 Hz
                // tone, not the 500 Hz one that was overwritten by the wrap.
                rollingOk = Math.Abs(peak - 1500) <= spec.FrequencyResolution * 1.5 && spec.UpdateCount == 3;
                rollingError = "buffered=" + rolling.Count + " total=" + rolling.TotalSamples + " updates=" + spec.UpdateCount +
                               " peak=" + WaveformView.FormatValue(peak) + "Hz";
            }
            catch (Exception ex)
            {
                rollingError = ex.Message;
            }
            Check(report, ref failures, "spectrum keeps updating when the ring buffer is full", rollingOk, rollingError);

            // 6c. 频谱 Y 轴的范围，三种手段必须都能生效：共享范围、固定数值、恢复自动。
            bool axisOk = false;
            string axisError;
            try
            {
                // 4096 frames of a 500-count, 500 Hz tone on all channels; 500 Hz lands exactly on
                // a bin, so the drawn peak is expected at 500 counts.
                short[] halfSine = new short[12288];
                for (int i = 0; i < 4096; i++)
                {
                    short v = (short)(500 * Math.Sin(2 * Math.PI * 500 * i / 4000));
                    halfSine[i * 3 + 0] = v;
                    halfSine[i * 3 + 1] = v;
                    halfSine[i * 3 + 2] = v;
                }
                WaveformBuffer buf = new WaveformBuffer(8192);
                buf.Append(halfSine, halfSine.Length);
                SpectrumView spec = new SpectrumView();
                spec.Buffer = buf;
                spec.SampleRate = 4000;
                spec.FftSize = 4096;
                spec.ValueScale = 1.0;
                spec.UnitName = "raw";

                // 共享范围 ±1000。
                spec.UseSharedRange = true;
                // Update(true) runs only once, for the first case; the later cases redraw the same
                // spectrum under different axis settings.
                spec.AutoScale = false;
                spec.SetSharedRange(-1000, 1000);
                spec.Update(true);
                int topSharedPlus1000 = SpectrumTopPixel(spec, 900, 300);

                // 共享 ±2000：同一个数据频谱整体下沉到共享范围里应有的高度。
                spec.SetSharedRange(-2000, 2000);
                int topSharedPlus2000 = SpectrumTopPixel(spec, 900, 300);

                // 固定范围：不用共享范围。
                spec.UseSharedRange = false;
                spec.AutoScale = false;
                // Fixed limits apply here because both UseSharedRange and AutoScale are off.
                spec.FixedYMin = 0;
                spec.FixedYMax = 1000;
                int topFixed1000 = SpectrumTopPixel(spec, 900, 300);
                spec.FixedYMax = 2000;
                int topFixed2000 = SpectrumTopPixel(spec, 900, 300);

                spec.AutoScale = true;
                // After ResetRange with AutoScale on, the peak must sit within the top 70 rows.
                spec.ResetRange();
                int topAuto = SpectrumTopPixel(spec, 900, 300);

                // 峰值 500 计数时各范围下预期的顶边行号
                double expectSharedPlus1000 = 73.25;
                // The four expected rows fit row = 10 + 253 × (max − 500) / (max − min); fixed 0
                // to 1000 gives 10 + 253 × 0.5 = 136.5, and shared ±2000 gives 10 + 253 × 0.375 =
                // 104.875.
                double expectSharedPlus2000 = 104.875;
                double expectFixed1000 = 136.5;
                double expectFixed2000 = 199.75;

                // Each measured row may miss its expected row by up to 4 pixels; a −1 from
                // SpectrumTopPixel fails every case.
                axisOk = Math.Abs(topSharedPlus1000 - expectSharedPlus1000) <= 4 &&
                         Math.Abs(topSharedPlus2000 - expectSharedPlus2000) <= 4 &&
                         Math.Abs(topFixed1000 - expectFixed1000) <= 4 &&
                         Math.Abs(topFixed2000 - expectFixed2000) <= 4 &&
                         topAuto >= 0 && topAuto < 70;
                axisError = "shared(±1000)=" + topSharedPlus1000 + "/" + expectSharedPlus1000.ToString("F0") +
                            " shared(±2000)=" + topSharedPlus2000 + "/" + expectSharedPlus2000.ToString("F0") +
                            " fixed(0~1000)=" + topFixed1000 + "/" + expectFixed1000.ToString("F0") +
                            " fixed(0~2000)=" + topFixed2000 + "/" + expectFixed2000.ToString("F0") +
                            " auto=" + topAuto;
            }
            catch (Exception ex)
            {
                axisError = ex.Message;
            }
            Check(report, ref failures, "spectrum Y axis follows the selected range", axisOk, axisError);

            // 7. 设置的保存与读回
            bool settingsOk = false;
            string settingsError;
            try
            {
                // TickCount in the file name keeps repeated runs apart; the path does not exist
                // yet, so LoadFrom also meets a missing file here.
                string path = Path.Combine(Path.GetTempPath(), "collect-selftest-settings-" + Environment.TickCount + ".ini");
                SettingsStore store = SettingsStore.LoadFrom(path);
                store.Set("ip", "192.168.71.88");
                store.Set("port", 5001);
                store.Set("rangeG", 16);
                store.Set("rate", 4000);
                store.Set("csv", true);
                // A path with non-ASCII characters checks that saving and loading round-trip them
                // unchanged.
                store.Set("csvPath", "d:\\测试\\数据.csv");
                store.Save();

                SettingsStore loaded = SettingsStore.LoadFrom(path);
                // A second store reads the file back through the string, int and bool getters; the
                // absent key must fall back to the given defaults 7 and true, and LastError must
                // stay null.
                settingsOk = loaded.Get("ip", "") == "192.168.71.88" &&
                             loaded.GetInt("port", 0) == 5001 &&
                             loaded.GetInt("rangeG", 0) == 16 &&
                             loaded.GetInt("rate", 0) == 4000 &&
                             loaded.GetBool("csv", false) &&
                             loaded.Get("csvPath", "") == "d:\\测试\\数据.csv" &&
                             loaded.GetInt("missing", 7) == 7 &&
                             loaded.GetBool("missing", true) &&
                             loaded.LastError == null;

                // 真实入口的默认路径必须含有 collect-fensaren。
                settingsOk = settingsOk && SettingsStore.Load().FilePath.IndexOf("collect-fensaren", StringComparison.OrdinalIgnoreCase) >= 0;

                // 坏行视而不见，不影响其它项
                File.AppendAllText(path, "这不是一行设置\r\nno_equals_sign\r\n");
                // Two malformed lines, one of them without an equals sign, were appended; earlier
                // keys must still read correctly after the reload.
                SettingsStore reloaded = SettingsStore.LoadFrom(path);
                settingsOk = settingsOk && reloaded.GetInt("port", 0) == 5001 && reloaded.Get("csvPath", "") == "d:\\测试\\数据.csv";
                File.Delete(path);
                // On success the detail line shows the temp path that was used.
                settingsError = path;
            }
            catch (Exception ex)
            {
                settingsError = ex.Message;
            }
            Check(report, ref failures, "settings are saved and loaded back (incl. Chinese paths)", settingsOk, settingsError);

            // 8. 停止采集后继续接收到断开：设备的收尾数据必须继续收下来。
            RunStopDrainTest(report, ref failures);
            RunStopNoDataTest(report, ref failures);

            report.AppendLine("----------------");
            // The final line sums up the run; the count in brackets is the number of failed
            // checks.
            report.AppendLine(failures == 0 ? "RESULT: PASS" : "RESULT: FAIL (" + failures + ")");
            string text = report.ToString();
            try
            {
                // UTF8Encoding(true) writes a byte order mark ahead of the text; a failure to
                // write the log is ignored, so console output and the exit code are unaffected.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "selftest.log"), text, new UTF8Encoding(true));
            }
            catch { }
            // A GUI executable has no console, so output only appears when it can attach to the
            // console of the process that started it.
            // Mono has no AttachConsole entry point; there the process already writes to its console.
            bool attached;
            try { attached = AttachConsole(AttachParentProcess); }
            catch (EntryPointNotFoundException) { attached = true; }
            if (attached)
            {
                Console.WriteLine(text);
            }
            // Exit code 1 for any failed check and 0 otherwise, so a calling script can test the
            // result.
            return failures == 0 ? 0 : 1;
        }

        /// <summary>波形轨迹颜色：X 红、Y 绿、Z 蓝。</summary>
        private static bool IsTraceColor(Color c)
        {
            // The blue test allows green up to 169 while the others cap the second colour at 139,
            // so a blue with some green still counts as Z.
            return (c.R > 180 && c.G < 140 && c.B < 140) ||
                   (c.G > 150 && c.R < 140 && c.B < 140) ||
                   (c.B > 180 && c.R < 140 && c.G < 170);
        }

        /// <summary>
        /// 用带大直流偏置的数据在固定 ±9000 坐标上渲染，统计坐标区中部带以外的轨迹颜色像素数。
        /// </summary>
        private static int CountTracePixelsOutsideCenterBand(WaveformBuffer buffer, bool removeDc)
        {
            // The 1024-frame window matches the block the caller appended, so the whole block is
            // drawn against the fixed ±9000 scale.
            using (WaveformView view = new WaveformView())
            {
                view.Buffer = buffer;
                view.WindowSamples = 1024;
                view.SampleRate = 4000;
                view.ValueScale = 1.0;
                view.UnitName = SampleUnits.DisplayName(SampleUnit.Raw);
                view.AutoScale = false;
                view.FixedYMin = -9000;
                view.FixedYMax = 9000;
                view.RemoveDc = removeDc;
                using (Bitmap bitmap = new Bitmap(900, 400))
                {
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        view.Draw(g, bitmap.Width, bitmap.Height);
                    }
                    // Rows 138 to 247 are the centre band and are skipped; rows 60 to 375 outside
                    // it, and columns 74 up to 14 before the right edge, are scanned, and each
                    // trace-coloured pixel there is counted.
                    int bandTop = 138;
                    int bandBottom = 247;
                    int outside = 0;
                    for (int y = 60; y < 376; y++)
                    {
                        if (y >= bandTop && y <= bandBottom) continue;
                        for (int x = 74; x < bitmap.Width - 14; x++)
                        {
                            if (IsTraceColor(bitmap.GetPixel(x, y))) outside++;
                        }
                    }
                    return outside;
                }
            }
        }

        /// <summary>写一个 CSV 文件，再读回表头、首个数据行和数据行数。</summary>
        private static bool WriteCsv(string path, CsvFormat format, SampleUnit unit, double scale, int packetCount, short[] packet, out long dataLines, out string headerLine, out string firstDataLine)
        {
            // The outputs are set first so they are defined on every path; on an exception
            // firstDataLine carries the message and the method returns false.
            dataLines = 0;
            headerLine = "";
            firstDataLine = "";
            try
            {
                // The same packet array is queued packetCount times, and Stop is called inside the
                // using block, before the file is opened for reading.
                using (CsvRecorder recorder = new CsvRecorder(path, format, unit, scale, 4000))
                {
                    for (int i = 0; i < packetCount; i++) recorder.Enqueue(packet);
                    recorder.Stop();
                }
                using (StreamReader reader = new StreamReader(path))
                {
                    // Only the detailed format writes a header line; for the simple format the
                    // first line read is already data.
                    if (format == CsvFormat.Detailed) headerLine = reader.ReadLine();
                    firstDataLine = reader.ReadLine();
                    // dataLines counts the first data line plus every line after it, and an empty
                    // file yields 0.
                    long n = firstDataLine == null ? 0 : 1;
                    while (reader.ReadLine() != null) n++;
                    dataLines = n;
                }
                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                firstDataLine = ex.Message;
                return false;
            }
        }

        /// <summary>渲染频谱，返回坐标区里最上面一个轨迹颜色像素所在的行。</summary>
        private static int SpectrumTopPixel(SpectrumView view, int width, int height)
        {
            // Draws the view into a fresh bitmap, then scans top-down from row 30 to 36 rows above
            // the bottom, between columns 74 and 14 before the right edge, returning the first row
            // that holds any trace-coloured pixel, or −1 if none does.
            using (Bitmap bitmap = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    view.Draw(g, bitmap.Width, bitmap.Height);
                }
                // 频谱画"曲线"，最上面像素是数据点（值最大点）的位置
                for (int y = 30; y < height - 36; y++)
                {
                    for (int x = 74; x < width - 14; x++)
                    {
                        if (IsTraceColor(bitmap.GetPixel(x, y))) return y;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Appends frames of one sine at the fixed 4000 Hz rate, the same value on all three
        /// channels; the phase restarts at zero on each call, and values are truncated to short, so
        /// the amplitude must stay within the short range.
        /// </summary>
        private static void AppendTone(WaveformBuffer buffer, double frequency, double amplitude, int frames)
        {
            short[] xyz = new short[frames * 3];
            for (int i = 0; i < frames; i++)
            {
                short v = (short)(amplitude * Math.Sin(2 * Math.PI * frequency * i / 4000.0));
                xyz[i * 3 + 0] = v;
                xyz[i * 3 + 1] = v;
                xyz[i * 3 + 2] = v;
            }
            buffer.Append(xyz, xyz.Length);
        }

        /// <summary>
        /// A null actual array or a length mismatch counts as unequal; expected must not be null.
        /// </summary>
        private static bool SamplesEqual(short[] expected, short[] actual)
        {
            if (actual == null || actual.Length != expected.Length) return false;
            for (int i = 0; i < expected.Length; i++)
            {
                if (expected[i] != actual[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the temp file name from the tag and Environment.TickCount; the tag keeps two
        /// paths apart when both calls fall within the same tick.
        /// </summary>
        private static string TempPath(string tag)
        {
            return Path.Combine(Path.GetTempPath(), "collect-selftest-" + tag + "-" + Environment.TickCount + ".csv");
        }

        /// <summary>
        /// Counts a failure when ok is false and appends one report line: the marker, the name, and
        /// the detail after an arrow only when the detail is not empty.
        /// </summary>
        private static void Check(StringBuilder report, ref int failures, string name, bool ok, string detail)
        {
            if (!ok) failures++;
            report.Append(ok ? "[ OK ] " : "[FAIL] ");
            report.Append(name);
            if (!string.IsNullOrEmpty(detail))
            {
                report.Append("  -> ");
                report.Append(detail);
            }
            report.AppendLine();
        }

        internal static short[] MakePattern(int seed)
        {
            // 每个包 1024 帧 * 3 通道；让每个数都带包内下标，切分串话在数值上立刻暴露出来
            short[] data = new short[AccProtocol.PayloadShorts];
            // Value k is (7k + 1000 × seed) mod 60000 − 30000; for seed 1, k = 0 and 1 give −29000
            // and −28993. The modulus leaves 0 to 59999 for the non-negative sums used here, so
            // every result fits in a short.
            for (int k = 0; k < data.Length; k++)
            {
                data[k] = (short)((k * 7 + seed * 1000) % 60000 - 30000);
            }
            return data;
        }

        /// <summary>
        /// 模拟设备：收到 start 后发两个包；收到 stop 后慢半拍再补发三个包（最后一个带结束标志），然后断开。
        /// </summary>
        private static void RunStopDrainTest(StringBuilder report, ref int failures)
        {
            // The server thread answers start with packets 1 and 2. It answers stop with packets 3
            // to 5 after a 500 ms pause, 120 ms apart, the fifth with the end tail tag, then waits
            // 300 ms and closes the connection by leaving its using blocks. The test passes only
            // if 2 packets arrived before RequestStop, 5 in total, 3 of them counted as drain
            // packets, and the event fired once per packet.
            bool ok = false;
            string error = "";
            TcpListener listener = null;
            Thread server = null;
            try
            {
                // Port 0 lets the system pick a free loopback port, which is read back from
                // LocalEndpoint.
                listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
                listener.Start();
                int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;

                server = new Thread(delegate()
                {
                    try
                    {
                        using (TcpClient connection = listener.AcceptTcpClient())
                        using (NetworkStream stream = connection.GetStream())
                        {
                            byte[] cmd = new byte[256];
                            bool started = false;
                            bool stopSeen = false;
                            // The 10 s deadline bounds the server loop, and a read of zero or
                            // fewer bytes ends it when the client closes.
                            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
                            while (!stopSeen && DateTime.UtcNow < deadline)
                            {
                                int read;
                                try { read = stream.Read(cmd, 0, cmd.Length); }
                                catch (IOException) { continue; }
                                if (read <= 0) break;
                                string text = Encoding.ASCII.GetString(cmd, 0, read);
                                // Commands are matched as substrings of each read, so one read
                                // holding both words triggers both branches; the start packets are
                                // sent only once.
                                if (!started && text.IndexOf("start", StringComparison.Ordinal) >= 0)
                                {
                                    started = true;
                                    for (uint p = 1; p <= 2; p++)
                                    {
                                        byte[] packet = BuildPacket(p, false, MakePattern((int)p), false);
                                        stream.Write(packet, 0, packet.Length);
                                    }
                                    stream.Flush();
                                }
                                if (text.IndexOf("stop", StringComparison.Ordinal) >= 0)
                                {
                                    stopSeen = true;
                                    Thread.Sleep(500); // 模拟设备收到 stop 后的收尾慢半拍
                                    for (int i = 0; i < 3; i++)
                                    {
                                        uint p = (uint)(3 + i);
                                        byte[] packet = BuildPacket(p, i == 2, MakePattern((int)p), false);
                                        stream.Write(packet, 0, packet.Length);
                                        stream.Flush();
                                        Thread.Sleep(120);
                                    }
                                    Thread.Sleep(300);
                                }
                            }
                        }
                    }
                    catch { }
                });
                // A background thread cannot keep the process alive if the server is still blocked
                // in a read.
                server.IsBackground = true;
                server.Start();

                int received = 0;
                CaptureClient client = new CaptureClient();
                client.PacketReceived += delegate(AccPacket p)
                {
                    // Interlocked keeps the count exact if the event is raised on a thread other
                    // than this one.
                    Interlocked.Increment(ref received);
                };
                client.Start("127.0.0.1", port, 3, 0);

                Stopwatch wait = Stopwatch.StartNew();
                while (client.Stats.Packets < 2 && wait.ElapsedMilliseconds < 4000) Thread.Sleep(20);
                // The count is taken right after the wait; fewer than 2 means the start packets
                // did not arrive within 4 s.
                int beforeStop = (int)client.Stats.Packets;

                // After RequestStop the client is given up to 6.5 s to stop running; the server
                // needs about 500 + 3 × 120 + 300 ms to send the tail and close.
                client.RequestStop();
                Stopwatch stopWatch = Stopwatch.StartNew();
                while (client.IsRunning && stopWatch.ElapsedMilliseconds < 6500) Thread.Sleep(20);
                long afterStop = client.Stats.Packets;
                long drained = client.DrainPackets;
                long elapsed = stopWatch.ElapsedMilliseconds;
                client.Dispose();

                ok = beforeStop == 2 && afterStop == 5 && drained == 3 && received == afterStop;
                error = "beforeStop=" + beforeStop + " total=" + afterStop + " drainPackets=" + drained +
                        " received=" + received + " elapsed=" + elapsed + "ms";
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            finally
            {
                // Whatever the outcome, the server thread is joined for at most 1.5 s and the
                // listener is stopped, and errors while stopping are ignored.
                if (server != null && server.IsAlive) server.Join(1500);
                if (listener != null) { try { listener.Stop(); } catch { } }
            }
            Check(report, ref failures, "stop waits for the device to send the tail packets", ok, error);
        }

        /// <summary>设备停止发送后，点击停止也不应卡满超时时间。</summary>
        private static void RunStopNoDataTest(StringBuilder report, ref int failures)
        {
            bool ok = false;
            string error = "";
            TcpListener listener = null;
            Thread server = null;
            try
            {
                listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
                listener.Start();
                int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                // This server only reads and never sends a packet, for at most 8 s; the client is
                // stopped 500 ms after Start and must stop running within 3 s.
                server = new Thread(delegate()
                {
                    try
                    {
                        using (TcpClient connection = listener.AcceptTcpClient())
                        using (NetworkStream stream = connection.GetStream())
                        {
                            byte[] cmd = new byte[256];
                            DateTime deadline = DateTime.UtcNow.AddSeconds(8);
                            while (DateTime.UtcNow < deadline)
                            {
                                int read;
                                try { read = stream.Read(cmd, 0, cmd.Length); }
                                catch (IOException) { continue; }
                                if (read <= 0) break;
                            }
                        }
                    }
                    catch { }
                });
                server.IsBackground = true;
                server.Start();

                CaptureClient client = new CaptureClient();
                client.Start("127.0.0.1", port, 2, 0);
                Thread.Sleep(500);
                client.RequestStop();
                Stopwatch watch = Stopwatch.StartNew();
                while (client.IsRunning && watch.ElapsedMilliseconds < 9000) Thread.Sleep(20);
                // Waiting up to 9 s, past the server's 8 s deadline, lets a slow stop show up as a
                // measured time in the report.
                long elapsed = watch.ElapsedMilliseconds;
                bool finished = !client.IsRunning;
                client.Dispose();

                ok = finished && elapsed < 3000;
                error = "finished=" + finished + " elapsed=" + elapsed + "ms";
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            finally
            {
                if (server != null && server.IsAlive) server.Join(1500);
                if (listener != null) { try { listener.Stop(); } catch { } }
            }
            Check(report, ref failures, "stop returns quickly when the device sends nothing", ok, error);
        }

        /// <summary>
        /// Lays out one packet: little-endian header tag, packet number and payload length at
        /// offsets 0, 4 and 8, the samples as little-endian shorts from PayloadOffset, then the
        /// CRC-32 and the tail tag in the last 4 bytes. samples must hold no more than
        /// PayloadShorts values; fewer leave the rest of the payload zero.
        /// </summary>
        internal static byte[] BuildPacket(uint packetNumber, bool last, short[] samples, bool corruptCrc)
        {
            byte[] packet = new byte[AccProtocol.PacketSize];
            WriteUInt32(packet, 0, AccProtocol.HeaderTag);
            WriteUInt32(packet, 4, packetNumber);
            WriteUInt32(packet, 8, AccProtocol.PayloadBytes);
            for (int i = 0; i < samples.Length; i++)
            {
                packet[AccProtocol.PayloadOffset + i * 2 + 0] = (byte)(samples[i] & 0xFF);
                packet[AccProtocol.PayloadOffset + i * 2 + 1] = (byte)((samples[i] >> 8) & 0xFF);
            }
            // The CRC covers bytes 0 to CrcOffset − 1 as they stand now, before the CRC and tail
            // fields are written.
            uint crc = AccProtocol.Crc32(packet, 0, AccProtocol.CrcOffset);
            // Flipping the low 8 bits always yields a mismatching CRC while the rest of the packet
            // stays intact.
            if (corruptCrc) crc ^= 0xFF;
            WriteUInt32(packet, AccProtocol.CrcOffset, crc);
            WriteUInt32(packet, AccProtocol.PacketSize - 4, last ? AccProtocol.TailTagEnd : AccProtocol.TailTagNormal);
            return packet;
        }

        /// <summary>
        /// Stores the value little-endian, lowest byte first: 0x11223344 becomes 44 33 22 11 from
        /// offset upward.
        /// </summary>
        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset + 0] = (byte)(value & 0xFF);
            buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
            buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
            buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
        }

        private static byte[] Concat(byte[][] parts)
        {
            // The total length is summed first so the parts can be copied in order into one array
            // of exactly that size.
            int total = 0;
            for (int i = 0; i < parts.Length; i++) total += parts[i].Length;
            byte[] result = new byte[total];
            int offset = 0;
            for (int i = 0; i < parts.Length; i++)
            {
                Buffer.BlockCopy(parts[i], 0, result, offset, parts[i].Length);
                offset += parts[i].Length;
            }
            return result;
        }
    }
}
