// Stand-in for the REPOLib mod: its table of registered network prefabs.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        static readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        /// <summary>What other mods call to register a prefab.</summary>
        public static void RegisterNetworkPrefab(string prefabId, GameObject prefab) => RegisterNetworkPrefabInternal(prefabId, prefab);

        static void RegisterNetworkPrefabInternal(string prefabId, GameObject prefab)
        {
            _prefabs[prefabId] = prefab;
        }
    }
}
