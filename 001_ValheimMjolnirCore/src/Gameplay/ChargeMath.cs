using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Pure, allocation-free math backing ChargeController: a quick-ease speed ramp,
    /// a speed-scaled steering clamp, obstacle classification, and the bounded-lifetime
    /// predicate. Unity-free so the boundary/edge contract is unit-testable.
    /// </summary>
    public static class ChargeMath
    {
        /// <summary>Seconds to full-from-launch speed (quick-ease).</summary>
        public const float RampSeconds = 0.35f;

        /// <summary>
        /// Quick-ease ramp from launch speed to sprint-scaled max. Inputs coerce to finite
        /// non-negative; maximum is floored at the launch speed.
        /// </summary>
        public static float Speed(float elapsedSeconds, float launchSpeed, float maximumSpeed)
        {
            float launch = FiniteNonNegative(launchSpeed);
            // The maximum is floored at the launch speed, so the ramp never slows the charge.
            float maximum = Math.Max(launch, FiniteNonNegative(maximumSpeed));
            float progress = Clamp01(FiniteNonNegative(elapsedSeconds) / RampSeconds);
            // Quick ease-out: full speed is reached at the end of the ramp.
            float eased = 1f - (1f - progress) * (1f - progress);
            return launch + (maximum - launch) * eased;
        }

        /// <summary>
        /// Steering blend clamped by current speed: at zero speed the full blend is
        /// available; at max speed it falls to 40%. Degenerate max collapses to the
        /// clamped blend.
        /// </summary>
        public static float SteeringBlend(float currentSpeed, float maximumSpeed, float maximumBlend)
        {
            float blend = Clamp01(maximumBlend);
            float maximum = FiniteNonNegative(maximumSpeed);
            // A maximum at or below 0.01 skips speed scaling and avoids dividing by near zero.
            if (maximum <= 0.01f) return blend;
            float progress = Clamp01(FiniteNonNegative(currentSpeed) / maximum);
            // At full speed a 0.8 blend falls to 0.32.
            return blend * (1f - progress * 0.6f);
        }

        /// <summary>
        /// Classify a resolved charge obstacle: terrain is heavy; characters resolve to none
        /// here (the controller owns hit handling); any other non-destructible collider is
        /// heavy; destructible at/below the light threshold is light-breakable; destructible
        /// above the threshold is heavy.
        /// </summary>
        public static ChargeImpact Classify(
            bool isTerrain,
            bool isCharacter,
            bool isDestructible,
            float structureHealth,
            float lightStructureThreshold)
        {
            // Order matters: terrain outranks the character flag, and the character flag outranks
            // destructibility.
            if (isTerrain) return ChargeImpact.Heavy;
            if (isCharacter) return ChargeImpact.None;
            if (!isDestructible) return ChargeImpact.Heavy;
            // Health equal to the threshold is light. A non-finite health reads as 0, which is
            // also light.
            if (FiniteNonNegative(structureHealth) <= FiniteNonNegative(lightStructureThreshold))
            {
                return ChargeImpact.Light;
            }
            return ChargeImpact.Heavy;
        }

        /// <summary>
        /// Bounded lifetime: spent when travel or elapsed crosses its cap (inclusive).
        /// Non-finite caps/readings coerce to non-negative.
        /// </summary>
        public static bool IsSpent(float elapsedSeconds, float travelled, float maximumSeconds, float maximumDistance)
        {
            // A zero or non-finite cap counts as already reached, so the charge is spent at once.
            return FiniteNonNegative(elapsedSeconds) >= FiniteNonNegative(maximumSeconds)
                || FiniteNonNegative(travelled) >= FiniteNonNegative(maximumDistance);
        }

        private static bool IsNotFinite(float value) => float.IsNaN(value) || float.IsInfinity(value);
        private static float FiniteNonNegative(float value) => IsNotFinite(value) ? 0f : Math.Max(0f, value);
        private static float Clamp01(float value)
            => IsNotFinite(value) ? 0f : Math.Min(1f, Math.Max(0f, value));
    }
}
