// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using TMPro;
using UnityEngine;

/// <summary>The messages shown to the player: one in the centre of the screen and a list at the top left.</summary>
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public TMP_Text m_messageCenterText;
    public TMP_Text m_messageText;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Shows a (localized) message and hands it to the host's message event.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 1) shown += " x" + amount;
        if (type == MessageType.Center) { if (m_messageCenterText != null) m_messageCenterText.text = shown; }
        else if (m_messageText != null) m_messageText.text = shown;
        ValheimStandIn.GameWorld.Show(type == MessageType.Center ? "center" : "topleft", shown);
    }
}
