// Stands in for BepInEx's Chainloader: loads the plugins of the given DLLs, in dependency order, onto one manager GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        public static Dictionary<string, BaseUnityPlugin> Plugins { get; } = new Dictionary<string, BaseUnityPlugin>();

        /// <summary>
        /// Starts BepInEx for the game in <paramref name="gameRoot"/>. Again in the same process it
        /// replaces the manager, so the plugins start anew and read their config from disk.
        /// </summary>
        public static void Start(string gameRoot, IEnumerable<string> pluginDllPaths)
        {
            // BepInEx's Start takes no arguments and finds plugins by scanning its own plugins
            // folder; this stub loads only the DLLs it is handed.
            Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(gameRoot), "BepInEx");
            Directory.CreateDirectory(Paths.BepInExRootPath);
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), "");
            var log = new ManualLogSource("BepInEx");

            // BepInEx starts its chainloader once per process, but here a second call destroys the
            // manager and loads every plugin afresh.
            if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
            Plugins.Clear();
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);

            var found = new Dictionary<string, Type>();
            foreach (string path in pluginDllPaths)
                foreach (Type type in Assembly.LoadFrom(path).GetTypes())
                    if (type.IsSubclassOf(typeof(BaseUnityPlugin)) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() is BepInPlugin plugin)
                        found[plugin.GUID] = type;

            var order = new List<Type>();
            var seen = new HashSet<string>();
            void Visit(string guid)
            {
                if (!found.TryGetValue(guid, out Type type) || !seen.Add(guid)) return;
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>()) Visit(dependency.DependencyGUID);
                order.Add(type);
            }
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            foreach (Type type in order)
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                // Checks only that a dependency's GUID is loaded; any minimum version is ignored.
                string[] missing = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !Plugins.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    log.LogError($"Could not load [{info.Name} {info.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                try { Plugins[info.GUID] = (BaseUnityPlugin)ManagerObject.AddComponent(type); }
                catch (Exception e) { log.LogError($"Error loading [{info.Name} {info.Version}] : {e}"); }
            }
            log.LogInfo("Chainloader startup complete");
        }
    }
}
