namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// The Ravens' verdict of how fully the hammer has been mastered.
    /// </summary>
    public enum WorthinessTier
    {
        /// <summary>
        /// Resolve and TryAdvance step tiers by one and compare them by value. Keep the members
        /// ordered and contiguous.
        /// </summary>
        Dormant,
        MjolnirResponds,
        ThunderWielder,
        StormBearer,
        ThorApproved
    }
}
