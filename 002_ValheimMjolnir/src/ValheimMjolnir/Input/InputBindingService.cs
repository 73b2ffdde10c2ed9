/*
 * Registers the mod's ability buttons with Jotunn once, then answers each frame whether each
 * button is pressed, held or released. Every check first asks ZInput under the button's name and
 * then falls back to reading the BepInEx keyboard shortcut straight from Unity input. Left and
 * right Alt are interchangeable wherever a modifier is tested. The button properties stay null
 * until Register runs, and every query on a null button answers false.
 */
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Input;

/// <summary>
/// Exposes Jotunn buttons for controller users while comparing BepInEx shortcuts directly for
/// keyboard and mouse.
/// </summary>
internal sealed class InputBindingService
{
    private readonly MjolnirConfig config;
    /// <summary>
    /// Guards Register so buttons are added to Jotunn only once, however often it is called.
    /// </summary>
    private bool registered;

    internal ButtonConfig? ThrowRecall { get; private set; }
    internal ButtonConfig? Lightning { get; private set; }
    internal ButtonConfig? Flight { get; private set; }
    internal ButtonConfig? OpenSettings { get; private set; }
    internal ButtonConfig? CancelAbility { get; private set; }
    internal ButtonConfig? CrosshairControl { get; private set; }
    internal ButtonConfig? OverheadSlam { get; private set; }
    internal ButtonConfig? GroundedLightningRod { get; private set; }
    internal ButtonConfig? GodBlast { get; private set; }
    internal ButtonConfig? LightningStep { get; private set; }
    internal ButtonConfig? Guard { get; private set; }
    internal ButtonConfig? Sentry { get; private set; }

    /// <summary>
    /// The ability modifier has no button of its own and is read only from its keyboard shortcut.
    /// </summary>
    internal bool IsModifierHeld => IsShortcutHeld(config.AbilityModifierKey.Value);
    internal float HoldSeconds => config.AbilityHoldSeconds.Value;

    internal InputBindingService(MjolnirConfig config)
    {
        this.config = config;
    }

    internal void Register()
    {
        if (registered)
        {
            return;
        }

        registered = true;
        OpenSettings = Register("OpenSettings", config.OpenSettingsMenuKey, "$jalledex_mjolnir_settings");
        ThrowRecall = Register("ThrowRecall", config.ThrowRecallKey, "$jalledex_mjolnir_throw_recall");
        Lightning = Register("Lightning", config.LightningKey, "$jalledex_mjolnir_lightning");
        Flight = Register("Flight", config.FlightKey, "$jalledex_mjolnir_flight");
        CancelAbility = Register("CancelAbility", config.CancelAbilityKey, "$jalledex_mjolnir_cancel");
        CrosshairControl = Register("CrosshairControl", config.CrosshairControlKey, "$jalledex_mjolnir_crosshair_control");
        OverheadSlam = Register("OverheadSlam", config.OverheadSlamKey, "$jalledex_mjolnir_overhead_slam");
        GroundedLightningRod = Register("GroundedLightningRod", config.GroundedLightningRodKey, "$jalledex_mjolnir_grounded_lightning_rod");
        GodBlast = Register("GodBlast", config.GodBlastKey, "$jalledex_mjolnir_god_blast");
        LightningStep = Register("LightningStep", config.LightningStepKey, "$jalledex_mjolnir_lightning_step");
        Guard = Register("Guard", config.GuardKey, "$jalledex_mjolnir_guard");
        Sentry = Register("Sentry", config.SentryKey, "$jalledex_mjolnir_sentry");
    }

    private static ButtonConfig Register(string name, ConfigEntry<KeyboardShortcut> shortcut, string hintToken)
    {
        // The shortcut remains the source of truth, so the settings menu can replace it without
        // re-registering the button.
        var button = new ButtonConfig
        {
            Name = name,
            ShortcutConfig = shortcut,
            HintToken = hintToken,
            BlockOtherInputs = false
        };
        // All buttons go under one mod identifier, and Jotunn is told not to block other inputs
        // for them.
        InputManager.Instance.AddButton("com.jalledex.valheimmjolnir", button);
        return button;
    }

