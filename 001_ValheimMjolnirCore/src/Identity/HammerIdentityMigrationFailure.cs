/*
 * Four migration failure reasons after None, the zero default value.
 */
namespace ValheimMjolnir.Core.Identity
{
    public enum HammerIdentityMigrationFailure
    {
        None,
        InvalidSource,
        UnsupportedSchema,
        ForeignWorld,
        InvalidGeneratedIdentity
    }
}
