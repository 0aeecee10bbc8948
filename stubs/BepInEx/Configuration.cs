// A small working replacement for BepInEx's configuration file, written from the plug-in's calls:
// entries bound under [section] and key, read from and written to the file, kept in their ranges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }

        public AcceptableValueBase? AcceptableValues { get; }

        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Takes any pair as given, whereas BepInEx's range throws when the minimum is not below
        /// the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public Type SettingType { get; }

        public ConfigDescription Description { get; }

        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(configFile, definition, typeof(T), description) => _typedValue = defaultValue;

        public event EventHandler? SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                T clamped = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value!);
                if (Equals(clamped, _typedValue))
                {
                    return;
                }

                _typedValue = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet)
                {
                    ConfigFile.Save();
                }
            }
        }

        public override object BoxedValue
        {
            get => Value!;
            set => Value = (T)value;
        }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for keys that are not bound yet.
        private readonly Dictionary<ConfigDefinition, string> _orphanedEntries = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out ConfigEntryBase? existing))
            {
                return (ConfigEntry<T>)existing;
            }

            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphanedEntries.Remove(definition, out string? text))
            {
                entry.BoxedValue = TomlTypeConverter.ConvertToValue(text, typeof(T));
            }

            if (SaveOnConfigSet)
            {
                Save();
            }

            return entry;
        }

        public void Reload()
        {
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                int split = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                }
                else if (!line.StartsWith('#') && split > 0)
                {
                    ConfigDefinition definition = new ConfigDefinition(section, line[..split].Trim());
                    string text = line[(split + 1)..].Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase? entry))
                    {
                        entry.BoxedValue = TomlTypeConverter.ConvertToValue(text, entry.SettingType);
                    }
                    else
                    {
                        _orphanedEntries[definition] = text;
                    }
                }
            }
        }

        /// <summary>
        /// Writes only bound entries, so values read for keys not yet bound are lost on save;
        /// BepInEx writes such orphaned entries back too.
        /// </summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.Values.GroupBy(entry => entry.Definition.Section))
            {
                text.AppendLine($"[{section.Key}]");
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine().AppendLine("## " + entry.Description.Description);
                    text.AppendLine($"{entry.Definition.Key} = {TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType)}");
                }

                text.AppendLine();
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            // Colours are written as comma-separated floats here and parsed back the same way,
            // whereas BepInEx uses a hex RRGGBBAA string.
            if (value is Color c)
            {
                return string.Join(", ", new[] { c.r, c.g, c.b, c.a }.Select(part => part.ToString(CultureInfo.InvariantCulture)));
            }

            // Booleans come out as True or False here, where BepInEx writes lowercase; both forms
            // parse back.
            return Convert.ToString(value, CultureInfo.InvariantCulture)!;
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }

            if (valueType == typeof(Color))
            {
                float[] c = value.Split(',').Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
                return new Color(c[0], c[1], c[2], c[3]);
            }

            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
