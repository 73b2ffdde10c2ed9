namespace ValheimMjolnir.Core.Authority;

/// <summary>Disposition for a materialized Mjolnir representation.</summary>
internal enum HammerAuthorityAdmission
{
    /// <summary>Expose the representation normally.</summary>
    Allow = 0,

    /// <summary>Keep the existing representation and mark this one as a duplicate.</summary>
    Quarantine = 2,

    /// <summary>Use this representation for absent or stale registry state.</summary>
    Replace = 3,

    /// <summary>Supersede the current live representation with the source being materialized now.</summary>
    Supersede = 1,

    /// <summary>Despawn the current representation and admit this one in its place.</summary>
    Evict = 4
}
