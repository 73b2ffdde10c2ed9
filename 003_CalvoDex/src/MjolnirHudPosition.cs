/*
 * Repositions Mjolnir's ability HUD through a postfix on its panel-position method, which is
 * located by type name at runtime. The postfix overwrites the computed left and top values so the
 * panel sits a configured distance from the right and bottom screen edges. Margins come from
 * CalvoDexPlugin config, default to 12 and 24 px, and are clamped to 0–200. If the method is not
 * found, the patch is skipped with a warning.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CalvoDex;

/// <summary>
/// Mjolnir anchors its ability HUD with
/// left = Screen.width - panel.width - 12. This postfix replaces both
/// anchors with Obdator margins. Defaults are 12 px from the right edge and
/// 24 px from the bottom edge.
/// </summary>
internal static class MjolnirHudPosition
{
    private const string PresenterTypeName =
        "ValheimMjolnir.Presentation.MjolnirAbilityHudPresenter";

    private const string MethodName = "ResolvePanelPosition";

    // Must match MjolnirAbilityHudPresenter.PanelWidth (250).
    private const float PanelWidth = 250f;

    private const float DefaultRightMargin = 12f;
    private const float DefaultBottomMargin = 24f;

    internal static void Apply(Harmony harmony)
    {
        try
        {
            var presenterType = AccessTools.TypeByName(PresenterTypeName);
            var method = presenterType is null
                ? null
                : AccessTools.Method(presenterType, MethodName);

            if (method is null)
            {
                CalvoDexPlugin.Log.LogWarning(
                    "Mjolnir HUD position patch skipped: " +
                    "ValheimMjolnir.Presentation.MjolnirAbilityHudPresenter.ResolvePanelPosition not found.");
                return;
            }

            harmony.Patch(
                method,
                postfix: new HarmonyMethod(typeof(MjolnirHudPosition), nameof(Postfix)));

            CalvoDexPlugin.Log.LogInfo(
                $"Mjolnir HUD anchored bottom-right: right margin {RightMargin()} px, " +
                $"bottom margin {BottomMargin()} px (Obdator config).");
        }
        catch (Exception e)
        {
            CalvoDexPlugin.Log.LogError(
                "Could not patch Mjolnir HUD position: " + e);
        }
    }

    private static float RightMargin()
    {
        // A null config entry falls back to the default; an out-of-range value such as 500 becomes
        // 200.
        return Mathf.Clamp(CalvoDexPlugin.MjolnirHudRightMargin?.Value ?? DefaultRightMargin, 0f, 200f);
    }

    private static float BottomMargin()
    {
        return Mathf.Clamp(CalvoDexPlugin.MjolnirHudBottomMargin?.Value ?? DefaultBottomMargin, 0f, 200f);
    }

    /// <summary>
    /// Harmony binds height, left and top by name to the patched method's parameters, so those
    /// names must match.
    /// </summary>
    private static void Postfix(float height, ref float left, ref float top)
    {
        var rightMargin = RightMargin();
        var bottomMargin = BottomMargin();

        // Example: width 1920 and margin 12 give left 1658. The upper bound keeps the panel on
        // screen, and on a screen narrower than 250 px left becomes 0.
        left = Mathf.Clamp(
            Screen.width - PanelWidth - rightMargin,
            0f,
            Mathf.Max(0f, Screen.width - PanelWidth));

        // Example: height 1080, panel height 100 and margin 24 give top 956, clamped the same way
        // as left.
        top = Mathf.Clamp(
            Screen.height - height - bottomMargin,
            0f,
            Mathf.Max(0f, Screen.height - height));
    }
}
