/*
 * Harmony prefixes send CookingStation use and interaction, through both the UseItem/Interact and
 * the OnUseItem/OnInteract entry points, into StormReforgeTrial.UseFoundry. Item pickups and
 * additions to the local player's inventory go through StormReforgeTrial.CanAcquire. When a prefix
 * returns false, the original method is skipped and the __result that UseFoundry set becomes the
 * call's result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;
using Jotunn.Managers;
using ValheimMjolnir;
[HarmonyPatch(typeof(CookingStation), "UseItem", new Type[]{typeof(Humanoid),typeof(ItemDrop.ItemData)})]
internal static class StormReforgeFoundryUse { static bool Prefix(CookingStation __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result) { return StormReforgeTrial.UseFoundry(__instance, __0, __1, true, ref __result); } }
[HarmonyPatch(typeof(CookingStation), "Interact", new Type[]{typeof(Humanoid),typeof(bool),typeof(bool)})]
internal static class StormReforgeFoundryInteract { static bool Prefix(CookingStation __instance, Humanoid __0, bool __1, bool __2, ref bool __result) => __1 || __2 || StormReforgeTrial.UseFoundry(__instance, __0, null, false, ref __result); }
[HarmonyPatch(typeof(ItemDrop), "Pickup", new Type[]{typeof(Humanoid)})]
internal static class StormReforgePartPickup { static bool Prefix(ItemDrop __instance, Humanoid __0) { Player player = __0 as Player; return player == null || StormReforgeTrial.CanAcquire(__instance.m_itemData, player); } }
[HarmonyPatch]
internal static class StormReforgePartInventory {
    /// <summary>
    /// Reflection collects every AddItem and MoveItemToThis overload that takes an ItemData and
    /// returns bool or void, so all of them share one prefix.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        .Where(m => (m.Name == "AddItem" || m.Name == "MoveItemToThis") && m.GetParameters().Any(p => p.ParameterType == typeof(ItemDrop.ItemData)) && (m.ReturnType == typeof(bool) || m.ReturnType == typeof(void)))
        .Cast<MethodBase>();
    /// <summary>
    /// __args works for any overload, and the first ItemData argument is the one checked (null if
    /// none). Additions while Busy and additions to other inventories pass through untouched.
    /// </summary>
    static bool Prefix(Inventory __instance, object[] __args) { Player player = Player.m_localPlayer; if (StormReforgeTrial.Busy || player == null || __instance != player.GetInventory()) return true; return StormReforgeTrial.CanAcquire(__args.OfType<ItemDrop.ItemData>().FirstOrDefault(), player); }
}
[HarmonyPatch(typeof(CookingStation), "OnUseItem", new Type[]{typeof(Humanoid),typeof(ItemDrop.ItemData)})]
internal static class StormReforgeFoundrySwitchUse { static bool Prefix(CookingStation __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result) { return StormReforgeTrial.UseFoundry(__instance, __0, __1, true, ref __result); } }
[HarmonyPatch(typeof(CookingStation), "OnInteract", new Type[]{typeof(Humanoid)})]
internal static class StormReforgeFoundrySwitchInteract { static bool Prefix(CookingStation __instance, Humanoid __0, ref bool __result) { return StormReforgeTrial.UseFoundry(__instance, __0, null, false, ref __result); } }
