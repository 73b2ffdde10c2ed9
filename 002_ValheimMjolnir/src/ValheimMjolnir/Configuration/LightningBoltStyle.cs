/*
 * How new lightning bolts are drawn: the procedural plus native bolt, or one thinner procedural
 * bolt family with attached forks.
 */
namespace ValheimMjolnir.Configuration
{
    public enum LightningBoltStyle
    {
        Layered,
        Unified
    }
}
