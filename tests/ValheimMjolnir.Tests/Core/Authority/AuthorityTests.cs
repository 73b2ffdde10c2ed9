/*
 * Exercises the hammer's authority rules: which of two copies of a hammer keeps authority, when
 * the inventory lock blocks an operation, and how a shadow session sorts observed candidates and
 * commits previewed commands. Two of these are pure policy functions; the session keeps state
 * across calls, so within a test the order of observations and previews decides each outcome.
 * Candidates are written and read back through the identity codec before being observed, so the
 * session sees real parse results. Session tests bind everything to world 42 and vary only the
 * identity, the world or the quarantine flag to reach each outcome.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Authority;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.Persistence;
using ValheimMjolnir.Core.State;
using Xunit;

namespace ValheimMjolnir.Tests.Core.Authority;

public class AuthorityTests
{
    /// <summary>
    /// Each row passes its six values straight to Decide. With no existing copy the incoming one is
    /// adopted, and an existing copy that is not live is replaced as stale. Two world drops of a
    /// live copy make the incoming one supersede the existing one, while the same-identity rows
    /// split into handoffs and rejections by representation and the last flag.
    /// </summary>
    [Theory]
    [InlineData(false, false, HammerRepresentation.None, HammerRepresentation.InventoryToken, true, false, HammerAuthorityAdmission.Adopt)]
    [InlineData(true, false, HammerRepresentation.WorldItemDrop, HammerRepresentation.InventoryToken, false, false, HammerAuthorityAdmission.ReplaceStale)]
    [InlineData(true, true, HammerRepresentation.WorldItemDrop, HammerRepresentation.None, true, true, HammerAuthorityAdmission.Handoff)]
    [InlineData(true, true, HammerRepresentation.None, HammerRepresentation.InventoryToken, true, false, HammerAuthorityAdmission.Handoff)]
    [InlineData(true, true, HammerRepresentation.WorldItemDrop, HammerRepresentation.InventoryToken, true, true, HammerAuthorityAdmission.RejectIncoming)]
    [InlineData(true, true, HammerRepresentation.InventoryTokenAndLocalActor, HammerRepresentation.WorldItemDrop, false, false, HammerAuthorityAdmission.RejectIncoming)]
    [InlineData(true, true, HammerRepresentation.WorldItemDrop, HammerRepresentation.WorldItemDrop, false, false, HammerAuthorityAdmission.SupersedeExisting)]
    public void AdmissionDecidesWhichCopyHoldsAuthority(bool has, bool live, HammerRepresentation existing,
        HammerRepresentation incoming, bool same, bool verified, HammerAuthorityAdmission expected)
    {
        Assert.Equal(expected, HammerAuthorityAdmissionPolicy.Decide(has, live, existing, incoming, same, verified));
    }

    /// <summary>
    /// An Embedded hammer blocks a drop and allows a move only when the trailing argument is true.
    /// Equip is neither blocked nor allowed: the decision reports the state as stale and to be
    /// recovered.
    /// </summary>
    [Fact]
    public void InventoryLockBlocksAWorldLockedHammerButAllowsAMoveInPlace()
    {
        var embedded = HammerInventoryLockPolicy.ClassifyPersistedState(MjolnirState.Embedded.ToString());
        Assert.True(HammerInventoryLockPolicy.Decide(HammerInventoryOperation.Drop, embedded, false, HammerRepresentation.None).ShouldBlock);
        Assert.True(HammerInventoryLockPolicy.Decide(HammerInventoryOperation.Move, embedded, false, HammerRepresentation.None, true).IsAllowed);
        Assert.True(HammerInventoryLockPolicy.Decide(HammerInventoryOperation.Equip, embedded, false, HammerRepresentation.None).ShouldRecoverStaleState);

        // For a Stored hammer with the third argument true, equip is blocked while a world drop
        // represents it but allowed from an inventory token, and the allowed decision reports no
        // active representation.
        var stored = HammerInventoryLockPolicy.ClassifyPersistedState("Stored");
        Assert.True(HammerInventoryLockPolicy.Decide(HammerInventoryOperation.Equip, stored, true, HammerRepresentation.WorldItemDrop).ShouldBlock);
        var carried = HammerInventoryLockPolicy.Decide(HammerInventoryOperation.Equip, stored, true, HammerRepresentation.InventoryToken);
        Assert.True(carried.IsAllowed);
        Assert.Equal(HammerRepresentation.None, carried.ActiveRepresentation);
        // Classification matches enum names by exact case, so lowercase "embedded" is Unknown.
        Assert.Equal(HammerPersistedStateKind.Unknown, HammerInventoryLockPolicy.ClassifyPersistedState("embedded"));
    }

    [Fact]
    public void PersistedStateNamesAreTheOnesTheLockPolicyReadsBack()
    {
        // The item data stores MjolnirState.ToString(); only the three transient body states are
        // not classified.
        foreach (MjolnirState state in Enum.GetValues(typeof(MjolnirState)))
        {
            var kind = HammerInventoryLockPolicy.ClassifyPersistedState(state.ToString());
            // A new MjolnirState member must either be classified by the lock policy or be added
            // to this transient list, or this assertion fails for it.
            var transient = state is MjolnirState.MeleeAttack or MjolnirState.FlightActive or MjolnirState.GroundSlam;
            Assert.Equal(transient, kind == HammerPersistedStateKind.Unknown);
        }
    }

    [Fact]
    public void ShadowSessionAdoptsTheFirstIdentityAndCommitsAPreviewOnce()
    {
        var session = new HammerShadowAuthoritySession(42);
        var parsed = Parsed(new HammerIdentity(Guid.NewGuid(), 0, 42));

        // A fresh session selects the first identity it sees provisionally. The same identity seen
        // again through a different representation is a duplicate and not a new mismatch.
        Assert.Equal(AuthorityObservationOutcome.ProvisionalSelected, session.ObserveCandidate(parsed, AuthorityCandidateKind.InventoryToken).Outcome);
        var again = session.ObserveCandidate(parsed, AuthorityCandidateKind.WorldDrop);
        Assert.Equal(AuthorityObservationOutcome.DuplicateRepresentation, again.Outcome);
        Assert.False(again.IsNewMismatch);

        // Preview only proposes Held with an idle ability; Commit applies it. A second Commit of
        // the same preview returns null, so a preview commits at most once.
        var preview = session.Preview(parsed, MjolnirCommand.Equip, "equip");
        Assert.Equal(new MjolnirAggregateState(MjolnirHammerState.Held, MjolnirAbilityState.Idle), preview.ProposedState);
        var committed = session.Commit(preview);
        Assert.True(committed.Accepted);
        Assert.Equal(MjolnirHammerState.Held, committed.Snapshot.RuntimeState.Hammer);
        Assert.Null(session.Commit(preview));

        // With enforce set, equipping a hammer that is already held is refused. Abandon returns
        // true for the refused preview, and afterwards no preview is pending.
        var refused = session.Preview(parsed, MjolnirCommand.Equip, "equip", enforce: true);
        Assert.False(refused.ShouldProceed);
        Assert.True(session.Abandon(refused, "refused"));
        Assert.Equal(0, session.GetStatus().PendingPreviewCount);
    }

    [Fact]
    public void ShadowSessionCountsConflictsForeignWorldsAndQuarantine()
    {
        // Once one identity is selected, each of the four later observations counts toward the
        // conflict total: a different identity, another world, an unreadable record and a
        // quarantined candidate, giving 4.
        var session = new HammerShadowAuthoritySession(42);
        session.ObserveCandidate(Parsed(new HammerIdentity(Guid.NewGuid(), 0, 42)), AuthorityCandidateKind.InventoryToken);

        var other = session.ObserveCandidate(Parsed(new HammerIdentity(Guid.NewGuid(), 0, 42)), AuthorityCandidateKind.LocalActor);
        Assert.Equal(AuthorityObservationOutcome.Conflict, other.Outcome);
        Assert.True(other.IsNewMismatch);
        Assert.Equal(AuthorityObservationOutcome.ForeignWorld,
            session.ObserveCandidate(Parsed(new HammerIdentity(Guid.NewGuid(), 0, 7)), AuthorityCandidateKind.WorldDrop).Outcome);
        // An empty dictionary reads as a failed parse, which the session reports as
        // InvalidIdentity.
        Assert.Equal(AuthorityObservationOutcome.InvalidIdentity,
            session.ObserveCandidate(HammerIdentityCodec.Read(new Dictionary<string, string>()), AuthorityCandidateKind.WorldDrop).Outcome);
        Assert.Equal(AuthorityObservationOutcome.Quarantined,
            session.ObserveCandidate(Parsed(new HammerIdentity(Guid.NewGuid(), 0, 42)), AuthorityCandidateKind.WorldDrop, quarantined: true).Outcome);
        Assert.Equal(4, session.GetStatus().CandidateConflictCount);
    }

    /// <summary>
    /// Writes the identity into a fresh dictionary and reads it back, so each candidate is a real
    /// codec result. A world of 0 would make the writer throw.
    /// </summary>
    private static HammerIdentityParseResult Parsed(HammerIdentity identity)
    {
        var data = new Dictionary<string, string>();
        HammerIdentityCodec.WriteBoundIdentity(data, identity);
        return HammerIdentityCodec.Read(data);
    }
}
