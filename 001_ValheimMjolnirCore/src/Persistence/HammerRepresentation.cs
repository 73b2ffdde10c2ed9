namespace ValheimMjolnir.Core.Persistence
{
    /// <summary>
    /// The form the hammer takes in the world. None is zero, the value a carried hammer with no
    /// materialized form reports.
    /// </summary>
    public enum HammerRepresentation
    {
        None = 0,
        InventoryToken,
        InventoryTokenAndLocalActor,
        WorldItemDrop,
        LocalActor,
        Quarantined
    }
}
