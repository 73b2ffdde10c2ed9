/*
 * Reports whether `HammerLedger.TryRestore` accepted a snapshot. It carries the new ledger on
 * success, or the `TransitionFailure` reason on rejection.
 */
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Persistence
{
    /// <summary>
    /// Result of pure snapshot validation and restoration.
    /// </summary>
    public sealed class LedgerRestoreResult
    {
        private LedgerRestoreResult(bool accepted, TransitionFailure failure, HammerLedger ledger)
        {
            Accepted = accepted;
            Failure = failure;
            Ledger = ledger;
        }

        public bool Accepted { get; }

        public TransitionFailure Failure { get; }

        public HammerLedger Ledger { get; }

        internal static LedgerRestoreResult Accept(HammerLedger ledger) =>
            new LedgerRestoreResult(true, TransitionFailure.None, ledger);

        /// <summary>
        /// A rejected result always has a null `Ledger`, so callers must check `Accepted` before
        /// using it.
        /// </summary>
        internal static LedgerRestoreResult Reject(TransitionFailure failure) =>
            new LedgerRestoreResult(false, failure, null);
    }
}
