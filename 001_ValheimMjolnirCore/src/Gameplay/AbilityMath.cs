/*
 * Turns tuning values and live measurements into gameplay numbers: crosshair speed and stamina,
 * throw and recall profiles, impact and chain damage, crater sizes and sentry hammer counts. Every
 * method is stateless. Inputs are sanitised with Math.Max, Math.Min and the private Clamp01, so a
 * zero or negative limit falls back to a small positive floor instead of dividing by zero. Several
 * curves use the smoothstep shape t²(3−2t) together with LerpClamped, which clamps its amount so
 * that results stay between the two given ends.
 */
using System;
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Pure numerical helpers shared by animation timings, server abilities and tests.
    /// </summary>
    public static class AbilityMath
    {
        /// <summary>
        /// Maps distance to a speed between the minimum and the maximum, reaching the maximum at
        /// range and beyond it; a range of zero or less is treated as 0.01. Example: distance 10 at
        /// range 20 gives normalized 0.5 and eased 0.5, which is halfway. Distance 5 gives eased
        /// 0.15625.
        /// </summary>
        public static float CrosshairControlSpeed(
            float distance,
            float minimumSpeed,
            float maximumSpeed,
            float range)
        {
            var normalized = Clamp01(distance / Math.Max(0.01f, range));
            // Smoothstep preserves control near the player and high speed at the far limit.
            var eased = normalized * normalized * (3f - 2f * normalized);
            return minimumSpeed + (maximumSpeed - minimumSpeed) * eased;
        }

        /// <summary>
        /// Returns the stamina for one frame: a per-second base scaled by one plus four additive
        /// terms, then multiplied by deltaTime. Each multiplier is floored at zero, the speed ratio
        /// divides by at least 1, and only upward speed adds lift cost. Example: base 10 at full
        /// speed, speedMultiplier 0.5, other terms zero and dt 0.1 gives 10 × 1.5 × 0.1 = 1.5.
        /// </summary>
        public static float CrosshairControlStaminaCost(
            float basePerSecond,
            float speed,
            float maximumSpeed,
            float ownerDistance,
            float upwardSpeed,
            float cameraSpeed,
            float deltaTime,
            float speedMultiplier,
            float distanceMultiplier,
            float liftMultiplier,
            float cameraMultiplier)
        {
            var speedRatio = Math.Max(0f, speed / Math.Max(1f, maximumSpeed));
            var demand = basePerSecond *
                (1f + speedRatio * Math.Max(0f, speedMultiplier) +
                    ownerDistance * Math.Max(0f, distanceMultiplier) +
                    Math.Max(0f, upwardSpeed) * Math.Max(0f, liftMultiplier) +
                    cameraSpeed * Math.Max(0f, cameraMultiplier));
            // A negative total or a negative deltaTime yields zero rather than refunding stamina.
            return Math.Max(0f, demand * Math.Max(0f, deltaTime));
        }

        /// <summary>
        /// Converts hold time into a ThrowProfile. Charge progress runs from 0 at
        /// minimumChargeSeconds to 1 at fullChargeSeconds and is smoothstepped before it
        /// interpolates speed, range and the three multipliers. Those multiplier ceilings are
        /// floored at 1, so a charged throw is never weaker than baseline. Example: minimum 0.2,
        /// full 1.2 and held 0.7 give normalized 0.5 and curve 0.5.
        /// </summary>
        public static ThrowProfile BuildThrowProfile(
            float heldSeconds,
            float minimumChargeSeconds,
            float fullChargeSeconds,
            float maximumChargeSeconds,
            bool allowOvercharge,
            float quickSpeed,
            float maximumSpeed,
            float quickRange,
            float maximumRange,
            float maximumDamageMultiplier,
            float maximumStructureDamageMultiplier,
            float maximumKnockbackMultiplier)
        {
            var normalDuration = Math.Max(
                0.01f,
                fullChargeSeconds - Math.Max(0f, minimumChargeSeconds));
            var normalized = Clamp01(Math.Max(0f, heldSeconds - Math.Max(0f, minimumChargeSeconds)) / normalDuration);
            // Overcharge starts only after the full charge is complete.
            var overchargeDuration = Math.Max(0.01f, Math.Max(fullChargeSeconds, maximumChargeSeconds) - fullChargeSeconds);
            // Example: maximum 2.2 and held 1.7 give overcharge 0.5 over a one-second window. When
            // allowOvercharge is false, overcharge stays 0.
            var overcharge = allowOvercharge && heldSeconds > fullChargeSeconds
                ? Clamp01((heldSeconds - fullChargeSeconds) / overchargeDuration)
                : 0f;
            var curve = normalized * normalized * (3f - 2f * normalized);
            var speed = LerpClamped(quickSpeed, maximumSpeed, curve);
            var range = LerpClamped(quickRange, maximumRange, curve);
            var damage = LerpClamped(1f, Math.Max(1f, maximumDamageMultiplier), curve);
            var structureDamage = LerpClamped(1f, Math.Max(1f, maximumStructureDamageMultiplier), curve);
            var knockback = LerpClamped(1f, Math.Max(1f, maximumKnockbackMultiplier), curve);
            // Spin runs from 540 to 1440 (9 and 24 times 60), so curve 0.5 gives 990, and full
            // overcharge adds up to 20% on top.
            var spin = LerpClamped(9f * 60f, 24f * 60f, curve) * (1f + overcharge * 0.2f);
            // Tiers use the unsmoothed progress. Any overcharge wins; otherwise 0.95 and above is
            // FullPowerThrow, 0.2 and above is ChargedThrow, and anything lower is QuickThrow.
            var tier = overcharge > 0f
                ? ThrowChargeTier.OverchargedThrow
                : normalized >= 0.95f
                    ? ThrowChargeTier.FullPowerThrow
                    : normalized >= 0.2f ? ThrowChargeTier.ChargedThrow : ThrowChargeTier.QuickThrow;

            return new ThrowProfile(
                normalized,
                overcharge,
                tier,
                speed,
                range,
                damage,
                structureDamage,
                knockback,
                spin);
        }

        /// <summary>
        /// Scales base damage by charge, by target and by impact speed over reference speed, with
        /// that velocity factor held between 0.25 and the cap. Example: impact 30, reference 20 and
        /// cap 2 give 1.5; impact 2 gives 0.25 rather than 0.1.
        /// </summary>
        public static float ImpactDamage(
            float baseDamage,
            float chargeMultiplier,
            float relativeImpactSpeed,
            float referenceSpeed,
            float maximumVelocityMultiplier,
            float targetMultiplier)
        {
            var safeReference = Math.Max(1f, referenceSpeed);
            var velocity = Math.Max(0.25f, relativeImpactSpeed / safeReference);
            velocity = Math.Min(Math.Max(0.25f, maximumVelocityMultiplier), velocity);
            return Math.Max(0f, baseDamage) * Math.Max(0f, chargeMultiplier) * velocity * Math.Max(0f, targetMultiplier);
        }

        /// <summary>
        /// Blends recall acceleration and top speed smoothly towards the long-distance values
        /// as the hammer gets farther away, with a small extra boost beyond the extreme threshold.
        /// </summary>
        public static RecallProfile AdaptiveRecall(
            float distance,
            float baseAcceleration,
            float longDistanceAcceleration,
            float baseMaximumSpeed,
            float longDistanceMaximumSpeed,
            float longDistanceThreshold,
            float extremeDistanceThreshold)
        {
            var safeDistance = Math.Max(0f, distance);
            var start = Math.Max(1f, longDistanceThreshold);
            var extreme = Math.Max(start, extremeDistanceThreshold);
            // Example: threshold 40 and distance 20 give raw 0.5 and smooth 0.5, so acceleration
            // and top speed sit halfway between base and long-distance values.
            var raw = Clamp01(safeDistance / start);
            var smooth = raw * raw * (3f - 2f * raw);
            if (safeDistance > extreme)
            {
                var extra = Clamp01((safeDistance - extreme) / Math.Max(1f, extreme));
                smooth = Math.Min(1f, smooth + extra * 0.15f);
            }

            var acceleration = LerpClamped(baseAcceleration, longDistanceAcceleration, smooth);
            var maximumSpeed = LerpClamped(baseMaximumSpeed, longDistanceMaximumSpeed, smooth);
            // Both flags compare against the floored thresholds, and extreme is never below the
            // long-distance start.
            return new RecallProfile(
                acceleration,
                maximumSpeed,
                safeDistance >= start,
                safeDistance >= extreme);
        }

        /// <summary>
        /// Returns the largest speed that can still stop inside a short catch zone,
        /// easing quadratically down to the minimum catch speed as the hammer closes in.
        /// </summary>
        public static float CatchSpeedLimit(
            float distance,
            float decelerationDistance,
            float minimumCatchSpeed,
            float currentMaximumSpeed)
        {
            var safeCurrent = Math.Max(0f, currentMaximumSpeed);
            var minimum = Math.Max(0f, Math.Min(safeCurrent, minimumCatchSpeed));
            // A zero or negative catch zone disables the limit and returns the current maximum
            // unchanged.
            if (decelerationDistance <= 0f)
            {
                return safeCurrent;
            }

            // The minimum is first capped at the current maximum. Example: distance 1, zone 2,
            // minimum 5 and current 25 give normalized 0.5 and a limit of 5 + 20 × 0.25 = 10; at
            // distance 2 or more the full current maximum applies.
            var normalized = Clamp01(Math.Max(0f, distance) / decelerationDistance);
            return minimum + (safeCurrent - minimum) * normalized * normalized;
        }

        /// <summary>
        /// Lowers the launch speed linearly from the maximum towards the given floor
        /// as the owner distance approaches the distance limit.
        /// </summary>
        public static float DistanceLimitedThrowSpeed(
            float maximumSpeed,
            float ownerDistance,
            float distanceLimit,
            float minimumSpeed)
        {
            var safeMaximum = Math.Max(0f, maximumSpeed);
            var floor = Math.Max(0f, Math.Min(safeMaximum, minimumSpeed));
            var stoppingDistance = Math.Max(0.01f, distanceLimit);
            // Example: maximum 40, floor 10, distance 5 and limit 20 give approach 0.25 and a
            // speed of 32.5. At or past the limit the floor is returned.
            var approach = Clamp01(Math.Max(0f, ownerDistance) / stoppingDistance);
            return safeMaximum + (floor - safeMaximum) * approach;
        }

        /// <summary>
        /// Grows linearly to 1 + maximumBonus. Example: 1 s held of 2 s with bonus 0.5 gives 1.25;
        /// holding longer adds nothing, and a non-positive time or bonus disables charging.
        /// </summary>
        public static float ChargeMultiplier(
            float heldSeconds,
            float maximumSeconds,
            float maximumBonus)
        {
            if (maximumSeconds <= 0f || maximumBonus <= 0f)
            {
                return 1f;
            }

            return 1f + Clamp01(heldSeconds / maximumSeconds) * maximumBonus;
        }

        /// <summary>
        /// Optional raw-stamina cost multiplier. Negative percentages count as no reduction;
        /// the caller remains responsible for any later multipliers.
        /// </summary>
        public static float StaminaCostMultiplier(float reductionPercent)
        {
            // The reduction is capped at 90% so abilities never become free.
            var reduction = Math.Max(0f, Math.Min(90f, reductionPercent));
            // Example: 25 gives 0.75, and 120 is capped to 90 and gives 0.1.
            return 1f - reduction / 100f;
        }

        /// <summary>
        /// Blends the speed above 18, travel distance, fall altitude and charge into a strength in
        /// [0,1]. Distance and altitude pass through square roots, so short travel or small drops
        /// already count for much. The weights sum to 1.1 before clamping, so full strength does
        /// not need every term maxed.
        /// </summary>
        public static CraterProfile ImpactCrater(
            float impactSpeed,
            float maximumImpactSpeed,
            float travelDistance,
            float distanceScale,
            float fallAltitude,
            float fallAltitudeScale,
            float normalizedCharge,
            float overcharge,
            float maximumRadius,
            float maximumDepth)
        {
            var safeSpeed = Math.Max(0f, impactSpeed);
            var safeAltitude = Math.Max(0f, fallAltitude);
            // Either a speed of 18 or a fall of 2 is enough to form a crater. Below both, the
            // profile reports none, with zero sizes.
            if (safeSpeed < 18f && safeAltitude < 2f)
            {
                return new CraterProfile(false, 0f, 0f, 0f);
            }

            var speedDenominator = Math.Max(1f, maximumImpactSpeed - 18f);
            var speed = Clamp01((safeSpeed - 18f) / speedDenominator);
            var distance = (float)Math.Sqrt(
                Clamp01(Math.Max(0f, travelDistance) / Math.Max(1f, distanceScale)));
            var altitude = (float)Math.Sqrt(
                Clamp01(safeAltitude / Math.Max(1f, fallAltitudeScale)));
            var charge = Clamp01(normalizedCharge + Math.Max(0f, overcharge) * 0.2f);
            var strength = Clamp01(speed * 0.5f + charge * 0.15f + distance * 0.15f + altitude * 0.3f);
            // Clamping the interpolants keeps radius and depth within the configured ceilings.
            var maximumCraterRadius = Math.Max(0.5f, maximumRadius);
            var maximumCraterDepth = Math.Max(0.1f, maximumDepth);
            // At strength 0.5 the radius factor is about 0.59 and the depth factor about 0.42, so
            // craters widen before they deepen.
            var radiusStrength = (float)Math.Pow(strength, 0.75d);
            var depthStrength = (float)Math.Pow(strength, 1.25d);
            return new CraterProfile(
                true,
                strength,
                LerpClamped(0.5f, maximumCraterRadius, radiusStrength),
                LerpClamped(0.1f, maximumCraterDepth, depthStrength));
        }

        /// <summary>
        /// Jump 0 is the first strike, at full damage, and so is any negative index. Example:
        /// initial 100, retained 0.6 and jump 2 give 100 × 0.36 = 36.
        /// </summary>
        public static float ChainDamage(float initialDamage, float retainedPerJump, int jumpIndex)
        {
            if (jumpIndex <= 0)
            {
                return Math.Max(0f, initialDamage);
            }

            // Every later jump retains only the given fraction of the previous strike.
            var retained = Math.Max(0f, Math.Min(1f, retainedPerJump));
            return Math.Max(0f, initialDamage) * (float)Math.Pow(retained, jumpIndex);
        }

        /// <summary>
        /// Returns 1 at the centre and falls linearly to the minimum multiplier at the radius,
        /// holding there beyond it. Example: radius 10, minimum 0.4 and distance 5 give 1 − 0.5 ×
        /// 0.6 = 0.7. A non-positive radius returns 0.
        /// </summary>
        public static float RadialFalloff(
            float distance,
            float radius,
            float minimumMultiplier)
        {
            if (radius <= 0f)
            {
                return 0f;
            }

            var minimum = Clamp01(minimumMultiplier);
            return 1f - Clamp01(distance / radius) * (1f - minimum);
        }

        /// <summary>
        /// The current speed is clamped into [0, cap] first, so a speed above a lowered cap drops
        /// straight to it. Then acceleration × deltaTime is added without exceeding the cap.
        /// </summary>
        public static float AdvanceRecallSpeed(
            float currentSpeed,
            float maximumSpeed,
            float acceleration,
            float deltaTime)
        {
            var cap = Math.Max(0f, maximumSpeed);
            var current = Math.Max(0f, Math.Min(cap, currentSpeed));
            var increase = Math.Max(0f, acceleration) * Math.Max(0f, deltaTime);
            return Math.Min(cap, current + increase);
        }

        /// <summary>
        /// Compares the dot product of two unit directions with the cosine of the largest allowed
        /// angle. Example: 30 degrees gives a threshold near 0.866, while 180 accepts every
        /// direction.
        /// </summary>
        public static bool IsInsideAimCone(float normalizedDirectionDot, float maximumDegrees)
        {
            var limit = Math.Max(0f, Math.Min(180f, maximumDegrees));
            var threshold = Math.Cos(limit * Math.PI / 180.0);
            return normalizedDirectionDot >= threshold;
        }

        // ----------------------------------------------------------------
        // SENTRY MODE
        // ----------------------------------------------------------------

        /// <summary>Maps glory tier + worthiness level to the max-hammer count for hold fire.</summary>
        public static int SentryHoldMaxHammers(WorthinessTier tier, float worthinessLevel, int configMax = 9)
        {
            // Relies on enum order: tiers below ThunderWielder get no hammers. From worthiness 35
            // to 100 the count rises linearly from 2 to configMax, using Math.Round's default
            // round-half-to-even. Example: configMax 9 at level 67.5 gives 5.5, which rounds to 6.
            // A qualifying tier never gets fewer than 2.
            if (tier < WorthinessTier.ThunderWielder) return 0;
            var ratio = Clamp01((worthinessLevel - 35f) / 65f);
            var raw = (int)Math.Round(2.0 + ratio * (configMax - 2d));
            return Math.Max(2, Math.Min(configMax, raw));
        }

        /// <summary>Maps glory tier + worthiness level to the max-hammer count for tap/lock-on fire.</summary>
        public static int SentryTapMaxHammers(WorthinessTier tier, float worthinessLevel, int configMax = 5)
        {
            // Same mapping with a default cap of 5: level 67.5 gives 3.5, which rounds to 4.
            if (tier < WorthinessTier.ThunderWielder) return 0;
            var ratio = Clamp01((worthinessLevel - 35f) / 65f);
            var raw = (int)Math.Round(2.0 + ratio * (configMax - 2d));
            return Math.Max(2, Math.Min(configMax, raw));
        }

        public static float SentrySpectralDamage(
            float targetMaxHealth,
            bool isMaxHammers,
            float baseDamageScale = 1.0f)
        {
            // Uses 3% of maximum health when the hammer count is at its maximum and 5% otherwise,
            // never below 15 × the damage scale (floored at 1). Example: 1000 health gives 30 or
            // 50; 200 health gives 6 or 10, so 15 applies.
            var percent = isMaxHammers ? 0.03f : 0.05f;
            var pctDamage = Math.Max(0.001f, targetMaxHealth) * percent;
            return Math.Max(15.0f * Math.Max(1f, baseDamageScale), pctDamage);
        }

        private static float LerpClamped(float from, float to, float amount)
        {
            return from + (to - from) * Clamp01(amount);
        }

        private static float Clamp01(float value)
        {
            return Math.Max(0f, Math.Min(1f, value));
        }
    }
}
