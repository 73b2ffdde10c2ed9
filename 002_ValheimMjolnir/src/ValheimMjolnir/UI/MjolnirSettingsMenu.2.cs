/*
 * Harmony postfixes that hold the game still while the settings menu is open. After the camera
 * updates mouse capture, the cursor is made available again. PlayerController and Player input
 * checks return false, so movement and hotbar input are ignored. The hotbar target is found by
 * reflection.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace ValheimMjolnir.UI
{
    /// <summary>Keeps the cursor available while the settings menu is open.</summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    internal static class MjolnirSettingsCursorPatch
    {
        [HarmonyPostfix]
        private static void KeepCursorUnlockedWhileMenuIsOpen()
        {
            if (MjolnirSettingsMenu.IsVisible)
                MjolnirSettingsMenu.ForceCursorAvailable();
        }
    }

    /// <summary>Stops player movement input while the settings menu is open.</summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput", new Type[] { typeof(bool) })]
    internal static class MjolnirSettingsPlayerInputPatch
    {
        [HarmonyPostfix]
        private static void BlockPlayerInputWhileMenuIsOpen(ref bool __result)
        {
            if (MjolnirSettingsMenu.IsVisible)
                __result = false;
        }
    }

    /// <summary>Stops hotbar input while the settings menu is open.</summary>
    [HarmonyPatch]
    internal static class MjolnirSettingsHotbarInputPatch
    {
        private static readonly MethodInfo PlayerTakeInput =
            AccessTools.Method(typeof(Player), "TakeInput");

        /// <summary>
        /// If Player.TakeInput is not found, Harmony skips this patch and never applies it.
        /// </summary>
        private static bool Prepare()
        {
            return PlayerTakeInput != null;
        }

        private static MethodInfo TargetMethod()
        {
            return PlayerTakeInput;
        }

        [HarmonyPostfix]
        private static void BlockHotbarWhileMenuIsOpen(ref bool __result)
        {
            if (MjolnirSettingsMenu.IsVisible)
                __result = false;
        }
    }
}
