using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Deterministic timing shared by boss-derived spell animations and delayed attacks.
    /// Cosmetic leads are kept small so designer-configured areas are not enlarged.
    /// </summary>
    public static class BossDerivedPresentationMath
    {
        public const int RollingThunderPulseCount = 3;

        /// <summary>
        /// No telegraph below 80% charge. The lead is 0.25 s at 0.8, 0.35 s at 0.9 and 0.45 s at
        /// full charge.
        /// </summary>
        public static float ChargedLightningTelegraphLead(float normalizedCharge)
        {
            float charge = Clamp01(normalizedCharge);
            if (charge < 0.8f) return 0f;
            return Lerp(0.25f, 0.45f, (charge - 0.8f) / 0.2f);
        }

        public static float StormLineTelegraphLead(float configuredSegmentInterval)
        {
            float interval = FiniteNonNegative(configuredSegmentInterval);
            // Interval 0.1 gives the 0.18 s floor and 0.2 gives 0.30 s. Anything from about 0.254
            // up gives 0.38 s.
            return Math.Max(0.18f, Math.Min(0.38f, interval * 1.5f));
        }

        public static float RollingThunderRadius(float finalRadius, int pulseIndex)
        {
            float finalRadiusClamped = FiniteNonNegative(finalRadius);
            int index = Math.Max(0, Math.Min(RollingThunderPulseCount - 1, pulseIndex));
            // Pulses reach 42%, 71% and 100% of the final radius. Out-of-range indices reuse the
            // first or last pulse.
            return finalRadiusClamped * (0.42f + 0.29f * index);
        }

        public static float RollingThunderDelay(int pulseIndex, float expansionSeconds)
        {
            int index = Math.Max(0, Math.Min(RollingThunderPulseCount - 1, pulseIndex));
            float expansion = FiniteNonNegative(expansionSeconds);
            // A 1 s expansion gives pulses at 0, 0.18 and 0.36 s. A zero expansion still spaces
            // them 0.08 s apart.
            return Math.Max(0.08f, Math.Min(0.22f, expansion * 0.18f)) * index;
        }

        /// <summary>
        /// Keeps tasteful multi-segment discharges on attack-native effects while reserving retained
        /// object-pool visuals for the start, end, and a bounded middle sample. Gameplay damage is
        /// independent and every segment remains available to the caller.
        /// </summary>
        public static bool ShouldUseNativeSegmentVisual(int segmentIndex, int totalSegments, int visualBudget)
        {
            int segmentCount = Math.Max(1, totalSegments);
            int budget = Math.Max(1, visualBudget);
            int index = Math.Max(0, Math.Min(segmentCount - 1, segmentIndex));
            // The first and last segments always get the native visual, even when over budget.
            if (segmentCount <= budget || index == 0 || index == segmentCount - 1) return true;
            // With 10 segments and a budget of 3, the stride is 4, so 0, 4, 8 and 9 pass. The
            // forced last segment can exceed the budget by one.
            int stride = (int)Math.Ceiling(segmentCount / (double)budget);
            return index % stride == 0;
        }

        /// <summary>
        /// Best-effort periodic wake: travelled distance is coerced to finite non-negative, the
        /// cadence threshold is coerced to finite non-negative, and the wake is due exactly when
        /// travelled distance reaches the threshold. Presentation only; carries no gameplay semantics.
        /// </summary>
        public static bool IsFlightWakeDue(float travelledDistance, float nextWakeDistance)
        {
            float travelled = FiniteNonNegative(travelledDistance);
            float nextWake = FiniteNonNegative(nextWakeDistance);
            // A zero or non-finite threshold makes the wake due on every call.
            return travelled >= nextWake;
        }

        private static float FiniteNonNegative(float value)
            => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, value);
        private static float Clamp01(float value)
            => Math.Max(0f, Math.Min(1f, FiniteNonNegative(value)));
        private static float Lerp(float from, float to, float amount)
            => from + (to - from) * Clamp01(amount);
    }
}
