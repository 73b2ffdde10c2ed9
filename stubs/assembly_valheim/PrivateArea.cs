// Stand-in for the game's class (assembly_valheim), written from the add-ons' calls; not the game's code.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A warded area: while enabled, no one may change the world within its radius.</summary>
public partial class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> s_areas = new List<PrivateArea>();

    public float m_radius = 10f;

    void OnEnable() => s_areas.Add(this);
    void OnDisable() => s_areas.Remove(this);

    /// <summary>False when the point (with the radius around it) lies in a ward.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in s_areas)
            if (Vector3.Distance(area.transform.position, point) < area.m_radius + radius) return false;
        return true;
    }
}
