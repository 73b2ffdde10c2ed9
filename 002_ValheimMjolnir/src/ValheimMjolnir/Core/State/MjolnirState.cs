/*
 * Names the logical states of the one physical hammer; the registry stores these names as strings
 * in item custom data and writes Invalid on quarantined tokens.
 */
namespace ValheimMjolnir.Core.State;

/// <summary>Finite logical state for the single physical Mjolnir.</summary>
public enum MjolnirState
{
    InInventory,
    AimingThrow,
    ThrowingCharge,
    ThrowingRelease,
    Airborne,
    EnteringCloud,
    InCloud,
    WorldDrop,
    Embedded,
    Reclaiming,
    Summoning,
    CatchPresentation,
    ReturningToOwner,
    Releasing,
    Abandoned,
    Stranded,
    DespawnCooldown,
    Invalid
}
