namespace ValheimMjolnir.Core.Net;

/// <summary>
/// What a peer is to its session. Offline is zero, so a default context takes no part in
/// networking.
/// </summary>
public enum NetPeerRole
{
    Offline = 0,
    Client,
    ListenServer,
    DedicatedServer
}
