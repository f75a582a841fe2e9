using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace AllaVia.Tests
{
    /// <summary>
    /// Two pseudo terminals linked by socat: the class under test opens ProgramEnd, and Serve
    /// plays the device on the other end from a background thread.
    /// </summary>
    public sealed class SerialPair : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "AllaVia.Tests." + Guid.NewGuid().ToString("N"));
        public readonly string ProgramEnd;
        private readonly string deviceEnd;
        private readonly Process socat;
        private readonly StringBuilder received = new StringBuilder();
        private SerialPort device;
        private Thread loop;
        private volatile bool stopping;
        private bool usesSettings;

        public SerialPair()
        {
            Directory.CreateDirectory(Folder);
            ProgramEnd = Path.Combine(Folder, "program");
            deviceEnd = Path.Combine(Folder, "device");
            ProcessStartInfo start = new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + ProgramEnd + " pty,raw,echo=0,link=" + deviceEnd);
            start.UseShellExecute = false;
            socat = Process.Start(start);
            Stopwatch timer = Stopwatch.StartNew();
            while (!File.Exists(ProgramEnd) || !File.Exists(deviceEnd))
            {
                if (timer.ElapsedMilliseconds > 5000 || socat.HasExited)
                {
                    Dispose();
                    throw new InvalidOperationException("socat did not create the pty links");
                }
                Thread.Sleep(20);
            }
        }

        /// <summary>Everything the class under test has sent.</summary>
        public string Received
        {
            get { lock (received) { return received.ToString(); } }
        }

        /// <summary>Points the settings store at this pair's folder; Dispose undoes it.</summary>
        public void UseTemporarySettings()
        {
            usesSettings = true;
            DurableSettingsProvider.SetDirectoryOverride(Path.Combine(Folder, "store"));
            DurableSettingsProvider.SetLegacyRootsOverride(new[] { Path.Combine(Folder, "legacy") });
            Properties.Settings.Default.Reload();
        }

        public static byte[] Text(string s)
        {
            return Encoding.ASCII.GetBytes(s);
        }

        /// <summary>
        /// Each byte received is added to a pending buffer and passed to respond. A null answer
        /// waits for more bytes; any other answer is written back and clears the buffer. The loop
        /// ends with Dispose, or after 60 s at the latest.
        /// </summary>
        public void Serve(int baud, Func<List<byte>, byte[]> respond)
        {
            device = new SerialPort(deviceEnd, baud);
            device.ReadTimeout = 50;
            device.Open();
            loop = new Thread(delegate() { Run(respond); });
            loop.IsBackground = true;
            loop.Start();
        }

        private void Run(Func<List<byte>, byte[]> respond)
        {
            List<byte> pending = new List<byte>();
            Stopwatch life = Stopwatch.StartNew();
            while (!stopping && life.ElapsedMilliseconds < 60000)
            {
                try
                {
                    // A read that times out can lose a byte arriving at that moment, so a byte is
                    // read only when one is waiting.
                    if (device.BytesToRead == 0)
                    {
                        Thread.Sleep(1);
                        continue;
                    }
                    int b = device.ReadByte();
                    lock (received) received.Append((char)b);
                    pending.Add((byte)b);
                    byte[] answer = respond(pending);
                    if (answer == null) continue;
                    pending.Clear();
                    device.Write(answer, 0, answer.Length);
                }
                catch (TimeoutException)
                {
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        public void Dispose()
        {
            stopping = true;
            if (usesSettings) DurableSettingsProvider.SetLegacyRootsOverride(null);
            if (loop != null) loop.Join(2000);
            if (device != null) device.Close();
            socat.Kill();
            socat.WaitForExit(2000);
            socat.Dispose();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
