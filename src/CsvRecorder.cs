/*
 * Writes interleaved three-axis samples to a CSV file. The constructor starts a writer thread.
 * Enqueue adds arrays to a bounded queue without waiting and counts a drop when the queue is full.
 * The thread turns each X,Y,Z triple into a line, as raw integers or scaled values, and flushes at
 * most every 500 ms. Stop completes the queue so the thread writes what is left and closes the
 * file, and waits up to 5 seconds for it. Errors on the writer thread are kept in LastError rather
 * than thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Collect
{
    /// <summary>CSV 导出格式。</summary>
    public enum CsvFormat
    {
        /// <summary>
        /// Simple lines start with a space and hold only the three values; Detailed adds a header
        /// plus index and time columns.
        /// </summary>
        Simple = 0,
        Detailed = 1
    }

    /// <summary>
    /// 采样值单位。
    /// </summary>
    public enum SampleUnit
    {
        Raw = 0,
        G = 1,
        Mps2 = 2
    }

    /// <summary>
    /// Writes captured samples to a CSV file on a background thread so the TCP reader
    /// thread is never blocked by disk I/O. The reader thread only enqueues copies.
    /// </summary>
    public sealed class CsvRecorder : IDisposable
    {
        /// <summary>
        /// Holds at most 512 arrays; TryAdd fails instead of waiting once this is full.
        /// </summary>
        private readonly BlockingCollection<short[]> _queue = new BlockingCollection<short[]>(512);
        private readonly Thread _thread;
        private readonly CsvFormat _format;
        /// <summary>
        /// A zero scale is replaced with 1.0. A scale of 1 writes raw integers.
        /// </summary>
        private readonly double _scale;
        private readonly SampleUnit _unit;
        /// <summary>
        /// Clamped to at least 1, so the time column never divides by zero.
        /// </summary>
        private readonly int _sampleRate;
        /// <summary>
        /// Counts samples across all frames. Time = index / rate; for example, index 250 at 100 Hz
        /// gives "2.500000".
        /// </summary>
        private long _index;
        private long _lines;
        private long _dropped;
        private volatile bool _disposed;
        // Enqueue checks the flag and adds under this lock, so Stop cannot complete the queue, nor
        // Dispose dispose it, in between.
        private readonly object _sync = new object();

        /// <summary>
        /// The file is opened on the writer thread, so a bad path shows up in LastError rather than
        /// as a constructor exception.
        /// </summary>
        public CsvRecorder(string path, CsvFormat format, SampleUnit unit, double scale, int sampleRate)
        {
            FilePath = path;
            _format = format;
            _unit = unit;
            _scale = scale == 0 ? 1.0 : scale;
            _sampleRate = Math.Max(1, sampleRate);

            _thread = new Thread(Run);
            _thread.IsBackground = true;
            _thread.Name = "csv-writer";
            _thread.Start();
        }

        public string FilePath { get; private set; }
        public long LinesWritten { get { return Interlocked.Read(ref _lines); } }
        public long DroppedPackets { get { return Interlocked.Read(ref _dropped); } }
        public string LastError { get; private set; }

        /// <summary>Called from the network thread. Never blocks on disk.</summary>
        public void Enqueue(short[] interleaved)
        {
            lock (_sync)
            {
                if (_disposed || interleaved == null)
                    return;
                // TryAdd without a timeout returns at once when the queue is full, so the network
                // thread never waits here.
                if (!_queue.TryAdd(interleaved))
                    Interlocked.Increment(ref _dropped);
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (_disposed)
                    return;
                // Enqueue checks this flag under the same lock before adding, so no add is
                // attempted on a completed queue.
                _disposed = true;
            }
            try
            {
                // Completing the queue lets GetConsumingEnumerable end after the remaining items,
                // so queued samples are written before the file closes.
                _queue.CompleteAdding();
            }
            catch (ObjectDisposedException)
            {
            }
            if (!_thread.Join(5000))
                LastError = "写文件线程未能在 5 秒内结束";
        }

        public void Dispose()
        {
            Stop();
            _queue.Dispose();
        }

        private void Run()
        {
            try
            {
                // FileMode.Create truncates an existing file. FileShare.Read lets other readers
                // open it while writing. Both the file and the writer use 64 KiB buffers.
                using (var fs = new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16))
                using (var writer = new StreamWriter(fs, new UTF8Encoding(false), 1 << 16))
                {
                    if (_format == CsvFormat.Detailed)
                    {
                        string axisHeader = SampleUnits.AsciiName(_unit);
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "Index,Time(s),X({0}),Y({0}),Z({0})", axisHeader));
                    }

                    var sb = new StringBuilder(96);
                    // A scale within 1e-12 of 1 counts as unscaled and is written as integers.
                    bool isInteger = Math.Abs(_scale - 1.0) < 1e-12;
                    var flushWatch = Stopwatch.StartNew();

                    foreach (short[] frame in _queue.GetConsumingEnumerable())
                    {
                        // Any one or two trailing values are ignored; for example, length 8 gives
                        // two samples.
                        int samples = frame.Length / 3;
                        for (int i = 0; i < samples; i++)
                        {
                            int offset = i * 3;
                            sb.Length = 0;

                            if (_format == CsvFormat.Detailed)
                            {
                                sb.Append(_index.ToString(CultureInfo.InvariantCulture));
                                sb.Append(',');
                                sb.Append((_index / (double)_sampleRate).ToString("F6", CultureInfo.InvariantCulture));
                                sb.Append(',');
                            }
                            else
                            {
                                sb.Append(' ');
                            }

                            AppendValue(sb, frame[offset], isInteger);
                            sb.Append(',');
                            AppendValue(sb, frame[offset + 1], isInteger);
                            sb.Append(',');
                            AppendValue(sb, frame[offset + 2], isInteger);

                            writer.WriteLine(sb.ToString());
                            _index++;
                            _lines++;
                        }

                        // Checked once per frame, so flushing waits for the end of the current
                        // frame.
                        if (flushWatch.ElapsedMilliseconds >= 500)
                        {
                            writer.Flush();
                            flushWatch.Restart();
                        }
                    }

                    writer.Flush();
                }
            }
            catch (Exception ex)
            {
                // The exception ends the thread, and queued items are no longer consumed.
                LastError = ex.Message;
            }
        }

        /// <summary>
        /// Example: raw 512 with scale 0.001 is written as "0.512000".
        /// </summary>
        private void AppendValue(StringBuilder sb, short raw, bool asInteger)
        {
            if (asInteger)
                sb.Append(raw.ToString(CultureInfo.InvariantCulture));
            else
                sb.Append((raw * _scale).ToString("F6", CultureInfo.InvariantCulture));
        }
    }
}
