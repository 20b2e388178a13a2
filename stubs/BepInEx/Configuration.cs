// Stand-in for the mod loader (BepInEx): the config file, its entries and their .cfg text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigFile {}
    public abstract partial class ConfigEntryBase {}
    public partial class ConfigEntry<T> : ConfigEntryBase {}
    public partial class ConfigDefinition {}
    public partial class ConfigDescription {}
    public partial struct KeyboardShortcut {}
}
namespace BepInEx.Configuration
{
    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    // A .cfg file: "[Section]" headers, each entry with its "## description" and "# ..." comment lines
    // above "Key = value". Values the file holds for keys nobody bound are kept as orphaned entries and
    // written back on save.
    public partial class ConfigFile
    {
        private readonly object m_lock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private bool m_reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        public BepInPlugin OwnerMetadata { get; }

        // Whether setting an entry's value writes the file at once.
        public bool SaveOnConfigSet { get; set; } = true;

        // Section and key -> the value text, for entries in the file that are not bound.
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (m_lock) { return m_entries.Keys.ToList(); } }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (m_lock) { return m_entries[key]; } }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        // The entry for the definition, made with the default value, then given the file's value if it
        // holds one. Binding again with the same type gives the same entry.
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!ConfigValueText.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " can't be written to a config file.");
            }
            ConfigEntry<T> entry;
            lock (m_lock)
            {
                if (m_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                {
                    if (existing is ConfigEntry<T> same)
                    {
                        return same;
                    }
                    throw new InvalidOperationException("The setting " + configDefinition + " is already bound as " + existing.SettingType.Name + ".");
                }
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                m_entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string text))
                {
                    OrphanedEntries.Remove(configDefinition);
                    m_reloading = true;
                    try
                    {
                        entry.SetSerializedValue(text);
                    }
                    finally
                    {
                        m_reloading = false;
                    }
                }
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (m_lock)
            {
                m_entries.TryGetValue(configDefinition, out ConfigEntryBase found);
                entry = found as ConfigEntry<T>;
                return entry != null;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            return TryGetEntry(new ConfigDefinition(section, key), out entry);
        }

        // Reads the file again: bound entries take its values (raising their change events), the rest
        // become the orphaned entries.
        public void Reload()
        {
            // Unlike BepInEx, this stub raises no ConfigReloaded event once the file has been
            // read.
            lock (m_lock)
            {
                List<KeyValuePair<ConfigDefinition, string>> read = Parse(File.ReadAllLines(ConfigFilePath));
                OrphanedEntries.Clear();
                m_reloading = true;
                try
                {
                    foreach (KeyValuePair<ConfigDefinition, string> pair in read)
                    {
                        if (m_entries.TryGetValue(pair.Key, out ConfigEntryBase entry))
                        {
                            entry.SetSerializedValue(pair.Value);
                        }
                        else
                        {
                            OrphanedEntries[pair.Key] = pair.Value;
                        }
                    }
                }
                finally
                {
                    m_reloading = false;
                }
            }
        }

        // Writes every bound entry with its comments, and the orphaned entries, by section.
        public void Save()
        {
            lock (m_lock)
            {
                var sb = new StringBuilder();
                if (OwnerMetadata != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(OwnerMetadata.Name).Append(" v").Append(OwnerMetadata.Version).Append('\n');
                    sb.Append("## Plugin GUID: ").Append(OwnerMetadata.GUID).Append('\n');
                    sb.Append('\n');
                }
                IEnumerable<string> sections = m_entries.Keys.Select(d => d.Section)
                    .Concat(OrphanedEntries.Keys.Select(d => d.Section))
                    .Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.Append('[').Append(section).Append("]\n\n");
                    IEnumerable<ConfigDefinition> keys = m_entries.Keys.Where(d => d.Section == section)
                        .Concat(OrphanedEntries.Keys.Where(d => d.Section == section))
                        .OrderBy(d => d.Key, StringComparer.Ordinal);
                    foreach (ConfigDefinition def in keys)
                    {
                        if (m_entries.TryGetValue(def, out ConfigEntryBase entry))
                        {
                            entry.WriteComments(sb);
                            sb.Append(def.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                        }
                        else
                        {
                            sb.Append(def.Key).Append(" = ").Append(OrphanedEntries[def]).Append('\n');
                        }
                        sb.Append('\n');
                    }
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        // Called by an entry whose value changed.
        public void OnSettingChanged(ConfigEntryBase changedEntry)
        {
            // BepInEx saves before raising this, and calls each handler in turn, logging one that
            // throws rather than letting it stop the rest; here a throwing handler ends the call
            // before the save.
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !m_reloading)
            {
                Save();
            }
        }

        // The "Key = value" lines of a .cfg text, under their "[Section]"; comments and blank lines
        // skipped. A key given twice keeps its last value.
        public static List<KeyValuePair<ConfigDefinition, string>> Parse(IEnumerable<string> lines)
        {
            var found = new Dictionary<ConfigDefinition, string>();
            var order = new List<ConfigDefinition>();
            string section = "";
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                if (!found.ContainsKey(def))
                {
                    order.Add(def);
                }
                found[def] = line.Substring(eq + 1).Trim();
            }
            return order.Select(d => new KeyValuePair<ConfigDefinition, string>(d, found[d])).ToList();
        }
    }
}
