using System;
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>Resolved outbound lightning-hit multipliers for one authoritative hammer snapshot.</summary>
    public readonly struct LightningPotency
    {
        internal LightningPotency(float damageMultiplier, float visualScale)
        { DamageMultiplier = damageMultiplier; VisualScale = visualScale; }
        /// <summary>Original uncharged lightning effects and damage.</summary>
        public static LightningPotency Full => new LightningPotency(1f, 1f);
        /// <summary>Multiplies configured damages; never below the configured minimum share when enabled.</summary>
        public float DamageMultiplier { get; }
        /// <summary>Multiplies existing visual scalar dimensions; never below their minimum scale when enabled.</summary>
        public float VisualScale { get; }
    }

    /// <summary>Immutable mapping policy from a verified worthiness snapshot to hit effects.</summary>
    public readonly struct LightningPotencySettings
    {
        /// <summary>
        /// Non-finite inputs fall back to the defaults, and finite ones are clamped into range. A
        /// default-constructed value skips this constructor and holds zeros.
        /// </summary>
        public LightningPotencySettings(float minimumDamageShare, float minimumVisualScale, float maximumVisualScale, float curveExponent)
        {
            MinimumDamageShare = Clamp(minimumDamageShare, 0f, 1f, LightningPotencyPolicy.DefaultMinimumDamageShare);
            MinimumVisualScale = Clamp(minimumVisualScale, 0.05f, 4f, LightningPotencyPolicy.DefaultMinimumVisualScale);
            // Maximum is raised to at least minimum, so the visual lerp never runs backwards.
            MaximumVisualScale = Math.Max(MinimumVisualScale, Clamp(maximumVisualScale, 0.05f, 4f, LightningPotencyPolicy.DefaultMaximumVisualScale));
            CurveExponent = Clamp(curveExponent, 0.1f, 4f, LightningPotencyPolicy.DefaultCurveExponent);
        }

        /// <summary>Recommended default configuration values.</summary>
        public static LightningPotencySettings Default => new LightningPotencySettings(LightningPotencyPolicy.DefaultMinimumDamageShare,
            LightningPotencyPolicy.DefaultMinimumVisualScale, LightningPotencyPolicy.DefaultMaximumVisualScale, LightningPotencyPolicy.DefaultCurveExponent);
        /// <summary>Uncharged compatibility behaviour used when the feature is disabled.</summary>
        public static LightningPotencySettings Disabled => new LightningPotencySettings(1f, 1f, 1f, 1f);
        public float MinimumDamageShare { get; }
        public float MinimumVisualScale { get; }
        public float MaximumVisualScale { get; }
        public float CurveExponent { get; }

        private static float Clamp(float value, float minimum, float maximum, float fallback)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Math.Min(maximum, Math.Max(minimum, value));
        }
    }

    /// <summary>Pure, deterministic mapping from worthiness level to lightning hit intensity.</summary>
    public static class LightningPotencyPolicy
    {
        /// <summary>Recommended damage-share default.</summary>
        public const float DefaultMinimumDamageShare = 0.33f;
        /// <summary>Recommended minimum visual scale default.</summary>
        public const float DefaultMinimumVisualScale = 0.45f;
        /// <summary>Recommended maximum visual scale default.</summary>
        public const float DefaultMaximumVisualScale = 1.55f;
        public const float DefaultCurveExponent = 0.75f;

        /// <summary>Map an authoritative worthiness snapshot to configurable outbound-hit potency.</summary>
        public static LightningPotency For(float worthinessLevel, in LightningPotencySettings settings)
        {
            // The clamped level is divided by 100 and raised to the exponent, and an exponent
            // below 1 lifts low levels. Level 50 at exponent 0.75 gives about 0.59.
            float normalized = (float)Math.Pow(
                MjolnirWorthinessScale.Clamp(worthinessLevel) / 100f,
                settings.CurveExponent);
            // With the defaults, level 50 gives a damage multiplier of about 0.73 and a visual
            // scale of about 1.10.
            return new LightningPotency(
                Lerp(settings.MinimumDamageShare, 1f, normalized),
                Lerp(settings.MinimumVisualScale, settings.MaximumVisualScale, normalized));
        }

        private static float Lerp(float from, float to, float t)
        {
            return from + (to - from) * t;
        }
    }
}
