// Stand-in for BepInEx's configuration: a .cfg file of [Section] and "Key = Value" lines with
// descriptions written as comments. Entries read from the file but not bound are kept on Save.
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

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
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
        /// BepInEx throws an ArgumentException when minValue is not lower than maxValue; this stub
        /// accepts any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public abstract class ConfigEntryBase
    {
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        internal object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(definition, typeof(T), defaultValue, description) { Value = defaultValue; }

        public T Value
        {
            get => value;
            // This stub only clamps and stores the value. BepInEx also raises SettingChanged and,
            // with SaveOnConfigSet on by default, saves the file.
            set => this.value = (T)ClampValue(value);
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        readonly BepInPlugin owner;
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            owner = ownerMetadata;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                var text = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out var entry)) entry.BoxedValue = entry.ClampValue(Parse(text, entry.SettingType, entry.BoxedValue));
                else orphans[definition] = text;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// A value the user wrote in the file wins over the default, clamped to the acceptable range.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(configDefinition, defaultValue, configDescription);
            if (orphans.Remove(configDefinition, out var text)) entry.Value = (T)Parse(text, typeof(T), defaultValue);
            // BepInEx saves the file after a new bind when SaveOnConfigSet is on, its default;
            // this stub writes the file only when Save is called.
            entries[configDefinition] = entry;
            return entry;
        }

        public bool Remove(ConfigDefinition key) => entries.Remove(key) | orphans.Remove(key);

        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null) text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}").AppendLine($"## Plugin GUID: {owner.GUID}").AppendLine();
            var sections = entries.Keys.Concat(orphans.Keys).Select(definition => definition.Section).Distinct().OrderBy(name => name, StringComparer.Ordinal);
            foreach (var section in sections)
            {
                text.AppendLine($"[{section}]").AppendLine();
                foreach (var entry in entries.Values.Where(entry => entry.Definition.Section == section))
                {
                    if (!string.IsNullOrEmpty(entry.Description.Description)) text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + Format(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine($"{entry.Definition.Key} = {Format(entry.BoxedValue)}").AppendLine();
                }
                foreach (var orphan in orphans.Where(orphan => orphan.Key.Section == section))
                    text.AppendLine($"{orphan.Key.Key} = {orphan.Value}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        static string Format(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        static object Parse(string text, Type type, object fallback)
        {
            // Convert.ChangeType cannot convert to an enum, so such a setting throws here instead
            // of falling back. BepInEx reads values through its TomlTypeConverter, which supports
            // enums.
            try { return type == typeof(string) ? text : Convert.ChangeType(text, type, CultureInfo.InvariantCulture); }
            catch (FormatException) { return fallback; }
        }
    }
}
