/*
 * Turns how long an overhead slam was held into a stage, then into radius, damage, stagger,
 * knockback and crater values. ClassifyHold compares the hold against three thresholds. StageScale
 * maps the stage to 0, 0.5 or 1, and Build interpolates each configured minimum/maximum pair by
 * that scale and sizes the crater through SlamCraterPolicy. ChargeProgress and StageMark put the
 * hold and each stage threshold on one 0..1 axis that ends at the largest threshold. Every input
 * passes through Sanitize, so NaN or infinity counts as zero.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>A falling Mjölnir becomes one shockwave focused at the point of impact.</summary>
    public static class OverheadSlamMath
    {
        /// <summary>
        /// These caps are SlamCraterPolicy's limits, which Build's crater sizing enforces.
        /// </summary>
        public const float MaximumCraterRadius = SlamCraterPolicy.MaximumRadius;
        public const float MaximumCraterDepth = SlamCraterPolicy.MaximumDepth;

        public static OverheadSlamStage ClassifyHold(
            float heldSeconds,
            float bracedSeconds,
            float chargedSeconds,
            float thunderousSeconds)
        {
            float held = Sanitize(heldSeconds);
            float braced = Sanitize(bracedSeconds);
            // The thresholds are forced to be non-decreasing, so an out-of-order setting such as
            // 1, 0.5, 2 behaves as 1, 1, 2.
            float charged = Math.Max(braced, Sanitize(chargedSeconds));
            float thunderous = Math.Max(charged, Sanitize(thunderousSeconds));
            // With thresholds 0.3, 1 and 2, a 0.2 s hold gives None, 1.5 s gives Charged, and 2 s
            // or more gives Thunderous.
            if (held < braced)
            {
                return OverheadSlamStage.None;
            }
            if (held >= thunderous)
            {
                return OverheadSlamStage.Thunderous;
            }
            return held >= charged ? OverheadSlamStage.Charged : OverheadSlamStage.Braced;
        }

        public static float ChargeProgress(
            float heldSeconds,
            float bracedSeconds,
            float chargedSeconds,
            float thunderousSeconds)
        {
            // The axis runs from zero to the largest threshold; with thresholds 0.3, 1 and 2, a
            // 1.5 s hold reads 0.75. When every threshold is zero or less, the bar reads full
            // instead of dividing by zero.
            float extent = Math.Max(
                Math.Max(Math.Max(0f, Sanitize(bracedSeconds)), Sanitize(chargedSeconds)),
                Sanitize(thunderousSeconds));
            return extent <= 0f
                ? 1f
                : Clamp(Math.Max(0f, Sanitize(heldSeconds)) / extent, 0f, 1f);
        }

        public static float StageMark(
            OverheadSlamStage stage,
            float bracedSeconds,
            float chargedSeconds,
            float thunderousSeconds)
        {
            float threshold;
            // Each mark uses the same max-chaining as ClassifyHold and then goes through
            // ChargeProgress, so it sits on the hold's axis. With thresholds 0.3, 1 and 2, Braced
            // gives 0.15, Charged 0.5 and Thunderous 1; None gives 0.
            switch (stage)
            {
                case OverheadSlamStage.Braced:
                    threshold = Math.Max(0f, Sanitize(bracedSeconds));
                    break;
                case OverheadSlamStage.Charged:
                    threshold = Math.Max(Math.Max(0f, Sanitize(bracedSeconds)), Sanitize(chargedSeconds));
                    break;
                case OverheadSlamStage.Thunderous:
                    threshold = Math.Max(
                        Math.Max(Math.Max(0f, Sanitize(bracedSeconds)), Sanitize(chargedSeconds)),
                        Sanitize(thunderousSeconds));
                    break;
                default:
                    threshold = 0f;
                    break;
            }

            return ChargeProgress(threshold, bracedSeconds, chargedSeconds, thunderousSeconds);
        }

        public static float StageScale(OverheadSlamStage stage)
        {
            switch (stage)
            {
                // Braced yields the configured minimums in Build, and Thunderous the maximums.
                case OverheadSlamStage.Braced: return 0f;
                case OverheadSlamStage.Charged: return 0.5f;
                case OverheadSlamStage.Thunderous: return 1f;
                default: return 0f;
            }
        }

        public static OverheadSlamProfile Build(
            OverheadSlamStage stage,
            float minimumRadius,
            float maximumRadius,
            float minimumDamage,
            float maximumDamage,
            float minimumStagger,
            float maximumStagger,
            float minimumKnockback,
            float maximumKnockback,
            float craterRadius,
            float craterDepth)
        {
            // None yields an all-default profile, with no interpolation and no crater.
            if (stage == OverheadSlamStage.None)
            {
                return default(OverheadSlamProfile);
            }

            float scale = StageScale(stage);
            // The stage scale is the crater intensity. A Braced slam still digs 0.6 of the
            // configured crater size, capped at MaximumCraterRadius and MaximumCraterDepth.
            CraterProfile crater = SlamCraterPolicy.Build(craterRadius, craterDepth, scale);
            return new OverheadSlamProfile(
                stage,
                Lerp(minimumRadius, maximumRadius, scale),
                Lerp(minimumDamage, maximumDamage, scale),
                Lerp(minimumStagger, maximumStagger, scale),
                Lerp(minimumKnockback, maximumKnockback, scale),
                crater.Radius,
                crater.Depth,
                (int)stage);
        }

        public static void BranchOffset(int branchIndex, int branchCount, float impactRadius, out float offsetX, out float offsetZ)
        {
            int count = Math.Max(1, branchCount);
            int branch = Math.Max(0, branchIndex);
            // Branch 0, and any index at or past the count, sits on the impact point. Branches
            // 1..count-1 are spaced evenly on a circle of 0.55 × impact radius. With count 5 and
            // radius 4, the distance is 2.2: branch 1 lands at (2.2, 0) and branch 2 at (0, 2.2).
            if (branch == 0 || branch >= count)
            {
                offsetX = 0f;
                offsetZ = 0f;
                return;
            }

            double angle = Math.PI * 2.0 * (branch - 1) / Math.Max(1, count - 1);
            float distance = Math.Max(0f, Sanitize(impactRadius)) * 0.55f;
            offsetX = (float)Math.Cos(angle) * distance;
            offsetZ = (float)Math.Sin(angle) * distance;
        }

        public static float BranchDamage(float lightningDamage, int branchCount)
        {
            // The damage splits evenly across branches; a count of zero or less counts as one.
            return Math.Max(0f, Sanitize(lightningDamage)) / Math.Max(1, branchCount);
        }

        public static float ChargeDrain(float perSecond, float deltaSeconds)
        {
            // A negative or non-finite rate or delta drains nothing.
            return Math.Max(0f, Sanitize(perSecond)) * Math.Max(0f, Sanitize(deltaSeconds));
        }

        private static float Lerp(float from, float to, float scale)
        {
            float left = Sanitize(from);
            float right = Sanitize(to);
            // Clamping the scale keeps results between the two endpoints rather than
            // extrapolating.
            return left + (right - left) * Clamp(scale, 0f, 1f);
        }

        private static float Clamp(float value, float low, float high)
        {
            return value < low ? low : (value > high ? high : value);
        }

        private static float Sanitize(float value)
        {
            // Negative values pass through unchanged; only NaN and infinity become zero.
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
        }
    }
}
