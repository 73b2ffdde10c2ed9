namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// The class of charged volume for the purpose of one routing rule.
    /// </summary>
    public enum LightningConductorKind
    {
        /// <summary>
        /// Player is zero, so a default value classifies as Player.
        /// </summary>
        Player,
        Enemy,
        Temporary,
        MetalStructure,
        LightningPillar,
        Hammer,
        Ground
    }
}
