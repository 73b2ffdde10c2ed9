/*
 * Two Harmony postfixes give the settings menu the mouse and input while it is visible: one frees
 * the cursor after the camera's capture decision, the other makes Player.TakeInput report false.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimMjolnir.UI;

// GameCamera re-decides mouse capture every frame, so a one-time unlock would
// be replaced by a locked, hidden cursor.  Restore the cursor after that
// decision, but only while the settings menu is visible.
[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class MjolnirSettingsCursorPatch
{
    [HarmonyPostfix]
    private static void KeepCursorUnlockedWhileMenuIsOpen()
    {
        if (MjolnirSettingsMenu.IsVisible) MjolnirSettingsMenu.ForceCursorAvailable();
    }
}

// While the settings menu is visible, Player.TakeInput reports false so the
// player's keyboard and controller input does not reach the character.
[HarmonyPatch]
internal static class MjolnirSettingsHotbarInputPatch
{
    /// <summary>
    /// Looked up by name; Prepare returns false when it is not found, so Harmony skips this patch
    /// instead of failing.
    /// </summary>
    private static readonly MethodInfo PlayerTakeInput = AccessTools.Method(typeof(Player), "TakeInput");
    private static bool Prepare() => PlayerTakeInput != null;
    private static MethodInfo TargetMethod() => PlayerTakeInput;

    [HarmonyPostfix]
    private static void BlockHotbarWhileMenuIsOpen(ref bool __result)
    {
        if (MjolnirSettingsMenu.IsVisible) __result = false;
    }
}
