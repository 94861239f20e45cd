// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Bootstrap): the plug-in attributes,
// BaseUnityPlugin with its logger and config file, the game's paths, and the chainloader that puts
// each plug-in on one kept GameObject in dependency order, refusing one whose hard dependency is
// missing.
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
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    /// <summary>The game folder is the host program's folder.</summary>
    public static class Paths
    {
        public static string GameRootPath => AppContext.BaseDirectory;
        public static string PluginPath => Path.Combine(GameRootPath, "BepInEx", "plugins");
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        public static readonly Dictionary<string, BaseUnityPlugin> Plugins = new Dictionary<string, BaseUnityPlugin>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every plug-in class in the assemblies.</summary>
        public static void Start(params Assembly[] assemblies)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            // Only the assemblies passed in are scanned here, whereas BepInEx's own
            // Chainloader.Start takes no arguments and finds plug-in assemblies in the plugins
            // folder itself.
            var pending = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            var known = new HashSet<string>(pending.Select(t => t.GetCustomAttribute<BepInPlugin>().GUID).Concat(Plugins.Keys));
            bool progress = true;
            while (pending.Count > 0 && progress)
            {
                progress = false;
                foreach (var type in pending.ToArray())
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    var hard = type.GetCustomAttributes<BepInDependency>()
                        .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0).Select(d => d.DependencyGUID).ToList();
                    var missing = hard.Where(g => !known.Contains(g)).ToList();
                    if (missing.Count > 0)
                    {
                        Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                        known.Remove(meta.GUID);
                        pending.Remove(type);
                        progress = true;
                        continue;
                    }
                    if (!hard.All(Plugins.ContainsKey)) continue;
                    pending.Remove(type);
                    progress = true;
                    Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                    Plugins[meta.GUID] = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
            }
        }
    }
}
