/*
 * Stand-in for BepInEx 5, the mod loader, which needs the game to run: the plugin attribute and
 * base class, settings held in memory, a logger that writes to the console, and a Chainloader
 * that loads the plugins of one dll.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        // The path of the plugin's dll.
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// The Chainloader has registered the plugin's info before it makes the plugin.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = Chainloader.PluginInfos[meta.GUID];
            Info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile();
        }

        public PluginInfo Info { get; private set; }
        protected ManualLogSource Logger { get; private set; }
        public ConfigFile Config { get; private set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Registers each [BepInPlugin] class of the dll at path under its GUID and adds it to a
        /// new GameObject, which runs its Awake. Gives how many plugins it started.
        /// </summary>
        public static int LoadPlugins(string path)
        {
            int n = 0;
            foreach (Type t in Assembly.LoadFrom(path).GetTypes())
            {
                BepInPlugin meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t))
                {
                    continue;
                }
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = path };
                new GameObject(meta.Name).AddComponent(t);
                n++;
            }
            return n;
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// Settings held in memory, by section and key.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry;
            if (!TryGetEntry(section, key, out entry))
            {
                entry = new ConfigEntry<T> { Value = defaultValue };
                entries[section + "/" + key] = entry;
            }
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            object found;
            entries.TryGetValue(section + "/" + key, out found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }
    }

    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; private set; }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info: " + SourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning: " + SourceName + "] " + data);
        }
    }
}
