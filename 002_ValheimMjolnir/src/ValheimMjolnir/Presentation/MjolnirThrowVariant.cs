/*
 * The throw pose the animation driver plays.
 */
namespace ValheimMjolnir.Presentation
{
    internal enum MjolnirThrowVariant
    {
        Quick,
        Charged,
        Overcharged,
        Airborne,
        Sprinting,
        PowerThrow,
        Storm
    }
}
