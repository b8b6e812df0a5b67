// Stand-in for BepInEx.dll (BepInEx 5): the plug-in base class, its attributes, Paths, config files and logging.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; private set; }
        public DependencyFlags Flags { get; private set; }
    }

    /// <summary>Folders of the game install; the game root is the working directory of the game process.</summary>
    public static partial class Paths
    {
        /// <summary>
        /// The root here is the process working directory, whereas BepInEx takes it from the game
        /// executable's folder.
        /// </summary>
        public static string GameRootPath { get { return Directory.GetCurrentDirectory(); } }
        public static string BepInExRootPath { get { return Path.Combine(GameRootPath, "BepInEx"); } }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }

    /// <summary>Base of every plug-in: the chainloader creates it with AddComponent; it carries its logger and config file.</summary>
    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A plug-in without BepInPlugin falls back to its type name here, whereas BepInEx
            // throws.
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta != null ? meta.GUID : GetType().Name) + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
    }
}

namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; private set; }

        public void LogDebug(object data) { Log("Debug", data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
        public void LogFatal(object data) { Log("Fatal", data); }

        private void Log(string level, object data)
        {
            // Messages go straight to the console, whereas BepInEx raises LogEvent to its
            // registered listeners.
            Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>One setting; Value is read from and saved to the owning .cfg file.</summary>
    public partial class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            _file = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
            _value = defaultValue;
        }

        public string Section { get; private set; }
        public string Key { get; private set; }
        public T DefaultValue { get; private set; }
        public string Description { get; private set; }

        public T Value
        {
            get { return _value; }
            // Every set saves, even when the value is unchanged, and raises no SettingChanged,
            // unlike BepInEx.
            set { _value = value; _file.Save(); }
        }

        internal void SetSerialized(string text)
        {
            // Enums and other types that Convert.ChangeType can't parse fall back to the default
            // here, unlike BepInEx.
            try { _value = (T)Convert.ChangeType(text.Trim(), typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
            catch { _value = DefaultValue; }
        }

        internal string Serialized()
        {
            return Convert.ToString(_value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A BepInEx .cfg file: [Section] headers, "## description" comments and "Key = Value" lines.</summary>
    public partial class ConfigFile
    {
        private readonly Dictionary<string, string> _orphans = new Dictionary<string, string>();
        private readonly List<object> _entries = new List<object>();
        private readonly List<string> _order = new List<string>();
        private readonly bool _saveOnInit;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            _saveOnInit = saveOnInit;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    _orphans[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; private set; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            string text;
            if (_orphans.TryGetValue(section + "." + key, out text)) entry.SetSerialized(text);
            // Binding the same section and key twice adds a second entry here, whereas BepInEx
            // returns the existing one.
            _entries.Add(entry);
            if (_saveOnInit) Save();
            return entry;
        }

        /// <summary>
        /// Only bound entries are written, so keys read from the file but never bound are lost,
        /// unlike BepInEx, which keeps orphaned entries.
        /// </summary>
        internal void Save()
        {
            var sb = new System.Text.StringBuilder();
            string section = null;
            var entries = new List<object>(_entries);
            entries.Sort((a, b) => string.CompareOrdinal(Prop(a, "Section"), Prop(b, "Section")));
            foreach (object e in entries)
            {
                string s = Prop(e, "Section");
                if (s != section) { sb.Append("[").Append(s).Append("]\n\n"); section = s; }
                sb.Append("## ").Append(Prop(e, "Description")).Append('\n');
                sb.Append(Prop(e, "Key")).Append(" = ").Append((string)e.GetType().GetMethod("Serialized", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(e, null)).Append("\n\n");
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static string Prop(object entry, string name)
        {
            return Convert.ToString(entry.GetType().GetProperty(name).GetValue(entry, null));
        }
    }
}
