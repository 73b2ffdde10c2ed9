using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// The resolved values of a summoned storm. A minimum hold means an ordinary
    /// hold can never trigger it, a maximum hold gives the charge a real ceiling,
    /// and the grants arrive at charge-proportional strength.
    /// </summary>
    public readonly struct SummonedStormProfile
    {
        internal SummonedStormProfile(
            float charge01,
            bool isMaximum,
            float durationSeconds,
            float staminaCost,
            float strikeIntervalSeconds,
            float strikeRadius,
            float strikeDamage,
            int strikesPerVolley)
        {
            Charge01 = charge01;
            IsMaximum = isMaximum;
            DurationSeconds = durationSeconds;
            StaminaCost = staminaCost;
            StrikeIntervalSeconds = strikeIntervalSeconds;
            StrikeRadius = strikeRadius;
            StrikeDamage = strikeDamage;
            StrikesPerVolley = strikesPerVolley;
        }

        public float Charge01 { get; }
        public bool IsMaximum { get; }
        public float DurationSeconds { get; }
        public float StaminaCost { get; }

        /// <summary>
        /// Seconds between scheduled strikes.
        /// </summary>
        public float StrikeIntervalSeconds { get; }
        public float StrikeRadius { get; }
        public float StrikeDamage { get; }

        /// <summary>
        /// How many lightning bursts one scheduled strike can resolve.
        /// </summary>
        public int StrikesPerVolley { get; }
    }

    public static class StormCallMath
    {
        /// <summary>Storm power at the commitment threshold, before the tier scale.</summary>
        public const float MinimumScale = 0.5f;

        /// <summary>
        /// The shortest window between the minimum and the maximum hold.
        /// </summary>
        public const float MinimumChargeWindowSeconds = 0.25f;
        /// <summary>Cap on one strike's damage.</summary>
        public const float MaximumStrikeDamage = 220f;
        public const float MaximumStrikeRadius = 45f;

        /// <summary>
        /// Floor on the interval between scheduled strikes.
        /// </summary>
        public const float MinimumStrikeIntervalSeconds = 0.6f;

        /// <summary>
        /// Cap on the lightning bursts one scheduled strike resolves.
        /// </summary>
        public const int MaximumStrikesPerVolley = 8;

        /// <summary>
        /// Share of the configured strike radius at the commitment threshold.
        /// </summary>
        private const float MinimumRadiusScale = 0.72f;
        /// <summary>
        /// Any unlisted tier gets 0.4.
        /// </summary>
        public static float TierScale(WorthinessTier tier)
        {
            switch (tier)
            {
                case WorthinessTier.ThorApproved: return 1f;
                case WorthinessTier.StormBearer: return 0.75f;
                case WorthinessTier.ThunderWielder: return 0.6f;
                case WorthinessTier.MjolnirResponds: return 0.5f;
                default: return 0.4f;
            }
        }

        /// <summary>
        /// The ceiling always sits at least 0.25 s past the minimum, so Charge01 never divides by
        /// zero. Min 1 with max 1.1 gives 1.25.
        /// </summary>
        public static float MaximumHoldSeconds(float minimumSeconds, float maximumSeconds)
        {
            return Math.Max(
                Sanitize(minimumSeconds) + MinimumChargeWindowSeconds,
                Sanitize(maximumSeconds));
        }

        public static bool IsCommitted(float heldSeconds, float minimumSeconds)
        {
            // Negative and non-finite values sanitize to 0, so a zero minimum commits at once.
            return Sanitize(heldSeconds) >= Sanitize(minimumSeconds);
        }

        /// <summary>
        /// Zero at the commitment threshold and one at the maximum hold;
        /// <see cref="Build"/> maps it onto <see cref="MinimumScale"/>..1.
        /// </summary>
        public static float Charge01(
            float heldSeconds, float minimumSeconds, float maximumSeconds)
        {
            float minimum = Sanitize(minimumSeconds);
            float maximum = MaximumHoldSeconds(minimum, maximumSeconds);
            // Min 1, max 3 and held 2 give 0.5. Holds below the minimum clamp to 0.
            return Clamp01((Sanitize(heldSeconds) - minimum) / (maximum - minimum));
        }

        /// <summary>
        /// True once the hold has reached the authored ceiling. Thresholded rather
        /// than exactly equal so floating-point rounding cannot keep a full charge
        /// from counting as complete.
        /// </summary>
        public static bool IsMaximum(float charge01)
        {
            // Anything at or above 0.999 counts as a full charge.
            return Clamp01(charge01) >= 0.999f;
        }

        /// <summary>
        /// Sustained-hold progress on the shared 0..maximum axis, in [0, 1]. The
        /// minimum/commit relationship is deliberately not reapplied here: an
        /// accessibility clock is "am I still holding, and for how much of what
        /// window" rather than the charge's lower-anchored vocabulary.
        /// </summary>
        public static float HoldProgress(
            float heldSeconds, float minimumSeconds, float maximumSeconds)
        {
            float maximum = MaximumHoldSeconds(minimumSeconds, maximumSeconds);
            return maximum <= 0f ? 0f : Clamp01(Sanitize(heldSeconds) / maximum);
        }

        /// <summary>
        /// The commitment threshold's normalized position on <see cref="HoldProgress"/>'s axis,
        /// for the HUD's "commit here" tick. Holds ending before this mark are inert.
        /// </summary>
        public static float CommitMark(float minimumSeconds, float maximumSeconds)
        {
            float minimum = Sanitize(minimumSeconds);
            float maximum = MaximumHoldSeconds(minimum, maximumSeconds);
            // Min 1 with max 3 places the tick at about 0.33.
            return maximum <= 0f ? 0f : Clamp01(minimum / maximum);
        }

        public static SummonedStormProfile Build(
            float charge01,
            float configuredDuration,
            float configuredStamina,
            float configuredStrikeInterval,
            float configuredStrikeRadius,
            float configuredStrikeDamage,
            int configuredStrikesPerVolley,
            float tierScale = 1f)
        {
            float clampedCharge = Clamp01(charge01);
            // Tier scale is kept in [0.05, 1]; a non-finite tier scale becomes 0.05.
            float tempo = Clamp(tierScale, 0.05f, 1f);
            // Charge 0.5 at tier 0.75 gives Lerp(0.5, 1, 0.5) × 0.75 = 0.5625.
            float scale = Lerp(MinimumScale, 1f, clampedCharge) * tempo;
            // Dividing by scale makes weaker storms strike less often. Interval 2 at scale 0.5
            // becomes 4 s; the 0.01 floor prevents division by zero.
            float strikeInterval = Sanitize(configuredStrikeInterval)
                / Math.Max(0.01f, scale);

            // Duration is clamped by StormSummonPolicy, so a zero configured duration still lasts
            // 5 s. The interval never drops below 0.6 s. Radius uses its own 0.72..1 ramp times
            // the tier scale, so radius 20 at zero charge and full tier is 14.4.
            return new SummonedStormProfile(
                clampedCharge,
                IsMaximum(clampedCharge),
                StormSummonPolicy.Duration(Sanitize(configuredDuration) * scale),
                Sanitize(configuredStamina) * scale,
                Math.Max(MinimumStrikeIntervalSeconds, strikeInterval),
                Clamp(Sanitize(configuredStrikeRadius) * Lerp(MinimumRadiusScale, 1f, clampedCharge)
                    * tempo, 0f, MaximumStrikeRadius),
                Clamp(Sanitize(configuredStrikeDamage) * scale, 0f, MaximumStrikeDamage),
                StrikesPerVolley(configuredStrikesPerVolley, scale));
        }

        /// <summary>
        /// Scales the configured count: at least one while any is configured,
        /// at most <see cref="MaximumStrikesPerVolley"/>.
        /// </summary>
        public static int StrikesPerVolley(int configuredStrikesPerVolley, float scale)
        {
            // Math.Round rounds midpoints to even, so 5 × 0.5 = 2.5 gives 2. Any positive
            // configured count yields at least one burst.
            if (configuredStrikesPerVolley <= 0) return 0;
            int scaled = (int)Math.Round(configuredStrikesPerVolley * (double)Clamp(scale, 0f, 1f));
            return Math.Min(MaximumStrikesPerVolley, Math.Max(1, scaled));
        }

        private static float Lerp(float from, float to, float t)
        {
            return from + (to - from) * t;
        }

        private static bool IsNotFinite(float value)
            => float.IsNaN(value) || float.IsInfinity(value);

        /// <summary>
        /// Unlike the other policies, this sanitizer also turns negative values into 0.
        /// </summary>
        private static float Sanitize(float value)
            => IsNotFinite(value) ? 0f : Math.Max(0f, value);

        private static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        /// <summary>
        /// Non-finite values take the lower bound.
        /// </summary>
        private static float Clamp(float value, float minimum, float maximum)
            => IsNotFinite(value)
                ? minimum
                : Math.Min(maximum, Math.Max(minimum, value));
    }
}
