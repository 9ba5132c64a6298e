// Stand-in for BepInEx 5 (BepInEx.dll): plug-in attributes and base class, a configuration kept in memory under its
// file's path (so a restart in the same process reads what was set), console logging, and the chainloader that starts plug-ins the way the host does: in dependency order, each on a
// GameObject of its own, with its PluginInfo filled in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        public DependencyFlags Flags;
        public BepInDependency(string guid, DependencyFlags flags) { DependencyGUID = guid; Flags = flags; }
    }

    public class PluginInfo { public BepInPlugin Metadata; public BaseUnityPlugin Instance; }

    public static class Paths { public static string ConfigPath = "BepInEx/config"; }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Paths.ConfigPath + "/" + metadata.GUID + ".cfg");
            Logger = new ManualLogSource(metadata.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        /// <summary>Starts the given plug-in types, each after those of its dependencies that are among them.</summary>
        public static void Load(params Type[] pluginTypes)
        {
            var left = pluginTypes.ToList();
            while (left.Count > 0)
            {
                // Takes the first type with no dependency still waiting among the given types. A
                // dependency that is not among them is ignored, where BepInEx skips a plug-in
                // whose hard dependency is missing. A dependency cycle makes First throw here.
                var next = left.First(t => !t.GetCustomAttributes<BepInDependency>().Any(d => left.Any(o => o.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID)));
                left.Remove(next);
                var info = new PluginInfo { Metadata = next.GetCustomAttribute<BepInPlugin>() };
                PluginInfos[info.Metadata.GUID] = info;
                // Each plug-in gets a GameObject of its own, while BepInEx 5 adds every plug-in as
                // a component of its one manager object.
                info.Instance = (BaseUnityPlugin)new GameObject(info.Metadata.Name).AddComponent(next);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Each value set is saved under the file's path in memory, where the next Bind of that file finds it.</summary>
    public class ConfigFile
    {
        static readonly Dictionary<string, Dictionary<string, object>> files = new Dictionary<string, Dictionary<string, object>>();
        readonly Dictionary<string, object> saved;
        readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        public ConfigFile(string configPath) { if (!files.TryGetValue(configPath, out saved)) files[configPath] = saved = new Dictionary<string, object>(); }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var id = section + "\n" + key;
            if (entries.TryGetValue(id, out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T>(section, key, saved.TryGetValue(id, out var value) ? (T)value : defaultValue, description);
            entry.SettingChanged += (_, __) => saved[id] = entry.Value;
            entries[id] = entry;
            return entry;
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(section + "\n" + key, out var found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }
    }

    public abstract class ConfigEntryBase { public string Section, Key, Description; }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(string section, string key, T defaultValue, string description) { Section = section; Key = key; value = defaultValue; Description = description; }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set { if (EqualityComparer<T>.Default.Equals(this.value, value)) return; this.value = value; SettingChanged?.Invoke(this, EventArgs.Empty); }
        }
    }

    public readonly struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        /// <summary>
        /// Only the main key is checked, while a BepInEx shortcut can also carry modifier keys that
        /// must be held.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : MainKey.ToString();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string source;
        public ManualLogSource(string sourceName) { source = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        /// <summary>
        /// Writes straight to the console, while BepInEx passes each entry to its registered log
        /// listeners.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine("[" + level + ": " + source + "] " + data);
    }
}
