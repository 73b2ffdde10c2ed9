using System;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// A player's named relationship with Mjolnir, derived from the persistent worthiness level.
    /// WorthinessTierPolicy.FromLevel names where that level is.
    /// </summary>
    public enum WorthinessTier
    {
        /// <summary>Below level 15.</summary>
        Dormant = 0,
        /// <summary>Level 15: Mjolnir responds. Assisted Leap.</summary>
        MjolnirResponds = 1,
        /// <summary>Level 35: Thunder Wielder. Thunder Clap, Stormline, Overhead Slam,
        /// Thundergod's Orbit and Clone Storm.</summary>
        ThunderWielder = 2,
        /// <summary>Level 60: Stormbearing. Flight Charge, Summon Storm, Lightning Pillar,
        /// Chain Lightning, Orbiting Hammer, Cyclone, Multi-Angle Barrage, Assault,
        /// Grounded Lightning Rod and Pin Drag.</summary>
        StormBearer = 3,
        /// <summary>Level 85: Thor's own approval; full-power access.</summary>
        ThorApproved = 4
    }

    /// <summary>
    /// Maps persistent worthiness levels to tiers and ability requirements.
    /// </summary>
    public static class WorthinessTierPolicy
    {
        // Level thresholds for each tier. Re-simulate with WorthinessSessionSimulator when the
        // weights move.
        public const float MjolnirRespondsAt = 15f;
        /// <summary>
        /// Thresholds must stay increasing, because FromLevel tests from the top down and
        /// ThresholdFor, NextThreshold and ProgressToNext assume this order. The default start of
        /// 12 sits 3 below MjolnirRespondsAt, so a new character begins Dormant.
        /// </summary>
        public const float ThunderWielderAt = 35f;
        public const float StormBearerAt = 60f;

        // Thor's approval is the tier above Stormbearing.
        public const float ThorApprovedAt = 85f;

        /// <summary>The persistent level mapped through the tier thresholds.
        /// Non-finite levels count as zero.</summary>
        public static WorthinessTier FromLevel(float worthinessLevel)
        {
            // Bounds are inclusive: exactly 35 is ThunderWielder, while 34.99 is MjolnirResponds.
            float level = IsNotFinite(worthinessLevel) ? 0f : Math.Max(0f, worthinessLevel);
            if (level >= ThorApprovedAt)
            {
                return WorthinessTier.ThorApproved;
            }

            if (level >= StormBearerAt)
            {
                return WorthinessTier.StormBearer;
            }

            if (level >= ThunderWielderAt)
            {
                return WorthinessTier.ThunderWielder;
            }

            return level >= MjolnirRespondsAt
                ? WorthinessTier.MjolnirResponds
                : WorthinessTier.Dormant;
        }

        /// <summary>
        /// The powers listed by <see cref="PowersUnlockedAt"/>, in the order it returns them.
        /// </summary>
        private static readonly string[] GatedPowers = new[]
        {
            "mjolnir.assistedleap",
            "mjolnir.thunderclap",
            "mjolnir.stormline",
            "mjolnir.overheadslam",
            "mjolnir.thundergodorbit",
            "mjolnir.clonestorm",
            "mjolnir.chainlightning",
            "mjolnir.cyclone",
            "mjolnir.lightningpillar",
            "mjolnir.multianglebarrage",
            "mjolnir.groundedlightningrod",
            "mjolnir.flightcharge",
            "mjolnir.summonstorm",
            "mjolnir.heavenfall",
            "mjolnir.thunderspear",
            "mjolnir.godofthunder",
            "mjolnir.godblast",
            "mjolnir.lightningstep",
            "mjolnir.guard"
        };

        /// <summary>
        /// Required tier for a catalog ability id; Dormant if the ability is ungated.
        /// </summary>
        public static WorthinessTier RequiredTier(string abilityId)
        {
            // Matching is exact and case-sensitive. Null and any unknown id fall to default and
            // count as ungated.
            switch (abilityId)
            {
                case "mjolnir.assistedleap":
                    return WorthinessTier.MjolnirResponds;
                case "mjolnir.thunderclap":
                case "mjolnir.stormline":
                case "mjolnir.overheadslam":
                case "mjolnir.thundergodorbit":
                case "mjolnir.clonestorm":
                    return WorthinessTier.ThunderWielder;
                case "mjolnir.flightcharge":
                case "mjolnir.summonstorm":
                case "mjolnir.lightningpillar":
                case "mjolnir.chainlightning":
                case "mjolnir.orbitinghammer":
                case "mjolnir.cyclone":
                case "mjolnir.multianglebarrage":
                    return WorthinessTier.StormBearer;
                case "mjolnir.assault":
                    return WorthinessTier.StormBearer;
                case "mjolnir.groundedlightningrod":
                    return WorthinessTier.StormBearer;
                case "mjolnir.pindrag":
                    return WorthinessTier.StormBearer;
                case "mjolnir.heavenfall":
                case "mjolnir.thunderspear":
                case "mjolnir.godofthunder":
                case "mjolnir.momentumslam":
                case "mjolnir.godblast":
                case "mjolnir.lightningstep":
                case "mjolnir.guard":
                    return WorthinessTier.ThorApproved;
                default:
                    return WorthinessTier.Dormant;
            }
        }

        /// <summary>
        /// Listed powers whose required tier is exactly the given tier, in list order.
        /// </summary>
        public static string[] PowersUnlockedAt(WorthinessTier tier)
        {
            // Two passes, count then fill, size the array exactly. Only ids in GatedPowers are
            // returned, so an id handled by RequiredTier appears here only once it is added to
            // that list too. Dormant always yields an empty array, since every listed id needs a
            // higher tier.
            int count = 0;
            foreach (string abilityId in GatedPowers)
            {
                if (RequiredTier(abilityId) == tier)
                {
                    count++;
                }
            }

            string[] unlocked = new string[count];
            int index = 0;
            foreach (string abilityId in GatedPowers)
            {
                if (RequiredTier(abilityId) == tier)
                {
                    unlocked[index++] = abilityId;
                }
            }

            return unlocked;
        }

        /// <summary>Level threshold for a tier; <see cref="WorthinessTier.Dormant"/> is zero.</summary>
        public static float ThresholdFor(WorthinessTier tier)
        {
            switch (tier)
            {
                case WorthinessTier.MjolnirResponds:
                    return MjolnirRespondsAt;
                case WorthinessTier.ThunderWielder:
                    return ThunderWielderAt;
                case WorthinessTier.StormBearer:
                    return StormBearerAt;
                case WorthinessTier.ThorApproved:
                    return ThorApprovedAt;
                default:
                    return 0f;
            }
        }

        /// <summary>The level at which the next tier is reached
        /// (100 at the top).</summary>
        public static float NextThreshold(WorthinessTier tier)
        {
            switch (tier)
            {
                case WorthinessTier.Dormant:
                    return MjolnirRespondsAt;
                case WorthinessTier.MjolnirResponds:
                    return ThunderWielderAt;
                case WorthinessTier.ThunderWielder:
                    return StormBearerAt;
                case WorthinessTier.StormBearer:
                    return ThorApprovedAt;
                default:
                    // ThorApproved and any unnamed tier value return 100.
                    return 100f;
            }
        }

        /// <summary>Fraction toward the next tier, clamped 0..1 (1 at the top).</summary>
        public static float ProgressToNext(float worthinessLevel)
        {
            // Example: 47.5 is ThunderWielder, so progress is (47.5 - 35) / (60 - 35) = 0.5.
            float level = IsNotFinite(worthinessLevel) ? 0f : Math.Max(0f, worthinessLevel);
            WorthinessTier tier = FromLevel(level);
            if (tier == WorthinessTier.ThorApproved)
            {
                return 1f;
            }

            float current = ThresholdFor(tier);
            float next = NextThreshold(tier);
            // This guards against a zero or negative span if thresholds are edited out of order.
            if (next <= current)
            {
                return 1f;
            }

            return Math.Min(1f, Math.Max(0f, (level - current) / (next - current)));
        }

        /// <summary>True when the required tier is at or below the given tier.</summary>
        public static bool IsUnlocked(string abilityId, WorthinessTier tier)
        {
            // This relies on enum values rising with tier rank; renumbering WorthinessTier changes
            // which abilities unlock.
            return (int)tier >= (int)RequiredTier(abilityId);
        }

        public static bool IsUnlockedAt(string abilityId, float worthinessLevel)
        {
            // A NaN or negative level maps to Dormant, so only ungated ids pass.
            return IsUnlocked(abilityId, FromLevel(worthinessLevel));
        }

        private static bool IsNotFinite(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value);
        }
    }
}
