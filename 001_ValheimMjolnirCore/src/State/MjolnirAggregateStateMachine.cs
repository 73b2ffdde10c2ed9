/*
 * Decides whether a command may move the combined hammer-and-ability state, and returns a decision
 * that records the source, the command and either the accepted target or an InvalidTransition
 * failure. Evaluate first screens the source and the command. It then matches the command against
 * guarded switch arms to build a candidate target, and runs that candidate through IsValid, which
 * defines the hammer states each ability may coexist with. Many arms require an Idle ability and
 * reset it to Idle through the State helper. The lightning and crosshair arms carry the source
 * ability across, and the flight, slam, step, guard and orbit arms set it explicitly. Decisions
 * are created only through Accept and Reject.
 */
using System;

namespace ValheimMjolnir.Core.State;

public static class MjolnirAggregateStateMachine
{
    /// <summary>
    /// Bad input never throws here: an undefined command, an invalid source or a command with no
    /// matching arm all yield a Reject decision whose Target equals Source. Example: BeginRecall
    /// from Planted with GroundedLightningRod is accepted and lands on Returning with Idle, ending
    /// the rod ability.
    /// </summary>
    public static MjolnirCommandDecision Evaluate(MjolnirAggregateState source, MjolnirCommand command)
    {
        // Screening the source first lets every arm assume a valid pairing, so Held with
        // GroundedLightningRod is refused here before any arm is tried. Enum.IsDefined also
        // refuses command values cast from integers that have no named member.
        if (!IsValid(source) || !Enum.IsDefined(typeof(MjolnirCommand), command))
        {
            // Reject keeps source as the target, so a refused decision never moves the state.
            return MjolnirCommandDecision.Reject(source, command);
        }

        // Arms are tried top to bottom, and the first whose command and when-guard both match
        // wins. Several commands share a guard and differ only in their target:
        // CancelRecallToOutbound, CancelRecallToEmbedded, BeginCatch and BeginOrbit all need
        // Returning with Idle, so the command the caller chooses picks the outcome. In the
        // BeginRecall and BeginCrosshairControl guards, 'or' patterns bind tighter than &&, and &&
        // binds tighter than ||. BeginCrosshairControl therefore reads as (Outbound, Embedded or
        // Dropped with Idle) or (Levitating with Idle, LightningCharging or LightningExecuting).
        var target = command switch
        {
            MjolnirCommand.Equip when Is(source, MjolnirHammerState.Stored, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.Held),
            MjolnirCommand.Unequip when Is(source, MjolnirHammerState.Held, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.Stored),
            MjolnirCommand.BeginThrowCharge when Is(source, MjolnirHammerState.Held, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.ThrowCharging),
            MjolnirCommand.CancelThrowCharge when Is(source, MjolnirHammerState.ThrowCharging, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.Held),
            MjolnirCommand.RequestThrowRelease when Is(source, MjolnirHammerState.ThrowCharging, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.ReleasePending),
            MjolnirCommand.CancelThrowRelease when Is(source, MjolnirHammerState.ReleasePending, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.Held),
            MjolnirCommand.CommitThrow when Is(source, MjolnirHammerState.ReleasePending, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.Outbound),
            MjolnirCommand.Embed when Is(source, MjolnirHammerState.Outbound, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.Embedded),
            MjolnirCommand.Plant when source.Ability == MjolnirAbilityState.Idle && source.Hammer is
                MjolnirHammerState.Outbound or
                MjolnirHammerState.Embedded or
                MjolnirHammerState.Dropped or
                MjolnirHammerState.Levitating
                => State(MjolnirHammerState.Planted),
            MjolnirCommand.EmbedInEnemy when Is(source, MjolnirHammerState.Outbound, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.EmbeddedInEnemy),
            MjolnirCommand.ReleaseEnemyEmbedToDropped when Is(source, MjolnirHammerState.EmbeddedInEnemy, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.Dropped),
            MjolnirCommand.Drop when source.Ability == MjolnirAbilityState.Idle && source.Hammer is
                MjolnirHammerState.Stored or
                MjolnirHammerState.Held
                => State(MjolnirHammerState.Dropped),
            MjolnirCommand.Pickup when Is(source, MjolnirHammerState.Dropped, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.Stored),
            MjolnirCommand.BeginRecall when source.Ability is MjolnirAbilityState.Idle or MjolnirAbilityState.GroundedLightningRod && source.Hammer is
                MjolnirHammerState.Outbound or
                MjolnirHammerState.Embedded or
                MjolnirHammerState.CrosshairControlled or
                MjolnirHammerState.Levitating or
                MjolnirHammerState.Planted or
                MjolnirHammerState.EmbeddedInEnemy
                => State(MjolnirHammerState.Returning),
            MjolnirCommand.CancelRecallToOutbound when Is(source, MjolnirHammerState.Returning, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.Outbound),
            MjolnirCommand.CancelRecallToEmbedded when Is(source, MjolnirHammerState.Returning, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.Embedded),
            MjolnirCommand.BeginCatch when Is(source, MjolnirHammerState.Returning, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.Catching),
            MjolnirCommand.CompleteCatch when Is(source, MjolnirHammerState.Catching, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.Held),
            MjolnirCommand.BeginOrbit when Is(source, MjolnirHammerState.Returning, MjolnirAbilityState.Idle)
                => new MjolnirAggregateState(MjolnirHammerState.Orbiting, MjolnirAbilityState.OrbitingHammer),
            MjolnirCommand.EndOrbitToRecall when Is(source, MjolnirHammerState.Orbiting, MjolnirAbilityState.OrbitingHammer)
                => State(MjolnirHammerState.Returning),
            MjolnirCommand.ReleaseOrbit when Is(source, MjolnirHammerState.Orbiting, MjolnirAbilityState.OrbitingHammer)
                => State(MjolnirHammerState.Outbound),
            MjolnirCommand.BeginCrosshairControl when source.Hammer is
                MjolnirHammerState.Outbound or
                MjolnirHammerState.Embedded or
                MjolnirHammerState.Dropped &&
                source.Ability == MjolnirAbilityState.Idle ||
                source.Hammer == MjolnirHammerState.Levitating &&
                source.Ability is MjolnirAbilityState.Idle or
                    MjolnirAbilityState.LightningCharging or
                    MjolnirAbilityState.LightningExecuting
                => new MjolnirAggregateState(MjolnirHammerState.CrosshairControlled, source.Ability),
            MjolnirCommand.UpdateCrosshairTarget when source.Hammer == MjolnirHammerState.CrosshairControlled && source.Ability is
                MjolnirAbilityState.Idle or
                MjolnirAbilityState.LightningCharging or
                MjolnirAbilityState.LightningExecuting
                => new MjolnirAggregateState(MjolnirHammerState.CrosshairControlled, source.Ability),
            MjolnirCommand.CompleteCrosshairControl when source.Hammer == MjolnirHammerState.CrosshairControlled
                => new MjolnirAggregateState(MjolnirHammerState.Levitating, source.Ability),
            MjolnirCommand.ReleaseCrosshairControl when source.Hammer is
                MjolnirHammerState.Levitating or
                MjolnirHammerState.CrosshairControlled
                => new MjolnirAggregateState(MjolnirHammerState.Outbound, source.Ability),
            MjolnirCommand.ExhaustCrosshairControl when source.Hammer == MjolnirHammerState.CrosshairControlled
                => new MjolnirAggregateState(MjolnirHammerState.Levitating, source.Ability),
            MjolnirCommand.BeginLightningCharge when source.Ability == MjolnirAbilityState.Idle && source.Hammer is
                MjolnirHammerState.Held or
                MjolnirHammerState.Embedded or
                MjolnirHammerState.Dropped or
                MjolnirHammerState.CrosshairControlled or
                MjolnirHammerState.Levitating or
                MjolnirHammerState.EmbeddedInEnemy
                => new MjolnirAggregateState(source.Hammer, MjolnirAbilityState.LightningCharging),
            MjolnirCommand.CancelLightningCharge when source.Ability == MjolnirAbilityState.LightningCharging
                => new MjolnirAggregateState(source.Hammer, MjolnirAbilityState.Idle),
            MjolnirCommand.CommitLightningCast when source.Ability == MjolnirAbilityState.LightningCharging
                => new MjolnirAggregateState(source.Hammer, MjolnirAbilityState.LightningExecuting),
            MjolnirCommand.CancelLightningCast when source.Ability == MjolnirAbilityState.LightningExecuting
                => new MjolnirAggregateState(source.Hammer, MjolnirAbilityState.Idle),
            MjolnirCommand.CompleteLightning when source.Ability == MjolnirAbilityState.LightningCharging
                => new MjolnirAggregateState(source.Hammer, MjolnirAbilityState.Idle),
            MjolnirCommand.CompleteLightning when source.Ability == MjolnirAbilityState.LightningExecuting
                => new MjolnirAggregateState(source.Hammer, MjolnirAbilityState.Idle),
            MjolnirCommand.BeginFlight when Is(source, MjolnirHammerState.Held, MjolnirAbilityState.Idle)
                => new MjolnirAggregateState(MjolnirHammerState.Held, MjolnirAbilityState.Flight),
            MjolnirCommand.EndFlight when Is(source, MjolnirHammerState.Held, MjolnirAbilityState.Flight)
                => State(MjolnirHammerState.Held),
            MjolnirCommand.BeginGroundSlam when Is(source, MjolnirHammerState.Held, MjolnirAbilityState.Flight)
                => new MjolnirAggregateState(MjolnirHammerState.Held, MjolnirAbilityState.GroundSlam),
            MjolnirCommand.CompleteGroundSlam when Is(source, MjolnirHammerState.Held, MjolnirAbilityState.GroundSlam)
                => State(MjolnirHammerState.Held),
            MjolnirCommand.BeginMomentumSlam when source.Hammer == MjolnirHammerState.Held && source.Ability is
                MjolnirAbilityState.Idle or
                MjolnirAbilityState.Flight
                => new MjolnirAggregateState(MjolnirHammerState.Held, MjolnirAbilityState.MomentumSlam),
            MjolnirCommand.CompleteMomentumSlam when Is(source, MjolnirHammerState.Held, MjolnirAbilityState.MomentumSlam)
                => State(MjolnirHammerState.Held),
            MjolnirCommand.BeginLightningStep when source.Hammer == MjolnirHammerState.Held && source.Ability is
                MjolnirAbilityState.Idle or
                MjolnirAbilityState.Flight
                => new MjolnirAggregateState(MjolnirHammerState.Held, MjolnirAbilityState.LightningStep),
            MjolnirCommand.CompleteLightningStep when Is(source, MjolnirHammerState.Held, MjolnirAbilityState.LightningStep)
                => State(MjolnirHammerState.Held),
            MjolnirCommand.BeginGuard when Is(source, MjolnirHammerState.Held, MjolnirAbilityState.Idle)
                => new MjolnirAggregateState(MjolnirHammerState.Held, MjolnirAbilityState.Guard),
            MjolnirCommand.CompleteGuard when Is(source, MjolnirHammerState.Held, MjolnirAbilityState.Guard)
                => State(MjolnirHammerState.Held),
            MjolnirCommand.MarkUnavailable when source.Hammer != MjolnirHammerState.Unavailable
                => State(MjolnirHammerState.Unavailable),
            MjolnirCommand.RecoverStored when Is(source, MjolnirHammerState.Unavailable, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.Stored),
            MjolnirCommand.RecoverDropped when Is(source, MjolnirHammerState.Unavailable, MjolnirAbilityState.Idle)
                => State(MjolnirHammerState.Dropped),
            _ => (MjolnirAggregateState?)null
        };

        // The candidate is checked again because arms that carry source.Ability over can build a
        // pairing IsValid refuses. CompleteCrosshairControl on CrosshairControlled with Assaulting
        // yields Levitating with Assaulting, which Assaulting does not allow, so the command is
        // rejected. The nullable cast on the default arm lets "no arm matched" be told apart from
        // a real state, and 'is { } targetState' both excludes that null and unwraps the value.
        return target is { } targetState && IsValid(targetState)
            ? MjolnirCommandDecision.Accept(source, targetState, command)
            : MjolnirCommandDecision.Reject(source, command);
    }

