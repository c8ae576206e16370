// Stands in for BepInEx's ConfigFile: a plugin's settings, read from and saved to its .cfg file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values in the file whose setting is not bound yet ("orphaned"): not visible as entries, but saved again.</summary>
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        /// <summary>
        /// Internal here; BepInEx's ConfigFile has public constructors that take a path and a
        /// save-on-init flag.
        /// </summary>
        internal ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0) _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Returns the setting, bound once: its value comes from the file when the file has it.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // There is no check that T can be written to the file, where BepInEx throws for a type
            // its converter does not support.
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out string text)) entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder()
                .AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version)
                .AppendLine("## Plugin GUID: " + _owner.GUID);
            var all = _entries.Select(e => (Definition: e.Key, Entry: e.Value, Value: e.Value.GetSerializedValue()))
                .Concat(_orphans.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, o.Value)));
            foreach (var section in all.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine().AppendLine("[" + section.Key + "]");
                foreach (var e in section.OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    text.AppendLine();
                    e.Entry?.WriteDescription(text);
                    text.AppendLine(e.Definition.Key + " = " + e.Value);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }
    }
}
