// Stand-in for the game's classes (assembly_valheim), written from the add-ons' calls; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A mineable rock made of areas (its child colliders): a pickaxe hit lowers the struck area's health, kept
/// in the rock's network data; an area at zero is gone, and the rock with it once every area is.
/// </summary>
public partial class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 50f;
    public int m_minToolTier;

    Collider[] m_hitAreas;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hitAreas = GetComponentsInChildren<Collider>(true);
        if (m_nview != null) m_nview.Register<int, HitData>("RPC_Hit", (sender, index, hit) => { if (m_nview.IsOwner()) Hit(index, hit); });
    }

    void Update()
    {
        for (int i = 0; i < m_hitAreas.Length; i++)
            if (m_hitAreas[i] != null && m_hitAreas[i].gameObject.activeSelf && AreaHealth(i) <= 0f) m_hitAreas[i].gameObject.SetActive(false);
    }

    float AreaHealth(int index) => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("Health" + index, m_health) : m_health;

    public void Damage(HitData hit)
    {
        int index = Math.Max(0, Array.IndexOf(m_hitAreas, hit.m_hitCollider));
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Hit", index, hit);
        else if (m_nview == null) Hit(index, hit);
    }

    void Hit(int index, HitData hit)
    {
        if (hit.m_toolTier < m_minToolTier || index >= m_hitAreas.Length) return;
        float health = AreaHealth(index);
        if (health <= 0f) return;
        health -= hit.m_damage.m_pickaxe;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("Health" + index, health);
        if (health > 0f) return;
        m_hitAreas[index].gameObject.SetActive(false);
        if (Enumerable.Range(0, m_hitAreas.Length).All(i => AreaHealth(i) <= 0f)) ValheimStandIn.StructureHealth.DestroyWith(this);
    }
}

/// <summary>A large mineable rock of many areas, each with its own health (DamageArea hits one).</summary>
public partial class MineRock5 : MonoBehaviour, IDestructible
{
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public float m_health = 100f;
    public int m_minToolTier;

    List<HitArea> m_hitAreas = new List<HitArea>();
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            m_hitAreas.Add(new HitArea { m_collider = collider, m_health = m_health });
        if (m_nview != null) m_nview.Register<int, HitData>("RPC_Damage", (sender, index, hit) => { if (m_nview.IsOwner()) DamageArea(index, hit); });
    }

    void Update()
    {
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            HitArea area = m_hitAreas[i];
            area.m_health = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health" + i, m_health) : area.m_health;
            if (area.m_collider != null && area.m_collider.gameObject.activeSelf && area.m_health <= 0f) area.m_collider.gameObject.SetActive(false);
        }
    }

    public void Damage(HitData hit)
    {
        int index = m_hitAreas.FindIndex(a => a.m_collider == hit.m_hitCollider);
        if (index < 0) return;
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", index, hit);
        else if (m_nview == null) DamageArea(index, hit);
    }

    /// <summary>Lowers one area's health; false when the area was already gone or the tool too weak.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count || hit.m_toolTier < m_minToolTier) return false;
        HitArea area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f) return false;
        area.m_health -= hit.m_damage.m_pickaxe;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health" + hitAreaIndex, area.m_health);
        if (area.m_health > 0f) return true;
        if (area.m_collider != null) area.m_collider.gameObject.SetActive(false);
        if (m_hitAreas.All(a => a.m_health <= 0f)) ValheimStandIn.StructureHealth.DestroyWith(this);
        return true;
    }
}