    /// <summary>
    /// Reports whether a pairing is allowed at all, independent of any command, and Evaluate calls
    /// it on both the source and the candidate target.
    /// </summary>
    public static bool IsValid(MjolnirAggregateState state)
    {
        // Enum.IsDefined matches only named members, so a value cast from an unnamed integer makes
        // the pairing invalid before the ability switch runs.
        if (!Enum.IsDefined(typeof(MjolnirHammerState), state.Hammer) ||
            !Enum.IsDefined(typeof(MjolnirAbilityState), state.Ability))
        {
            return false;
        }

        // Each ability lists the hammer states it may coexist with, and a defined ability not
        // listed falls to the default, which refuses every pairing with it. For example,
        // Levitating with Cyclone is valid while Held with Cyclone is not. Stored and Unavailable
        // pair only with Idle, Orbiting only with Idle or OrbitingHammer, and Planted only with
        // Idle or GroundedLightningRod.
        return state.Ability switch
        {
            MjolnirAbilityState.Idle => true,
            MjolnirAbilityState.LightningCharging or MjolnirAbilityState.LightningExecuting => state.Hammer is
                MjolnirHammerState.Held or
                MjolnirHammerState.Outbound or
                MjolnirHammerState.Embedded or
                MjolnirHammerState.Dropped or
                MjolnirHammerState.CrosshairControlled or
                MjolnirHammerState.Levitating or
                MjolnirHammerState.EmbeddedInEnemy,
            MjolnirAbilityState.Flight or
                MjolnirAbilityState.GroundSlam or
                MjolnirAbilityState.MomentumSlam => state.Hammer == MjolnirHammerState.Held,
            MjolnirAbilityState.LightningStep => state.Hammer == MjolnirHammerState.Held,
            MjolnirAbilityState.Guard => state.Hammer == MjolnirHammerState.Held,
            MjolnirAbilityState.ThunderClap or
                MjolnirAbilityState.StormLine or
                MjolnirAbilityState.OverheadSlam => state.Hammer == MjolnirHammerState.Held,
            MjolnirAbilityState.Cyclone or
                MjolnirAbilityState.CrosshairControl or
                MjolnirAbilityState.ChainLightning or
                MjolnirAbilityState.MultiAngleBarrage => state.Hammer is
                    MjolnirHammerState.Levitating or
                    MjolnirHammerState.Outbound or
                    MjolnirHammerState.Embedded or
                    MjolnirHammerState.CrosshairControlled or
                    MjolnirHammerState.Returning or
                    MjolnirHammerState.Dropped,
            MjolnirAbilityState.Assaulting => state.Hammer == MjolnirHammerState.CrosshairControlled,
            MjolnirAbilityState.GroundedLightningRod => state.Hammer == MjolnirHammerState.Planted,
            MjolnirAbilityState.OrbitingHammer => state.Hammer == MjolnirHammerState.Orbiting,
            MjolnirAbilityState.GodBlastCharging or MjolnirAbilityState.GodBlastDischarging => state.Hammer == MjolnirHammerState.Held,
            _ => false
        };
    }

