// Stand-in for BepInEx (Configuration: ConfigEntry, ConfigDefinition, ConfigDescription): plain working replacement, not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of a setting.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// BepInEx's constructor also rejects a section or key that holds invalid characters; this
        /// stub stores both as given.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }

        public ConfigDescription(string description)
        {
            Description = description ?? "";
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>Raised after the value changed (and the file was saved).</summary>
        public event EventHandler SettingChanged;

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        protected void OnSettingChanged()
        {
            ConfigFile.OnSettingChanged();
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        // "## description" (one line per description line), setting type and default value.
        internal void WriteDescription(StringBuilder sb)
        {
            if (Description.Description.Length > 0)
                sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + TomlText.Format(DefaultValue, SettingType));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        /// <summary>Setting a different value saves the file and raises SettingChanged.</summary>
        public T Value
        {
            get => _value;
            set
            {
                // Unlike BepInEx, no acceptable-value range clamps the new value before this
                // comparison, since the stub's ConfigDescription holds only the text.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        // The value read from the file at Bind: no save, no event.
        internal void SetInitial(T value) => _value = value;
    }

    /// <summary>Text form of the supported setting types (bool, int, float, string), culture-invariant.</summary>
    internal static class TomlText
    {
        /// <summary>
        /// This stub converts only these four types, while BepInEx's TomlTypeConverter also handles
        /// enums, doubles, longs and more, so a setting of another type has no text form here.
        /// </summary>
        internal static bool Supports(Type t) => t == typeof(bool) || t == typeof(int) || t == typeof(float) || t == typeof(string);

        internal static string Format(object value, Type t)
        {
            if (t == typeof(bool)) return (bool)value ? "true" : "false";
            if (t == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (t == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            return (string)value ?? "";
        }

        internal static object Parse(string text, Type t)
        {
            if (t == typeof(bool)) return bool.Parse(text);
            if (t == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (t == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            return text;
        }
    }
}
