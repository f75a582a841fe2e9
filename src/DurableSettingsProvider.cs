using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Linq;

namespace AllaVia
{
    /// <summary>
    /// Keeps Properties.Settings in the durable store (config.cfg and state.cfg) instead of the
    /// user.config of the framework, which a power loss in the middle of a save can leave empty.
    ///
    /// Reading: a value that is missing, or that does not convert to its declared type, takes
    /// that setting's default. When both copies of a file are unreadable the defaults are used
    /// and a fresh primary is written at once. An empty store is filled from the newest legacy
    /// user.config. Writing: a file is rewritten only when one of its own values changed.
    /// Values are written in the invariant culture.
    /// </summary>
    public sealed class DurableSettingsProvider : SettingsProvider
    {
        public const string ProviderName = "DurableSettingsProvider";
        public const string ProductName = "VELRIVIA Main Control";

        // DateTime is kept to the second, in a form the legacy files also use.
        private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

        private static readonly object Gate = new object();
        private static string directoryOverride;
        private static string[] legacyRootsOverride;
        private static DurableSettingsStore store;

        // The text of every value as it stands in memory, one dictionary for each file; null
        // until the next read goes to disk.
        private static Dictionary<DurableSettingsFile, Dictionary<string, string>> cache;

        /// <summary>What the last legacy import brought over and from where.</summary>
        public static string LastImportDetail { get; private set; }

        /// <summary>The store in use: the production folder unless SetDirectoryOverride named another.</summary>
        public static DurableSettingsStore Store
        {
            get
            {
                lock (Gate)
                {
                    if (store == null)
                    {
                        store = new DurableSettingsStore(directoryOverride ?? DurableSettingsStore.ResolveDirectory());
                    }
                    return store;
                }
            }
        }

        /// <summary>Points the store at another folder (null: the production folder).</summary>
        public static void SetDirectoryOverride(string directory)
        {
            lock (Gate)
            {
                directoryOverride = directory;
                store = null;
                cache = null;
            }
        }

        /// <summary>The folders searched for a legacy user.config (null: this machine's own).</summary>
        public static void SetLegacyRootsOverride(string[] roots)
        {
            lock (Gate)
            {
                legacyRootsOverride = roots;
            }
        }

        /// <summary>The next read goes to disk.</summary>
        public static void DropCaches()
        {
            lock (Gate)
            {
                cache = null;
            }
        }

        public override string ApplicationName
        {
            get { return ProductName; }
            set { }
        }

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(string.IsNullOrEmpty(name) ? ProviderName : name, config);
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            SettingsPropertyValueCollection values = new SettingsPropertyValueCollection();
            lock (Gate)
            {
                if (cache == null)
                {
                    Load(collection.Cast<SettingsProperty>().ToList(), context["GroupName"] as string);
                }

                foreach (SettingsProperty property in collection)
                {
                    SettingsPropertyValue value = new SettingsPropertyValue(property);
                    string text;
                    object converted;
                    // Left alone, the value deserializes its declared default.
                    if (cache[Store.FileFor(property.Name)].TryGetValue(property.Name, out text) &&
                        TryConvert(text, property.PropertyType, out converted))
                    {
                        value.PropertyValue = converted;
                        value.IsDirty = false;
                    }
                    values.Add(value);
                }
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            lock (Gate)
            {
                if (cache == null)
                {
                    cache = NewCache();
                }

                foreach (SettingsPropertyValue value in collection)
                {
                    cache[Store.FileFor(value.Name)][value.Name] = ToText(value.PropertyValue);
                }

                foreach (KeyValuePair<DurableSettingsFile, Dictionary<string, string>> file in cache)
                {
                    if (file.Value.Count == 0) continue;
                    // Unchanged values give the same text to the byte, so the file is left alone.
                    SettingsFileLoadResult onDisk = file.Key.Load();
                    if (onDisk.Outcome == SettingsFileOutcome.LoadedPrimary && SameValues(onDisk.Values, file.Value)) continue;
                    file.Key.Save(file.Value);
                }
            }
        }

