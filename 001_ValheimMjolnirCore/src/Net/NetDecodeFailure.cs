namespace ValheimMjolnir.Core.Net;

/// <summary>
/// Why MjolnirNetCodec.Decode refused a frame, in the order it checks. None is zero, the value a
/// successful decode carries.
/// </summary>
public enum NetDecodeFailure
{
    None = 0,
    MalformedLength,
    Truncated,
    VersionMismatch,
    FieldOutOfRange,
    NonFiniteGeometry
}
