// Stand-in for BepInEx (plug-in loader): plug-in base class, plug-in attributes, paths and the
// Chainloader's plug-in table. The host loads plug-ins with Chainloader.Load.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // An unparsable version throws here; BepInEx stores null as the Version instead.
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = System.Version.Parse(MinimumDependencyVersion);
        }

        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        // The host points this at its own folder before loading plug-ins.
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) || info.Instance != null)
                info = new PluginInfo { Metadata = metadata };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        // Stand-in only: what the loader does for one plug-in type. Awake runs now (AddComponent),
        // Start at the first Engine.Frame.
        public static BaseUnityPlugin Load(Type pluginType)
        {
            // No BepInDependency check is made; BepInEx's Chainloader skips a plug-in whose
            // dependencies are missing or older than required.
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute.");
            if (PluginInfos.TryGetValue(metadata.GUID, out var loaded) && loaded.Instance)
                throw new InvalidOperationException("Plug-in " + metadata.GUID + " is already loaded.");
            var info = new PluginInfo { Metadata = metadata };
            PluginInfos[metadata.GUID] = info;
            var host = new GameObject(metadata.GUID);
            UnityEngine.Object.DontDestroyOnLoad(host);
            return (BaseUnityPlugin)host.AddComponent(pluginType);
        }
    }
}
