/*
 * Checks for a summoned storm: whether the stored charge meets the minimum, its duration limits,
 * the remaining share, expiry, and whether it grants charge. StormCallMath.Build passes its scaled
 * duration through Duration. Non-finite inputs become zero, or the lower bound when clamping.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Rules for a summoned storm: whether the stored charge allows it, how long
    /// it lasts and whether it grants charge.
    /// </summary>
    public static class StormSummonPolicy
    {
        public const float MaximumDurationSeconds = 180f;
        public const float MinimumDurationSeconds = 5f;

        public static bool CanSummon(float storedCharge, float minimumCharge)
        {
            // A non-finite stored charge never summons; a negative or non-finite minimum counts as
            // zero.
            return !IsNotFinite(storedCharge) && storedCharge >= FiniteNonNegative(minimumCharge);
        }

        public static float Duration(float configuredSeconds)
        {
            // A non-finite value gives the 5 s minimum; for example, 300 gives 180 and 2 gives 5.
            return Clamp(
                configuredSeconds, MinimumDurationSeconds, MaximumDurationSeconds);
        }

        public static float Remaining01(float elapsedSeconds, float durationSeconds)
        {
            float duration = FiniteNonNegative(durationSeconds);
            // A zero or invalid duration reports nothing remaining instead of dividing by zero.
            if (duration <= 0f)
            {
                return 0f;
            }

            // After 30 s of a 120 s storm this gives 0.75; past the end it clamps to 0.
            return Clamp01(1f - FiniteNonNegative(elapsedSeconds) / duration);
        }

        public static bool IsExpired(float elapsedSeconds, float durationSeconds)
        {
            // A zero duration counts as expired at once, matching Remaining01's zero.
            return FiniteNonNegative(elapsedSeconds) >= FiniteNonNegative(durationSeconds);
        }

        public static bool GrantsCharge(bool stormIsSummoned)
        {
            // Only a storm that was not summoned grants charge.
            return !stormIsSummoned;
        }

        private static bool IsNotFinite(float value)
            => float.IsNaN(value) || float.IsInfinity(value);

        private static float FiniteNonNegative(float value)
            => IsNotFinite(value) ? 0f : Math.Max(0f, value);

        private static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        private static float Clamp(float value, float minimum, float maximum)
         => IsNotFinite(value)
                ? minimum
                : Math.Min(maximum, Math.Max(minimum, value));
    }
}
