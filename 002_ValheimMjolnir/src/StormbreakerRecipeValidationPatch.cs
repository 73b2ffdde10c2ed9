/*
 * For the hammer's 18-entry recipe, the requirement check sees only entries whose GetAmount at the
 * checked quality is positive, and the full array is put back afterward even if the check throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

// While the requirement check runs, only the requirements that apply at the checked quality are kept.
[HarmonyPatch]
internal static class StormbreakerRecipeValidationPatch
{
    static IEnumerable<MethodBase> TargetMethods() => typeof(Player).GetMethods(
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
        .Where(m => m.Name == "HaveRequirements" && m.GetParameters().Any(p => p.ParameterType == typeof(Recipe)) &&
            m.GetParameters().Any(p => p.ParameterType == typeof(int))).Cast<MethodBase>();

    static void Prefix(MethodBase __originalMethod, object[] __args, ref Piece.Requirement[] __state)
    {
        var recipe = __args.OfType<Recipe>().FirstOrDefault();
        if (recipe == null || recipe.m_item == null || recipe.m_item.m_itemData.m_shared.m_name != "$item_jalledex_mjolnir" ||
            recipe.m_resources == null || recipe.m_resources.Length != 18) return;
        var parameters = __originalMethod.GetParameters();
        // Prefers an int parameter named like quality, and otherwise the first int.
        int index = Array.FindIndex(parameters, p => p.ParameterType == typeof(int) && p.Name.IndexOf("quality", StringComparison.OrdinalIgnoreCase) >= 0);
        if (index < 0) index = Array.FindIndex(parameters, p => p.ParameterType == typeof(int));
        int quality = (int)__args[index];
        __state = recipe.m_resources;
        // Quality 0 is checked as level 1, and null entries are dropped.
        recipe.m_resources = __state.Where(r => r != null && r.GetAmount(Math.Max(1, quality)) > 0).ToArray();
    }

    static Exception Finalizer(object[] __args, Piece.Requirement[] __state, Exception __exception)
    {
        // A null state means the recipe was left untouched.
        if (__state != null)
        {
            var recipe = __args.OfType<Recipe>().FirstOrDefault();
            if (recipe != null) recipe.m_resources = __state;
        }
        return __exception;
    }
}
