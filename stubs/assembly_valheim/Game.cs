// Stand-in for the game's class (assembly_valheim), written from the add-ons' calls; not the game's code.
using UnityEngine;

/// <summary>The running game session (the start location's name).</summary>
public partial class Game : MonoBehaviour
{
    public static Game instance;

    public string m_StartLocation = "StartTemple";

    void Awake() { instance = this; }

    void OnDestroy() { if (instance == this) instance = null; }
}
