// Stand-in for the game's class (assembly_valheim), written from the add-ons' calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>The world's terrain heights: the engine's flat ground, with nothing generated on it.</summary>
public partial class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();

    /// <summary>The generated height at a point, before terrain edits.</summary>
    public float GetHeight(float wx, float wz) => EngineLoop.GroundHeight;
}

/// <summary>
/// The world's ground (the generated height plus terrain edits), its water level, named locations and
/// the global keys, which the server keeps and hands to every client.
/// </summary>
public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel;
    readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Vector3> m_locationIcons = new Dictionary<string, Vector3>();

    void Awake()
    {
        instance = this;
        m_waterLevel = EngineLoop.GroundHeight - 10f;
        m_locationIcons["StartTemple"] = new Vector3(0f, EngineLoop.GroundHeight, 0f);
    }

    void Start()
    {
        if (ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Register<string>("SetGlobalKey", (sender, key) => { if (ZNet.instance == null || ZNet.instance.IsServer()) SetGlobalKey(key); });
        ZRoutedRpc.instance.Register<ZPackage>("GlobalKeys", (sender, pkg) =>
        {
            if (ZNet.instance != null && ZNet.instance.IsServer()) return;
            var keys = new List<string>();
            for (int i = pkg.ReadInt(); i > 0; i--) keys.Add(pkg.ReadString());
            SetGlobalKeys(keys);
        });
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public float GetGroundHeight(Vector3 p)
    {
        float height = WorldGenerator.instance.GetHeight(p.x, p.z);
        return height + TerrainComp.GetGroundDelta(p);
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        return true;
    }

    /// <summary>The first solid surface below a point (a floor, a piece, or the ground; characters and items are none).</summary>
    public bool FindFloor(Vector3 p, out float height)
    {
        height = GetGroundHeight(p);
        foreach (RaycastHit hit in Physics.RaycastAll(p + Vector3.up, Vector3.down, 2000f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            if (hit.collider == null || hit.collider.GetComponentInParent<Character>() != null || hit.collider.GetComponentInParent<ItemDrop>() != null) continue;
            height = Mathf.Max(hit.point.y, height);
            break;
        }
        return true;
    }

    public bool IsZoneLoaded(Vector3 point) => true;
    public bool IsLava(Vector3 p, bool defaultIfOutsideZones = false) => false;
    public static bool IsLavaPreHeightmap(Vector3 p, float lavaValue) => false;

    public bool GetLocationIcon(string name, out Vector3 pos) => m_locationIcons.TryGetValue(name ?? "", out pos);

    public bool GetGlobalKey(string name) => name != null && m_globalKeys.Contains(name);
    public List<string> GetGlobalKeys() => m_globalKeys.ToList();

    public void SetGlobalKey(string name)
    {
        if (string.IsNullOrEmpty(name)) return;
        m_globalKeys.Add(name);
        Share(name);
    }

    /// <summary>A client asks the server; the server tells every client the whole set.</summary>
    void Share(string name)
    {
        if (ZRoutedRpc.instance == null || ZNet.instance == null || ZNet.instance.GetPeers().Count == 0) return;
        if (ZNet.instance.IsServer()) SendGlobalKeys(ZRoutedRpc.Everybody);
        else ZRoutedRpc.instance.InvokeRoutedRPC("SetGlobalKey", name);
    }

    public void SetGlobalKeys(List<string> keys)
    {
        m_globalKeys.Clear();
        foreach (string key in keys) m_globalKeys.Add(key);
    }

    public void SendGlobalKeys(long peer)
    {
        if (ZRoutedRpc.instance == null) return;
        var pkg = new ZPackage();
        pkg.Write(m_globalKeys.Count);
        foreach (string key in m_globalKeys) pkg.Write(key);
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "GlobalKeys", pkg);
    }
}
