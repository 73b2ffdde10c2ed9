/*
 * Two Harmony patch classes handle the hammer as a world object. After ItemDrop.Start on a hammer
 * drop, the first class ensures its collision, freezes it if it already rests head-down, lets the
 * ZDO owner save its identity, and attaches a registration component. The second class gates
 * equip, drop and both MoveItemToThis overloads through ShouldBlock. ShouldBlock reads the item's
 * persisted state and any live world representation, then asks HammerInventoryLockPolicy to
 * decide. A blocking prefix returns false so the original method is skipped, and non-hammer items
 * always pass through.
 */
using HarmonyLib;
using ValheimMjolnir.Core.Authority;
using ValheimMjolnir.Core.Persistence;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Plugin;

namespace ValheimMjolnir.Items
{
    // When a hammer item drop starts, its collision, resting pose and identity are ensured, the
    // identity is saved to the ZDO by the owner, and the drop is registered as a world hammer.
    [HarmonyPatch(typeof(ItemDrop), "Start")]
    internal static class WorldItemIdentityPatch
    {
        /// <summary>
        /// When MjolnirHarmonyGuard.Require returns false, Harmony skips this patch class entirely.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare()
        {
            return MjolnirHarmonyGuard.Require("world item identity",
                AccessTools.Method(typeof(ItemDrop), "Start"));
        }

        [HarmonyPostfix]
        private static void EnsureWorldIdentity(ItemDrop __instance)
        {
            if (!MjolnirItemIdentity.IsMjolnir(__instance.m_itemData))
            {
                return;
            }

            MjolnirDropCollision.Ensure(__instance.gameObject);
            // The drop is frozen only when its head points within the planted threshold of
            // straight down. Otherwise it stays free to fall.
            if (MjolnirPlantedPose.IsPlanted(__instance.gameObject))
            {
                MjolnirPlantedPose.Plant(__instance.gameObject);
            }

            var view = __instance.GetComponent<ZNetView>();
            // Ensure runs first on every peer, before the short-circuit. The save follows only
            // when Ensure returns true and this peer owns a valid ZDO, so non-owners never write
            // the item data.
            if (MjolnirItemIdentity.Ensure(__instance.m_itemData) && view != null && view.IsValid()
                && view.IsOwner())
            {
                ItemDrop.SaveToZDO(__instance.m_itemData, view.GetZDO());
            }

            // A drop without a valid network view is never registered.
            if (view == null || !view.IsValid())
            {
                return;
            }

            // Reuses an existing registration component so the object never gets a second one, but
            // Initialize still runs on every Start.
            MjolnirWorldDropRegistration registration =
                __instance.GetComponent<MjolnirWorldDropRegistration>() ??
                __instance.gameObject.AddComponent<MjolnirWorldDropRegistration>();
            registration.Initialize(__instance);
        }
    }

