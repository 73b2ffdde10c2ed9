namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Whether, and how, the in-flight hammer is bending towards its aim point.
    /// </summary>
    public enum ThrowGuidancePhase
    {
        /// <summary>Guidance off. The hammer goes where it was thrown.</summary>
        Disengaged,

        /// <summary>Bending towards the aim point.</summary>
        Tracking,

        /// <summary>Bending <b>away</b> from the aim point.</summary>
        Deflecting
    }
}
