/*
 * Decides whether a collider hit is foliage to pass through. It checks layer and ownership flags
 * first, then looks for case-insensitive substrings from two name lists.
 */
using System;

namespace ValheimMjolnir.Core.Gameplay;

public static class FoliageCollisionPolicy
{
    private static readonly string[] FoliagePartNames =
    {
        "leaf",
        "leaves",
        "foliage",
        "canopy",
        "needle",
    };

    private static readonly string[] VegetationNames =
    {
        "bush",
        "shrub",
        "fern",
        "grass",
        "heath",
        "sapling",
        "seedling",
        "reed",
        "vass",
        "groundcover",
        "ground_cover",
        "vine",
        "flax",
        "barley",
    };

    /// <summary>
    /// The order of checks matters. A view-block layer is ignored even when it has a solid owner. A
    /// solid owner then always counts as a hit. Foliage words are checked against the collider name
    /// and the hierarchy name, but vegetation words only against the hierarchy name.
    /// </summary>
    public static bool ShouldIgnore(
        string? colliderName,
        string? hierarchyName,
        bool isViewBlockLayer,
        bool isPlantOrPickable,
        bool hasSolidOwner)
    {
        if (isViewBlockLayer)
            return true;
        if (hasSolidOwner)
            return false;
        if (ContainsAny(colliderName, FoliagePartNames) || ContainsAny(hierarchyName, FoliagePartNames))
            return true;

        return isPlantOrPickable || ContainsAny(hierarchyName, VegetationNames);
    }

    private static bool ContainsAny(string? value, string[] candidates)
    {
        // A null or empty name never matches, so that name alone cannot make a collider ignorable.
        if (string.IsNullOrEmpty(value))
            return false;

        for (int i = 0; i < candidates.Length; i++)
        {
            // This matches a part of the name, not the whole name, so "OakLeaf_01" matches "leaf".
            if (value.IndexOf(candidates[i], StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }

        return false;
    }
}
