// Stand-in for the game's classes (assembly_valheim), written from the add-ons' calls; not the game's code.
using UnityEngine;

/// <summary>Something a hit can damage.</summary>
public interface IDestructible
{
    void Damage(HitData hit);
}

/// <summary>A breakable object (stump, plain rock, debris): every damage type counts; it may leave an object behind.</summary>
public partial class Destructible : ValheimStandIn.StructureHealth
{
    public float m_health = 10f;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;

    protected override float MaxHealth => m_health;
    protected override int MinToolTier => m_minToolTier;
    protected override float DamageFrom(HitData hit) => hit.m_damage.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
    protected override GameObject[] Remains() => new[] { m_spawnWhenDestroyed };
}
