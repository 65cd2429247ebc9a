// Stand-in for the acquisition device, which is not here. It is not the device's firmware: a plain
// TCP server on 127.0.0.1 that takes "start <seconds> <format>" and "stop" and streams packets in
// the AccProtocol layout, computed from a running sample index, so the program's capture code runs.
// Usage: mono device-stub.exe [port=5001] [sampleRate=4000]
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Collect.Stubs
{
    internal static class DeviceStub
    {
        // One tone per axis, so the spectrum shows a separate peak for X, Y and Z.
        private static readonly double[] Frequencies = { 50.0, 120.0, 310.0 };
        private static readonly double[] Amplitudes = { 2000.0, 1200.0, 800.0 };
        // Packets the device still sends after "stop", the last one tagged as the end.
        private const int PacketsAfterStop = 3;

        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 5001;
            int rate = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 4000;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("device stand-in listening on 127.0.0.1:{0}, {1} Hz", port, rate);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        Serve(client.GetStream(), rate);
                    }
                    catch (IOException ex)
                    {
                        Console.WriteLine("connection lost: " + ex.Message);
                    }
                }
            }
        }

        private static void Serve(NetworkStream stream, int rate)
        {
            ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
            bool closed = false;
            Thread reader = new Thread(delegate()
            {
                StringBuilder pending = new StringBuilder();
                byte[] input = new byte[256];
                try
                {
                    int n;
                    while ((n = stream.Read(input, 0, input.Length)) > 0)
                    {
                        pending.Append(Encoding.ASCII.GetString(input, 0, n));
                        // Commands end in "\n\r"; the "\r" is trimmed from the next line.
                        string text = pending.ToString();
                        int end;
                        while ((end = text.IndexOf('\n')) >= 0)
                        {
                            string line = text.Substring(0, end).Trim();
                            if (line.Length > 0) commands.Enqueue(line);
                            text = text.Substring(end + 1);
                        }
                        pending.Length = 0;
                        pending.Append(text);
                    }
                }
                catch (IOException)
                {
                }
                closed = true;
            });
            reader.IsBackground = true;
            reader.Start();

            bool streaming = false;
            int seconds = 0;
            int tailLeft = -1;
            uint sent = 0;
            Stopwatch clock = new Stopwatch();
            while (!closed)
            {
                string command;
                while (commands.TryDequeue(out command))
                {
                    Console.WriteLine("command: " + command);
                    string[] parts = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts[0] == "start")
                    {
                        seconds = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0;
                        streaming = true;
                        tailLeft = -1;
                        sent = 0;
                        clock.Restart();
                    }
                    else if (parts[0] == "stop" && streaming && tailLeft < 0)
                    {
                        tailLeft = PacketsAfterStop;
                    }
                }

                // Packets are paced at the sample rate: packet k is due once k * 1024 samples' time
                // has passed.
                if (!streaming || clock.Elapsed.TotalSeconds * rate < (double)sent * AccProtocol.SamplesPerPacket)
                {
                    Thread.Sleep(5);
                    continue;
                }
                bool last = (seconds > 0 && clock.Elapsed.TotalSeconds >= seconds) || tailLeft == 1;
                byte[] packet = BuildPacket(sent + 1, (long)sent * AccProtocol.SamplesPerPacket, rate, last);
                stream.Write(packet, 0, packet.Length);
                sent++;
                if (tailLeft > 0) tailLeft--;
                if (last)
                {
                    Console.WriteLine("sent {0} packets, the last tagged as the end; closing", sent);
                    return;
                }
            }
        }

        private static byte[] BuildPacket(uint number, long firstSample, int rate, bool last)
        {
            byte[] packet = new byte[AccProtocol.PacketSize];
            WriteUInt32(packet, 0, AccProtocol.HeaderTag);
            WriteUInt32(packet, 4, number);
            WriteUInt32(packet, 8, AccProtocol.PayloadBytes);
            for (int i = 0; i < AccProtocol.SamplesPerPacket; i++)
            {
                double t = (firstSample + i) / (double)rate;
                for (int axis = 0; axis < AccProtocol.AxisCount; axis++)
                {
                    short value = (short)(Amplitudes[axis] * Math.Sin(2 * Math.PI * Frequencies[axis] * t));
                    int offset = AccProtocol.PayloadOffset + (i * AccProtocol.AxisCount + axis) * 2;
                    packet[offset] = (byte)value;
                    packet[offset + 1] = (byte)(value >> 8);
                }
            }
            WriteUInt32(packet, AccProtocol.CrcOffset, AccProtocol.Crc32(packet, 0, AccProtocol.CrcOffset));
            WriteUInt32(packet, AccProtocol.PacketSize - 4, last ? AccProtocol.TailTagEnd : AccProtocol.TailTagNormal);
            return packet;
        }

        private static void WriteUInt32(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)value;
            buffer[offset + 1] = (byte)(value >> 8);
            buffer[offset + 2] = (byte)(value >> 16);
            buffer[offset + 3] = (byte)(value >> 24);
        }
    }
}
