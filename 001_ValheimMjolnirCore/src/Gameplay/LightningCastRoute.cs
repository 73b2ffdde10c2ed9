namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// Which family the quick Cast Lightning branch has been resolved to.
    /// </summary>
    public enum LightningCastRoute
    {
        /// <summary>
        /// Reject is zero, so an unresolved route defaults to rejection.
        /// </summary>
        Reject,
        AimedMultiStrike,
        HammerShockwave
    }
}
