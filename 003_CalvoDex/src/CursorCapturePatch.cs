using HarmonyLib;
using UnityEngine;

namespace CalvoDex;

/// <summary>
/// GameCamera decides mouse capture every frame; while the element menu is open the cursor is
/// freed again after that decision.
/// </summary>
[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class CursorCapturePatch
{
    private static void Postfix()
    {
        if (!ElementSelectorUi.IsMenuVisible)
            return;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }
}
