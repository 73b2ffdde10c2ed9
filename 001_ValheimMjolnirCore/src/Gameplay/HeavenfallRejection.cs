namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Why a Heavenfall query was refused.
    /// </summary>
    public enum HeavenfallRejection
    {
        /// <summary>
        /// None is zero, so a default rejection carries no reason.
        /// </summary>
        None,
        TooLow,
        TooHigh,
        OutOfRange
    }
}
