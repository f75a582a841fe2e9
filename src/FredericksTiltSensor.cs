using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;

namespace AllaVia
{
    /// <summary>
    /// Talks to the sensor with one-character commands, each answered by a line of integer counts.
    /// Every exchange holds ioLock, so a reading cannot consume a reply meant for a zero command,
    /// or the reverse.
    /// </summary>
    public class FredericksTiltSensor : ITiltSensor
    {
        public SerialPort serialPort;

        private readonly object ioLock = new object();

        public bool IsConnected
        {
            get { return serialPort != null && serialPort.IsOpen; }
        }

        public bool Connect(string port)
        {
            try
            {
                // A port still open from an earlier Connect is released first.
                if (IsConnected) serialPort.Close();
                serialPort = new SerialPort(port, 9600);
                serialPort.ReadTimeout = 500;
                serialPort.Open();

                // An open port does not show that a sensor is attached; an X reading that parses
                // as a number does. Otherwise the port is closed again so IsConnected reports
                // false.
                double probe = ReadX();
                if (!double.IsNaN(probe)) return true;

                serialPort.Close();
                return false;
            }
            catch
            {
                if (serialPort != null && serialPort.IsOpen)
                    serialPort.Close();
                return false;
            }
        }

        public TiltValues GetTilt()
        {
            TiltValues result = default(TiltValues);
            result.RawX = ReadCounts("x");
            result.RawY = ReadCounts("y");
            result.TemperatureC = ReadTemperature();
            // Settings are read on every call, so a change applies from the next reading. A NaN
            // temperature makes ToDegrees use raw counts; NaN counts give NaN degrees.
            TiltCompensation compensation = TiltCompensation.FromSettings();
            bool compensatedX;
            result.X = compensation.ToDegrees(result.RawX, result.TemperatureC, TiltCompensation.Axis.X, out compensatedX);
            bool compensatedY;
            result.Y = compensation.ToDegrees(result.RawY, result.TemperatureC, TiltCompensation.Axis.Y, out compensatedY);
            result.Compensated = compensatedX & compensatedY;
            return result;
        }

        /// <summary>
        /// One uncompensated axis reading, in degrees.  NaN if the sensor did
        /// not answer with a number.
        /// </summary>
        public double ReadX()
        {
            return TiltCompensation.CountsToDegrees(ReadCounts("x"));
        }

        public double ReadY()
        {
            return TiltCompensation.CountsToDegrees(ReadCounts("y"));
        }

        /// <summary>
        /// The sensor's own temperature, in C.  NaN if the sensor did not answer.
        /// </summary>
        public double ReadTemperature()
        {
            double counts = ReadCounts("T");
            return double.IsNaN(counts) ? double.NaN : TiltCompensation.CountsToCelsius(counts);
        }

        private double ReadCounts(string command)
        {
            lock (ioLock)
            {
                // Drops stale bytes so the line read below is the answer to this command.
                serialPort.DiscardInBuffer();
                serialPort.Write(command);

                double result = double.NaN;
                try
                {
                    // A timeout after ReadTimeout, any other exception, or a line that is not a
                    // whole number leaves the result NaN.
                    string line = serialPort.ReadLine().Trim();
                    int counts;
                    if (int.TryParse(line, out counts)) result = counts;
                }
                catch { }
                return result;
            }
        }

        /// <summary>
        /// Sets the sensor's zero at its current attitude.  Only confirmed when
        /// the sensor reports that it is saving the setting.
        /// </summary>
        public bool SendZeroCommand(out string detail)
        {
            return SendGuardedCommand(new char[] { '@', 'Z', '#' }, true, out detail);
        }

        /// <summary>
        /// Clears the zero set by SendZeroCommand.
        /// </summary>
        public bool SendClearZeroCommand(out string detail)
        {
            return SendGuardedCommand(new char[] { '&', 'C', '*' }, false, out detail);
        }

        /// <summary>
        /// Sends a sensor-configuration command one character at a time, each
        /// of which must be acknowledged by the sensor, then collects the
        /// sensor's replies for up to three seconds.  When requireSaving is set
        /// the command is only confirmed if the sensor reports that it is saving.
        /// </summary>
        private bool SendGuardedCommand(char[] sequence, bool requireSaving, out string detail)
        {
            lock (ioLock)
            {
                if (!IsConnected)
                {
                    detail = "tilt sensor is not connected";
                    return false;
                }

                // The loops below change ReadTimeout, and the finally block restores it so later
                // readings keep their timeout.
                int savedTimeout = serialPort.ReadTimeout;
                try
                {
                    serialPort.DiscardInBuffer();
                    // Each character must be answered with '*' within 500 ms before the next one
                    // is sent. The first miss aborts, and the rest are never sent.
                    foreach (char c in sequence)
                    {
                        serialPort.Write(c.ToString());
                        if (!WaitForEcho(500))
                        {
                            detail = string.Format("sensor did not acknowledge '{0}'", c);
                            return false;
                        }
                    }

                    // Read whatever replies the sensor sends, until it reports
                    // saving or three seconds have passed.
                    List<string> replies = new List<string>();
                    bool saveConfirmed = false;
                    Stopwatch timer = Stopwatch.StartNew();
                    while (!saveConfirmed && timer.ElapsedMilliseconds < 3000)
                    {
                        // This is what is left of the three-second budget. It is kept at 1 ms or
                        // more because SerialPort rejects negative timeouts other than
                        // InfiniteTimeout.
                        serialPort.ReadTimeout = Math.Max(1, 3000 - (int)timer.ElapsedMilliseconds);
                        string line;
                        try
                        {
                            line = serialPort.ReadLine().Trim();
                        }
                        catch (TimeoutException)
                        {
                            break;
                        }
                        if (line.Length == 0) continue;
                        replies.Add(line);
                        // Only a whole line equal to "saving", in any letter case, confirms the
                        // save and ends the loop.
                        saveConfirmed = string.Equals(line, "saving", StringComparison.OrdinalIgnoreCase);
                    }

                    string reported = replies.Count > 0 ? string.Join(", ", replies) : "no reply";
                    // The clear command succeeds once every character is acknowledged, whatever
                    // the reply.
                    if (requireSaving && !saveConfirmed)
                    {
                        detail = "sensor did not confirm saving (replied: " + reported + ")";
                        return false;
                    }
                    detail = "sensor replied: " + reported;
                    return true;
                }
                catch (Exception ex)
                {
                    detail = "serial error: " + ex.Message;
                    return false;
                }
                finally
                {
                    try { serialPort.ReadTimeout = savedTimeout; } catch { }
                }
            }
        }

        /// <summary>
        /// Reads single characters until a '*', discarding anything else. Returns false on a read
        /// timeout or once timeoutMs has passed; bytes after the '*' stay in the buffer.
        /// </summary>
        private bool WaitForEcho(int timeoutMs)
        {
            Stopwatch timer = Stopwatch.StartNew();
            while (timer.ElapsedMilliseconds < timeoutMs)
            {
                serialPort.ReadTimeout = Math.Max(1, timeoutMs - (int)timer.ElapsedMilliseconds);
                int c;
                try
                {
                    c = serialPort.ReadChar();
                }
                catch (TimeoutException)
                {
                    return false;
                }
                if (c == '*') return true;
            }
            return false;
        }
    }
}
