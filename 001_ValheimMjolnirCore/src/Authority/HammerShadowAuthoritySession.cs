/*
 * Keeps a per-world shadow of which hammer identity holds authority by feeding parsed identity
 * envelopes and commands into a HammerLedger. ObserveCandidate registers a representation or
 * checks it against the ledger. Preview evaluates a command against the current ledger snapshot
 * and parks the result under a fresh transaction id. Commit or Abandon then consumes that parked
 * preview, so Preview must come first and each preview is consumed at most once. Every public
 * method runs under one lock, and mismatches are recorded as text keys whose latest value and
 * distinct count surface through GetStatus.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.Persistence;
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Authority
{
    /// <summary>
    /// World-scoped observe-only projection of verified identity envelopes. It never supplies runtime
    /// state and never imposes command gates.
    /// </summary>
    public sealed class HammerShadowAuthoritySession
    {
        /// <summary>
        /// Created once per session for this world; every identity the session projects is stamped
        /// with this world's uid.
        /// </summary>
        private readonly HammerLedger ledger;
        private readonly object gate = new object();
        /// <summary>
        /// Previews waiting for Commit or Abandon, keyed by transaction id; entries leave only
        /// through those two methods.
        /// </summary>
        private readonly Dictionary<Guid, AuthorityPreview> pending = new Dictionary<Guid, AuthorityPreview>();
        /// <summary>
        /// Ordinal comparison, so keys differing only in case count as different; only the number
        /// of distinct keys is reported.
        /// </summary>
        private readonly HashSet<string> mismatchKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The most recent mismatch key, overwritten even when that key was seen before.
        /// </summary>
        private string lastMismatch;
        /// <summary>
        /// Counts every failed candidate observation, including repeats of an already recorded key,
        /// unlike the distinct key count.
        /// </summary>
        private int candidateConflictCount;

        public HammerShadowAuthoritySession(long worldUid)
        {
            ledger = new HammerLedger(worldUid, 512);
        }

        public long WorldUid => ledger.WorldUid;

        public AuthorityCandidateObservation ObserveCandidate(HammerIdentityParseResult parsed, AuthorityCandidateKind kind, bool quarantined = false)
        {
            lock (gate)
            {
                // Each failure path records a mismatch and counts a conflict; the returned flag
                // says whether that key was new.
                if (!TryProject(parsed, out var identity, out var failure))
                {
                    // A projection failure is reported as ForeignWorld when the parse result is
                    // foreign to this world, and as InvalidIdentity otherwise.
                    var outcome = parsed.IsForeignTo(WorldUid) ? AuthorityObservationOutcome.ForeignWorld : AuthorityObservationOutcome.InvalidIdentity;
                    var newMismatch = RecordMismatch("candidate:" + kind + ":" + failure);
                    candidateConflictCount++;
                    return new AuthorityCandidateObservation(outcome, kind, null, newMismatch);
                }

                // A quarantined candidate is never issued into the ledger, even when its identity
                // is valid.
                if (quarantined)
                {
                    var newMismatch = RecordMismatch("candidate:" + kind + ":" + identity + ":quarantined");
                    candidateConflictCount++;
                    return new AuthorityCandidateObservation(AuthorityObservationOutcome.Quarantined, kind, identity, newMismatch);
                }

                // With no current ledger entry, the first valid candidate is issued under a new
                // transaction id; ProvisionalSelected is returned only if the ledger accepts it.
                if (!ledger.TryGet(out var snapshot))
                {
                    var issued = ledger.Issue(identity, Guid.NewGuid());
                    if (issued.Accepted)
                    {
                        return new AuthorityCandidateObservation(AuthorityObservationOutcome.ProvisionalSelected, kind, identity, false);
                    }

                    var newMismatch = RecordMismatch("candidate:" + kind + ":" + identity + ":" + issued.Failure);
                    candidateConflictCount++;
                    return new AuthorityCandidateObservation(AuthorityObservationOutcome.Conflict, kind, identity, newMismatch);
                }

                // Matches the ledger's identity: another representation of the same hammer, which
                // records nothing and counts no conflict.
                if (snapshot.Identity.Equals(identity))
                {
                    return new AuthorityCandidateObservation(AuthorityObservationOutcome.DuplicateRepresentation, kind, identity, false);
                }

                // A different identity is still passed to Issue so the ledger's failure text ends
                // up in the key; the outcome is Conflict whatever Issue returns.
                var refused = ledger.Issue(identity, Guid.NewGuid());
                var conflictMismatch = RecordMismatch("candidate:" + kind + ":" + identity + ":" + refused.Failure);
                candidateConflictCount++;
                return new AuthorityCandidateObservation(AuthorityObservationOutcome.Conflict, kind, identity, conflictMismatch);
            }
        }

        public AuthorityPreview Preview(HammerIdentityParseResult parsed, MjolnirCommand command, string source, bool enforce = false)
        {
            lock (gate)
            {
                var transactionId = Guid.NewGuid();
                HammerIdentity? identity = null;
                MjolnirAggregateState? source_state = null;
                MjolnirCommandDecision decision = null;
                long expectedStateSequence = 0;
                long expectedRevision = 0;

                // A decision is evaluated only when the parsed identity equals the ledger's
                // current identity. Otherwise the preview carries null identity, state and
                // decision, and zero expectations. If projection succeeded, failure is empty, so
                // the key ends in a bare colon.
                if (TryProject(parsed, out var candidate, out var failure) && ledger.TryGet(out var snapshot) && snapshot.Identity.Equals(candidate))
                {
                    identity = candidate;
                    source_state = snapshot.RuntimeState;
                    // Sequence and revision seen now are passed unchanged to ledger.Transition at
                    // Commit as the expected values.
                    expectedStateSequence = snapshot.StateSequence;
                    expectedRevision = snapshot.Revision;
                    decision = MjolnirAggregateStateMachine.Evaluate(snapshot.RuntimeState, command);
                    if (!decision.Accepted)
                    {
                        // A rejected command is still parked as a preview; the rejection is only
                        // recorded here.
                        RecordMismatch("command:" + candidate + ":" + command + ":" + decision.Failure);
                    }
                }
                else
                {
                    RecordMismatch("command:" + source + ":" + command + ":" + failure);
                }

                var preview = new AuthorityPreview(
                    transactionId,
                    identity,
                    command,
                    source,
                    source_state,
                    decision,
                    expectedStateSequence,
                    expectedRevision,
                    enforce);
                // Every preview is parked, including ones with no identity or a rejected decision,
                // so each stays pending until Commit or Abandon takes it.
                pending.Add(transactionId, preview);
                return preview;
            }
        }

        public LedgerCommandResult Commit(AuthorityPreview preview)
        {
            lock (gate)
            {
                // Only the exact instance Preview returned is accepted. Another object with the
                // same id, or an already consumed preview, returns null without touching the
                // ledger.
                if (!pending.TryGetValue(preview.TransactionId, out var registered) || !ReferenceEquals(preview, registered))
                {
                    return null;
                }
                // Removed before the validity check, so an unusable preview is consumed here and a
                // second Commit of it also returns null.
                pending.Remove(preview.TransactionId);
                // Nothing is written for a preview with no identity or with a missing or rejected
                // decision; comparing with true covers both null and false.
                if (!preview.Identity.HasValue || preview.Decision?.Accepted != true)
                {
                    return null;
                }

                var result = ledger.Transition(
                    preview.Identity.Value,
                    preview.ExpectedStateSequence,
                    preview.ExpectedRevision,
                    preview.Command,
                    preview.TransactionId);
                // A ledger refusal is recorded, but the result is returned to the caller either
                // way.
                if (!result.Accepted)
                {
                    RecordMismatch("commit:" + preview.Identity.Value + ":" + preview.Command + ":" + result.Failure);
                }
                return result;
            }
        }

        /// <summary>
        /// Unlike Commit, this matches by transaction id only, not by instance. A mismatch is
        /// recorded only when something was removed, so abandoning twice records once.
        /// </summary>
        public bool Abandon(AuthorityPreview preview, string reason)
        {
            lock (gate)
            {
                var removed = pending.Remove(preview.TransactionId);
                if (removed)
                {
                    RecordMismatch("abandon:" + preview.Source + ":" + preview.Command + ":" + reason);
                }
                return removed;
            }
        }

        public AuthorityShadowStatus GetStatus()
        {
            lock (gate)
            {
                // The TryGet result is ignored; with an empty ledger the status carries whatever
                // snapshot value TryGet leaves on failure.
                ledger.TryGet(out var snapshot);
                return new AuthorityShadowStatus(
                    WorldUid,
                    snapshot,
                    lastMismatch,
                    candidateConflictCount,
                    mismatchKeys.Count,
                    pending.Count);
            }
        }

        /// <summary>
        /// Succeeds only for an accepted parse with an envelope that is not foreign to this world.
        /// The identity is built from the envelope's hammer id and epoch plus this session's world
        /// uid.
        /// </summary>
        private bool TryProject(HammerIdentityParseResult parsed, out HammerIdentity identity, out string failure)
        {
            if (!parsed.Accepted || parsed.Envelope == null)
            {
                identity = default;
                // The failure text is the parse status name, for example MissingSchema, and it
                // becomes part of the mismatch key.
                failure = parsed.Status.ToString();
                return false;
            }
            if (parsed.IsForeignTo(WorldUid))
            {
                identity = default;
                failure = "ForeignWorld";
                return false;
            }

            var envelope = parsed.Envelope;
            identity = new HammerIdentity(envelope.HammerId, envelope.Epoch, WorldUid);
            failure = string.Empty;
            return true;
        }

        /// <summary>
        /// Returns true only the first time a key is seen; lastMismatch is updated on every call.
        /// </summary>
        private bool RecordMismatch(string key)
        {
            lastMismatch = key;
            return mismatchKeys.Add(key);
        }
    }

    /// <summary>
    /// Only labels observations and mismatch keys; ObserveCandidate does not branch on it.
    /// </summary>
    public enum AuthorityCandidateKind
    {
        InventoryToken,
        LocalActor,
        WorldDrop
    }

    public enum AuthorityObservationOutcome
    {
        ProvisionalSelected,
        DuplicateRepresentation,
        Conflict,
        ForeignWorld,
        InvalidIdentity,
        Quarantined
    }

    /// <summary>
    /// IsNewMismatch is false for ProvisionalSelected and DuplicateRepresentation, and for failures
    /// whose key was already recorded.
    /// </summary>
    public sealed class AuthorityCandidateObservation
    {
        internal AuthorityCandidateObservation(
            AuthorityObservationOutcome outcome,
            AuthorityCandidateKind kind,
            HammerIdentity? identity,
            bool isNewMismatch)
        {
            Outcome = outcome;
            Kind = kind;
            Identity = identity;
            IsNewMismatch = isNewMismatch;
        }

        public AuthorityObservationOutcome Outcome { get; }
        public AuthorityCandidateKind Kind { get; }
        public HammerIdentity? Identity { get; }
        public bool IsNewMismatch { get; }
    }

    /// <summary>
    /// Must be handed back unchanged to Commit, which checks it by reference against the pending
    /// entry.
    /// </summary>
    public sealed class AuthorityPreview
    {
        internal AuthorityPreview(
            Guid transactionId,
            HammerIdentity? identity,
            MjolnirCommand command,
            string source,
            MjolnirAggregateState? sourceState,
            MjolnirCommandDecision decision,
            long expectedStateSequence,
            long expectedRevision,
            bool enforce = false)
        {
            TransactionId = transactionId;
            Identity = identity;
            Command = command;
            Source = source;
            SourceState = sourceState;
            Decision = decision;
            ExpectedStateSequence = expectedStateSequence;
            ExpectedRevision = expectedRevision;
            Enforce = enforce;
        }

        public Guid TransactionId { get; }
        public HammerIdentity? Identity { get; }
        public MjolnirCommand Command { get; }
        public string Source { get; }
        public MjolnirAggregateState? SourceState { get; }
        /// <summary>
        /// Null when no decision was evaluated.
        /// </summary>
        public MjolnirAggregateState? ProposedState => Decision?.Target;
        public MjolnirCommandDecision Decision { get; }
        public bool Enforce { get; }
        /// <summary>
        /// Proceeds unless enforcement is on and a decision actually rejected the command; a
        /// preview with no decision, such as an identity mismatch, proceeds even when enforced.
        /// </summary>
        public bool ShouldProceed => !Enforce || Decision == null || Decision.Accepted;
        /// <summary>
        /// The ledger sequence and revision seen at Preview, both zero when no decision was
        /// evaluated.
        /// </summary>
        internal long ExpectedStateSequence { get; }
        internal long ExpectedRevision { get; }
    }

    /// <summary>
    /// Point-in-time copy of session counters, built under the lock.
    /// </summary>
    public sealed class AuthorityShadowStatus
    {
        internal AuthorityShadowStatus(
            long worldUid,
            LedgerSnapshot snapshot,
            string lastMismatch,
            int candidateConflictCount,
            int uniqueMismatchCount,
            int pendingPreviewCount)
        {
            WorldUid = worldUid;
            Snapshot = snapshot;
            LastMismatch = lastMismatch;
            CandidateConflictCount = candidateConflictCount;
            UniqueMismatchCount = uniqueMismatchCount;
            PendingPreviewCount = pendingPreviewCount;
        }

        public long WorldUid { get; }
        public LedgerSnapshot Snapshot { get; }
        public string LastMismatch { get; }
        public int CandidateConflictCount { get; }
        public int UniqueMismatchCount { get; }
        public int PendingPreviewCount { get; }
    }
}