        private static Dictionary<DurableSettingsFile, Dictionary<string, string>> NewCache()
        {
            Dictionary<DurableSettingsFile, Dictionary<string, string>> fresh = new Dictionary<DurableSettingsFile, Dictionary<string, string>>();
            fresh[Store.ConfigFile] = new Dictionary<string, string>(StringComparer.Ordinal);
            fresh[Store.StateFile] = new Dictionary<string, string>(StringComparer.Ordinal);
            return fresh;
        }

        private static void Load(List<SettingsProperty> declared, string sectionName)
        {
            cache = NewCache();
            DurableSettingsStore current = Store;

            if (current.IsEmpty)
            {
                Import(declared, sectionName);
                return;
            }

            foreach (DurableSettingsFile file in cache.Keys.ToList())
            {
                SettingsFileLoadResult result = file.Load();
                if (result.Outcome == SettingsFileOutcome.RecoveredFromBackup || result.Outcome == SettingsFileOutcome.RecoveredFromTemp)
                {
                    SettingsDiagnostics.Write(string.Format("{0}: {1}; {2}", file.PrimaryPath, result.Outcome, string.Join("; ", result.Notes)));
                }
                else if (result.Outcome == SettingsFileOutcome.Unreadable)
                {
                    // The defaults are written at once, so the next start finds a valid file.
                    foreach (SettingsProperty property in declared.Where(p => current.FileFor(p.Name) == file))
                    {
                        result.Values[property.Name] = property.DefaultValue as string;
                    }
                    file.Save(result.Values);
                    SettingsDiagnostics.Write(string.Format("{0}: both copies unreadable, defaults written; {1}", file.PrimaryPath, string.Join("; ", result.Notes)));
                }
                cache[file] = result.Values;
            }
        }

        /// <summary>
        /// Fills an empty store from the newest legacy user.config: only the settings this build
        /// declares, and only values that convert to their types.
        /// </summary>
        private static void Import(List<SettingsProperty> declared, string sectionName)
        {
            string used;
            Dictionary<string, string> legacy = legacyRootsOverride == null
                ? LegacySettingsReader.Read(sectionName, ProductName, out used)
                : LegacySettingsReader.ReadFrom(legacyRootsOverride, sectionName, ProductName, out used);
            if (used == null)
            {
                LastImportDetail = "no legacy user.config found; built-in defaults in use";
                return;
            }

            List<string> imported = new List<string>();
            foreach (SettingsProperty property in declared)
            {
                string text;
                object converted;
                bool found = legacy.TryGetValue(property.Name, out text);
                if (!found || !TryConvert(text, property.PropertyType, out converted))
                {
                    converted = new SettingsPropertyValue(property).PropertyValue;
                }
                else
                {
                    imported.Add(property.Name);
                }
                cache[Store.FileFor(property.Name)][property.Name] = ToText(converted);
            }
            foreach (KeyValuePair<DurableSettingsFile, Dictionary<string, string>> file in cache)
            {
                file.Key.Save(file.Value);
            }

            LastImportDetail = string.Format("{0} of {1} setting(s) imported from {2}: {3}",
                imported.Count, declared.Count, used, string.Join(", ", imported));
            SettingsDiagnostics.Write(LastImportDetail);
        }

        private static bool SameValues(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            return a.Count == b.Count && a.All(pair => b.ContainsKey(pair.Key) && b[pair.Key] == pair.Value);
        }

        private static string ToText(object value)
        {
            if (value == null || value is string) return (string)value;
            if (value is DateTime) return ((DateTime)value).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
            if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
        }

        private static bool TryConvert(string text, Type type, out object value)
        {
            value = text;
            if (type == typeof(string)) return true;
            try
            {
                value = TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
                return value != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
