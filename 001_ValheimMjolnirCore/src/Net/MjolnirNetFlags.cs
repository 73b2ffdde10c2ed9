using System;

namespace ValheimMjolnir.Core.Net;

/// <summary>
/// Bits carried in a frame's flags byte. MjolnirNetCodec.Decode refuses any byte above the union
/// of these members.
/// </summary>
[Flags]
public enum MjolnirNetFlags : byte
{
    None = 0,
    Embedded = 1,
    Grounded = 2,
    PlayerFlight = 4,
    LateJoinReplay = 8
}
