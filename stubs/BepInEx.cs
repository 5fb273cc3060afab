// Stand-in for the BepInEx mod loader: the plugin attribute, the plugin base class with its
// logger and config file, and the chainloader's list of loaded plugins. Written from what src/ calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    /// <summary>A loaded plugin as the chainloader lists it.</summary>
    public class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
    }

    /// <summary>Sets up the logger and config file from the plugin's attribute, as BepInEx does before Awake.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", meta.GUID + ".cfg"), meta);
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Instance = this };
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plugins by GUID; the host adds the other plugins it says are installed.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error  ", data);

        private void Log(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public string Description { get; }
        public object AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, object acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section;
        public string Key;
        public ConfigDescription Description;
        public object DefaultValue;
        public abstract object BoxedValue { get; }
        public abstract void SetSerializedValue(string value);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigFile File;
        private T _value;

        /// <summary>
        /// Unlike BepInEx, this setter applies no AcceptableValues limit and raises no
        /// SettingChanged event. It also rewrites the file even when the new value equals the old
        /// one.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                File.Save();
            }
        }

        public override object BoxedValue => _value;

        public override void SetSerializedValue(string value)
        {
            _value = (T)ConfigFile.Parse(typeof(T), value);
        }
    }

    /// <summary>A .cfg file of sections and "Key = Value" lines; a value already in the file wins over the default.</summary>
    public class ConfigFile
    {
        private readonly string _path;
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();

        public string ConfigFilePath => _path;

        public ConfigFile(string path, BepInPlugin owner)
        {
            _path = path;
            _owner = owner;
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0) _stored[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (entry != null) return entry;
            entry = new ConfigEntry<T> { File = this, Section = section, Key = key, Description = configDescription, DefaultValue = defaultValue };
            entry.SetSerializedValue(Serialize(defaultValue));
            if (_stored.TryGetValue(section + "\n" + key, out string stored))
            {
                try { entry.SetSerializedValue(stored); }
                catch (Exception) { entry.SetSerializedValue(Serialize(defaultValue)); }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so a key read from the file that no Bind asks for is
        /// lost on the next save, and no "Acceptable values" line is written. BepInEx keeps such
        /// orphaned entries and writes that line.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using StreamWriter w = new StreamWriter(_path);
            w.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
            w.WriteLine("## Plugin GUID: " + _owner.GUID);
            foreach (IGrouping<string, ConfigEntryBase> group in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.WriteLine();
                w.WriteLine("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group)
                {
                    w.WriteLine();
                    w.WriteLine("## " + e.Description.Description);
                    w.WriteLine("# Setting type: " + e.BoxedValue.GetType().Name);
                    w.WriteLine("# Default value: " + Serialize(e.DefaultValue));
                    w.WriteLine(e.Key + " = " + Serialize(e.BoxedValue));
                }
            }
        }

        private static string Serialize(object value) => value is bool b ? (b ? "true" : "false") : value.ToString();

        /// <summary>
        /// Only enums and the types Convert.ChangeType handles can be read here. BepInEx's
        /// converter also reads types such as KeyboardShortcut and Vector3.
        /// </summary>
        internal static object Parse(Type type, string text)
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
