namespace ValheimMjolnir.Core.Net;

/// <summary>
/// What a frame announces. None is never sent; MjolnirNetCodec accepts only kinds 1 through 14,
/// so a kind added here must also move that bound.
/// </summary>
public enum MjolnirNetMessageKind : byte
{
    None = 0,
    SnapshotRequest = 1,
    ReclaimRequested = 2,
    HammerPresence = 3,
    Snapshot = 4,
    HammerState = 5,
    ThrowCommitted = 6,
    RecallStarted = 7,
    HammerCaught = 8,
    HammerReleased = 9,
    ImpactConfirmed = 10,
    AbilityTriggered = 11,
    FlightEntered = 12,
    FlightExited = 13,
    OwnershipTransferred = 14
}
