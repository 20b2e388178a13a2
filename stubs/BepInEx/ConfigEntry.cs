// Stand-in for the mod loader (BepInEx): config entries, their definitions, descriptions and value limits.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // Only null is refused here; BepInEx also throws on section or key names with leading
            // or trailing whitespace or with characters such as =, a line break, a tab, quotes or
            // square brackets.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes empty text in this stub, where BepInEx throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        // Get-only: the project writes the compiler's backing field by reflection to change it.
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    // The values a setting may take; a value outside them is brought inside.
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);

        // The "# Acceptable ..." comment line written above the entry.
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds are accepted here, while BepInEx throws unless minValue is strictly
            // below maxValue, and also throws on null bounds.
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("maxValue is below minValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            if (MaxValue.CompareTo(value) < 0)
            {
                return MaxValue;
            }
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigValueText.ToText(MinValue, typeof(T)) + " to " + ConfigValueText.ToText(MaxValue, typeof(T));
        }
    }

    public abstract partial class ConfigEntryBase
    {
        public static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            // This stub doesn't check that the description's AcceptableValues are for SettingType,
            // which BepInEx checks, throwing an ArgumentException.
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigValueText.ToText(BoxedValue, SettingType);

        // Text that can't be read as the setting's type leaves the value as it is (with a warning).
        public void SetSerializedValue(string value)
        {
            object read;
            try
            {
                read = ConfigValueText.ToValue(value, SettingType);
            }
            catch (Exception e)
            {
                Log.LogWarning("Config value of setting \"" + Definition + "\" could not be read and will be ignored: " + e.Message + " (" + value + ")");
                return;
            }
            BoxedValue = read;
        }

        // The comment lines written above "Key = value".
        public void WriteComments(StringBuilder sb)
        {
            string text = Description.Description;
            if (!string.IsNullOrEmpty(text))
            {
                foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
                {
                    sb.Append("## ").Append(line).Append('\n');
                }
            }
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(ConfigValueText.ToText(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null)
            {
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            }
            else if (SettingType.IsEnum)
            {
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                {
                    sb.Append("# Multiple values can be set at the same time by separating them with , (e.g. ")
                        .Append(string.Join(", ", Enum.GetNames(SettingType).Take(2))).Append(")\n");
                }
            }
        }

        protected object Clamp(object value)
        {
            AcceptableValueBase limits = Description.AcceptableValues;
            return limits != null ? limits.Clamp(value) : value;
        }
    }

    public partial class ConfigEntry<T>
    {
        private T m_value;

        public ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            m_value = (T)Clamp(defaultValue);
        }

        // Raised when Value changes (sender: this entry); the file's SettingChanged follows.
        public event EventHandler SettingChanged;

        public T Value
        {
            get { return m_value; }
            set
            {
                T clamped = (T)Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, m_value))
                {
                    return;
                }
                m_value = clamped;
                // In BepInEx this event is raised from the file's SettingChanged, with its
                // SettingChangedEventArgs, after handlers added to the file before the entry was
                // made; here it comes first, with EventArgs.Empty.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile?.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
