namespace ValheimMjolnir.Core.Net;

/// <summary>
/// Every datum a peer needs before it may make a decision, in one value.
///
/// Placing the peer's role, its routing ids and the world here reduces a
/// decision to a comparison over immutable inputs.
///
/// The local player and the server are distinct peers.  A dedicated server
/// creates the world and has no avatar to stand in it.
/// </summary>
public readonly struct NetPeerContext
{
    /// <summary>
    /// Create the immutable context.
    /// </summary>
    public NetPeerContext(NetPeerRole role, long localPeerId, long serverPeerId, long worldUid)
    {
        // Ids and world are stored as given, with no checks. Offline keeps LocalPeerId but reports
        // IsServer and IsNetworked false. HasLocalPlayer is false for DedicatedServer and for any
        // role not listed there, so server-only code must not assume an avatar.
        Role = role;
        LocalPeerId = localPeerId;
        ServerPeerId = serverPeerId;
        WorldUid = worldUid;
    }

    /// <summary>What this peer is to its session.</summary>
    public NetPeerRole Role { get; }

    /// <summary>The peer's own routing id, retained even when the role is offline.</summary>
    public long LocalPeerId { get; }

    /// <summary>Which peer is authoritative for hammer state.</summary>
    public long ServerPeerId { get; }

    /// <summary>Which world a message must belong to.</summary>
    public long WorldUid { get; }

    /// <summary>Whether this peer is the single legitimate source of ledger state.</summary>
    public bool IsServer => Role == NetPeerRole.ListenServer || Role == NetPeerRole.DedicatedServer;

    /// <summary>Whether a ``Character.m_localPlayer`` equivalent exists.</summary>
    public bool HasLocalPlayer =>
        Role == NetPeerRole.Offline ||
        Role == NetPeerRole.Client ||
        Role == NetPeerRole.ListenServer;

    /// <summary>Whether the role should participate in networking at all.</summary>
    public bool IsNetworked => Role != NetPeerRole.Offline;
}
