using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AllaVia
{
    /// <summary>
    /// Reads the user.config files that earlier builds kept their settings in, laid out as
    /// &lt;root&gt;/&lt;company&gt;/&lt;exe&gt;_&lt;evidence&gt;/&lt;version&gt;/user.config.
    /// </summary>
    public static class LegacySettingsReader
    {
        private const string ExeName = "AllaVia.exe";

        // Folders this account may not open, such as the old junctions under the application
        // data folders, are passed over rather than ending the search.
        private static readonly EnumerationOptions Readable = new EnumerationOptions();

        /// <summary>The same search over this machine's local and roaming application data folders.</summary>
        public static Dictionary<string, string> Read(string sectionName, string applicationName, out string used)
        {
            string[] roots =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            };
            return ReadFrom(roots, sectionName, applicationName, out used);
        }

        /// <summary>
        /// The settings of the highest version whose user.config parses and holds
        /// &lt;userSettings&gt;&lt;sectionName&gt;, else of the next lower one. Names map to the
        /// value text, empty values kept. selected is the file used, or null when none was.
        /// </summary>
        public static Dictionary<string, string> ReadFrom(string[] roots, string sectionName, string applicationName, out string selected)
        {
            selected = null;
            List<Tuple<Version, string>> candidates = new List<Tuple<Version, string>>();
            foreach (string root in roots.Where(Directory.Exists))
            {
                foreach (string product in Directory.GetDirectories(root, "*", Readable)
                                                    .SelectMany(company => Directory.GetDirectories(company, "*", Readable)))
                {
                    // The product folder carries the exe's name, or in older builds the
                    // application's, followed by the evidence.
                    string name = Path.GetFileName(product);
                    if (!name.StartsWith(ExeName + "_", StringComparison.OrdinalIgnoreCase) &&
                        !name.StartsWith(applicationName.Replace(' ', '_') + "_", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    foreach (string versionDir in Directory.GetDirectories(product, "*", Readable))
                    {
                        Version version;
                        string file = Path.Combine(versionDir, "user.config");
                        if (Version.TryParse(Path.GetFileName(versionDir), out version) && File.Exists(file))
                        {
                            candidates.Add(Tuple.Create(version, file));
                        }
                    }
                }
            }

            foreach (Tuple<Version, string> candidate in candidates.OrderByDescending(c => c.Item1))
            {
                XElement section;
                try
                {
                    XElement userSettings = XDocument.Load(candidate.Item2).Root.Element("userSettings");
                    section = userSettings == null ? null : userSettings.Element(sectionName);
                }
                catch (Exception)
                {
                    // An unreadable file gives way to the next lower version.
                    continue;
                }
                if (section == null) continue;

                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (XElement setting in section.Elements("setting"))
                {
                    XAttribute name = setting.Attribute("name");
                    XElement value = setting.Element("value");
                    if (name != null)
                    {
                        values[name.Value] = value == null ? string.Empty : value.Value;
                    }
                }
                selected = candidate.Item2;
                return values;
            }
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }
}
