using System;
using UnityEngine;

namespace CalvoDex;

/// <summary>
/// The element classes in <see cref="Element"/> order, and the one currently selected.
/// </summary>
internal static class ElementRegistry
{
    internal static readonly ElementDef[] All =
    {
        new(Element.Lightning, "Lightning", "Foudre", new Color(0.35f, 0.75f, 1f), ElementDamage.Lightning, 1f),
        new(Element.Rock, "Rock", "Roche", new Color(0.6f, 0.5f, 0.38f), ElementDamage.Blunt, 1.5f),
        new(Element.Fire, "Fire", "Feu", new Color(1f, 0.45f, 0.1f), ElementDamage.Fire, 1f),
        new(Element.Poison, "Poison", "Poison", new Color(0.45f, 0.85f, 0.2f), ElementDamage.Poison, 1f),
        new(Element.Ice, "Ice", "Glace", new Color(0.7f, 0.9f, 1f), ElementDamage.Frost, 1f),
    };

    /// <summary>
    /// Set from the SelectedElement config entry at load, on its change and on hot reload.
    /// </summary>
    internal static Element Current { get; set; } = Element.Lightning;

    internal static ElementDef Get(Element element)
    {
        return All[(int)element];
    }

    /// <summary>
    /// Accepts the config name ("Foudre") or the element name ("Lightning"), ignoring case. Any
    /// other value gives Lightning, the config's default.
    /// </summary>
    internal static Element Parse(string value)
    {
        string trimmed = (value ?? string.Empty).Trim();
        foreach (ElementDef def in All)
        {
            if (string.Equals(trimmed, def.ConfigName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, def.Id.ToString(), StringComparison.OrdinalIgnoreCase))
                return def.Id;
        }
        return Element.Lightning;
    }
}
