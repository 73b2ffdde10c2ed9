using HarmonyLib;

namespace CalvoDex;

/// <summary>
/// While the element menu is open the player controller takes no input, so the mouse moves the
/// cursor instead of the camera and the character stands still.
/// </summary>
[HarmonyPatch(typeof(PlayerController), "TakeInput", new[] { typeof(bool) })]
internal static class CameraLookPatch
{
    private static void Postfix(ref bool __result)
    {
        if (ElementSelectorUi.IsMenuVisible)
            __result = false;
    }
}
