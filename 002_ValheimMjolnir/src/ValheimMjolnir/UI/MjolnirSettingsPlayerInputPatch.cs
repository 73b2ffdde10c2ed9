/*
 * Harmony postfix on PlayerController.TakeInput that forces its result to false whenever the
 * settings menu is visible.
 */
using HarmonyLib;

namespace ValheimMjolnir.UI
{
    // The settings dialog is modal while open; player input is swallowed
    // until it closes.
    [HarmonyPatch(typeof(PlayerController), "TakeInput", new[] { typeof(bool) })]
    internal static class MjolnirSettingsPlayerInputPatch
    {
        [HarmonyPostfix]
        private static void BlockPlayerInputWhileMenuIsOpen(ref bool __result)
        {
            if (MjolnirSettingsMenu.IsVisible)
            {
                // Runs after the game's own method, so this overrides whatever it returned.
                __result = false;
            }
        }
    }
}