    // Patching Humanoid and the concrete inventories is a defensive layer, not the
    // primary boundary. Container slots, modded transfers, automation code and any
    // client-local vanilla manipulation converge on their shared Inventory methods.
    [HarmonyPatch]
    internal static class WorldLockedItemPatch
    {
        // Priority.First so this gate runs ahead of other prefixes on the same methods.
        [HarmonyPatch(typeof(Humanoid), "EquipItem", new System.Type[] { typeof(ItemDrop.ItemData), typeof(bool) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool PreventEquippingWorldToken(ItemDrop.ItemData item, ref bool __result)
        {
            // Non-hammer items skip both the lock check and the token registration.
            if (!MjolnirItemIdentity.IsMjolnir(item))
            {
                return true;
            }

            // Setting __result to false and skipping the original tells the caller the equip
            // failed.
            if (ShouldBlock(item, HammerInventoryOperation.Equip, false,
                    out HammerInventoryLockDecision _))
            {
                __result = false;
                return false;
            }

            // When allowed and the local player's inventory holds the item, it is registered as an
            // inventory token before vanilla equips it. The local player is used here, not the
            // humanoid being patched.
            Player player = Player.m_localPlayer;
            Inventory playerInventory = player != null && player
                ? player.GetInventory()
                : null;
            if (playerInventory != null && playerInventory.ContainsItem(item))
            {
                MjolnirActiveRegistry.Current?.RegisterInventoryToken(
                    item,
                    playerInventory,
                    player,
                    true);
            }

            return true;
        }

        [HarmonyPatch(typeof(Humanoid), "DropItem", new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool PreventDroppingWorldToken(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // No hammer check is needed here, because ShouldBlock returns false for any other
            // item.
            if (!ShouldBlock(item, HammerInventoryOperation.Drop, false,
                    out HammerInventoryLockDecision _))
            {
                return true;
            }

            __result = false;
            var player = __instance as Player;
            if (player != null)
            {
                // Only a Player is shown the world-locked alert. Other humanoids are refused
                // silently.
                MjolnirAbilityController.Current?.ShowFailureAlert(player, "$msg_mjolnir_world_locked");
            }

            return false;
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool PreventMovingWorldToken(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item)
        {
            // Passes sameInventory as true when source and target are one inventory, which
            // HammerInventoryLockPolicy takes into account.
            if (!ShouldBlock(
                    item,
                    HammerInventoryOperation.Move,
                    ReferenceEquals(__instance, fromInventory),
                    out HammerInventoryLockDecision _))
            {
                return true;
            }

            // This overload's prefix takes no __result, so a block only skips the original.
            return false;
        }

        [HarmonyPatch(typeof(Inventory), "MoveItemToThis", new System.Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool PreventMovingWorldTokenAmount(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, ref bool __result)
        {
            if (!ShouldBlock(
                    item,
                    HammerInventoryOperation.Move,
                    ReferenceEquals(__instance, fromInventory),
                    out HammerInventoryLockDecision _))
            {
                return true;
            }

            // The count overload reports the refused move as false to its caller.
            __result = false;
            return false;
        }

        private static bool ShouldBlock(
            ItemDrop.ItemData item,
            HammerInventoryOperation operation,
            bool sameInventory,
            out HammerInventoryLockDecision decision)
        {
            // Non-hammer items leave the default decision, which every caller discards.
            decision = default;
            if (!MjolnirItemIdentity.IsMjolnir(item))
            {
                return false;
            }

            string persisted = MjolnirItemIdentity.ReadPersistedState(item);
            HammerPersistedStateKind state = MjolnirItemIdentity.ReadState(item);
            // These defaults stand when the registry is missing or finds no live copy. The ??
            // false makes a missing registry count as no live world representation.
            HammerRepresentation activeRepresentation = HammerRepresentation.None;
            ValheimMjolnir.Core.State.MjolnirState activeState =
                ValheimMjolnir.Core.State.MjolnirState.Carried;
            bool hasLiveWorldRepresentation = MjolnirActiveRegistry.Current
                ?.TryGetLiveWorldRepresentation(item, out activeRepresentation, out activeState) ?? false;
            decision = HammerInventoryLockPolicy.Decide(
                operation,
                state,
                hasLiveWorldRepresentation,
                activeRepresentation,
                sameInventory);

            // With ?.Invoke, the message is built only when a debug logger is set. It logs the raw
            // persisted text beside the parsed state so mismatches between them can be seen.
            MjolnirPlugin.DebugLog?.Invoke(
                $"[InventoryAuthority] op={operation} id={MjolnirItemIdentity.GetId(item)} " +
                $"persisted={persisted} ({state}) " +
                $"active={(hasLiveWorldRepresentation ? activeRepresentation.ToString() : "None")} " +
                $"activeState={(hasLiveWorldRepresentation ? activeState.ToString() : "None")} " +
                $"activeLock={decision.HasLiveWorldRepresentation} sameInventory={sameInventory} " +
                $"decision={(decision.ShouldBlock ? "block" : "allow")} " +
                $"result={(decision.ShouldBlock ? "blocked" : "allowed")}");
            return decision.ShouldBlock;
        }
    }
}
