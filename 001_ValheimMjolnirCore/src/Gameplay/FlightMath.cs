/*
 * Numeric rules for hammer flight: stamina drain per second, directional pull charge, capped
 * downward speed while descending, and heavy-landing detection. Each method is stateless and takes
 * current readings from the caller.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Stamina, charge, descent and landing rules for hammer flight.
    /// </summary>
    public static class FlightMath
    {
        /// <summary>
        /// Drain is additive: the base (floored at 0) plus weighted factors clamped to [0,1] and
        /// flat sprint and low-speed-lift costs, adding up to 40 extra. Example: base 2, climb 0.5
        /// and sprinting gives 2 + 4.5 + 10 = 16.5.
        /// </summary>
        public static float StaminaPerSecond(
            float baseDrain,
            float acceleration01,
            float climb01,
            bool sprinting,
            float steering01,
            float burden01,
            bool lowSpeedLift)
        {
            float drain = Math.Max(0f, baseDrain);
            drain += Clamp01(acceleration01) * 8f;
            drain += Clamp01(climb01) * 9f;
            drain += Clamp01(steering01) * 4f;
            drain += Clamp01(burden01) * 5f;
            if (sprinting) drain += 10f;
            if (lowSpeedLift) drain += 4f;
            return drain;
        }

        public static float DirectionalPullCharge(
            float heldSeconds,
            float fullChargeSeconds)
        {
            // The full-charge time is floored at 0.01 s, so a zero setting charges instantly
            // instead of dividing by zero.
            float charge = Math.Max(0.01f, fullChargeSeconds);
            return Clamp01(Math.Max(0f, heldSeconds) / charge);
        }

        public static float GracefulDescentVelocity(
            float verticalVelocity,
            float deltaTime,
            float terminalDownwardSpeed = 4.5f,
            float brakingAcceleration = 22f)
        {
            float limit = -Math.Max(0f, terminalDownwardSpeed);
            // Rising, or falling no faster than terminal speed, returns unchanged. Only a faster
            // fall is braked toward the limit, by at most braking × deltaTime per call (22 × 0.1 =
            // 2.2).
            if (verticalVelocity >= limit) return verticalVelocity;
            return FlightSim.MoveTowards(
                verticalVelocity,
                limit,
                Math.Max(0f, brakingAcceleration) * Math.Max(0f, deltaTime));
        }

        /// <summary>
        /// Both thresholds are inclusive, and negative speeds count as zero.
        /// </summary>
        public static bool IsHeavyLanding(float horizontalSpeed, float downwardSpeed)
            => Math.Max(0f, horizontalSpeed) >= 12f || Math.Max(0f, downwardSpeed) >= 9f;

        private static float Clamp01(float value)
            => Math.Max(0f, Math.Min(1f, value));
    }
}
