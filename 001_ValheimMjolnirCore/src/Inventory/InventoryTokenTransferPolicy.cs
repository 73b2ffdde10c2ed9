/*
 * Chooses between moving a single stored item in place, which keeps the same item reference, and
 * handing the move to the game's own inventory logic. The reference is kept only when every
 * condition holds; any other case uses the vanilla path. RetainsAllCustomData checks afterwards
 * that every source entry arrived unchanged.
 */
using System.Collections.Generic;

namespace ValheimMjolnir.Core.Identity;

/// <summary>
/// Decides whether a store-to-inventory request is the identity-preserving
/// special case or genuinely must be delegated to Valheim.
/// </summary>
public static class InventoryTokenTransferPolicy
{
    public static InventoryTokenTransferAction PlanUnpositioned(
        bool sameInventory,
        bool sourceStored,
        int sourceStack,
        bool hasFreeSlot)
    {
        // Every condition must hold. Example: a stack of 2, or a full inventory, falls back to
        // vanilla.
        return sameInventory && sourceStored && sourceStack == 1 && hasFreeSlot
            ? InventoryTokenTransferAction.PreserveReference
            : InventoryTokenTransferAction.UseVanilla;
    }

    public static InventoryTokenTransferAction PlanPositioned(
        bool sameInventory,
        int sourceStack,
        int requestedAmount,
        int x,
        int y,
        int width,
        int height,
        bool destinationEmpty)
    {
        // The target must lie in [0, width) by [0, height); example: width 8 with x = 8 uses
        // vanilla.
        return sameInventory &&
            sourceStack == 1 &&
            requestedAmount == sourceStack &&
            x >= 0 && y >= 0 && x < width && y < height &&
            destinationEmpty
            ? InventoryTokenTransferAction.PreserveReference
            : InventoryTokenTransferAction.UseVanilla;
    }

    public static bool RetainsAllCustomData(
        IReadOnlyDictionary<string, string> source,
        IReadOnlyDictionary<string, string> destination)
    {
        // This is a subset test: the destination may have extra keys, and an empty source always
        // passes.
        foreach (KeyValuePair<string, string> entry in source)
        {
            if (!destination.TryGetValue(entry.Key, out string value) || value != entry.Value)
            {
                return false;
            }
        }

        return true;
    }
}
