/*
 * How much the networking layer logs. A larger value is more verbose, and a line is written when
 * its level is not above the configured one.
 */
namespace ValheimMjolnir.Networking
{
    public enum MjolnirNetLogLevel
    {
        Warning,
        Lifecycle,
        Debug,
        Verbose
    }
}
