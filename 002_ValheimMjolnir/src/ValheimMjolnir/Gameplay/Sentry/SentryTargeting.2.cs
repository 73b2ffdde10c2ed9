/*
 * Gathers hostile characters within a radius of an origin that have line of sight to it, ranks
 * them, and hands them out for sentry use. GetTargets filters every character, sorts them with
 * bosses first, then by higher maximum health when the gap exceeds 10, then by nearness, and trims
 * the list to the requested count. GetBestSingleTarget and DistributeTargets both work from the
 * top 12 of that ranking. The layer mask for sight checks is built once and cached in a static
 * field.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Sentry
{
    /// <summary>
    /// Secondary is null when only one candidate exists.
    /// </summary>
    internal readonly struct CloneTargetAssignment
    {
        internal readonly Character Primary;
        internal readonly Character Secondary;

        internal CloneTargetAssignment(Character primary, Character secondary)
        {
            Primary = primary;
            Secondary = secondary;
        }
    }

    internal static class SentryTargeting
    {
        /// <summary>
        /// The value -1 means the mask has not been built yet. It is filled on first access and
        /// reused afterwards.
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
            var targets = new List<Character>();
            if (player == null || !player)
            {
                return targets;
            }

            // Distances are compared as squares, so radius 10 is tested against 100.
            float radiusSq = radius * radius;
            int mask = SightMask;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (IsValidTarget(player, candidate, origin, radiusSq, mask))
                {
                    targets.Add(candidate);
                }
            }

            // Bosses sort first. Maximum health of 200 against 300 puts the 300 first, while 200
            // against 205 falls through to the distance from origin.
            targets.Sort((a, b) =>
            {
                bool aBoss = a.IsBoss();
                bool bBoss = b.IsBoss();
                if (aBoss != bBoss)
                {
                    return aBoss ? -1 : 1;
                }

                float aHealth = a.GetMaxHealth();
                float bHealth = b.GetMaxHealth();
                if (Mathf.Abs(aHealth - bHealth) > 10f)
                {
                    return bHealth.CompareTo(aHealth);
                }

                float aDistance = Vector3.SqrMagnitude(a.transform.position - origin);
                float bDistance = Vector3.SqrMagnitude(b.transform.position - origin);
                return aDistance.CompareTo(bDistance);
            });

            // Keeps only the highest-ranked targets.
            if (targets.Count > maximumTargets)
            {
                targets.RemoveRange(maximumTargets, targets.Count - maximumTargets);
            }

            return targets;
        }

        internal static Character GetBestSingleTarget(Player player, Vector3 origin, float radius, HashSet<int> excludedInstanceIds = null)
        {
            List<Character> candidates = GetTargets(player, origin, radius, 12);
            if (candidates.Count == 0)
            {
                return null;
            }

            // Returns the best candidate not in the excluded set. If every candidate is excluded,
            // the code falls through to the top-ranked one, so an excluded target can still be
            // returned.
            if (excludedInstanceIds != null && excludedInstanceIds.Count > 0)
            {
                for (int index = 0; index < candidates.Count; index++)
                {
                    if (!excludedInstanceIds.Contains(candidates[index].GetInstanceID()))
                    {
                        return candidates[index];
                    }
                }
            }

            return candidates[0];
        }

        // Each clone takes the next ranked threat as its primary target and the
        // one after it, wrapping around, as its secondary target.
        internal static List<CloneTargetAssignment> DistributeTargets(Player player, Vector3 origin, float radius, int cloneCount)
        {
            var assignments = new List<CloneTargetAssignment>(cloneCount);
            List<Character> candidates = GetTargets(player, origin, radius, 12);
            if (candidates.Count == 0)
            {
                return assignments;
            }

            // With candidates A, B, C and four clones, the result is (A,B), (B,C), (C,A), (A,B).
            // With one candidate, every clone gets it as primary with a null secondary. A clone
            // count of zero or less gives an empty list.
            for (int index = 0; index < cloneCount; index++)
            {
                Character primary = candidates[index % candidates.Count];
                Character secondary = null;
                if (candidates.Count > 1)
                {
                    secondary = candidates[(index + 1) % candidates.Count];
                }

                assignments.Add(new CloneTargetAssignment(primary, secondary));
            }

            return assignments;
        }

        private static bool IsValidTarget(Player player, Character candidate, Vector3 origin, float radiusSq, int mask)
        {
            if (candidate == null || !candidate || candidate.IsDead())
            {
                return false;
            }

            if (candidate == player)
            {
                return false;
            }

            if (candidate.IsTamed())
            {
                return false;
            }

            // Characters without a valid network view are skipped.
            var nview = candidate.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            if (!Abilities.MjolnirAbilityCommon.IsHostile(player, candidate))
            {
                return false;
            }

            // Range is measured to the centre point, whereas sorting uses the transform position.
            Vector3 point = candidate.GetCenterPoint();
            if (Vector3.SqrMagnitude(point - origin) > radiusSq)
            {
                return false;
            }

            // Trigger colliders are ignored. A target counts as visible when nothing is hit, or
            // when the first collider hit belongs to the candidate itself.
            if (Physics.Linecast(origin, point, out RaycastHit hit, mask, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider.GetComponentInParent<Character>() != candidate)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
