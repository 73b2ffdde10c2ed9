/*
 * Harmony prefixes stop a player from equipping, attacking with or picking up a hammer the
 * worthiness service refuses. Each prefix passes non-player characters and other items straight
 * through, asks MjolnirWorthinessService.Current through CanUse, and on refusal skips the game's
 * method; allowed pickups record possession with the identity layer.
 */
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Core.Identity;
using ValheimMjolnir.Items;

namespace ValheimMjolnir.Worthiness;

[HarmonyPatch]
internal static class WorthinessPatches
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem), new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    [HarmonyPrefix, HarmonyPriority(Priority.Normal)]
    private static bool RequireWorthyEquip(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        if (__instance is not Player player || !MjolnirItemIdentity.IsMjolnir(item)) return true;
        MjolnirWorthinessService service = MjolnirWorthinessService.Current;
        // Equip is the only path that asks for binding and a shown message. Without a service this
        // check is skipped, but the claim check below still runs.
        if (service != null && !service.CanUse(player, item, true, true)) { __result = false; return false; }
        HammerClaim claim = MjolnirItemIdentity.ClaimFor(item, player);
        // An owned hammer away from its usual place is accepted after its possession is recorded.
        if (claim == HammerClaim.Owner)
        {
            MjolnirItemIdentity.RecordPossession(item, player);
            return true;
        }
        // Other claims go to the claim policy; the refusal alert shows only for the local player.
        if (!HammerClaimPolicy.PermitsUse(claim))
        {
            if (player == Player.m_localPlayer) Gameplay.MjolnirAbilityController.Current?.ShowFailureAlert(player, "$msg_mjolnir_not_yours");
            __result = false; return false;
        }
        return true;
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), new[] { typeof(Character), typeof(bool) })]
    [HarmonyPrefix]
    private static bool RequireWorthyAttack(Humanoid __instance, ref bool __result)
    {
        if (__instance is not Player p || __instance.RightItem == null || !MjolnirItemIdentity.IsMjolnir(p.RightItem)) return true;
        MjolnirWorthinessService s = MjolnirWorthinessService.Current;
        if (s != null && !s.CanUse(p, p.RightItem, false, true)) { __result = false; return false; }
        // Both the ownership check and the claim check must pass before the swing starts.
        if (!MjolnirItemIdentity.PermitsUse(p.RightItem, p)) { __result = false; return false; }
        return true;
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Interact), new[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
    [HarmonyPrefix]
    private static bool RequireWorthyPickup(ItemDrop __instance, Humanoid character, ref bool __result)
    {
        if (character is not Player p || !MjolnirItemIdentity.IsMjolnir(__instance.m_itemData)) return true;
        MjolnirWorthinessService s = MjolnirWorthinessService.Current;
        // Pickup is checked silently, and a missing service allows it.
        if (s == null || s.CanUse(p, __instance.m_itemData, false, false))
        {
            HammerClaim claim = MjolnirItemIdentity.RecordPossession(__instance.m_itemData, p);
            if (claim == HammerClaim.Borrower && p == Player.m_localPlayer)
                Gameplay.MjolnirAbilityController.Current?.ShowFailureAlert(p, "$msg_mjolnir_borrowed");
            if (p == Player.m_localPlayer)
                Gameplay.MjolnirRestingSite.Current?.NotifyLifted();
            return true;
        }
        // A resting site that reports the refusal itself replaces the
        // unworthy message.
        Gameplay.MjolnirRestingSite site = p == Player.m_localPlayer ? Gameplay.MjolnirRestingSite.Current : null;
        // The unworthy message is shown only when the local resting site does not report the
        // refusal itself.
        if (site == null || !site.NotifyRefused()) MjolnirWorthinessService.Current?.ShowUnworthyMessage(p);
        __result = false;
        return false;
    }

    // Auto-pickup reaches ItemDrop.Pickup through Player.AutoPickup, never
    // Interact, so the same refusal must guard it or a world hammer is
    // harvested out of reach.
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Pickup), new[] { typeof(Humanoid) })]
    [HarmonyPrefix]
    private static bool RequireWorthyAutoPickup(ItemDrop __instance, Humanoid character)
    {
        if (character is not Player p || !MjolnirItemIdentity.IsMjolnir(__instance.m_itemData)) return true;
        MjolnirWorthinessService s = MjolnirWorthinessService.Current;
        // Refusal here shows no message, unlike the Interact path.
        if (s != null && !s.CanUse(p, __instance.m_itemData, false, false)) return false;
        MjolnirItemIdentity.RecordPossession(__instance.m_itemData, p);
        // Lifted from the world, the hammer is stored again and no longer world-locked.
        __instance.m_itemData.m_customData[MjolnirItemIdentity.StateKey] = Core.State.MjolnirState.Stored.ToString();
        return true;
    }
}
