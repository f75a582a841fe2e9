using System;
using System.Runtime.InteropServices;
using Xunit;

namespace AllaVia.Tests
{
    /// <summary>
    /// The CMOS battery reading through SusiHardwareMonitor and the stand-in libSusi4.so
    /// (stubs/Susi4), which answers with the millivolts in SUSI4_VBAT_MV.
    /// </summary>
    [Collection("Settings")]
    public class SusiHardwareMonitorTests
    {
        // On Linux Environment.SetEnvironmentVariable changes only .NET's own copy of the
        // environment, which the stand-in's getenv never sees, so the variable is set in libc.
        [DllImport("libc", EntryPoint = "setenv")]
        private static extern int SetEnv(string name, string value, int overwrite);

        [DllImport("libc", EntryPoint = "unsetenv")]
        private static extern int UnsetEnv(string name);

        [Fact]
        public void BatteryVoltageIsReadOnlyWhileInitialized()
        {
            try
            {
                SetEnv("SUSI4_VBAT_MV", "3012", 1);
                Assert.Null(SusiHardwareMonitor.GetCmosBatteryVoltage());

                Assert.True(SusiHardwareMonitor.Initialize());
                Assert.Equal(3.012, SusiHardwareMonitor.GetCmosBatteryVoltage().Value, 6);

                // The library refusing the item (here: no value to give) is no reading, not 0 V.
                UnsetEnv("SUSI4_VBAT_MV");
                Assert.Null(SusiHardwareMonitor.GetCmosBatteryVoltage());

                SetEnv("SUSI4_VBAT_MV", "3012", 1);
                SusiHardwareMonitor.Uninitialize();
                Assert.Null(SusiHardwareMonitor.GetCmosBatteryVoltage());
            }
            finally
            {
                SusiHardwareMonitor.Uninitialize();
                UnsetEnv("SUSI4_VBAT_MV");
            }
        }
    }
}
