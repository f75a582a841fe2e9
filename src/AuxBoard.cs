/*
 * Controls an auxiliary board through its serial text shell. Nearly every query or setting goes
 * through SendCommand, which holds a lock on the port while it checks for the prompt with
 * GetPrompt, writes the command, drops the echoed line and collects reply lines until the prompt
 * comes back. The typed helpers build commands such as "fan 1". Setters succeed only when the
 * board echoes back the digit that was written, and getters are true only when the first reply
 * line is "1". ReadStatus parses a "ds 1" dump of name/value lines into an AuxStatus.
 * RedirectSerialPort instead bridges the board's port to Globals.OutputPort until an escape
 * character arrives.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace AllaVia
{
    /// <summary>
    /// Drives a text shell over serial. Each command is sent only after the prompt "VELRIVIA-Aux:&gt;"
    /// is seen, and its reply lines are read until the prompt returns. Access is serialised by
    /// locking serialPort.
    /// </summary>
    public class AuxBoard
    {
        /// <summary>
        /// Stays closed if Open fails in the constructor; SendCommand then returns an empty list,
        /// which every helper reports as an error.
        /// </summary>
        public SerialPort serialPort;
        /// <summary>
        /// Commands end in a carriage return alone, while reply lines are split by
        /// SerialPort.ReadLine on the port's own NewLine setting.
        /// </summary>
        private string lineEnding = "\r";
        private string commandPrompt = "VELRIVIA-Aux:>";
        /// <summary>
        /// Most non-prompt lines GetPrompt will read; reaching this count means the prompt was not
        /// found.
        /// </summary>
        private int searchForPromptMaxLines = 4;
        /// <summary>
        /// True while RedirectSerialPort's bridge is active; OnNewInput clears it when an escape
        /// character arrives.
        /// </summary>
        public bool serialPortRedirected = false;

        public AuxBoard(string comPort, int baud)
        {
            try
            {
                serialPort = new SerialPort(comPort, baud);
                // A ReadLine that hears nothing for half a second throws TimeoutException, which
                // SendCommand and GetPrompt catch.
                serialPort.ReadTimeout = 500;
                serialPort.Open();

            }
            catch
            {
                // Construction never throws; a missing port is only reported.
                Globals.WriteStatus("Aux board serial com port not found");
            }
        }

        /// <summary>
        /// For In true and Out false this sends "supercap 1 0", and it succeeds only if the first
        /// two reply lines are "1" and "0". A reply of fewer than two lines counts as an error.
        /// </summary>
        public bool SetSuperCapState(bool In, bool Out)
        {
            string command = "supercap";
            string arg1 = In ? "1" : "0";
            command += " " + arg1;

            string arg2 = Out ? "1" : "0";
            command += " " + arg2;

            List<string> response = SendCommand(command);
            if (response.Count > 1)
            {
                return response[0].Trim().Equals(arg1) &&
                    response[1].Trim().Equals(arg2);
            }
            else
            {
                Globals.WriteStatus("Error Reading/Writing 'supercap' Command");
                return false;
            }
        }

        public bool SetSBCPower(bool enabled)
        {
            return ExecuteDigitalCommand("advpower", enabled);
        }

        public bool GetSBCPower()
        {
            return ExecuteDigitalCommand("advpower");
        }

        //Note this LED power refers to the lights within the endcap not the LEDs of the same type aboard the Aux Board!
        public bool SetLEDPower(bool enabled)
        {
            return ExecuteDigitalCommand("led", enabled);
        }

        //Note this LED power refers to the lights within the endcap not the LEDs of the same type aboard the Aux Board!
        public bool GetLEDPower()
        {
            return ExecuteDigitalCommand("led");
        }

        public bool SetFlushPumpPower(bool enabled)
        {
            return ExecuteDigitalCommand("flushpump", enabled);
        }

        public bool SetDoorPumpPower(bool enabled)
        {
            return ExecuteDigitalCommand("doorpump", enabled);
        }

        public bool GetFlushPumpPower()
        {
            return ExecuteDigitalCommand("flushpump");
        }

        public bool GetDoorPumpPower()
        {
            return ExecuteDigitalCommand("doorpump");
        }

        /// <summary>
        /// The board replies with the open switch first, then the closed switch. With replies
        /// "0","1" and no inversion the result is DOOR_CLOSED. With inversion the same replies give
        /// open true and closed false, so DOOR_OPEN. When both switches read the same, or the reply
        /// is short, the result is UNDEFINED.
        /// </summary>
        public DoorState GetDoorState()
        {
            List<string> response = SendCommand("door");
            if (response.Count > 1)
            {
                bool open = response[0].Trim().Equals("1");
                bool closed = response[1].Trim().Equals("1");

                if (Properties.Settings.Default.DoorLogicInverted)
                {
                    open = !open;
                    closed = !closed;
                }

                if (open && !closed)
                {
                    return DoorState.DOOR_OPEN;
                }
                else if (closed && !open)
                {
                    return DoorState.DOOR_CLOSED;
                }
            }
            else
            {
                Globals.WriteStatus("Error Reading 'door' Command");
            }

            return DoorState.UNDEFINED;
        }

        public bool SetFanPower(bool enabled)
        {
            return ExecuteDigitalCommand("fan", enabled);
        }

        public bool GetFanPower()
        {
            return ExecuteDigitalCommand("fan");
        }

        /// <summary>
        /// With enabled given, this appends " 1" or " 0" and returns whether the first reply line
        /// echoes that digit. Without it, the call is a read that returns whether the first line is
        /// "1". An empty reply returns false in both cases.
        /// </summary>
        private bool ExecuteDigitalCommand(string command, bool? enabled = null)
        {
            string filledCommand = command;
            string boolStr = "";

            if (enabled != null)
            {
                boolStr = ((bool)enabled) ? "1" : "0";
                filledCommand += " " + boolStr;
            }

            List<string> response = SendCommand(filledCommand);

            if (response.Count > 0)
            {
                if (enabled != null)
                {
                    string state = ((bool)enabled) ? "ON" : "OFF";
                    Globals.WriteStatus("Setting " + command + " power " + state);
                    return response[0].Trim().Equals(boolStr);
                }
                else
                {
                    return response[0].Trim().Equals("1");
                }
            }
            else
            {
                Globals.WriteStatus("Error Reading/Writing '" + command + "' Command");
                return false;
            }
        }

        /// <summary>
        /// Uses the port directly rather than SendCommand: seconds are truncated, so 90.9 sends
        /// "sleep 90", and only one line terminator is written. The first ReadLine drops the echo,
        /// and the second line must contain "Sleep timer set". A TimeoutException from either
        /// ReadLine reaches the caller.
        /// </summary>
        public bool WakeIn(double seconds)
        {

            lock (serialPort)
            {
                if (!serialPort.IsOpen || !GetPrompt())
                {
                    Globals.WriteStatus("Aux board command Prompt was not found.");
                    return false;
                }

                serialPort.DiscardInBuffer();
                serialPort.Write(String.Format("sleep {0}{1}", (int)seconds, lineEnding));
                serialPort.ReadLine();

                string response = serialPort.ReadLine();
                return response.Contains("Sleep timer set");
            }
        }

        public AuxStatus ReadStatus()
        {
            AuxStatus status = new AuxStatus();
            // -1 marks that no VIN line arrived.
            status.EndcapVoltage = -1;
            List<string> response = SendCommand("ds 1");

            foreach (string line in response)
            {
                // Each line is split on single spaces, so "VCAP 4.85" sets SuperCapVoltage to
                // 4.85. Lines with fewer than two fields or a non-numeric second field are
                // skipped, and unknown names are ignored.
                string[] lineData = line.Split(' ');
                float val;
                if (lineData.Length < 2 ||
                    !float.TryParse(lineData[1].Trim(), out val)) { continue; }

                switch (lineData[0].Trim())
                {
                    case ("SCIN"):
                        status.SuperCapInEnabled = val;
                        break;
                    case ("SCOUT"):
                        status.SuperCapOutEnabled = val;
                        break;
                    case ("SBC"):
                        status.SBCPowerEnabled = val;
                        break;
                    case ("LED"):
                        status.LEDPowerEnabled = val;
                        break;
                    case ("FLUSHPUMP"):
                        status.FlushPumpPowerEnabled = val;
                        break;
                    case ("DOORPUMP"):
                        status.DoorPumpPowerEnabled = val;
                        break;
                    case ("FAN"):
                        status.FanPowerEnabled = val;
                        break;
                    case ("SBCRUN"):
                        status.IsSBCRunning = val;
                        break;
                    case ("VIN"):
                        status.EndcapVoltage = val;
                        break;
                    case ("VCAP"):
                        status.SuperCapVoltage = val;
                        break;
                    case ("CTEMP"):
                        status.Temperature = val;
                        break;
                    case ("WAKEIN"):
                        status.WakeInSeconds = val;
                        break;
                    case ("DOOROPEN"):
                        // Inversion maps 1 to 0 and 0 to 1.
                        if (Properties.Settings.Default.DoorLogicInverted) { val = 1 - val; }
                        status.DoorOpenSwitch = val;
                        break;
                    case ("DOORCLOSED"):
                        if (Properties.Settings.Default.DoorLogicInverted) { val = 1 - val; }
                        status.DoorClosedSwitch = val;
                        break;
                    default:
                        break;
                }
            }
            return status;
        }

        /// <summary>
        /// Returns an empty list when the port is closed, when no prompt is found, or on any
        /// exception during the exchange; only the exception case is logged here. When
        /// limitResponseLines is reached, the prompt line is left unread.
        /// </summary>
        public List<string> SendCommand(string command, int limitResponseLines = int.MaxValue)
        {
            List<string> responseLines = new List<string>();
            lock (serialPort)
            {
                if (!serialPort.IsOpen || !GetPrompt())
                {
                    return responseLines;
                }
                try
                {
                    serialPort.DiscardInBuffer();
                    serialPort.Write(command + lineEnding + lineEnding);
                    // The shell echoes the command line, and that echo is not part of the reply.
                    serialPort.ReadLine(); // consume sent command
                    responseLines = ReadStringsUntilToken(commandPrompt, limitResponseLines);
                }
                catch
                {
                    Globals.WriteStatus("AUX BOARD NOT RESPONDING");
                    return responseLines;
                }
            }

            return responseLines;
        }

        /// <summary>
        /// Sends two blank lines and reads up to searchForPromptMaxLines lines looking for the
        /// prompt, retrying once after a timeout. If four junk lines arrive without a prompt, the
        /// count equals the limit and the result is false. The prompt line itself is consumed.
        /// </summary>
        public bool GetPrompt()
        {
            Thread.Sleep(100);
            serialPort.DiscardInBuffer();                  // clear any waiting data
            serialPort.Write(lineEnding + lineEnding);     // if prompt is not visible there will be many lines of junk/noise
            List<string> stringList;                            //    which should be handled by using a limited number of retries
            try
            {
                //Read until find command prompt or invalid command messages
                stringList = ReadStringsUntilToken(commandPrompt, searchForPromptMaxLines);
            }
            catch (TimeoutException)
            {
                // A second failure of any kind ends the search with false.
                try
                {
                    //Try again
                    serialPort.DiscardInBuffer();
                    serialPort.Write(lineEnding + lineEnding);
                    stringList = ReadStringsUntilToken(commandPrompt, searchForPromptMaxLines);
                }
                catch
                {
                    Globals.WriteStatus("Aux board command Prompt was not found.");
                    return false;
                }

            }

            Thread.Sleep(50);
            //A valid prompt will only be prefaced with zero or one strings, a prompt blocked by shell noise/movement will have many more.
            return stringList.Count < searchForPromptMaxLines;
        }

        /// <summary>
        /// The line containing the token is consumed but not returned. With the lines "junk" and
        /// "VELRIVIA-Aux:&gt;" this returns ["junk"]. At most maxLines lines are returned, and a
        /// ReadLine timeout propagates to the caller.
        /// </summary>
        private List<string> ReadStringsUntilToken(string token, int maxLines)
        {
            List<string> stringList = new List<string>();
            string line;
            int index = 0;
            while (index < maxLines)
            {
                line = serialPort.ReadLine();
                if (line.Contains(token))
                {
                    break;
                }
                stringList.Add(line);
                index++;
            }
            return stringList;
        }

        /// <summary>
        /// From here, output from the board is copied to Globals.OutputPort and input from it goes
        /// to the board. The handlers run on the ports' event threads without taking the lock on
        /// serialPort.
        /// </summary>
        public void RedirectSerialPort()
        {
            serialPortRedirected = true;
            Globals.OutputPort.DataReceived += OnNewInput;
            serialPort.DataReceived += OnNewOutput;
        }

        private void OnNewOutput(object sender, SerialDataReceivedEventArgs e)
        {
            Globals.OutputPort.Write(serialPort.ReadExisting());
        }

        private void OnNewInput(object sender, SerialDataReceivedEventArgs e)
        {
            string readString = Globals.OutputPort.ReadExisting();
            // The chunk holding the escape character, escape included, is still forwarded to the
            // board after both handlers are detached.
            if (readString.Contains('\x1B')) //escape key
            {
                Globals.OutputPort.DataReceived -= OnNewInput;
                serialPort.DataReceived -= OnNewOutput;
                serialPortRedirected = false;
            }
            serialPort.Write(readString);
        }


    }
}
