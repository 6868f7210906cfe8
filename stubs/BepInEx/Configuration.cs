// Stand-in for BepInEx's config file: a plain text file of "Key = Value" lines under
// "[Section]" headers. Bind reads back what a user typed there and writes a missing entry with
// its default; setting an entry's Value writes the file again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly List<Setting> _settings = new List<Setting>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                Find(section, line.Substring(0, equals).Trim(), true).Value = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            Setting setting = Find(section, key, false);
            if (setting == null)
            {
                setting = Find(section, key, true);
                setting.Value = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            }
            setting.Description = description;
            Save();
            return new ConfigEntry<T>(this, setting);
        }

        internal void Save()
        {
            var lines = new List<string>();
            foreach (var group in _settings.GroupBy(s => s.Section))
            {
                if (lines.Count > 0) lines.Add("");
                lines.Add("[" + group.Key + "]");
                foreach (Setting s in group)
                {
                    // Only the description is written above an entry; BepInEx also writes the
                    // setting's type and default value there.
                    if (!string.IsNullOrEmpty(s.Description)) lines.Add("## " + s.Description);
                    lines.Add(s.Key + " = " + s.Value);
                }
            }
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(_path, lines);
        }

        private Setting Find(string section, string key, bool create)
        {
            Setting found = _settings.FirstOrDefault(s => s.Section == section && s.Key == key);
            if (found != null || !create) return found;
            found = new Setting { Section = section, Key = key, Value = "" };
            _settings.Add(found);
            return found;
        }

        internal sealed class Setting
        {
            public string Section;
            public string Key;
            public string Value;
            public string Description;
        }
    }

    public sealed class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly ConfigFile.Setting _setting;

        internal ConfigEntry(ConfigFile file, ConfigFile.Setting setting)
        {
            _file = file;
            _setting = setting;
        }

        public T Value
        {
            // Each read parses the stored text again and throws on text that does not convert.
            // BepInEx instead keeps a typed value and, when a saved value cannot be parsed,
            // ignores it and keeps the default.
            get => (T)Convert.ChangeType(_setting.Value, typeof(T), CultureInfo.InvariantCulture);
            set
            {
                _setting.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
                _file.Save();
            }
        }
    }
}
