/*
 * Hooks Jotunn's items-registered event to rewrite one item's crafting recipe and to replace its
 * localized description. Apply first adds English and French text for the description token. It
 * then finds the item and its recipe in ObjectDB, resolves the Black Forge station, and builds the
 * new ingredient list from a fixed table of prefab names and amounts. Each stage stops early when
 * a lookup fails. A missing station or ingredient disables the recipe, while a missing item,
 * recipe or ObjectDB leaves it as it was. Register and Unregister only manage the subscription, so
 * the override runs every time Jotunn raises the event.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace CalvoDex;

/// <summary>
/// Replaces the Jalledex_Mjolnir_Item recipe with a Black Forge (level 6) recipe and overrides
/// the item description with English and French text.
/// </summary>
internal static class MjolnirRecipeOverride
{
    private const string MjolnirPrefab = "Jalledex_Mjolnir_Item";

    private const string RecipeName = "Recipe_Jalledex_Mjolnir_Item";
    private const string BlackForgePrefab = "blackforge";

    /// <summary>
    /// Assigned to m_minStationLevel, so the forge must be upgraded to this level before the item
    /// can be crafted.
    /// </summary>
    private const int MinStationLevel = 6;

    private const string DescriptionToken = "$item_jalledex_mjolnir_description";

    private const string DescriptionEnglish =
        "Forged by the dwarven brothers Brokkr and Sindri, its short haft still bears the "
        + "mark of Loki's meddling. Mjölnir returns to Thor's hand, carries the storm, and "
        + "guards Asgard and Midgard alike. In Valheim the old tales hold true: whosoever "
        + "proves worthy may lift it, yet the hammer weighs dignity, not strength. Deeds, "
        + "not boasts, wake its deeper thunder.";

    private const string DescriptionFrench =
        "Forgée par les frères nains Brokkr et Sindri, sa poignée courte garde la marque de "
        + "la ruse de Loki. Mjölnir revient dans la main de Thor, porte l'orage et veille sur "
        + "Asgard comme sur Midgard. Ici, les vieilles légendes disent vrai : quiconque se "
        + "montre digne peut la soulever, car le marteau pèse la dignité, non la force. Les "
        + "actes, non les serments, éveillent son tonnerre.";

    /// <summary>
    /// Array order becomes the order of the recipe's resource array. No entry passes a third
    /// argument, so every AmountPerLevel is 0.
    /// </summary>
    private static readonly RequirementSpec[] Requirements =
    [
        new("FlametalNew", 30),
        new("CelestialFeather", 10),
        new("MoltenCore", 10),
        new("ProustitePowder", 10),
        new("FrostCore", 10),
        new("NornThread", 10),
        new("OrbThunderBlood", 10),
        new("Thunderstone", 20),
        new("YggdrasilWood", 30),
        new("Eitr", 20),
        new("Carapace", 20),
        new("Gold", 20),
        new("StaffLightning", 1),
    ];

    internal static void Register()
    {
        // Remove first so repeated registration never subscribes twice.
        ItemManager.OnItemsRegistered -= Apply;
        ItemManager.OnItemsRegistered += Apply;
    }

    internal static void Unregister()
    {
        ItemManager.OnItemsRegistered -= Apply;
    }

    /// <summary>
    /// The description is applied outside the recipe's try block, so a recipe failure never
    /// prevents the text override. ApplyDescription catches its own errors.
    /// </summary>
    private static void Apply()
    {
        ApplyDescription();

        try
        {
            ApplyInternal();
        }
        catch (Exception ex)
        {
            // Never let a recipe failure abort the game's prefab setup for the other items.
            CalvoDexPlugin.Log.LogError("Mjolnir recipe override failed: " + ex);
        }
    }

    private static void ApplyDescription()
    {
        try
        {
            var localization = LocalizationManager.Instance.GetLocalization();
            var language = "English";
            // AddTranslation takes the language by ref, which is why a local variable is
            // reassigned between the two calls instead of passing literals.
            localization.AddTranslation(ref language, DescriptionToken, DescriptionEnglish);
            language = "French";
            localization.AddTranslation(ref language, DescriptionToken, DescriptionFrench);
        }
        catch (Exception ex)
        {
            CalvoDexPlugin.Log.LogWarning(
                "Mjolnir description override failed; keeping the bundled text: " + ex.Message);
        }
    }

    private static void ApplyInternal()
    {
        var db = ObjectDB.instance;

        // Returns without logging, so an event raised before ObjectDB exists changes nothing.
        if (db == null)
        {
            return;
        }

        GameObject mjolnirPrefab = db.GetItemPrefab(MjolnirPrefab);
        ItemDrop itemDrop = mjolnirPrefab != null ? mjolnirPrefab.GetComponent<ItemDrop>() : null;

        if (itemDrop == null || itemDrop.m_itemData == null)
        {
            CalvoDexPlugin.Log.LogDebug("Mjolnir item is not registered; recipe override skipped.");
            return;
        }

        // Fall back to the recipe name when the item lookup finds nothing.
        Recipe recipe = db.GetRecipe(itemDrop.m_itemData);

        // The linear scan returns the first recipe whose name matches exactly. Null entries are
        // skipped.
        if (recipe == null)
        {
            foreach (Recipe candidate in db.m_recipes)
            {
                if (candidate != null && candidate.name == RecipeName)
                {
                    recipe = candidate;
                    break;
                }
            }
        }

        if (recipe == null)
        {
            CalvoDexPlugin.Log.LogWarning("Mjolnir recipe not found; recipe override skipped.");
            return;
        }

        CraftingStation station = FindBlackForge(db);

        // The recipe is disabled so the item cannot be crafted with its unmodified station and
        // ingredients.
        if (station == null)
        {
            recipe.m_enabled = false;
            CalvoDexPlugin.Log.LogError(
                "Black Forge station not found; Mjolnir recipe disabled.");
            return;
        }

        // TryBuildRequirements has already logged which prefabs were missing, so only the disable
        // happens here.
        if (!TryBuildRequirements(db, out Piece.Requirement[] replacementRequirements))
        {
            recipe.m_enabled = false;
            return;
        }

        // All fields are assigned only after every lookup has succeeded, so the recipe is never
        // left half-modified. The repair station is set too, so repairs also need the Black Forge.
        recipe.m_craftingStation = station;
        recipe.m_repairStation = station;
        recipe.m_minStationLevel = MinStationLevel;
        recipe.m_resources = replacementRequirements;
        // False means every listed ingredient is needed, not just any one of them.
        recipe.m_requireOnlyOneIngredient = false;

        CalvoDexPlugin.Log.LogInfo(
            string.Concat(
                "Mjolnir recipe overridden: blackforge level ",
                MinStationLevel.ToString(),
                ", ",
                replacementRequirements.Length.ToString(),
                " requirements."));
    }

    /// <summary>
    /// Scans every recipe's crafting station and returns the first one named blackforge. Otherwise
    /// it falls back to the ZNetScene prefab's component. Returns null when neither source has it
    /// or ZNetScene has no instance.
    /// </summary>
    private static CraftingStation FindBlackForge(ObjectDB db)
    {
        // Prefer the instance the vanilla recipes already resolved to.
        foreach (var candidate in db.m_recipes)
        {
            CraftingStation candidateStation = candidate != null ? candidate.m_craftingStation : null;

            if (candidateStation != null && candidateStation.name == BlackForgePrefab)
            {
                return candidateStation;
            }
        }

        ZNetScene scene = ZNetScene.instance;

        if (scene == null)
        {
            return null;
        }

        GameObject stationPrefab = scene.GetPrefab(BlackForgePrefab);
        return stationPrefab != null ? stationPrefab.GetComponent<CraftingStation>() : null;
    }

    /// <summary>
    /// Resolves every spec before deciding, so one log line names all missing prefabs. For example,
    /// if Thunderstone and Eitr are absent, the log lists "Thunderstone, Eitr", requirements is
    /// null and the method returns false.
    /// </summary>
    private static bool TryBuildRequirements(
        ObjectDB db,
        out Piece.Requirement[] requirements)
    {
        List<Piece.Requirement> replacementRequirements =
            new List<Piece.Requirement>(Requirements.Length);
        // Allocated only on the first miss. Null after the loop means every prefab resolved.
        List<string> missingPrefabs = null;

        foreach (RequirementSpec spec in Requirements)
        {
            GameObject prefab = db.GetItemPrefab(spec.Prefab);
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;

            if (itemDrop == null)
            {
                if (missingPrefabs == null)
                {
                    missingPrefabs = new List<string>();
                }

                missingPrefabs.Add(spec.Prefab);
                continue;
            }

            replacementRequirements.Add(new Piece.Requirement
            {
                m_resItem = itemDrop,
                m_amount = spec.Amount,
                m_amountPerLevel = spec.AmountPerLevel,
                m_recover = true,
            });
        }

        if (missingPrefabs != null)
        {
            requirements = null;
            CalvoDexPlugin.Log.LogError(
                "Mjolnir recipe disabled; missing item prefabs: "
                + string.Join(", ", missingPrefabs));
            return false;
        }

        requirements = replacementRequirements.ToArray();
        return true;
    }

    /// <summary>
    /// Immutable row of the requirement table. AmountPerLevel is copied into m_amountPerLevel
    /// unchanged.
    /// </summary>
    private readonly struct RequirementSpec
    {
        internal readonly string Prefab;
        internal readonly int Amount;
        internal readonly int AmountPerLevel;

        internal RequirementSpec(string prefab, int amount, int amountPerLevel = 0)
        {
            Prefab = prefab;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
        }
    }
}
