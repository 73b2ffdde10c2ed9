// Stand-in for the game's classes (assembly_valheim), written from the add-ons' calls; not the game's code.
using UnityEngine;

/// <summary>A standing tree: only chopping hurts it; at zero it falls into a log and leaves its stump.</summary>
public partial class TreeBase : ValheimStandIn.StructureHealth
{
    public float m_health = 100f;
    public int m_minToolTier;
    public GameObject m_logPrefab;
    GameObject m_stubPrefab;

    protected override float MaxHealth => m_health;
    protected override int MinToolTier => m_minToolTier;
    protected override float DamageFrom(HitData hit) => hit.m_damage.m_chop;
    protected override GameObject[] Remains() => new[] { m_logPrefab, m_stubPrefab };
}

/// <summary>A fallen log: only chopping hurts it; at zero it breaks (into smaller logs when it has them).</summary>
public partial class TreeLog : ValheimStandIn.StructureHealth
{
    public float m_health = 60f;
    public int m_minToolTier;
    public GameObject m_subLogPrefab;

    protected override float MaxHealth => m_health;
    protected override int MinToolTier => m_minToolTier;
    protected override float DamageFrom(HitData hit) => hit.m_damage.m_chop;
    protected override GameObject[] Remains() => new[] { m_subLogPrefab };
}
