namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Which way the hammer has swung clear of the straight flight home.
    /// </summary>
    public enum RecallDetourSide
    {
        /// <summary>
        /// None is zero, the side an unset detour field holds.
        /// </summary>
        None,
        Left,
        Right,
        Above
    }
}
