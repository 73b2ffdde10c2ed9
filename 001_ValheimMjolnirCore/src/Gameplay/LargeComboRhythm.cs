namespace ValheimMjolnir.Core.Gameplay
{
    public static class LargeComboRhythm
    {
        /// <summary>
        /// Fewest and most consecutive burst beats the sequence prefers between the
        /// heavier blows.
        /// </summary>
        public const int MinimumBurstRun = 2;
        public const int MaximumBurstRun = 3;

        /// <summary>
        /// Turns a beat count into a roster of beat roles.
        ///
        /// The last beat is always the finisher and, when there is more than one,
        /// the first is the opening. The beats between are runs of quick bursts,
        /// alternating between two and three long, each closed by a heavy blow;
        /// the sample decides whether the first run is two or three. A tail of
        /// three or fewer beats is left as bursts leading into the finisher.
        /// </summary>
        public static LargeComboRole[] Build(int beatCount, float sample)
        {
            // A beat count below 1 is treated as 1, which is a lone Finisher.
            int count = beatCount < 1 ? 1 : beatCount;
            LargeComboRole[] roles = new LargeComboRole[count];
            roles[count - 1] = LargeComboRole.Finisher;
            if (count == 1) return roles;

            roles[0] = LargeComboRole.Opening;
            int bead = Clamp01(sample) < 0.5f ? 2 : 3;
            int at = 1;
            // remaining counts the slots between Opening and Finisher. Worked: 8 beats with sample
            // 0.3 give Opening, Burst, Burst, Heavy, Burst, Burst, Burst, Finisher. With sample
            // 0.7 they give Opening, Burst ×3, Heavy, Burst ×2, Finisher.
            for (int remaining = count - 2; remaining > 0;)
            {
                if (remaining <= MaximumBurstRun)
                {
                    while (remaining-- > 0) roles[at++] = LargeComboRole.Burst;
                    break;
                }

                int group = bead;
                // Shrinking the run leaves at least two slots, so at least one Burst still
                // separates the Heavy from the Finisher. Worked: 6 beats wanting a run of 3 drop
                // it to 2, giving Opening, Burst, Burst, Heavy, Burst, Finisher.
                if (group > remaining - MinimumBurstRun) group = remaining - MinimumBurstRun;
                if (group < 1) group = 1;

                for (int i = 0; i < group; i++) roles[at++] = LargeComboRole.Burst;
                roles[at++] = LargeComboRole.Heavy;
                remaining -= group + 1;
                // Runs alternate 2, 3, 2, … starting from whichever length the sample chose.
                bead = bead == MinimumBurstRun ? MaximumBurstRun : MinimumBurstRun;
            }

            return roles;
        }

        /// <summary>How much of the leg a beat spends closing. A burst cuts it short.</summary>
        public static float TravelScale(LargeComboRole role)
        {
            switch (role)
            {
                case LargeComboRole.Burst: return 0.42f;
                case LargeComboRole.Heavy: return 1.15f;
                case LargeComboRole.Finisher: return 1.35f;
                // Opening, and any role not listed, uses 1.
                default: return 1f;
            }
        }

        /// <summary>How long he gathers himself before the blow. A burst barely pauses.</summary>
        public static float AnticipationScale(LargeComboRole role)
        {
            switch (role)
            {
                case LargeComboRole.Burst: return 0.2f;
                case LargeComboRole.Heavy: return 1.8f;
                case LargeComboRole.Finisher: return 2.6f;
                default: return 0.9f;
            }
        }

        /// <summary>How far out he runs before turning in. A burst feints in from close.</summary>
        public static float ReachScale(LargeComboRole role)
        {
            switch (role)
            {
                case LargeComboRole.Burst: return 0.7f;
                case LargeComboRole.Heavy: return 1.3f;
                case LargeComboRole.Finisher: return 1.55f;
                default: return 1f;
            }
        }

        /// <summary>What the blow is worth on its way in.</summary>
        public static float StrikeScale(LargeComboRole role)
        {
            switch (role)
            {
                case LargeComboRole.Burst: return 1.5f;
                case LargeComboRole.Heavy: return 2.2f;
                case LargeComboRole.Finisher: return 2.8f;
                default: return 1.7f;
            }
        }

        /// <summary>How far past the target the swing carries once it lands.</summary>
        public static float OvershootScale(LargeComboRole role)
        {
            switch (role)
            {
                case LargeComboRole.Burst: return 0.8f;
                case LargeComboRole.Heavy: return 1.3f;
                case LargeComboRole.Finisher: return 1.6f;
                default: return 1f;
            }
        }

        /// <summary>Scale applied to the presentation of a beat.</summary>
        public static float PresentationScale(LargeComboRole role)
        {
            switch (role)
            {
                case LargeComboRole.Burst: return 0.75f;
                case LargeComboRole.Heavy: return 1.5f;
                case LargeComboRole.Finisher: return 2.2f;
                default: return 1f;
            }
        }

        /// <summary>
        /// Heavy and Finisher are weighty; Opening and Burst are not.
        /// </summary>
        public static bool IsWeighty(this LargeComboRole role)
        {
            switch (role)
            {
                case LargeComboRole.Heavy:
                case LargeComboRole.Finisher:
                    return true;
                default:
                    return false;
            }
        }

        static float Clamp01(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }
    }
}
