/*
 * The object a lightning trail follows.
 */
namespace ValheimMjolnir.Presentation
{
    internal enum MjolnirTrailRig
    {
        Hammer,
        Wielder
    }
}
