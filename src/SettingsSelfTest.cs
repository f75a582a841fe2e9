/*
 * Runs a self-test of the settings persistence layer and writes PASS, FAIL and INFO lines both to
 * the console and to a report file. RunAndReport empties a scratch store, points
 * DurableSettingsProvider at it, and then calls twelve section methods in a fixed order. Each
 * section drives the process-wide Properties.Settings.Default through the Save, Reload and
 * SaveAndReload helpers and records each outcome through Check. Check updates the shared counters
 * and the Report buffer. Sections share one on-disk store and one in-memory settings instance, so
 * each inherits whatever the previous section left, unless it resets the store first. The buffered
 * report reaches disk only once, at the end, through Flush.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Security;

namespace AllaVia
{
    /// <summary>
    /// Self-test for the settings persistence layer.
    ///
    /// What it covers
    /// ==============
    /// 1. Provider binding — every setting declared in the generated Settings designer class is
    ///    bound to DurableSettingsProvider, and the test's own probe-value generator knows how to
    ///    exercise each .NET type the class uses.
    /// 2. Round trip of EVERY declared setting through disk, twice with different values.
    /// 3. Edge-case string values (empty, null, embedded '=' signs, trailing backslashes, embedded
    ///    newlines, '#' lines, unicode, very long strings) on every string setting, numeric and
    ///    date extremes, and float precision.
    /// 4. Config/state separation: a write to one file never rewrites the other.
    /// 5. Corruption matrix: the primary damaged in several ways with a good backup present, both
    ///    copies damaged, and a single garbled record.
    /// 6. On-disk hygiene: no .tmp files, a previous-generation backup, and the #sha256 seal
    ///    rejecting a single-byte edit.
    /// 7. Repeated-save consistency over 200 save cycles.
    /// 8. First-run bootstrap: an empty store loads, the first save writes EVERY declared setting
    ///    into the files, and the files verify.
    /// 9. Legacy migration from user.config layouts built in a scratch directory, plus a dry run
    ///    against this machine's real configuration.
    /// 10-12. The experiment schedule, the schedule editor dialog and the image capture rate.
    ///
    /// The store is redirected to a scratch directory for the entire run, and the report is
    /// written beside it.
    /// </summary>
    public static class SettingsSelfTest
    {
        /// <summary>
        /// Every line passed to Line is appended here, so the report file holds exactly what was
        /// printed. Flush writes the whole buffer once the summary is complete.
        /// </summary>
        private static readonly StringBuilder Report = new StringBuilder();
        /// <summary>
        /// Check increments this counter on every call. The summary derives the passed count as
        /// checksRun minus checksFailed.
        /// </summary>
        private static int checksRun;
        /// <summary>
        /// Check increments this on each failure, and RunAndReport also increments it when a
        /// section throws. A harness crash therefore forces RESULT to FAIL even if every recorded
        /// check passed.
        /// </summary>
        private static int checksFailed;

        /// <summary>
        /// Declares the Win32 call that connects this process to an existing console. It returns
        /// false when there is no console to attach to.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        /// -1 is the Win32 ATTACH_PARENT_PROCESS value: it asks to attach to the console of the
        /// process that launched this one.
        /// </summary>
        private const int AttachParentProcess = -1;

        /// <summary>
        /// Returns 0 only when no check failed and the harness did not throw. It returns 1 on any
        /// failure, and also returns 1 when the scratch store cannot be prepared, so the value is
        /// usable as a process exit code.
        /// </summary>
        public static int RunAndReport()
        {
            // Attaching comes before the first Line call, so every report line can also reach the
            // launching shell.
            AttachToParentConsole();

            // The scratch folder lives under the user's temp path and is reused from run to run.
            // Only its store subfolder is wiped. The report sits beside the store, so deleting the
            // store never deletes the report path.
            string scratch = Path.Combine(Path.GetTempPath(), "VELRIVIA_SettingsSelfTest");
            string storeDirectory = Path.Combine(scratch, "store");
            string reportPath = Path.Combine(scratch, "report.txt");

            try
            {
                // The store is deleted recursively and then recreated, so every run starts from an
                // empty directory. Leftover files from an earlier run cannot influence the
                // results.
                if (Directory.Exists(storeDirectory))
                {
                    Directory.Delete(storeDirectory, recursive: true);
                }
                Directory.CreateDirectory(storeDirectory);
            }
            catch (Exception ex)
            {
                // On this path the directory override has not been set yet, so no section runs.
                // The report holds only this line and the method returns 1.
                Line("FATAL: could not prepare scratch directory " + storeDirectory + ": " + ex.Message);
                Flush(reportPath);
                return 1;
            }

            // The override is installed before any section touches Settings.Default. Every save
            // and load in the run then targets the scratch store rather than the location
            // DurableSettingsStore.ResolveDirectory reports for production.
            DurableSettingsProvider.SetDirectoryOverride(storeDirectory);

            Line("VELRIVIA Main Control - settings persistence self-test");
            Line(string.Format("Started      : {0:yyyy/MM/dd HH:mm:ss}", DateTime.Now));
            Line("Scratch store: " + storeDirectory);
            Line("Report       : " + reportPath);
            Line("");

            // The order matters because sections share state. For example, the hygiene section
            // expects earlier saves to have left files in the store. If any section throws, every
            // later section is skipped.
            try
            {
                SectionProviderBinding();
                SectionRoundTripAllSettings();
                SectionEdgeValues();
                SectionHotColdSeparation();
                SectionCorruptionRecovery();
                SectionFileHygiene(storeDirectory);
                SectionRepeatedSaveConsistency();
                SectionFirstRunBootstrap();
                SectionLegacyMigration(scratch);
                SectionSchedule();
                SectionScheduleDialog();
                SectionImageRate();
            }
            catch (Exception ex)
            {
                // The harness failure is added to checksFailed without adding to checksRun. This
                // guarantees a FAIL result even when every recorded check had passed.
                checksFailed++;
                Line("");
                Line(string.Format("FATAL: the test harness itself threw: {0}", ex));
            }

            Line("");
            Line("=====================================================================");
            // The passed figure is derived rather than counted. For example, 300 checks run with 2
            // failed prints 298 passed.
            Line(string.Format("SUMMARY: {0} checks, {1} passed, {2} failed",
                               checksRun, checksRun - checksFailed, checksFailed));
            Line("RESULT : " + (checksFailed == 0 ? "PASS" : "FAIL"));
            Line("=====================================================================");

            // The report is flushed after the summary so that the file contains the whole run. The
            // return value mirrors the RESULT line.
            Flush(reportPath);
            return checksFailed == 0 ? 0 : 1;
        }

        // ------------------------------------------------------------------ sections

        /// <summary>
        /// Reads the generated Settings class at run time, so it cannot fall out of step with the
        /// build. Every declared setting MUST be bound to DurableSettingsProvider.
        /// </summary>
        private static void SectionProviderBinding()
        {
            Section("1. Provider binding and type coverage");

            // The collection is materialised once because it is enumerated twice below, once for
            // the checks and once for the file-assignment listing.
            List<SettingsProperty> declared = Properties.Settings.Default.Properties.Cast<SettingsProperty>().ToList();

            Line(string.Format("    {0} settings declared by the generated Settings class", declared.Count));
            Line("");

            // Ordinal name order keeps the report identical from run to run, whatever order the
            // designer class declares the settings in.
            foreach (SettingsProperty prop in declared.OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                // A property with no provider still gets a readable label, rather than failing
                // while the label is being formatted.
                string providerName = prop.Provider == null ? "(none)" : prop.Provider.GetType().Name;
                // The label pads the name to 30 columns and the type to 10, so the PASS and FAIL
                // lines line up in the report.
                Check(prop.Provider is DurableSettingsProvider,
                      string.Format("{0,-30} {1,-10} provider={2}", prop.Name, prop.PropertyType.Name, providerName),
                      "not bound to DurableSettingsProvider - the [SettingsProvider] attribute is not taking effect");

                // Prove the probe generator can exercise this exact type, so a future setting of a
                // new type becomes a FAIL here instead of a silent gap in the coverage.
                try
                {
                    // The returned values are discarded; only whether MakeProbe throws
                    // NotSupportedException matters here.
                    MakeProbe(prop.PropertyType, 1);
                    MakeProbe(prop.PropertyType, 2);
                }
                catch (NotSupportedException)
                {
                    // A failure line is recorded only for an unsupported type, and a supported
                    // type adds no line. The check count of this section therefore grows with the
                    // number of unsupported types.
                    Check(false, string.Format("{0,-30} probe generation", prop.Name),
                          "type " + prop.PropertyType.FullName + " is not handled by SettingsSelfTest.MakeProbe - extend it so this setting is covered");
                }
            }

            Line("");
            Line("    File assignment:");
            foreach (SettingsProperty prop in declared.OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                // This listing is informational only. It shows which file each setting is routed
                // to, according to DurableSettingsStore.IsStateSetting.
                Line(string.Format("      {0,-30} -> {1}",
                     prop.Name,
                     DurableSettingsStore.IsStateSetting(prop.Name) ? "state.cfg  (rewritten every experiment)" : "config.cfg (rewritten only on operator change)"));
            }
        }

        /// <summary>
        /// Assigns a distinct, recognisable probe value to EVERY declared setting, saves, discards
        /// the in-memory copy, reloads from disk and compares. Discovering the properties by
        /// reflection means a newly added setting is covered the moment it exists.
        /// </summary>
        private static void SectionRoundTripAllSettings()
        {
            Section("2. Round trip through disk for every setting");

            // AssignProbes writes the seed-1 probes into memory and returns them as the expected
            // values. SaveAndReload then drops caches and reloads, so the comparison below reads
            // what came back from disk, not what was assigned.
            Dictionary<string, object> probes = AssignProbes(1);
            SaveAndReload();

            // Settings whose type MakeProbe rejects are absent from probes and are skipped here;
            // section 1 already reports them as failures.
            foreach (KeyValuePair<string, object> probe in probes.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                // ValuesEqual uses Equals on boxed values, so the type must match as well as the
                // value. For example, a float setting that came back as a double would fail even
                // if it held the same number.
                object after = Properties.Settings.Default[probe.Key];
                Check(ValuesEqual(probe.Value, after),
                      string.Format("{0,-30} {1}", probe.Key, Describe(probe.Value)),
                      "expected " + Describe(probe.Value) + " but read back " + Describe(after));
            }

            // Second generation with different values, so reading stale data cannot pass.
            Section("2b. Second round trip with different values");
            // Seed 2 changes every probe: strings read probe-2, ints become 100002 instead of
            // 100001, and bools flip from true to false. A reload that returned the seed-1 file
            // would therefore fail these checks.
            probes = AssignProbes(2);
            SaveAndReload();

            foreach (KeyValuePair<string, object> probe in probes.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                object after = Properties.Settings.Default[probe.Key];
                Check(ValuesEqual(probe.Value, after),
                      string.Format("{0,-30} {1}", probe.Key, Describe(probe.Value)),
                      "expected " + Describe(probe.Value) + " but read back " + Describe(after));
            }
        }

        /// <summary>
        /// Pushes each awkward string through EVERY string setting, so a failure names both the
        /// value and the setting that could not carry it.
        /// </summary>
        private static void SectionEdgeValues()
        {
            Section("3. Edge-case values on every string setting");

            // Each value targets a different parsing hazard: the key/value separator, backslashes,
            // both line-break styles, lines that begin with '#', leading and trailing spaces,
            // non-ASCII characters, and a 4000-character string. The null entry expects null back,
            // which ValuesEqual treats as equal only to null.
            string[] edgeValues =
            {
                "",
                null,
                "has=equals=signs",
                @"C:\VELRIVIA_Images\sub\",
                @"trailing backslash\",
                "embedded\nnewline",
                "embedded\r\ncrlf",
                "#END",
                "#VELRIVIA-SETTINGS/1",
                "   leading and trailing   ",
                "10.5 µm ümlaut ✓",
                new string('x', 4000)
            };

            // Only settings declared exactly as string are included. The same ordered list is used
            // to assign the values and then to check them.
            List<SettingsProperty> stringSettings = Properties.Settings.Default.Properties.Cast<SettingsProperty>()
                .Where(p => p.PropertyType == typeof(string))
                .OrderBy(p => p.Name, StringComparer.Ordinal)
                .ToList();

            // There is one save and reload per edge value, with every string setting carrying that
            // value at the same time. The section therefore runs twelve times the number of string
            // settings in checks.
            foreach (string edge in edgeValues)
            {
                foreach (SettingsProperty prop in stringSettings)
                {
                    Properties.Settings.Default[prop.Name] = edge;
                }
                SaveAndReload();

                foreach (SettingsProperty prop in stringSettings)
                {
                    object after = Properties.Settings.Default[prop.Name];
                    Check(ValuesEqual(edge, after),
                          string.Format("{0,-30} {1}", prop.Name, Describe(edge)),
                          "expected " + Describe(edge) + " but read back " + Describe(after));
                }
            }

            Section("3b. Numeric and date extremes");

            // Each CheckSpecific call is its own save and reload, so a failure can be attributed
            // to a single value. The cases cover zero, a tiny value and a negative value for a
            // float, both int extremes, and DateTime.MinValue.
            CheckSpecific("SecondsBetweenExperiments", 0f);
            CheckSpecific("SecondsBetweenExperiments", 0.001f);
            CheckSpecific("SecondsBetweenExperiments", -1f);
            CheckSpecific("MinimumEndcapVoltage", 10.5f);
            CheckSpecific("MaxVideoFileSize_MB", int.MaxValue);
            CheckSpecific("MaxVideoFileSize_MB", int.MinValue);
            CheckSpecific("H264Bitrate", 0);
            CheckSpecific("DateOfNextExperiment", new DateTime(2000, 1, 1, 0, 0, 0));
            CheckSpecific("DateOfNextExperiment", new DateTime(2099, 12, 31, 23, 59, 59));
            CheckSpecific("StartDateTime", DateTime.MinValue);

            // Precision is reported as a finding rather than checked.
            ReportPrecision("MinimumEndcapVoltage", float.MaxValue);
            // This value needs close to every significant digit a float has. A store that writes
            // too few digits would read back a neighbouring value, and the line would show as
            // narrowed.
            ReportPrecision("MinimumEndcapVoltage", 0.12345679f);
        }

        /// <summary>
        /// The value is saved, reloaded and compared with ValuesEqual. Only the exact or narrowed
        /// label depends on the outcome; nothing is counted.
        /// </summary>
        private static void ReportPrecision(string settingName, object value)
        {
            Properties.Settings.Default[settingName] = value;
            SaveAndReload();
            object after = Properties.Settings.Default[settingName];
            bool exact = ValuesEqual(value, after);
            Line(string.Format("    {0} {1,-26} {2} -> {3}",
                 exact ? "INFO  exact    " : "INFO  narrowed ", settingName, Describe(value), Describe(after)));
        }

        /// <summary>
        /// The whole point of the split: a configuration-only change must not rewrite state.cfg,
        /// and a state-only change must not rewrite config.cfg.
        /// </summary>
        private static void SectionHotColdSeparation()
        {
            Section("4. Config/state file separation");

            // A full probe set is saved first, so that both files exist with known content before
            // the raw text snapshots are taken.
            AssignProbes(1);
            SaveAndReload();
            DurableSettingsStore store = DurableSettingsProvider.Store;
            // ReadRaw returns null for a file that is missing or unreadable, so the two existence
            // checks below are simply null tests.
            string configBefore = ReadRaw(store.ConfigFile.PrimaryPath);
            string stateBefore = ReadRaw(store.StateFile.PrimaryPath);
            Check(configBefore != null, "config.cfg exists after save", "config.cfg was not written");
            Check(stateBefore != null, "state.cfg exists after save", "state.cfg was not written");

            // A state-only change must rewrite state.cfg but not config.cfg.
            Properties.Settings.Default["DateOfNextExperiment"] = new DateTime(2040, 6, 1, 12, 0, 0);
            // This uses a plain Save without a reload, because only the raw file text is compared.
            // The new date guarantees that state.cfg must differ if it was written at all.
            Properties.Settings.Default.Save();

            string configAfter = ReadRaw(store.ConfigFile.PrimaryPath);
            string stateAfter = ReadRaw(store.StateFile.PrimaryPath);
            // Whole-text equality fails on any byte difference. An unchanged config.cfg therefore
            // proves it was not rewritten with new content.
            Check(configBefore == configAfter,
                  "updating state does not rewrite config.cfg",
                  "config.cfg was rewritten by a state-only update, so the deployment configuration is still exposed to every experiment's write");
            Check(stateBefore != stateAfter,
                  "updating state does rewrite state.cfg",
                  "state.cfg was not updated");

            // A config-only change must not rewrite state.cfg.
            stateBefore = ReadRaw(store.StateFile.PrimaryPath);
            // The snapshot of state.cfg is refreshed first, because the previous save just rewrote
            // it. This check relies on IsStateSetting classifying ImageDirectory as a config
            // setting.
            Properties.Settings.Default["ImageDirectory"] = @"C:\VELRIVIA_Images\changed";
            Properties.Settings.Default.Save();
            string stateAfterConfig = ReadRaw(store.StateFile.PrimaryPath);
            Check(stateBefore == stateAfterConfig,
                  "updating config does not rewrite state.cfg",
                  "state.cfg was rewritten by a config-only update");

            // Both values survive a real reload.
            SaveAndReload();
            // The reload proves that both edits survived their separate writes and are not just
            // held in memory.
            Check(ValuesEqual(@"C:\VELRIVIA_Images\changed", Properties.Settings.Default["ImageDirectory"]),
                  "config value survives the separated write", "the config value was lost");
            Check(ValuesEqual(new DateTime(2040, 6, 1, 12, 0, 0), Properties.Settings.Default["DateOfNextExperiment"]),
                  "state value survives the separated write", "the state value was lost");
        }

        /// <summary>
        /// Two generations exist on disk; the primary is damaged in each of several ways; the
        /// assertions are enumerated rather than sampled.
        /// </summary>
        private static void SectionCorruptionRecovery()
        {
            Section("5. Corruption and recovery matrix");
            Line("    generation A saved, then generation B; primary=B, backup=A");
            Line("    damaging the primary must yield A (one generation lost, nothing else)");
            Line("");

            // Primary-damage modes.
            List<DamageMode> primaryDamage = new List<DamageMode>
            {
                new DamageMode("truncated to half length", path => TruncateFile(path)),
                new DamageMode("zero-filled, length kept", path => ZeroFillFile(path)),
                new DamageMode("single byte flipped", path => FlipByteInFile(path)),
                new DamageMode("emptied to 0 bytes", path => File.WriteAllBytes(path, new byte[0])),
                new DamageMode("deleted", path => File.Delete(path)),
                new DamageMode("header intact, body cut", path => CutBodyFile(path))
            };

            // --- A: primary damaged, healthy backup present -> recover generation A, no throw.
            foreach (DamageMode mode in primaryDamage)
            {
                // Every mode starts from freshly written files: seed 1 goes to the backup and seed
                // 2 to the primary. The damage and repair from one mode therefore cannot influence
                // the next.
                Dictionary<string, object> generationA = SetupTwoGenerations();
                DurableSettingsStore store = DurableSettingsProvider.Store;
                try
                {
                    // Only the config primary is damaged. State.cfg and its backup are left as
                    // written.
                    mode.Apply(store.ConfigFile.PrimaryPath);
                }
                catch (Exception ex)
                {
                    // The continue skips the remaining checks for this mode, so a mode whose
                    // damage could not be applied produces exactly one failure line.
                    Check(false, "primary " + mode.Name, "could not apply damage: " + ex.Message);
                    continue;
                }

                bool threw = false;
                // A reload that throws is recorded as a failure, and the recovery checks for that
                // mode are skipped.
                try { Reload(); }
                catch (Exception ex)
                {
                    threw = true;
                    Check(false, "primary " + mode.Name + " - reload", "reload threw " + ex.GetType().Name + ": " + ex.Message);
                }
                if (threw) { continue; }

                int lost = 0;
                // Only config settings are compared. The state primary was not damaged and still
                // holds generation B, so state settings are expected to differ from generation A.
                foreach (KeyValuePair<string, object> pair in generationA.Where(p => !DurableSettingsStore.IsStateSetting(p.Key)))
                {
                    // Each mismatch counts as one lost setting. If the backup were not used at
                    // all, every config setting could come back wrong and lost would equal the
                    // number of config settings.
                    if (!ValuesEqual(pair.Value, Properties.Settings.Default[pair.Key])) { lost++; }
                }
                Check(lost == 0,
                      string.Format("primary {0,-26} -> recovered generation A", mode.Name),
                      string.Format("{0} setting(s) did not come back from the backup", lost));

                // Loading the file directly after the reload shows whether recovery wrote a new
                // primary. Anything other than LoadedPrimary means the next start would still have
                // to fall back.
                SettingsFileLoadResult result = store.ConfigFile.Load();
                Check(result.Outcome == SettingsFileOutcome.LoadedPrimary,
                      string.Format("primary {0,-26} -> primary repaired", mode.Name),
                      string.Format("after recovery the primary still reads as {0}", result.Outcome));
            }

            // --- B: primary AND backup damaged -> defaults, a fresh primary, NO exception.
            SetupTwoGenerations();
            DurableSettingsStore bothDamaged = DurableSettingsProvider.Store;
            // Both copies keep their length but contain only zero bytes. If either copy did not
            // exist, ZeroFillFile creates it as 512 zero bytes instead.
            ZeroFillFile(bothDamaged.ConfigFile.PrimaryPath);
            ZeroFillFile(bothDamaged.ConfigFile.BackupPath);
            // With the temporary file removed, the only config files left in the store are the two
            // damaged copies.
            TryDelete(bothDamaged.ConfigFile.TempPath);

            bool bothThrew = false;
            try { Reload(); }
            catch (Exception ex) { bothThrew = true; Check(false, "both copies corrupt - reload", "threw " + ex.GetType().Name + ": " + ex.Message); }
            if (!bothThrew)
            {
                // Calling Check with true records a PASS line and counts it, so the summary
                // includes this outcome.
                Check(true, "both copies corrupt -> no exception", "");

                // Compiled-in default for a string setting is its declared property definition, not
                // string.Empty, so ask the designer rather than assuming a value.
                object imageDir = Properties.Settings.Default["ImageDirectory"];
                // DefaultValueOf reads the default from the property definition. Hard-coding an
                // expected string here would break whenever the designer's default changes.
                object expectedDefault = DefaultValueOf("ImageDirectory");
                Check(ValuesEqual(expectedDefault, imageDir),
                      "both copies corrupt -> defaults applied (" + Describe(expectedDefault) + ")",
                      "expected the compiled-in default " + Describe(expectedDefault) + " but got " + Describe(imageDir));

                // A fresh, valid primary must have been written so the next load is quiet.
                SettingsFileLoadResult repaired = bothDamaged.ConfigFile.Load();
                Check(repaired.Outcome == SettingsFileOutcome.LoadedPrimary,
                      "both copies corrupt -> a fresh valid primary is written",
                      string.Format("primary reads as {0} after the defaults fallback", repaired.Outcome));
            }

            // --- C: garbage in one record, with the seal bypassed.
            SetupTwoGenerations();
            DurableSettingsStore recordGarbage = DurableSettingsProvider.Store;
            // The helper also replaces the seal with the IGNORE marker, which section 6 shows is
            // accepted. Only the conversion of that one record can therefore reject the file.
            RewriteOneRecordWithoutFixingChecksum(recordGarbage.ConfigFile.PrimaryPath, "MinimumEndcapVoltage", "not-a-number");

            try
            {
                Reload();
                Check(true, "record-level garbage -> no exception", "");
                Check(ValuesEqual(DefaultValueOf("MinimumEndcapVoltage"), Properties.Settings.Default["MinimumEndcapVoltage"]),
                      "record-level garbage -> that setting falls back to its default",
                      "got " + Describe(Properties.Settings.Default["MinimumEndcapVoltage"]));

                // The rest of the body must have come through untouched.
                int collateral = 0;
                // The generation-B values are recomputed without being assigned, because the
                // primary still holds generation B and nothing in memory may mask what was loaded.
                Dictionary<string, object> generationBAll = AssignProbeExpectations(2);
                foreach (KeyValuePair<string, object> pair in generationBAll)
                {
                    // State settings are skipped because only config.cfg was edited. The garbled
                    // setting is skipped because its default was checked above.
                    if (DurableSettingsStore.IsStateSetting(pair.Key) || pair.Key == "MinimumEndcapVoltage") { continue; }
                    if (!ValuesEqual(pair.Value, Properties.Settings.Default[pair.Key])) { collateral++; }
                }
                Check(collateral == 0, "record-level garbage -> no collateral damage to other settings",
                      string.Format("{0} unrelated setting(s) were also lost", collateral));
            }
            catch (Exception ex)
            {
                Check(false, "record-level garbage -> no exception", "threw " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void SectionFileHygiene(string storeDirectory)
        {
            Section("6. On-disk hygiene and tamper detection");

            // This uses a plain Save with no reload, because the checks below look only at the
            // files that save left behind.
            AssignProbes(1);
            Properties.Settings.Default.Save();

            // Only temporary files directly inside the store directory are counted. Their names
            // are listed in the failure detail.
            string[] tempFiles = Directory.GetFiles(storeDirectory, "*.tmp");
            Check(tempFiles.Length == 0,
                  "no .tmp files left behind after a save",
                  string.Format("found {0}: {1}", tempFiles.Length, string.Join(", ", tempFiles.Select(Path.GetFileName))));

            DurableSettingsStore store = DurableSettingsProvider.Store;
            Check(File.Exists(store.ConfigFile.PrimaryPath), "config.cfg present", "missing");
            Check(File.Exists(store.StateFile.PrimaryPath), "state.cfg present", "missing");

            // An edit anywhere in the body must fail the seal check.
            AssignProbes(2);
            // A second save with different values makes the primary actually change, which is the
            // point at which the previous primary is expected to become config.bak.
            Properties.Settings.Default.Save();

            Check(File.Exists(store.ConfigFile.BackupPath),
                  "config.bak produced by the second save",
                  "File.Replace did not create the previous-generation backup");

            string primaryText = File.ReadAllText(store.ConfigFile.PrimaryPath);

            // --- checksum seal: the whole point of the format.
            string oneByteEdited = primaryText.Replace("Camera1Name=", "Camera1NamE=");
            Dictionary<string, string> parsed;
            string parseError;
            // TryParse is called directly on the text, with no file access. The parsed and
            // parseError variables are reused across the three calls.
            Check(DurableSettingsFile.TryParse(primaryText, out parsed, out parseError),
                  "a freshly written file verifies",
                  "rejected its own output: " + parseError);
            Check(!DurableSettingsFile.TryParse(oneByteEdited, out parsed, out parseError),
                  "an edited file is rejected by the checksum",
                  "tampering went undetected");

            // --- override: the field escape valve. Replace the seal of the edited body with the
            // IGNORE marker, and the file must be accepted again.
            string resealedWithBypass = System.Text.RegularExpressions.Regex.Replace(
                oneByteEdited, @"#sha256 [0-9a-fA-F]+", "#sha256 IGNORE");
            Check(DurableSettingsFile.TryParse(resealedWithBypass, out parsed, out parseError),
                  "an edited file with '#sha256 IGNORE' is accepted for field repair",
                  "bypass did not work: " + parseError);
        }

        private static void SectionRepeatedSaveConsistency()
        {
            Section("7. Repeated-save consistency (200 cycles)");

            DurableSettingsStore store = DurableSettingsProvider.Store;
            // Two hundred saves in a row, each checked immediately, exercise the replace path
            // repeatedly.
            const int cycles = 200;

            int brokenMoments = 0;
            for (int i = 0; i < cycles; i++)
            {
                // Each cycle stores a date one second later and a new counter value, so every save
                // has new state content to write.
                Properties.Settings.Default["DateOfNextExperiment"] = new DateTime(2035, 1, 1).AddSeconds(i);
                Properties.Settings.Default["NumExperiementsConducted"] = i;
                Properties.Settings.Default.Save();

                // At no point may either file be unreadable.
                SettingsFileLoadResult config = store.ConfigFile.Load();
                // Both files are loaded after every save. Only an Unreadable outcome counts as
                // broken; a load that succeeds from the backup is tolerated here.
                SettingsFileLoadResult state = store.StateFile.Load();
                if (config.Outcome == SettingsFileOutcome.Unreadable ||
                    state.Outcome == SettingsFileOutcome.Unreadable)
                {
                    brokenMoments++;
                }
            }
            Check(brokenMoments == 0,
                  "every cycle left a verifiable copy on disk", 
                  string.Format("{0} cycle(s) left no readable copy", brokenMoments));

            Reload();
            // The loop's last value is cycles minus one, which is 199. It is compared as a boxed
            // int, so the setting must read back as an int.
            Check(ValuesEqual(199, Properties.Settings.Default["NumExperiementsConducted"]),
                  "the last of 200 rapid saves is the one that persisted",
                  "read back " + Describe(Properties.Settings.Default["NumExperiementsConducted"]));

            // No .tmp residue after all that churn.
            string[] residue = Directory.GetFiles(store.Directory, "*.tmp");
            // Whatever the store itself reports as its directory is scanned, rather than the path
            // RunAndReport passed in.
            Check(residue.Length == 0, "no .tmp residue after 200 cycles",
                  "temp files accumulated");
        }

        /// <summary>
        /// Starts from a store with no files at all and proves the FIRST save writes every declared
        /// setting to disk. Without the bootstrap, only the values that differ from their defaults
        /// would be written, which leaves the files incomplete until the operator next changes a
        /// setting.
        /// </summary>
        private static void SectionFirstRunBootstrap()
        {
            Section("8. First-run bootstrap and on-disk completeness");

            DurableSettingsStore store = DurableSettingsProvider.Store;
            // Reset removes the files. DropCaches stops the provider from answering the next load
            // from memory, so the load really sees an empty store.
            store.Reset();
            DurableSettingsProvider.DropCaches();
            Check(store.IsEmpty, "store starts empty", "files were left behind by Reset()");

            try
            {
                // The existing comment notes that this load must not throw. If it does, the method
                // returns, since the remaining checks would test nothing.
                Reload();   // no files: the load must not throw
                Check(true, "first load on an empty store does not throw", "");
            }
            catch (Exception ex)
            {
                Check(false, "first load on an empty store does not throw", "threw " + ex.GetType().Name + ": " + ex.Message);
                return;
            }

            // This save follows a load of an empty store, with no values assigned. Any record on
            // disk afterwards was therefore written by the bootstrap, not by a change.
            Properties.Settings.Default.Save();

            Check(File.Exists(store.ConfigFile.PrimaryPath) && File.Exists(store.StateFile.PrimaryPath),
                  "bootstrap writes both files", "one or both files were not created");

            // Every declared setting must be physically present on disk, in its own file.
            List<string> declared = Properties.Settings.Default.Properties.Cast<SettingsProperty>().Select(p => p.Name).ToList();
            List<string> presentOnDisk = new List<string>();

            // Both files are loaded through their own Load. The keys from each are appended to one
            // list, and duplicates are kept deliberately so that the distinct-count check below
            // can see them.
            foreach (DurableSettingsFile file in new[] { store.ConfigFile, store.StateFile })
            {
                SettingsFileLoadResult result = file.Load();
                Check(result.Outcome == SettingsFileOutcome.LoadedPrimary,
                      Path.GetFileName(file.PrimaryPath) + " verifies after bootstrap",
                      string.Format("outcome was {0}: {1}", result.Outcome, string.Join(" | ", result.Notes)));
                presentOnDisk.AddRange(result.Values.Keys);
            }

            // Missing holds the declared names found in neither file, and strays holds the names
            // on disk that no setting declares. Ordinal comparison makes a difference only in case
            // count as a different name.
            List<string> missing = declared.Except(presentOnDisk, StringComparer.Ordinal)
                                           .OrderBy(n => n, StringComparer.Ordinal).ToList();
            List<string> strays = presentOnDisk.Except(declared, StringComparer.Ordinal)
                                               .OrderBy(n => n, StringComparer.Ordinal).ToList();

            Check(missing.Count == 0, string.Format("all {0} declared settings are physically present on disk", declared.Count),
                  "missing from the files: " + string.Join(", ", missing));
            Check(strays.Count == 0, "no unrecognised keys on disk", "unexpected keys: " + string.Join(", ", strays));

            // And each name appears in exactly one file - no setting is duplicated across the pair.
            Check(presentOnDisk.Count == presentOnDisk.Distinct(StringComparer.Ordinal).Count(),
                  "no setting is stored in both files", "a setting appears in both config.cfg and state.cfg");

            Line("");
            // The production path is only printed; nothing in this section reads from or writes to
            // it.
            Line("    Production store location (not used by this test): " + DurableSettingsStore.ResolveDirectory());
        }

        /// <summary>
        /// Builds real user.config layouts on disk standing in for the old distribution, and runs
        /// the real reader at them. The ROOT is supplied by the caller, so the test points it at its
        /// own scratch tree. One extra real-machine dry run reports what THIS computer's own
        /// configuration would import (nothing is written).
        /// </summary>
        private static void SectionLegacyMigration(string root)
        {
            Section("9. Migration from the legacy user.config");

            // The legacy tree sits under the scratch root. Deleting it is best effort, so a locked
            // folder does not stop the section.
            string legacyRoot = Path.Combine(root, "legacy");
            try { if (Directory.Exists(legacyRoot)) { Directory.Delete(legacyRoot, true); } } catch { }

            // The company and product folder names are fixtures. The reader is expected to choose
            // among the version subfolders beneath the product folder.
            string companyDir = Path.Combine(legacyRoot, "Example_Instruments,_Inc");
            string productDir = Path.Combine(companyDir, "AllaVia.exe_Url_abcdef0123456789");
            // The full type name of the Settings class is the element name that user.config uses
            // for this class's user settings.
            string section = typeof(Properties.Settings).FullName;

            // The older version holds values different from the newest one, so choosing the wrong
            // version shows up in the values read.
            WriteLegacyConfig(Path.Combine(productDir, "2.5.0.0"), section, new Dictionary<string, string>
            {
                { "ImageDirectory", @"E:\OLD_Images" },
                { "Camera1SN", "11111111" },
                { "SecondsBetweenExperiments", "111" }
            });
            // The newest fixture covers a blank value, a numeric string, a date string and a name
            // the build no longer declares, so the reader and the conversion both face each case.
            Dictionary<string, string> newestValues = new Dictionary<string, string>
            {
                { "ImageDirectory", @"D:\Deployment_Images" },
                { "Camera1SN", "24680135" },
                { "Camera1Name", "LPC-field" },
                { "SecondsBetweenExperiments", "900" },
                { "MinimumEndcapVoltage", "11.25" },
                { "Camera1Exposure", "" },                          // an empty value must survive
                { "StopProgramAfterExperiments", "48" },
                { "DateOfNextExperiment", "2026-08-01 06:00:00" },
                { "RetiredSettingFromAnOldBuild", "should be ignored" }
            };
            WriteLegacyConfig(Path.Combine(productDir, "2.7.0.0"), section, newestValues);

            // --- read at the scratch paths given.
            string selected;
            string[] roots = { legacyRoot };
            // The roots array limits the search to the scratch tree. Selected receives the path of
            // the file that was used, which the next check expects to contain the newest version
            // folder.
            Dictionary<string, string> read = LegacySettingsReader.ReadFrom(roots, section, "VELRIVIA Main Control", out selected);

            Check(selected != null && selected.Contains("2.7.0.0"), "newest version's user.config is the one selected",
                  "selected " + (selected ?? "(nothing)"));
            Check(read.TryGetValue("ImageDirectory", out string imageDir) && imageDir == @"D:\Deployment_Images",
                  "operator value read from the newest file", "got " + Describe(read.ContainsKey("ImageDirectory") ? read["ImageDirectory"] : null));
            Check(read.ContainsKey("Camera1Exposure") && read["Camera1Exposure"] == "",
                  "an empty legacy value is preserved as empty", "empty value was dropped or altered");
            Check(read.ContainsKey("MinimumEndcapVoltage") && read["MinimumEndcapVoltage"] == "11.25",
                  "numeric value carried across verbatim", "value was altered");

            // --- and through the provider, so conversion to each declared setting type is exercised.
            DurableSettingsProvider.Store.Reset();
            DurableSettingsProvider.DropCaches();
            DurableSettingsProvider.SetLegacyRootsOverride(roots);

            try
            {
                Reload();

                Check(ValuesEqual(@"D:\Deployment_Images", Properties.Settings.Default["ImageDirectory"]),
                      "migrated ImageDirectory reaches Settings.Default", "got " + Describe(Properties.Settings.Default["ImageDirectory"]));
                Check(ValuesEqual("24680135", Properties.Settings.Default["Camera1SN"]),
                      "migrated Camera1SN reaches Settings.Default", "got " + Describe(Properties.Settings.Default["Camera1SN"]));
                // The legacy text 900 must arrive as the float 900f. ValuesEqual would reject the
                // same number held as an int or a string.
                Check(ValuesEqual(900f, Properties.Settings.Default["SecondsBetweenExperiments"]),
                      "migrated SecondsBetweenExperiments converts to its declared type", "got " + Describe(Properties.Settings.Default["SecondsBetweenExperiments"]));
                Check(ValuesEqual(11.25f, Properties.Settings.Default["MinimumEndcapVoltage"]),
                      "migrated MinimumEndcapVoltage converts to its declared type", "got " + Describe(Properties.Settings.Default["MinimumEndcapVoltage"]));
                // The legacy text must be converted into a DateTime with exactly these components.
                Check(ValuesEqual(new DateTime(2026, 8, 1, 6, 0, 0), Properties.Settings.Default["DateOfNextExperiment"]),
                      "migrated DateOfNextExperiment converts to its declared type", "got " + Describe(Properties.Settings.Default["DateOfNextExperiment"]));
                // TiltSensorType is absent from the fixture, so the value expected here is the one
                // from the property definition.
                Check(ValuesEqual(DefaultValueOf("TiltSensorType"), Properties.Settings.Default["TiltSensorType"]),
                      "a setting missing from the legacy file uses its built-in default", "got " + Describe(Properties.Settings.Default["TiltSensorType"]));

                DurableSettingsStore store = DurableSettingsProvider.Store;
                // The import is expected to have written config.cfg. Its Values map holds raw
                // strings, so the directory is compared as text.
                SettingsFileLoadResult onDisk = store.ConfigFile.Load();
                Check(onDisk.Outcome == SettingsFileOutcome.LoadedPrimary
                      && onDisk.Values.ContainsKey("ImageDirectory") && onDisk.Values["ImageDirectory"] == @"D:\Deployment_Images",
                      "migrated values are persisted to config.cfg", string.Format("outcome {0}", onDisk.Outcome));
                Check(!onDisk.Values.ContainsKey("RetiredSettingFromAnOldBuild"),
                      "a setting the build no longer declares is not carried across", "an orphan record was imported");

                // LastImportDetail is printed as INFO and is not checked.
                Line("    INFO  import reported: " + DurableSettingsProvider.LastImportDetail);
            }
            finally
            {
                // Clearing the override in finally means later sections, and the dry run below,
                // never read the scratch legacy tree, even if a check above threw.
                DurableSettingsProvider.SetLegacyRootsOverride(null);
            }

            // --- a corrupt newest file falls back to the previous version.
            File.WriteAllText(Path.Combine(productDir, "2.7.0.0", "user.config"), "<configuration><broken>");
            read = LegacySettingsReader.ReadFrom(roots, section, "VELRIVIA Main Control", out selected);
            Check(selected != null && selected.Contains("2.5.0.0"),
                  "a corrupt newest user.config falls back to the previous version", "selected " + (selected ?? "(nothing)"));
            Check(read.ContainsKey("Camera1SN") && read["Camera1SN"] == "11111111",
                  "values come from the fallback file", "wrong values after fallback");

            // --- a section name that does not match the build finds nothing.
            read = LegacySettingsReader.ReadFrom(roots, "Some.Other.App.Settings", "VELRIVIA Main Control", out selected);
            Check(read.Count == 0 && selected == null, "a non-matching section yields no import",
                  string.Format("unexpectedly imported {0} value(s)", read.Count));

            // And report, but never write, what THIS machine's own configuration would bring over.
            ReportRealMachineMigration(section, "VELRIVIA Main Control");
        }

        /// <summary>Dry run at the machine's real configuration; reports counts only, never values.</summary>
        private static void ReportRealMachineMigration(string sectionName, string applicationName)
        {
            Line("");
            Line("    Dry run against this machine's real configuration (nothing written):");
            try
            {
                // This overload takes no roots argument, so it searches wherever the reader looks
                // by default. Used is null when no file was found.
                Dictionary<string, string> imported = LegacySettingsReader.Read(sectionName, applicationName, out string used);
                if (used == null)
                {
                    Line("      INFO  no previous user.config found - a first run here would start at built-in defaults");
                    return;
                }
                List<string> declared = Properties.Settings.Default.Properties.Cast<SettingsProperty>().Select(p => p.Name).ToList();
                // Only imported names the build still declares are counted. For example, a file
                // with 40 keys, of which 35 are declared, prints 35 of the declared total.
                int carried = imported.Keys.Count(k => declared.Contains(k, StringComparer.Ordinal));
                Line(string.Format("      INFO  would migrate {0} of {1} setting(s) from:", carried, declared.Count));
                Line("            " + used);

                // Absent settings are listed by name only. No value from this machine's file is
                // ever printed.
                List<string> absent = declared.Except(imported.Keys, StringComparer.Ordinal)
                                              .OrderBy(n => n, StringComparer.Ordinal).ToList();
                if (absent.Count > 0)
                {
                    Line("      INFO  not present in that file, so these would take their built-in default:");
                    Line("            " + string.Join(", ", absent));
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes an INFO line rather than a failure, so the dry run cannot
                // affect the RESULT.
                Line("      INFO  could not probe the real configuration: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void SectionSchedule()
        {
            Section("10. Arbitrary experiment schedule");
            // Passing Line and Check as delegates lets ScheduleSelfTest write into the same report
            // and the same counters.
            ScheduleSelfTest.Run(Line, Check);
        }

        /// <summary>
        /// Constructs the schedule editor dialog for real and drives it through the states the
        /// operator can reach. Catches a broken XAML binding or a null control inside the handlers
        /// that no amount of testing the parser on its own would ever exercise.
        /// </summary>
        private static void SectionScheduleDialog()
        {
            Section("11. Schedule editor dialog");

            // A binding that cannot resolve writes to the trace source rather than throwing, so
            // collect those messages through a listener and report them as a CHECK failure.
            List<string> bindingErrors = new List<string>();
            BindingErrorListener listener = new BindingErrorListener(bindingErrors);
            // Refresh reloads the WPF trace sources. The listener is then added and the level set
            // to Warning, so that binding warnings and errors are delivered to it.
            System.Diagnostics.PresentationTraceSources.Refresh();
            System.Diagnostics.PresentationTraceSources.DataBindingSource.Listeners.Add(listener);
            System.Diagnostics.PresentationTraceSources.DataBindingSource.Switch.Level = System.Diagnostics.SourceLevels.Warning;

            try
            {
                // --- Construct over an existing schedule: XAML, named parts, handlers all exercised.
                ScheduleWindow window = new ScheduleWindow("2026-08-10 06:00:00;2026-08-10 12:00:00",
                                                           341.0, 120.0, 120.0, 40.0, false, double.PositiveInfinity, false, -1);
                Check(true, "dialog constructs and its XAML loads", "");
                Check(window.PreviewGrid.Items.Count == 2, string.Format("dialog previews both entries (got {0})", window.PreviewGrid.Items.Count),
                      "preview row count wrong");
                // Problems appear in MessagesText. An ordinal search for ERROR finding nothing
                // means no problem was reported.
                Check(window.MessagesText.Text.IndexOf("ERROR", StringComparison.Ordinal) < 0,
                      "dialog reports no problems for a valid schedule", window.MessagesText.Text);
                Check(window.SummaryText.Text.Contains("2 experiments"),
                      "dialog summarises the entry count", window.SummaryText.Text);
                Check(window.SummaryText.Text.Contains("10 Aug 06:00") && window.SummaryText.Text.Contains("10 Aug 12:00"),
                      "dialog summarises the span the schedule covers", window.SummaryText.Text);

                // --- Typing recomputes the feedback live.
                window.ScheduleTextBox.Text = "2026-08-10 06:00\r\n2026-08-10 06:01";
                Check(window.MessagesText.Text.IndexOf("ERROR", StringComparison.Ordinal) >= 0,
                      "dialog flags an overlap live as it is typed", window.MessagesText.Text);

                // --- An unreadable line is reported by line number, and ignored otherwise.
                window.ScheduleTextBox.Text = "2026-08-10 06:00\r\nnot a date\r\n2026-08-10 18:00";
                Check(window.PreviewGrid.Items.Count == 2, string.Format("dialog previews the readable lines and ignores the rest (got {0})", window.PreviewGrid.Items.Count),
                      "preview row count wrong");
                Check(window.MessagesText.Text.Contains("Line 2"), "dialog names the unreadable line", window.MessagesText.Text);

                // --- Tidy rewrites into canonical sorted form.
                window.ScheduleTextBox.Text = "2026-08-10 18:00\r\n2026-08-10 06:00:00\r\n2026-08-10T12:00";
                window.TidyForTesting();
                // CRLF is replaced with '|' so the expected text can be written on one line.
                Check(window.ScheduleTextBox.Text.Replace("\r\n", "|") == "2026-08-10 06:00:00|2026-08-10 12:00:00|2026-08-10 18:00:00",
                      "dialog Tidy sorts and rewrites in canonical form", window.ScheduleTextBox.Text.Replace("\r\n", "|"));

                // --- Saving gives the single semicolon-separated string that is stored.
                string saved = window.SaveTextForTesting();
                Check(saved == "2026-08-10 06:00:00;2026-08-10 12:00:00;2026-08-10 18:00:00",
                      "dialog saves the semicolon-separated storage form", saved);

                // Round trip through the real settings store: save, drop caches, reload.
                Properties.Settings.Default["CustomSchedule"] = saved;
                SaveAndReload();
                Check(ValuesEqual(saved, Properties.Settings.Default["CustomSchedule"]),
                      "a saved schedule round trips through the settings store", Describe(Properties.Settings.Default["CustomSchedule"]));

                // Each window is closed before the next one is constructed.
                window.Close();

                // --- Stop Program After at or under the number of entries is flagged.
                ScheduleWindow capped = new ScheduleWindow("2026-08-10 06:00:00;2026-08-10 12:00:00;2026-08-10 18:00:00",
                                                           341.0, 120.0, 120.0, 40.0, false, 2.0, false, -1);
                Check(capped.MessagesText.Text.Contains("only the first 2 of these 3"),
                      "dialog warns when Stop Program After would truncate the schedule", capped.MessagesText.Text);
                capped.Close();

                // --- Stop Program After exceeding the schedule means 'run to completion' and is NOT an error.
                ScheduleWindow generous = new ScheduleWindow("2026-08-10 06:00:00;2026-08-10 12:00:00",
                                                             341.0, 120.0, 120.0, 40.0, false, 50.0, false, -1);
                Check(generous.MessagesText.Text.Contains("the schedule decides when the run ends"),
                      "dialog says the schedule wins when Stop Program After is larger", generous.MessagesText.Text);
                Check(generous.MessagesText.Text.IndexOf("ERROR", StringComparison.Ordinal) < 0,
                      "a larger Stop Program After is not treated as a problem", generous.MessagesText.Text);
                generous.Close();

                // --- View mode: read-only, no saving, progress instead of the span.
                ScheduleWindow viewed = new ScheduleWindow("2026-08-10 06:00:00;2026-08-10 12:00:00;2026-08-10 18:00:00",
                                                           341.0, 120.0, 120.0, 40.0, false, double.PositiveInfinity, true, 1);
                Check(viewed.ScheduleTextBox.IsReadOnly, "view mode: the schedule cannot be edited", "text box is still editable");
                Check(viewed.OkButton.Visibility != System.Windows.Visibility.Visible,
                      "view mode: there is no way to save", "OK button is still available");
                Check(viewed.ToolButtonPanel.Visibility != System.Windows.Visibility.Visible,
                      "view mode: load and generate are hidden", "tool buttons are still available");
                Check(viewed.SummaryText.Text.Contains("1 of 3 complete"),
                      "view mode: summarises progress rather than the span", viewed.SummaryText.Text);
                Check(viewed.SummaryText.Text.Contains("next 10 Aug 12:00"),
                      "view mode: names the next experiment", viewed.SummaryText.Text);
                viewed.Close();

                // With every entry completed, the summary must say that nothing is left to run.
                ScheduleWindow finished = new ScheduleWindow("2026-08-10 06:00:00;2026-08-10 12:00:00",
                                                             341.0, 120.0, 120.0, 40.0, false, double.PositiveInfinity, true, 2);
                Check(finished.SummaryText.Text.Contains("2 of 2 complete") && finished.SummaryText.Text.Contains("nothing left to run"),
                      "view mode: a completed schedule says so instead of naming a next entry", finished.SummaryText.Text);
                finished.Close();

                // --- Empty schedule starts with one plausible entry, already in the future.
                ScheduleWindow empty = new ScheduleWindow("", 341.0, 120.0, 120.0, 40.0, false, double.PositiveInfinity, false, -1);
                Check(empty.PreviewGrid.Items.Count == 1, string.Format("empty schedule opens with one example entry (got {0})", empty.PreviewGrid.Items.Count),
                      "expected exactly one seeded row");
                DateTime seeded;
                // The seeded text is parsed with the same TryParseTime the schedule uses and
                // compared with the current local time.
                Check(ExperimentSchedule.TryParseTime(empty.ScheduleTextBox.Text.Trim(), out seeded) && seeded > DateTime.Now,
                      "the example entry is in the future (" + empty.ScheduleTextBox.Text.Trim() + ")",
                      "a seeded example in the past would block starting");
                Check(empty.MessagesText.Text.IndexOf("ERROR", StringComparison.Ordinal) < 0,
                      "the example entry is a valid schedule on its own", empty.MessagesText.Text);
                empty.Close();

                // --- View mode never seeds an example.
                ScheduleWindow viewedEmpty = new ScheduleWindow("", 341.0, 120.0, 120.0, 40.0, false, double.PositiveInfinity, true, 0);
                Check(viewedEmpty.PreviewGrid.Items.Count == 0, string.Format("view mode does not seed an example (got {0})", viewedEmpty.PreviewGrid.Items.Count),
                      "a viewed schedule showed an entry the instrument does not have");
                viewedEmpty.Close();
            }
            catch (Exception ex)
            {
                // Any exception ends the remaining dialog steps and is recorded as a single
                // failure under the construction label.
                Check(false, "dialog constructs and its XAML loads", ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // The listener is removed in finally, so binding messages from later code are not
                // added to this section's list.
                System.Diagnostics.PresentationTraceSources.DataBindingSource.Listeners.Remove(listener);
            }

            // This check runs even after an exception above. At most five binding messages are
            // quoted in the detail.
            Check(bindingErrors.Count == 0, "no WPF binding errors while the dialog was built",
                  string.Join(" | ", bindingErrors.Take(5)));
        }

        /// <summary>
        /// Tested in the units the rest of the program uses (fps), because a unit mistake here is
        /// silent.
        /// </summary>
        private static void SectionImageRate()
        {
            Section("12. Image capture rate");

            // --- Maximum is blank, zero, or null.
            foreach (string spelling in new[] { "", "   ", null, "0" })
            {
                string shown = spelling == null ? "(null)" : "\"" + spelling + "\"";
                Check(CaptureRate.IsMaximum(spelling), "max: " + shown + " means as fast as possible", "not treated as maximum");
                Check(CaptureRate.IsValid(spelling), "max: " + shown + " is a valid setting", "rejected");
                Check(CaptureRate.IntervalSeconds(spelling) == 0.0, "max: " + shown + " does not wait between triggers",
                      string.Format("got {0}", CaptureRate.IntervalSeconds(spelling)));
                Check(CaptureRate.VideoFrameRate(spelling) == CaptureRate.MaxVideoFrameRate, string.Format("max: {0} records video at {1} fps, as it always did", shown, CaptureRate.MaxVideoFrameRate),
                      string.Format("got {0}", CaptureRate.VideoFrameRate(spelling)));
            }
            Check(CaptureRate.Describe("") == "as fast as possible", "max: blank reads as words rather than a number",
                  CaptureRate.Describe(""));
            Check(!CaptureRate.IsMaximum("2"), "max: an ordinary rate is not treated as maximum", "2 fps was treated as maximum");

            // --- Conversion from the interval between images.
            Check(CaptureRate.FromSecondsBetweenImages(1f) == "1", "convert: one image per second becomes 1 fps",
                  "got \"" + CaptureRate.FromSecondsBetweenImages(1f) + "\"");
            Check(CaptureRate.FromSecondsBetweenImages(0.5f) == "2", "convert: one image every 0.5 s becomes 2 fps",
                  "got \"" + CaptureRate.FromSecondsBetweenImages(0.5f) + "\"");
            Check(CaptureRate.FromSecondsBetweenImages(2f) == "0.5", "convert: one image every 2 s becomes 0.5 fps",
                  "got \"" + CaptureRate.FromSecondsBetweenImages(2f) + "\"");
            Check(CaptureRate.FromSecondsBetweenImages(10f) == "0.1", "convert: one image every 10 s becomes 0.1 fps",
                  "got \"" + CaptureRate.FromSecondsBetweenImages(10f) + "\"");
            // A zero interval means maximum rate.
            Check(CaptureRate.FromSecondsBetweenImages(0f) == string.Empty,
                  "convert: a zero interval becomes blank, still meaning as fast as possible",
                  "got \"" + CaptureRate.FromSecondsBetweenImages(0f) + "\"");

            // Round trip at the field rates, so "set every 10 s" survives a save and a reopen.
            foreach (float seconds in new[] { 0.25f, 0.5f, 1f, 2f, 4f, 10f })
            {
                string fps = CaptureRate.FromSecondsBetweenImages(seconds);
                double back = CaptureRate.IntervalSeconds(fps);
                Check(Math.Abs(back - seconds) < 0.0001,
                      string.Format("convert: {0} s round trips through {1} fps", seconds, fps),
                      string.Format("came back as {0}", back));
            }

            // --- THE units test: fps must not be read as seconds per image. Spelled out rather than
            // inferred, because this is a program about time.
            Check(Math.Abs(CaptureRate.IntervalSeconds("4") - 0.25) < 1e-9,
                  "interval: 4 fps waits 0.25 s between images", string.Format("got {0}", CaptureRate.IntervalSeconds("4")));
            Check(Math.Abs(CaptureRate.IntervalSeconds("0.1") - 10.0) < 1e-6,
                  "interval: 0.1 fps waits 10 s between images", string.Format("got {0}", CaptureRate.IntervalSeconds("0.1")));

            // --- Fixed schedule size: 5 fps x 5 s = 25 images per experiment.
            Check(CaptureRate.ScheduledFrameCount("5", 5.0) == 25,
                  "count: 5 fps for 5 s schedules 25 images", string.Format("got {0}", CaptureRate.ScheduledFrameCount("5", 5.0)));
            Check(CaptureRate.ScheduledFrameCount("1", 60.0) == 60,
                  "count: 1 fps for a minute schedules 60 images", string.Format("got {0}", CaptureRate.ScheduledFrameCount("1", 60.0)));
            Check(CaptureRate.ScheduledFrameCount("2.5", 10.0) == 25,
                  "count: a fractional rate still lands on the exact product", string.Format("got {0}", CaptureRate.ScheduledFrameCount("2.5", 10.0)));
            Check(CaptureRate.ScheduledFrameCount("10", 2.0) == 20,
                  "count: the trigger at the end of the window belongs to the next run, not this one",
                  string.Format("got {0}", CaptureRate.ScheduledFrameCount("10", 2.0)));
            Check(CaptureRate.ScheduledFrameCount("5", 5.1) == 26,
                  "count: a duration part way into a slot schedules that image",
                  string.Format("got {0}", CaptureRate.ScheduledFrameCount("5", 5.1)));
            // 0.3 x 10 computes as 3.0000000000000004 - a schedule that has not earned an image must
            // not get one.
            Check(CaptureRate.ScheduledFrameCount("0.3", 10.0) == 3,
                  "count: float error does not buy an extra image (0.3 fps x 10 s computes as 3.0000001)",
                  string.Format("got {0}", CaptureRate.ScheduledFrameCount("0.3", 10.0)));
            Check(CaptureRate.ScheduledFrameCount("0.1", 5.0) == 1,
                  "count: a rate slower than the run still takes the first image",
                  string.Format("got {0}", CaptureRate.ScheduledFrameCount("0.1", 5.0)));
            // Maximum rate, no fixed duration, and a bad duration all schedule nothing.
            foreach (string maximum in new[] { "", "0", null })
            {
                Check(CaptureRate.ScheduledFrameCount(maximum, 5.0) == 0,
                      "count: " + (maximum == null ? "(null)" : "\"" + maximum + "\"") + " schedules no fixed number of images",
                      string.Format("got {0}", CaptureRate.ScheduledFrameCount(maximum, 5.0)));
            }
            Check(CaptureRate.ScheduledFrameCount("5", 0.0) == 0, "count: a zero imaging duration schedules no images",
                  string.Format("got {0}", CaptureRate.ScheduledFrameCount("5", 0.0)));
            Check(CaptureRate.ScheduledFrameCount("5", -1.0) == 0, "count: a negative imaging duration schedules no images",
                  string.Format("got {0}", CaptureRate.ScheduledFrameCount("5", -1.0)));

            // --- Every slot must fall inside the window, or the done-count overshoots.
            foreach (float window in new[] { 1f, 5f, 5.1f, 30f, 60f })
            {
                foreach (string rate in new[] { "0.5", "1", "2.5", "5", "10" })
                {
                    int count = CaptureRate.ScheduledFrameCount(rate, window);
                    double interval = CaptureRate.IntervalSeconds(rate);
                    Check(count == 0 || (count - 1) * interval < window + 1e-9,
                          string.Format("slots: the last of {0} images at {1} fps starts inside a {2} s run", count, rate, window),
                          string.Format("slot {0} falls at {1} s", count - 1, (count - 1) * interval));
                    // Every rate in this loop is positive, so count is at least 1 and the interval
                    // is non-zero here.
                    Check(count * interval >= window - 1e-9,
                          string.Format("slots: no room for another image at {0} fps in a {1} s run", rate, window),
                          string.Format("slot {0} would fall at {1} s", count, count * interval));
                }
            }

            // --- Video frame rate follows the capture rate, and never reads as unset.
            Check(CaptureRate.VideoFrameRate("0.5") == 1, "video: a sub-1 fps capture rate records at 1 fps, not 0",
                  string.Format("got {0}", CaptureRate.VideoFrameRate("0.5")));
            Check(CaptureRate.VideoFrameRate("0.1") == 1, "video: 0.1 fps also records at 1 fps",
                  string.Format("got {0}", CaptureRate.VideoFrameRate("0.1")));
            Check(CaptureRate.VideoFrameRate("1") == 1, "video: 1 fps records at 1 fps",
                  string.Format("got {0}", CaptureRate.VideoFrameRate("1")));
            Check(CaptureRate.VideoFrameRate("2") == 2, "video: 2 fps records at 2 fps",
                  string.Format("got {0}", CaptureRate.VideoFrameRate("2")));
            Check(CaptureRate.VideoFrameRate("2.6") == 3, "video: a fractional rate rounds rather than truncating",
                  string.Format("got {0}", CaptureRate.VideoFrameRate("2.6")));
            Check(CaptureRate.VideoFrameRate("500") == CaptureRate.MaxVideoFrameRate, string.Format("video: a rate above the container limit is clamped to {0} fps", CaptureRate.MaxVideoFrameRate),
                  string.Format("got {0}", CaptureRate.VideoFrameRate("500")));

            // --- Validity: garbage and absurd rates are refused before they can reach a timer.
            Check(CaptureRate.IsValid("0.1") && CaptureRate.IsValid("30"), "valid: ordinary rates are accepted", "a normal rate was rejected");
            Check(!CaptureRate.IsValid("abc") && !CaptureRate.IsValid("-1") && !CaptureRate.IsValid("1e9"),
                  "valid: text, negatives and absurd rates are rejected", "an unusable rate was accepted");

            // --- The idle sleep must both wait indefinitely and wake at a representable instant.
            // A wake instant past 2038-01-19 does not fit a 32-bit time_t on the aux board.
            double idleSleep = MainWindow.IndefiniteSleepSeconds();
            // This is the wake instant as seconds since the Unix epoch: the current UTC time plus
            // the idle sleep.
            double wakeUnix = DateTime.UtcNow.AddSeconds(idleSleep).Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // The sleep must be longer than 365 days of seconds, which is 31,536,000.
            Check(idleSleep > 365.0 * 24 * 3600, string.Format("idle sleep: is effectively indefinite ({0:F1} years)", idleSleep / (365.0 * 24 * 3600)),
                  string.Format("got {0} s", idleSleep));
            // int.MaxValue, 2,147,483,647, is the largest number of seconds after the epoch that a
            // signed 32-bit time value can hold.
            Check(wakeUnix < int.MaxValue, string.Format("idle sleep: absolute wake instant stays inside a 32-bit time_t ({0:F0} < {1})",
                  wakeUnix, int.MaxValue), "the aux board would overflow and wake immediately");
            // The headroom left below int.MaxValue must exceed 300 days of seconds, which is
            // 25,920,000.
            Check(int.MaxValue - wakeUnix > 300.0 * 86400.0,
                  string.Format("idle sleep: leaves over a year of margin for aux board clock skew ({0:F0} days)",
                                (int.MaxValue - wakeUnix) / 86400.0), "margin too thin for a board whose RTC runs ahead");

            // --- The capture rate itself survives the settings store, blank included.
            Properties.Settings.Default["ImageRate"] = "2.5";
            SaveAndReload();
            Check(ValuesEqual("2.5", Properties.Settings.Default["ImageRate"]),
                  "the capture rate round trips through the settings store", Describe(Properties.Settings.Default["ImageRate"]));
            Properties.Settings.Default["ImageRate"] = "";
            SaveAndReload();
            Check(ValuesEqual("", Properties.Settings.Default["ImageRate"]),
                  "a blank capture rate survives the settings store as blank", Describe(Properties.Settings.Default["ImageRate"]));
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>Writes the legacy layout: configuration/&lt;Company&gt;/&lt;Product&gt;_&lt;Evidence&gt;/&lt;Version&gt;/user.config.</summary>
        private static void WriteLegacyConfig(string directory, string sectionName, Dictionary<string, string> values)
        {
            // CreateDirectory creates every missing parent folder, so the whole version path
            // exists before the file is written.
            Directory.CreateDirectory(directory);

            StringBuilder body = new StringBuilder();
            foreach (KeyValuePair<string, string> kvp in values)
            {
                // Each pair becomes one setting element. Values are XML-escaped with
                // SecurityElement.Escape, so characters such as '&' and '<' stay valid, and an
                // empty value becomes an empty value element.
                body.Append("      <setting name=\"" + kvp.Key + "\" serializeAs=\"String\">\n");
                body.Append("        <value>" + SecurityElement.Escape(kvp.Value) + "</value>\n");
                body.Append("      </setting>\n");
            }

            // The document is built by string concatenation, with the section element named after
            // the Settings class, inside userSettings and then configuration.
            string xml =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                "<configuration>\n" +
                "  <userSettings>\n" +
                "    <" + sectionName + ">\n" +
                body.ToString() +
                "    </" + sectionName + ">\n" +
                "  </userSettings>\n" +
                "</configuration>\n";

            // The file is written as UTF-8 without a byte-order mark.
            File.WriteAllText(Path.Combine(directory, "user.config"), xml, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }

        /// <summary>
        /// Computes the probe every declared setting would be given, without assigning it. Shared
        /// by the round-trip section and the corruption matrix.
        /// </summary>
        private static Dictionary<string, object> AssignProbeExpectations(int seed)
        {
            // The dictionary holds one expected value per declared setting, keyed by its exact
            // name.
            Dictionary<string, object> expected = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (SettingsProperty prop in Properties.Settings.Default.Properties)
            {
                // Unsupported types are skipped without any record, so callers compare only the
                // settings that have a probe. Section 1 is where those gaps are reported.
                try { expected[prop.Name] = MakeProbe(prop.PropertyType, seed); }
                catch (NotSupportedException) { }
            }
            return expected;
        }

        private static Dictionary<string, object> AssignProbes(int seed)
        {
            Dictionary<string, object> probes = AssignProbeExpectations(seed);
            foreach (KeyValuePair<string, object> probe in probes)
            {
                // The probe is assigned through the indexer, so each value must already have the
                // setting's declared type.
                Properties.Settings.Default[probe.Key] = probe.Value;
            }
            return probes;
        }

        /// <summary>Leaves exactly two generations on disk: A then B, i.e. primary=B and backup=A.</summary>
        private static Dictionary<string, object> SetupTwoGenerations()
        {
            // Reset and DropCaches give an empty starting point. The first save then writes
            // generation A, and the second save replaces it, which is expected to leave A as the
            // backup and B as the primary.
            DurableSettingsProvider.Store.Reset();
            DurableSettingsProvider.DropCaches();

            Dictionary<string, object> generationA = AssignProbes(1);
            Properties.Settings.Default.Save();
            AssignProbes(2);
            Properties.Settings.Default.Save();
            return generationA;
        }

        private static void SaveAndReload()
        {
            // The save comes first, so the reload that follows reads back what was just written.
            Properties.Settings.Default.Save();
            Reload();
        }

        private static void Reload()
        {
            // Caches are dropped before the reload, so the values come from the files rather than
            // from the provider's memory.
            DurableSettingsProvider.DropCaches();
            Properties.Settings.Default.Reload();

            // Touch a value so any lazily loaded view of the data is materialised before comparison.
            object touch = Properties.Settings.Default["ImageDirectory"];
        }

        /// <summary>Produces a varied, type-correct probe value.</summary>
        private static object MakeProbe(Type type, int seed)
        {
            // The string probe contains '=', single backslashes, spaces and a non-ASCII character.
            // For seed 1 it reads: probe-1 = value\with\escapes µm.
            if (type == typeof(string)) return string.Format("probe-{0} = value\\with\\escapes µm", seed);
            // An odd seed gives true and an even seed gives false, so seeds 1 and 2 always differ.
            if (type == typeof(bool)) return seed % 2 == 1;
            if (type == typeof(int)) return 100000 + seed;
            if (type == typeof(long)) return 100000L + seed;
            if (type == typeof(short)) return (short)(1000 + seed);
            if (type == typeof(byte)) return (byte)(10 + seed);
            if (type == typeof(float)) return 1.5f * seed + 0.25f;
            if (type == typeof(double)) return 1.5 * seed + 0.25;
            if (type == typeof(decimal)) return 1.5m * seed + 0.25m;
            if (type == typeof(DateTime)) return new DateTime(2031, 5, 17, 13, 45, 9).AddSeconds(seed);
            if (type == typeof(TimeSpan)) return TimeSpan.FromSeconds(3600 + seed);
            // The last digit of the Guid is the seed modulo 10, so seed 1 and seed 2 give
            // different Guids.
            if (type == typeof(Guid)) return new Guid(string.Format("00000000-0000-0000-0000-00000000000{0}", seed % 10));
            // The member is chosen by seed modulo the member count. For an enum with a single
            // member, both seeds give the same value.
            if (type.IsEnum)
            {
                Array values = Enum.GetValues(type);
                return values.GetValue(seed % values.Length);
            }
            // Any other type throws NotSupportedException. Section 1 turns this into a failure,
            // and AssignProbeExpectations skips the setting.
            throw new NotSupportedException(type.FullName);
        }

        /// <summary>Assigns one specific value by setting name and checks it survives a reload.</summary>
        private static void CheckSpecific(string settingName, object value)
        {
            // The collection's indexer returns null for an undeclared name. A renamed setting
            // therefore becomes one failure line rather than an exception.
            SettingsProperty prop = Properties.Settings.Default.Properties[settingName];
            if (prop == null)
            {
                Check(false, string.Format("{0,-30} {1}", settingName, Describe(value)), "setting no longer exists - update SettingsSelfTest");
                return;
            }

            Properties.Settings.Default[settingName] = value;
            SaveAndReload();
            object after = Properties.Settings.Default[settingName];
            Check(ValuesEqual(value, after),
                  string.Format("{0,-30} {1}", settingName, Describe(value)),
                  "expected " + Describe(value) + " but read back " + Describe(after));
        }

        /// <summary>The compiled-in default a setting falls back to, read from its property definition.</summary>
        private static object DefaultValueOf(string settingName)
        {
            SettingsProperty prop = Properties.Settings.Default.Properties[settingName];
            // A new SettingsPropertyValue is not backed by any stored value, so its PropertyValue
            // is derived from the property's DefaultValue.
            SettingsPropertyValue value = new SettingsPropertyValue(prop);
            return value.PropertyValue;
        }

        /// <summary>
        /// Null equals only null. Otherwise Equals decides, and for boxed numbers that requires the
        /// same type: a boxed int 900 does not equal 900f.
        /// </summary>
        private static bool ValuesEqual(object expected, object actual)
        {
            if (expected == null || actual == null)
            {
                return expected == actual;
            }
            return expected.Equals(actual);
        }

        /// <summary>
        /// This formats values for report lines. Strings are quoted, cut to 32 characters with
        /// "..." added, and show line breaks as \n and \r. Dates use a fixed pattern, and
        /// everything else uses the invariant culture, so 0.5f always prints as 0.5.
        /// </summary>
        private static string Describe(object value)
        {
            if (value == null) return "(null)";
            string asString = value as string;
            if (asString != null)
            {
                if (asString.Length == 0) return "\"\" (empty)";
                if (asString.Length > 32) asString = asString.Substring(0, 32) + "...";
                return "\"" + asString.Replace("\n", "\\n").Replace("\r", "\\r") + "\"";
            }
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string ReadRaw(string path)
        {
            // A missing file and a read error both give null, which the callers treat as the file
            // being absent.
            try { return File.Exists(path) ? File.ReadAllText(path) : null; }
            catch { return null; }
        }

        private static void TryDelete(string path)
        {
            // Deletion is best effort: a missing file, or one that cannot be removed, is ignored.
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        private static void TruncateFile(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Integer division keeps the first half, rounded down. A 101-byte file keeps 50 bytes.
            File.WriteAllBytes(path, bytes.Take(bytes.Length / 2).ToArray());
        }

        private static void ZeroFillFile(string path)
        {
            // An absent file is created as 512 zero bytes, so this damage always leaves a file in
            // place.
            if (!File.Exists(path))
            {
                File.WriteAllBytes(path, new byte[512]);
                return;
            }
            // The file keeps its original length but every byte becomes zero.
            long length = new FileInfo(path).Length;
            File.WriteAllBytes(path, new byte[length]);
        }

        private static void FlipByteInFile(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // An empty file becomes the single byte 33, so it is no longer empty after the damage.
            if (bytes.Length == 0)
            {
                File.WriteAllBytes(path, new byte[] { 33 });
                return;
            }
            int middle = bytes.Length / 2;
            // XOR with 0xFF inverts every bit of the middle byte. For example, a 10-byte file has
            // the byte at index 5 changed.
            bytes[middle] = (byte)(bytes[middle] ^ 0xFF);
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>Keeps the first two lines and a few bytes of the body.</summary>
        private static void CutBodyFile(string path)
        {
            string text = File.ReadAllText(path);
            int firstNewline = text.IndexOf('\n');
            // The second newline is searched only after the first one is found. With fewer than
            // two newlines, the method falls back to plain truncation.
            int secondNewline = firstNewline < 0 ? -1 : text.IndexOf('\n', firstNewline + 1);
            if (secondNewline < 0)
            {
                TruncateFile(path);
                return;
            }
            // The method keeps everything up to and including the second newline, plus up to 19
            // more characters. If the second newline is at index 40, the first 60 characters are
            // kept.
            File.WriteAllText(path, text.Substring(0, Math.Min(text.Length, secondNewline + 20)));
        }

        /// <summary>Replaces one record's value and the seal with the IGNORE marker.</summary>
        private static void RewriteOneRecordWithoutFixingChecksum(string path, string settingName, string newValue)
        {
            // CRLF is normalised to LF before splitting, and the lines are joined with LF, so the
            // rewritten file has LF line breaks only.
            string[] lines = File.ReadAllText(path).Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Every line starting with the setting name followed by '=' is replaced. Any line
                // starting with '#sha256 ' becomes the IGNORE marker.
                if (lines[i].StartsWith(settingName + "=", StringComparison.Ordinal))
                {
                    lines[i] = settingName + "=" + newValue;
                }
                else if (lines[i].StartsWith("#sha256 ", StringComparison.Ordinal))
                {
                    lines[i] = "#sha256 IGNORE";
                }
            }
            File.WriteAllText(path, string.Join("\n", lines));
        }

        /// <summary>
        /// Holds one damage label and the action that applies it to a file path.
        /// </summary>
        private sealed class DamageMode
        {
            public readonly string Name;
            public readonly Action<string> Apply;
            public DamageMode(string name, Action<string> apply) { Name = name; Apply = apply; }
        }

        /// <summary>Collects binding trace messages so they can be reported as a failed check.</summary>
        private sealed class BindingErrorListener : TraceListener
        {
            private readonly List<string> target;
            public BindingErrorListener(List<string> target) { this.target = target; }
            public override void Write(string message) { }
            public override void WriteLine(string message)
            {
                if (!string.IsNullOrWhiteSpace(message)) { target.Add(message.Trim()); }
            }
        }

        /// <summary>
        /// Prints a blank line, then the title between two rules, to separate sections in the
        /// report.
        /// </summary>
        private static void Section(string title)
        {
            Line("");
            Line("---------------------------------------------------------------------");
            Line(title);
            Line("---------------------------------------------------------------------");
        }

        /// <summary>
        /// The detail line is printed only for a failure with non-empty detail, which is why
        /// passing calls supply an empty string.
        /// </summary>
        private static void Check(bool passed, string label, string failureDetail)
        {
            checksRun++;
            if (passed)
            {
                Line("    PASS  " + label);
            }
            else
            {
                checksFailed++;
                Line("    FAIL  " + label);
                if (!string.IsNullOrEmpty(failureDetail))
                {
                    Line("          -> " + failureDetail);
                }
            }
        }

        private static void Line(string text)
        {
            // The report buffer is updated before the console write, and console errors are
            // swallowed. A missing console therefore never stops the run or loses a report line.
            Report.AppendLine(text);
            try { Console.WriteLine(text); } catch { }
        }

        private static void Flush(string reportPath)
        {
            try
            {
                // The directory is created first, because on the early failure path the scratch
                // folder may not exist. A write failure is only mentioned on the console and does
                // not change the return value.
                Directory.CreateDirectory(Path.GetDirectoryName(reportPath));
                File.WriteAllText(reportPath, Report.ToString(), new UTF8Encoding(false));
                Console.WriteLine();
                Console.WriteLine("Report written to " + reportPath);
            }
            catch (Exception ex)
            {
                try { Console.WriteLine("Could not write report file: " + ex.Message); } catch { }
            }
        }

        private static void AttachToParentConsole()
        {
            try
            {
                // Without a parent console this returns and Console is left as it was. The report
                // file still receives every line.
                if (!AttachConsole(AttachParentProcess))
                {
                    return;
                }
                // UTF-8 output lets the µ, ü and ✓ characters in the edge values print as they
                // are.
                try { Console.OutputEncoding = Encoding.UTF8; } catch { }
                // Console.Out is replaced with an AutoFlush writer over standard output, opened
                // after attaching, so each line appears in the launching shell as soon as it is
                // written.
                StreamWriter writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
                Console.SetOut(writer);
            }
            catch { }
        }
    }
}
