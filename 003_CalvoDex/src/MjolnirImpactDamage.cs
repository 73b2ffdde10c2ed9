/*
 * Deals area damage from a Mjolnir impact to destructible objects inside a sphere that are not
 * part of a character. Each object is hit at most once. It must pass the optional Mjolnir
 * protection check, which MjolnirImpactPatch looks up. Pieces and ships additionally need the
 * player-structures flag and private-area access. The damage is split 65% blunt and 35% lightning.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CalvoDex;

internal static class MjolnirImpactDamage
{
    /// <summary>
    /// Assigned by MjolnirImpactPatch.Apply; while null, no protection check is made.
    /// </summary>
    internal static MethodInfo ProtectionAllows;

    internal static void DamageStructuresAt(
        Player player,
        Vector3 center,
        float radius,
        float damage,
        bool damagePlayerStructures)
    {
        if (player == null || damage <= 0f)
            return;

        // The mask ~4 excludes only layer 2, Unity's Ignore Raycast layer, and triggers are
        // included in the query.
        var colliders = Physics.OverlapSphere(
            center,
            radius,
            ~4,
            QueryTriggerInteraction.Collide);
        // Keyed by the destructible component's instance id, so an object with several colliders
        // is damaged once.
        var handled = new HashSet<int>();

        // Characters are handled elsewhere; this damages only non-character
        // destructibles. Pieces and ships are hit only when player structures
        // may be damaged and the player has access to the area.
        for (var index = 0; index < colliders.Length; index++)
        {
            var collider = colliders[index];
            if (collider == null)
                continue;

            var target = collider.GetComponentInParent(typeof(IDestructible));
            if (target == null)
                continue;

            var destructible = target as IDestructible;
            if (destructible == null || target.GetComponentInParent<Character>() != null)
                continue;

            if (!handled.Add(target.GetInstanceID()))
                continue;

            var point = target.transform.position;
            if (ProtectionAllows != null)
            {
                try
                {
                    // Both a false result and an exception from the protection check skip the
                    // target.
                    if (!(bool)ProtectionAllows.Invoke(null, [player, target, point]))
                        continue;
                }
                catch
                {
                    continue;
                }
            }

            var piece = target.GetComponentInParent<Piece>();
            var ship = target.GetComponentInParent<Ship>();
            // Pieces and ships are hit only when player structures are allowed and the player has
            // private-area access at the target's position.
            if ((piece != null || ship != null)
                && !(damagePlayerStructures && PrivateArea.CheckAccess(point, 0f, false, true)))
                continue;

            var direction = point - center;
            // A target sitting exactly at the centre has no direction, so straight up is used to
            // avoid normalizing a zero vector.
            if (direction.sqrMagnitude < 0.0001f)
                direction = Vector3.up;

            // Bounded, deterministic destruction damage.
            var hit = new HitData();
            // Example: damage 100 gives 65 blunt and 35 lightning; the two always sum to the given
            // damage.
            hit.m_damage.m_blunt = damage * 0.65f;
            hit.m_damage.m_lightning = damage - hit.m_damage.m_blunt;
            hit.m_point = point;
            hit.m_dir = direction.normalized;
            hit.m_pushForce = 40f;
            hit.m_toolTier = 4;
            hit.m_dodgeable = false;
            hit.m_blockable = false;
            hit.m_ranged = true;
            hit.m_skill = Skills.SkillType.ElementalMagic;
            hit.SetAttacker(player);
            destructible.Damage(hit);
        }
    }
}
