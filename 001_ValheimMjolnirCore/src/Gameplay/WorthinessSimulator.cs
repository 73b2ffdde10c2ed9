using System;
using System.Collections.Generic;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// A rate of earning: how often a deed gets done, per hour of play. Non-finite or negative
    /// rates become zero.
    /// </summary>
    public readonly struct DeedRate
    {
        public DeedRate(WorthinessDeed deed, float perHour)
        {
            Deed = deed;
            PerHour = float.IsNaN(perHour) || float.IsInfinity(perHour) ? 0f : Math.Max(0f, perHour);
        }

        public WorthinessDeed Deed { get; }
        public float PerHour { get; }
    }

    /// <summary>
    /// Balance tooling for the ledger, deliberately separate from the ledger itself.
    ///
    /// Everything here replays the real <see cref="WorthinessLedger"/> over a session profile, so a
    /// balance pass is measured with the same arithmetic the game runs.
    /// </summary>
    public static class WorthinessSessionSimulator
    {
        // One-minute steps. Fractional deeds are carried between steps, so the step size does not
        // change totals, only when within an hour a deed lands.
        private const float StepHours = 1f / 60f;

        /// <summary>
        /// Worthiness level reached after <paramref name="hours"/> of the profile, starting from
        /// <paramref name="startingLevel"/>. Fractional deeds carry forward across steps rather than
        /// being lost to rounding, so a rate of 2.4/hr is 2.4 deeds over an hour, not 2.
        /// </summary>
        public static float Advance(
            float startingLevel,
            IReadOnlyList<DeedRate> profile,
            float hours,
            in WorthinessLedgerSettings settings)
        {
            float level = WorthinessLedger.Seed(startingLevel, settings);
            if (profile == null || profile.Count == 0 || hours <= 0f || float.IsNaN(hours))
            {
                return level;
            }

            // Carry slots line up with profile indices, so a deed listed twice accumulates in two
            // separate slots.
            float[] carry = new float[profile.Count];
            // Partial minutes round up: 1.5 hours is 90 steps, and 0.01 hours is one full step.
            int steps = (int)Math.Ceiling(hours / StepHours);
            for (int step = 0; step < steps; step++)
            {
                level = AdvanceOneStep(level, profile, carry, settings);
            }

            return level;
        }

        /// <summary>
        /// Hours of the profile needed to reach <paramref name="target"/>, searching up to
        /// <paramref name="maximumHours"/>. Returns positive infinity when the profile does not get
        /// there within that time.
        /// </summary>
        public static float HoursToReach(
            float startingLevel,
            IReadOnlyList<DeedRate> profile,
            float target,
            in WorthinessLedgerSettings settings,
            float maximumHours = 200f)
        {
            float level = WorthinessLedger.Seed(startingLevel, settings);
            if (level >= target)
            {
                return 0f;
            }

            if (profile == null || profile.Count == 0)
            {
                return float.PositiveInfinity;
            }

            float[] carry = new float[profile.Count];
            int steps = (int)Math.Ceiling(Math.Max(0f, maximumHours) / StepHours);
            for (int step = 0; step < steps; step++)
            {
                level = AdvanceOneStep(level, profile, carry, settings);
                if (level >= target)
                {
                    // Results come in whole one-minute steps, so reaching the target in the third
                    // minute reports 0.05 hours.
                    return (step + 1) * StepHours;
                }
            }

            return float.PositiveInfinity;
        }

        /// <summary>
        /// The level a profile settles at, where resisted gains balance flat losses. The result is
        /// clamped between the floor and 100; a profile without gains settles at the floor.
        /// </summary>
        public static float Equilibrium(IReadOnlyList<DeedRate> profile, in WorthinessLedgerSettings settings)
        {
            float grossGain = 0f;
            float grossLoss = 0f;
            if (profile != null)
            {
                foreach (DeedRate rate in profile)
                {
                    float contribution = settings.WeightFor(rate.Deed) * rate.PerHour;
                    if (contribution > 0f)
                    {
                        grossGain += contribution;
                    }
                    else
                    {
                        grossLoss -= contribution;
                    }
                }
            }

            if (grossGain <= 0f)
            {
                return settings.Floor;
            }

            float resistance = settings.HighWorthinessResistance;
            if (resistance >= 1f)
            {
                // At resistance 1 gains are never scaled, so no middle level balances and the
                // result is all or nothing.
                return grossGain > grossLoss ? 100f : settings.Floor;
            }

            // Gains scale by 1 - (1 - resistance) * level / 100; solve for the level at which
            // they equal the flat losses.
            float level = 100f / (1f - resistance) * (1f - grossLoss / grossGain);
            // Example: gains of 10/hr against losses of 5/hr at resistance 0.3 give 100 / 0.7 *
            // 0.5 = 71.4, where effectiveness 0.5 halves the gains to 5. Losses at or above gains
            // push the result to the floor.
            return Math.Min(100f, Math.Max(settings.Floor, float.IsNaN(level) ? settings.Floor : level));
        }

        /// <summary>
        /// Points of weighted gain needed per point of flat loss at this level: the inverse of the
        /// gain effectiveness, or positive infinity when gains are fully resisted.
        /// </summary>
        public static float RequiredGainToLossRatio(float level, in WorthinessLedgerSettings settings)
        {
            float effectiveness = WorthinessLedger.GainEffectiveness(MjolnirWorthinessScale.Clamp(level), settings);
            // Example: level 50 at the default resistance gives effectiveness 0.65 and a ratio of
            // 1.54. Only resistance 0 at level 100 reaches infinity.
            return effectiveness <= 0f ? float.PositiveInfinity : 1f / effectiveness;
        }

        private static float AdvanceOneStep(
            float level,
            IReadOnlyList<DeedRate> profile,
            float[] carry,
            in WorthinessLedgerSettings settings)
        {
            // Deeds apply in profile order within a step, and each gain is scaled at the level
            // left by the previous one, so reordering can shift results slightly.
            for (int index = 0; index < profile.Count; index++)
            {
                DeedRate rate = profile[index];
                carry[index] += rate.PerHour * StepHours;
                // A rate above 60/hr adds more than 1 per step, so several deeds can land in one
                // step.
                while (carry[index] >= 1f)
                {
                    carry[index] -= 1f;
                    level = WorthinessLedger.Apply(level, rate.Deed, settings);
                }
            }

            return level;
        }
    }
}
