/*
 * Plans a pillar slam as immutable data. LightningPillarPlanner.Build sanitizes the settings into
 * either one centre slot or an evenly spaced ring whose pillars rise one interval apart, and
 * stores the pulse interval and duration on the plan. The caller tracks elapsed time and its own
 * count of pulses already fired. It passes these, with the plan's values, to CountDuePulses and
 * IsExpired. Nothing here reads a clock or keeps state, so the same inputs always give the same
 * plan and answers.
 */
using System;
using System.Collections.Generic;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>Stable, pure-data geometry and timing input for one elevated lightning pillar.</summary>
    public readonly struct LightningPillarSlot
    {
        public LightningPillarSlot(int index, float offsetX, float offsetZ, float delaySeconds)
        { Index = index; OffsetX = offsetX; OffsetZ = offsetZ; DelaySeconds = delaySeconds; }
        public int Index { get; }
        public float OffsetX { get; }
        public float OffsetZ { get; }
        /// <summary>
        /// Build sets this to the rise interval times Index, so slot 0 never waits.
        /// </summary>
        public float DelaySeconds { get; }
    }

    /// <summary>Immutable deterministic pillar formation independent of Unity and replication state.</summary>
    public sealed class LightningPillarPlan
    {
        internal LightningPillarPlan(LightningPillarSlot[] slots, float pulseIntervalSeconds, float durationSeconds)
        { Slots = slots; PulseIntervalSeconds = pulseIntervalSeconds; DurationSeconds = durationSeconds; }
        public IReadOnlyList<LightningPillarSlot> Slots { get; }
        public float PulseIntervalSeconds { get; }
        public float DurationSeconds { get; }
    }

    /// <summary>Immutable configured policy for one pillar slam.</summary>
    public readonly struct LightningPillarSettings
    {
        public LightningPillarSettings(int count, float radius, float riseIntervalSeconds, float pulseIntervalSeconds, float durationSeconds)
        { Count = count; Radius = radius; RiseIntervalSeconds = riseIntervalSeconds; PulseIntervalSeconds = pulseIntervalSeconds; DurationSeconds = durationSeconds; }
        public int Count { get; }
        public float Radius { get; }
        public float RiseIntervalSeconds { get; }
        public float PulseIntervalSeconds { get; }
        public float DurationSeconds { get; }
    }

    /// <summary>Deterministic ring planner with explicit rise, pulse, duration and expiry arithmetic.</summary>
    public static class LightningPillarPlanner
    {
        /// <summary>Maximum number of pillars in one formation.</summary>
        public const int MaximumPillars = 12;

        /// <summary>Builds a single centre slot, or an evenly spaced ring whose slots rise one interval apart.</summary>
        public static LightningPillarPlan Build(in LightningPillarSettings settings)
        {
            // Clamped to 1..12, so a zero or negative count still yields one centre pillar.
            int count = Math.Max(1, Math.Min(MaximumPillars, settings.Count));
            float radius = FiniteNonNegative(settings.Radius), rise = FiniteNonNegative(settings.RiseIntervalSeconds);
            var slots = new LightningPillarSlot[count];
            // A lone pillar sits at the centre with no delay, ignoring both radius and rise.
            if (count == 1) slots[0] = new LightningPillarSlot(0, 0f, 0f, 0f);
            else
            {
                // For example, with count 4, radius 3 and rise 0.1, slot 0 is at (3, 0) with delay
                // 0, slot 1 at about (0, 3) with 0.1, and slot 2 at (-3, 0) with 0.2.
                double step = Math.PI * 2.0 / count;
                for (int i = 0; i < count; i++)
                {
                    double angle = step * i;
                    slots[i] = new LightningPillarSlot(i, radius * (float)Math.Cos(angle), radius * (float)Math.Sin(angle), rise * i);
                }
            }
            // A zero, negative or non-finite pulse interval becomes one second, while duration
            // only drops negatives and non-finite values to zero.
            return new LightningPillarPlan(slots, FinitePositive(settings.PulseIntervalSeconds, 1f), FiniteNonNegative(settings.DurationSeconds));
        }

        /// <summary>Returns pulses due by elapsed time without knowing wall-clock sources or Unity frames.</summary>
        public static int CountDuePulses(float elapsedSeconds, float pulseIntervalSeconds, int alreadyPulsed)
        {
            float interval = FinitePositive(pulseIntervalSeconds, 1f);
            // The +1 makes one pulse due at elapsed zero. For example, elapsed 2.5 with interval 1
            // gives 3 pulses in total.
            int total = (int)Math.Floor(FiniteNonNegative(elapsedSeconds) / interval) + 1;
            int already = Math.Max(0, alreadyPulsed);
            // Returns only the shortfall and never goes negative; for example, 3 in total with 1
            // already pulsed gives 2.
            return total <= already ? 0 : total - already;
        }

        public static bool IsExpired(float elapsedSeconds, in LightningPillarPlan plan)
        {
            // The plan is a class, so passing it by in still allows null.
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            // A zero duration counts as expired at elapsed zero, and a non-finite elapsed time
            // counts as zero.
            return FiniteNonNegative(elapsedSeconds) >= FiniteNonNegative(plan.DurationSeconds);
        }

        private static bool IsNotFinite(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value);
        }

        private static float FinitePositive(float value, float fallback)
        {
            float finite = FiniteNonNegative(value);
            // Zero, negative and non-finite values all take the fallback.
            return finite > 0f ? finite : fallback;
        }

        private static float FiniteNonNegative(float value)
        {
            return IsNotFinite(value) ? 0f : Math.Max(0f, value);
        }
    }
}
