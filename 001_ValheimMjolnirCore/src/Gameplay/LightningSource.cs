/*
 * Two lightning origins; External is the zero default value of unset fields.
 */
namespace ValheimMjolnir.Core.Gameplay
{
    public enum LightningSource
    {
        External,
        SelfGenerated
    }
}
