/*
 * Stand-in for BepInEx's settings: a ConfigFile at BepInEx/config/<GUID>.cfg. Bind returns the
 * value already in that file, else the default, and writes the file with every bound setting
 * (section, description, key = value), so that a user configures a plugin by editing it. A value
 * keeps to its acceptable range, and a change raises ConfigFile.SettingChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Keeps a plugin's settings in a .cfg file: the constructor reads existing key = value lines
    /// by section, Bind returns an entry holding the file's value or the default, and each new bind
    /// rewrites the file.
    /// </summary>
    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        private readonly BepInPlugin _owner;
        private readonly Dictionary<(string, string), string> _fromFile = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            ConfigFilePath = configPath;
            _owner = owner;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    _fromFile[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // Binding a key a second time hands back the entry bound first.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase bound = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (bound != null) return (ConfigEntry<T>)bound;

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_fromFile.TryGetValue((section, key), out string text))
            {
                try { entry.SetQuietly((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
            => SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));

        private void Save()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
            sb.AppendLine($"## Plugin GUID: {_owner.GUID}");
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                sb.AppendLine().AppendLine($"[{section.Key}]");
                foreach (ConfigEntryBase e in section)
                {
                    sb.AppendLine();
                    foreach (string line in e.Description.Description.Split('\n'))
                        sb.AppendLine("## " + line);
                    sb.AppendLine($"# Setting type: {e.SettingType.Name}");
                    sb.AppendLine($"# Default value: {ConfigEntryBase.Write(e.DefaultValue)}");
                    if (e.Description.AcceptableValues != null)
                        sb.AppendLine("# " + e.Description.AcceptableValues.ToDescriptionString());
                    sb.AppendLine($"{e.Key} = {ConfigEntryBase.Write(e.BoxedValue)}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal static string Write(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            SetQuietly(defaultValue);
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue => _value;

        public T Value
        {
            get => _value;
            // Setting Value only raises SettingChanged and leaves the file as it was, unlike
            // BepInEx, which also saves the file on each change while SaveOnConfigSet is true.
            set
            {
                T old = _value;
                SetQuietly(value);
                if (!EqualityComparer<T>.Default.Equals(old, _value))
                    ConfigFile.OnSettingChanged(this);
            }
        }

        internal void SetQuietly(T value)
        {
            AcceptableValueBase range = Description.AcceptableValues;
            _value = range == null ? value : (T)range.Clamp(value);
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
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// No check that MinValue is below MaxValue, unlike BepInEx, which throws ArgumentException
        /// when it is not.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString() => $"Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }
}
