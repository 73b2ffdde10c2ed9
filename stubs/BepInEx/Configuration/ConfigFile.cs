// Stand-in for BepInEx's ConfigFile (BepInEx.Configuration), written from the add-ons' calls: a real .cfg text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The settings of one .cfg file. Values read from the file wait as orphans until a Bind claims
    /// them; Save writes the bound entries and the orphans, grouped by [Section].
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        /// <summary>Set while values come from the file, so they neither save nor raise SettingChanged.</summary>
        public bool Loading;

        /// <summary>Plugins build their ConfigFile through this constructor (a patch target).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>Returns the entry already bound under the definition, or binds a new one holding the file's value or the default.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Setting type not supported: " + typeof(T));
            if (_entries.TryGetValue(configDefinition, out var existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"{configDefinition} is already bound as {existing.SettingType}");
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.TryGetValue(configDefinition, out var text))
            {
                _orphans.Remove(configDefinition);
                Load(entry, text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            _entries.TryGetValue(new ConfigDefinition(section, key), out var found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        /// <summary>Unbinds a setting; it leaves the file at the next Save.</summary>
        public bool Remove(ConfigDefinition key) => _entries.Remove(key);

        /// <summary>Reads the file again: bound entries take its values, unbound keys are kept as orphans.</summary>
        public void Reload()
        {
            _orphans.Clear();
            string section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (_entries.TryGetValue(definition, out var entry)) Load(entry, value);
                else _orphans[definition] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
                text.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}").AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();
            var lines = _entries.Values.Select(e => (e.Definition, Comment(e) + $"{e.Definition.Key} = {e.GetSerializedValue()}"))
                .Concat(_orphans.Select(o => (o.Key, $"{o.Key.Key} = {o.Value}")));
            foreach (var section in lines.GroupBy(l => l.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var line in section) text.AppendLine(line.Item2).AppendLine();
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>The comment lines written above an entry: its description, type, default and acceptable values.</summary>
        private static string Comment(ConfigEntryBase entry)
        {
            var text = new StringBuilder();
            foreach (var line in entry.Description.Description.Split('\n'))
                if (line.Trim().Length > 0) text.AppendLine("## " + line.Trim());
            text.AppendLine("# Setting type: " + entry.SettingType.Name)
                .AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
            if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
            return text.ToString();
        }

        private void Load(ConfigEntryBase entry, string value)
        {
            Loading = true;
            try { entry.SetSerializedValue(value); }
            finally { Loading = false; }
        }
    }
}
