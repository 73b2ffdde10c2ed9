namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// The kind of pass the hammer makes on a large friendly creature.
    /// </summary>
    public enum LargeComboManoeuvre
    {
        /// <summary>
        /// SweepingSidePass is zero, the manoeuvre an unset field holds.
        /// </summary>
        SweepingSidePass,
        OverheadDive,
        GroundSkim,
        WideLoop,
        DiagonalCross,
        RearHook,
        VerticalLoop,
        FigureEight,
        QuickRiposte
    }
}
