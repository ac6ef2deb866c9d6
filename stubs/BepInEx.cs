// Stand-in for the BepInEx plug-in loader: plug-in attributes, a load step that the host calls,
// config files kept in memory and written as text on Save, and a log to the console.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
        public string DependencyGUID { get; }
    }

    // The folder the config files go to; the host sets it.
    public static class Paths
    {
        /// <summary>
        /// The host can set this so config goes to a temporary folder; BepInEx itself fills in this
        /// path at startup and gives callers no setter.
        /// </summary>
        public static string ConfigPath { get; set; } = "config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // The loader's step: each plug-in type, in the order given, is added to one GameObject
        // (its Awake runs then) and registered under its GUID. Destroying the object unloads them.
        public static GameObject Load(params Type[] plugins)
        {
            PluginInfos.Clear();
            var manager = new GameObject("BepInEx_Manager");
            // Plug-ins are added in the given order and their BepInDependency attributes are never
            // read, unlike BepInEx, which sorts plug-ins by dependency and skips one whose hard
            // dependency is missing.
            foreach (Type type in plugins)
                PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID] = new PluginInfo { Instance = (BaseUnityPlugin)manager.AddComponent(type) };
            return manager;
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public abstract class ConfigEntryBase
    {
        private object _value;
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object value)
        { ConfigFile = file; Definition = definition; SettingType = type; _value = value; }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object BoxedValue
        {
            get { return _value; }
            set { _value = value; if (ConfigFile.SaveOnConfigSet) ConfigFile.Save(); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T value) : base(file, definition, typeof(T), value) { }
        public T Value { get { return (T)BoxedValue; } set { BoxedValue = value; } }
    }

    public sealed class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>
        /// Nothing is read from the file here, so values saved earlier never come back, unlike
        /// BepInEx, which loads an existing file when the ConfigFile is made.
        /// </summary>
        public ConfigFile(string path) { ConfigFilePath = path; }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigEntryBase this[ConfigDefinition key] { get { return _entries[key]; } }
        public bool ContainsKey(ConfigDefinition key) { return _entries.ContainsKey(key); }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue);
            _entries.Add(entry.Definition, entry);
            return entry;
        }

        // One "[Section]" line, then "Key = Value" lines, for each section.
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, _entries.Values.GroupBy(entry => entry.Definition.Section)
                .SelectMany(section => section.Select(entry => entry.Definition.Key + " = " + entry.BoxedValue).Prepend("[" + section.Key + "]")));
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() { return _entries.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _source;
        public ManualLogSource(string source) { _source = source; }
        public void LogWarning(object data) { Console.Error.WriteLine("[Warning: " + _source + "] " + data); }
        public void LogError(object data) { Console.Error.WriteLine("[Error: " + _source + "] " + data); }
    }
}
