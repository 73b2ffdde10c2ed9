namespace ValheimMjolnir.Core.State;

/// <summary>
/// Why a state machine or the ledger refused a command. None is zero, the failure an accepted
/// result carries.
/// </summary>
public enum TransitionFailure
{
    None,
    InvalidTransition,
    InvalidTransactionId,
    WorldMismatch,
    NoIssuance,
    UnknownHammer,
    EpochMismatch,
    SequenceMismatch,
    RevisionMismatch,
    ActiveLineage,
    AlreadyIssued,
    TransactionConflict,
    InvalidSnapshot,
    UnsupportedSchema
}
