namespace ValheimMjolnir.Core.State;

/// <summary>
/// Where the physical hammer is, the hammer half of MjolnirAggregateState. Every member must be
/// listed in HammerRepresentationPolicy.For.
/// </summary>
public enum MjolnirHammerState
{
    Stored,
    Held,
    ThrowCharging,
    ReleasePending,
    Outbound,
    Embedded,
    EmbeddedInEnemy,
    Planted,
    Dropped,
    Returning,
    Catching,
    Orbiting,
    CrosshairControlled,
    Levitating,
    Unavailable
}
