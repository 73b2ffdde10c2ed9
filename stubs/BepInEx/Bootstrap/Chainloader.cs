// Stand-in for BepInEx's Chainloader (BepInEx.Bootstrap), written from the add-ons' calls: finds, orders and starts plugins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

        /// <summary>The loaded plugins by GUID; a plugin is added just before its component is created.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The GameObject every plugin is a component of.</summary>
        public static GameObject ManagerObject { get; private set; }

        public static IEnumerable<BepInDependency> DependenciesOf(Type pluginType) =>
            pluginType.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToList();

        /// <summary>
        /// Host door: loads the BaseUnityPlugin classes carrying BepInPlugin found in the given
        /// assemblies. Plugins run in GUID order, each after the plugins it depends on; one whose
        /// hard dependency is not loaded is refused with a log line. Each loaded plugin becomes a
        /// component of ManagerObject, so its Awake runs then.
        /// </summary>
        public static void Start(params Assembly[] assemblies)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            var found = new Dictionary<string, (PluginInfo Info, Type Type)>();
            foreach (var type in assemblies.Distinct().SelectMany(a => a.GetTypes()))
            {
                var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (metadata == null || type.IsAbstract || !type.IsSubclassOf(typeof(BaseUnityPlugin))) continue;
                if (PluginInfos.ContainsKey(metadata.GUID) || found.ContainsKey(metadata.GUID))
                {
                    Log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}]: a plugin with GUID {metadata.GUID} is already present");
                    continue;
                }
                found[metadata.GUID] = (new PluginInfo { Metadata = metadata, Dependencies = DependenciesOf(type), Location = type.Assembly.Location }, type);
            }

            var order = new List<string>();
            var visited = new HashSet<string>();
            void Visit(string guid)
            {
                if (!visited.Add(guid)) return;
                foreach (var dependency in found[guid].Info.Dependencies.Select(d => d.DependencyGUID).OrderBy(g => g, StringComparer.Ordinal))
                    if (found.ContainsKey(dependency)) Visit(dependency);
                order.Add(guid);
            }
            foreach (var guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            foreach (var guid in order)
            {
                var (info, type) = found[guid];
                var missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
                catch (Exception exception)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError($"Error loading [{info}]: {(exception as TargetInvocationException)?.InnerException ?? exception}");
                }
            }
        }
    }
}
