// Stand-in for the game's class (assembly_valheim), written from the add-ons' calls; not the game's code.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The ground's height field: one, on the engine's ground object, covering the whole world.</summary>
public partial class Heightmap : MonoBehaviour
{
    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    void OnEnable() => s_heightmaps.Add(this);
    void OnDisable() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Count > 0 ? s_heightmaps[0] : null;

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap heightmap in s_heightmaps)
            if (!heightmaps.Contains(heightmap)) heightmaps.Add(heightmap);
    }

    public float GetLava(Vector3 worldPos) => 0f;

    /// <summary>The network object that keeps this ground's edits, made when first needed.</summary>
    public TerrainComp GetAndCreateTerrainCompiler()
    {
        if (TerrainComp.instance != null) return TerrainComp.instance;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(TerrainComp.PrefabName) : null;
        if (prefab == null) return null;
        GameObject go = Instantiate(prefab, Vector3.zero, Quaternion.identity);
        if (!go.activeSelf) go.SetActive(true);
        return go.GetComponent<TerrainComp>();
    }
}
