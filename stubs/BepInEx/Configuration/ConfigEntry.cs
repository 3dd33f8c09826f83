// Stand-in for BepInEx 5's ConfigEntryBase and ConfigEntry<T>: one bound setting with change events.
using System;
using System.Collections.Generic;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The untyped view, so the file can save entries of any type and the host can set one from text.
    /// </summary>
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

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return ValueText.Serialize(BoxedValue);
        }

        /// <summary>
        /// Text that does not parse as the setting's type is refused with an exception.
        /// </summary>
        public void SetSerializedValue(string value)
        {
            if (!ValueText.TryParse(value, SettingType, out object parsed))
            {
                throw new FormatException($"\"{value}\" is not a valid {SettingType.Name} for {Definition}.");
            }

            BoxedValue = parsed;
        }

        /// <summary>
        /// Applies the description's AcceptableValue (range clamping) to a new value.
        /// </summary>
        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        /// <summary>
        /// The comment block BepInEx writes above each `Key = value` line.
        /// </summary>
        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Replace("\r", string.Empty).Split('\n'))
                {
                    text.AppendLine("## " + line);
                }
            }

            text.AppendLine("# Setting type: " + SettingType.Name);
            text.AppendLine("# Default value: " + ValueText.Serialize(DefaultValue));
            if (Description.AcceptableValues != null)
            {
                text.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            }
        }
    }

    /// <summary>
    /// Value is the only typed member; its setter clamps, and on a real change saves and notifies.
    /// </summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T initialValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(initialValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get
            {
                return _value;
            }

            set
            {
                T clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_value, clamped))
                {
                    return;
                }

                _value = clamped;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}
