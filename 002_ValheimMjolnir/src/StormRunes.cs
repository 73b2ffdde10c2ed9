/*
 * The hammer's storm tier shown on its models and icons. Apply tints every hammer mesh under a
 * model, a visual or a player with the colour of the item's tier (quality clamped to 1-6).
 * TierIcon recolours the runes of an icon for a tier through the reactive icon's runic variant,
 * once per icon and tier, so repeated calls hand back the same sprite.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Presentation;

internal static class StormRunes
{
    private static readonly Color Dim = new Color(.1f, .3f, .85f), Bright = new Color(.8f, .95f, 1f);
    private static readonly Dictionary<(Sprite, int), Sprite> Icons = new Dictionary<(Sprite, int), Sprite>();

    private static Color TierColor(int tier) => Color.Lerp(Dim, Bright, (Mathf.Clamp(tier, 1, 6) - 1) / 5f);

    /// <summary>
    /// Only meshes of the mod's own models are tinted, so a player's body or a donor model keeps
    /// its colours.
    /// </summary>
    internal static void Apply(Component? root, ItemDrop.ItemData? item)
    {
        if (root == null || !root || item == null) return;
        Color color = TierColor(item.m_quality);
        foreach (var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null || !filter.sharedMesh.name.StartsWith("Jalledex_Mjolnir")) continue;
            var renderer = filter.GetComponent<Renderer>();
            if (renderer == null) continue;
            var material = renderer.material;
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", color);
        }
    }

    internal static Sprite TierIcon(Sprite source, int tier)
    {
        if (source == null || !source || source.texture == null) return source;
        tier = Mathf.Clamp(tier, 1, 6);
        if (Icons.TryGetValue((source, tier), out var cached) && cached != null) return cached;
        Color color = TierColor(tier);
        var texture = MjolnirReactiveIconPresenter.CreateRunicVariant(source.texture,
            Color.Lerp(color, Color.white, .7f), color, Color.Lerp(color, Color.black, .4f));
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f), 100f);
        sprite.name = source.name + "_Tier" + tier;
        Icons[(source, tier)] = sprite;
        return sprite;
    }
}
