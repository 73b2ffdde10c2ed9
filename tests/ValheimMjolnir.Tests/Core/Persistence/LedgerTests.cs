/*
 * Checks the hammer ledger through issuing, fenced transitions, epoch-advancing recovery and
 * snapshot restore, asserting the failure code of each refused call. Each Transition and recovery
 * call passes two numbers, and the asserts show they track the snapshot's StateSequence and
 * Revision. Every accepted call moves those numbers, so the calls within a test must stay in
 * order. Each test builds its own HammerLedger for 42. xUnit makes a new class instance per test,
 * so the shared identity field is fresh for each case.
 */
using System;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.Persistence;
using ValheimMjolnir.Core.State;
using Xunit;

namespace ValheimMjolnir.Tests.Core.Persistence;

public class LedgerTests
{
    /// <summary>
    /// The last constructor argument matches the 42 given to every ledger here; an identity that
    /// differs only there is refused with WorldMismatch in the recovery test.
    /// </summary>
    private readonly HammerIdentity identity = new HammerIdentity(Guid.NewGuid(), 0, 42);

    [Fact]
    public void IssuedHammerMovesByFencedCommandsAndReplaysARepeatedTransaction()
    {
        var ledger = new HammerLedger(42);
        Assert.True(ledger.Issue(identity, Guid.NewGuid()).Accepted);
        // A second Issue for the same identity is refused while the first lineage is still active.
        Assert.Equal(TransitionFailure.ActiveLineage, ledger.Issue(identity, Guid.NewGuid()).Failure);

        var tx = Guid.NewGuid();
        // After Issue the ledger sits at sequence 0, revision 1, so (0, 1) is current; Equip moves
        // it to sequence 1, revision 2, with an inventory token representation.
        var equipped = ledger.Transition(identity, 0, 1, MjolnirCommand.Equip, tx);
        Assert.True(equipped.Accepted);
        Assert.Equal((1L, 2L, HammerRepresentation.InventoryToken),
            (equipped.Snapshot.StateSequence, equipped.Snapshot.Revision, equipped.Snapshot.Representation));

        // Repeating the same command with the same transaction id and the same numbers is answered
        // as a replay and does not move the ledger again.
        var replay = ledger.Transition(identity, 0, 1, MjolnirCommand.Equip, tx);
        Assert.True(replay.Accepted && replay.IsReplay);
        // The replay hands back the very snapshot object of the first answer, not a rebuilt copy.
        Assert.Same(equipped.Snapshot, replay.Snapshot);
        // Reusing the transaction id with a different command is a conflict rather than a replay,
        // even with identical numbers.
        Assert.Equal(TransitionFailure.TransactionConflict, ledger.Transition(identity, 0, 1, MjolnirCommand.Unequip, tx).Failure);
        // With a fresh id, the stale (0, 1) is refused because the equip already moved the ledger
        // to (1, 2).
        Assert.Equal(TransitionFailure.SequenceMismatch, ledger.Transition(identity, 0, 1, MjolnirCommand.Unequip, Guid.NewGuid()).Failure);
        // Current numbers do not help an empty Guid, which is refused as a transaction id.
        Assert.Equal(TransitionFailure.InvalidTransactionId, ledger.Transition(identity, 1, 2, MjolnirCommand.Unequip, Guid.Empty).Failure);
        // Pickup is not a legal move from the equipped state, so valid numbers and id still give
        // InvalidTransition.
        Assert.Equal(TransitionFailure.InvalidTransition, ledger.Transition(identity, 1, 2, MjolnirCommand.Pickup, Guid.NewGuid()).Failure);
    }

    [Fact]
    public void RecoveryRetiresTheOldEpochSoItsCommandsAreRefused()
    {
        var ledger = new HammerLedger(42);
        ledger.Issue(identity, Guid.NewGuid());
        // Recovery is refused while the hammer is in its normal state; only a quarantined hammer
        // can be recovered.
        Assert.Equal(TransitionFailure.InvalidTransition, ledger.AdvanceEpochForRecovery(identity, 1, Guid.NewGuid()).Failure);

        // MarkUnavailable from (0, 1) quarantines the hammer and raises the revision to 2, which
        // the recovery call below names.
        Assert.Equal(HammerRepresentation.Quarantined,
            ledger.Transition(identity, 0, 1, MjolnirCommand.MarkUnavailable, Guid.NewGuid()).Snapshot.Representation);
        // Recovery returns the identity's next epoch, resets the state sequence to 0 and raises
        // the revision to 3.
        var recovered = ledger.AdvanceEpochForRecovery(identity, 2, Guid.NewGuid());
        Assert.True(recovered.Accepted);
        Assert.Equal(identity.NextEpoch(), recovered.Snapshot.Identity);
        Assert.Equal((0L, 3L), (recovered.Snapshot.StateSequence, recovered.Snapshot.Revision));

        // The old identity is now refused for its epoch, even with the current numbers (0, 3).
        Assert.Equal(TransitionFailure.EpochMismatch, ledger.Transition(identity, 0, 3, MjolnirCommand.Equip, Guid.NewGuid()).Failure);
        Assert.Equal(TransitionFailure.WorldMismatch,
            ledger.Transition(new HammerIdentity(identity.HammerId, 1, 7), 0, 3, MjolnirCommand.Equip, Guid.NewGuid()).Failure);
    }

    [Fact]
    public void RestoreAcceptsASavedSnapshotAndRefusesOneThatDisagreesWithItself()
    {
        var ledger = new HammerLedger(42);
        ledger.Issue(identity, Guid.NewGuid());
        // Drop moves the ledger off its issued state so the saved snapshot has a non-initial
        // runtime state to compare after restore.
        ledger.Transition(identity, 0, 1, MjolnirCommand.Drop, Guid.NewGuid());
        // The result of TryGet is not checked; the ledger was issued just above, so saved is
        // filled.
        ledger.TryGet(out var saved);

        var restored = HammerLedger.TryRestore(saved);
        Assert.True(restored.Accepted);
        Assert.True(restored.Ledger.TryGet(out var again));
        // The restored ledger reports the same runtime state and revision as the snapshot it was
        // built from.
        Assert.Equal((saved.RuntimeState, saved.Revision), (again.RuntimeState, again.Revision));

        Assert.Equal(TransitionFailure.InvalidSnapshot, HammerLedger.TryRestore(null).Failure);
        // This snapshot pairs the dropped runtime state with an inventory token representation, so
        // its fields contradict each other and restore refuses it.
        Assert.Equal(TransitionFailure.InvalidSnapshot, HammerLedger.TryRestore(new LedgerSnapshot(
            identity, saved.RuntimeState, HammerRepresentation.InventoryToken, saved.StateSequence, saved.Revision)).Failure);
        // Every field but the schema is copied from the valid snapshot, so schema 2 alone causes
        // the UnsupportedSchema refusal.
        Assert.Equal(TransitionFailure.UnsupportedSchema, HammerLedger.TryRestore(new LedgerSnapshot(
            identity, saved.RuntimeState, saved.Representation, saved.StateSequence, saved.Revision, schema: 2)).Failure);
    }
}
