/*
 * A companion mod's say on whether a player is worthy of a hammer. Registered through MjolnirApi
 * and asked in registration order; one Deny refuses, and a custom-provider check needs an Allow.
 */
namespace ValheimMjolnir.Worthiness;

public interface IMjolnirWorthinessProvider
{
    WorthinessDecision Evaluate(Player player, ItemDrop.ItemData hammer);
}
