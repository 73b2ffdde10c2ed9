namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Resolves the tier a reader should weigh at from the tier already granted to the local
    /// player and the live meter.
    /// </summary>
    public static class WorthinessTierGate
    {
        /// <summary>
        /// How far the meter may fall below a granted tier's threshold before the grant is
        /// taken back.
        /// </summary>
        public const float DefaultDropMargin = 5f;

        /// <summary>
        /// The tier a reader should weigh at, given the grant and the live meter.
        /// </summary>
        /// <remarks>
        /// <para>
        /// A meter at or above the grant overtakes it. Below the grant, the granted tier steps
        /// down only while the meter has fallen at least <paramref name="margin"/> past the
        /// threshold that tier begins at, and never below the tier the meter confirms.
        /// </para>
        /// </remarks>
        public static WorthinessTier Resolve(WorthinessTier granted, float level, float margin)
        {
            // FromLevel decides the tier the live meter earns by itself. A meter at or above the
            // grant replaces the grant outright, with no margin.
            var measured = WorthinessTierPolicy.FromLevel(level);
            if (measured >= granted)
            {
                return measured;
            }

            // A NaN or negative margin counts as no margin. NaN compares false against
            // everything, so it has to be caught by shape rather than by ordering.
            var tolerance = float.IsNaN(margin) || margin < 0f ? 0f : margin;

            // A level that cannot be read counts as zero.
            var reading = float.IsNaN(level) || float.IsInfinity(level) ? 0f : level;

            // Start at the grant and step down one tier at a time. Example, with margin 5: if the
            // granted tier starts at 40, a reading of 36 keeps it (36 >= 35), while 34 drops one
            // step and checks the next tier.
            var resolved = granted;
            while (resolved > measured)
            {
                var threshold = WorthinessTierPolicy.ThresholdFor(resolved);
                if (reading >= threshold - tolerance)
                {
                    break;
                }

                // The loop stops at the first tier the reading still holds, or at measured,
                // because measured is below the grant here. So it always ends.
                resolved -= 1;
            }

            return resolved;
        }
    }
}
