/*
 * Registers each configured key binding as a Jotunn button under one mod id and answers whether a
 * button went down, is held or came up this frame. Until Register runs, the button properties are
 * null, and every query given a null button returns false. Each query first asks ZInput by the
 * button's name. If that fails, it reads the BepInEx KeyboardShortcut straight from Unity's Input,
 * where either Alt key satisfies an Alt modifier. The ability modifier and the hold time are read
 * from config on each access and have no registered button.
 */
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Managers;

namespace ValheimMjolnir.Input
{
    /// <summary>
    /// Registers the hammer's key bindings as Jotunn buttons and reads them, falling back to the
    /// raw configured shortcut when the virtual button does not fire.
    /// </summary>
    internal sealed class InputBindingService
    {
        private readonly ValheimMjolnir.Configuration.MjolnirConfig config;
        /// <summary>
        /// Set on the first Register call, so the buttons are built and added once per instance. A
        /// later call returns without replacing any property.
        /// </summary>
        private bool registered;
        internal InputBindingService(ValheimMjolnir.Configuration.MjolnirConfig config)
        {
            this.config = config;
        }

        internal ButtonConfig ThrowRecall { get; private set; }
        internal ButtonConfig Lightning { get; private set; }
        internal ButtonConfig Flight { get; private set; }
        internal ButtonConfig OpenSettings { get; private set; }
        internal ButtonConfig CancelAbility { get; private set; }
        internal ButtonConfig CrosshairControl { get; private set; }
        internal ButtonConfig OverheadSlam { get; private set; }
        internal ButtonConfig GroundedLightningRod { get; private set; }
        internal ButtonConfig GodBlast { get; private set; }
        internal ButtonConfig LightningStep { get; private set; }
        internal ButtonConfig Guard { get; private set; }
        internal ButtonConfig Sentry { get; private set; }

        internal void Register()
        {
            if (registered)
            {
                return;
            }
            registered = true;
            // Each ButtonConfig is kept in its property so callers can hand it back to IsDown,
            // IsPressed or IsUp. The name given here is the one ZInput is later queried with.
            OpenSettings = Register("OpenSettings", config.OpenSettingsMenuKey, "$jalledex_mjolnir_settings");
            ThrowRecall = Register("ThrowRecall", config.ThrowRecallKey, "$jalledex_mjolnir_throw_recall");
            Lightning = Register("Lightning", config.LightningKey, "$jalledex_mjolnir_lightning");
            Flight = Register("Flight", config.FlightKey, "$jalledex_mjolnir_flight");
            CancelAbility = Register("CancelAbility", config.CancelAbilityKey, "$jalledex_mjolnir_cancel");
            CrosshairControl = Register("CrosshairControl", config.CrosshairControlKey, "$jalledex_mjolnir_crosshair_control");
            OverheadSlam = Register("OverheadSlam", config.OverheadSlamKey, "$jalledex_mjolnir_overhead_slam");
            GroundedLightningRod = Register("GroundedLightningRod", config.GroundedLightningRodKey,
                "$jalledex_mjolnir_grounded_lightning_rod");
            GodBlast = Register("GodBlast", config.GodBlastKey, "$jalledex_mjolnir_god_blast");
            LightningStep = Register("LightningStep", config.LightningStepKey, "$jalledex_mjolnir_lightning_step");
            Guard = Register("Guard", config.GuardKey, "$jalledex_mjolnir_guard");
            Sentry = Register("Sentry", config.SentryKey, "$jalledex_mjolnir_sentry");
        }

        /// <summary>
        /// Stores the config entry itself rather than its current value, so the fallback checks in
        /// the query methods read the shortcut as it is bound at that moment.
        /// </summary>
        private static ButtonConfig Register(string name, ConfigEntry<KeyboardShortcut> shortcut, string hintToken)
        {
            var button = new ButtonConfig
            {
                Name = name,
                ShortcutConfig = shortcut,
                HintToken = hintToken,
                BlockOtherInputs = false
            };
            InputManager.Instance.AddButton("com.jalledex.valheimmjolnir", button);
            return button;
        }

