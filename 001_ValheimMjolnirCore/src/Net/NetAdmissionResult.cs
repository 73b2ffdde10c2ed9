namespace ValheimMjolnir.Core.Net;

/// <summary>
/// The outcome of checking a wire message against the envelope rule.
///
/// It is a value rather than the message having opinions about itself,
/// because whether sender and payload agree is a policy of the receiving
/// side and the receiving side may want a different one.
/// </summary>
public readonly struct NetAdmissionResult
{
    /// <summary>
    /// The constructor is private, so Accept and Reject are the only ways to build a result, and an
    /// accepted one always carries None. A default instance has Accepted false, so an unset result
    /// never authorizes action.
    /// </summary>
    private NetAdmissionResult(bool accepted, NetRejectionReason reason)
    {
        Accepted = accepted;
        Reason = reason;
    }

    /// <summary>Whatever came off the wire may be acted on.</summary>
    public bool Accepted { get; }

    /// <summary>Why it was refused, even when it is not plausibly a hostile packet.</summary>
    public NetRejectionReason Reason { get; }

    /// <summary>The single path that authorizes action.</summary>
    public static NetAdmissionResult Accept()
    {
        return new NetAdmissionResult(true, NetRejectionReason.None);
    }

    /// <summary>The single path that refuses.</summary>
    public static NetAdmissionResult Reject(NetRejectionReason reason)
    {
        return new NetAdmissionResult(false, reason);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return Accepted ? "accepted" : $"rejected:{Reason}";
    }
}
