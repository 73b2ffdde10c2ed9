namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Where on a large friendly creature the hammer is meant to be seen to strike.
    /// </summary>
    public enum LargeComboAnchor
    {
        /// <summary>
        /// Head is zero, so an unset anchor points at the head. Values follow declaration order.
        /// </summary>
        Head,
        ChestFront,
        ChestRear,
        FlankLeft,
        FlankRight,
        ShoulderLeft,
        ShoulderRight,

        /// <summary>The legs.</summary>
        LowLegs,

        /// <summary>The haunches.</summary>
        HipRear,

        /// <summary>Behind the neck, on the back.</summary>
        BackHigh
    }
}
