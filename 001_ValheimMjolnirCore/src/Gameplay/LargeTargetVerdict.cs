namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Whether a target may be composed into a Large Combo, and if not, why not.
    /// </summary>
    public enum LargeTargetVerdict
    {
        /// <summary>
        /// NotLarge is zero, the verdict a default value carries.
        /// </summary>
        NotLarge,
        Boss,
        Size,
        SubstantialAndHeavy,
        SubstantialAndTough
    }
}
