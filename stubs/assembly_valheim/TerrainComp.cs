// Stand-in for the game's class (assembly_valheim), written from the add-ons' calls; not the game's code.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The ground's edits: height changes on a half-metre grid, kept in this network object's data so they
/// last and reach every peer. An operation is sent to the owner, who applies and stores it. As the game keeps
/// a compiler per zone, there can be several (one made on each host); the ground keeps all their edits.
/// </summary>
public partial class TerrainComp : MonoBehaviour
{
    public const string PrefabName = "_TerrainCompiler";
    public const float CellSize = 0.5f;
    static readonly List<TerrainComp> s_compilers = new List<TerrainComp>();
    /// <summary>The first compiler in the scene, or null.</summary>
    public static TerrainComp instance => s_compilers.Count > 0 ? s_compilers[0] : null;

    ZNetView m_nview;
    readonly Dictionary<long, float> m_deltas = new Dictionary<long, float>();
    uint m_loadedRevision = uint.MaxValue;

    void Awake()
    {
        s_compilers.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<ZPackage>("ApplyOperation", RPC_ApplyOperation);
        Load();
    }

    void OnDestroy()
    {
        if (s_compilers.Remove(this)) ShapeGround();
    }

    void Update() => Load();

    /// <summary>Applies a terrain operation at the operation object's position (through its owner).</summary>
    public void ApplyOperation(TerrainOp modifier)
    {
        var pkg = new ZPackage();
        pkg.Write(modifier.transform.position);
        modifier.m_settings.Serialize(pkg, modifier.gameObject);
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("ApplyOperation", pkg);
        else RPC_ApplyOperation(0L, new ZPackage(pkg.GetArray()));
    }

    void RPC_ApplyOperation(long sender, ZPackage pkg)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        Vector3 position = pkg.ReadVector3();
        TerrainOp.Settings settings = TerrainOp.Settings.Deserialize(pkg);
        if (settings == null) return;
        if (settings.m_raise) Raise(position, settings);
        Save();
        ShapeGround();
    }

    /// <summary>Raises (or with a negative delta lowers) the ground within the radius, least at the edge.</summary>
    void Raise(Vector3 center, TerrainOp.Settings settings)
    {
        float radius = settings.m_raiseRadius;
        if (radius <= 0f) return;
        int reach = Mathf.CeilToInt(radius / CellSize);
        int cx = Mathf.RoundToInt(center.x / CellSize), cz = Mathf.RoundToInt(center.z / CellSize);
        for (int x = cx - reach; x <= cx + reach; x++)
            for (int z = cz - reach; z <= cz + reach; z++)
            {
                float dx = x * CellSize - center.x, dz = z * CellSize - center.z;
                float distance = settings.m_square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz);
                if (distance > radius) continue;
                float weight = 1f - Mathf.Pow(distance / radius, Mathf.Max(settings.m_raisePower, 0.01f));
                long key = Key(x, z);
                m_deltas.TryGetValue(key, out float old);
                m_deltas[key] = old + settings.m_raiseDelta * weight;
            }
    }

    /// <summary>The height change at a point, blended between the four grid points around it.</summary>
    public float GetDelta(Vector3 p)
    {
        if (m_deltas.Count == 0) return 0f;
        float gx = p.x / CellSize, gz = p.z / CellSize;
        int x0 = Mathf.FloorToInt(gx), z0 = Mathf.FloorToInt(gz);
        float tx = gx - x0, tz = gz - z0;
        return Mathf.Lerp(Mathf.Lerp(Cell(x0, z0), Cell(x0 + 1, z0), tx), Mathf.Lerp(Cell(x0, z0 + 1), Cell(x0 + 1, z0 + 1), tx), tz);
    }

    /// <summary>The height change at a point, from every compiler's edits.</summary>
    public static float GetGroundDelta(Vector3 p)
    {
        float delta = 0f;
        foreach (TerrainComp compiler in s_compilers) delta += compiler.GetDelta(p);
        return delta;
    }

    float Cell(int x, int z) => m_deltas.TryGetValue(Key(x, z), out float delta) ? delta : 0f;
    static long Key(int x, int z) => ((long)x << 32) | (uint)z;

    void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        pkg.Write(m_deltas.Count);
        foreach (var pair in m_deltas) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        m_nview.GetZDO().Set("TCData", pkg.GetArray());
        m_loadedRevision = m_nview.GetZDO().DataRevision;
    }

    void Load()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().DataRevision == m_loadedRevision) return;
        m_loadedRevision = m_nview.GetZDO().DataRevision;
        byte[] data = m_nview.GetZDO().GetByteArray("TCData");
        if (data == null) return;
        m_deltas.Clear();
        var pkg = new ZPackage(data);
        for (int i = pkg.ReadInt(); i > 0; i--) m_deltas[pkg.ReadLong()] = pkg.ReadSingle();
        ShapeGround();
    }

    /// <summary>Hands every compiler's edits to the engine's ground collider, so physics queries meet the edited ground.</summary>
    static void ShapeGround()
    {
        if (EngineLoop.Ground == null || !(EngineLoop.Ground.GetComponent<TerrainCollider>() is TerrainCollider ground)) return;
        ground.offsetAt = s_compilers.Count > 0 ? GetGroundDelta : (System.Func<Vector3, float>)null;
        ground.lowestOffset = ground.highestOffset = 0f;
        // The sum of each compiler's lowest and highest edit bounds the edited ground.
        foreach (TerrainComp compiler in s_compilers)
        {
            float lowest = 0f, highest = 0f;
            foreach (float delta in compiler.m_deltas.Values)
            {
                lowest = Mathf.Min(lowest, delta);
                highest = Mathf.Max(highest, delta);
            }
            ground.lowestOffset += lowest;
            ground.highestOffset += highest;
        }
    }
}
