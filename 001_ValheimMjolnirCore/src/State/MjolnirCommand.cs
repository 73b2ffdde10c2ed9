/*
 * Names every command MjolnirAggregateStateMachine.Evaluate can be asked to apply: equipping,
 * throwing, embedding, dropping, recalling, catching, orbiting, crosshair control, lightning,
 * flight, slams, steps, guard and recovery.
 */
namespace ValheimMjolnir.Core.State;

/// <summary>
/// A command put to MjolnirAggregateStateMachine.Evaluate. A value outside these members is
/// rejected there.
/// </summary>
public enum MjolnirCommand
{
    /// <summary>
    /// Equip is zero, so a default MjolnirCommand value is Equip; this enum has no None member.
    /// </summary>
    Equip,
    Unequip,
    BeginThrowCharge,
    CancelThrowCharge,
    RequestThrowRelease,
    CancelThrowRelease,
    CommitThrow,
    Embed,
    Plant,
    EmbedInEnemy,
    ReleaseEnemyEmbedToDropped,
    Drop,
    Pickup,
    BeginRecall,
    CancelRecallToOutbound,
    CancelRecallToEmbedded,
    BeginCatch,
    CompleteCatch,
    BeginOrbit,
    EndOrbitToRecall,
    ReleaseOrbit,
    BeginCrosshairControl,
    UpdateCrosshairTarget,
    CompleteCrosshairControl,
    ReleaseCrosshairControl,
    ExhaustCrosshairControl,
    BeginLightningCharge,
    CancelLightningCharge,
    CommitLightningCast,
    CancelLightningCast,
    CompleteLightning,
    BeginFlight,
    EndFlight,
    BeginGroundSlam,
    CompleteGroundSlam,
    BeginMomentumSlam,
    CompleteMomentumSlam,
    BeginLightningStep,
    CompleteLightningStep,
    BeginGuard,
    CompleteGuard,
    MarkUnavailable,
    RecoverStored,
    RecoverDropped
}
