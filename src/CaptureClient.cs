/*
 * Streams sensor packets from a TCP device and reports them to subscribers. Start resets all state
 * and launches a background thread. That thread connects, sends a start command, reads chunks into
 * a buffer and feeds them to a packet parser. Each parsed packet goes through HandlePacket, which
 * updates shared counters under a lock and passes CRC-valid packets to PacketReceived. Stopping
 * has two phases: RequestStop writes a stop command and sets a flag, and the reader keeps draining
 * until DrainFinished says the device has gone quiet or a cap is hit. Abort closes the socket at
 * once, and Stop tries the drain first and falls back to Abort.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Collect
{
    public sealed class CaptureStats
    {
        public long Packets;
        public long CrcErrors;
        /// <summary>
        /// Incremented by HandlePacket whenever a packet number is not the previous number plus
        /// one.
        /// </summary>
        public long PkGaps;
        public long Samples;
        public long Bytes;
        /// <summary>
        /// Copied from the parser's running count only after a chunk that produced at least one
        /// packet.
        /// </summary>
        public long LostBytes;
        /// <summary>
        /// Set when a packet flags itself as the last one; DrainFinished uses it to end the drain
        /// early.
        /// </summary>
        public bool DeviceFinished;
        /// <summary>
        /// Stays DateTime.MinValue until the first packet arrives, which DrainFinished treats as
        /// "nothing was streamed".
        /// </summary>
        public DateTime LastPacketUtc;
    }

    /// <summary>
    /// Connects to the device's TCP server, sends "start &lt;dur&gt; &lt;fmt&gt;",
    /// parses incoming packets on a worker thread and raises PacketReceived.
    /// </summary>
    public sealed class CaptureClient : IDisposable
    {
        /// <summary>
        /// Guards the fields of _stats and its replacement in Start; the reader thread and callers
        /// of Stats share it.
        /// </summary>
        private readonly object _sync = new object();
        private CaptureStats _stats = new CaptureStats();

        // Stop: after sending "stop" the device keeps sending the rest of the data, so we drain,
        // and only finish once data has been quiet or the hard cap is reached.
        private const int StopDrainIdleMs = 800;
        /// <summary>
        /// The drain cap is counted from the first loop pass that sees _stopping. Stop waits this
        /// long plus 1500 ms before it aborts.
        /// </summary>
        private const int StopDrainMaxMs = 5000;
        /// <summary>
        /// Read timeout, so a blocked read returns at least every 400 ms and the loop can re-check
        /// its flags and the drain timer.
        /// </summary>
        private const int ReadPollMs = 400;

        /// <summary>
        /// Set by the worker thread so RequestStop and Abort, on other threads, can write to or
        /// close the live socket; cleared in the worker's finally.
        /// </summary>
        private TcpClient _client;
        private Thread _thread;
        private volatile bool _stop;       // hard abort
        private volatile bool _stopping;   // stop requested, now draining
        private volatile bool _drained;
        private volatile bool _running;

        // Valid packets received while draining.
        private long _drainPackets;

        private string _host;
        private int _port;
        private int _duration;
        private int _dataFormat;

        public event Action<AccPacket> PacketReceived;
        public event Action<string, bool> Message; // (text, isError)

        public CaptureStats Stats
        {
            get { lock (_sync) return _stats; }
        }

        public bool IsRunning { get { return _running; } }
        public bool IsStopping { get { return _stopping; } }
        public bool Drained { get { return _drained; } }
        public long DrainPackets { get { return Interlocked.Read(ref _drainPackets); } }

        /// <summary>
        /// Ignored while a capture is running. Flags, counters and sequence tracking are reset
        /// before the thread starts, so the worker begins from fresh values. Connecting happens on
        /// the worker, so connect failures arrive through Message rather than as exceptions here.
        /// </summary>
        public void Start(string host, int port, int duration, int dataFormat)
        {
            if (_running)
                return;

            _host = host;
            _port = port;
            _duration = duration;
            _dataFormat = dataFormat;
            _stop = false;
            _stopping = false;
            _drained = false;
            _running = true;
            Interlocked.Exchange(ref _drainPackets, 0L);

            lock (_sync)
                _stats = new CaptureStats();
            _lastPacketNumber = 0;

            _thread = new Thread(Run);
            _thread.IsBackground = true;
            _thread.Name = "capture";
            _thread.Start();
        }

        /// <summary>Send "stop" and let the device flush; packets keep arriving until the thread finishes.</summary>
        public void RequestStop()
        {
            // Repeat calls return here, so the stop command is written at most once per capture.
            if (_stopping)
                return;
            _stopping = true;

            var client = _client;
            // If the worker has not published its socket yet, only the flag is set; the loop then
            // ends through the drain rules without a stop command being sent.
            if (client == null)
                return;

            try
            {
                var stream = client.GetStream();
                // Uses the same "\n\r" terminator as the start command.
                byte[] payload = Encoding.ASCII.GetBytes("stop\n\r");
                stream.Write(payload, 0, payload.Length);
                stream.Flush();
                RaiseMessage("已发送 stop 命令，等待设备把余下数据发完 ...", false);
            }
            catch
            {
                // The reader loop reports the socket error if the peer is really gone.
            }
        }

        /// <summary>
        /// Returns true when there is no thread or it has already ended; otherwise returns the
        /// result of a bounded Join.
        /// </summary>
        public bool WaitForStop(int timeoutMs)
        {
            var thread = _thread;
            if (thread == null || !thread.IsAlive)
                return true;
            return thread.Join(timeoutMs);
        }

        /// <summary>Close the socket without draining (used by UI timeout or app shutdown).</summary>
        public void Abort()
        {
            // _stop makes the loop break, and it also keeps the exceptions caused by closing the
            // socket from being reported as errors.
            _stop = true;
            _stopping = true;
            var client = _client;
            if (client != null)
            {
                try { client.Close(); } catch { }
            }
            var thread = _thread;
            if (thread != null && thread.IsAlive)
                thread.Join(1000);
            _running = false;
        }

        /// <summary>
        /// When nothing is running, this only sets the abort flag. Otherwise it sends stop and
        /// waits up to 6500 ms (5000 + 1500) for the drain to end, then aborts.
        /// </summary>
        public void Stop()
        {
            if (!_running)
            {
                _stop = true;
                return;
            }

            RequestStop();
            if (!WaitForStop(StopDrainMaxMs + 1500))
                Abort();
            _running = false;
        }

        public void Dispose()
        {
            Stop();
        }

        private void Run()
        {
            var parser = new AccPacketParser();
            var parsed = new System.Collections.Generic.List<AccPacket>(4);
            TcpClient client = null;
            try
            {
                client = new TcpClient();
                client.NoDelay = true;
                // Sizes the socket receive buffer for 16 packets.
                client.ReceiveBufferSize = 16 * AccProtocol.PacketSize;
                _client = client;

                // Bounds the connect to 4 seconds. On timeout, the TimeoutException reaches the
                // outer catch and is reported through Message as an error.
                var connectResult = client.BeginConnect(_host, _port, null, null);
                if (!connectResult.AsyncWaitHandle.WaitOne(4000))
                    throw new TimeoutException("连接超时（4 秒）");
                client.EndConnect(connectResult);

                using (var stream = client.GetStream())
                {
                    // Short read timeout so the drain loop can check its idle timer.
                    stream.ReadTimeout = ReadPollMs;

                    string cmd = string.Format("start {0} {1}\n\r", _duration, _dataFormat);
                    byte[] cmdBytes = Encoding.ASCII.GetBytes(cmd);
                    stream.Write(cmdBytes, 0, cmdBytes.Length);
                    stream.Flush();
                    RaiseMessage(string.Format("已连接 {0}:{1}，已发送命令 \"start {2} {3}\"", _host, _port, _duration, _dataFormat), false);

                    // MinValue is the sentinel for "drain not started". The drain clock starts at
                    // the first pass after RequestStop, which can be up to one read timeout later.
                    DateTime stopUtc = DateTime.MinValue;
                    var buffer = new byte[65536];
                    while (true)
                    {
                        // Checked before every read so Abort ends the loop without waiting on the
                        // socket.
                        if (_stop)
                            break;

                        if (_stopping)
                        {
                            if (stopUtc == DateTime.MinValue)
                                stopUtc = DateTime.UtcNow;
                            if (DrainFinished(stopUtc))
                                break;
                        }

                        int read;
                        try
                        {
                            read = stream.Read(buffer, 0, buffer.Length);
                        }
                        catch (Exception ex)
                        {
                            // A socket closed by Abort surfaces as an exception here; with _stop
                            // set, it is treated as a quiet exit.
                            if (_stop)
                                break;
                            // Timeouts only loop back, so the stop flags and the drain condition
                            // are checked again.
                            if (IsReadTimeout(ex))
                                continue;
                            throw;
                        }

                        // A read of zero bytes means the peer closed the connection in an orderly
                        // way.
                        if (read <= 0)
                        {
                            RaiseMessage("设备已关闭连接", false);
                            break;
                        }

                        lock (_sync)
                            _stats.Bytes += read;

                        // The list is cleared on each pass, so it holds only the packets completed
                        // by this chunk. Only the first `read` bytes of the buffer are passed on.
                        parsed.Clear();
                        parser.Feed(buffer, read, parsed);
                        if (parsed.Count > 0)
                        {
                            lock (_sync)
                                _stats.LostBytes = parser.LostBytes;
                        }
                        for (int i = 0; i < parsed.Count; i++)
                            HandlePacket(parsed[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors caused by Abort closing the socket are not reported.
                if (!_stop)
                    RaiseMessage("采集出错：" + ex.Message, true);
            }
            finally
            {
                // Runs on every exit path, including a failed connect, so the running and drained
                // flags and the final message are always set.
                try { if (client != null) client.Close(); } catch { }
                _client = null;
                _running = false;
                _drained = true;
                RaiseMessage("采集已停止", false);
            }
        }

        // After "stop", decide when it's safe to finish.
        //   - Hard cap: never hang the UI/thread for more than StopDrainMaxMs.
        //   - Device already flagged its last packet: finish after a short idle window.
        //   - Nothing ever arrived: finish quickly (device wasn't streaming).
        private bool DrainFinished(DateTime stopUtc)
        {
            var now = DateTime.UtcNow;
            if ((now - stopUtc).TotalMilliseconds >= StopDrainMaxMs)
                return true;

            long bytes;
            bool deviceFinished;
            DateTime lastPacket;
            lock (_sync)
            {
                bytes = _stats.Bytes;
                deviceFinished = _stats.DeviceFinished;
                lastPacket = _stats.LastPacketUtc;
            }

            // Example: stop at t=0, last packet flagged at t=100, checked at t=400. 300 ms of
            // silence is at least 250, so the drain finishes.
            if (deviceFinished)
                return (now - lastPacket).TotalMilliseconds >= 250 || (now - stopUtc).TotalMilliseconds >= StopDrainIdleMs;

            // Example: stop at t=0 with no bytes ever received. The loop finishes on the first
            // check at or after t=800.
            if (bytes == 0 || lastPacket == DateTime.MinValue)
                return (now - stopUtc).TotalMilliseconds >= StopDrainIdleMs;

            // Still flushing? Keep going as long as packets keep showing up.
            return (now - lastPacket).TotalMilliseconds >= StopDrainIdleMs;
        }

        /// <summary>
        /// Accepts a SocketException either as the exception itself or as its inner exception.
        /// Without one, it falls back to matching "timed out" in the message of a bare IOException.
        /// </summary>
        private static bool IsReadTimeout(Exception ex)
        {
            var socketEx = ex as SocketException ?? (ex.InnerException as SocketException);
            if (socketEx != null)
                // Mono reports a read timeout as WouldBlock (10035) instead of TimedOut (10060).
                return socketEx.SocketErrorCode == SocketError.TimedOut || socketEx.ErrorCode == 10060
                    || socketEx.SocketErrorCode == SocketError.WouldBlock;
            return ex is IOException && ex.InnerException == null && ex.Message.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Zero means no packet has been seen since Start. Only Start and the worker thread write
        /// it.
        /// </summary>
        private uint _lastPacketNumber;

        /// <summary>
        /// Every packet is counted and sequence-tracked, even one with a bad CRC; only CRC-valid
        /// packets are forwarded. The handler runs outside the lock, so a slow subscriber does not
        /// hold up readers of Stats.
        /// </summary>
        private void HandlePacket(AccPacket packet)
        {
            lock (_sync)
            {
                _stats.Packets++;
                if (!packet.CrcValid)
                    _stats.CrcErrors++;
                if (packet.IsLastPacket)
                    _stats.DeviceFinished = true;
                _stats.Samples += packet.FrameCount;
                _stats.LastPacketUtc = DateTime.UtcNow;

                uint nr = packet.PacketNumber;
                // Packet number 1 restarts the sequence without counting a gap. With
                // _lastPacketNumber at 0 (fresh start) the first packet is also accepted whatever
                // its number, e.g. 1, 2, 5 counts one gap and then expects 6.
                if (nr == 1)
                    _lastPacketNumber = 1;
                else if (_lastPacketNumber != 0 && nr != _lastPacketNumber + 1)
                {
                    _stats.PkGaps++;
                    _lastPacketNumber = nr;
                }
                else
                    _lastPacketNumber = nr;
            }

            if (!packet.CrcValid)
                return;

            // Counts only valid packets that arrive after a stop was requested.
            if (_stopping)
                Interlocked.Increment(ref _drainPackets);
            // The handler is copied to a local, so an unsubscribe between the null check and the
            // call cannot leave a null delegate.
            var handler = PacketReceived;
            if (handler != null)
                handler(packet);
        }

        /// <summary>
        /// Runs on the calling thread: the worker for most messages, the caller of RequestStop for
        /// the stop notice.
        /// </summary>
        private void RaiseMessage(string text, bool isError)
        {
            var handler = Message;
            if (handler != null)
                handler(text, isError);
        }
    }
}
