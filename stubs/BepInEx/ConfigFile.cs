// Stand-in for BepInEx's configuration: a ConfigFile binds typed entries by section and key, reads
// their values from its .cfg text file ("[Section]", "## description", "Key = value") and writes
// them back, and raises SettingChanged when an entry's value changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        private readonly string _path;
        private readonly Dictionary<(string, string), ConfigEntryBase> _entries = new Dictionary<(string, string), ConfigEntryBase>();
        /// <summary>Values read from the file, by section and key; those of unbound keys are written back as read.</summary>
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath)
        {
            _path = configPath;
            if (!File.Exists(_path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Binding the same section and key again returns the entry already bound.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_read.TryGetValue((section, key), out string text) && TryParse(text, typeof(T), out object value))
                entry.Set((T)value, false);
            _entries[(section, key)] = entry;
            Save();
            return entry;
        }

        internal void Changed(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        private void Save()
        {
            foreach (var e in _entries) _read.Remove(e.Key);
            var values = _entries.Values.Select(e => (e.Section, e.Key, e.Description.Description, Text: ToText(e.BoxedValue)))
                .Concat(_read.Select(r => (Section: r.Key.Item1, Key: r.Key.Item2, Description: "", Text: r.Value)));
            var sb = new StringBuilder();
            foreach (var section in values.GroupBy(v => v.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n");
                foreach (var v in section)
                {
                    sb.Append('\n');
                    // Only the description is written above each key here, whereas BepInEx's own
                    // file also writes the setting type, the default value and any acceptable
                    // range as comment lines.
                    foreach (string d in (v.Description ?? "").Split('\n').Where(d => d.Length > 0)) sb.Append("## ").Append(d).Append('\n');
                    sb.Append(v.Key).Append(" = ").Append(v.Text).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.WriteAllText(_path, sb.ToString());
        }

        internal static string ToText(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            Vector2 v => v.x.ToString(C) + ", " + v.y.ToString(C),
            IFormattable f => f.ToString(null, C),
            _ => value.ToString(),
        };

        private static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = text;
                else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(Vector2))
                {
                    string[] xy = text.Split(',');
                    value = new Vector2(float.Parse(xy[0], C), float.Parse(xy[1], C));
                }
                else value = Convert.ChangeType(text, type, C);
                return true;
            }
            catch (Exception) // text that does not read as T: the entry keeps its default
            {
                // Text that cannot be read is dropped silently here, whereas BepInEx logs a
                // warning naming the setting before it keeps the default.
                return false;
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, description) => Set(defaultValue, false);

        /// <summary>Kept within the description's acceptable values; a change is saved and announced.</summary>
        public T Value
        {
            get => _value;
            set => Set(value, true);
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)value;
        }

        internal void Set(T value, bool notify)
        {
            if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
            bool same = ConfigFile.ToText(value) == ConfigFile.ToText(_value);
            _value = value;
            if (notify && !same) ConfigFile.Changed(this);
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// This stub does not check that the minimum is below the maximum, whereas BepInEx's
        /// AcceptableValueRange throws an ArgumentException when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    }
}
