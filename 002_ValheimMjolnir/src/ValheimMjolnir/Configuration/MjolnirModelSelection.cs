/*
 * Which hammer model Presentation.Model selects: the maintained custom model, the bronze and rune
 * one, or the donor item's own. Official is a name older schemas saved, which
 * MjolnirModelCatalog.Normalize maps onto Default.
 */
namespace ValheimMjolnir.Configuration
{
    public enum MjolnirModelSelection
    {
        Default,
        Ornate,
        Legacy,
        Official
    }
}
