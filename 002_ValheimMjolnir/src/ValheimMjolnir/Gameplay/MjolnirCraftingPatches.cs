/*
 * Disables the craft button for the Mjolnir recipe while MjolnirActiveRegistry reports an active
 * id, unless StormCraftSelection.UpgradeOf finds an upgrade for the current selection. Runs as a
 * postfix on InventoryGui.UpdateRecipe. The selected entry is read from a private field, and its
 * Recipe member is found by name as either a property or a field, with the lookup cached per
 * runtime type. Any piece that is missing returns early and leaves the button as the game set it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimMjolnir.Gameplay
{
    [HarmonyPatch]
    internal static class MjolnirCraftingPatches
    {
        private static readonly FieldInfo SelectedRecipeField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        /// <summary>
        /// Cache key; the property and field below belong to this type and are resolved again when
        /// it changes.
        /// </summary>
        private static Type recipeMemberType;
        private static PropertyInfo recipeProperty;
        private static FieldInfo recipeField;

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
        [HarmonyPostfix]
        private static void DisableDuplicateCrafting(InventoryGui __instance)
        {
            if (SelectedRecipeField == null)
            {
                return;
            }

            // Null when no recipe is selected.
            var pair = SelectedRecipeField.GetValue(__instance);
            if (pair == null)
            {
                return;
            }

            var recipe = ReadRecipe(pair);
            if (recipe == null || recipe.m_item == null)
            {
                return;
            }

            // Matches the GameObject name of the crafted item's prefab against two names, using
            // ordinal comparison.
            var itemPrefab = recipe.m_item.gameObject.name;
            if (!string.Equals(itemPrefab, "FIT_Mjolnir", StringComparison.Ordinal)
                && !string.Equals(itemPrefab, "$item_jalledex_mjolnir", StringComparison.Ordinal))
            {
                return;
            }

            // Nothing changes when the registry is missing, no hammer is active, or the button is
            // missing.
            if (MjolnirActiveRegistry.Current?.ActiveId != null && __instance.m_craftButton != null
                && StormCraftSelection.UpgradeOf(__instance) == null)
            {
                // Keep the row visible but make the unique craft impossible while a hammer is active;
                // upgrading the active hammer stays possible.
                __instance.m_craftButton.interactable = false;
            }
        }

        /// <summary>
        /// Prefers a Recipe property and looks for a field only when there is none; returns null
        /// when neither exists or the value is not a Recipe.
        /// </summary>
        private static Recipe ReadRecipe(object selectedRecipePair)
        {
            var type = selectedRecipePair.GetType();
            // Resolving again only on a type change lets repeated UI updates reuse the lookup.
            if (type != recipeMemberType)
            {
                recipeMemberType = type;
                recipeProperty = AccessTools.Property(type, "Recipe");
                recipeField = recipeProperty == null ? AccessTools.Field(type, "Recipe") : null;
            }

            if (recipeProperty != null)
            {
                return recipeProperty.GetValue(selectedRecipePair) as Recipe;
            }

            return recipeField?.GetValue(selectedRecipePair) as Recipe;
        }
    }
}
