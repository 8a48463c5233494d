// Stand-in for the BepInEx mod loader's configuration: a ConfigFile that really writes and reads its
// .cfg file (sections, "## description" comments, "key = value" lines), entries raising SettingChanged,
// and KeyboardShortcut.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// This stub does not check section or key, unlike BepInEx, which throws on null and on
        /// characters such as '=', brackets or quotes.
        /// </summary>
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
            Tags = tags ?? Array.Empty<object>();
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    /// <summary>The add-on passes descriptions' acceptable values through but declares none.</summary>
    public abstract class AcceptableValueBase
    {
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception ex) { Logging.Logger.LogSource.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {ex.Message}; Value: {value}"); }
        }

        internal void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            m_value = defaultValue;
        }

        public T Value
        {
            get => m_value;
            set
            {
                // The new value is stored as given. BepInEx first clamps it with the description's
                // AcceptableValues, which this stub never does.
                if (Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin m_owner;
        private readonly object m_ioLock = new object();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigEntryBase this[ConfigDefinition key] => m_entries[key];
        public ICollection<ConfigDefinition> Keys => m_entries.Keys;


        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (m_ioLock)
            {
                if (m_entries.TryGetValue(definition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;
                ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                m_entries[definition] = entry;
                if (m_orphans.TryGetValue(definition, out string stored))
                {
                    entry.SetSerializedValue(stored);
                    m_orphans.Remove(definition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = m_entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        public void Reload()
        {
            lock (m_ioLock)
            {
                m_orphans.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#") || line.Length == 0) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    ConfigDefinition definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (m_entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        bool save = SaveOnConfigSet;
                        SaveOnConfigSet = false;
                        try { entry.SetSerializedValue(value); }
                        finally { SaveOnConfigSet = save; }
                    }
                    else m_orphans[definition] = value;
                }
            }
        }

        public void Save()
        {
            lock (m_ioLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                using StreamWriter writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
                if (m_owner != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
                    writer.WriteLine("## Plugin GUID: " + m_owner.GUID);
                    writer.WriteLine();
                }
                var all = m_entries.Select(e => (def: e.Key, entry: e.Value, value: e.Value.GetSerializedValue()))
                    .Concat(m_orphans.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
                foreach (var section in all.GroupBy(e => e.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var item in section)
                    {
                        writer.WriteLine();
                        item.entry?.WriteDescription(writer);
                        writer.WriteLine($"{item.def.Key} = {item.value}");
                    }
                    writer.WriteLine();
                }
            }
        }
    }

    /// <summary>
    /// Holds only the keys. The BepInEx struct also offers IsDown, IsPressed and IsUp and can be
    /// stored in a config file, and this stub has neither.
    /// </summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] m_keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            m_keys = new[] { mainKey }.Concat(modifiers ?? Array.Empty<KeyCode>()).ToArray();
        }

        public KeyCode MainKey => m_keys != null && m_keys.Length > 0 ? m_keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => m_keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// BepInEx also converts more types, KeyboardShortcut among them. Here Bind throws for any
        /// type outside this list, so a KeyboardShortcut setting cannot be bound.
        /// </summary>
        public static bool CanConvert(Type type)
            => type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(int) || type == typeof(float)
               || type == typeof(double) || type == typeof(long);

        public static string ConvertToString(object value, Type type)
        {
            switch (value)
            {
                case null: return "";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case bool b: return b ? "true" : "false";
                case IFormattable f when !type.IsEnum: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static object ConvertToValue(string value, Type type)
        {
            if (type == typeof(string)) return value.Replace("\\t", "\t").Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\\\", "\\");
            if (type == typeof(bool)) return bool.Parse(value);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
