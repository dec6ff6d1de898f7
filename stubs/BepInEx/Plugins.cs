// Stand-in for the BepInEx plug-in loader: plug-in attributes, BaseUnityPlugin, paths and the
// Chainloader that creates the plug-ins of the given assemblies in dependency order.
using System;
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
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public Version MinimumVersion { get; }

        /// <summary>
        /// There are no DependencyFlags here, so every dependency is hard. In BepInEx a soft
        /// dependency only orders loading and never stops a plug-in from loading.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion = "0.0")
        {
            this.DependencyGUID = DependencyGUID;
            MinimumVersion = Version.Parse(MinimumDependencyVersion);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>Stand-in only: the game folder of this game instance.</summary>
        public static void SetGameRoot(string path) => GameRootPath = Path.GetFullPath(path);
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) ? info : new PluginInfo { Metadata = metadata };
            Info.Instance = this;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        /// <summary>
        /// Creates every plug-in class of the given assemblies on one kept-alive object, each after
        /// the plug-ins it depends on. A plug-in whose dependency is missing or too old is skipped
        /// with an error.
        /// </summary>
        public static void LoadPlugins(params Assembly[] assemblies)
        {
            // Plug-ins come only from the assemblies passed in; the BepInEx Chainloader instead
            // scans the DLLs in its plugins folder.
            var pending = assemblies.SelectMany(assembly => assembly.GetTypes())
                .Where(type => typeof(BaseUnityPlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            var manager = new GameObject("BepInEx_Manager") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(manager);
            while (pending.Count > 0)
            {
                var ready = pending.FirstOrDefault(type => type.GetCustomAttributes<BepInDependency>().All(dependency =>
                    PluginInfos.ContainsKey(dependency.DependencyGUID) || !pending.Any(other => other.GetCustomAttribute<BepInPlugin>().GUID == dependency.DependencyGUID)));
                ready ??= pending[0];
                pending.Remove(ready);
                var metadata = ready.GetCustomAttribute<BepInPlugin>();
                var missing = ready.GetCustomAttributes<BepInDependency>()
                    .Where(dependency => !PluginInfos.TryGetValue(dependency.DependencyGUID, out var found) || found.Metadata.Version < dependency.MinimumVersion)
                    .Select(dependency => $"{dependency.DependencyGUID} (v{dependency.MinimumVersion} or newer)").ToArray();
                if (missing.Length > 0)
                {
                    log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                try { manager.AddComponent(ready); }
                catch (Exception error)
                {
                    PluginInfos.Remove(metadata.GUID);
                    log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {error.InnerException ?? error}");
                }
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// Only three levels exist here, and each line goes straight to EngineLoop.Print. The
        /// BepInEx ManualLogSource also has Fatal, Message and Debug, and it sends lines to
        /// registered log listeners.
        /// </summary>
        void Log(string level, object data) => EngineLoop.Print($"[{level,-7}: {SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
