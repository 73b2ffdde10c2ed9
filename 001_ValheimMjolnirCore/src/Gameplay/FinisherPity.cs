namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// How an opportunity was resolved: ineligible completions never enter the ladder,
    /// rolled opportunities sample the ladder chance, the ladder end guarantees, and the
    /// low-health backstop guarantees without advancing the ladder.
    /// </summary>
    public enum FinisherRollKind { Ineligible, Rolled, GuaranteedPity, GuaranteedLowHealth }

    /// <summary>One sampled finisher opportunity: whether it fires, the chance used, the
    /// normalized sample (0 when guaranteed), and the roll kind.</summary>
    public readonly struct FinisherPityRoll
    {
        internal FinisherPityRoll(bool triggered, float chance, float sample, FinisherRollKind kind)
        {
            Triggered = triggered;
            Chance = chance;
            Sample = sample;
            Kind = kind;
        }

        public bool Triggered { get; }
        public float Chance { get; }
        public float Sample { get; }
        public FinisherRollKind Kind { get; }
    }

    /// <summary>
    /// Pure failed-roll-indexed probability ladder for eligible finisher completions, with
    /// the eligibility rule and the low-health backstop. Every public result is finite
    /// and clamped; the final ladder entry is exactly 1 and counts as guaranteed.
    /// </summary>
    public static class FinisherPity
    {
        /// <summary>
        /// Six tracked failures reach the final 1.0 entry.
        /// </summary>
        public static int GuaranteedAfterFailures { get { return Ladder.Length - 1; } }

        /// <summary>Deterministic ordered ladder. Value = chance after N tracked failures;
        /// the final entry is exactly 1.</summary>
        private static readonly float[] Ladder = { 0.12f, 0.18f, 0.25f, 0.35f, 0.50f, 0.70f, 1.00f };

        /// <summary>Fewest combo hits an opportunity needs to count finisher-pity eligible.</summary>
        public const int MinimumComboHits = 3;
        /// <summary>Default window: health below this fraction of its maximum.</summary>
        public const float DefaultWindowHealthFraction = 0.40f;
        /// <summary>Default low-health backstop fraction.</summary>
        public const float DefaultGuaranteedHealthFraction = 0.15f;

        /// <summary>Pity chance for an exact tracked failure count. Negative failures
        /// use the first ladder value; counts at or beyond the ladder end use the final
        /// guaranteed 100% chance.</summary>
        public static float ChanceFor(int failedRolls)
        {
            // For example, two tracked failures give 0.25.
            if (failedRolls < 0) return Ladder[0];
            return failedRolls >= Ladder.Length ? Ladder[Ladder.Length - 1] : Ladder[failedRolls];
        }

        /// <summary>Eligibility: at least three combo hits and enemy health below the
        /// opening-window fraction of maximum (non-finite or out-of-range fractions clamp).</summary>
        public static bool IsEligible(int comboHits, float healthFraction, float windowFraction)
        {
            if (comboHits < MinimumComboHits) return false;
            // A window of 1 or more admits any health. Otherwise health must be strictly below it,
            // and non-finite health (read as full) never qualifies.
            return Clamp01(windowFraction) >= 1f || Health(healthFraction) < Clamp01(windowFraction);
        }

        /// <summary>Backstop first (health below the guaranteed fraction → 100%, no pity
        /// advance), then the failed-roll ladder; the final entry triggers without a sample.
        /// The caller supplies the tracked failed rolls and the normalized sample (which the
        /// caller consumes once so revisits cannot re-roll).</summary>
        public static FinisherPityRoll Evaluate(int failedRolls, float healthFraction,
            float guaranteedFraction, float sample)
        {
            // The backstop is checked before the ladder and reports its own kind, so callers can
            // leave the failure count untouched.
            if (Health(healthFraction) < Clamp01(guaranteedFraction))
                return new FinisherPityRoll(true, 1f, 0f, FinisherRollKind.GuaranteedLowHealth);
            float chance = ChanceFor(failedRolls);
            if (chance >= 1f)
                return new FinisherPityRoll(true, 1f, 0f, FinisherRollKind.GuaranteedPity);
            // A non-finite sample becomes 1, which never passes a chance below 1.
            float normalized = Sample(sample);
            // The comparison is strict, so a sample equal to the chance fails.
            return new FinisherPityRoll(normalized < chance, chance, normalized, FinisherRollKind.Rolled);
        }

        private static float Health(float fraction)
            => float.IsNaN(fraction) || float.IsInfinity(fraction) ? 1f : Clamp01(fraction);

        private static float Sample(float sample)
            => float.IsNaN(sample) || float.IsInfinity(sample) ? 1f : Clamp01(sample);

        private static float Clamp01(float value)
            => value < 0f ? 0f : value > 1f ? 1f : value;
    }
}
