/*
 * Helpers for the window tests. Open writes the settings text to the file SettingsStore points at,
 * builds a MainForm, applies the command line and shows it. Pump runs the message loop until a
 * condition holds, and the finders walk the control tree to match controls by text or combo items.
 * LoopbackDevice listens on a free loopback port for a single connection, records each command it
 * reads and answers with fixed byte arrays. Tests call Open, then Pump on Status or Counter, and
 * finish with Shut.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Collect.Tests
{
    /// <summary>Drives a MainForm as a user does: controls are found by their text or items.</summary>
    internal static class Drive
    {
        /// <summary>Writes settings.ini (under the temporary HOME), then opens the window as Program.Main does.</summary>
        public static MainForm Open(string settings, params string[] args)
        {
            // The file is written before new MainForm() runs, so anything the form loads while it
            // is built comes from this text; CreateDirectory does nothing when the folder already
            // exists.
            string path = SettingsStore.Load().FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, settings);
            MainForm form = new MainForm();
            form.ApplyCommandLine(args);
            form.Show();
            // The condition is never true, so this simply runs the message loop for about 100 ms
            // and lets the shown form handle its pending messages.
            Pump(() => false, 100);
            return form;
        }

        /// <summary>Stops a capture still running, so closing never asks, then closes the window.</summary>
        public static void Shut(Form form)
        {
            // Button uses Single, so it throws if the window has no 停止 button or more than one.
            Button stop = Button(form, "停止");
            if (stop.Enabled) stop.PerformClick();
            form.Close();
            form.Dispose();
        }

        /// <summary>
        /// Polls done about every 10 ms and calls DoEvents in between, so timers and UI-thread
        /// updates keep running while the test waits. It returns true as soon as done holds, even
        /// with a zero timeout, and false once timeoutMs has passed.
        /// </summary>
        public static bool Pump(Func<bool> done, int timeoutMs = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static IEnumerable<Control> All(Control root)
        {
            // Lazy depth-first walk: each control is yielded before its children, and every nested
            // level goes through its own iterator.
            foreach (Control child in root.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        /// <summary>
        /// Single throws unless exactly one control of type T exists anywhere under the form.
        /// </summary>
        public static T One<T>(Form form) where T : Control => All(form).OfType<T>().Single();

        public static Button Button(Form form, string text) => All(form).OfType<Button>().Single(b => b.Text == text);

        public static void Click(Form form, string text) => Button(form, text).PerformClick();

        /// <summary>
        /// Tests pass an item that only one combo holds, such as "g" for the unit box or "±8" for
        /// the band box; Contains compares strings by value.
        /// </summary>
        public static ComboBox Combo(Form form, string item) => All(form).OfType<ComboBox>().Single(c => c.Items.Contains(item));

        public static void Select(Form form, string item)
        {
            ComboBox combo = Combo(form, item);
            // Setting SelectedIndex raises SelectedIndexChanged, as a choice made by a user would.
            combo.SelectedIndex = combo.Items.IndexOf(item);
        }

        public static TextBox Field(Form form, string text) => All(form).OfType<TextBox>().Single(t => t.Text == text);

        public static string Status(Form form) => One<StatusStrip>(form).Items[0].Text;

        /// <summary>A counter of the status strip, e.g. "包" or "CRC错误".</summary>
        public static long Counter(Form form, string name) =>
            long.Parse(Regex.Match(One<StatusStrip>(form).Items[1].Text, Regex.Escape(name) + @": (\d+)").Groups[1].Value);
    }

    /// <summary>
    /// A device on loopback for one connection: on "start" it sends <c>onStart</c>, on "stop" it waits
    /// a moment and sends <c>onStop</c>; it hangs up after a packet tagged as the last.
    /// </summary>
    internal sealed class LoopbackDevice : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Locked because the serving thread adds to it while the test thread reads Commands.
        /// </summary>
        private readonly List<string> _commands = new List<string>();

        public LoopbackDevice(byte[][] onStart, byte[][] onStop = null)
        {
            _listener.Start();
            // A missing onStop becomes an empty array, so a stop gets no reply.
            Thread thread = new Thread(() => Serve(onStart, onStop ?? new byte[0][]));
            thread.IsBackground = true;
            thread.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public bool Connected { get; private set; }
        /// <summary>
        /// Joined with "|", e.g. "start 0 0|stop" after a start and a stop.
        /// </summary>
        public string Commands { get { lock (_commands) return string.Join("|", _commands); } }

        private void Serve(byte[][] onStart, byte[][] onStop)
        {
            try
            {
                using (TcpClient client = _listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    // Set only after a client is accepted; the bad-input test relies on it staying
                    // false.
                    Connected = true;
                    byte[] input = new byte[256];
                    int n;
                    while ((n = stream.Read(input, 0, input.Length)) > 0)
                    {
                        // Each read is taken as one command; Trim removes the line ending.
                        string command = Encoding.ASCII.GetString(input, 0, n);
                        lock (_commands) _commands.Add(command.Trim());
                        bool stop = command.StartsWith("stop", StringComparison.Ordinal);
                        if (stop) Thread.Sleep(50);
                        // A read that does not begin with "stop" replays onStart from its first
                        // array.
                        foreach (byte[] data in stop ? onStop : onStart)
                        {
                            stream.Write(data, 0, data.Length);
                            Thread.Sleep(50);
                            // The last four bytes are compared with TailTagEnd. After an
                            // end-tagged array the method returns, and disposing the client hangs
                            // up. The 104-byte junk block ends in zeros, so it never ends the
                            // session.
                            if (BitConverter.ToUInt32(data, data.Length - 4) == AccProtocol.TailTagEnd) return;
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Stopping the listener makes a pending AcceptTcpClient throw, and Serve's catch swallows
        /// that.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