        /// <summary>
        /// True on the frame the ZInput button goes down, or else on the frame the main key goes
        /// down while every modifier is held. For a G + LeftShift shortcut, pressing G with either
        /// no Shift or the wrong key held returns false from inside the loop instead of falling
        /// through.
        /// </summary>
        internal bool IsDown(ButtonConfig button)
        {
            if (button == null)
            {
                return false;
            }
            if (ZInput.GetButtonDown(button.Name))
            {
                return true;
            }
            // Fall back to the configured shortcut when the virtual button did not fire.
            if (button.ShortcutConfig != null
                && UnityEngine.Input.GetKeyDown(button.ShortcutConfig.Value.MainKey))
            {
                foreach (KeyCode modifier in button.ShortcutConfig.Value.Modifiers)
                {
                    if (!IsRequiredModifierHeld(modifier))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The held counterpart of IsDown, with the same order of checks. Because it uses GetKey,
        /// it stays true on every frame the keys remain down.
        /// </summary>
        internal bool IsPressed(ButtonConfig button)
        {
            if (button == null)
            {
                return false;
            }
            if (ZInput.GetButton(button.Name))
            {
                return true;
            }
            if (button.ShortcutConfig != null
                && UnityEngine.Input.GetKey(button.ShortcutConfig.Value.MainKey))
            {
                foreach (KeyCode modifier in button.ShortcutConfig.Value.Modifiers)
                {
                    if (!IsRequiredModifierHeld(modifier))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike the down and held checks, the fallback here also fires when a modifier is let go
        /// before the main key.
        /// </summary>
        internal bool IsUp(ButtonConfig button)
        {
            if (button == null)
            {
                return false;
            }
            return ZInput.GetButtonUp(button.Name)
                   || (button.ShortcutConfig != null && IsShortcutReleased(button.ShortcutConfig.Value));
        }

        /// <summary>
        /// Built from the raw keys alone, because the ability modifier is never registered as a
        /// ZInput button.
        /// </summary>
        internal bool IsModifierHeld => IsShortcutHeld(config.AbilityModifierKey.Value);
        internal float HoldSeconds => config.AbilityHoldSeconds.Value;

        /// <summary>
        /// True while the main key and every modifier are held. A shortcut with no modifiers passes
        /// on the main key alone.
        /// </summary>
        private static bool IsShortcutHeld(KeyboardShortcut shortcut)
        {
            if (!UnityEngine.Input.GetKey(shortcut.MainKey))
            {
                return false;
            }
            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!IsRequiredModifierHeld(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Public form of the down check for a bare shortcut. It is true only on the frame the main
        /// key goes down with all modifiers already held.
        /// </summary>
        internal bool IsShortcutDown(KeyboardShortcut shortcut)
        {
            if (!UnityEngine.Input.GetKeyDown(shortcut.MainKey))
            {
                return false;
            }

            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!IsRequiredModifierHeld(modifier))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsShortcutReleased(KeyboardShortcut shortcut)
        {
            // Releasing the main key or any of its modifiers ends the hold, so a modifier let go
            // first cannot leave the hold pinned.
            if (UnityEngine.Input.GetKeyUp(shortcut.MainKey))
            {
                return true;
            }

            // If the main key neither came up this frame nor is held, there was no hold to end, so
            // no release is reported.
            if (!UnityEngine.Input.GetKey(shortcut.MainKey))
            {
                return false;
            }

            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                // For an Alt modifier, a release counts only when both Alt keys are now up and one
                // of them came up this frame. For example, holding both Alts and releasing LeftAlt
                // keeps the hold, because RightAlt is still down.
                if (modifier == KeyCode.LeftAlt || modifier == KeyCode.RightAlt)
                {
                    bool anyHeld = UnityEngine.Input.GetKey(KeyCode.LeftAlt)
                                 || UnityEngine.Input.GetKey(KeyCode.RightAlt);
                    bool anyReleased = UnityEngine.Input.GetKeyUp(KeyCode.LeftAlt)
                                    || UnityEngine.Input.GetKeyUp(KeyCode.RightAlt);
                    if (!anyHeld && anyReleased)
                    {
                        return true;
                    }
                    continue;
                }

                if (UnityEngine.Input.GetKeyUp(modifier))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An Alt modifier accepts either Alt key, so a shortcut saved with LeftAlt is also met by
        /// RightAlt. Every other modifier must be that exact key.
        /// </summary>
        private static bool IsRequiredModifierHeld(KeyCode modifier)
        {
            if (modifier == KeyCode.LeftAlt || modifier == KeyCode.RightAlt)
            {
                return UnityEngine.Input.GetKey(KeyCode.LeftAlt) || UnityEngine.Input.GetKey(KeyCode.RightAlt);
            }
            return UnityEngine.Input.GetKey(modifier);
        }
    }
}
