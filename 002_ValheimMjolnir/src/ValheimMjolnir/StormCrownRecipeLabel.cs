/*
 * Overrides the crafting panel's labels and icons after each recipe refresh, but only for the
 * final reforge recipe. A fresh craft shows "Stormcaller" with the tier 7 icon. An upgrade of an
 * existing Stormbreaker shows "Stormcaller 2" with quality 2, the tier 7 icon for the current item
 * and the tier 8 icon for the result.
 */
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;
using ValheimMjolnir.Items;
namespace ValheimMjolnir;
[HarmonyPatch(typeof(InventoryGui), "UpdateRecipe", new[] { typeof(Player), typeof(float) })]
internal static class StormCrownRecipeLabel
{
    // UpdateRecipe runs over and over while the panel is open, so this flag keeps a repeating
    // failure to one log warning instead of one every frame.
    private static bool warned;
    private static void Text(InventoryGui g, string field, string value)
    {
        // Looks up the panel field by name through reflection. If the field is missing or is not a
        // TextMeshPro text, the write is skipped without an error.
        if (AccessTools.Field(typeof(InventoryGui), field)?.GetValue(g) is TMPro.TMP_Text text) text.text = value;
    }
    private static void Icon(InventoryGui g, string field, int quality)
    {
        if (AccessTools.Field(typeof(InventoryGui), field)?.GetValue(g) is UnityEngine.UI.Image image) image.sprite = StormForgeConversion.CrownIcon(quality);
    }
    [UsedImplicitly]
    private static void Postfix(InventoryGui __instance)
    {
        try
        {
            Recipe recipe = StormCraftSelection.RecipeOf(__instance);
            if (!StormReforgeTrial.IsFinalRecipe(recipe)) return;
            var upgrade = StormCraftSelection.UpgradeOf(__instance);
            // No upgrade item means the recipe crafts a new weapon, so the quality line is blanked
            // and the icon for tier 7 is shown.
            if (upgrade == null) { Text(__instance, "m_recipeName", "Stormcaller"); Text(__instance, "m_qualityLevel", ""); Icon(__instance, "m_recipeIcon", 7); return; }
            // If the upgrade target is not a Stormbreaker, the game's own labels are left
            // unchanged.
            if (!StormRecallMemory.IsStormbreaker(upgrade)) return;
            Text(__instance, "m_recipeName", "Stormcaller 2"); Text(__instance, "m_upgradeItemQuality", ""); Text(__instance, "m_upgradeItemNextQuality", "2"); Text(__instance, "m_qualityLevel", "2"); Icon(__instance, "m_upgradeItemIcon", 7); Icon(__instance, "m_recipeIcon", 8);
        }
        catch (System.Exception ex) { if (!warned) { warned = true; UnityEngine.Debug.LogWarning("[CROWN][RECIPE] " + ex.Message); } }
    }
}
