namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Where in the sequence a beat stands.
    /// </summary>
    public enum LargeComboRole
    {
        /// <summary>
        /// Values rise in declaration order, from Opening at zero to Finisher highest.
        /// </summary>
        Opening,
        Burst,
        Heavy,
        Finisher
    }
}
