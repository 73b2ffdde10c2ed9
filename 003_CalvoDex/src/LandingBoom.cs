using CalvoDex.NorseFx;
using UnityEngine;

namespace CalvoDex;

/// <summary>
/// The Lightning landing boom: the landing effect tinted by ColorHex, with its light flash and the
/// impact sound.
/// </summary>
internal static class LandingBoom
{
    internal static void Spawn(Vector3 position, float fallHeight)
    {
        if (fallHeight < CalvoDexPlugin.LandingHeight.Value)
            return;
        ElementFx.SpawnLanding(Element.Lightning, position, CalvoDexPlugin.Duration.Value,
            CalvoDexPlugin.LandingRadius.Value, CalvoDexPlugin.ParseColor(CalvoDexPlugin.ColorHex.Value));
        PlayImpactSound(position);
    }

    /// <summary>
    /// Silent when the bundle or its sound is missing.
    /// </summary>
    internal static void PlayImpactSound(Vector3 position)
    {
        AudioClip clip = NorseFxResolver.GetClip(NorseFxCatalog.ImpactSound);
        if (clip != null)
            AudioSource.PlayClipAtPoint(clip, position);
    }
}
