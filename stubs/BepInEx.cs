/*
 * Stand-in for BepInEx, the plugin loader: the plugin base class with its metadata, logger and
 * settings file, the plugin attributes, and a chainloader whose one call loads a plugin class as
 * the loader does (registered by GUID, added to a new game object, Awake run).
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
    /// <summary>
    /// Gives a plugin class its metadata, logger and settings file, and loads it onto a new game
    /// object registered by GUID.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos[metadata.GUID];
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(System.IO.Path.Combine("BepInEx", "config", metadata.GUID + ".cfg"), metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// BepInDependency attributes are never read here, unlike BepInEx's chainloader, which
        /// orders plugins by dependency and skips one whose hard dependency is missing.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            BepInPlugin metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            Console.WriteLine($"[Info   :   BepInEx] Loading [{metadata.Name} {metadata.Version}]");
            return (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(pluginType);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogDebug(object data)   => Log("Debug", data);
        public void LogInfo(object data)    => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data)   => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
