using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Persistence
{
    /// <summary>
    /// Atomic result of a ledger command. <see cref="Snapshot"/> is the current
    /// committed record, including rejected attempts, so callers do not need a
    /// second race-prone read-back step.
    /// </summary>
    public sealed class LedgerCommandResult
    {
        private LedgerCommandResult(
            bool accepted,
            bool replay,
            TransitionFailure failure,
            LedgerSnapshot snapshot)
        {
            Accepted = accepted;
            IsReplay = replay;
            Failure = failure;
            Snapshot = snapshot;
        }

        public bool Accepted { get; }

        public bool IsReplay { get; }

        public TransitionFailure Failure { get; }

        public LedgerSnapshot Snapshot { get; }

        /// <summary>
        /// Snapshot is null when there is no issuance or the transaction id was empty.
        /// </summary>
        internal static LedgerCommandResult Accept(LedgerSnapshot snapshot, bool replay = false) =>
            new LedgerCommandResult(true, replay, TransitionFailure.None, snapshot);

        internal static LedgerCommandResult Reject(TransitionFailure failure, LedgerSnapshot snapshot, bool replay = false) =>
            new LedgerCommandResult(false, replay, failure, snapshot);

        /// <summary>
        /// Returns a new instance that keeps the original failure and snapshot, with only IsReplay
        /// set. The cached result itself is not modified.
        /// </summary>
        internal LedgerCommandResult AsReplay() => Accepted
            ? Accept(Snapshot, replay: true)
            : Reject(Failure, Snapshot, replay: true);
    }
}
