/*
 * Stand-in for BepInEx's configuration (BepInEx.Configuration): a .cfg file of [section] and
 * "Key = value" lines. Bind takes the value that the file holds, clamped into the entry's
 * acceptable values; a change of value is saved when SaveOnConfigSet is on and raises
 * SettingChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                if (saveOnInit) Save();
                return;
            }
            var section = "";
            foreach (var line in File.ReadAllLines(configPath).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                    _fileValues[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// A key bound a second time adds a second entry here; BepInEx instead returns the entry
        /// already bound and throws if its type differs.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            _entries.Add(entry);
            if (_fileValues.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var entry in section.OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    text.AppendLine("## " + entry.Description.Description);
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture));
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine($"{entry.Definition.Key} = {entry.GetSerializedValue()}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            _entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ConfigDefinition
    {
        /// <summary>
        /// Section and key are not checked here; BepInEx throws for characters such as '=', '[',
        /// ']' or a newline in them.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);

        /// <summary>
        /// Text that does not convert throws here; BepInEx catches the failure and logs a warning,
        /// and its converter also handles enums, which Convert.ChangeType does not.
        /// </summary>
        public void SetSerializedValue(string value) => BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// A minimum that is not below the maximum is accepted here; BepInEx throws an
        /// ArgumentException for it.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : (T)value;

        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
