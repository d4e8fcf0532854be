// Stand-in for BepInEx 5's Chainloader. Host-driving: Load(pluginTypes) loads the given plug-in types
// as BepInEx would: sorted so each comes after its dependencies (soft ones only order; a missing hard
// one skips the plug-in with an error), on one "BepInEx_Manager" object, each listed in PluginInfos
// just before its component is added, so its Awake sees the plug-ins loaded before it.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        // A new manager (none yet, or the last one destroyed) starts the list afresh; otherwise the
        // types join the plug-ins already loaded.
        public static void Load(params Type[] pluginTypes)
        {
            if (ManagerObject == null)
            {
                PluginInfos.Clear();
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            var byGuid = new Dictionary<string, (Type type, PluginInfo info)>();
            foreach (Type type in pluginTypes)
            {
                BepInPlugin metadata = BaseUnityPlugin.MetadataOf(type);
                if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    Log.LogWarning($"Skipping type [{type.FullName}] as it is not a BepInEx plugin");
                    continue;
                }
                if (byGuid.ContainsKey(metadata.GUID) || PluginInfos.ContainsKey(metadata.GUID))
                {
                    Log.LogWarning($"Skipping [{metadata.Name}] because a plugin with the GUID {metadata.GUID} is already loaded");
                    continue;
                }
                byGuid[metadata.GUID] = (type, BaseUnityPlugin.NewInfo(type, metadata));
            }

            Log.LogInfo($"{byGuid.Count} plugin{(byGuid.Count == 1 ? "" : "s")} to load");
            var skipped = new HashSet<string>();
            foreach (string guid in Sorted(byGuid))
            {
                (Type type, PluginInfo info) = byGuid[guid];
                List<string> missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    .Select(d => d.DependencyGUID)
                    .Where(g => !PluginInfos.ContainsKey(g) || skipped.Contains(g))
                    .ToList();
                if (missing.Count > 0)
                {
                    skipped.Add(guid);
                    Log.LogError($"Could not load [{info}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[guid] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    skipped.Add(guid);
                    Log.LogError($"Error loading [{info}] : {e.Message}");
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        // Depth first, in the order given: each plug-in after the ones it depends on (hard or soft)
        // among those being loaded. A cycle is broken where it closes.
        static List<string> Sorted(Dictionary<string, (Type type, PluginInfo info)> byGuid)
        {
            var order = new List<string>();
            var state = new Dictionary<string, bool>(); // false: visiting, true: done
            void Visit(string guid)
            {
                if (state.TryGetValue(guid, out bool done))
                {
                    if (!done) Log.LogError($"Cyclic dependency involving {guid}");
                    return;
                }
                state[guid] = false;
                foreach (BepInDependency d in byGuid[guid].info.Dependencies)
                    if (byGuid.ContainsKey(d.DependencyGUID)) Visit(d.DependencyGUID);
                state[guid] = true;
                order.Add(guid);
            }
            foreach (string guid in byGuid.Keys) Visit(guid);
            return order;
        }
    }
}
