using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AllaVia
{
    /// <summary>
    /// One settings file on disk, kept as three copies: the primary (name.cfg), the previous
    /// generation (name.bak) and the copy being written (name.tmp).
    ///
    /// Text form:
    ///   #VELRIVIA-SETTINGS/1
    ///   #sha256 &lt;hex of the body&gt;
    ///   Name=value            (one record a line, escaped)
    ///   #END
    /// The body is everything after the seal line. A seal of "#sha256 IGNORE" accepts any body,
    /// which is how a file edited by hand is repaired in the field.
    /// </summary>
    public sealed class DurableSettingsFile
    {
        public const string Header = "#VELRIVIA-SETTINGS/1";
        public const string SealPrefix = "#sha256 ";
        public const string SealBypass = "IGNORE";
        public const string EndMarker = "#END";

        // A null string is written as this value; a real backslash is always escaped, so no
        // string value can be written the same way.
        private const string NullValue = "\\0";

        public readonly string PrimaryPath;
        public readonly string BackupPath;
        public readonly string TempPath;

        public DurableSettingsFile(string directory, string name)
        {
            PrimaryPath = Path.Combine(directory, name + ".cfg");
            BackupPath = Path.Combine(directory, name + ".bak");
            TempPath = Path.Combine(directory, name + ".tmp");
        }

        public bool Exists
        {
            get { return File.Exists(PrimaryPath) || File.Exists(BackupPath) || File.Exists(TempPath); }
        }

        /// <summary>
        /// Reads the first copy that verifies: the primary, else the backup, else the temp file.
        /// A recovered copy is written back as the primary, so the next Load reads LoadedPrimary.
        /// </summary>
        public SettingsFileLoadResult Load()
        {
            SettingsFileLoadResult result = new SettingsFileLoadResult();
            if (!Exists)
            {
                result.Outcome = SettingsFileOutcome.NoFile;
                result.Notes.Add("no file at " + PrimaryPath);
                return result;
            }

            string text = TryRead(PrimaryPath, result);
            if (text != null)
            {
                result.Outcome = SettingsFileOutcome.LoadedPrimary;
                return result;
            }

            SettingsFileOutcome[] fallbacks = { SettingsFileOutcome.RecoveredFromBackup, SettingsFileOutcome.RecoveredFromTemp };
            string[] paths = { BackupPath, TempPath };
            for (int i = 0; i < paths.Length; i++)
            {
                text = TryRead(paths[i], result);
                if (text == null) continue;

                result.Outcome = fallbacks[i];
                try
                {
                    // The good copy stays where it is; only the primary is replaced.
                    WriteTemp(text);
                    File.Move(TempPath, PrimaryPath, true);
                    result.Notes.Add("primary rewritten from " + Path.GetFileName(paths[i]));
                }
                catch (Exception ex)
                {
                    result.Notes.Add("could not rewrite the primary: " + ex.Message);
                }
                return result;
            }

            result.Outcome = SettingsFileOutcome.Unreadable;
            return result;
        }

        /// <summary>
        /// Writes the values as a new generation: the temp file first, flushed to disk, then
        /// swapped in for the primary, whose previous contents become the backup.
        /// </summary>
        public void Save(IDictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrimaryPath));
            WriteTemp(Format(values));
            if (File.Exists(PrimaryPath))
            {
                File.Replace(TempPath, PrimaryPath, BackupPath);
            }
            else
            {
                File.Move(TempPath, PrimaryPath);
            }
        }

        /// <summary>The complete text of a file holding these values, records in name order.</summary>
        public static string Format(IDictionary<string, string> values)
        {
            StringBuilder body = new StringBuilder();
            foreach (KeyValuePair<string, string> record in values.OrderBy(v => v.Key, StringComparer.Ordinal))
            {
                body.Append(record.Key).Append('=').Append(Escape(record.Value)).Append('\n');
            }
            body.Append(EndMarker).Append('\n');
            return Header + "\n" + SealPrefix + Seal(body.ToString()) + "\n" + body;
        }

        public static bool TryParse(string text, out Dictionary<string, string> values, out string error)
        {
            values = new Dictionary<string, string>(StringComparer.Ordinal);
            error = null;
            if (string.IsNullOrEmpty(text))
            {
                error = "the file is empty";
                return false;
            }

            int firstNewline = text.IndexOf('\n');
            int secondNewline = firstNewline < 0 ? -1 : text.IndexOf('\n', firstNewline + 1);
            if (firstNewline < 0 || text.Substring(0, firstNewline).TrimEnd('\r') != Header)
            {
                error = "the header line is not " + Header;
                return false;
            }
            if (secondNewline < 0)
            {
                error = "the seal line is missing";
                return false;
            }

            string seal = text.Substring(firstNewline + 1, secondNewline - firstNewline - 1).TrimEnd('\r');
            string body = text.Substring(secondNewline + 1);
            if (!seal.StartsWith(SealPrefix, StringComparison.Ordinal))
            {
                error = "the seal line is missing";
                return false;
            }
            string hash = seal.Substring(SealPrefix.Length).Trim();
            if (hash != SealBypass && !string.Equals(hash, Seal(body), StringComparison.OrdinalIgnoreCase))
            {
                error = "the seal does not match the body";
                return false;
            }

            foreach (string rawLine in body.Split('\n'))
            {
                string line = rawLine.TrimEnd('\r');
                if (line == EndMarker) return true;
                // Blank lines and comments may be left by a hand edit.
                if (line.Length == 0 || line[0] == '#') continue;

                int equals = line.IndexOf('=');
                if (equals <= 0)
                {
                    error = "unreadable record: " + line;
                    values.Clear();
                    return false;
                }
                values[line.Substring(0, equals)] = Unescape(line.Substring(equals + 1));
            }

            error = "the " + EndMarker + " line is missing";
            values.Clear();
            return false;
        }

        private static string Seal(string body)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
        }

        private static string Escape(string value)
        {
            if (value == null) return NullValue;
            return value.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private static string Unescape(string text)
        {
            if (text == NullValue) return null;

            StringBuilder value = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length)
                {
                    value.Append(text[i]);
                    continue;
                }
                i++;
                value.Append(text[i] == 'n' ? '\n' : text[i] == 'r' ? '\r' : text[i]);
            }
            return value.ToString();
        }

        private static string TryRead(string path, SettingsFileLoadResult result)
        {
            if (!File.Exists(path)) return null;
            try
            {
                string text = File.ReadAllText(path, Encoding.UTF8);
                Dictionary<string, string> values;
                string error;
                if (TryParse(text, out values, out error))
                {
                    result.Values = values;
                    return text;
                }
                result.Notes.Add(Path.GetFileName(path) + ": " + error);
            }
            catch (Exception ex)
            {
                result.Notes.Add(Path.GetFileName(path) + ": " + ex.Message);
            }
            return null;
        }

        private void WriteTemp(string text)
        {
            using (FileStream stream = new FileStream(TempPath, FileMode.Create, FileAccess.Write))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
        }
    }
}
