/*
 * Checks that the program's settings survive saving to and reloading from disk, through the same
 * Properties.Settings.Default the program uses. The constructor points the settings provider at a
 * fresh temporary folder for each test, and the Reload helper forces the next read to come from
 * those files. The tests cover round-tripping edge values, the split between config and state
 * files, falling back to the backup copy, the checksum seal, and importing older user.config
 * files. Settings.Default and the provider overrides are static, so tests in this assembly run one
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AllaVia.Tests
{
    /// <summary>
    /// The settings store, through Properties.Settings as the program uses it. Each test points
    /// the store at its own temporary folder before it touches a setting.
    /// </summary>
    [Collection("Settings")]
    public class SettingsStoreTests : IDisposable
    {
        /// <summary>
        /// A new Guid per test-class instance gives each test its own folder, so files from one
        /// test cannot leak into the next.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), "AllaVia.Tests." + Guid.NewGuid().ToString("N"));

        public SettingsStoreTests()
        {
            // The overrides must be set before any setting is touched, and the reload makes
            // Settings.Default read from the new empty folder.
            DurableSettingsProvider.SetDirectoryOverride(Path.Combine(directory, "store"));
            // Legacy import looks only under this test folder, which stays empty unless a test
            // writes user.config files there.
            DurableSettingsProvider.SetLegacyRootsOverride(new[] { Path.Combine(directory, "legacy") });
            Settings.Reload();
        }

        public void Dispose()
        {
            // Clears the legacy override so later code does not search a folder that is about to
            // be deleted.
            DurableSettingsProvider.SetLegacyRootsOverride(null);
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }

        private static Properties.Settings Settings
        {
            get { return Properties.Settings.Default; }
        }

        private static DurableSettingsStore Store
        {
            get { return DurableSettingsProvider.Store; }
        }

        private static void Reload()
        {
            // Drops the provider's caches first, so the Settings.Reload that follows goes back to
            // the files rather than values kept in memory.
            DurableSettingsProvider.DropCaches();
            Settings.Reload();
        }

        /// <summary>Saves two generations of Camera1Name: primary "B", backup "A".</summary>
        private static void SaveTwoGenerations()
        {
            // Each Save writes a new primary, and the test relies on the earlier primary becoming
            // the backup.
            Settings.Camera1Name = "A";
            Settings.Save();
            Settings.Camera1Name = "B";
            Settings.Save();
        }

        [Fact]
        public void EverySettingTypeRoundTripsThroughDisk()
        {
            // Edge values: null and "" must stay distinct, and the path holds CR/LF, an '=', a
            // "#END" line and a trailing backslash. It also covers int.MinValue, a float and a
            // double (0.1 + 0.2) that must come back bit-exact, DateTime.MinValue and an enum.
            Settings.Camera1SN = null;
            Settings.Camera1Name = "";
            Settings.ImageDirectory = "C:\\images\\\r\nnext=line\n#END\\";
            Settings.MaxVideoFileSize_MB = int.MinValue;
            Settings.MinimumEndcapVoltage = 0.12345679f;
            Settings.TiltZeroRawX = 0.1 + 0.2;
            Settings.SleepDisabled = true;
            Settings.StartDateTime = DateTime.MinValue;
            Settings.DateOfNextExperiment = new DateTime(2031, 5, 17, 13, 45, 9);
            Settings.VideoFileFormat = OutputVideoFileFormat.H264;
            Settings.Save();
            Reload();

            Assert.Null(Settings.Camera1SN);
            Assert.Equal("", Settings.Camera1Name);
            Assert.Equal("C:\\images\\\r\nnext=line\n#END\\", Settings.ImageDirectory);
            Assert.Equal(int.MinValue, Settings.MaxVideoFileSize_MB);
            Assert.Equal(0.12345679f, Settings.MinimumEndcapVoltage);
            Assert.Equal(0.1 + 0.2, Settings.TiltZeroRawX);
            Assert.True(Settings.SleepDisabled);
            Assert.Equal(DateTime.MinValue, Settings.StartDateTime);
            Assert.Equal(new DateTime(2031, 5, 17, 13, 45, 9), Settings.DateOfNextExperiment);
            Assert.Equal(OutputVideoFileFormat.H264, Settings.VideoFileFormat);
        }

        [Fact]
        public void FirstSaveWritesEverySettingAndStateChangesLeaveConfigAlone()
        {
            Settings.NumExperiementsConducted = 3;
            Settings.Save();
            // The union of both files' keys must equal every declared property, so a setting
            // belongs to exactly one file.
            List<string> onDisk = Store.ConfigFile.Load().Values.Keys.Concat(Store.StateFile.Load().Values.Keys).ToList();
            Assert.Equal(Settings.Properties.Cast<SettingsProperty>().Select(p => p.Name).OrderBy(n => n),
                         onDisk.OrderBy(n => n));

            string config = File.ReadAllText(Store.ConfigFile.PrimaryPath);
            string state = File.ReadAllText(Store.StateFile.PrimaryPath);
            // NumExperiementsConducted is one of the state settings. Changing it must rewrite only
            // the state file and leave the config text byte-for-byte the same.
            Settings.NumExperiementsConducted = 7;
            Settings.Save();

            Assert.Equal(config, File.ReadAllText(Store.ConfigFile.PrimaryPath));
            Assert.NotEqual(state, File.ReadAllText(Store.StateFile.PrimaryPath));
            // No temporary file may be left behind once a save finishes.
            Assert.Empty(Directory.GetFiles(Store.Directory, "*.tmp"));
        }

        [Fact]
        public void DamagedPrimaryComesBackFromTheBackupAndIsRepaired()
        {
            SaveTwoGenerations();
            // This primary is well-formed, but its seal does not match, so loading must reject it.
            File.WriteAllText(Store.ConfigFile.PrimaryPath, "#VELRIVIA-SETTINGS/1\n#sha256 00\nCamera1Name=B\n#END\n");
            Reload();

            // "A" is the backup generation, so it proves the load fell back to the backup copy.
            Assert.Equal("A", Settings.Camera1Name);
            // A fresh load reports the primary as readable, which shows the fallback also rewrote
            // the primary.
            Assert.Equal(SettingsFileOutcome.LoadedPrimary, Store.ConfigFile.Load().Outcome);
        }

        [Fact]
        public void BothCopiesDamagedGiveDefaultsAndAFreshPrimary()
        {
            SaveTwoGenerations();
            // 300 zero bytes make both copies unreadable, so each setting returns to its default
            // ("Camera1") and a new primary is written.
            File.WriteAllBytes(Store.ConfigFile.PrimaryPath, new byte[300]);
            File.WriteAllBytes(Store.ConfigFile.BackupPath, new byte[300]);
            Reload();

            Assert.Equal("Camera1", Settings.Camera1Name);
            Assert.Equal(SettingsFileOutcome.LoadedPrimary, Store.ConfigFile.Load().Outcome);
        }

        [Fact]
        public void GarbledRecordCostsOnlyThatSetting()
        {
            Settings.MinimumEndcapVoltage = 11.25f;
            SaveTwoGenerations();
            string text = File.ReadAllText(Store.ConfigFile.PrimaryPath);
            // Writing "IGNORE" in place of the digest skips the seal check, so the parser itself
            // has to deal with the bad value.
            text = System.Text.RegularExpressions.Regex.Replace(text, "#sha256 [0-9a-f]+", "#sha256 IGNORE");
            File.WriteAllText(Store.ConfigFile.PrimaryPath, text.Replace("MinimumEndcapVoltage=11.25", "MinimumEndcapVoltage=not-a-number"));
            Reload();

            // Only the garbled record falls back to its default (10.5), while Camera1Name keeps
            // its saved "B".
            Assert.Equal(10.5f, Settings.MinimumEndcapVoltage);
            Assert.Equal("B", Settings.Camera1Name);
        }

        [Fact]
        public void SealRejectsAnEditedFileUnlessItReadsIgnore()
        {
            SaveTwoGenerations();
            string text = File.ReadAllText(Store.ConfigFile.PrimaryPath);
            string edited = text.Replace("Camera1Name=B", "Camera1Name=C");
            Dictionary<string, string> values;
            string error;

            // The untouched file must parse. Changing one character must break the seal, unless
            // the digest reads IGNORE.
            Assert.True(DurableSettingsFile.TryParse(text, out values, out error), error);
            Assert.False(DurableSettingsFile.TryParse(edited, out values, out error));
            string bypassed = System.Text.RegularExpressions.Regex.Replace(edited, "#sha256 [0-9a-f]+", "#sha256 IGNORE");
            Assert.True(DurableSettingsFile.TryParse(bypassed, out values, out error), error);
            Assert.Equal("C", values["Camera1Name"]);
        }

        [Fact]
        public void LegacyImportTakesTheNewestReadableVersionAndConvertsTheValues()
        {
            // Three version folders: an older valid one, a newer valid one and a newest one with
            // broken XML. The import must skip the broken folder and take the newer valid one.
            string product = Path.Combine(directory, "legacy", "Example_Company", "AllaVia.exe_Url_0123");
            WriteUserConfig(Path.Combine(product, "2.5.0.0"), "<setting name=\"Camera1SN\"><value>111</value></setting>");
            WriteUserConfig(Path.Combine(product, "2.7.0.0"),
                "<setting name=\"Camera1SN\"><value>24680135</value></setting>"
                + "<setting name=\"Camera1Exposure\"><value /></setting>"
                + "<setting name=\"SecondsBetweenExperiments\"><value>900</value></setting>"
                + "<setting name=\"DateOfNextExperiment\"><value>2026-08-01 06:00:00</value></setting>"
                + "<setting name=\"RetiredSetting\"><value>x</value></setting>");
            Directory.CreateDirectory(Path.Combine(product, "2.9.0.0"));
            File.WriteAllText(Path.Combine(product, "2.9.0.0", "user.config"), "<configuration><broken>");
            Reload();

            Assert.Equal("24680135", Settings.Camera1SN);
            // An empty <value /> becomes "", 900 is converted to the float setting, and the date
            // text is parsed into a DateTime.
            Assert.Equal("", Settings.Camera1Exposure);
            Assert.Equal(900f, Settings.SecondsBetweenExperiments);
            Assert.Equal(new DateTime(2026, 8, 1, 6, 0, 0), Settings.DateOfNextExperiment);
            SettingsFileLoadResult config = Store.ConfigFile.Load();
            Assert.Equal("24680135", config.Values["Camera1SN"]);
            // A name that is no longer a declared property is dropped during import.
            Assert.False(config.Values.ContainsKey("RetiredSetting"));
            Assert.Contains("2.7.0.0", DurableSettingsProvider.LastImportDetail);
        }

        /// <summary>
        /// Builds a minimal user.config with the settings section for AllaVia.Properties.Settings,
        /// wrapping the given setting elements.
        /// </summary>
        private static void WriteUserConfig(string folder, string settings)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "user.config"),
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><userSettings><AllaVia.Properties.Settings>"
                + settings + "</AllaVia.Properties.Settings></userSettings></configuration>");
        }
    }
}
