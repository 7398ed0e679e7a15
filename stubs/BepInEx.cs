// Stand-in for the game's mod loader (BepInEx), which cannot be had here: plug-in base class and
// attributes, logging, the loader's folders and list of loaded plug-ins, and a configuration file
// that binds entries, reads and writes its .cfg text and raises SettingChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public System.Version Version { get; } = System.Version.Parse(Version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInIncompatibility(string IncompatibilityGUID) : Attribute
    {
        public string IncompatibilityGUID { get; } = IncompatibilityGUID;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess(string ProcessName) : Attribute { }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
        public string Location = "";
    }

    /// <summary>The loader's folders, under a root the host chooses.</summary>
    public static class Paths
    {
        /// <summary>
        /// The default root here is a BepInEx folder under the system temp directory, whereas the
        /// real loader places it under the game's folder.
        /// </summary>
        public static string BepInExRootPath { get; private set; } = Path.Combine(Path.GetTempPath(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        public static void SetRoot(string root) => BepInExRootPath = Path.GetFullPath(root);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in class without BepInPlugin falls back here to its type name for the log
            // source and the config file name, whereas BepInEx throws InvalidOperationException
            // for a BaseUnityPlugin that lacks the attribute.
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Nothing in this stub ever fills this dictionary, while BepInEx adds an entry for each
        /// plug-in it loads.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public sealed class ManualLogSource(string sourceName)
    {
        /// <summary>Every line logged by any source, for the host to read.</summary>
        public static readonly List<string> Written = new();
        public static bool Echo = true;
        public string SourceName { get; } = sourceName;

        public void Log(LogLevel level, object data)
        {
            // BepInEx hands each message to its registered log listeners through LogEvent, while
            // this stub formats the line itself, keeps it in Written and copies it to standard
            // error while Echo is set.
            var line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Written) Written.Add(line);
            if (Echo) System.Console.Error.WriteLine(line);
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition(string section, string key) : IEquatable<ConfigDefinition>
    {
        public string Section { get; } = section;
        public string Key { get; } = key;
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        public static ConfigDescription Empty { get; } = new("");
        public string Description { get; } = description ?? "";
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
        public object[] Tags { get; } = tags ?? [];
    }

    public abstract class AcceptableValueBase(Type valueType)
    {
        public Type ValueType { get; } = valueType;
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase(typeof(T)) where T : IComparable
    {
        public T MinValue { get; } = minValue;
        public T MaxValue { get; } = maxValue;
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class AcceptableValueList<T>(params T[] acceptableValues) : AcceptableValueBase(typeof(T)) where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; } = acceptableValues;
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] keys;
        public static readonly KeyboardShortcut Empty = new();
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) => keys = [mainKey, .. modifiers];
        public KeyCode MainKey => keys is { Length: > 0 } ? keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => keys?.Skip(1) ?? [];

        public override string ToString() =>
            MainKey == KeyCode.None ? "" : string.Join(" + ", keys.Select(x => x.ToString()));

        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                var parsed = text.Split(['+', ' '], StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x, true)).ToArray();
                return parsed.Length == 0 ? Empty : new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
            }
            catch (ArgumentException) { return Empty; }
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && ToString() == other.ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }

    /// <summary>Text forms of setting values, as the .cfg file holds them.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(Vector2)) { var v = (Vector2)value; return string.Format(CultureInfo.InvariantCulture, "{{\"x\":{0},\"y\":{1}}}", v.x, v.y); }
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(string)) return (string)value ?? "";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type == typeof(Vector2))
            {
                var parts = text.Trim('{', '}').Split(',').Select(x => x.Split(':')).ToDictionary(
                    x => x[0].Trim().Trim('"'), x => float.Parse(x[1], CultureInfo.InvariantCulture));
                return new Vector2(parts["x"], parts["y"]);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// Unlike BepInEx, which throws ArgumentException for a setting type its TOML converter
        /// cannot handle or for AcceptableValues of a different type, this stub accepts any type
        /// and checks neither.
        /// </summary>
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

        /// <summary>Text that does not parse leaves the value as it was.</summary>
        public void SetSerializedValue(string value)
        {
            // BepInEx logs a warning for text it cannot parse and keeps the old value, while this
            // stub drops the error silently and lets exception types outside this list escape.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is KeyNotFoundException || e is IndexOutOfRangeException) { }
        }

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => value = (T)ClampValue(defaultValue);

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                var clamped = (T)ClampValue(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public sealed class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; } = changedSetting;
    }

    public sealed class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new();
        /// <summary>Values read from the file for entries not bound yet.</summary>
        readonly Dictionary<ConfigDefinition, string> orphans = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public IEnumerable<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);
        public IEnumerable<ConfigEntryBase> Entries => entries.Values;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, description);
            if (orphans.Remove(definition, out var text)) entry.SetSerializedValue(text);
            entries[definition] = entry;
            // The file is written here only if it already exists, so binding alone never creates
            // it, whereas BepInEx saves on every new bind while SaveOnConfigSet is set.
            if (SaveOnConfigSet && File.Exists(ConfigFilePath)) Save();
            return entry;
        }

        /// <summary>
        /// BepInEx clears its orphaned values before reading and raises ConfigReloaded afterwards,
        /// while this stub keeps earlier orphans and raises no reload event.
        /// </summary>
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
                var parts = line.Split('=', 2);
                if (parts.Length != 2) continue;
                var definition = new ConfigDefinition(section, parts[0].Trim());
                if (entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(parts[1].Trim());
                else orphans[definition] = parts[1].Trim();
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in entries.Values.GroupBy(x => x.Definition.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n");
                foreach (var entry in group)
                {
                    text.Append('\n');
                    if (entry.Description.Description.Length > 0) text.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                    if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                }
                text.Append('\n');
            }
            foreach (var orphan in orphans) text.Append('[').Append(orphan.Key.Section).Append("]\n").Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append("\n\n");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }
}
