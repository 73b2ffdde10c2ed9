using UnityEngine;

namespace CalvoDex;

/// <summary>
/// The element class menu: MenuKey opens and closes it, and a click on an element stores it in
/// SelectedElement, whose change handler makes it current. While it is open the cursor is free
/// and the camera does not follow the mouse (CursorCapturePatch, CameraLookPatch).
/// </summary>
internal sealed class ElementSelectorUi : MonoBehaviour
{
    private const float Width = 220f;
    private const float RowHeight = 30f;

    internal static bool IsMenuVisible { get; private set; }

    private void Update()
    {
        // The menu needs a live local player; it closes when there is none.
        if (IsMenuVisible && Player.m_localPlayer == null)
            IsMenuVisible = false;
        else if (CalvoDexPlugin.IsMenuKeyDown() && (IsMenuVisible || Player.m_localPlayer != null))
            IsMenuVisible = !IsMenuVisible;
    }

    private void OnGUI()
    {
        if (!IsMenuVisible)
            return;
        float height = RowHeight * (ElementRegistry.All.Length + 1) + 10f;
        float left = (Screen.width - Width) * 0.5f;
        float top = (Screen.height - height) * 0.5f;
        GUI.Box(new Rect(left, top, Width, height), "Element class: " + ElementRegistry.Get(ElementRegistry.Current).Name);
        for (int i = 0; i < ElementRegistry.All.Length; i++)
        {
            ElementDef def = ElementRegistry.All[i];
            if (def.Implemented && GUI.Button(new Rect(left + 10f, top + RowHeight * (i + 1), Width - 20f, RowHeight - 4f), def.Name))
                Select(def);
        }
    }

    private void OnDestroy()
    {
        IsMenuVisible = false;
    }

    private static void Select(ElementDef def)
    {
        CalvoDexPlugin.SelectedElement.Value = def.ConfigName;
        IsMenuVisible = false;
    }
}
