/*
 * Supplies the numbers behind an aerial finisher: whether to start one, its sequence of beats,
 * each beat's direction and radius, where to aim at a moving target and how the lifted target
 * floats. ShouldFinish builds on EstimateHitsToKill, whose average damage can be kept current with
 * RunningAverage. AerialStrikeBudget feeds BuildChoreography, which fills a caller-owned buffer.
 * Random choices arrive as caller-supplied samples, so equal inputs give equal results. The
 * private Clamp01 maps NaN and infinity to 0.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>Pure choreography, interception and sampled DPS for the aerial director.</summary>
    public static class AerialFinisherMath
    {
        public const int MaximumBeats = 10;

        public const int MinimumStrikeBudget = 3;
        public const int MaximumAerialStrikes = 3;
        public const float MinimumHitsFromDeath = 1.5f;

        /// <summary>Current health divided by sampled real damage; infinite when unsampled.</summary>
        public static float EstimateHitsToKill(float health, float averageDamage)
        {
            if (!Finite(health) || !Finite(averageDamage) || averageDamage <= 0.01f) { return float.PositiveInfinity; }
            return Math.Max(0f, health) / averageDamage;
        }

        /// <summary>Finishes only when sampled damage puts the target within a bounded number of hits.</summary>
        public static bool ShouldFinish(
            int remainingStrikes, float health, float averageDamage, float hitsFromDeath, float chance, float sample)
        {
            // Example: health 250 and average 100 give 2.5 hits. With hitsFromDeath 3, chance 0.4
            // and sample 0.3 the finisher starts. At health 100 the estimate is 1, below 1.5, so
            // it does not; an infinite estimate never finishes.
            if (remainingStrikes < MinimumStrikeBudget || !Finite(hitsFromDeath) || !Finite(sample)) { return false; }
            var remainingHits = EstimateHitsToKill(health, averageDamage);
            if (float.IsPositiveInfinity(remainingHits) || remainingHits < MinimumHitsFromDeath ||
                remainingHits > Math.Max(MinimumHitsFromDeath, hitsFromDeath)) { return false; }
            return Clamp01(sample) < Clamp01(chance);
        }

        /// <summary>Returns aerial strikes for a finite budget; the grounded smash remains separate.</summary>
        public static int AerialStrikeBudget(int remainingStrikes)
        {
            // Example: 4 remaining gives 2 aerial strikes, 7 gives the capped 3, and 2 or fewer
            // give none.
            int strikes = remainingStrikes - 2;
            if (strikes < 0) { return 0; }
            return Math.Min(MaximumAerialStrikes, strikes);
        }

        public static int BuildChoreography(
            int aerialStrikes, bool grounded, float sampleA, float sampleB, float sampleC,
            AerialFinisherBeat[] destination)
        {
            if (destination == null || destination.Length < MaximumBeats)
            {
                throw new ArgumentException(
                    string.Format("An execution needs a buffer of at least {0} beats.", MaximumBeats), nameof(destination));
            }

            int strikes = aerialStrikes < 0 ? 0 : aerialStrikes > MaximumAerialStrikes
                ? MaximumAerialStrikes : aerialStrikes;
            // With s strikes the count is 3 + 2s for s > 0 and 4 for none, so the cap of three
            // yields 9, within MaximumBeats.
            int count = 0;
            destination[count++] = AerialFinisherBeat.Launch;
            destination[count++] = grounded ? AerialFinisherBeat.GroundCommit : AerialFinisherBeat.PassUnder;

            for (int i = 0; i < strikes; i++)
            {
                float sample = i == 0 ? sampleA : i == 1 ? sampleB : sampleC;
                // Strikes alternate between SideStrike and LowStrike, and no connective follows
                // the last strike. Airborne example with two strikes and sampleA 0.2: Launch,
                // PassUnder, SideStrike, Reverse, LowStrike, Reverse, Smash, returning 7.
                destination[count++] = (i & 1) == 0 ? AerialFinisherBeat.SideStrike : AerialFinisherBeat.LowStrike;
                if (i == strikes - 1) { break; }
                destination[count++] = Connective(sample, grounded);
            }

            destination[count++] = grounded ? AerialFinisherBeat.GroundCommit : AerialFinisherBeat.Reverse;
            destination[count++] = AerialFinisherBeat.Smash;
            return count;
        }

        /// <summary>Whether the beat deals damage to the enemy.</summary>
        public static bool IsDamaging(AerialFinisherBeat beat)
        {
            switch (beat)
            {
                case AerialFinisherBeat.Launch:
                case AerialFinisherBeat.SideStrike:
                case AerialFinisherBeat.LowStrike:
                case AerialFinisherBeat.Smash:
                    return true;
                default:
                    return false;
            }
        }

        public static BarrageDirection BeatDirection(AerialFinisherBeat beat, int ordinal, float lateralSign)
        {
            // Side is +1 or −1 from the sign of lateralSign (zero counts as positive), flipped on
            // odd ordinals so that consecutive beats swing to alternate sides. Example:
            // lateralSign −1 with ordinal 1 gives +1.
            float side = (lateralSign < 0f ? -1f : 1f) * ((ordinal & 1) == 0 ? 1f : -1f);
            switch (beat)
            {
                case AerialFinisherBeat.Launch: return new BarrageDirection(side * 0.4f, -0.9f, 0.25f);
                case AerialFinisherBeat.PassUnder: return new BarrageDirection(side * 0.35f, -0.9f, 0.45f);
                case AerialFinisherBeat.SideStrike: return new BarrageDirection(side, 0.18f, side * 0.3f);
                case AerialFinisherBeat.Reverse: return new BarrageDirection(-side * 0.9f, 0.5f, -1f);
                case AerialFinisherBeat.OverheadFake: return new BarrageDirection(side * 0.2f, 1f, 0.25f);
                case AerialFinisherBeat.LowStrike: return new BarrageDirection(-side * 0.7f, -0.55f, -side * 0.6f);
                case AerialFinisherBeat.Orbit: return new BarrageDirection(side * 0.55f, 0.25f, -1f);
                case AerialFinisherBeat.Smash: return new BarrageDirection(0f, 1f, 0f);
                default: return new BarrageDirection(side, 0.2f, 0f);
            }
        }

        public static float BeatRadius(AerialFinisherBeat beat, float sample)
        {
            // The sample widens each beat within its own span; a non-finite sample gives the base
            // radius.
            float normalized = Clamp01(sample);
            switch (beat)
            {
                case AerialFinisherBeat.Launch: return 4.5f + normalized * 1.5f;
                case AerialFinisherBeat.PassUnder: return 3.5f + normalized;
                case AerialFinisherBeat.SideStrike: return 6.5f + normalized * 2.5f;
                case AerialFinisherBeat.Reverse: return 8f + normalized * 3f;
                case AerialFinisherBeat.OverheadFake: return 7f + normalized * 2f;
                case AerialFinisherBeat.LowStrike: return 6f + normalized * 2.5f;
                case AerialFinisherBeat.Orbit: return 5.5f + normalized * 2f;
                case AerialFinisherBeat.Smash: return 9f + normalized * 2.5f;
                default: return 6f;
            }
        }

        /// <summary>Predict a moving target's position after the hammer's travel time.</summary>
        public static FlightVector Intercept(
            in FlightVector hammer, float hammerSpeed, in FlightVector target,
            in FlightVector targetVelocity, float maximumLead)
        {
            float speed = Finite(hammerSpeed) && hammerSpeed > 1f ? hammerSpeed : 1f;
            float maxLead = Finite(maximumLead) && maximumLead > 0f ? maximumLead : 0f;
            // With no lead allowance, or a nearly stationary target, the aim point is the target's
            // current position.
            if (maxLead <= 0f || targetVelocity.SqrMagnitude < 0.0001f) { return target; }

            // Three fixed-point passes re-estimate travel time from the latest prediction, capping
            // the lead at maxLead. Example: a target 10 away, moving 4 per second, and a hammer
            // speed of 20 lead by 0.5 s, about 2 units, on the first pass.
            FlightVector estimate = target;
            for (int i = 0; i < 3; i++)
            {
                float travel = (estimate - hammer).Magnitude / speed;
                if (!Finite(travel)) { return target; }
                estimate = target + targetVelocity * (travel > maxLead ? maxLead : travel);
            }
            return estimate;
        }

        /// <summary>A bounded rise, a hang and only finite sideways repositioning.</summary>
        public static FlightVector SuspensionVelocity(
            float elapsed, float deltaTime, float launchSpeed, float riseSeconds, float hangSeconds,
            float driftSpeed, in FlightVector currentVelocity, in FlightVector anchorOffset,
            float correctionSpeed, float horizontalDamping)
        {
            float t = Finite(elapsed) && elapsed > 0f ? elapsed : 0f;
            float rise = Finite(riseSeconds) && riseSeconds > 0.05f ? riseSeconds : 0.05f;
            // Hang must end after the rise; otherwise it is set 0.05 s past it, keeping the
            // descent's divisor positive.
            float hang = Finite(hangSeconds) && hangSeconds > rise ? hangSeconds : rise + 0.05f;
            float launch = Finite(launchSpeed) ? Math.Max(0f, launchSpeed) : 0f;
            float drift = Finite(driftSpeed) ? Math.Max(0f, driftSpeed) : 0f;

            float vertical;
            // Example: launch 10, rise 0.4 and t 0.1 give an upward 7.5, which reaches 0 at the
            // end of the rise; past the hang, vertical stays at −drift.
            if (t < rise) { vertical = launch * (1f - t / rise); }
            else
            {
                // After the rise, sink along a quadratic curve that reaches the drift speed at the end of the hang.
                float descent = Clamp01((t - rise) / (hang - rise));
                vertical = -drift * descent * descent;
            }

            var horizontal = currentVelocity.Horizontal;
            // The horizontal part steers toward the anchor offset, capped at correctionSpeed,
            // moving at most damping × deltaTime per call instead of snapping there.
            var desired = FlightVector.ClampMagnitude(anchorOffset.Horizontal, Finite(correctionSpeed) ? Math.Max(0f, correctionSpeed) : 0f);
            float step = Math.Max(0f, Finite(horizontalDamping) ? horizontalDamping : 0f) *
                Math.Max(0f, Finite(deltaTime) ? deltaTime : 0f);
            var blended = MoveTowards(horizontal, desired, step);
            return new FlightVector(blended.X, vertical, blended.Z);
        }

        public static bool SuspensionExpired(float elapsed, float hangSeconds)
        {
            return !Finite(elapsed) || !Finite(hangSeconds) || elapsed >= hangSeconds;
        }

        /// <summary>Whether the target has moved too far from the suspension for the hit to close.</summary>
        public static bool SuspensionAbandoned(
            float horizontalOffset, float verticalOffset, float plannedClimb,
            float abandonDistance, float verticalMargin)
        {
            if (!Finite(horizontalOffset) || !Finite(verticalOffset)) { return true; }
            float abandon = Finite(abandonDistance) ? Math.Max(0f, abandonDistance) : 0f;
            if (Math.Abs(horizontalOffset) > abandon) { return true; }
            float climb = Finite(plannedClimb) ? Math.Max(0f, plannedClimb) : 0f;
            float margin = Finite(verticalMargin) ? Math.Max(0f, verticalMargin) : 0f;
            // Example: abandon 6, climb 8 and margin 2 give a ceiling of 10, so the target may
            // drift 10 above but only 6 below and 6 sideways.
            float ceiling = Math.Max(abandon, climb + margin);
            return verticalOffset > ceiling || verticalOffset < -abandon;
        }

        public static float RunningAverage(float current, float sample, int priorSamples)
        {
            // Non-positive or non-finite samples are ignored, and the first valid sample replaces
            // a missing average. Example: an average of 40 over 3 samples plus 80 gives (120 + 80)
            // / 4 = 50.
            if (!Finite(sample) || sample <= 0f) { return current; }
            if (priorSamples <= 0 || !Finite(current) || current <= 0f) { return sample; }
            return (current * priorSamples + sample) / (priorSamples + 1);
        }

        private static FlightVector MoveTowards(in FlightVector from, in FlightVector to, float maximumStep)
        {
            var delta = to - from;
            float distance = delta.Magnitude;
            // Snapping once within reach also avoids dividing by a near-zero distance.
            if (distance <= maximumStep || distance < 0.00001f) { return to; }
            return from + delta / distance * maximumStep;
        }

        private static AerialFinisherBeat Connective(float sample, bool grounded)
        {
            // Grounded connectives split the sample in halves between Orbit and OverheadFake.
            // Airborne ones split it in thirds, with Reverse for the lowest third.
            if (grounded) { return Clamp01(sample) < 0.5f ? AerialFinisherBeat.Orbit : AerialFinisherBeat.OverheadFake; }
            float normalized = Clamp01(sample);
            if (normalized < 0.34f) { return AerialFinisherBeat.Reverse; }
            return normalized < 0.67f ? AerialFinisherBeat.Orbit : AerialFinisherBeat.OverheadFake;
        }

        private static float Clamp01(float value)
        {
            if (!Finite(value)) { return 0f; }
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
