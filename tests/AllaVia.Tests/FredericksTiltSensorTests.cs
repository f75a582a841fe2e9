/*
 * Checks FredericksTiltSensor against a fake sensor on a SerialPair that answers single-character
 * commands. The tests cover connecting by reading x, converting x and y counts to degrees with
 * optional temperature compensation, the @, Z, # zero handshake, and a full zero run through
 * TiltZeroProcedure. Each test sets up the fake with Serve before Connect, and pair.Received
 * records exactly which commands were sent.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace AllaVia.Tests
{
    /// <summary>FredericksTiltSensor against a fake sensor on a pty pair.</summary>
    [Collection("Settings")]
    public class FredericksTiltSensorTests : IDisposable
    {
        private readonly SerialPair pair = new SerialPair();
        private readonly FredericksTiltSensor sensor = new FredericksTiltSensor();

        public FredericksTiltSensorTests()
        {
            pair.UseTemporarySettings();
        }

        public void Dispose()
        {
            // serialPort is null when Connect never ran.
            if (sensor.serialPort != null) sensor.serialPort.Close();
            pair.Dispose();
        }

        /// <summary>Plays the sensor: answer maps each command character to its reply (null: silent).</summary>
        private void Serve(Func<char, string> answer)
        {
            // Only the first pending byte is read as the command, and an unanswered command gets
            // an empty reply.
            pair.Serve(9600, p => SerialPair.Text(answer((char)p[0]) ?? ""));
        }

        [Theory]
        [InlineData("33052\r\n", true)]
        [InlineData("ERR\r\n", false)]
        public void ConnectAnswersTrueOnlyWhenXReadsAsCounts(string xReply, bool expected)
        {
            // 33052 parses as counts, so Connect succeeds; ERR does not, and IsConnected follows
            // the same result.
            Serve(c => c == 'x' ? xReply : null);

            Assert.Equal(expected, sensor.Connect(pair.ProgramEnd));
            Assert.Equal(expected, sensor.IsConnected);
        }

        [Fact]
        public void ConnectAgainReleasesTheEarlierPort()
        {
            Serve(c => c == 'x' ? "33052\r\n" : null);
            Assert.True(sensor.Connect(pair.ProgramEnd));
            System.IO.Ports.SerialPort first = sensor.serialPort;

            Assert.True(sensor.Connect(pair.ProgramEnd));
            // The second Connect closed the first port.
            Assert.False(first.IsOpen);
        }

        [Theory]
        [InlineData(false, true, false)]
        [InlineData(true, true, true)]
        [InlineData(true, false, false)]   // temperature unanswered: raw counts used
        public void GetTiltConvertsCountsAndCompensatesWhenEnabled(bool enabled, bool answersTemperature, bool expectCompensated)
        {
            // A scale coefficient of 0 and reference, zero and split temperatures all at 25 C
            // leave only the null term. The raw readings sit 284 counts either side of level
            // 32768, which the uncompensated expectations show as +1 and -1 degree.
            Properties.Settings s = Properties.Settings.Default;
            s.TiltTempCompensationEnabled = enabled;
            s.TiltNullCoeffXHigh = -2;
            s.TiltNullCoeffYHigh = 3;
            s.TiltCoeffSplitTempC = 25;
            s.TiltReferenceTempC = 25;
            s.TiltZeroTempC = 25;
            s.TiltScaleCoeffPercentPerC = 0;
            Serve(delegate(char c)
            {
                if (c == 'x') return "33052\r\n";
                if (c == 'y') return "32484\r\n";
                return c == 'T' && answersTemperature ? "174\r\n" : null;
            });
            Assert.True(sensor.Connect(pair.ProgramEnd));

            TiltValues tilt = sensor.GetTilt();

            // 174 counts is 35.04 C, above the 25 C split, so the High coefficients apply:
            // (reference - T) * coefficient counts are added before conversion.
            double t = (174 / 1023.0 * 5.0 - 0.5) / 0.01;
            double shiftX = expectCompensated ? (25 - t) * -2 / 284.0 : 0;
            double shiftY = expectCompensated ? (25 - t) * 3 / 284.0 : 0;
            Assert.Equal(1.0 + shiftX, tilt.X, 9);
            Assert.Equal(-1.0 + shiftY, tilt.Y, 9);
            Assert.Equal(33052, tilt.RawX);
            Assert.Equal(32484, tilt.RawY);
            // Without a T answer TemperatureC is NaN and Compensated is false, even with
            // compensation enabled.
            Assert.Equal(answersTemperature ? t : double.NaN, tilt.TemperatureC, 9);
            Assert.Equal(expectCompensated, tilt.Compensated);
        }

        [Theory]
        [InlineData("*", "*\r\nsaving\r\n", true, "x@Z#", "replied: saving")]
        [InlineData("*", "*\r\nbusy\r\n", false, "x@Z#", "did not confirm saving (replied: busy)")]
        [InlineData("?", "*", false, "x@Z", "did not acknowledge 'Z'")]
        public void SendZeroCommandNeedsEveryAcknowledgementAndSaving(string zReply, string hashReply, bool expected, string sent, string detailPart)
        {
            Serve(delegate(char c)
            {
                switch (c)
                {
                    case 'x': return "32768\r\n";
                    case '@': return "*";
                    case 'Z': return zReply;
                    case '#': return hashReply;
                    default: return null;
                }
            });
            Assert.True(sensor.Connect(pair.ProgramEnd));

            string detail;
            Assert.Equal(expected, sensor.SendZeroCommand(out detail));
            Assert.Contains(detailPart, detail);
            Assert.Equal(sent, pair.Received);
            // The port ends the exchange with a 500 ms read timeout.
            Assert.Equal(500, sensor.serialPort.ReadTimeout);
        }

        /// <summary>
        /// The Settings window's zero: ten samples checked, the zero sent, three samples verified.
        /// The fake sensor reads level once it has saved the zero.
        /// </summary>
        [Fact]
        public void ZeroJobEndToEnd()
        {
            bool zeroed = false;
            int reading = 0;
            Serve(delegate(char c)
            {
                switch (c)
                {
                    // Before the zero, x alternates 33000 and 33008, so ten samples average 33004
                    // with a spread of 8; after # the fake reads 32770 and 32766, within 2 counts
                    // of level.
                    case 'x': return (zeroed ? 32770 : 33000 + (reading++ % 2) * 8) + "\r\n";
                    case 'y': return (zeroed ? 32766 : 32600) + "\r\n";
                    // 153 counts works out to about 24.78 C by the same formula as above.
                    case 'T': return "153\r\n";
                    case '@':
                    case 'Z': return "*";
                    case '#': zeroed = true; return "*\r\nsaving\r\n";
                    default: return null;
                }
            });
            Assert.True(sensor.Connect(pair.ProgramEnd));

            List<TiltValues> samples = new List<TiltValues>();
            for (int i = 0; i < TiltZeroProcedure.SampleCount; i++) samples.Add(sensor.GetTilt());
            TiltZeroProcedure.SampleSummary before = TiltZeroProcedure.SummarizeForZero(samples);
            Assert.Null(before.Problem);
            Assert.Equal(33004, before.MeanX, 6);

            string detail;
            Assert.True(sensor.SendZeroCommand(out detail), detail);

            List<TiltValues> after = new List<TiltValues>();
            for (int i = 0; i < TiltZeroProcedure.VerifySampleCount; i++) after.Add(sensor.GetTilt());
            TiltZeroProcedure.SampleSummary verify = TiltZeroProcedure.SummarizeForVerify(after);
            Assert.Null(verify.Problem);
            Assert.Equal(32770, verify.MeanX, 6);
        }
    }
}
