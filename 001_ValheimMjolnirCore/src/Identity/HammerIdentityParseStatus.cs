/*
 * Nine parse outcomes; Accepted is the zero default, so an unset status reads as Accepted.
 */
namespace ValheimMjolnir.Core.Identity
{
    public enum HammerIdentityParseStatus
    {
        Accepted,
        UnboundCurrent,
        LegacyMigrationRequired,
        MissingSchema,
        MalformedSchema,
        UnsupportedSchema,
        MissingIdentity,
        MalformedIdentity,
        InvalidEpoch
    }
}
