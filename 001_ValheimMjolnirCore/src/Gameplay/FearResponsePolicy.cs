/*
 * Decides whether a nearby creature flees and for how long. The decision is driven by its
 * distance, a base radius, a worthiness level and a power level. Worthiness below 0.5 never causes
 * fear, and the 0.5..1 range is remapped to 0..1 to scale both reach and duration.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// The constructor is private, so values come only from None and Flee.
    /// </summary>
    public readonly struct FearResponse
    {
        private FearResponse(bool shouldFlee, float durationSeconds)
        {
            ShouldFlee = shouldFlee;
            DurationSeconds = durationSeconds;
        }

        public bool ShouldFlee { get; }
        public float DurationSeconds { get; }

        public static FearResponse None => new FearResponse(false, 0f);
        public static FearResponse Flee(float durationSeconds)
            => new FearResponse(true, durationSeconds);
    }

    public static class FearResponsePolicy
    {
        public const float MinimumWorthiness = 0.5f;
        public const float MaximumDurationSeconds = 6f;

        /// <summary>
        /// Example: radius 10, worthiness 0.75 (remapped to 0.5) and power 1 give an effective
        /// radius of 5. At distance 2 the intensity is 0.6 and the duration is 6 × 0.6 × 1 × 0.5 =
        /// 1.8 s. Worthiness of exactly 0.5 remaps to 0, giving a zero radius and no response.
        /// </summary>
        public static FearResponse Evaluate(
            FearSubject subject,
            float distance,
            float radius,
            float worthiness01,
            float power01)
        {
            if (subject != FearSubject.Nearby) return FearResponse.None;
            if (float.IsNaN(distance) || distance < 0f || radius <= 0f) return FearResponse.None;
            float worthiness = Clamp01(worthiness01);
            if (worthiness < MinimumWorthiness) return FearResponse.None;

            float power = Clamp01(power01);
            float effectiveRadius = radius * Remap(worthiness, MinimumWorthiness, 1f)
                * (0.6f + 0.4f * power);
            if (effectiveRadius <= 0f || distance > effectiveRadius) return FearResponse.None;

            float intensity = 1f - distance / effectiveRadius;
            float duration = MaximumDurationSeconds * intensity * (0.5f + 0.5f * power)
                * Remap(worthiness, MinimumWorthiness, 1f);
            // Durations under 0.75 s are dropped rather than producing a flicker of fleeing.
            return duration < 0.75f ? FearResponse.None : FearResponse.Flee(duration);
        }

        /// <summary>
        /// Uses 35% of the radius at full worthiness, and 0 below the minimum worthiness.
        /// </summary>
        public static float PresenceRadius(float radius, float worthiness01)
        {
            float worthiness = Clamp01(worthiness01);
            return worthiness < MinimumWorthiness
                ? 0f
                : radius * 0.35f * Remap(worthiness, MinimumWorthiness, 1f);
        }

        /// <summary>
        /// A degenerate or inverted range returns full scale (1) instead of dividing by zero.
        /// </summary>
        private static float Remap(float value, float low, float high)
        {
            if (high - low <= 0f) return 1f;
            return Clamp01((value - low) / (high - low));
        }

        private static float Clamp01(float value)
        {
            if (float.IsNaN(value)) return 0f;
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }
    }
}
