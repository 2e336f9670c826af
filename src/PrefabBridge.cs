/*
 * Copies the prefabs REPOLib keeps in its private static dictionary into RunManager's multiplayer
 * ResourceCache and singleplayer pool, reaching both pools by field name. Fill copies the whole
 * dictionary; it runs after LevelGenerator.Start and before PrefabsLoad and PrefabsLoadRemote.
 * AddOne copies a single prefab when REPOLib registers it. Put only fills missing or destroyed
 * entries, so repeated calls are harmless.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ApexBankingCompatPatch
{
    /// <summary>
    /// Since the Unity 6 update modded levels fail with "couldn't load prefab", because the prefabs
    /// REPOLib registers (NetworkPrefabs._prefabs) are not in the game's own prefab caches.
    /// This feeds them into RunManager's multiplayer and singleplayer prefab pools.
    /// </summary>
    internal static class PrefabBridge
    {
        /// <summary>
        /// Safe to call many times, because entries already present are left as they are.
        /// </summary>
        internal static void Fill()
        {
            if (!ApexBankingCompatPlugin.PrefabBridge.Value)
            {
                return;
            }

            var run = RunManager.instance;
            if (run == null)
            {
                return;
            }

            try
            {
                // Cached once the lookup succeeds; while REPOLib's type is absent, the lookup is
                // retried on every call.
                if (_repolibPrefabs == null)
                {
                    var type = AccessTools.TypeByName("REPOLib.Modules.NetworkPrefabs");
                    _repolibPrefabs = type != null ? AccessTools.Field(type, "_prefabs") : null;
                }

                // The field is static, so it is read with a null target and treated as a plain
                // IDictionary.
                var repolib = _repolibPrefabs != null ? _repolibPrefabs.GetValue(null) as IDictionary : null;
                var cache = Traverse.Create(run).Field("multiplayerPool").Field("ResourceCache")
                    .GetValue() as Dictionary<string, GameObject>;
                var single = Traverse.Create(run).Field("singleplayerPool")
                    .GetValue() as Dictionary<string, UnityEngine.Object>;

                // The REPOLib dictionary is required, but one pool is enough to proceed.
                if (repolib == null || (cache == null && single == null))
                {
                    // The flag limits this warning to once per session.
                    if (!_loggedMissing)
                    {
                        ApexBankingCompatPlugin.Log.LogWarning("[Bridge] REPOLib prefabs or game caches not found; bridge inactive.");
                    }
                    _loggedMissing = true;
                    return;
                }

                var added = 0;
                // Keys that are not strings and values that are not GameObjects become null, and
                // Put skips them.
                foreach (DictionaryEntry entry in repolib)
                {
                    if (Put(cache, single, entry.Key as string, entry.Value as GameObject))
                    {
                        added++;
                    }
                }

                // Logs only when the count changes. Example: a first Fill adds 12 and is logged; a
                // later Fill that adds 12 again stays silent.
                if (added > 0 && added != _lastAdded)
                {
                    ApexBankingCompatPlugin.Log.LogInfo($"[Bridge] Added {added} REPOLib prefabs to the game's prefab cache.");
                    _lastAdded = added;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so the game's own LevelGenerator method still
                // runs.
                ApexBankingCompatPlugin.Log.LogError($"[Bridge] {ex}");
            }
        }

        internal static void AddOne(string id, GameObject prefab)
        {
            if (!ApexBankingCompatPlugin.PrefabBridge.Value)
            {
                return;
            }

            var run = RunManager.instance;
            if (run == null)
            {
                return;
            }

            try
            {
                var cache = Traverse.Create(run).Field("multiplayerPool").Field("ResourceCache")
                    .GetValue() as Dictionary<string, GameObject>;
                var single = Traverse.Create(run).Field("singleplayerPool")
                    .GetValue() as Dictionary<string, UnityEngine.Object>;
                Put(cache, single, id, prefab);
            }
            catch (Exception ex)
            {
                ApexBankingCompatPlugin.Log.LogError($"[Bridge] {ex}");
            }
        }

        /// <summary>
        /// Returns true only for a new multiplayer cache entry; singleplayer fills are not counted.
        /// The null checks use Unity's overloaded equality, so destroyed objects are treated as
        /// missing.
        /// </summary>
        static bool Put(Dictionary<string, GameObject> cache, Dictionary<string, UnityEngine.Object> single, string id, GameObject prefab)
        {
            if (string.IsNullOrEmpty(id) || prefab == null)
            {
                return false;
            }

            var added = false;
            if (cache != null)
            {
                // keep existing entries; only fill missing or destroyed ones
                if (!cache.TryGetValue(id, out var existing) || existing == null)
                {
                    cache[id] = prefab;
                    added = true;
                }
            }

            if (single != null)
            {
                if (!single.TryGetValue(id, out var existingSingle) || existingSingle == null)
                {
                    single[id] = prefab;
                }
            }

            return added;
        }

        static FieldInfo _repolibPrefabs;
        static bool _loggedMissing;
        /// <summary>
        /// Starts at -1 so the first non-zero count is always logged.
        /// </summary>
        static int _lastAdded = -1;
    }

    /// <summary>Adds each prefab to the game's caches as soon as REPOLib registers it.</summary>
    [HarmonyPatch]
    static class PrefabBridgeRegisterPatch
    {
        /// <summary>
        /// Skips the patch when REPOLib or the method is absent, instead of letting Harmony fail on
        /// a null target.
        /// </summary>
        static bool Prepare() => TargetMethod() != null;
        static MethodBase TargetMethod()
        {
            var type = AccessTools.TypeByName("REPOLib.Modules.NetworkPrefabs");
            return type != null ? AccessTools.Method(type, "RegisterNetworkPrefabInternal", new[] { typeof(string), typeof(GameObject) }) : null;
        }

        /// <summary>
        /// Harmony binds these arguments by parameter name, so they must match the target's
        /// parameter names.
        /// </summary>
        static void Postfix(string prefabId, GameObject prefab)
        {
            PrefabBridge.AddOne(prefabId, prefab);
        }
    }

    [HarmonyPatch(typeof(LevelGenerator), "Start")]
    static class PrefabBridgeStartPatch
    {
        static void Postfix() => PrefabBridge.Fill();
    }

    /// <summary>
    /// A prefix, so the caches are filled before the game starts loading prefabs.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator), "PrefabsLoad")]
    static class PrefabBridgeLoadPatch
    {
        static void Prefix() => PrefabBridge.Fill();
    }

    [HarmonyPatch(typeof(LevelGenerator), "PrefabsLoadRemote")]
    static class PrefabBridgeLoadRemotePatch
    {
        static void Prefix() => PrefabBridge.Fill();
    }
}
