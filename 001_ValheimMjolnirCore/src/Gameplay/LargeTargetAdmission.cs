namespace ValheimMjolnir.Core.Gameplay
{
    public static class LargeTargetAdmission
    {
        public const float SubstantialFraction = 0.75f;

        /// <summary>
        /// A target is admitted as large by size (the main switch), by being both
        /// substantial and outsized on either mass or health, or as a boss.
        /// Anything else uses the ordinary classification.
        ///
        /// Size is deliberately the decisive test rather than one signal among
        /// several. Measurement gives no sensible mass figure for a great many large
        /// monsters, so threshold could never depend on a mass signal alone.
        /// </summary>
        public static LargeTargetVerdict Classify(float size, float mass, float maxHealth, bool isBoss,
            float sizeThreshold, float massThreshold, float healthThreshold)
        {
            // A boss is admitted before any size check, even with a zero or NaN size.
            if (isBoss) return LargeTargetVerdict.Boss;

            // A non-positive or NaN threshold falls back to 3.25.
            float threshold = Finite(sizeThreshold) && sizeThreshold > 0f ? sizeThreshold : 3.25f;
            float size01 = Finite(size) ? size : 0f;

            if (size01 >= threshold) return LargeTargetVerdict.Size;
            // Only sizes in [0.75 × threshold, threshold) go on to the mass and health tests. With
            // 3.25 that is 2.4375 up to 3.25.
            if (size01 < threshold * SubstantialFraction) return LargeTargetVerdict.NotLarge;

            bool heavy = Finite(mass) && Finite(massThreshold) && massThreshold > 0f && mass >= massThreshold;
            // Mass is checked first, so a target both heavy and tough reports SubstantialAndHeavy.
            // A non-positive or NaN threshold switches that signal off.
            if (heavy) return LargeTargetVerdict.SubstantialAndHeavy;

            bool tough = Finite(maxHealth) && Finite(healthThreshold) && healthThreshold > 0f && maxHealth >= healthThreshold;
            if (tough) return LargeTargetVerdict.SubstantialAndTough;

            return LargeTargetVerdict.NotLarge;
        }

        public static bool IsLarge(this LargeTargetVerdict verdict)
        {
            return verdict != LargeTargetVerdict.NotLarge;
        }

        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
