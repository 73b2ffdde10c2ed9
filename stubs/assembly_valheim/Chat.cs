// Stand-in for the game's class (assembly_valheim), written from the add-on's calls; not the game's code.
using UnityEngine;

/// <summary>The chat window: whether it has the keyboard, and the lines said in it.</summary>
public partial class Chat : MonoBehaviour
{
    public static Chat instance;

    bool m_focus;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_focus;

    /// <summary>A line said by someone, shown to the player.</summary>
    public void AddString(string user, string text) => ValheimStandIn.GameWorld.Show("chat", user + ": " + text);
}
