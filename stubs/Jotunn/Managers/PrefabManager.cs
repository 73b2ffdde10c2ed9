// Stand-in for Jotunn's PrefabManager (Jotunn.Managers), written from the add-ons' calls.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>Finds prefabs by name (added custom ones first, then ZNetScene, then ObjectDB) and clones them.</summary>
    public class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance => _instance ?? (_instance = new PrefabManager());

        /// <summary>Raised when the game's prefabs are loaded; custom items are made in its handlers.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (_prefabs.TryGetValue(name, out var custom) && custom != null) return custom;
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null) found = ObjectDB.instance.GetItemPrefab(name);
            return found;
        }

        /// <summary>A copy of the named prefab under a new name, kept inactive like the game's prefabs.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Main.Log.LogError($"Cannot clone {name}: prefab {baseName} not found");
                return null;
            }
            if (_container == null)
            {
                _container = new GameObject("JotunnPrefabs");
                _container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_container);
            }
            GameObject clone = UnityEngine.Object.Instantiate(source, _container.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>Makes a custom prefab (an added item) findable by GetPrefab.</summary>
        public void AddPrefab(GameObject prefab) => _prefabs[prefab.name] = prefab;

        public void RaiseVanillaPrefabsAvailable() => Main.SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
    }
}
