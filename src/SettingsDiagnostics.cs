using System;
using System.IO;

namespace AllaVia
{
    /// <summary>
    /// A log beside the settings files of what the store recovered or imported, and of
    /// unhandled exceptions. It is written even when the status log's own folder is unusable.
    /// </summary>
    public static class SettingsDiagnostics
    {
        public const string FileName = "diagnostics.log";

        /// <summary>Appends a time-stamped line. Never throws.</summary>
        public static void Write(string text)
        {
            try
            {
                string directory = DurableSettingsProvider.Store.Directory;
                System.IO.Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, FileName),
                    string.Format("{0:yyyy/MM/dd HH:mm:ss}: {1}{2}", DateTime.Now, text, Environment.NewLine));
            }
            catch
            {
            }
        }
    }
}
