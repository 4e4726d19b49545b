// Stand-in for BepInEx (Configuration: ConfigFile and its .cfg format): plain working replacement, not BepInEx's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// One .cfg file. The file is read when the object is made; values found in it win over the
    /// defaults given to Bind. Keys in the file that are not bound (yet) are kept and written back.
    /// </summary>
    public class ConfigFile
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// Returns the entry for section/key, creating it on first use. A value already in the file
        /// is taken; the file is then saved, so a missing key is written with its description.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!TomlText.Supports(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");

            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing))
                return (ConfigEntry<T>)existing;

            var entry = new ConfigEntry<T>(this, definition, defaultValue, new ConfigDescription(description));
            _entries[definition] = entry;
            if (_orphans.TryGetValue(definition, out var text))
            {
                _orphans.Remove(definition);
                try { entry.SetInitial((T)TomlText.Parse(text, typeof(T))); }
                catch (Exception e)
                {
                    Log.LogWarning($"Config value of setting \"{definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}");
                }
            }
            Save();
            return entry;
        }

        /// <summary>Writes every entry (and every unbound key read from the file), grouped by section, sections sorted.</summary>
        public void Save()
        {
            var rows = _entries.Select(kv => (def: kv.Key, entry: kv.Value, text: TomlText.Format(kv.Value.BoxedValue, kv.Value.SettingType)))
                .Concat(_orphans.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, text: kv.Value)));

            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
                sb.AppendLine();
            }
            foreach (var section in rows.GroupBy(r => r.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.AppendLine($"[{section.Key}]");
                foreach (var row in section)
                {
                    sb.AppendLine();
                    row.entry?.WriteDescription(sb);
                    sb.AppendLine($"{row.def.Key} = {row.text}");
                }
                sb.AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>Called by an entry whose value changed: the file is saved at once.</summary>
        internal void OnSettingChanged() => Save();

        // "[Section]" starts a section, '#' lines are comments, "Key = value" is a setting.
        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                string[] split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2) continue;
                _orphans[new ConfigDefinition(section, split[0].Trim())] = split[1].Trim();
            }
        }
    }
}
