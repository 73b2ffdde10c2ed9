/*
 * Lets equipping the hammer while it is out as a sentry recall it instead, so the item is caught
 * rather than snapped back into the hand.
 */
using HarmonyLib;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Gameplay.Abilities;

namespace ValheimMjolnir.Gameplay.Passives;

[HarmonyPatch]
internal static class MjolnirSentryEquipPatch
{
    // Equipping the hammer of a hovering sentry calls the sentry home instead.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem), typeof(ItemDrop.ItemData), typeof(bool))]
    [HarmonyPrefix]
    private static bool CallSentryHome(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Only the local player equipping the exact item that is out is intercepted; every other
        // equip runs normally.
        var controller = MjolnirSentryController.Current;
        if (controller == null || !controller.IsHovering(item)
            || __instance is not Player player || player != Player.m_localPlayer) return true;
        controller.BeginReturn(player);
        // Skips the game's equip and reports failure to the caller.
        __result = false;
        return false;
    }
}
