/*
 * Spawns the visuals for a landing at a point. Nothing is spawned without a graphics device or
 * while the plugin is disabled. Lightning may show both the boom and the thunder, each behind its
 * own toggle. Other elements show the tinted element landing effect and the impact sound, and only
 * when boom is on and the element is implemented.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace CalvoDex;

/// <summary>
/// Efeito do pouso da queda do player. Boom por elemento escolhido, no ponto do pouso.
/// </summary>
internal static class LandingEffects
{
    internal static void Spawn(Element element, Vector3 position, float fallHeight)
    {
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            return;

        if (!CalvoDexPlugin.Enabled.Value)
            return;

        try
        {
            // Lightning returns here, before the Implemented check below, so that check never
            // gates it.
            if (element == Element.Lightning)
            {
                if (CalvoDexPlugin.LandingBoom.Value)
                    LandingBoom.Spawn(position, fallHeight);

                if (CalvoDexPlugin.LandingThunder.Value)
                    LandingThunder.Spawn(position, fallHeight);

                return;
            }

            if (!CalvoDexPlugin.LandingBoom.Value)
                return;

            var def = ElementRegistry.Get(element);
            if (!def.Implemented)
                return;

            ElementFx.SpawnLanding(element, position, CalvoDexPlugin.Duration.Value,
                CalvoDexPlugin.LandingRadius.Value, def.Tint);
            // The sound plays only after the effect spawned without throwing.
            LandingBoom.PlayImpactSound(position);
        }
        catch (System.Exception e)
        {
            CalvoDexPlugin.Log?.LogWarning($"Landing effect failed: {e.Message}");
        }
    }
}
