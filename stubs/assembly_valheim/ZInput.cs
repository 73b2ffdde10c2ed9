// Stand-in for the game's class (assembly_valheim), written from the add-ons' calls; not the game's code.
using System.Collections.Generic;
using UnityEngine;

/// <summary>The game's named buttons mapped onto keys; the Joy* (gamepad) names have no key.</summary>
public static partial class ZInput
{
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Jump", KeyCode.Space }, { "Run", KeyCode.LeftShift }, { "Crouch", KeyCode.LeftControl },
        { "Use", KeyCode.E }, { "Hide", KeyCode.R }, { "Inventory", KeyCode.Tab }, { "Map", KeyCode.M },
        { "Attack", KeyCode.Mouse0 }, { "Block", KeyCode.Mouse1 }, { "SecondaryAttack", KeyCode.Mouse2 },
    };

    public static bool GetButton(string name) => s_buttons.TryGetValue(name ?? "", out KeyCode key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name ?? "", out KeyCode key) && Input.GetKeyDown(key);
    public static bool GetButtonUp(string name) => s_buttons.TryGetValue(name ?? "", out KeyCode key) && Input.GetKeyUp(key);

    public static float GetJoyLeftStickX() => 0f;
    public static float GetJoyLeftStickY() => 0f;
}
