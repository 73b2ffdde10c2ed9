/*
 * Builds a chain-lightning route as an ordered list of timed jumps between conductors, and tells
 * the caller how many of those jumps are due at a given time. Build walks greedily from the
 * origin. On each jump it picks one unvisited, in-range candidate with line of sight, moves the
 * current point there, and records the jump's damage and delay. The returned route holds no state
 * of its own. The caller keeps the elapsed time and the count already executed, and passes both to
 * CountDue on each check.
 */
using System;
using System.Collections.Generic;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// One hop of a route. Index is its zero-based position, From is the previous hop's endpoint
    /// (the origin for the first), and DelaySeconds grows with Index.
    /// </summary>
    public readonly struct ChainLightningJump
    {
        public ChainLightningJump(
            int index,
            int conductorId,
            LightningConductorKind kind,
            in ConductorPoint from,
            in ConductorPoint to,
            float damage,
            float delaySeconds)
        {
            Index = index;
            ConductorId = conductorId;
            Kind = kind;
            From = from;
            To = to;
            Damage = damage;
            DelaySeconds = delaySeconds;
        }

        public int Index { get; }
        public int ConductorId { get; }
        public LightningConductorKind Kind { get; }
        public ConductorPoint From { get; }
        public ConductorPoint To { get; }
        public float Damage { get; }
        public float DelaySeconds { get; }
    }

    /// <summary>
    /// Built only inside this assembly, so Jumps always comes from Build in ascending delay order.
    /// </summary>
    public sealed class ChainLightningRoute
    {
        internal ChainLightningRoute(ChainLightningJump[] jumps)
        {
            Jumps = jumps;
        }

        public IReadOnlyList<ChainLightningJump> Jumps { get; }
    }

    /// <summary>
    /// Raw, unvalidated values. Build coerces each one (non-finite or negative becomes 0, retained
    /// ratio clamped to [0,1], jump count clamped to [0, 16]).
    /// </summary>
    public readonly struct ChainLightningSettings
    {
        public ChainLightningSettings(
            float initialDamage,
            float retainedPerJump,
            float maximumJumpDistance,
            int maximumJumps,
            float jumpIntervalSeconds)
        {
            InitialDamage = initialDamage;
            RetainedPerJump = retainedPerJump;
            MaximumJumpDistance = maximumJumpDistance;
            MaximumJumps = maximumJumps;
            JumpIntervalSeconds = jumpIntervalSeconds;
        }

        public float InitialDamage { get; }
        public float RetainedPerJump { get; }
        public float MaximumJumpDistance { get; }
        public int MaximumJumps { get; }
        public float JumpIntervalSeconds { get; }
    }

    public static class ChainLightningRouter
    {
        public const int MaximumJumpCap = 16;

        public static ChainLightningRoute Build(
            in LightningConductor origin,
            IReadOnlyList<LightningConductor> candidates,
            in ChainLightningSettings settings,
            Func<ConductorPoint, ConductorPoint, bool> hasLineOfSight = null)
        {
            if (candidates == null) throw new ArgumentNullException(nameof(candidates));
            // Clamps the configured count to [0, MaximumJumpCap], so a huge or negative setting
            // cannot make the loop run unbounded.
            int maximumJumps = Math.Min(MaximumJumpCap, Math.Max(0, settings.MaximumJumps));
            if (maximumJumps == 0 || candidates.Count == 0) return new ChainLightningRoute(Array.Empty<ChainLightningJump>());

            float maximumDistance = FiniteNonNegative(settings.MaximumJumpDistance);
            float retainedPerJump = Clamp01(settings.RetainedPerJump);
            float jumpInterval = FiniteNonNegative(settings.JumpIntervalSeconds);
            float damage = FiniteNonNegative(settings.InitialDamage);
            // The origin is seeded as visited so it can never be chosen as a target. A selected id
            // is added after each jump, so a conductor is hit at most once even if it appears
            // twice in the list.
            var visited = new HashSet<int> { origin.Id };
            var jumps = new List<ChainLightningJump>(maximumJumps);
            var current = origin.Position;

            for (int jump = 0; jump < maximumJumps; jump++)
            {
                int best = -1;
                LightningConductorKind bestKind = default;
                float bestDistance = float.MaxValue;
                for (int index = 0; index < candidates.Count; index++)
                {
                    var candidate = candidates[index];
                    if (!candidate.IsJumpTarget || visited.Contains(candidate.Id)) continue;
                    var candidatePosition = candidate.Position;
                    float distance = current.DistanceTo(in candidatePosition);
                    if (distance > maximumDistance) continue;
                    // Ranking: a higher Kind value wins outright, and within the same Kind the
                    // nearer candidate wins. On equal distance the earlier index is kept. The
                    // cheaper checks run first, so the line-of-sight callback is only called for a
                    // candidate that would beat the current best.
                    if (best >= 0 && (candidate.Kind < bestKind || (candidate.Kind == bestKind && distance >= bestDistance)))
                        continue;
                    if (hasLineOfSight != null && !hasLineOfSight(current, candidate.Position)) continue;
                    best = index;
                    bestKind = candidate.Kind;
                    bestDistance = distance;
                }
                // No reachable candidate ends the chain early, so a route may hold fewer jumps
                // than the maximum.
                if (best < 0) break;
                var selected = candidates[best];
                visited.Add(selected.Id);
                // Delay is the interval times the jump's index. With an interval of 0.2 the delays
                // are 0, 0.2 and 0.4, so the first jump is due at once.
                jumps.Add(new ChainLightningJump(
                    jumps.Count,
                    selected.Id,
                    selected.Kind,
                    current,
                    selected.Position,
                    AbilityMath.ChainDamage(damage, retainedPerJump, jumps.Count),
                    jumpInterval * jumps.Count));
                current = selected.Position;
            }
            return new ChainLightningRoute(jumps.ToArray());
        }

        /// <summary>
        /// Counts consecutive jumps, starting at alreadyExecuted, whose delay is at or below the
        /// elapsed time. It stops at the first jump that is not yet due, since delays ascend.
        /// Example: delays 0, 0.2 and 0.4, elapsed 0.25 and one already executed gives 1. A
        /// non-finite elapsed time counts as 0.
        /// </summary>
        public static int CountDue(ChainLightningRoute route, float elapsedSeconds, int alreadyExecuted)
        {
            if (route == null) throw new ArgumentNullException(nameof(route));
            float elapsed = IsNotFinite(elapsedSeconds) ? 0f : Math.Max(0f, elapsedSeconds);
            int start = Math.Min(route.Jumps.Count, Math.Max(0, alreadyExecuted));
            int due = 0;
            for (int index = start; index < route.Jumps.Count; index++)
            {
                if (route.Jumps[index].DelaySeconds > elapsed) break;
                due++;
            }
            return due;
        }

        private static bool IsNotFinite(float value) => float.IsNaN(value) || float.IsInfinity(value);
        private static float FiniteNonNegative(float value) => IsNotFinite(value) ? 0f : Math.Max(0f, value);
        private static float Clamp01(float value)
            => IsNotFinite(value) ? 0f : Math.Min(1f, Math.Max(0f, value));
    }
}
