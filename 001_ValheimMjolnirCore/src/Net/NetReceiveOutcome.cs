using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Core.Net;

/// <summary>
/// Where, in the totality of what a peer can decide, reception ends.
///
/// ``Reject`` is the only way a rejected case yields no action, and
/// ``Snapshot`` is present precisely when the action is to keep one.  A
/// mutable accumulator with two properties forgets to set one of them; this
/// instead makes the pairing the construction.
/// </summary>
public readonly struct NetReceiveOutcome
{
    /// <summary>
    /// The constructor is private, so HasSnapshot is true only through the snapshot overload of
    /// Act. A refusal always pairs Action None with an empty snapshot, so the two properties cannot
    /// disagree.
    /// </summary>
    private NetReceiveOutcome(
        bool accepted,
        NetRejectionReason reason,
        NetReceiveAction action,
        RemoteHammerSnapshot snapshot,
        bool hasSnapshot)
    {
        Accepted = accepted;
        Reason = reason;
        Action = action;
        Snapshot = snapshot;
        HasSnapshot = hasSnapshot;
    }

    /// <summary>Whatever came off the wire was acted on rather than refused.</summary>
    public bool Accepted { get; }

    /// <summary>Why it was refused, even when it is not plausibly hostile.</summary>
    public NetRejectionReason Reason { get; }

    /// <summary>What the receiving side is to do, when it is anything at all.</summary>
    public NetReceiveAction Action { get; }

    /// <summary>The snapshot to keep, present when the action is to keep one.</summary>
    public RemoteHammerSnapshot Snapshot { get; }

    /// <summary>Whether ``Snapshot`` is meaningful.</summary>
    public bool HasSnapshot { get; }

    /// <summary>Act, having understood the message.</summary>
    public static NetReceiveOutcome Act(NetReceiveAction action, in RemoteHammerSnapshot snapshot)
    {
        return new NetReceiveOutcome(true, NetRejectionReason.None, action, snapshot, true);
    }

    /// <summary>Act when there is no snapshot to keep.</summary>
    public static NetReceiveOutcome Act(NetReceiveAction action)
    {
        // The default snapshot skips the HammerIdentity constructor and so holds Guid.Empty, a
        // value that constructor would reject. Read Snapshot only when HasSnapshot is true.
        return new NetReceiveOutcome(
            true, NetRejectionReason.None, action, default(RemoteHammerSnapshot), false);
    }

    /// <summary>Refuse, and name the reason.</summary>
    public static NetReceiveOutcome Reject(NetRejectionReason reason)
    {
        // Action is None here, so code that switches on Action alone still does nothing for a
        // refusal.
        return new NetReceiveOutcome(
            false, reason, NetReceiveAction.None, default(RemoteHammerSnapshot), false);
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return Accepted ? $"accepted:{Action}" : $"rejected:{Reason}";
    }
}
