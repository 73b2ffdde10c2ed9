// Stand-in door for the host program (the real game has no such class): starts and stops the world and
// network side of the game. Written from the add-ons' calls; not the game's code.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ValheimStandIn
{
    /// <summary>
    /// Sets up the world's systems (ZNet as a server, ZDOMan, ZRoutedRpc, ZNetScene with the given prefabs and
    /// the world's own ones, ZoneSystem, EnvMan, Game, Minimap, the console, the camera and the ground's
    /// heightmap) and opens the world from its save under the data folder (worlds/NAME.db), so its objects
    /// and global keys come back after a restart.
    /// </summary>
    public static class WorldSession
    {
        static GameObject s_root;
        static GameObject s_camera;
        static GameObject s_prefabs;

        public static GameObject Root => s_root;

        public static void Start(string dataFolder, string worldName, IEnumerable<GameObject> prefabs)
        {
            // The game's sea lies at height 30 (ZoneSystem.m_waterLevel); the land rises 10 m above it.
            EngineLoop.GroundHeight = 40f;
            new ZDOMan();
            new ZRoutedRpc();
            s_root = new GameObject("_NetScene");
            s_root.SetActive(false);
            s_root.AddComponent<ZNet>();
            ZNetScene scene = s_root.AddComponent<ZNetScene>();
            scene.m_prefabs.AddRange(prefabs ?? Enumerable.Empty<GameObject>());
            scene.m_prefabs.AddRange(WorldPrefabs());
            s_root.AddComponent<ZoneSystem>();
            s_root.AddComponent<EnvMan>();
            s_root.AddComponent<Game>();
            s_root.AddComponent<Minimap>();
            s_root.AddComponent<MonoUpdaters>();
            s_root.AddComponent<Console>();
            s_root.SetActive(true);
            s_camera = new GameObject("_GameCamera");
            s_camera.AddComponent<Camera>();
            s_camera.AddComponent<GameCamera>();
            GameObject ground = EngineLoop.Ground;
            if (ground != null && ground.GetComponent<Heightmap>() == null) ground.AddComponent<Heightmap>();
            ZNet.instance.LoadWorld(worldName, Path.Combine(dataFolder, "worlds", worldName + ".db"));
        }

        public static void Save() => ZNet.instance?.SaveWorld();

        /// <summary>Saves the world, closes the network and takes the world's objects and systems down.</summary>
        public static void Stop()
        {
            Save();
            Network.Close();
            if (ZNetScene.instance != null)
                foreach (ZNetView view in ZNetScene.instance.m_instances.Values.ToList())
                    if (view != null) Object.DestroyImmediate(view.gameObject);
            foreach (GameObject go in new[] { s_camera, s_root, s_prefabs })
                if (go != null) Object.DestroyImmediate(go);
            s_root = s_camera = s_prefabs = null;
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
        }

        /// <summary>The world's own network prefabs: the terrain edits' holder and the dungeon.</summary>
        static IEnumerable<GameObject> WorldPrefabs()
        {
            s_prefabs = new GameObject("_WorldPrefabs");
            s_prefabs.SetActive(false);
            yield return Prefab(TerrainComp.PrefabName, typeof(TerrainComp));
            yield return Prefab(DungeonGenerator.HolePrefab, typeof(DungeonGenerator));
        }

        static GameObject Prefab(string name, System.Type component)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(s_prefabs.transform, false);
            prefab.AddComponent<ZNetView>().m_persistent = true;
            prefab.AddComponent(component);
            return prefab;
        }
    }
}
