using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Helpers for steering a recalled hammer around obstacles back to its owner.
    /// </summary>
    public static class RecallSteeringPolicy
    {
        /// <summary>Sentinel score for a probe whose full offset is blocked.</summary>
        public const float BlockedScore = -100f;

        /// <summary>
        /// Brief hysteresis for nearly equal left/right probes. It prevents a
        /// terrain seam or contact jitter from flickering between two sides.
        /// </summary>
        public const float DetourSideLockSeconds = 0.3f;

        /// <summary>
        /// Alignment with the target weighs twice as much as vertical alignment times bias.
        /// Sticking with the active side adds 1, which favours keeping the current side. Alignment
        /// 0.8, vertical 0.5 and bias 0.4 give 1.8, or 2.8 on the active side.
        /// </summary>
        public static float ScoreCandidate(
            bool blocked, float alignmentWithTarget, float verticalAlignment,
            float verticalBias, bool matchesActiveSide
        )
        {
            if (blocked)
            {
                return BlockedScore;
            }

            float directScore = Sanitize(alignmentWithTarget) * 2f
                + Sanitize(verticalAlignment) * Sanitize(verticalBias);
            return matchesActiveSide ? directScore + 1f : directScore;
        }

        /// <summary>
        /// Without an active side, nothing is held. The current side is kept only while the lock
        /// timer is under 0.3 s.
        /// </summary>
        public static bool ShouldHoldDetourSide(
            RecallDetourSide activeSide, RecallDetourSide bestSide, float lockTimerSeconds)
            => activeSide != RecallDetourSide.None
                && activeSide != bestSide
                && Sanitize(lockTimerSeconds) < DetourSideLockSeconds;

        /// <summary>
        /// Returns the new no-progress timer.
        /// Any measurable closure clears the timer; otherwise it accumulates time.
        /// </summary>
        public static float AdvanceNoProgressTimer(
            float distanceToTarget, float lastDistanceToTarget, float noProgressSeconds,
            float deltaSeconds)
        {
            // Progress must close more than 0.05 m in one step; smaller closures count as
            // stalling.
            bool progressed = Sanitize(distanceToTarget)
                < Sanitize(lastDistanceToTarget) - 0.05f;
            return progressed
                ? 0f
                : Math.Max(0f, Sanitize(noProgressSeconds) + Math.Max(0f, Sanitize(deltaSeconds)));
        }

        /// <summary>
        /// The fallback waits for real lack of progress.
        /// <paramref name="noProgressSeconds"/> must already include this frame.
        /// </summary>
        public static bool ShouldUseFallback(
            bool steeringEnabled, float noProgressSeconds, float stuckDetectionSeconds)
            => steeringEnabled
                && Sanitize(noProgressSeconds) >= Sanitize(stuckDetectionSeconds);

        /// <summary>
        /// Exponential smoothing keeps turning independent of frame rate. Responsiveness 8 at dt
        /// 0.016 gives about 0.12. Zero responsiveness never turns.
        /// </summary>
        public static float SteeringFactor(float responsiveness, float deltaSeconds)
            => 1f - (float)Math.Exp(
                -Math.Max(0f, Sanitize(responsiveness))
                * Math.Max(0f, Sanitize(deltaSeconds)));

        /// <summary>
        /// Steers straight at the owner when steering is off, inside the catch deceleration
        /// distance, or during any positive recall hold.
        /// </summary>
        public static bool ShouldSteerDirectly(
            bool steeringEnabled, float distance, float catchDecelerationDistance,
            float recallHoldSeconds)
            => !steeringEnabled
                || Sanitize(distance) <= Sanitize(catchDecelerationDistance)
                || Sanitize(recallHoldSeconds) > 0f;

        private static float Sanitize(float value)
            => float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
    }
}
