/*
 * Holds one hammer's record (identity, aggregate state, state sequence and revision) behind a
 * single lock, and offers idempotent commands on it. `Issue` creates the record once. `Transition`
 * applies one state-machine command under optimistic sequence and revision checks.
 * `AdvanceEpochForRecovery` resets a quarantined hammer into a new epoch. `TryRestore` builds a
 * ledger from a validated snapshot. Each command first builds a fingerprint of its inputs and
 * looks it up in a bounded cache keyed by transaction ID. A retried ID with the same inputs
 * replays the stored result, and a reused ID with different inputs is rejected as a conflict.
 * Rejections are cached too, except those for an empty ID.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Persistence
{
    /// <summary>
    /// The durable owner of one Hammer's identity, runtime state and revision.
    ///
    /// This is deliberately pure C#. It contains no Unity type, filesystem call,
    /// serializer policy or Bifrost operation. A host runtime is responsible for
    /// resolving the Hammer's world UID and for persisting the returned snapshot.
    ///
    /// The command methods are synchronous and atomic: validation and mutation
    /// occur under the same lock, so no caller can observe a transition state
    /// halfway between the old and new values.
    /// </summary>
    public sealed class HammerLedger
    {
        /// <summary>
        /// Guards both `record` and the transaction cache. Every public read and command takes it,
        /// so the checks and the mutation inside one command cannot interleave with another.
        /// </summary>
        private readonly object gate = new object();
        private readonly TransactionResultCache transactionResults;
        /// <summary>
        /// Null until `Issue` succeeds or `TryRestore` fills it in. Nothing in this class sets it
        /// back to null.
        /// </summary>
        private Record record;

        public HammerLedger(long worldUid, int transactionCacheCapacity = 512)
        {
            // `TryRestore` rejects a zero world UID before it reaches this constructor, so only
            // direct construction can hit this throw.
            if (worldUid == 0L)
                throw new ArgumentOutOfRangeException(nameof(worldUid), "A ledger must be bound to a nonzero world UID.");

            WorldUid = worldUid;
            // A capacity below 1 makes the cache constructor throw, so an invalid capacity fails
            // construction here.
            transactionResults = new TransactionResultCache(transactionCacheCapacity);
        }

        public long WorldUid { get; }

        public bool HasIssuance
        {
            get { lock (gate) return record != null; }
        }

        /// <summary>
        /// Creates the Hammer's only identity. A ledger intentionally cannot be
        /// issued twice; an explicit recovery uses
        /// <see cref="AdvanceEpochForRecovery"/> instead.
        /// </summary>
        public LedgerCommandResult Issue(HammerIdentity identity, Guid transactionId)
        {
            lock (gate)
            {
                // `Issue` has no sequence, revision or command, so those slots are fixed at 0, 0
                // and null. The identity still takes part, so reusing a transaction ID with a
                // different identity is reported as a conflict.
                var fingerprint = new LedgerCommandFingerprint(
                    LedgerCommandKind.Issue,
                    identity,
                    0L,
                    0L,
                    null);

                // The replay lookup runs before any validation, so a retry gets its original
                // outcome even if the record has changed since. For example, an `Issue` retried
                // after several transitions returns the first accepted snapshot, with revision 1,
                // marked as a replay.
                if (TryReplay(transactionId, fingerprint, out var replay))
                    return replay;

                // An empty ID is never cached, and `TryReplay` skips it. Each such call is
                // therefore rejected fresh, with a null snapshot.
                if (transactionId == Guid.Empty)
                    return LedgerCommandResult.Reject(TransitionFailure.InvalidTransactionId, null, false);
                // The snapshot is null when nothing has been issued yet, because `record` is still
                // null.
                if (identity.LedgerWorldUid != WorldUid)
                    return Cache(transactionId, LedgerCommandResult.Reject(TransitionFailure.WorldMismatch, record?.ToSnapshot(), false), fingerprint);
                if (record != null)
                {
                    // Re-issuing the hammer that already exists reports `ActiveLineage`. Issuing a
                    // different hammer ID reports `AlreadyIssued`. Neither one changes the record.
                    TransitionFailure rejection = record.HammerId == identity.HammerId
                        ? TransitionFailure.ActiveLineage
                        : TransitionFailure.AlreadyIssued;
                    return Cache(transactionId, LedgerCommandResult.Reject(rejection, record.ToSnapshot(), false), fingerprint);
                }

                // The revision starts at 1, which matches the check in `TryRestore` that a
                // persisted revision is greater than 0.
                record = new Record(identity, MjolnirAggregateState.Initial, stateSequence: 0, revision: 1);
                return Cache(transactionId, LedgerCommandResult.Accept(record.ToSnapshot(), false), fingerprint);
            }
        }

        /// <summary>
        /// Performs one optimistic aggregate-state command. World, identity,
        /// state sequence and revision must all match the expected snapshot.
        /// </summary>
        public LedgerCommandResult Transition(
            HammerIdentity identity,
            long expectedStateSequence,
            long expectedRevision,
            MjolnirCommand command,
            Guid transactionId)
        {
            lock (gate)
            {
                // The expected sequence, expected revision and command all take part. A retry must
                // repeat every argument exactly, or it is rejected as `TransactionConflict`.
                var fingerprint = new LedgerCommandFingerprint(
                    LedgerCommandKind.Transition,
                    identity,
                    expectedStateSequence,
                    expectedRevision,
                    command);

                if (TryReplay(transactionId, fingerprint, out var replay))
                    return replay;

                if (transactionId == Guid.Empty)
                    return LedgerCommandResult.Reject(TransitionFailure.InvalidTransactionId, null, false);
                // These checks run in a fixed order and the first failure wins. A caller with both
                // a stale epoch and a stale sequence sees `EpochMismatch`, not `SequenceMismatch`.
                if (identity.LedgerWorldUid != WorldUid)
                    return Cache(transactionId, LedgerCommandResult.Reject(TransitionFailure.WorldMismatch, record?.ToSnapshot(), false), fingerprint);
                if (record == null)
                    return Cache(transactionId, LedgerCommandResult.Reject(TransitionFailure.NoIssuance, null, false), fingerprint);
                if (record.Identity.HammerId != identity.HammerId)
                    return Cache(transactionId, LedgerCommandResult.Reject(TransitionFailure.UnknownHammer, record.ToSnapshot(), false), fingerprint);
                if (record.Identity.Epoch != identity.Epoch)
                    return Cache(transactionId, LedgerCommandResult.Reject(TransitionFailure.EpochMismatch, record.ToSnapshot(), false), fingerprint);
                if (record.StateSequence != expectedStateSequence)
                    return Cache(transactionId, LedgerCommandResult.Reject(TransitionFailure.SequenceMismatch, record.ToSnapshot(), false), fingerprint);
                if (record.Revision != expectedRevision)
                    return Cache(transactionId, LedgerCommandResult.Reject(TransitionFailure.RevisionMismatch, record.ToSnapshot(), false), fingerprint);

                // The state machine alone decides whether the command is legal from the current
                // state. A refusal is cached along with the current snapshot, and nothing is
                // mutated.
                MjolnirCommandDecision decision = MjolnirAggregateStateMachine.Evaluate(record.RuntimeState, command);
                if (!decision.Accepted)
                    return Cache(transactionId, LedgerCommandResult.Reject(decision.Failure, record.ToSnapshot(), false), fingerprint);

                // State, sequence and revision advance together. From sequence 4 and revision 7,
                // an accepted command produces sequence 5 and revision 8.
                record.RuntimeState = decision.Target;
                // `checked` makes an increment past `long.MaxValue` throw `OverflowException`
                // instead of wrapping to a negative number.
                record.StateSequence = checked(record.StateSequence + 1L);
                record.Revision = checked(record.Revision + 1L);
                return Cache(transactionId, LedgerCommandResult.Accept(record.ToSnapshot(), false), fingerprint);
            }
        }

        /// <summary>
        /// Validates a complete serializable aggregate and constructs the sole
        /// runtime ledger for it. Identity/schema failures are rejected; no
        /// canonical slot is implied by this method.
        /// </summary>
        public static LedgerRestoreResult TryRestore(LedgerSnapshot snapshot, int transactionCacheCapacity = 512)
        {
            // `TryRestore` reports every validation failure through the result instead of
            // throwing. It does not touch any existing ledger instance.
            if (snapshot == null)
                return LedgerRestoreResult.Reject(TransitionFailure.InvalidSnapshot);
            if (snapshot.Schema != LedgerSnapshot.CurrentSchema)
                return LedgerRestoreResult.Reject(TransitionFailure.UnsupportedSchema);

            HammerIdentity identity = snapshot.Identity;
            // The accepted ranges are a non-empty hammer ID, epoch ≥ 0, a nonzero world UID,
            // sequence ≥ 0, revision ≥ 1, and a runtime state that the state machine accepts.
            if (identity.HammerId == Guid.Empty
                || identity.Epoch < 0
                || identity.LedgerWorldUid == 0L
                || snapshot.StateSequence < 0
                || snapshot.Revision <= 0
                || !MjolnirAggregateStateMachine.IsValid(snapshot.RuntimeState))
            {
                return LedgerRestoreResult.Reject(TransitionFailure.InvalidSnapshot);
            }

            HammerRepresentation expectedRepresentation;
            // `For` throws on a hammer state outside its table. That case is turned into
            // `InvalidSnapshot` rather than escaping to the caller.
            try
            {
                expectedRepresentation = HammerRepresentationPolicy.For(snapshot.RuntimeState.Hammer);
            }
            catch (ArgumentOutOfRangeException)
            {
                return LedgerRestoreResult.Reject(TransitionFailure.InvalidSnapshot);
            }

            // The stored representation must equal the one derived from the state. A snapshot in
            // the `Dropped` state that claims `InventoryToken` is rejected.
            if (snapshot.Representation != expectedRepresentation)
                return LedgerRestoreResult.Reject(TransitionFailure.InvalidSnapshot);

            // The object initializer sets `record` before the ledger is returned, so no other
            // thread can see it unset. The new transaction cache starts empty, so transaction IDs
            // used before the snapshot was saved are not replayed. A capacity below 1 still throws
            // from the constructor.
            var ledger = new HammerLedger(identity.LedgerWorldUid, transactionCacheCapacity)
            {
                record = new Record(identity, snapshot.RuntimeState, snapshot.StateSequence, snapshot.Revision)
            };
            return LedgerRestoreResult.Accept(ledger);
        }

        /// <summary>
        /// Replaces a fenced canonical slot with an uninterrupted same-world
        /// successor lineage. This is not a rollback: the old epoch is retired
        /// and the returned snapshot must be persisted or embedded atomically.
        /// </summary>
        public LedgerCommandResult AdvanceEpochForRecovery(
            HammerIdentity expectedIdentity,
            long expectedRevision,
            Guid transactionId)
        {
            lock (gate)
            {
                // The sequence slot is 0 because recovery does not check the state sequence. Only
                // identity and revision guard it.
                var fingerprint = new LedgerCommandFingerprint(
                    LedgerCommandKind.AdvanceEpochForRecovery,
                    expectedIdentity,
                    0L,
                    expectedRevision,
                    null);

                if (TryReplay(transactionId, fingerprint, out var replay))
                    return replay;

                if (transactionId == Guid.Empty)
                    return LedgerCommandResult.Reject(TransitionFailure.InvalidTransactionId, null, false);
                if (expectedIdentity.LedgerWorldUid != WorldUid)
                    return Cache(transactionId, LedgerCommandResult.Reject(TransitionFailure.WorldMismatch, record?.ToSnapshot(), false), fingerprint);
                if (record == null)
                    return Cache(transactionId, LedgerCommandResult.Reject(TransitionFailure.NoIssuance, null, false), fingerprint);
                if (record.Identity.HammerId != expectedIdentity.HammerId)
                    return Cache(transactionId, LedgerCommandResult.Reject(TransitionFailure.UnknownHammer, record.ToSnapshot(), false), fingerprint);
                if (record.Identity.Epoch != expectedIdentity.Epoch)
                    return Cache(transactionId, LedgerCommandResult.Reject(TransitionFailure.EpochMismatch, record.ToSnapshot(), false), fingerprint);
                if (record.Revision != expectedRevision)
                    return Cache(transactionId, LedgerCommandResult.Reject(TransitionFailure.RevisionMismatch, record.ToSnapshot(), false), fingerprint);
                // Epoch advancement is the sole lossy recovery transition: it
                // may only run when the full snapshot is explicitly quarantined.
                if (record.RuntimeState.Hammer != MjolnirHammerState.Unavailable)
                    return Cache(transactionId, LedgerCommandResult.Reject(TransitionFailure.InvalidTransition, record.ToSnapshot(), false), fingerprint);

                // The revision keeps rising across epochs while the sequence restarts. Revision 9
                // becomes 10, and the sequence drops from, say, 12 to 0.
                record.Identity = record.Identity.NextEpoch();
                record.RuntimeState = MjolnirAggregateState.Initial;
                record.StateSequence = 0;
                record.Revision = checked(record.Revision + 1L);
                return Cache(transactionId, LedgerCommandResult.Accept(record.ToSnapshot(), false), fingerprint);
            }
        }

        /// <summary>
        /// Returns a fresh snapshot taken under the lock, or false with null before issuance.
        /// </summary>
        public bool TryGet(out LedgerSnapshot snapshot)
        {
            lock (gate)
            {
                if (record != null)
                {
                    snapshot = record.ToSnapshot();
                    return true;
                }

                snapshot = null;
                return false;
            }
        }

        /// <summary>
        /// Called only while the caller already holds `gate`. A true return ends the command before
        /// validation.
        /// </summary>
        private bool TryReplay(Guid transactionId, LedgerCommandFingerprint fingerprint, out LedgerCommandResult result)
        {
            if (transactionId != Guid.Empty && transactionResults.TryGet(transactionId, out TransactionCacheEntry cached))
            {
                // A conflict result is built from the current record and is not cached. The first
                // entry for that ID stays, so a later exact retry still replays it.
                result = cached.Fingerprint.Equals(fingerprint)
                    ? cached.Result.AsReplay()
                    : LedgerCommandResult.Reject(TransitionFailure.TransactionConflict, record?.ToSnapshot(), false);
                return true;
            }

            result = null;
            return false;
        }

        /// <summary>
        /// `Add` ignores an ID that is already present, so the first result stored for a
        /// transaction ID is kept.
        /// </summary>
        private LedgerCommandResult Cache(
            Guid transactionId,
            LedgerCommandResult result,
            LedgerCommandFingerprint fingerprint)
        {
            transactionResults.Add(transactionId, new TransactionCacheEntry(fingerprint, result));
            return result;
        }

        private enum LedgerCommandKind
        {
            Issue = 0,
            Transition = 1,
            AdvanceEpochForRecovery = 2
        }

        /// <summary>
        /// Identifies a command by kind, identity, expected sequence, expected revision and
        /// command. Two calls count as the same transaction only if all five are equal.
        /// </summary>
        private readonly struct LedgerCommandFingerprint : IEquatable<LedgerCommandFingerprint>
        {
            internal LedgerCommandFingerprint(
                LedgerCommandKind kind,
                HammerIdentity identity,
                long expectedStateSequence,
                long expectedRevision,
                MjolnirCommand? command)
            {
                Kind = kind;
                Identity = identity;
                ExpectedStateSequence = expectedStateSequence;
                ExpectedRevision = expectedRevision;
                Command = command;
            }

            private LedgerCommandKind Kind { get; }

            private HammerIdentity Identity { get; }

            private long ExpectedStateSequence { get; }

            private long ExpectedRevision { get; }

            private MjolnirCommand? Command { get; }

            public bool Equals(LedgerCommandFingerprint other)
            {
                return Kind == other.Kind
                    && Identity.Equals(other.Identity)
                    && ExpectedStateSequence == other.ExpectedStateSequence
                    && ExpectedRevision == other.ExpectedRevision
                    && Command == other.Command;
            }

            public override bool Equals(object obj)
            {
                return obj is LedgerCommandFingerprint other && Equals(other);
            }

            public override int GetHashCode()
            {
                // `unchecked` lets the multiply-and-xor chain wrap around. The value only needs to
                // be consistent with `Equals`.
                unchecked
                {
                    int hash = (int)Kind;
                    hash = (hash * 397) ^ Identity.GetHashCode();
                    hash = (hash * 397) ^ ExpectedStateSequence.GetHashCode();
                    hash = (hash * 397) ^ ExpectedRevision.GetHashCode();
                    hash = (hash * 397) ^ (Command.HasValue ? Command.Value.GetHashCode() : 0);
                    return hash;
                }
            }
        }

        private sealed class TransactionCacheEntry
        {
            internal TransactionCacheEntry(LedgerCommandFingerprint fingerprint, LedgerCommandResult result)
            {
                Fingerprint = fingerprint;
                Result = result;
            }

            internal LedgerCommandFingerprint Fingerprint { get; }

            internal LedgerCommandResult Result { get; }
        }

        /// <summary>
        /// Mutable working copy of the ledger state. It is changed only inside `gate`, and callers
        /// only ever receive snapshots built from it.
        /// </summary>
        private sealed class Record
        {
            internal Record(
                HammerIdentity identity,
                MjolnirAggregateState runtimeState,
                long stateSequence,
                long revision)
            {
                Identity = identity;
                RuntimeState = runtimeState;
                StateSequence = stateSequence;
                Revision = revision;
            }

            internal HammerIdentity Identity { get; set; }

            internal Guid HammerId => Identity.HammerId;

            internal MjolnirAggregateState RuntimeState { get; set; }

            internal long StateSequence { get; set; }

            internal long Revision { get; set; }

            /// <summary>
            /// The representation is derived again from the state on each call rather than stored,
            /// so it always agrees with `RuntimeState`.
            /// </summary>
            internal LedgerSnapshot ToSnapshot() => new LedgerSnapshot(
                Identity,
                RuntimeState,
                HammerRepresentationPolicy.For(RuntimeState.Hammer),
                StateSequence,
                Revision);
        }

        /// <summary>
        /// Bounded map of transaction ID to fingerprint and result, which evicts entries in
        /// insertion order.
        /// </summary>
        private sealed class TransactionResultCache
        {
            private readonly int capacity;
            private readonly Dictionary<Guid, TransactionCacheEntry> results =
                new Dictionary<Guid, TransactionCacheEntry>();

            private readonly Queue<Guid> insertionOrder = new Queue<Guid>();

            internal TransactionResultCache(int capacity)
            {
                if (capacity < 1)
                    throw new ArgumentOutOfRangeException(nameof(capacity));
                this.capacity = capacity;
            }

            internal bool TryGet(Guid transactionId, out TransactionCacheEntry result) =>
                results.TryGetValue(transactionId, out result);

            internal void Add(Guid transactionId, TransactionCacheEntry result)
            {
                if (results.ContainsKey(transactionId))
                    return;

                // First-in, first-out eviction: with capacity 512, the 513th distinct ID removes
                // the oldest. A retry of an evicted ID is then checked and run as a new command.
                while (results.Count >= capacity)
                    results.Remove(insertionOrder.Dequeue());

                results.Add(transactionId, result);
                insertionOrder.Enqueue(transactionId);
            }
        }
    }
}
