// Stand-in for BepInEx's configuration entries (BepInEx.Configuration), written from the add-ons' calls.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    /// <summary>One bound setting of a ConfigFile, seen without its type.</summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Takes a value read from the file; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try { parsed = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { return; }
            BoxedValue = parsed;
        }

        /// <summary>The value the acceptable-value rule allows for the given one.</summary>
        protected object ClampValue(object value) => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);
    }

    /// <summary>A typed setting: setting Value raises SettingChanged and, with SaveOnConfigSet, saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        public ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _typedValue = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                T clamped = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, clamped)) return;
                _typedValue = clamped;
                if (!ConfigFile.Loading)
                {
                    if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                    SettingChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
