/*
 * Watches the player-editable key bindings and logs a warning listing their clashes whenever the
 * set of clashes changes. Subscribe attaches one handler to each entry's SettingChanged, and every
 * change runs Report. Report turns the bindings into descriptors, asks KeybindConflictPolicy for
 * the clashes, and compares a joined text of their descriptions with the text it last saw. Report
 * can also be called directly, for example once at start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Input
{
    /// <summary>
    /// Logs a warning listing every clash between two key bindings, once at each change of the
    /// set of clashes. Clashes are only reported, never refused.
    /// </summary>
    internal sealed class KeybindConflictReporter
    {
        private readonly ValheimMjolnir.Configuration.MjolnirConfig config;
        private readonly ManualLogSource logger;
        private bool subscribed;
        /// <summary>
        /// The signature of the last clash set seen. Report logs only when a new signature differs
        /// from it.
        /// </summary>
        private string lastReported = string.Empty;

        internal KeybindConflictReporter(
            ValheimMjolnir.Configuration.MjolnirConfig config,
            ManualLogSource logger)
        {
            this.config = config;
            this.logger = logger;
        }

        /// <summary>
        /// The flag keeps repeated calls from attaching the handler more than once per entry.
        /// </summary>
        internal void Subscribe()
        {
            if (subscribed)
            {
                return;
            }

            subscribed = true;
            foreach (ConfigEntry<KeyboardShortcut> entry in Entries())
            {
                entry.SettingChanged += OnBindingChanged;
            }
        }

        internal void Unsubscribe()
        {
            if (!subscribed)
            {
                return;
            }

            subscribed = false;
            foreach (ConfigEntry<KeyboardShortcut> entry in Entries())
            {
                entry.SettingChanged -= OnBindingChanged;
            }
        }

        private void OnBindingChanged(object sender, EventArgs eventArgs)
        {
            Report();
        }

        internal void Report()
        {
            // The signature is recorded before the empty check, so going from clashes to none
            // resets it. If the same clashes return later, they are logged again. Fixing one of
            // several clashes also changes the signature and re-lists the rest.
            IReadOnlyList<KeybindConflict> bindings = KeybindConflictPolicy.Find(Describe());
            string signature = string.Join("|",
                bindings.Select(conflict => conflict.Describe()));
            if (signature == lastReported)
            {
                return;
            }
            lastReported = signature;

            if (bindings.Count == 0)
            {
                return;
            }

            logger.LogWarning(
                $"Mjolnir found {bindings.Count} key binding conflict(s). Rebind them in the Mjolnir " +
                "settings menu (default F4) or in the plugin's configuration file:");
            foreach (KeybindConflict binding in bindings)
            {
                logger.LogWarning("  " + binding.Describe());
            }
        }

        private List<KeybindDescriptor> Describe()
        {
            return Named().Select(pair => Describe(pair.Key, pair.Value)).ToList();
        }

        private IEnumerable<ConfigEntry<KeyboardShortcut>> Entries()
        {
            return Named().Select(pair => pair.Value);
        }

        private static KeyValuePair<string, ConfigEntry<KeyboardShortcut>> Binding(
            string action, ConfigEntry<KeyboardShortcut> entry)
        {
            return new KeyValuePair<string, ConfigEntry<KeyboardShortcut>>(action, entry);
        }

        private IEnumerable<KeyValuePair<string, ConfigEntry<KeyboardShortcut>>> Named()
        {
            // Every binding a player can edit, in one place. A binding not named here is never
            // checked for clashes.
            yield return Binding("Open Mjolnir Settings", config.OpenSettingsMenuKey);
            yield return Binding("Throw / Recall", config.ThrowRecallKey);
            yield return Binding("Lightning", config.LightningKey);
            yield return Binding("God Blast", config.GodBlastKey);
            yield return Binding("Hammer Flight", config.FlightKey);
            yield return Binding("Crosshair Control", config.CrosshairControlKey);
            yield return Binding("Overhead Slam", config.OverheadSlamKey);
            yield return Binding("Grounded Lightning Rod", config.GroundedLightningRodKey);
            yield return Binding("Lightning Step", config.LightningStepKey);
            yield return Binding("Mjolnir Guard", config.GuardKey);
            yield return Binding("Mjolnir Sentry", config.SentryKey);
            yield return Binding("Cancel Active Ability", config.CancelAbilityKey);
            yield return Binding("Ability Modifier", config.AbilityModifierKey);
        }

        /// <summary>
        /// Modifiers are formatted, deduplicated and sorted by ordinal. For example, LeftAlt +
        /// RightAlt becomes the single "Alt", and Shift+Alt and Alt+Shift give equal arrays.
        /// </summary>
        private static KeybindDescriptor Describe(string action, ConfigEntry<KeyboardShortcut> entry)
        {
            KeyboardShortcut shortcut = entry.Value;
            string[] modifiers = shortcut.Modifiers
                .Select(FormatKey)
                .Distinct()
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToArray();
            return new KeybindDescriptor(action, FormatKey(shortcut.MainKey), modifiers);
        }

        private static string FormatKey(KeyCode key)
        {
            if (key == KeyCode.LeftAlt || key == KeyCode.RightAlt)
            {
                return "Alt";
            }
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                // Alpha0 to Alpha9 are consecutive KeyCode values, so subtracting Alpha0 yields
                // the digit: Alpha7 formats as "7".
                return ((int)key - (int)KeyCode.Alpha0).ToString(CultureInfo.InvariantCulture);
            }
            return key.ToString();
        }
    }
}
