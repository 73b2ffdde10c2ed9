/*
 * A worthiness provider that also supplies a level from 0 to 100 when it allows; the highest level
 * among the allowing providers is used.
 */
namespace ValheimMjolnir.Worthiness;

public interface IMjolnirWorthinessLevelProvider : IMjolnirWorthinessProvider
{
    float GetWorthinessLevel(Player player, ItemDrop.ItemData hammer);
}
