namespace ValheimMjolnir.Core.State;

/// <summary>
/// The flat logical state of the hammer, as replicated and persisted. Values 0 to 19 travel as
/// one byte in MjolnirNetCodec, and the names are written to item data and read back by
/// HammerInventoryLockPolicy.ClassifyPersistedState, so members keep their order and spelling.
/// </summary>
public enum MjolnirState
{
    Stored,
    Equipped,
    Held,
    Charging,
    MeleeAttack,
    ThrownOutbound,
    Embedded,
    EmbeddedInEnemy,
    Dropped,
    Orbiting,
    Planted,
    Recalling,
    Returning,
    Caught,
    LightningSummoned,
    FlightActive,
    GroundSlam,
    CrosshairControlled,
    Levitating,
    Unavailable
}
