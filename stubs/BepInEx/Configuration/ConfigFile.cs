// Stand-in for BepInEx 5's ConfigFile: binds settings to a real .cfg file in BepInEx's text format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Values already in the file win over bound defaults; entries nobody has bound yet are kept as
    /// orphans and written back, so other sections survive a save (the legacy migration needs this).
    /// </summary>
    public class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private readonly object _lock = new object();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Load();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Finds a bound entry by section and key (the host's `:set` uses it).
        /// </summary>
        public ConfigEntryBase this[string section, string key]
        {
            get
            {
                lock (_lock)
                {
                    return _entries[new ConfigDefinition(section, key)];
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        /// <summary>
        /// Binding the same key twice returns the first entry, as BepInEx does.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (_lock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    return existing as ConfigEntry<T>
                        ?? throw new ArgumentException($"Setting {definition} is already bound as {existing.SettingType.Name}.");
                }

                T initial = defaultValue;
                if (_orphans.TryGetValue(definition, out string text))
                {
                    _orphans.Remove(definition);
                    if (ValueText.TryParse(text, typeof(T), out object parsed))
                    {
                        initial = (T)parsed;
                    }
                    else
                    {
                        Log.LogWarning($"Config value of setting \"{definition}\" could not be parsed and will be ignored: {text}");
                    }
                }

                entry = new ConfigEntry<T>(this, definition, defaultValue, initial, configDescription ?? new ConfigDescription(string.Empty));
                _entries[definition] = entry;
            }

            Save();
            return entry;
        }

        /// <summary>
        /// Unregisters the entry; its value leaves the file at the next save.
        /// </summary>
        public bool Remove(ConfigDefinition key)
        {
            lock (_lock)
            {
                return _entries.Remove(key);
            }
        }

        /// <summary>
        /// Writes every section in name order: bound entries with their comments, then orphans.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            lock (_lock)
            {
                if (_owner != null)
                {
                    text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    text.AppendLine($"## Plugin GUID: {_owner.GUID}");
                    text.AppendLine();
                }

                foreach (string section in _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
                {
                    text.AppendLine("[" + section + "]");
                    text.AppendLine();
                    foreach (ConfigEntryBase entry in _entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                    {
                        entry.WriteDescription(text);
                        text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                        text.AppendLine();
                    }

                    foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                    {
                        text.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                        text.AppendLine();
                    }
                }

                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Reads every `Key = value` line under its `[Section]`; comments and blank lines are skipped.
        /// </summary>
        private void Load()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int split = line.IndexOf('=');
                if (split > 0)
                {
                    _orphans[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }
    }
}
