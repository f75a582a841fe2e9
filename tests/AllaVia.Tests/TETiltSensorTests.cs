/*
 * Drives TETiltSensor against a fake device on one end of a SerialPair at 57600 baud. Serve
 * installs a responder that answers the test frame and the X and Y reads. Its arguments can
 * shorten replies or delay Y answers to check how Connect and GetTilt handle short or late frames.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace AllaVia.Tests
{
    /// <summary>TETiltSensor against a fake sensor on a pty pair, 10-byte frames both ways.</summary>
    [Collection("Settings")]
    public class TETiltSensorTests : IDisposable
    {
        private static readonly byte[] TestResponse = new byte[] { 1, 67, 0, 16, 0, 154, 1, 42, 35, 196 };

        private readonly SerialPair pair = new SerialPair();
        private readonly TETiltSensor sensor = new TETiltSensor();

        public void Dispose()
        {
            // serialPort is closed only if Connect created it, and this happens before the pair is
            // disposed.
            if (sensor.serialPort != null) sensor.serialPort.Close();
            pair.Dispose();
        }

        /// <summary>
        /// Answers the test frame (byte 2 = 0) and the X (16) and Y (32) reads; replyLength cuts
        /// the answers to the reads short, and the first lateYReplies answers to Y come after the
        /// 500 ms read timeout.
        /// </summary>
        private void Serve(int xMillidegrees, int yMillidegrees, int replyLength, int lateYReplies = 0)
        {
            pair.Serve(57600, delegate(List<byte> frame)
            {
                // The responder returns null while fewer than 10 bytes have arrived. A frame that
                // does not start with 1, 64 gets an empty answer.
                if (frame.Count < 10) return null;
                if (frame[0] != 1 || frame[1] != 64) return new byte[0];
                if (frame[2] == 0) return TestResponse;
                int value = frame[2] == 16 ? xMillidegrees : yMillidegrees;
                // The value goes in bytes 5–8, least significant byte first. For example, 12345
                // gives 57, 48, 0, 0, and -2500 gives 60, 246, 255, 255.
                byte[] answer = new byte[] { 1, 67, frame[2], 96, 0,
                    (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24), 0 };
                // The decrement uses up one late reply per Y read. The 800 ms sleep is longer than
                // the sensor's 500 ms timeout.
                if (frame[2] == 32 && lateYReplies-- > 0) Thread.Sleep(800);
                return new List<byte>(answer).GetRange(0, replyLength).ToArray();
            });
        }

        [Fact]
        public void ConnectThenGetTiltReadsLittleEndianMillidegrees()
        {
            Serve(12345, -2500, 10);

            Assert.True(sensor.Connect(pair.ProgramEnd));
            TiltValues tilt = sensor.GetTilt();
            // 12345 millidegrees / 1000 = 12.345 degrees, compared to 9 decimal places.
            Assert.Equal(12.345, tilt.X, 9);
            Assert.Equal(-2.5, tilt.Y, 9);
        }

        [Fact]
        public void ShortAnswerToTheProbeFailsConnect()
        {
            Serve(12345, 0, 6);

            // With every X/Y answer cut to 6 bytes, Connect must fail and leave the port closed.
            Assert.False(sensor.Connect(pair.ProgramEnd));
            Assert.False(sensor.serialPort.IsOpen);
        }

        [Fact]
        public void ALateAnswerDoesNotShiftTheNextFrames()
        {
            Serve(12345, -2500, 10, 1);
            Assert.True(sensor.Connect(pair.ProgramEnd));
            // The first Y read times out and gives NaN. The 600 ms wait lets the late answer
            // arrive, 300 ms after the timeout, before the next reads.
            Assert.True(double.IsNaN(sensor.GetTilt().Y));
            Thread.Sleep(600);

            // Both values must be correct, so the stale bytes were not taken as the start of these
            // answers.
            TiltValues tilt = sensor.GetTilt();
            Assert.Equal(12.345, tilt.X, 9);
            Assert.Equal(-2.5, tilt.Y, 9);
        }
    }
}
