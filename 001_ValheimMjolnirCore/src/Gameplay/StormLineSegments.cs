using System;
using System.Collections.Generic;

namespace ValheimMjolnir.Core.Gameplay
{
    public readonly struct StormLineSegment
    {
        /// <summary>
        /// One strike point of a storm line.
        /// <paramref name="index"/> is zero-based; <paramref name="distance"/>
        /// is measured along the initial XZ heading from the thrower;
        /// <paramref name="delaySeconds"/> is the segment's strike time after the
        /// first one; <paramref name="damageShare"/> is the fraction of the
        /// line's damage this one segment may deal.
        /// </summary>
        public StormLineSegment(
            int index, float distance, float delaySeconds, float damageShare)
        {
            Index = index;
            Distance = distance;
            DelaySeconds = delaySeconds;
            DamageShare = damageShare;
        }

        public int Index { get; }
        public float Distance { get; }
        public float DelaySeconds { get; }
        public float DamageShare { get; }
    }

    /// <summary>
    /// One scheduled line of storms: its segments and the whole line's cooldown.
    /// </summary>
    public sealed class StormLinePlan
    {
        /// <summary>
        /// Segments come in evenly spaced and in non-decreasing delay order; CountDue relies on
        /// that ordering.
        /// </summary>
        internal StormLinePlan(StormLineSegment[] segments, float cooldownSeconds)
        {
            Segments = segments;
            CooldownSeconds = cooldownSeconds;
        }

        public IReadOnlyList<StormLineSegment> Segments { get; }
        public float CooldownSeconds { get; }
    }

    /// <summary>
    /// Authored values for a storm arriving in a line from the wielder
    /// towards its target.
    /// </summary>
    public readonly struct StormLineSettings
    {
        public StormLineSettings(
            float length, float spacing, float segmentIntervalSeconds,
            float maximumStepUp, float maximumStepDown, float cooldownSeconds)
        {
            Length = length;
            Spacing = spacing;
            SegmentIntervalSeconds = segmentIntervalSeconds;
            MaximumStepUp = maximumStepUp;
            MaximumStepDown = maximumStepDown;
            CooldownSeconds = cooldownSeconds;
        }

        public float Length { get; }
        public float Spacing { get; }

        /// <summary>
        /// Seconds between consecutive segments in the fired line.
        /// </summary>
        public float SegmentIntervalSeconds { get; }

        /// <summary>
        /// The steepest step up and down across which the line still follows
        /// the ground, in metres.
        /// </summary>
        public float MaximumStepUp { get; }
        public float MaximumStepDown { get; }

        /// <summary>
        /// The whole line's lockout in seconds.
        /// </summary>
        public float CooldownSeconds { get; }
    }

    public static class StormLinePlanner
    {
        /// <summary>
        /// Upper bound on the segments in one line.
        /// </summary>
        public const int MaximumSegments = 24;

        /// <summary>
        /// Builds one fired line's schedule: segments evenly spaced along the
        /// line, each one interval after the previous, sharing the damage equally.
        /// </summary>
        public static StormLinePlan Build(in StormLineSettings settings)
        {
            float length = FiniteNonNegative(settings.Length);
            // Zero, negative or non-finite spacing becomes 1 m.
            float spacing = FinitePositive(settings.Spacing, 1.0f);
            float interval = FiniteNonNegative(settings.SegmentIntervalSeconds);
            // Floor drops the remainder. Length 10 with spacing 3 gives segments at 3, 6 and 9,
            // never at 10.
            int counted = (int)Math.Floor(length / spacing);
            // At least one segment always exists, even when the length is shorter than the
            // spacing; that segment then lies beyond the length. The cap of 24 means length 100
            // with spacing 2 covers only 48 m.
            int count = Math.Max(1, Math.Min(MaximumSegments, counted));
            var segments = new StormLineSegment[count];
            // Equal shares sum to one; four segments get 0.25 each.
            float share = 1f / count;
            for (int index = 0; index < count; index++)
            {
                // The first segment sits one spacing out, not at the thrower, and strikes at delay
                // 0.
                segments[index] = new StormLineSegment(
                    index, distance: spacing * (index + 1),
                    delaySeconds: interval * index, damageShare: share);
            }

            return new StormLinePlan(segments, FiniteNonNegative(settings.CooldownSeconds));
        }

        /// <summary>
        /// True when the height step between two segments stays within the
        /// allowed step up or down.
        /// </summary>
        public static bool ContinuesAcross(
            float previousHeight, float candidateHeight, in StormLineSettings settings)
        {
            // A non-finite height breaks the line.
            if (IsNotFinite(previousHeight) || IsNotFinite(candidateHeight))
            {
                return false;
            }

            float step = candidateHeight - previousHeight;
            // A step exactly at the limit continues. Negative or non-finite limits become 0, which
            // allows only level ground that way.
            return step >= 0f
                ? step <= FiniteNonNegative(settings.MaximumStepUp)
                : -step <= FiniteNonNegative(settings.MaximumStepDown);
        }

        /// <summary>
        /// How many of a line's remaining segments fall due on a given clock.
        /// </summary>
        public static int CountDue(StormLinePlan plan, float elapsedSeconds, int alreadyFired)
        {
            // Counts the consecutive due segments after those already fired. A count at or past
            // the total gives 0. With interval 0.2, elapsed 0.5 and one fired, the segments at 0.2
            // and 0.4 are due, giving 2.
            if (plan == null)
            {
                throw new ArgumentNullException(nameof(plan));
            }

            float elapsed = IsNotFinite(elapsedSeconds) ? 0f : Math.Max(0f, elapsedSeconds);
            int skip = Math.Min(plan.Segments.Count, Math.Max(0, alreadyFired));
            int due = 0;
            for (int index = skip; index < plan.Segments.Count; index++)
            {
                // Strict comparison, so a segment due exactly now fires. The loop stops at the
                // first pending segment.
                if (plan.Segments[index].DelaySeconds > elapsed)
                {
                    break;
                }
                due++;
            }

            return due;
        }

        private static bool IsNotFinite(float value)
            => float.IsNaN(value) || float.IsInfinity(value);

        private static float FinitePositive(float value, float fallback)
        {
            float candidate = FiniteNonNegative(value);
            return candidate > 0f ? candidate : fallback;
        }

        private static float FiniteNonNegative(float value)
            => IsNotFinite(value) ? 0f : Math.Max(0f, value);
    }
}
