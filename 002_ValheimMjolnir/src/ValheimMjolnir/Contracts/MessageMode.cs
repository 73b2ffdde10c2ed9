/*
 * Whether the hammer's native centre-screen alerts are shown: Off silences them.
 */
namespace ValheimMjolnir.Contracts
{
    public enum MessageMode
    {
        Standard,
        Off
    }
}
