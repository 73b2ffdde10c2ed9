namespace ValheimMjolnir.Core.Gameplay
{
    using System;

    /// <summary>
    /// Arithmetic for the forward leap behind a dash skill.
    ///
    /// The leap approaches the target requested rather than the crosshair ray,
    /// which is why the warrior dashes onto whatever he is trying to cut down
    /// even when the aim point sits below it. Kept free of the engine so it can
    /// be tested on its own; the plugin supplies the physics and the vectors.
    /// </summary>
    public static class LeapMath
    {
        /// <summary>
        /// How far below the camera ray the leap may drive. Just above the
        /// ground, so an up-the-nose ray still means level ahead.
        /// </summary>
        public const float MinimumPitchDegrees = -20f;

        /// <summary>
        /// Closest the leap will stop to the point it is aimed at.
        /// </summary>
        public const float MinimumAnchorDistance = 3.5f;

        /// <summary>
        /// Time the leap is given even at standstill, so even an ideal run never
        /// registers as departure before the strike.
        /// </summary>
        public const float MinimumPullSeconds = 0.2f;

        const float AnchorClearance = 1.2f;
        const float LeadInSeconds = 0.09f;
        const float AttackSeconds = 0.12f;
        const float ReleaseSeconds = 0.15f;
        const float LeadInStrength = 0.25f;
        const float ReleaseStrength = 0.6f;

        /// <summary>
        /// The pitch to use, lifted to the floor if the ray passes under it. A non
        /// finite request means level, since an unusable aim solve must not turn
        /// into a drive through the ground.
        /// </summary>
        public static float ClampPitch(float pitchDegrees)
        {
            if (IsNotFinite(pitchDegrees)) return 0f;
            // The range is −20° to 90°; for example, −35 becomes −20.
            return Math.Max(MinimumPitchDegrees, Math.Min(90f, pitchDegrees));
        }

        /// <summary>
        /// How far from the origin the leap should stop. Never the whole remaining
        /// distance: stopping short is what keeps it from carrying him into
        /// the target. A non finite probe falls back to the full configured range.
        /// </summary>
        public static float AnchorDistance(float probedDistance, float maximumRange)
        {
            float range = FiniteNonNegative(maximumRange);
            if (IsNotFinite(probedDistance)) return range;
            // Worked: a 10 m probe with an 8 m range gives 8. A 4 m probe gives 2.8, which
            // HasReachRoom then rejects. A probe under 1.2 m comes back negative, and a NaN range
            // reads as 0.
            return Math.Min(range, Math.Max(0f, probedDistance) - AnchorClearance);
        }

        /// <summary>
        /// Whether the point is far enough off that the leap has anywhere to go.
        /// A non finite distance has nothing to be measured against the minimum.
        /// </summary>
        public static bool HasReachRoom(float anchorDistance)
        {
            return !IsNotFinite(anchorDistance) && anchorDistance >= MinimumAnchorDistance;
        }

        /// <summary>
        /// How long the pull runs: the time to cover the distance plus a touch, so
        /// an ideal run arrives as the drive releases on. Bad input reads as a short
        /// pull rather than one that runs on until the fallback strike.
        /// </summary>
        public static float PullSeconds(float anchorDistance, float pullSpeed, float maximumSeconds)
        {
            float cap = Math.Max(MinimumPullSeconds, FiniteNonNegative(maximumSeconds));
            float speed = FiniteNonNegative(pullSpeed);
            // Zero, negative or NaN speed, and a NaN distance, all give the 0.2 s minimum.
            if (speed <= 0.001f || IsNotFinite(anchorDistance)) return MinimumPullSeconds;

            // Worked: 12 m at 20 m/s gives 0.6 + 0.09 = 0.69 s. That is then capped by
            // maximumSeconds, but never below 0.2 s.
            float travel = Math.Max(0f, anchorDistance) / speed + LeadInSeconds;
            return Math.Max(MinimumPullSeconds, Math.Min(cap, travel));
        }

        /// <summary>
        /// Where along the pull the body is driving, as a fraction of the configured
        /// acceleration. It would backfire to drive at full strength from frame one:
        /// the vertical spring bounces him and the stance has not committed. Instead
        /// a short lead-in, an attack ramp, an even cruise, then a release that hands
        /// the motion back to the forward wind-up. It never falls to zero, so the run
        /// always has something moving it forward.
        /// </summary>
        public static float PullSpeedFactor(float elapsed, float pullSeconds)
        {
            // The phases run in order: lead-in at 0.25 for 0.09 s, a ramp to 1 over the next 0.12
            // s, cruise, then an ease to 0.6 over the last 0.15 s. Past the end the factor stays
            // 0.6, and a non-positive or NaN elapsed reads as lead-in.
            if (IsNotFinite(elapsed) || elapsed <= 0f) return LeadInStrength;

            float seconds = Math.Max(MinimumPullSeconds, FiniteNonNegative(pullSeconds));
            if (elapsed >= seconds) return ReleaseStrength;
            if (elapsed < LeadInSeconds) return LeadInStrength;

            // Worked: 0.15 s in gives 0.25 + 0.75 × 0.5 = 0.625. The ramp is tested before the
            // release window, so on pulls shorter than 0.21 s the ramp runs until the end check
            // takes over.
            if (elapsed < LeadInSeconds + AttackSeconds)
            {
                float ramp = (elapsed - LeadInSeconds) / AttackSeconds;
                return LeadInStrength + (1f - LeadInStrength) * ramp;
            }

            float releaseStart = seconds - ReleaseSeconds;
            if (elapsed <= releaseStart) return 1f;

            float release = (elapsed - releaseStart) / ReleaseSeconds;
            // Worked: 0.075 s into the 0.15 s release gives 1 − 0.4 × 0.5 = 0.8.
            return 1f - (1f - ReleaseStrength) * Math.Min(1f, release);
        }

        /// <summary>
        /// How far along the pose is towards reaching forward, 0..1, for a leap that
        /// has been running for <paramref name="elapsed"/> seconds. Reaching stays
        /// early in the attack so the body arrives extended rather than still folded
        /// back when the hit lands.
        /// </summary>
        public static float Reach01(float elapsed)
        {
            if (IsNotFinite(elapsed) || elapsed <= 0f) return 0f;
            // Full reach comes at 0.09 s, the end of the lead-in; for example, 0.045 s gives 0.5.
            return Math.Min(1f, elapsed / LeadInSeconds);
        }

        /// <summary>
        /// Whether an airborne leap may chain again. Grounded chains always; in air
        /// only once the cooldown since the last chain has elapsed.
        /// </summary>
        public static bool IsChainAllowed(bool isGrounded, float now, float readyAt)
        {
            if (isGrounded) return true;
            // In the air a NaN clock never allows a chain, while a NaN readyAt imposes no
            // cooldown.
            return !IsNotFinite(now) && (IsNotFinite(readyAt) || now >= readyAt);
        }

        /// <summary>
        /// Whether the run a leap needs fits under what is overhead. Too low there is
        /// no time to reach before he hits what is now above him. A non finite
        /// reading is treated as clear, matching a probe that found nothing to hit.
        /// </summary>
        public static bool HasHeadroom(float ceilingDistance, float requiredClearance)
        {
            // A NaN or negative required clearance reads as 0, so any finite non-negative distance
            // passes.
            return IsNotFinite(ceilingDistance) || ceilingDistance >= FiniteNonNegative(requiredClearance);
        }

        static bool IsNotFinite(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value);
        }

        static float FiniteNonNegative(float value)
        {
            return IsNotFinite(value) ? 0f : Math.Max(0f, value);
        }
    }
}
