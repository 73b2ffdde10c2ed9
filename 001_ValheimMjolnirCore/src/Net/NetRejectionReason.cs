namespace ValheimMjolnir.Core.Net;

/// <summary>
/// Why an inbound frame was refused. Accepted is the same value as None: the gates return None
/// for a frame they admit.
/// </summary>
public enum NetRejectionReason
{
    None = 0,
    Accepted = None,
    NotNetworked,
    UnknownKind,
    ScopeMismatch,
    WrongWorld,
    SelfEcho,
    MissingActivationId,
    UnknownAbility,
    ServerOnly,
    NotOwner,
    ForeignClaimOnLocalHammer,
    NoLocalPlayer,
    Duplicate,
    Stale
}
