using System;
using System.IO.Ports;

namespace AllaVia
{
    /// <summary>
    /// Uses fixed 10-byte binary frames at 57600 baud, and reports degrees only.
    /// </summary>
    public class TETiltSensor : ITiltSensor
    {
        public SerialPort serialPort;

        private static readonly byte[] TestCmd = new byte[] { 1, 64, 0, 16, 0, 0, 0, 0, 0, 175 };
        private static readonly byte[] TestResponse = new byte[] { 1, 67, 0, 16, 0, 154, 1, 42, 35, 196 };
        private static readonly byte[] X_TiltCmd = new byte[] { 1, 64, 16, 96, 0, 0, 0, 0, 0, 79 };
        private static readonly byte[] Y_TiltCmd = new byte[] { 1, 64, 32, 96, 0, 0, 0, 0, 0, 63 };

        public bool Connect(string port)
        {
            try
            {
                // A port still open from an earlier Connect is released first.
                if (serialPort != null && serialPort.IsOpen) serialPort.Close();
                serialPort = new SerialPort(port, 57600);
                serialPort.ReadTimeout = 500;
                serialPort.Open();

                // Reads all ten reply bytes, so the probe below reads its own frame rather than
                // this one. A short reply ends in a timeout exception, and Connect returns false
                // with the port closed again.
                serialPort.Write(TestCmd, 0, 10);
                byte[] testResponse = new byte[10];
                int n = 0;
                while (n < 10) n += serialPort.Read(testResponse, n, 10 - n);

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
            // This sensor reports no raw counts or temperature.
            TiltValues result = TiltValues.Unavailable;
            result.X = ReadX();
            result.Y = ReadY();
            return result;
        }

        public double ReadX()
        {
            // Drops the rest of an answer that came after an earlier read timed out.
            serialPort.DiscardInBuffer();
            serialPort.Write(X_TiltCmd, 0, 10);
            return ReadDegreeValue();
        }

        public double ReadY()
        {
            serialPort.DiscardInBuffer();
            serialPort.Write(Y_TiltCmd, 0, 10);
            return ReadDegreeValue();
        }

        private double ReadDegreeValue()
        {
            byte[] buffer = new byte[10];
            double degrees = double.NaN;
            try
            {
                int n = 0;
                while (n < 10) n += serialPort.Read(buffer, n, 10 - n);
                // Bytes 5 to 8 are read in machine byte order as thousandths of a degree, so 12345
                // gives 12.345. A failed read leaves NaN.
                int millidegrees = BitConverter.ToInt32(buffer, 5);
                degrees = millidegrees / 1000.0;
            }
            catch { }
            return degrees;
        }
    }
}
