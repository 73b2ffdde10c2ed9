/*
 * Shared state readable from outside the effect class: the map icon and whether effect materials
 * could be created.
 */
using UnityEngine;
namespace ValheimMjolnir.Presentation;

internal static partial class MjolnirEffects
{
    internal static Sprite MapIcon { get; set; }

    /// <summary>
    /// Set false only by CreateMaterial when neither a donor nor a built-in shader was found.
    /// </summary>
    internal static bool MaterialsAvailable { get; private set; } = true;
}
