namespace ValheimMjolnir.Core.Gameplay
{
    /// <summary>
    /// How readily the stuff of a struck volume carries an arc, reduced from what the engine reports.
    /// </summary>
    public enum ConductorMaterialKind
    {
        /// <summary>
        /// Unknown is last, not zero, so a default value reads as Wood.
        /// </summary>
        Wood,
        Stone,
        Metal,
        HardWood,
        Marble,
        Ashstone,
        Ancient,

        /// <summary>
        /// What was reported names nothing the mod classifies.
        /// </summary>
        Unknown
    }
}
