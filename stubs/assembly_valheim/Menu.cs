// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using UnityEngine;

/// <summary>The in-game pause menu: its root and its dialog (with the "MenuEntries" buttons), hidden until opened.</summary>
public partial class Menu : MonoBehaviour
{
    public static Menu instance;

    public Transform m_root;
    public Transform m_menuDialog;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_menuDialog != null && instance.m_menuDialog.gameObject.activeSelf;

    public void Show() => m_menuDialog.gameObject.SetActive(true);

    public void Hide() => m_menuDialog.gameObject.SetActive(false);
}

/// <summary>The text-entry dialog (naming a sign, a portal...), hidden until asked for.</summary>
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public GameObject m_panel;
    public GUIFramework.GuiInputField m_inputField;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_panel != null && instance.m_panel.activeSelf;
}
