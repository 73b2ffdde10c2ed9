namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// The geometry the boss arrives by while a Barrage is held.
    /// </summary>
    public enum BarrageApproachStyle
    {
        /// <summary>
        /// SweepingCurve is zero, the style an unset field holds.
        /// </summary>
        SweepingCurve,
        SideArc,
        HighLoop,
        Corkscrew,
        AggressiveReturn,
        FinisherWindUp
    }
}
