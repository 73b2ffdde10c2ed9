/*
 * Deals lightning damage once per second, for a whole number of seconds, to living, untamed,
 * non-player creatures that are hostile to the caster and within a horizontal radius of this
 * object. Init arms the pulse count and timer, and Update stops all pulses once the caster is no
 * longer the local living player or the scene instance has changed.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using Time = UnityEngine.Time;
using ValheimMjolnir.Gameplay.Abilities;

/// <summary>Recurring beam damage while the Storm Bifrost lasts.</summary>
internal sealed class StormBifrostBeamDamage : MonoBehaviour
{
    private Player caster;
    private float radius;
    private float next;
    private int remaining;
    private ZNetScene scene;

    internal const float DamagePerSecond = 250f;
    internal void Init(Player p, float duration, float r)
    {
        caster = p;
        radius = r;
        // FloorToInt truncates, so a 4.7 s duration gives four pulses, and a zero or negative
        // duration gives none.
        remaining = Mathf.FloorToInt(duration);
        scene = ZNetScene.instance;
        // Because next starts at the current time, the first pulse lands on the next Update rather
        // than one second later.
        next = Time.time;
    }

    private void Update() {
        if (remaining <= 0) return;
        if (caster == null || caster != Player.m_localPlayer ||
            caster.IsDead() || scene != ZNetScene.instance)
        { remaining = 0; return; }
        if (Time.time < next) return;
        next = Time.time + 1f;
        remaining--;

        Vector3 original = transform.position;
        int hits = 0;
        foreach (Character c in Character.GetAllCharacters()) {
            if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
            Vector3 p = c.GetCenterPoint(); Vector3 d = p - original;
            if (!MjolnirAbilityCommon.IsHostile(caster, c)) continue;
            // The radius is checked in the horizontal plane only; vertically, targets may sit from
            // 2.5 below to 150 above the beam base.
            if (d.x*d.x + d.z*d.z > radius*radius || d.y < -2.5f || d.y > 150f) continue;
            var h = new HitData(); h.m_damage.m_lightning = DamagePerSecond;
            h.m_point = p; h.m_dir = d.normalized; h.SetAttacker(caster);
            c.Damage(h); hits++;
        }
        if (hits > 0)
            Debug.Log("[BIFROST][DAMAGE] enemies=" + hits + " lightning=" +
                DamagePerSecond + " center=" + original);
    }
}
