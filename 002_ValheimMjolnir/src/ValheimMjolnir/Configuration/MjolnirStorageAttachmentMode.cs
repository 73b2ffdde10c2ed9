/*
 * Where the unequipped hammer is carried: at the right hip, or in the game's own weapon-on-back
 * placement.
 */
namespace ValheimMjolnir.Configuration
{
    public enum MjolnirStorageAttachmentMode
    {
        Hip,
        Normal
    }
}
