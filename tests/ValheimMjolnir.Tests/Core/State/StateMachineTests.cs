/*
 * Checks the pure state machines. One is the aggregate machine over (hammer state, ability state)
 * pairs driven by commands; the other is the flat MjolnirStateMachine over single states. Evaluate
 * returns a decision with Accepted, Failure and Target. A refused decision keeps the source as its
 * Target, so a caller can take Target either way. The aliases H and A shorten the hammer and
 * ability state names.
 */
using ValheimMjolnir.Core.State;
using Xunit;
using H = ValheimMjolnir.Core.State.MjolnirHammerState;
using A = ValheimMjolnir.Core.State.MjolnirAbilityState;

namespace ValheimMjolnir.Tests.Core.State;

public class StateMachineTests
{
    [Fact]
    public void AThrowRunsFromStoredBackIntoTheHand()
    {
        var state = MjolnirAggregateState.Initial;
        // Each command is legal only from the pair the previous one produced, so this order is the
        // throw path and the loop feeds each Target into the next call.
        foreach (var command in new[]
                 {
                     MjolnirCommand.Equip, MjolnirCommand.BeginThrowCharge, MjolnirCommand.RequestThrowRelease,
                     MjolnirCommand.CommitThrow, MjolnirCommand.Embed, MjolnirCommand.BeginRecall,
                     MjolnirCommand.BeginCatch, MjolnirCommand.CompleteCatch
                 })
        {
            var decision = MjolnirAggregateStateMachine.Evaluate(state, command);
            // The message names the command and the source pair, so a failure shows which step of
            // the chain broke.
            Assert.True(decision.Accepted, $"{command} from {state}");
            state = decision.Target;
        }

        Assert.Equal(new MjolnirAggregateState(H.Held, A.Idle), state);
    }

    [Fact]
    public void ARefusedCommandLeavesTheStateAsItWas()
    {
        // CommitThrow straight from the initial pair skips the charge and release steps, so it is
        // refused.
        var rejected = MjolnirAggregateStateMachine.Evaluate(MjolnirAggregateState.Initial, MjolnirCommand.CommitThrow);
        Assert.False(rejected.Accepted);
        Assert.Equal(TransitionFailure.InvalidTransition, rejected.Failure);
        // A refused decision carries the source pair as its Target.
        Assert.Equal(MjolnirAggregateState.Initial, rejected.Target);

        // An undefined command value gives a refusal rather than an exception.
        Assert.False(MjolnirAggregateStateMachine.Evaluate(MjolnirAggregateState.Initial, (MjolnirCommand)999).Accepted);
        // An invalid source pair is refused even by MarkUnavailable, whose guard reads only the hammer.
        Assert.False(MjolnirAggregateStateMachine.Evaluate(new MjolnirAggregateState(H.Stored, A.Flight), MjolnirCommand.MarkUnavailable).Accepted);
        // A target that copies an ability its new hammer state cannot hold is refused.
        Assert.False(MjolnirAggregateStateMachine.Evaluate(new MjolnirAggregateState(H.CrosshairControlled, A.Assaulting), MjolnirCommand.ReleaseCrosshairControl).Accepted);
    }

    [Fact]
    public void LightningChargeCarriesIntoCrosshairControlAndARecallEndsTheRod()
    {
        // Charging lightning keeps the hammer state and only changes the ability half of the pair.
        var charging = MjolnirAggregateStateMachine.Evaluate(new MjolnirAggregateState(H.Levitating, A.Idle), MjolnirCommand.BeginLightningCharge).Target;
        Assert.Equal(new MjolnirAggregateState(H.Levitating, A.LightningCharging), charging);
        // Taking crosshair control keeps the LightningCharging ability from the levitating pair.
        Assert.Equal(new MjolnirAggregateState(H.CrosshairControlled, A.LightningCharging),
            MjolnirAggregateStateMachine.Evaluate(charging, MjolnirCommand.BeginCrosshairControl).Target);
        // A recall from a planted lightning rod sets the ability back to Idle while the hammer
        // starts returning.
        Assert.Equal(new MjolnirAggregateState(H.Returning, A.Idle),
            MjolnirAggregateStateMachine.Evaluate(new MjolnirAggregateState(H.Planted, A.GroundedLightningRod), MjolnirCommand.BeginRecall).Target);
        // Flight cannot begin while the ability is Guard, even though the hammer is held.
        Assert.False(MjolnirAggregateStateMachine.Evaluate(new MjolnirAggregateState(H.Held, A.Guard), MjolnirCommand.BeginFlight).Accepted);
    }

    [Fact]
    public void FlatMachineRefusesSelfMovesAndLeavesUnavailableOnlyToSafeStates()
    {
        // The flat machine is asked with a source and a target state rather than with a command.
        Assert.True(MjolnirStateMachine.Evaluate(MjolnirState.Held, MjolnirState.ThrownOutbound).Accepted);
        var self = MjolnirStateMachine.Evaluate(MjolnirState.Held, MjolnirState.Held);
        Assert.False(self.Accepted);
        // A move from a state to itself is refused, and the Target stays at the source.
        Assert.Equal(MjolnirState.Held, self.Target);
        // Assert.Equal compares element by element, so this also fixes the order AllowedFrom lists
        // the states in.
        Assert.Equal(new[] { MjolnirState.Stored, MjolnirState.Dropped, MjolnirState.Equipped },
            MjolnirStateMachine.AllowedFrom(MjolnirState.Unavailable));
        // An undefined state value yields an empty list rather than an exception.
        Assert.Empty(MjolnirStateMachine.AllowedFrom((MjolnirState)77));
    }
}
