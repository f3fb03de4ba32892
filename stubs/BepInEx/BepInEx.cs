// Stand-in for the BepInEx plugin loader: the plugin base and attributes, logging, HarmonyX's
// UnpatchSelf over Lib.Harmony, and the Chainloader that starts every plugin class it finds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Settings live in the config folder as GUID.cfg; the log source takes the plugin's name.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos[metadata.GUID];
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Chainloader.ConfigPath, metadata.GUID + ".cfg"), true);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class HarmonyExtensions
    {
        /// <summary>
        /// Removes only the patches made under this instance's id.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        internal static string ConfigPath = "";
        /// <summary>
        /// Loads every plugin class in the DLL, or in the DLLs under the folder, each on its own
        /// game object so that its Awake runs; settings go to the config folder.
        /// </summary>
        public static void Start(string plugins, string configFolder)
        {
            ConfigPath = configFolder;
            var files = File.Exists(plugins) ? new[] { plugins } : Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            foreach (var file in files)
                foreach (var type in Assembly.LoadFrom(file).GetTypes())
                    if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() is BepInPlugin metadata)
                    {
                        var info = PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = Path.GetFullPath(file) };
                        info.Instance = (BaseUnityPlugin)new GameObject(metadata.Name).AddComponent(type);
                    }
        }
    }
}
