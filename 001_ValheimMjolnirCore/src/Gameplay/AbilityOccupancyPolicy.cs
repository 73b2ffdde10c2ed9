/*
 * Picks one winner when several exclusive ability states are claimed at once. Priority lists
 * states from strongest to weakest, and BuildRanks inverts it into a table indexed by each state's
 * integer value, marking unlisted states Unranked. Resolve and IsExclusive both read that table,
 * so a state missing from Priority can neither win nor count as exclusive.
 */
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Resolves the rare case where two already-valid exclusive abilities are claimed
    /// in the same instant; the priority order makes which effect wins deterministic.
    /// </summary>
    public static class AbilityOccupancyPolicy
    {
        private const int Unranked = int.MaxValue;
        private static readonly MjolnirAbilityState[] Priority =
        {
            MjolnirAbilityState.GroundSlam,
            MjolnirAbilityState.MomentumSlam,
            MjolnirAbilityState.LightningStep,
            MjolnirAbilityState.Guard,
            MjolnirAbilityState.Flight,
            MjolnirAbilityState.OverheadSlam,
            MjolnirAbilityState.Assaulting,
            MjolnirAbilityState.MultiAngleBarrage,
            MjolnirAbilityState.GroundedLightningRod,
            MjolnirAbilityState.OrbitingHammer,
            MjolnirAbilityState.Cyclone,
            MjolnirAbilityState.CrosshairControl,
            MjolnirAbilityState.ChainLightning,
            MjolnirAbilityState.StormLine,
            MjolnirAbilityState.ThunderClap,
            MjolnirAbilityState.LightningExecuting,
            MjolnirAbilityState.LightningCharging,
            MjolnirAbilityState.GodBlastDischarging,
            MjolnirAbilityState.GodBlastCharging
        };

        private static int[] BuildRanks()
        {
            var maximum = 0;
            // The table is sized by the largest enum value, so every non-negative member can index
            // it.
            foreach (MjolnirAbilityState state in System.Enum.GetValues(typeof(MjolnirAbilityState)))
            {
                maximum = System.Math.Max(maximum, (int)state);
            }

            var ranks = new int[maximum + 1];
            for (var i = 0; i < ranks.Length; i++)
            {
                ranks[i] = Unranked;
            }

            for (var i = 0; i < Priority.Length; i++)
            {
                ranks[(int)Priority[i]] = i;
            }
            return ranks;
        }

        /// <summary>
        /// Must stay declared after Priority, because static field initializers run in textual
        /// order and BuildRanks reads Priority.
        /// </summary>
        private static readonly int[] Ranks = BuildRanks();

        public static MjolnirAbilityState Resolve(
            System.Collections.Generic.IReadOnlyList<MjolnirAbilityState> claims)
        {
            if (claims == null)
            {
                return MjolnirAbilityState.Idle;
            }

            // The lower rank wins, and the strict comparison means unranked claims never replace
            // the Idle default. Example: {Flight, GroundSlam} resolves to GroundSlam (rank 0
            // against 4); an empty list, or one with only unranked states, returns Idle.
            var bestRank = Unranked;
            var result = MjolnirAbilityState.Idle;
            for (var i = 0; i < claims.Count; i++)
            {
                var candidate = claims[i];
                var value = (int)candidate;
                // Values outside the table, such as undefined integer casts, are skipped.
                if (value < 0 || value >= Ranks.Length)
                {
                    continue;
                }

                var rank = Ranks[value];
                if (rank < bestRank)
                {
                    bestRank = rank;
                    result = candidate;
                }
            }

            return result;
        }

        public static bool IsExclusive(MjolnirAbilityState state)
        {
            int value = (int)state;
            return value >= 0 && value < Ranks.Length && Ranks[value] != Unranked;
        }
    }
}
