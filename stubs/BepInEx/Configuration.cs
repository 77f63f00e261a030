// Stand-in for the BepInEx loader's configuration: a ConfigFile that really reads and writes its
// file ("[Section]", "# " description lines, "Key = value"), entries with change events and
// ranges, the value converter and keyboard shortcuts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are stored unchecked; BepInEx's ConfigDefinition throws an
        /// ArgumentException for names with leading or trailing spaces or characters such as '=' or
        /// '['.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription
    {
        public static readonly ConfigDescription Empty = new ConfigDescription("", null);

        public ConfigDescription(string description, AcceptableValueBase acceptableValues)
        {
            // A null description becomes empty text here; BepInEx's ConfigDescription throws an
            // ArgumentNullException for it.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract bool IsValid(object value);
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }
        public override bool IsValid(object value) => value is T v && v.CompareTo(MinValue) >= 0 && v.CompareTo(MaxValue) <= 0;

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Text that does not convert leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            // Only format, argument and overflow errors are caught, and silently; BepInEx catches
            // any exception here and logs a warning naming the setting and the rejected text.
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        /// <summary>A set value is clamped to the range, raises SettingChanged and saves when SaveOnConfigSet is on.</summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                // SettingChanged and the save run on every set, even when the clamped value equals
                // the current one; BepInEx's setter returns early in that case.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        /// <summary>Values read from the file that nothing has bound; saving keeps them.</summary>
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            // This saves even after reading an existing file; BepInEx's ConfigFile saves on
            // creation only when the file does not exist yet.
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>Returns the entry bound under this definition, or binds one, taking the value read from the file.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription)
        {
            foreach (ConfigEntryBase existing in _entries)
            {
                if (existing.Definition.Equals(configDefinition)) return (ConfigEntry<T>)existing;
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries.Add(entry);
            // Binding never writes the file and accepts any T; BepInEx's Bind throws an
            // ArgumentException for a type without a converter and saves after adding the entry
            // when SaveOnConfigSet is on.
            if (_orphans.Remove(configDefinition, out string saved)) Quietly(() => entry.SetSerializedValue(saved));
            return entry;
        }

        public bool Remove(ConfigDefinition key) => _entries.RemoveAll(entry => entry.Definition.Equals(key)) > 0;

        /// <summary>Reads the file again: bound entries take its values, other keys are kept as read.</summary>
        public void Reload()
        {
            _orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0) _orphans[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
            foreach (ConfigEntryBase entry in _entries)
            {
                if (_orphans.Remove(entry.Definition, out string saved)) Quietly(() => entry.SetSerializedValue(saved));
            }
        }

        /// <summary>Writes every section, its entries in bind order and then keys nothing bound.</summary>
        public void Save()
        {
            List<string> lines = new List<string>();
            IEnumerable<string> sections = _entries.Select(entry => entry.Definition.Section)
                .Concat(_orphans.Keys.Select(key => key.Section)).Distinct().OrderBy(name => name, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                lines.Add("[" + section + "]");
                lines.Add("");
                foreach (ConfigEntryBase entry in _entries.Where(entry => entry.Definition.Section == section))
                {
                    foreach (string description in entry.Description.Description.Split('\n').Where(text => text.Length > 0))
                    {
                        // Reload skips these lines as comments; BepInEx writes descriptions after
                        // "## " and adds "# Setting type:" and "# Default value:" lines instead.
                        lines.Add("# " + description);
                    }
                    lines.Add("# Default: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                    lines.Add(entry.Definition.Key + " = " + entry.GetSerializedValue());
                    lines.Add("");
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in _orphans.Where(pair => pair.Key.Section == section))
                {
                    lines.Add(orphan.Key.Key + " = " + orphan.Value);
                    lines.Add("");
                }
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllLines(ConfigFilePath, lines);
        }

        /// <summary>Values loaded from the file do not save it again.</summary>
        private void Quietly(Action load)
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                load();
            }
            finally
            {
                SaveOnConfigSet = save;
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() =>
            _entries.Select(entry => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(entry.Definition, entry)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            switch (value)
            {
                case float number:
                    return number.ToString(CultureInfo.InvariantCulture);
                case bool flag:
                    return flag ? "true" : "false";
                case int integer:
                    return integer.ToString(CultureInfo.InvariantCulture);
                case KeyboardShortcut shortcut:
                    return shortcut.Serialize();
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(int)) return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(string)) return value;
            // Only these types convert; BepInEx also converts the other number types and Unity
            // types such as Vector3 and Color, and throws an InvalidOperationException for a type
            // it cannot convert.
            throw new ArgumentException("No converter for " + valueType);
        }
    }

    /// <summary>A main key with modifiers held, written as "F1 + LeftShift", or "None".</summary>
    public readonly struct KeyboardShortcut
    {
        private static readonly KeyCode[] ModifierKeys =
            { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>Text that names no key gives no main key.</summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            List<KeyCode> keys = new List<KeyCode>();
            foreach (string part in text.Split('+'))
            {
                if (!Enum.TryParse(part.Trim(), true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key) || char.IsDigit(part.Trim()[0]))
                {
                    return Empty;
                }
                keys.Add(key);
            }
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        /// <summary>The main key went down this frame, its modifiers are held and no other modifier is.</summary>
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey)) return false;
            foreach (KeyCode modifier in ModifierKeys)
            {
                if (Input.GetKey(modifier) != Modifiers.Contains(modifier)) return false;
            }
            return true;
        }
    }
}
