// Stand-in for BepInEx, the plug-in host: plug-in metadata, logging, a config entry and the chainloader's start.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = new Version(version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        /// <summary>
        /// Both arguments are dropped in this stub. BepInEx keeps them as the dependency's GUID and
        /// minimum version.
        /// </summary>
        public BepInDependency(string guid, string minimumVersion)
        {
        }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; } = null!;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()!.Name);
        }

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public ConfigEntry(T value) => Value = value;

        public T Value { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static GameObject ManagerObject { get; private set; } = null!;

        // As at game start: every plug-in's metadata is known first, then each is added to the
        // manager object in the given order, so its Awake runs.
        public static void Start(params Type[] plugins)
        {
            PluginInfos.Clear();
            foreach (var plugin in plugins)
            {
                var metadata = plugin.GetCustomAttribute<BepInPlugin>()!;
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
            }
            ManagerObject = new GameObject();
            // Components are added in the order given, with no dependency sort or check. The real
            // chainloader orders plug-ins by their dependencies and skips any whose dependency is
            // missing.
            foreach (var plugin in plugins)
            {
                ManagerObject.AddComponent(plugin);
            }
        }
    }
}
