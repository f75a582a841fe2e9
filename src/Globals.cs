using System;
using System.IO.Ports;
using System.IO;
using System.Windows;
using System.Diagnostics;
using System.Linq;


namespace AllaVia
{
    public static class Globals
    {
        public static SerialPort OutputPort;

        // Bytes received from the serial port that have not yet formed a complete
        // carriage-return-terminated command. The port's DataReceived event does not arrive
        // with one whole line per event, so commands are assembled here before handling.
        private static string inputBuffer = "";

        // Guards inputBuffer. The serial DataReceived event runs on a background thread.
        private static readonly object InputBufferGate = new object();

        // Impose a limit on the amount of text that is accumulated without a recognized
        // line ending, so that stray noise on the port cannot grow the buffer forever.
        // Text beyond this length is discarded from the front as more bytes arrive.
        private const int MaxInputBufferLength = 4096;

        /// <summary>
        /// Opens the serial port
        /// </summary>
        static Globals()
        {
            // This runs on first use of any Globals member, so that first access can block for up
            // to about four seconds of retries.
            OpenOutputPort();
        }

        /// <summary>
        /// Opens the COM1 serial port, retrying a few times before giving up.
        ///
        /// COM1 carries the program's status output and its remote commands. An open
        /// attempt can fail transiently; retrying a bounded number of times, a second
        /// apart, gives such a failure a chance to clear without stalling start-up for long.
        ///
        /// SerialPort.Open throws if the port cannot be opened; writing to a closed port
        /// also throws later. Callers must not assume OutputPort is usable when this
        /// returns false.
        /// </summary>
        /// <returns>true if the port is open and ready for writing, otherwise false.</returns>
        public static bool OpenOutputPort()
        {
            const int MaxAttempts = 5;

            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                try
                {
                    if (OutputPort == null)
                    {
                        OutputPort = new SerialPort("COM1", 9600);
                    }

                    if (!OutputPort.IsOpen)
                    {
                        // A port object kept from an earlier failed attempt is reused; only the
                        // open step is retried.
                        OutputPort.Open();
                    }

                    Write2LogFile(String.Format("{0}: COM1 opened on attempt {1}\n", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), attempt));
                    return true;
                }
                catch (Exception ex)
                {
                    Write2LogFile(String.Format(
                        "{0}: COM1 open attempt {1} of {2} failed: {3}\n",
                        DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), attempt, MaxAttempts, ex.Message));

                    // Give a transient condition time to clear before the next attempt,
                    // without pausing after the final failure.
                    if (attempt < MaxAttempts)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }

            Write2LogFile(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") +
                ": COM1 could not be opened; serial command interface disabled this session\n");

