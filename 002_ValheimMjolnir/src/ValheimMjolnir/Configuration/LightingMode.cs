/*
 * The sustained scene-light backend: the single-anchor rig, or the hammer-head and character-bone
 * aura.
 */
namespace ValheimMjolnir.Configuration
{
    public enum LightingMode
    {
        Legacy,
        BoneFollowing
    }
}