    /// <summary>
    /// True only when both parts match exactly, and used by arms that need one specific pairing.
    /// </summary>
    private static bool Is(
        MjolnirAggregateState state,
        MjolnirHammerState hammer,
        MjolnirAbilityState ability) =>
        state.Hammer == hammer && state.Ability == ability;

    /// <summary>
    /// Builds a target with the ability reset to Idle, so any arm using it ends whatever ability
    /// was active; EndFlight, for example, turns Held with Flight into Held with Idle.
    /// </summary>
    private static MjolnirAggregateState State(MjolnirHammerState hammer) =>
        new(hammer, MjolnirAbilityState.Idle);
}

/// <summary>
/// Immutable result of Evaluate. On acceptance, Target is the new pairing and Failure is None; on
/// rejection, Target repeats Source and Failure is InvalidTransition. An accepted decision can
/// still have Target equal to Source, since UpdateCrosshairTarget returns the same pairing it was
/// given.
/// </summary>
public sealed class MjolnirCommandDecision
{
    /// <summary>
    /// Private, so decisions come only from Accept and Reject, which keep Accepted and Failure
    /// consistent with each other.
    /// </summary>
    private MjolnirCommandDecision(
        bool accepted,
        MjolnirAggregateState source,
        MjolnirAggregateState target,
        MjolnirCommand command,
        TransitionFailure failure)
    {
        Accepted = accepted;
        Source = source;
        Target = target;
        Command = command;
        Failure = failure;
    }

    public bool Accepted { get; }
    public MjolnirAggregateState Source { get; }
    public MjolnirAggregateState Target { get; }
    public MjolnirCommand Command { get; }
    public TransitionFailure Failure { get; }

    /// <summary>
    /// Internal, so only code in this assembly, such as Evaluate, can create a decision, while
    /// outside code only reads it.
    /// </summary>
    internal static MjolnirCommandDecision Accept(
        MjolnirAggregateState source,
        MjolnirAggregateState target,
        MjolnirCommand command) =>
        new(true, source, target, command, TransitionFailure.None);

    internal static MjolnirCommandDecision Reject(MjolnirAggregateState source, MjolnirCommand command) =>
        new(false, source, source, command, TransitionFailure.InvalidTransition);
}
