namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// The discrete tier a throw is spoken of through, below the continuous curve.
    /// </summary>
    public enum ThrowChargeTier
    {
        /// <summary>
        /// QuickThrow is zero, and the tiers rise by value up to OverchargedThrow.
        /// </summary>
        QuickThrow,
        ChargedThrow,
        FullPowerThrow,
        OverchargedThrow
    }
}
