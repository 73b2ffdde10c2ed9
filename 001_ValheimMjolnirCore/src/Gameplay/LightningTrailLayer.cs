/*
 * Six trail layer names and four quality levels, declared from Low up to Cinematic.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    public enum LightningTrailLayer
    {
        Core,
        Secondary,
        Fragment,
        Local,
        Branch,
        Atmospheric
    }

    public enum LightningTrailQuality
    {
        Low,
        Medium,
        High,
        Cinematic
    }
}