            return false;
        }

        /// <summary>
        /// Writes a status message to the screen, the log file and the serial port.
        /// </summary>
        /// <param name="status">status message</param>
        public static void WriteStatus(string status)
        {
            string text = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + ": " + status + "\n";
            Write2Screen(text);
            Write2LogFile(text);
            Write2SerialPort(text);
        }

        public static void Write2Screen(String text)
        {
            // The application object only exists once a WPF Application is running; when
            // it is absent there is no screen to write, so just skip all of this.
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MainWindow main_wdw = (MainWindow)Application.Current.MainWindow;
                    if (main_wdw != null)
                    {
                        main_wdw.StatusUpdateText.SelectionStart = 0;
                        main_wdw.StatusUpdateText.SelectionLength = 0;
                        main_wdw.StatusUpdateText.SelectedText = text;
                    }
                }));
            }
        }

        /* appends text to the daily status log file */
        public static void Write2LogFile(String text)
        {
            // The file name carries the current date, so entries roll into a new file at midnight
            // without any other bookkeeping.
            string path = Path.Combine(Properties.Settings.Default.LogFileDirectory, "VELRIVIA_STATUS_LOG_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");

            try
            {
                using (StreamWriter file = File.AppendText(path))
                {
                    file.Write(text);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes to the serial port, ignoring failures.
        ///
        /// The program's own output port is not guaranteed to be open (see
        /// OpenOutputPort), and writing to a closed port throws. A logging failure
        /// must never take down the experiment, so nothing is propagated from here.
        /// </summary>
        public static void Write2SerialPort(String text)
        {
            try
            {
                // When the port was never opened OutputPort can be null, and that exception is
                // swallowed here as well.
                OutputPort.Write(text);
            }
            catch
            {
            }
        }

        /// <summary>
        /// returns a string received from serial port or null or empty if you hit enter
        /// </summary>
        public static String GetSerialStringInput()
        {
            String Data = "";

            while (true)
            {
                // This polls without sleeping, so it keeps a core busy until a carriage return
                // arrives.
                if (OutputPort.BytesToRead > 0)
                {
                    String str = OutputPort.ReadExisting();
                    // Received characters are echoed back, giving the remote terminal a view of
                    // what it typed.
                    Write2SerialPort(str);
                    Data += str;
                    if (str.Contains('\r'))
                    {
                        // The returned text still holds the carriage return and anything received
                        // after it in the same chunk.
                        return Data;
                    }
                }
            }
        }

        /// <summary>
        /// Discards any serial input already buffered and then blocks until one character
        /// arrives, which is returned.
        ///
        /// Discarding the input buffer first matters: characters left over from earlier
        /// serial traffic would otherwise be returned immediately as though they had just
        /// been pressed. After the buffer is cleared this simply blocks until more data
        /// arrives, so it doubles as a reliable way to wait on a single keypress.
        /// </summary>
        public static int WaitForChar()
        {
            OutputPort.DiscardInBuffer();
            int c;

            while (true)
            {
                if (OutputPort.BytesToRead > 0)
                {
                    // ReadChar decodes with the port's encoding, so a multi-byte character is
                    // returned as one value.
                    c= OutputPort.ReadChar();
                    break;
                }
            }

            return c;
        }

        /// <summary>
        /// Runs a command on the operating system.
        /// </summary>
        /// <param name="cmd">The text string of the command to invoke</param>
        /// <param name="keepWindow">Indicates whether the command window should remain
        /// after the command has completed</param>
        public static void SendOSCommand(String cmd, bool keepWindow)
        {
            string runArg = keepWindow ? "/K" : "/C";

            // The command runs elevated in a visible console window.
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "CMD.exe";
            // The command text is appended unquoted, so cmd's own parsing rules apply to it.
            startInfo.Arguments = runArg + " " + cmd;
            // The runas verb requests elevation, which may raise a consent prompt on the console.
            startInfo.Verb = "runas";
            Process.Start(startInfo);
        }

        /// <summary>
        /// Begin (or stop) reading remote commands from the serial port.
        ///
        /// Commands are one per carriage-return-terminated line (start, stop, reset,
        /// reboot) and arrive asynchronously, so the port's DataReceived event is what
        /// is watched.
        /// </summary>
        /// <param name="serialPortCommandsOn">true to start listening, false to stop.</param>
        public static void ListenForSerialPortCommands(bool serialPortCommandsOn)
        {
            // Start from an empty buffer so spurious bytes present before listening
            // was enabled are not interpreted as a command.
            if (serialPortCommandsOn)
            {
                inputBuffer = "";
                // Each call with true adds another subscription; calling it twice without a false
                // between makes every chunk be read by two handlers.
                OutputPort.DataReceived += new SerialDataReceivedEventHandler(OutputPort_DataReceived);
            }
            else
            {
                // Removing a newly built delegate works because delegates for the same static
                // method compare equal.
                OutputPort.DataReceived -= new SerialDataReceivedEventHandler(OutputPort_DataReceived);
            }
        }

        /// <summary>
        /// Accumulates incoming serial bytes and executes every complete command.
        ///
        /// The DataReceived event does not deliver one whole line per event; bytes
        /// can arrive in any chunking, including several commands at once, or a single
        /// command across several events. The buffer is appended to and only complete,
        /// carriage-return terminated lines are handled, so a command split across
        /// events is not lost or truncated.
        /// </summary>
        private static void OutputPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (InputBufferGate)
            {
                inputBuffer += OutputPort.ReadExisting();

                // Cap the amount of unterminated text kept so noise on the port cannot
                // grow the buffer forever. Keep the most recent bytes, which are the
                // ones a command would most likely be completed by.
                if (inputBuffer.Length > MaxInputBufferLength)
                {
                    // For example, a 4100-character buffer keeps its last 4096 characters and
                    // drops the first 4.
                    inputBuffer = inputBuffer.Substring(inputBuffer.Length - MaxInputBufferLength);
                }
            }

            // Parsing happens outside the lock so the Dispatcher calls made while handling a
            // command do not hold the buffer gate.
            ParseInputBuffer();
        }

        /// <summary>
        /// Handles every complete command currently in the input buffer, leaving any
        /// trailing partial line in place to be completed by later data.
        /// </summary>
        private static void ParseInputBuffer()
        {
            while (true)
            {
                string line;
                lock (InputBufferGate)
                {
                    int terminator = inputBuffer.IndexOf('\r');
                    if (terminator < 0)
                    {
                        // No complete command yet; wait for more data.
                        return;
                    }

                    line = inputBuffer.Substring(0, terminator);
                    // Only the carriage return is consumed; a following line feed stays at the
                    // head of the next line and is removed by the Trim in HandleCommand.
                    inputBuffer = inputBuffer.Substring(terminator + 1);
                }

                // Commands are handled one at a time in arrival order, each to completion before
                // the next line is taken.
                HandleCommand(line);
            }
        }

        /// <summary>
        /// Interprets a single command token and acts on it.
        /// </summary>
        private static void HandleCommand(string line)
        {
            // The line carries no terminator and may have stray whitespace; ignore empty
            // lines rather than reporting them as unknown commands.
            string command = (line ?? string.Empty).Trim();
            if (command.Length == 0) return;

            // The first token is the verb; a "start" may carry an experiment count as
            // its second token, so only the verb is matched against the command names.
            string[] tokens = command.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Trim and the non-empty check above guarantee at least one token, so index zero
            // exists.
            string verb = tokens[0];

            if (Matches(verb, "start"))
            {
                // An optional second token names how many experiments to complete, so a
                // run can be started at a given count without editing the setting first.
                // Without a whole number there, the count setting is cleared.
                string numExpsToComplete_str = string.Empty;
                int numExpsToComplete;
                // A second token that is not a whole number, such as "five", is treated the same
                // as no count.
                if (tokens.Length > 1 && int.TryParse(tokens[1], out numExpsToComplete))
                {
                    numExpsToComplete_str = numExpsToComplete.ToString("d");
                    WriteStatus("START " + numExpsToComplete_str + " Command Recived From Serial Port");
                }
                else
                {
                    WriteStatus("START Command Recived From Serial Port");
                }

                // Invoke blocks this serial thread until the window has been updated, so a
                // following "stop" in the same chunk sees the new state.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MainWindow mainWdw = (MainWindow)Application.Current.MainWindow;

                    // Settings are changed on the UI thread and saved together so the saved state
                    // matches what the window shows.
                    Properties.Settings.Default.NumExperiementsConducted = 0;     // let's start counting
                    Properties.Settings.Default.StopProgramAfterExperiments = numExpsToComplete_str;
                    mainWdw.StopProgramAfterExperiments = numExpsToComplete_str;

                    mainWdw.StartDateTime = DateTime.Now;        // capture start date and time

                    // Setting the next experiment to now makes the resumed schedule run one
                    // straight away.
                    Properties.Settings.Default.DateOfNextExperiment = DateTime.Now;
                    Properties.Settings.Default.Save();

                    // Resume a paused schedule through the Start/Stop button's handler;
                    // while already running nothing is done, which keeps a duplicated
                    // "start" harmless.
                    if (mainWdw.ProgramPaused) mainWdw.StartStopProgramButton_Click(null, null);
                }));
            }
            else if (Matches(verb, "stop"))
            {
                WriteStatus("STOP Command Recived From Serial Port");

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MainWindow mainWdw = (MainWindow)Application.Current.MainWindow;

                    // Pause the schedule through the same path the Start/Stop button
                    // uses. Doing nothing when already paused keeps "stop" idempotent.
                    if (!mainWdw.ProgramPaused) mainWdw.StartStopProgramButton_Click(null, null);
                }));
            }
            else if (Matches(verb, "reset"))
            {
                WriteStatus("RESET Command Recived From Serial Port");
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MainWindow mainWdw = (MainWindow)Application.Current.MainWindow;
                    mainWdw.HardReset();
                }));
            }
            else if (Matches(verb, "reboot"))
            {
                WriteStatus("REBOOT Command Recived From Serial Port");

                // Starting the Windows shutdown command asks the OS to initiate a forced
                // restart after a short delay, so this returns rather than blocking.
                Process.Start("shutdown", "/r /f /t 2");
            }
            else
            {
                // The whole trimmed line is echoed, including any extra tokens after the unknown
                // verb.
                WriteStatus("Unknown Command: " + command);
            }
        }

        /// <summary>
        /// Case-insensitive comparison of a received verb against a known command.
        /// </summary>
        private static bool Matches(string verb, string command)
        {
            return string.Equals(verb, command, StringComparison.OrdinalIgnoreCase);
        }
    }
}
