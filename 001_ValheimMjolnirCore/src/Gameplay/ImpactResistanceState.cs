namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Whether a shield needs the block key <em>held</em> or an accepted <em>carry</em> to stand
    /// against the hammer, and whether that posture is currently up.
    /// </summary>
    public enum ImpactResistanceState
    {
        /// <summary>No posture.</summary>
        None,

        /// <summary>The actor block key is physically held.</summary>
        Holding,

        /// <summary>An accepted carried posture.</summary>
        Carried
    }
}
