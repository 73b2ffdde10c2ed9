/*
 * Converts how long the crosshair charge was held into one strength profile. Held time over the
 * full-charge time gives a raw fraction in [0,1]. A smoothstep curve then eases that fraction, and
 * the eased value interpolates every min/max stat pair.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay
{
    public readonly struct CrosshairLightningProfile
    {
        public CrosshairLightningProfile(
            float normalizedCharge,
            float damage,
            float radius,
            float stagger,
            float knockback,
            float density)
        {
            NormalizedCharge = normalizedCharge;
            Damage = damage;
            Radius = radius;
            Stagger = stagger;
            Knockback = knockback;
            Density = density;
        }

        public float NormalizedCharge { get; }
        public float Damage { get; }
        public float Radius { get; }
        public float Stagger { get; }
        public float Knockback { get; }
        public float Density { get; }
    }

    public static class CrosshairLightningMath
    {
        /// <summary>
        /// NormalizedCharge stores the raw fraction, while the stats use the eased value. For
        /// example, a quarter charge gives an effect of 0.25² × (3 − 0.5) = 0.15625, so damage with
        /// bounds 10..30 comes to 13.125.
        /// </summary>
        public static CrosshairLightningProfile Build(
            float heldSeconds,
            float maximumChargeSeconds,
            float minimumDamage,
            float maximumDamage,
            float minimumRadius,
            float maximumRadius,
            float minimumStagger,
            float maximumStagger,
            float minimumKnockback,
            float maximumKnockback,
            float minimumDensity,
            float maximumDensity)
        {
            // A zero, negative or non-finite full-charge time falls back to 0.01 s, which keeps
            // the division finite.
            float charge = FinitePositive(maximumChargeSeconds, 0.01f);
            float raw = Clamp01(FiniteNonNegative(heldSeconds) / charge);
            float effect = raw * raw * (3f - 2f * raw);
            return new CrosshairLightningProfile(
                raw,
                LerpIncreasing(minimumDamage, maximumDamage, effect),
                LerpIncreasing(minimumRadius, maximumRadius, effect),
                LerpIncreasing(minimumStagger, maximumStagger, effect),
                LerpIncreasing(minimumKnockback, maximumKnockback, effect),
                LerpIncreasing(minimumDensity, maximumDensity, effect));
        }

        /// <summary>
        /// Both bounds are coerced non-negative, and a maximum below the minimum is raised to it,
        /// so a stat never falls as charge rises.
        /// </summary>
        private static float LerpIncreasing(float from, float to, float amount)
        {
            float minimum = FiniteNonNegative(from);
            float maximum = Math.Max(minimum, FiniteNonNegative(to));
            return minimum + (maximum - minimum) * Clamp01(amount);
        }

        private static float FinitePositive(float value, float fallback)
        {
            float finite = FiniteNonNegative(value);
            return finite > 0f ? finite : fallback;
        }

        private static float FiniteNonNegative(float value)
            => float.IsNaN(value) || float.IsInfinity(value) ? 0f : Math.Max(0f, value);

        private static float Clamp01(float value)
            => Math.Min(1f, Math.Max(0f, value));
    }
}
