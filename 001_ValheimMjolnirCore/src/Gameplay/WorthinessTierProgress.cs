namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Which tier the player has been *shown*, and whether a given tier is the next one
    /// the game has not yet announced.
    /// </summary>
    public static class WorthinessTierProgress
    {
        /// <summary>
        /// The tier reached by treating <paramref name="observed"/> as the next announcement
        /// after <paramref name="announced"/>.
        /// </summary>
        /// <remarks>
        /// <para>
        /// It advances <em>one</em> step, and not to <paramref name="observed"/>. A meter
        /// that rises several tiers in a single frame would otherwise skip the Ravens that
        /// introduce the tiers in between.
        /// </para>
        /// <para>
        /// The return says whether there is anything to say, so a caller that gets
        /// <c>false</c> must not feel an advance either.
        /// </para>
        /// </remarks>
        public static bool TryAdvance(WorthinessTier announced, WorthinessTier observed, out WorthinessTier reached)
        {
            // On the false path the out value is the announced tier unchanged.
            reached = announced;
            if (observed <= announced)
            {
                return false;
            }

            // Only one step per call. An observed tier three steps ahead needs three calls, one
            // per Raven.
            reached = announced + 1;
            return true;
        }

        /// <summary>
        /// The honest baseline: nothing has been shown for any tier yet.
        /// </summary>
        public static WorthinessTier Unannounced => WorthinessTier.Dormant;
    }
}
