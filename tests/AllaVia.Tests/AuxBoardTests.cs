/*
 * Checks how AuxBoard parses the auxiliary board's shell by running a scripted shell on one end of
 * a SerialPair and giving the other end, ProgramEnd, to the board. Each test first installs the
 * shell's reply function through Start, or through Serve directly, then builds the board, calls
 * one method and asserts on its result and on pair.Received, the bytes the shell got. Settings are
 * swapped for temporary ones per test, and the Settings collection keeps these tests from running
 * in parallel with others that change Properties.Settings.Default.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace AllaVia.Tests
{
    /// <summary>AuxBoard against a fake shell on a pty pair.</summary>
    [Collection("Settings")]
    public class AuxBoardTests : IDisposable
    {
        private const string Prompt = "VELRIVIA-Aux:>";

        private readonly SerialPair pair = new SerialPair();
        private AuxBoard board;

        public AuxBoardTests()
        {
            pair.UseTemporarySettings();
        }

        public void Dispose()
        {
            // board stays null when a test fails before opening it; its port is closed before the
            // pair is disposed.
            if (board != null) board.serialPort.Close();
            pair.Dispose();
        }

        /// <summary>
        /// Starts the shell and opens the board. A bare "\r" prints the prompt line; a command line
        /// is echoed, answered with reply(command), and followed by the prompt.
        /// </summary>
        private void Start(Func<string, string[]> reply)
        {
            pair.Serve(115200, delegate(List<byte> pending)
            {
                // Bytes pile up until a '\r' arrives, so the shell answers whole lines only.
                if (pending[pending.Count - 1] != '\r') return null;
                string line = Encoding.ASCII.GetString(pending.ToArray()).Trim();
                if (line.Length == 0) return SerialPair.Text(Prompt + "\r\n");
                StringBuilder output = new StringBuilder(line + "\r\n");
                // A command the reply function returns null for gets the single line Unknown
                // command.
                foreach (string l in reply(line) ?? new[] { "Unknown command" }) output.Append(l + "\r\n");
                return SerialPair.Text(output + Prompt + "\r\n");
            });
            board = new AuxBoard(pair.ProgramEnd, 115200);
        }

        /// <summary>
        /// Open only (1, 0) is DOOR_OPEN and closed only (0, 1) is DOOR_CLOSED; DoorLogicInverted
        /// swaps the two, and both switches at 1 stay UNDEFINED either way.
        /// </summary>
        [Theory]
        [InlineData("1", "0", false, DoorState.DOOR_OPEN)]
        [InlineData("0", "1", false, DoorState.DOOR_CLOSED)]
        [InlineData("1", "1", false, DoorState.UNDEFINED)]
        [InlineData("1", "0", true, DoorState.DOOR_CLOSED)]
        [InlineData("0", "1", true, DoorState.DOOR_OPEN)]
        [InlineData("1", "1", true, DoorState.UNDEFINED)]
        public void GetDoorStateReadsBothSwitches(string open, string closed, bool inverted, DoorState expected)
        {
            Properties.Settings.Default.DoorLogicInverted = inverted;
            Start(c => c == "door" ? new[] { open, closed } : null);

            Assert.Equal(expected, board.GetDoorState());
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void ReadStatusParsesKnownLines(bool reportsVin, bool inverted)
        {
            Properties.Settings.Default.DoorLogicInverted = inverted;
            // BOGUS 7 is an unknown key, FAN has no value and LED on is not a number, so the
            // expected LED and fan values stay 0; with no VIN line EndcapVoltage stays -1.
            List<string> lines = new List<string> { "VCAP 4.9", "CTEMP 21.5", "LED on", "BOGUS 7", "FAN", "DOOROPEN 1", "DOORCLOSED 0" };
            if (reportsVin) lines.Insert(0, "VIN 12.5");
            Start(c => c == "ds 1" ? lines.ToArray() : null);

            AuxStatus status = board.ReadStatus();

            Assert.Equal(reportsVin ? 12.5f : -1f, status.EndcapVoltage);
            Assert.Equal(4.9f, status.SuperCapVoltage);
            Assert.Equal(21.5f, status.Temperature);
            Assert.Equal(0f, status.LEDPowerEnabled);
            Assert.Equal(0f, status.FanPowerEnabled);
            Assert.Equal(inverted ? 0f : 1f, status.DoorOpenSwitch);
            Assert.Equal(inverted ? 1f : 0f, status.DoorClosedSwitch);
        }

        [Theory]
        [InlineData("Sleep timer set", true)]
        [InlineData("Invalid argument", false)]
        public void WakeInSendsWholeSecondsAndNeedsConfirmation(string answer, bool expected)
        {
            Start(c => c.StartsWith("sleep ") ? new[] { answer } : null);

            // 30.9 s goes out as sleep 30, so the fraction is dropped, not rounded, and true needs
            // the Sleep timer set answer.
            Assert.Equal(expected, board.WakeIn(30.9));
            Assert.Contains("sleep 30\r", pair.Received);
        }

        [Theory]
        [InlineData("1", true)]
        [InlineData("0", false)]
        public void GetLEDPowerIsTrueOnlyForOne(string answer, bool expected)
        {
            Start(c => c == "led" ? new[] { answer } : null);

            Assert.Equal(expected, board.GetLEDPower());
        }

        [Fact]
        public void SetSuperCapStateSendsBothStatesAndChecksTheReply()
        {
            // Only the exact line supercap 1 0 gets the 1 and 0 answer, so true also proves the
            // argument order.
            Start(c => c == "supercap 1 0" ? new[] { "1", "0" } : null);

            Assert.True(board.SetSuperCapState(true, false));
        }

        [Fact]
        public void CommandIsNotSentWhileTheShellShowsNoPrompt()
        {
            // A board still printing noise: every "\r" gives two lines and no prompt.
            pair.Serve(115200, p => p[p.Count - 1] == '\r' ? SerialPair.Text("#\x7f noise\r\n\r\n") : null);
            board = new AuxBoard(pair.ProgramEnd, 115200);

            // The shell never shows Prompt, so SendCommand returns an empty result and led never
            // reaches it.
            Assert.Empty(board.SendCommand("led"));
            Assert.DoesNotContain("led", pair.Received);
        }
    }
}
