using System;
using System.IO;

namespace AllaVia
{
    /// <summary>
    /// The folder that holds the settings: config.cfg, changed only when the operator changes a
    /// setting, and state.cfg, the progress values rewritten every experiment. Keeping them apart
    /// means the write that happens every experiment can never damage the configuration.
    /// </summary>
    public sealed class DurableSettingsStore
    {
        private static readonly string[] StateSettings =
        {
            "DateOfNextExperiment",
            "NumExperiementsConducted",
            "StartDateTime",
            "ProgramPaused",
            "CustomScheduleIndex"
        };

        public readonly string Directory;
        public readonly DurableSettingsFile ConfigFile;
        public readonly DurableSettingsFile StateFile;

        public DurableSettingsStore(string directory)
        {
            Directory = directory;
            ConfigFile = new DurableSettingsFile(directory, "config");
            StateFile = new DurableSettingsFile(directory, "state");
        }

        /// <summary>The production folder, under the common application data folder.</summary>
        public static string ResolveDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                "VELRIVIA", "Settings");
        }

        public static bool IsStateSetting(string name)
        {
            return Array.IndexOf(StateSettings, name) >= 0;
        }

        /// <summary>The file a setting is kept in.</summary>
        public DurableSettingsFile FileFor(string name)
        {
            return IsStateSetting(name) ? StateFile : ConfigFile;
        }

        public bool IsEmpty
        {
            get { return !ConfigFile.Exists && !StateFile.Exists; }
        }

        /// <summary>Deletes both files with their backups and temps.</summary>
        public void Reset()
        {
            foreach (DurableSettingsFile file in new[] { ConfigFile, StateFile })
            {
                foreach (string path in new[] { file.PrimaryPath, file.BackupPath, file.TempPath })
                {
                    if (File.Exists(path)) File.Delete(path);
                }
            }
        }
    }
}
