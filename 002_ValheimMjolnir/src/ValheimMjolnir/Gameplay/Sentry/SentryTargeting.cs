/*
 * Collects hostile, living, untamed, networked characters within a radius of an origin that can be
 * seen from it, ranks them, and hands them out to clones. GetTargets filters candidates through
 * IsValidTarget, sorts them, and caps the list at a maximum count. GetBestSingleTarget and
 * DistributeTargets both read the top 12 from it: the first picks one target while skipping
 * excluded ids, and the second pairs each clone with a primary and a secondary target. The only
 * shared state is the cached layer mask used for sight checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Gameplay.Abilities;

namespace ValheimMjolnir.Gameplay.Sentry;

internal static class SentryTargeting
{
    /// <summary>
    /// -1 marks the mask as not yet built, so the layer lookup runs only on first use.
    /// </summary>
    private static int sightMask = -1;

    private static int SightMask
    {
        get
        {
            if (sightMask < 0)
            {
                sightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }
            return sightMask;
        }
    }

    internal static List<Character> GetTargets(Player player, Vector3 origin, float radius, int maximumTargets)
    {
        List<Character> candidates = new List<Character>();
        if (player == null || !player) return candidates;

        float radiusSq = radius * radius;
        int mask = SightMask;
        foreach (Character candidate in Character.GetAllCharacters())
        {
            if (IsValidTarget(player, candidate, origin, radiusSq, mask)) candidates.Add(candidate);
        }

        // Bosses come first, then higher max health, but only when the gap exceeds 10. Smaller
        // gaps fall through to distance, so targets with 500 and 505 health are ordered by which
        // is nearer the origin.
        candidates.Sort((a, b) =>
        {
            bool aBoss = a.IsBoss();
            bool bBoss = b.IsBoss();
            if (aBoss != bBoss) return aBoss ? -1 : 1;

            float aMax = a.GetMaxHealth();
            float bMax = b.GetMaxHealth();
            if (Mathf.Abs(aMax - bMax) > 10f) return bMax.CompareTo(aMax);

            float aDist = Vector3.SqrMagnitude(a.transform.position - origin);
            float bDist = Vector3.SqrMagnitude(b.transform.position - origin);
            return aDist.CompareTo(bDist);
        });

        // Trimming after the sort keeps the highest-ranked targets.
        if (candidates.Count > maximumTargets)
        {
            candidates.RemoveRange(maximumTargets, candidates.Count - maximumTargets);
        }
        return candidates;
    }

    internal static Character GetBestSingleTarget(Player player, Vector3 origin, float radius, HashSet<int> excludedInstanceIds = null)
    {
        List<Character> targets = GetTargets(player, origin, radius, 12);
        if (targets.Count == 0) return null;
        // Returns the best-ranked target whose id is not excluded; if every target is excluded, it
        // falls back to the top one.
        if (excludedInstanceIds != null && excludedInstanceIds.Count > 0)
        {
            for (int i = 0; i < targets.Count; i++)
            {
                if (!excludedInstanceIds.Contains(targets[i].GetInstanceID())) return targets[i];
            }
        }
        return targets[0];
    }

    internal static List<CloneTargetAssignment> DistributeTargets(Player player, Vector3 origin, float radius, int cloneCount)
    {
        List<CloneTargetAssignment> assignments = new List<CloneTargetAssignment>(cloneCount);
        List<Character> targets = GetTargets(player, origin, radius, 12);
        if (targets.Count == 0) return assignments;

        // Assigns targets round-robin, and each clone's secondary is the next target in the list.
        // With targets A and B and three clones this gives A/B, B/A, A/B. A cloneCount of zero
        // returns an empty list, and a negative one is rejected by the list capacity.
        for (int i = 0; i < cloneCount; i++)
        {
            Character primary = targets[i % targets.Count];
            Character secondary = null;
            if (targets.Count > 1) secondary = targets[(i + 1) % targets.Count];
            assignments.Add(new CloneTargetAssignment(primary, secondary));
        }

        return assignments;
    }

    private static bool IsValidTarget(Player player, Character candidate, Vector3 origin, float radiusSq, int mask)
    {
        if (candidate == null || !candidate || candidate.IsDead()) return false;
        if (candidate == player) return false;
        if (candidate.IsTamed()) return false;
        ZNetView netView = candidate.GetComponent<ZNetView>();
        if (netView == null || !netView.IsValid()) return false;
        if (!MjolnirAbilityCommon.IsHostile(player, candidate)) return false;

        Vector3 targetPoint = candidate.GetCenterPoint();
        // Distance is measured to the center point and compared squared, which avoids a square
        // root.
        if (Vector3.SqrMagnitude(targetPoint - origin) > radiusSq) return false;
        // The first solid hit must belong to the candidate itself. Anything else in between blocks
        // sight, and no hit at all means the line is clear.
        if (Physics.Linecast(origin, targetPoint, out RaycastHit hit, mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<Character>() != candidate) return false;
        }
        return true;
    }
}
