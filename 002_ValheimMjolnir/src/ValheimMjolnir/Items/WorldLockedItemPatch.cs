/*
 * These Harmony prefixes run ahead of other patches and veto equipping, dropping and inventory
 * moves of the hammer whenever the lock policy says its token is world-locked. Every path goes
 * through ShouldBlock. ShouldBlock reads the persisted state from the item, asks the active
 * registry whether a live world representation exists, and lets HammerInventoryLockPolicy decide.
 * A blocking prefix returns false, which skips the game method, and where the method has a result
 * it is set to false.
 */
using HarmonyLib;
using ValheimMjolnir.Core.Authority;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Plugin;

namespace ValheimMjolnir.Items;

/// <summary>
/// A dropped or still-flying hammer remains world-locked until recall or planting restores it.
/// </summary>
[HarmonyPatch]
internal static class WorldLockedItemPatch
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem), new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool PreventEquippingWorldToken(ItemDrop.ItemData item, ref bool __result)
    {
        // Non-hammer items fall straight through to the game's own equip.
        if (MjolnirItemIdentity.IsMjolnir(item))
        {
            if (ShouldBlock(item, HammerInventoryOperation.Equip, sameInventory: false, out _))
            {
                __result = false;
                return false;
            }

            // A hammer equipped from the local player's own inventory is registered as held there.
            var player = Player.m_localPlayer;
            var playerInventory = player != null && player ? player.GetInventory() : null;
            // Registration happens only when the equip was allowed and the item really sits in the
            // local player's inventory. Equips by other characters are not registered here.
            if (playerInventory?.ContainsItem(item) is true)
            {
                MjolnirActiveRegistry.Current?.RegisterInventoryToken(item, playerInventory, player!, true);
            }
        }
        return true;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) })]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool PreventDroppingWorldToken(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // ShouldBlock returns false for every non-hammer item, so ordinary drops run unchanged.
        if (!ShouldBlock(item, HammerInventoryOperation.Drop, sameInventory: false, out _))
        {
            return true;
        }

        __result = false;
        if (__instance is Player player)
        {
            // The attached character is the one alerted: this path is not limited to the local player.
            MjolnirAbilityController.Current?.ShowFailureAlert(player, "$msg_mjolnir_world_locked");
        }
        return false;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool PreventMovingWorldToken(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
    {
        // This overload writes no result; blocking only skips the move. sameInventory is true when
        // the source and target inventory are the same object, which lets the policy tell a move
        // within one inventory from a transfer.
        return !ShouldBlock(
            item,
            HammerInventoryOperation.Move,
            ReferenceEquals(__instance, fromInventory),
            out _);
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool PreventMovingWorldTokenAmount(
        Inventory __instance,
        Inventory fromInventory,
        ItemDrop.ItemData item,
        ref bool __result)
    {
        if (!ShouldBlock(item, HammerInventoryOperation.Move, ReferenceEquals(__instance, fromInventory), out _))
        {
            return true;
        }

        __result = false;
        return false;
    }

    private static bool ShouldBlock(
        ItemDrop.ItemData? item,
        HammerInventoryOperation operation,
        bool sameInventory,
        out HammerInventoryLockDecision decision)
    {
        // The out parameter keeps this default whenever the item is not the hammer.
        decision = default;
        if (!MjolnirItemIdentity.IsMjolnir(item))
        {
            return false;
        }

        var persistedText = MjolnirItemIdentity.ReadPersistedState(item);
        var persistedState = MjolnirItemIdentity.ReadState(item);
        // If there is no active registry, the policy receives liveRepresentationPresent as false.
        Core.Persistence.HammerRepresentation activeRepresentation = default;
        Core.State.MjolnirState liveState = default;
        var liveRepresentationPresent = MjolnirActiveRegistry.Current?.TryGetLiveWorldRepresentation(
            item,
            out activeRepresentation,
            out liveState) ?? false;
        decision = HammerInventoryLockPolicy.Decide(
            operation,
            persistedState,
            liveRepresentationPresent,
            activeRepresentation,
            sameInventory);

        // Because DebugLog is invoked with ?., the interpolated message is only built when a debug
        // logger is set.
        MjolnirPlugin.DebugLog?.Invoke(
            $"[InventoryAuthority] op={operation} id={MjolnirItemIdentity.GetId(item)} " +
            $"persisted={persistedText} ({persistedState}) " +
            $"active={(liveRepresentationPresent ? activeRepresentation.ToString() : "None")} " +
            $"activeState={(liveRepresentationPresent ? liveState.ToString() : "None")} " +
            $"activeLock={decision.HasLiveWorldRepresentation} sameInventory={sameInventory} " +
            $"decision={(decision.ShouldBlock ? "block" : "allow")} " +
            $"result={(decision.ShouldBlock ? "blocked" : "allowed")}");

        return decision.ShouldBlock;
    }
}
