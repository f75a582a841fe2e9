/*
 * Declarations only: a tilt sensor contract, a record of auxiliary status readings, and enums for
 * door state, gap verdicts, start choices, settings file outcomes, schedule modes and output file
 * formats.
 */
namespace AllaVia
{
    public interface ITiltSensor
    {
        bool Connect(string port);
        TiltValues GetTilt();
        double ReadX();
        double ReadY();
    }
    /// <summary>
    /// DOOR_CLOSED has the value 0, so a default or uninitialized DoorState reads as closed, not
    /// UNDEFINED.
    /// </summary>
    public enum DoorState
    {
        DOOR_CLOSED,
        DOOR_OPEN,
        UNDEFINED,
    }
    public enum GapVerdict
    {
        Overlaps,
        StaysAwake,
        Sleeps,
        Last
    }
    /// <summary>
    /// Every field is a float, the on/off flags among them.
    /// </summary>
    public struct AuxStatus {
        public float SuperCapInEnabled;
        public float SuperCapOutEnabled;
        public float SBCPowerEnabled;
        public float LEDPowerEnabled;
        public float FlushPumpPowerEnabled;
        public float DoorPumpPowerEnabled;
        public float FanPowerEnabled;
        public float IsSBCRunning;
        public float EndcapVoltage;
        public float SuperCapVoltage;
        public float Temperature;
        public float WakeInSeconds;
        public float DoorOpenSwitch;
        public float DoorClosedSwitch;
    }

    public enum StartTimeChoice
    {
        StartNow,
        KeepSchedule,
        Cancel,
    }

    public enum SettingsFileOutcome
    {
        NoFile,
        LoadedPrimary,
        RecoveredFromBackup,
        RecoveredFromTemp,
        Unreadable,
    }

    /// <summary>
    /// Explicit values fix the numbers, and default(ScheduleMode) is FixedInterval.
    /// </summary>
    public enum ScheduleMode
    {
        FixedInterval = 0,
        Custom = 1,
    }

    /// <summary>
    /// NONE is 0, so an unset format field means no image output.
    /// </summary>
    public enum OutputImageFileFormat
    {
        NONE = 0,
        TIFF_LZW = 1,
        BMP = 2,
        RAW = 3
    }

    /// <summary>
    /// NONE is 0 here too, so an unset video format field means no video output.
    /// </summary>
    public enum OutputVideoFileFormat
    {
        NONE = 0,
        UNCOMPRESSED = 1,
        MJPG = 2,
        H264 = 3
    }
}
