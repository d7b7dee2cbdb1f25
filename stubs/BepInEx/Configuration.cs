// Stand-in for BepInEx.Configuration: a settings file of sections and "Key = value" lines, each
// entry written with its description, type, default and acceptable values. Bind takes the value
// saved in the file, else the default; Reload reads the file back, except values a server holds.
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

        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        /// <summary>
        /// No bounds check here; BepInEx throws an ArgumentException unless minValue is below
        /// maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (value is not T v) return value;
            if (MinValue.CompareTo(v) > 0) return MinValue;
            if (MaxValue.CompareTo(v) < 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {TomlTypeConverter.ToText(MinValue)} to {TomlTypeConverter.ToText(MaxValue)}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        /// <summary>
        /// A null or empty list is accepted here; BepInEx throws on either.
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            AcceptableValues = acceptableValues;
        }

        /// <summary>A value off the list becomes the list's first value.</summary>
        public override object Clamp(object value) =>
            value is T v && AcceptableValues.Contains(v) ? v : AcceptableValues[0];

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => TomlTypeConverter.ToText(v)));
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

        /// <summary>Set on a client once the server sent this entry's value; reading the file then leaves it be.</summary>
        internal bool HeldByServer;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue,
            ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public string GetSerializedValue() => TomlTypeConverter.ToText(BoxedValue);

        public void SetSerializedValue(string text)
        {
            try
            {
                BoxedValue = TomlTypeConverter.FromText(text, SettingType);
            }
            catch (Exception e)
            {
                new Logging.ManualLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored: {e.Message}");
            }
        }

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        internal void Write(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Split('\n')) sb.AppendLine("## " + line.TrimEnd('\r'));
            }
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + TomlTypeConverter.ToText(DefaultValue));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            }
            sb.AppendLine(Definition.Key + " = " + GetSerializedValue());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T clamped = (T)ClampValue(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public IEnumerable<ConfigEntryBase> Entries => entries;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            // A key already bound with another type is not returned and gets a second entry here;
            // BepInEx casts the existing entry and so throws.
            if (entries.FirstOrDefault(e => e.Definition.Equals(definition)) is ConfigEntry<T> existing) return existing;

            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries.Add(entry);
            if (orphans.TryGetValue(definition, out string saved))
            {
                orphans.Remove(definition);
                entry.SetSerializedValue(saved);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Writes every section, bound entries in the order they were bound, then the values no entry claims.</summary>
        public void Save()
        {
            StringBuilder sb = new StringBuilder();
            if (owner != null)
            {
                sb.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
                sb.AppendLine($"## Plugin GUID: {owner.GUID}");
                sb.AppendLine();
            }

            // Sections come out in the order first seen here; BepInEx orders sections by name.
            IEnumerable<string> sections = entries.Select(e => e.Definition.Section)
                .Concat(orphans.Keys.Select(d => d.Section)).Distinct();
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (ConfigEntryBase entry in entries.Where(e => e.Definition.Section == section))
                {
                    entry.Write(sb);
                    sb.AppendLine();
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in orphans.Where(o => o.Key.Section == section))
                {
                    sb.AppendLine(orphan.Key.Key + " = " + orphan.Value);
                    sb.AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        /// <summary>Reads the file back; each entry whose value changed raises SettingChanged.</summary>
        public void Reload()
        {
            // Raises no ConfigReloaded event and keeps the old leftover values, unlike BepInEx,
            // which clears its orphaned entries and then raises ConfigReloaded.
            Read();
        }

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

                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                ConfigEntryBase entry = entries.FirstOrDefault(e => e.Definition.Equals(definition));
                if (entry == null) orphans[definition] = value;
                else if (!entry.HeldByServer) entry.SetSerializedValue(value);
            }
        }
    }

    /// <summary>How each setting type is written in the file.</summary>
    public static class TomlTypeConverter
    {
        public static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", CultureInfo.InvariantCulture);
                case int i: return i.ToString(CultureInfo.InvariantCulture);
                case string s: return Escape(s);
                case Enum e: return e.ToString();
                // Only bool, float, int, string and enum values convert in this stub; BepInEx also
                // converts the other number types and Unity's colours, vectors and quaternions.
                default: throw new NotSupportedException("No converter for " + value.GetType().Name);
            }
        }

        public static object FromText(string text, Type type)
        {
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(string)) return Unescape(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            throw new NotSupportedException("No converter for " + type.Name);
        }

        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length)
                {
                    sb.Append(s[i]);
                    continue;
                }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }
}
