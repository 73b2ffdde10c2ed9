namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// The three charging stages of the Overhead Slam.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="None"/> is the idle value every launcher starts from, not a stage
    /// that can be released, so no consumer may assume a stage below <see cref="Braced"/>.
    /// </para>
    /// </remarks>
    public enum OverheadSlamStage
    {
        None,
        /// <summary>
        /// Stages rise by value, so Thunderous &gt; Charged &gt; Braced compares charge.
        /// </summary>
        Braced,
        Charged,
        Thunderous
    }
}
