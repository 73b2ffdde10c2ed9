using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Tunable settings for guided Mjolnir flight. Values are sanitized and
    /// clamped on construction.
    /// </summary>
    public readonly struct ThrowGuidanceSettings
    {
        /// <summary>
        /// Every float is sanitized first: NaN or infinity becomes 0, so a NaN radius disables the
        /// feature instead of propagating.
        /// </summary>
        public ThrowGuidanceSettings(
            bool magnetismEnabled,
            float magnetismRadius,
            float magnetismConeDegrees,
            float magnetismTurnRate,
            float magnetismMinimumSpeed,
            float magnetismMinimumCharge,
            bool chainingEnabled,
            int chainMaximumTargets,
            float chainRadius,
            float chainConeDegrees,
            float chainSpeedRetention,
            float chainMinimumCharge,
            bool avoidanceEnabled,
            float avoidanceProbeDistance,
            float avoidanceVerticalBias)
        {
            MagnetismEnabled = magnetismEnabled;
            MagnetismRadius = Math.Max(0f, Sanitize(magnetismRadius));
            // Cone values are half-angles: 180 admits every direction.
            MagnetismConeDegrees = Clamp(Sanitize(magnetismConeDegrees), 0f, 180f);
            MagnetismTurnRate = Math.Max(0f, Sanitize(magnetismTurnRate));
            MagnetismMinimumSpeed = Math.Max(0f, Sanitize(magnetismMinimumSpeed));
            MagnetismMinimumCharge = Clamp(Sanitize(magnetismMinimumCharge), 0f, 1f);
            ChainingEnabled = chainingEnabled;
            // A non-positive count disables chaining.
            ChainMaximumTargets = Math.Max(0, chainMaximumTargets);
            ChainRadius = Math.Max(0f, Sanitize(chainRadius));
            ChainConeDegrees = Clamp(Sanitize(chainConeDegrees), 0f, 180f);
            ChainSpeedRetention = Clamp(Sanitize(chainSpeedRetention), 0f, 1f);
            ChainMinimumCharge = Clamp(Sanitize(chainMinimumCharge), 0f, 1f);
            AvoidanceEnabled = avoidanceEnabled;
            AvoidanceProbeDistance = Math.Max(0f, Sanitize(avoidanceProbeDistance));
            AvoidanceVerticalBias = Math.Max(0f, Sanitize(avoidanceVerticalBias));
        }

        public bool MagnetismEnabled { get; }
        public float MagnetismRadius { get; }
        public float MagnetismConeDegrees { get; }
        public float MagnetismTurnRate { get; }
        public float MagnetismMinimumSpeed { get; }
        public float MagnetismMinimumCharge { get; }
        public bool ChainingEnabled { get; }
        public int ChainMaximumTargets { get; }
        public float ChainRadius { get; }
        public float ChainConeDegrees { get; }
        public float ChainSpeedRetention { get; }
        public float ChainMinimumCharge { get; }
        public bool AvoidanceEnabled { get; }
        public float AvoidanceProbeDistance { get; }
        public float AvoidanceVerticalBias { get; }

        private static float Sanitize(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) ? value : 0f;
        }

        private static float Clamp(float value, float minimum, float maximum)
        {
            return value < minimum ? minimum : value > maximum ? maximum : value;
        }
    }

    /// <summary>
    /// Target acquisition and flight guidance math for the thrown hammer.
    /// Callers own object discovery and line-of-sight checks.
    /// </summary>
    public static class ThrowGuidancePolicy
    {
        /// <summary>
        /// Upper bound on the obstacle lookahead distance.
        /// </summary>
        public const float MaximumProbeDistance = 24f;

        /// <summary>
        /// Seconds between target searches.
        /// </summary>
        public const float AcquisitionIntervalSeconds = 0.1f;

        /// <summary>
        /// Cosine of a cone half-angle in degrees, clamped to 0..180.
        /// </summary>
        public static float ConeCosine(float degrees)
        {
            // Half-angle in degrees to a dot-product limit: 0 gives 1, 60 gives 0.5, 90 gives 0,
            // 180 gives -1.
            return (float)Math.Cos(Clamp(Sanitize(degrees), 0f, 180f) * Math.PI / 180.0);
        }

        /// <summary>
        /// Whether magnetism is enabled and the hammer has enough charge and
        /// speed to be steered toward a target.
        /// </summary>
        public static bool CanTrack(
            in ThrowGuidanceSettings settings,
            float normalizedCharge,
            float speed)
        {
            // A zero radius or zero turn rate disables tracking even with the flag on.
            return settings.MagnetismEnabled
                && settings.MagnetismRadius > 0f
                && settings.MagnetismTurnRate > 0f
                && Sanitize(speed) >= settings.MagnetismMinimumSpeed
                && Sanitize(normalizedCharge) >= settings.MagnetismMinimumCharge;
        }

        /// <summary>
        /// Distance, line-of-sight and aim-cone gate for an already gathered
        /// target candidate.
        /// </summary>
        public static bool IsAcquirable(
            float distance,
            float radius,
            float alignmentDot,
            float coneDegrees,
            bool lineOfSight)
        {
            float clampedDistance = Sanitize(distance);
            // Candidates within 0.01 of the hammer are never acquired, so a target at the hammer's
            // own position cannot be picked.
            return lineOfSight
                && clampedDistance > 0.01f
                && clampedDistance <= Math.Max(0f, Sanitize(radius))
                && AbilityMath.IsInsideAimCone(
                    Clamp(Sanitize(alignmentDot), -1f, 1f),
                    coneDegrees);
        }

        /// <summary>
        /// Ranking score for a candidate: alignment weighted twice plus
        /// closeness. Higher is better.
        /// </summary>
        public static float ScoreCandidate(float distance, float radius, float alignmentDot)
        {
            float clampedDistance = Math.Max(0f, Sanitize(distance));
            float clampedRadius = Math.Max(0.01f, Sanitize(radius));
            float closeness = Clamp(1f - clampedDistance / clampedRadius, 0f, 1f);
            // The range is -2..3. Example: dead ahead at the radius edge scores 2, the same as dot
            // 0.5 at zero distance, so alignment dominates.
            return Clamp(Sanitize(alignmentDot), -1f, 1f) * 2f + closeness;
        }

        /// <summary>
        /// Steering strength from 0 to 1.
        ///
        /// The angular term is 0 at the cone boundary and rises linearly to 1
        /// when the target is dead ahead. A near-zero cone collapses the range,
        /// so the term is 1 only when the alignment reaches the cone cosine and
        /// 0 otherwise. The angular term is multiplied by a linear distance
        /// falloff over the radius.
        /// </summary>
        public static float Strength01(float alignmentDot, float coneDegrees, float distance, float radius)
        {
            // Example: cone 30 gives limit 0.866, and dot 0.933 gives an angle term of 0.5.
            // Distance 5 of radius 10 gives 0.5, so the strength is 0.25.
            float coneLimit = ConeCosine(coneDegrees);
            float align = Clamp(Sanitize(alignmentDot), -1f, 1f);
            // This is 1 minus the cone cosine, the span of dot values inside the cone, not half of
            // any angle.
            float halfCone = 1f - coneLimit;
            float angle;
            if (halfCone <= 0.00001f)
            {
                angle = align >= coneLimit ? 1f : 0f;
            }
            else
            {
                angle = Clamp((align - coneLimit) / halfCone, 0f, 1f);
            }
            float clampedRadius = Math.Max(0.01f, Sanitize(radius));
            float distanceTerm = Clamp(1f - Math.Max(0f, Sanitize(distance)) / clampedRadius, 0f, 1f);
            return Clamp(angle * distanceTerm, 0f, 1f);
        }

        /// <summary>
        /// Example: 360 deg/s at strength 0.5 over 0.1 s turns 18 degrees.
        /// </summary>
        public static float TurnDegrees(float turnRateDegreesPerSecond, float strength01, float deltaSeconds)
        {
            return Math.Max(0f, Sanitize(turnRateDegreesPerSecond))
                * Clamp(Sanitize(strength01), 0f, 1f)
                * Math.Max(0f, Sanitize(deltaSeconds));
        }

        /// <summary>
        /// Example: base 4 at speed 40 gives 4 + 6 = 10. Speed 200 would give 34 but stops at 24,
        /// as does any base above 24.
        /// </summary>
        public static float ProbeDistance(float baseDistance, float speed)
        {
            float clampedBase = Math.Max(0f, Sanitize(baseDistance));
            float speedTerm = Math.Max(0f, Sanitize(speed)) * 0.15f;
            return Clamp(clampedBase + speedTerm, clampedBase, MaximumProbeDistance);
        }

        public static float DeflectionTurnDegrees(
            float turnRateDegreesPerSecond,
            float obstacleDistance,
            float probeDistance,
            float deltaSeconds)
        {
            // Proximity is 1 at contact and 0 at the probe edge. Example: an obstacle at 3 of a 12
            // probe, at rate 180 over 0.02 s, turns 0.75 * 180 * 0.02 = 2.7 degrees.
            float clampedProbe = Math.Max(0.01f, Sanitize(probeDistance));
            float proximity = Clamp(
                1f - Math.Max(0f, Sanitize(obstacleDistance)) / clampedProbe,
                0f,
                1f);
            return TurnDegrees(turnRateDegreesPerSecond, proximity, deltaSeconds);
        }

        /// <summary>
        /// Whether another chain target may be taken given the chains already
        /// used, the charge and the speed.
        /// </summary>
        public static bool CanChain(
            in ThrowGuidanceSettings settings,
            int chainsUsed,
            float normalizedCharge,
            float speed)
        {
            // Chaining reuses MagnetismMinimumSpeed as its speed floor. With a maximum of 3, the
            // request after three used chains fails.
            return settings.ChainingEnabled
                && settings.ChainMaximumTargets > 0
                && chainsUsed < settings.ChainMaximumTargets
                && settings.ChainRadius > 0f
                && Sanitize(normalizedCharge) >= settings.ChainMinimumCharge
                && Sanitize(speed) >= settings.MagnetismMinimumSpeed;
        }

        /// <summary>
        /// Example: speed 30 with retention 0.8 continues at 24.
        /// </summary>
        public static float ChainSpeed(float speed, float retention)
        {
            return Math.Max(0f, Sanitize(speed)) * Clamp(Sanitize(retention), 0f, 1f);
        }

        private static float Sanitize(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) ? value : 0f;
        }

        private static float Clamp(float value, float minimum, float maximum)
        {
            return value < minimum ? minimum : value > maximum ? maximum : value;
        }
    }
}
