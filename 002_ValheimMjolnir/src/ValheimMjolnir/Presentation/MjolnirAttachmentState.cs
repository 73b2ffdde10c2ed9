/*
 * Where the hammer's visual hangs on its wielder.
 */
namespace ValheimMjolnir.Presentation
{
    internal enum MjolnirAttachmentState
    {
        None,
        Hand,
        Hip,
        Back,
        Projectile,
        Flight
    }
}
