/*
 * How the typed world authority takes part: not at all, observing only, or enforcing.
 */
namespace ValheimMjolnir.Configuration
{
    public enum MjolnirAuthorityMode
    {
        Disabled,
        Shadow,
        Enforce
    }
}
