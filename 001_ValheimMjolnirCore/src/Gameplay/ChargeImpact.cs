namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// How hard the hammer hit what it struck, as far as the game's own force goes.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <see cref="Heavy"/> outranks <see cref="Light"/>.
    /// </para>
    /// </remarks>
    public enum ChargeImpact
    {
        /// <summary>The blow carried no force and no stagger.</summary>
        None,

        /// <summary>
        /// Values rise None, Light, Heavy, so ordinal comparison ranks force.
        /// </summary>
        Light,
        Heavy
    }
}
