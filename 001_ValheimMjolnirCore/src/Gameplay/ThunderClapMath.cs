using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// The settled values of a charged ground slam. Radius, damage,
    /// stagger, and knockback interpolate with the charge; expansion is
    /// the seconds the front needs to reach the full radius.
    /// </summary>
    public readonly struct ThunderClapProfile
    {
        public ThunderClapProfile(
            float normalizedCharge,
            float radius,
            float damage,
            float stagger,
            float knockback,
            float expansionSeconds)
        {
            NormalizedCharge = normalizedCharge;
            Radius = radius;
            Damage = damage;
            Stagger = stagger;
            Knockback = knockback;
            ExpansionSeconds = expansionSeconds;
        }

        public float NormalizedCharge { get; }
        public float Radius { get; }
        public float Damage { get; }
        public float Stagger { get; }
        public float Knockback { get; }
        public float ExpansionSeconds { get; }
    }

    /// <summary>
    /// Thunder Clap math: the hold time is normalized against the charge
    /// window and shaped by a smoothstep, so early charge is gentle and
    /// top-end charge gives a much stronger slam. The expansion is the
    /// seconds the front needs to travel the full radius.
    /// </summary>
    public static class ThunderClapMath
    {
        public static ThunderClapProfile Build(
            float heldSeconds,
            float maximumChargeSeconds,
            float minimumRadius,
            float maximumRadius,
            float minimumDamage,
            float maximumDamage,
            float minimumStagger,
            float maximumStagger,
            float minimumKnockback,
            float maximumKnockback,
            float minimumExpansionSeconds,
            float maximumExpansionSeconds)
        {
            // A zero, negative or non-finite window falls back to 0.01 s, so any hold of 0.01 s or
            // more is full charge.
            float window = FinitePositive(maximumChargeSeconds, 0.01f);
            // Corrupt or absent hold duration must not tap-fire a
            // maximum slam: a non-finite reading settles at zero charge.
            float raw = heldSeconds != heldSeconds
                || heldSeconds == float.PositiveInfinity
                || heldSeconds == float.NegativeInfinity
                    ? 0f
                    : heldSeconds;
            float normalized = Clamp01(Math.Max(0f, raw) / window);
            // Smoothstep: 0.25 gives 0.156, 0.5 gives 0.5 and 0.75 gives 0.844. The profile stores
            // the uncurved value.
            float curved = normalized * normalized * (3f - 2f * normalized);
            return new ThunderClapProfile(
                normalized,
                LerpIncreasing(minimumRadius, maximumRadius, curved),
                LerpIncreasing(minimumDamage, maximumDamage, curved),
                LerpIncreasing(minimumStagger, maximumStagger, curved),
                LerpIncreasing(minimumKnockback, maximumKnockback, curved),
                LerpIncreasing(
                    minimumExpansionSeconds,
                    maximumExpansionSeconds,
                    curved));
        }

        /// <summary>
        /// Current leading radius of the expanding wave: linear from 0
        /// to the full radius over the expansion seconds, clamped so
        /// nothing exceeds it and repeated evaluation past the end is
        /// stable.
        /// </summary>
        public static float FrontRadius(
            float elapsedSeconds,
            in ThunderClapProfile profile)
        {
            float expansion = FiniteNonNegative(profile.ExpansionSeconds);
            float radius = FiniteNonNegative(profile.Radius);
            // Zero expansion means the whole radius is reached at once.
            if (expansion <= 0f)
            {
                return radius;
            }

            float progress = Clamp01(FiniteNonNegative(elapsedSeconds) / expansion);
            // Example: radius 8 over 0.4 s is 2 at 0.1 s and stays 8 from 0.4 s on.
            return radius * progress;
        }

        /// <summary>
        /// True when the front crossed the supplied distance between the
        /// previous and current ticks.
        /// </summary>
        public static bool HasFrontCrossed(
            float previousRadius,
            float currentRadius,
            float distance)
        {
            // A shrinking pair, with previous above current, crosses nothing. A target at distance
            // 0 is struck on the first tick whose radius is above 0, since FrontRadius starts at
            // 0.
            float previous = FiniteNonNegative(previousRadius);
            float current = FiniteNonNegative(currentRadius);
            float position = FiniteNonNegative(distance);
            // Half-open ring: a target exactly on the previous edge was
            // already struck, and one exactly on the current edge waits
            // for the next tick. Repeated stationary ticks therefore
            // cross nothing.
            return position >= previous && position < current;
        }

        public static bool IsComplete(
            float elapsedSeconds,
            in ThunderClapProfile profile)
        {
            // With zero expansion the clap is complete at elapsed 0.
            return FiniteNonNegative(elapsedSeconds)
                >= FiniteNonNegative(profile.ExpansionSeconds);
        }

        private static float LerpIncreasing(float from, float to, float amount)
        {
            float low = FiniteNonNegative(from);
            // The upper bound is raised to the lower, so reversed bounds collapse to the lower
            // one: from 5 to 2 always yields 5. Negative bounds become 0.
            float high = Math.Max(low, FiniteNonNegative(to));
            return low + (high - low) * Clamp01(amount);
        }

        private static float FinitePositive(float value, float fallback)
        {
            float clean = FiniteNonNegative(value);
            return clean > 0f ? clean : fallback;
        }

        private static float FiniteNonNegative(float value)
        {
            // value != value is true only for NaN.
            return value != value || value == float.PositiveInfinity
                || value == float.NegativeInfinity
                    ? 0f
                    : Math.Max(0f, value);
        }

        private static float Clamp01(float value)
        {
            return Math.Min(1f, Math.Max(0f, value));
        }
    }
}
