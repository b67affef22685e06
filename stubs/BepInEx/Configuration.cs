// Stand-in for BepInEx's configuration (BepInEx.Configuration): a .cfg text file of sections and key = value lines, with the members this plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly bool _saveOnInit;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _bound = new List<ConfigDefinition>();
        // Values read from the file whose keys nobody has bound yet, kept in file order.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly List<ConfigDefinition> _orphanOrder = new List<ConfigDefinition>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _saveOnInit = saveOnInit;
            if (File.Exists(ConfigFilePath)) Read();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        // When true, every change of an entry's value writes the file at once.
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_orphans.TryGetValue(definition, out var text))
            {
                _orphans.Remove(definition);
                _orphanOrder.Remove(definition);
                if (ConfigText.TryRead(text, typeof(T), out var read)) entry.Load((T)read);
            }
            _entries.Add(definition, entry);
            _bound.Add(definition);
            if (_saveOnInit) Save();
            return entry;
        }

        public void Save()
        {
            // Sections in order of first bind, then sections that only hold orphaned values.
            var sections = new List<string>();
            foreach (var d in _bound) if (!sections.Contains(d.Section)) sections.Add(d.Section);
            foreach (var d in _orphanOrder) if (!sections.Contains(d.Section)) sections.Add(d.Section);

            var sb = new StringBuilder();
            sb.AppendLine("## Settings file for " + Path.GetFileNameWithoutExtension(ConfigFilePath)).AppendLine();
            foreach (var section in sections)
            {
                sb.AppendLine("[" + section + "]").AppendLine();
                foreach (var d in _bound)
                {
                    if (d.Section != section) continue;
                    var e = _entries[d];
                    if (e.Description.Description.Length > 0) sb.AppendLine("## " + e.Description.Description);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + ConfigText.Write(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) sb.AppendLine("# " + e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine(d.Key + " = " + ConfigText.Write(e.BoxedValue)).AppendLine();
                }
                foreach (var d in _orphanOrder)
                    if (d.Section == section) sb.AppendLine(d.Key + " = " + _orphans[d]).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        // Bound entries in order of binding; a snapshot, so values can be set while enumerating.
        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            var list = new List<KeyValuePair<ConfigDefinition, ConfigEntryBase>>();
            foreach (var d in _bound) list.Add(new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, _entries[d]));
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void Read()
        {
            string section = null;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0 || section == null) continue;
                var d = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                if (!_orphans.ContainsKey(d)) _orphanOrder.Add(d);
                _orphans[d] = line.Substring(eq + 1).Trim();
            }
        }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// No character check is made here, while BepInEx throws an ArgumentException for a section
        /// or key containing characters such as =, a newline, a tab, a backslash, quotes or square
        /// brackets.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Min and max are taken as given here; BepInEx's AcceptableValueRange throws an
        /// ArgumentException unless minValue is lower than maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"Acceptable value range: From {ConfigText.Write(MinValue)} to {ConfigText.Write(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, T defaultValue, ConfigDescription description)
            : base(configFile, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            // A changed value is saved but no event follows, whereas BepInEx's setter raises
            // SettingChanged on the entry and on its ConfigFile, whose handler does the save when
            // SaveOnConfigSet is on.
            set
            {
                var v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        // The value read from the file at bind time: clamped, not saved.
        internal void Load(T value) => _value = Clamp(value);

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    // Text form of the setting types this plug-in binds (bool, int, float, enums), as written to and read from the file.
    internal static class ConfigText
    {
        public static string Write(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case IFormattable x: return x.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Only bool, int, float and enums are read, so for any other T, a string among them, a
        /// stored value fails and Bind keeps the default; BepInEx's converter also reads strings
        /// and several other types.
        /// </summary>
        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(bool) && bool.TryParse(text, out var b)) value = b;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) value = i;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) value = f;
            else if (type.IsEnum && Enum.TryParse(type, text, true, out var e)) value = e;
            return value != null;
        }
    }
}
