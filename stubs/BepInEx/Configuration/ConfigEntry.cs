// Stands in for BepInEx's ConfigEntryBase and ConfigEntry<T>: one bound setting; changing its value saves the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        private protected readonly ConfigFile _file;
        private readonly Type _type;
        private readonly ConfigDescription _description;

        private protected ConfigEntryBase(ConfigFile file, Type type, object defaultValue, ConfigDescription description)
        {
            _file = file;
            _type = type;
            _description = description;
            DefaultValue = defaultValue;
        }

        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>The value as the .cfg file holds it (invariant culture).</summary>
        public string GetSerializedValue() => Serialize(BoxedValue);

        /// <summary>Takes a value read from the file; one that does not parse leaves the setting as it is.</summary>
        internal void SetSerializedValue(string text)
        {
            // A value that does not parse is dropped silently here, where BepInEx logs a warning.
            try { BoxedValue = _type.IsEnum ? Enum.Parse(_type, text, true) : Convert.ChangeType(text, _type, CultureInfo.InvariantCulture); }
            catch (Exception) { }
        }

        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(_description?.Description))
                text.AppendLine("## " + _description.Description.Replace("\n", "\n## "));
            text.AppendLine("# Setting type: " + _type.Name).AppendLine("# Default value: " + Serialize(DefaultValue));
        }

        private static string Serialize(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
            : base(file, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                // BepInEx also clamps to acceptable values and raises SettingChanged; here a
                // changed value only saves the file.
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
