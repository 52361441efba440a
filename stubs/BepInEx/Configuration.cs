// Stand-in for BepInEx (BepInEx.Configuration): settings bound to a .cfg file on disk.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// A null section or key becomes an empty string here, and no characters are checked. The
        /// library's ConfigDefinition throws ArgumentNullException on null. It throws
        /// ArgumentException on values with surrounding whitespace or characters such as =, [, ] or
        /// line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section ?? ""; Key = key ?? ""; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public virtual T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are of type " + Description.AcceptableValues.ValueType.Name + ", not " + settingType.Name);
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Logging.Logger.Source.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value); }
        }

        protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(StreamWriter w)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Replace("\r", "").Split('\n')) w.WriteLine("## " + line);
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false)) w.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            configFile.SettingChanged += (sender, e) => { if (e.ChangedSetting == this) SettingChanged?.Invoke(sender, e); };
            _typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    /// <summary>A settings file: entries by section and key, read from and written to <see cref="ConfigFilePath"/>.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly object _ioLock = new();
        private bool _loading;
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();
        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// Only a few dictionary-style members exist here. The library's ConfigFile implements the
        /// full IDictionary&lt;ConfigDefinition, ConfigEntryBase&gt; interface, so members such as
        /// Count, Clear and enumeration are missing in this stub.
        /// </summary>
        public ICollection<ConfigDefinition> Keys { get { lock (_ioLock) return _entries.Keys.ToList(); } }
        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_ioLock) return _entries[key]; } }
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) { lock (_ioLock) return _entries.ContainsKey(key); }
        public bool Remove(ConfigDefinition key) { lock (_ioLock) return _entries.Remove(key); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase old))
                    return (ConfigEntry<T>)old;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string saved))
                {
                    bool was = _loading; _loading = true;
                    try { entry.SetSerializedValue(saved); } finally { _loading = was; }
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: known entries take the file's values, unknown ones are kept as orphans.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                _loading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        if (_entries.TryGetValue(def, out ConfigEntryBase e)) e.SetSerializedValue(value);
                        else OrphanedEntries[def] = value;
                    }
                }
                finally { _loading = false; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Writes every entry, orphans included, grouped by section.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                using var w = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
                if (_owner != null)
                {
                    w.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                    w.WriteLine("## Plugin GUID: " + _owner.GUID);
                    w.WriteLine();
                }
                var all = _entries.Select(x => (def: x.Key, entry: x.Value, value: x.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(x => (def: x.Key, entry: (ConfigEntryBase)null, value: x.Value)));
                foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    w.WriteLine("[" + group.Key + "]");
                    foreach (var (def, entry, value) in group)
                    {
                        w.WriteLine();
                        entry?.WriteDescription(w);
                        w.WriteLine(def.Key + " = " + value);
                    }
                    w.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntryBase));
            if (!_loading && SaveOnConfigSet) Save();
        }
    }

    /// <summary>Text form of setting values, culture-invariant.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only enums, string, bool, float, int and KeyboardShortcut are accepted, so Bind throws
        /// for any other setting type. The library's converter also handles the other integer
        /// types, double, decimal and Unity's Color, Vector and Quaternion types, and lets callers
        /// register more through AddConverter.
        /// </summary>
        public static bool CanConvert(Type type) =>
            type.IsEnum || type == typeof(string) || type == typeof(bool) || type == typeof(float)
            || type == typeof(int) || type == typeof(KeyboardShortcut);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            if (valueType.IsEnum || CanConvert(valueType)) return value?.ToString() ?? "";
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            value ??= "";
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType == typeof(int)) return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 >= s.Length) { b.Append(s[i]); continue; }
                char n = s[++i];
                b.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => n });
            }
            return b.ToString();
        }
    }
}