    internal bool IsDown(ButtonConfig? button)
    {
        if (button == null)
        {
            return false;
        }

        // Gamepad bindings are read through ZInput.
        if (ZInput.GetButtonDown(button.Name))
        {
            return true;
        }

        // A shortcut with no modifiers passes the All check, so its main key alone is enough. For
        // Ctrl+G, pressing G while Ctrl is up reports nothing.
        return button.ShortcutConfig is { } shortcut
            && UnityEngine.Input.GetKeyDown(shortcut.Value.MainKey)
            && shortcut.Value.Modifiers.All(IsRequiredModifierHeld);
    }

    internal bool IsPressed(ButtonConfig? button)
    {
        if (button == null)
        {
            return false;
        }

        if (ZInput.GetButton(button.Name))
        {
            return true;
        }

        // This is the same test as IsDown but uses GetKey, so it stays true for every frame the
        // keys are held.
        return button.ShortcutConfig is { } shortcut
            && UnityEngine.Input.GetKey(shortcut.Value.MainKey)
            && shortcut.Value.Modifiers.All(IsRequiredModifierHeld);
    }

    internal bool IsUp(ButtonConfig? button)
    {
        if (button == null)
        {
            return false;
        }

        if (ZInput.GetButtonUp(button.Name))
        {
            return true;
        }

        // Release is tested differently from press: IsShortcutReleased also reports a modifier let
        // go while the main key is still down.
        return button.ShortcutConfig is { } shortcut && IsShortcutReleased(shortcut.Value);
    }

    private static bool IsShortcutHeld(KeyboardShortcut shortcut)
    {
        return UnityEngine.Input.GetKey(shortcut.MainKey)
            && shortcut.Modifiers.All(IsRequiredModifierHeld);
    }

    internal bool IsShortcutDown(KeyboardShortcut shortcut)
    {
        return UnityEngine.Input.GetKeyDown(shortcut.MainKey)
            && shortcut.Modifiers.All(IsRequiredModifierHeld);
    }

    // A shortcut is released when either part goes up: the main key, or any modifier while the
    // main key is still held.
    private static bool IsShortcutReleased(KeyboardShortcut shortcut)
    {
        if (UnityEngine.Input.GetKeyUp(shortcut.MainKey))
        {
            return true;
        }

        // If the main key is neither held nor just released, no part of the shortcut is active, so
        // there is nothing to release.
        if (!UnityEngine.Input.GetKey(shortcut.MainKey))
        {
            return false;
        }

        // For Shift+G, releasing Shift while G stays down counts as a release. For Alt+G, letting
        // go of left Alt while right Alt is still held does not.
        return shortcut.Modifiers.Any(modifier =>
        {
            if (modifier is KeyCode.LeftAlt or KeyCode.RightAlt)
            {
                // Either alt key counts: the modifier is released once no alt key is held.
                var anyAltHeld = UnityEngine.Input.GetKey(KeyCode.LeftAlt)
                    || UnityEngine.Input.GetKey(KeyCode.RightAlt);
                var anyAltUp = UnityEngine.Input.GetKeyUp(KeyCode.LeftAlt)
                    || UnityEngine.Input.GetKeyUp(KeyCode.RightAlt);
                return anyAltUp && !anyAltHeld;
            }

            return UnityEngine.Input.GetKeyUp(modifier);
        });
    }

    /// <summary>
    /// Every press and hold check uses this test, so its Alt handling matches the release logic
    /// above.
    /// </summary>
    private static bool IsRequiredModifierHeld(KeyCode modifier)
    {
        return modifier is KeyCode.LeftAlt or KeyCode.RightAlt
            ? UnityEngine.Input.GetKey(KeyCode.LeftAlt) || UnityEngine.Input.GetKey(KeyCode.RightAlt)
            : UnityEngine.Input.GetKey(modifier);
    }
}
