/*
 * Handles the thunder part of a high fall: a shared threshold test, the lightning visual, and area
 * damage. Spawn and Damage each re-check their toggles and the threshold themselves, so callers
 * need not pre-check. Spawn uses the general radius, height and colour settings, while Damage uses
 * the dedicated thunder radius.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace CalvoDex;

/// <summary>
/// Queda alta com Thunder equipado: trovao e dano em area no ponto do pouso.
/// Usa ElementFx.Spawn direto.
/// </summary>
internal static class LandingThunder
{
    /// <summary>
    /// The threshold is never below the landing height. For example, thunder 5 and landing 8 give
    /// 8, and a fall of exactly 8 passes because the comparison is &gt;=.
    /// </summary>
    internal static bool IsAboveThreshold(float fallHeight)
    {
        var threshold = Mathf.Max(CalvoDexPlugin.LandingThunderHeight.Value,
            CalvoDexPlugin.LandingHeight.Value);
        return fallHeight >= threshold;
    }

    internal static void Spawn(Vector3 position, float fallHeight)
    {
        // Skipped on a device with no graphics, where no visual can be drawn.
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            return;

        if (!CalvoDexPlugin.Enabled.Value || !CalvoDexPlugin.LandingThunder.Value)
            return;

        if (!IsAboveThreshold(fallHeight))
            return;

        try
        {
            ElementFx.Spawn(Element.Lightning, position, CalvoDexPlugin.Duration.Value,
                CalvoDexPlugin.Radius.Value, CalvoDexPlugin.Height.Value,
                CalvoDexPlugin.ParseColor(CalvoDexPlugin.ColorHex.Value));
        }
        catch (System.Exception e)
        {
            CalvoDexPlugin.Log?.LogWarning($"Landing thunder VFX failed: {e.Message}");
        }
    }

    internal static void Damage(Player player, Vector3 position, float fallHeight)
    {
        if (player == null)
            return;

        // Damage also requires the global Damage toggle, in addition to the thunder toggle.
        if (!CalvoDexPlugin.Enabled.Value || !CalvoDexPlugin.LandingThunder.Value
            || !CalvoDexPlugin.Damage.Value)
            return;

        if (!IsAboveThreshold(fallHeight))
            return;

        try
        {
            CalvoDexPlugin.DamageEnemiesAt(player, position,
                CalvoDexPlugin.LandingThunderRadius.Value, Element.Lightning);
        }
        catch (System.Exception e)
        {
            CalvoDexPlugin.Log?.LogWarning($"Landing thunder damage failed: {e.Message}");
        }
    }
}
