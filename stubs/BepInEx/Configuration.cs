// Stand-in of BepInEx 5's configuration for running the plug-in here: ConfigFile.Bind reads and writes
// a real .cfg text file in BepInEx's layout ([Section], "## description", "Key = Value"), saving on
// Bind and whenever a Value is set; KeyboardShortcut is kept as "F8" or "F8 + LeftShift" and read
// through UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of a setting.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrEmpty(section)) throw new ArgumentException("Section can't be empty", nameof(section));
            if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key can't be empty", nameof(key));
            // This stub trims names and refuses only empty ones. BepInEx instead throws for a name
            // with leading or trailing whitespace or one that holds characters such as '=', '[' or
            // ']'.
            Section = section.Trim();
            Key = key.Trim();
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        }

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => Section.GetHashCode() ^ (Key.GetHashCode() * 397);

        public override string ToString() => Section + "." + Key;
    }

    /// <summary>A setting's description, written above it in the file.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description ?? string.Empty;
        }

        public string Description { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription(string.Empty);
    }

    /// <summary>A bound setting whose type is not known statically.</summary>
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        /// <summary>Sets the value from its text in the file; text that does not parse keeps the value.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                Logging.Logger.Write(Logging.LogLevel.Warning, "Config", "Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + e.Message + "; Value: " + value);
            }
        }

        internal void WriteDescription(StringBuilder writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                writer.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            }
            writer.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            writer.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (SettingType.IsEnum)
            {
                writer.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            }
        }
    }

    /// <summary>A bound setting; setting Value saves the file (when ConfigFile.SaveOnConfigSet).</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _typedValue = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _typedValue; }
            set
            {
                // This stub has no acceptable-value ranges, so a value is stored as given. BepInEx
                // clamps it through the description's AcceptableValues before comparing.
                if (EqualityComparer<T>.Default.Equals(value, _typedValue))
                {
                    return;
                }
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    /// <summary>
    /// A .cfg file: the values read from it (kept as text until bound) and the bound entries. The file
    /// is read when made and saved on every Bind and on every change of a bound value.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphanedEntries = new Dictionary<ConfigDefinition, string>();
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;

        public ConfigFile(string configPath, bool saveOnInit)
            : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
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

        /// <summary>Save the file whenever a bound value changes.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public int Count => _entries.Count;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        public IEnumerable<ConfigDefinition> Keys => _entries.Keys.ToList();

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system. Supported types: string, bool, numbers, enums, KeyboardShortcut");
            }

            lock (_ioLock)
            {
                ConfigEntryBase existing;
                if (_entries.TryGetValue(configDefinition, out existing))
                {
                    ConfigEntry<T> typed = existing as ConfigEntry<T>;
                    if (typed == null)
                    {
                        throw new InvalidOperationException("The setting " + configDefinition + " is already bound with type " + existing.SettingType);
                    }
                    return typed;
                }

                ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                string storedValue;
                if (_orphanedEntries.TryGetValue(configDefinition, out storedValue))
                {
                    _orphanedEntries.Remove(configDefinition);
                    // Reading the stored value must not save half-bound state; Save follows anyway.
                    bool saveOnSet = SaveOnConfigSet;
                    SaveOnConfigSet = false;
                    try
                    {
                        entry.SetSerializedValue(storedValue);
                    }
                    finally
                    {
                        SaveOnConfigSet = saveOnSet;
                    }
                }
                Save();
                return entry;
            }
        }

        /// <summary>Re-reads the file: bound entries take its values, others are kept until bound.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                _orphanedEntries.Clear();
                string currentSection = string.Empty;
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        currentSection = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int equals = line.IndexOf('=');
                    if (equals < 0)
                    {
                        continue;
                    }
                    string key = line.Substring(0, equals).Trim();
                    string value = line.Substring(equals + 1).Trim();
                    if (key.Length == 0 || currentSection.Length == 0)
                    {
                        continue;
                    }
                    ConfigDefinition definition = new ConfigDefinition(currentSection, key);
                    ConfigEntryBase entry;
                    if (_entries.TryGetValue(definition, out entry))
                    {
                        bool saveOnSet = SaveOnConfigSet;
                        SaveOnConfigSet = false;
                        try
                        {
                            entry.SetSerializedValue(value);
                        }
                        finally
                        {
                            SaveOnConfigSet = saveOnSet;
                        }
                    }
                    else
                    {
                        _orphanedEntries[definition] = value;
                    }
                }
            }
        }

        /// <summary>Writes every bound and not-yet-bound setting, sections and keys in name order.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                StringBuilder writer = new StringBuilder();
                if (_ownerMetadata != null)
                {
                    writer.Append("## Settings file was created by plugin ").Append(_ownerMetadata.Name).Append(" v").Append(_ownerMetadata.Version).Append('\n');
                    writer.Append("## Plugin GUID: ").Append(_ownerMetadata.GUID).Append('\n');
                    writer.Append('\n');
                }

                var all = _entries.Select(pair => new { Key = pair.Key, Entry = pair.Value, Value = pair.Value.GetSerializedValue() })
                    .Concat(_orphanedEntries.Select(pair => new { Key = pair.Key, Entry = (ConfigEntryBase)null, Value = pair.Value }));
                foreach (var section in all.GroupBy(item => item.Key.Section).OrderBy(group => group.Key, StringComparer.Ordinal))
                {
                    writer.Append('[').Append(section.Key).Append("]\n");
                    foreach (var item in section.OrderBy(item => item.Key.Key, StringComparer.Ordinal))
                    {
                        writer.Append('\n');
                        item.Entry?.WriteDescription(writer);
                        writer.Append(item.Key.Key).Append(" = ").Append(item.Value).Append('\n');
                    }
                    writer.Append('\n');
                }

                File.WriteAllText(ConfigFilePath, writer.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
        }
    }

    /// <summary>Converts setting values to and from their text in the file (invariant culture).</summary>
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            // Only these types convert in this stub. BepInEx's TomlTypeConverter also has
            // converters for Unity types such as Color, Vector2, Vector3, Vector4 and Quaternion,
            // which this Bind refuses.
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut)
                || type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort)
                || type == typeof(int) || type == typeof(uint) || type == typeof(long) || type == typeof(ulong)
                || type == typeof(float) || type == typeof(double) || type == typeof(decimal);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Escape((string)value ?? string.Empty);
            }
            if (valueType == typeof(bool))
            {
                return ((bool)value) ? "true" : "false";
            }
            if (valueType == typeof(KeyboardShortcut))
            {
                return ((KeyboardShortcut)value).Serialize();
            }
            if (valueType.IsEnum)
            {
                return value.ToString();
            }
            if (CanConvert(valueType))
            {
                return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            }
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Unescape(value);
            }
            if (valueType == typeof(bool))
            {
                return bool.Parse(value);
            }
            if (valueType == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(value);
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }
            if (CanConvert(valueType))
            {
                return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            }
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
        }

        private static string Unescape(string text)
        {
            StringBuilder result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    result.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    default: result.Append(next); break;
                }
            }
            return result.ToString();
        }
    }

    /// <summary>
    /// A key with optional modifier keys, e.g. F8 or F8 + LeftShift. IsDown/IsPressed/IsUp ask
    /// UnityEngine.Input about the main key and require every modifier to be held.
    /// </summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            KeyCode[] keys = new KeyCode[1 + (modifiers == null ? 0 : modifiers.Length)];
            keys[0] = mainKey;
            if (modifiers != null)
            {
                Array.Copy(modifiers, 0, keys, 1, modifiers.Length);
            }
            if (mainKey == KeyCode.None && keys.Length > 1)
            {
                throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            }
            _allKeys = keys;
        }

        private KeyCode[] AllKeys => _allKeys ?? new KeyCode[] { KeyCode.None };

        public KeyCode MainKey => AllKeys[0];

        public IEnumerable<KeyCode> Modifiers => AllKeys.Skip(1);

        /// <summary>True in the frame the main key went down while every modifier is held.</summary>
        public bool IsDown()
        {
            KeyCode mainKey = MainKey;
            return mainKey != KeyCode.None && Input.GetKeyDown(mainKey) && ModifiersHeld();
        }

        /// <summary>True while the main key and every modifier are held.</summary>
        public bool IsPressed()
        {
            KeyCode mainKey = MainKey;
            return mainKey != KeyCode.None && Input.GetKey(mainKey) && ModifiersHeld();
        }

        /// <summary>True in the frame the main key went up while every modifier is held.</summary>
        public bool IsUp()
        {
            KeyCode mainKey = MainKey;
            return mainKey != KeyCode.None && Input.GetKeyUp(mainKey) && ModifiersHeld();
        }

        /// <summary>
        /// This stub checks only that the shortcut's own modifiers are held and ignores other keys.
        /// BepInEx also requires the other keys of its modifier block list to be up.
        /// </summary>
        private bool ModifiersHeld()
        {
            KeyCode[] keys = AllKeys;
            for (int i = 1; i < keys.Length; i++)
            {
                if (!Input.GetKey(keys[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>"F8", "F8 + LeftShift"; empty text for no key.</summary>
        public string Serialize()
        {
            if (MainKey == KeyCode.None)
            {
                return string.Empty;
            }
            return string.Join(" + ", AllKeys.Select(key => key.ToString()).ToArray());
        }

        /// <summary>Reads "F8 + LeftShift"; text that names no key gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            if (string.IsNullOrEmpty(str) || str.Trim().Length == 0)
            {
                return Empty;
            }
            try
            {
                KeyCode[] parts = str.Split(new[] { '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true))
                    .ToArray();
                return new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                Logging.Logger.Write(Logging.LogLevel.Error, "Config", "Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override string ToString()
        {
            if (MainKey == KeyCode.None)
            {
                return "Not set";
            }
            return string.Join(" + ", AllKeys.Select(key => key.ToString()).ToArray());
        }

        public bool Equals(KeyboardShortcut other)
        {
            return AllKeys.SequenceEqual(other.AllKeys);
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && Equals(other);
        }

        public override int GetHashCode()
        {
            int hash = 17;
            foreach (KeyCode key in AllKeys)
            {
                hash = hash * 31 + (int)key;
            }
            return hash;
        }
    }
}
