/*
 * Harmony patches on CookingStation pass the native cooking loop through StormReforgeTrial:
 * updating, time delta, adding, removing, spawning and dropping all defer to trial methods. The
 * SetSlotVisual prefix swaps a built model into the item prefab only for the length of the native
 * call, and its finalizer always restores the prefab. Repair and the final upgrade both require a
 * level-5 piece_magetable station. The recipe list row is filtered for the bound quality-7 item,
 * and the tooltip's quality text is rewritten.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;
using ValheimMjolnir;
[HarmonyPatch(typeof(CookingStation), "UpdateCooking", new Type[]{})]
internal static class StormNativeFoundryUpdate { static bool Prefix(CookingStation __instance) { return StormReforgeTrial.NativeUpdate(__instance); } }
[HarmonyPatch(typeof(CookingStation), "GetDeltaTime", new Type[]{})]
internal static class StormNativeFoundryTime { static void Postfix(CookingStation __instance, ref float __result) { StormReforgeTrial.ClampNativeTime(__instance, ref __result); } }
[HarmonyPatch(typeof(CookingStation), "RPC_AddItem", new Type[]{typeof(long), typeof(string), typeof(bool)})]
internal static class StormNativeFoundryAdd { static bool Prefix(CookingStation __instance, string __1) { return StormReforgeTrial.AllowNativeAdd(__instance, __1); } }
[HarmonyPatch(typeof(CookingStation), "RPC_RemoveDoneItem", new Type[]{typeof(long), typeof(Vector3), typeof(int)})]
internal static class StormNativeFoundryRemove { static bool Prefix(CookingStation __instance) { return StormReforgeTrial.AllowNativeRemoval(__instance); } }
[HarmonyPatch(typeof(CookingStation), "SpawnItem", new Type[]{typeof(string), typeof(int), typeof(Vector3), typeof(bool)})]
internal static class StormNativeFoundrySpawn { static bool Prefix(CookingStation __instance, string __0) { return StormReforgeTrial.AllowNativeSpawn(__instance, __0); } }
[HarmonyPatch(typeof(CookingStation), "DropAllItems", new Type[]{})]
internal static class StormNativeFoundryDestroy { static void Prefix(CookingStation __instance) { StormReforgeTrial.NativeDestroyed(__instance); } }
[HarmonyPatch(typeof(CookingStation), "SetSlotVisual")]
internal static class StormFoundryHeadDisplay {
    /// <summary>
    /// m_slots is private and is read by reflection; the ?. below covers a missing field.
    /// </summary>
    private static readonly FieldInfo Slots = AccessTools.Field(typeof(CookingStation), "m_slots");
    private const string ModelName = "StormbreakerFoundryHeadDisplay";
    /// <summary>
    /// __state carries the renamed original attachment and the temporary model to the finalizer;
    /// null means there is nothing to undo.
    /// </summary>
    static void Prefix(CookingStation __instance, int __0, string __1, out State __state) {
        __state = null;
        // Only this one item name, on stations the trial recognises, is altered.
        if(__1 != "FIT_Stormcaller_AxeHead" || !StormReforgeTrial.IsFoundry(__instance)) return;
        try {
            var slots = Slots?.GetValue(__instance) as Transform[];
            // A bad slot index or an empty slot leaves the native call unchanged.
            if(slots == null || __0 < 0 || __0 >= slots.Length || slots[__0] == null) return;
            var slot = slots[__0]; var child = slot.childCount > 0 ? slot.GetChild(0) : null;
            // If the slot already shows this item with the built model, nothing is rebuilt on
            // repeated calls.
            if(child != null && child.name == __1 && child.Find(ModelName) != null) return;
            var prefab = ObjectDB.instance?.GetItemPrefab(__1); if(prefab == null) return;
            // The prefab's own attach_cook is renamed so that lookups by that name no longer find
            // it during the native call; Cleanup restores the name.
            __state = new State { Previous = prefab.transform.Find("attach_cook") };
            if(__state.Previous != null) __state.Previous.name = "StormbreakerOriginalCookAttachment";
            __state.Source = StormModel.BuildFoundryHeadDisplay(prefab.transform);
            // The existing child is marked so it no longer matches the item name and passes the
            // check above.
            if(child != null && child.name == __1) child.name = "StormbreakerObsoleteHeadDisplay";
            Debug.Log("[REFORGE][FOUNDRY DISPLAY] native slot=" + __0 + " supplied approved axe-head mesh");
        } catch(Exception ex) { Cleanup(__state); __state = null; Debug.LogWarning("[REFORGE][FOUNDRY DISPLAY] preparation failed: " + ex); }
    }
    private static void Cleanup(State state) {
        if(state == null) return;
        // DestroyImmediate removes the temporary model at once rather than at the end of the
        // frame, so the shared prefab is clean before the next call.
        if(state.Source != null) { state.Source.name = "StormbreakerTemporaryCookAttachment"; UnityEngine.Object.DestroyImmediate(state.Source); }
        if(state.Previous != null) state.Previous.name = "attach_cook";
    }
    /// <summary>
    /// This runs after the original whether or not it threw; returning __exception passes any error
    /// on unchanged.
    /// </summary>
    static Exception Finalizer(State __state, Exception __exception) { Cleanup(__state); return __exception; }
    internal sealed class State { internal GameObject Source; internal Transform Previous; }
}
[HarmonyPatch(typeof(CookingStation), "OnHoverFuelSwitch")]
internal static class StormFoundryFuelHover {
    /// <summary>
    /// The trial may replace the native hover text.
    /// </summary>
    static void Postfix(CookingStation __instance, ref string __result) { StormReforgeTrial.PreciseFuelHover(__instance, ref __result); }
}
[HarmonyPatch(typeof(InventoryGui), "CanRepair", new Type[]{typeof(ItemDrop.ItemData)})]
internal static class StormGaldrRepair { static string last; internal static bool Eligible(Player player, ItemDrop.ItemData item) { if(player == null || item?.m_shared == null || !item.m_shared.m_canBeReparied) return false; if(player.NoCostCheat()) return true; CraftingStation st = player.GetCurrentCraftingStation(); return st != null && st.gameObject.name.Replace("(Clone)", "") == "piece_magetable" && st.GetLevel(true) >= 5; } static bool Prefix(ItemDrop.ItemData __0, ref bool __result) { if(StormReforgeTrial.Prefab(__0) != "FIT_Stormcaller") return true; Player player = Player.m_localPlayer; __result = Eligible(player, __0); CraftingStation station = player == null ? null : player.GetCurrentCraftingStation(); string state = "station="+(station==null?"none":station.gameObject.name)+" level="+(station==null?0:station.GetLevel(true))+" required="+5+" eligible="+__result; if(state!=last){last=state;Debug.Log("[REFORGE][REPAIR] "+state);} return false; } }
[HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel", new Type[]{typeof(int)})]
internal static class StormFinalStationLevel { static void Postfix(Recipe __instance, ref int __result) { if(StormReforgeTrial.IsFinalRecipe(__instance)) __result = StormReforgeFoundation.FinalGaldrLevel; } }
[HarmonyPatch(typeof(InventoryGui), "AddRecipeToList", new Type[]{typeof(Player), typeof(Recipe), typeof(ItemDrop.ItemData), typeof(bool)})]
internal static class StormFinalUpgradeRow {
    // Other recipes, or a null item, take the native path. For the final recipe, the row is added
    // only for a quality-7 item bound to this player whose recipe has a resource with
    // m_amountPerLevel 820001; otherwise it is skipped.
    static bool Prefix(Player __0, Recipe __1, ItemDrop.ItemData __2) {
        if(!StormReforgeTrial.IsFinalRecipe(__1) || __2 == null) return true;
        if(__0 != null && __2.m_quality == 7 && ValheimMjolnir.Items.MjolnirItemIdentity.IsBoundTo(__2, __0))
            return __1.m_resources.Any(r => r.m_amountPerLevel == StormReforgeTrial.FinalUpgradeMarker);
        return false;
    }
}
[HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[]{typeof(ItemDrop.ItemData),typeof(int),typeof(bool),typeof(float),typeof(int),typeof(bool)})]
internal static class StormFinalLevelTooltip { static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result) {
    if(StormReforgeTrial.Prefab(__0) != "FIT_Stormcaller") return;
    // A quality argument of 0 or less falls back to the item's own quality.
    int q = __1 > 0 ? __1 : __0.m_quality;
    // The pattern matches a quality label followed by a lone 7 or 8. With q of 8 or more the digit
    // becomes 2, so "Quality: 8" becomes "Quality: 2"; with q 7, the whole match, label included,
    // is removed.
    __result = System.Text.RegularExpressions.Regex.Replace(__result, @"(?im)(\$item_quality|\bQuality\b)([^\r\n0-9]*)([78])(?=\D|$)", m => q >= 8 ? m.Groups[1].Value + m.Groups[2].Value + "2" : "");
    // This extra line appears only at quality 8 or above.
    if(q >= 8) __result += "\n<color=orange>Stormcaller 2</color>";
}}
