/*
 * Describes every configured Mjolnir shortcut, asks KeybindConflictPolicy which bindings would
 * fire together, and logs any such conflicts as warnings. Report can be called directly, and after
 * Subscribe it also runs whenever any binding changes. The text of the last report is kept, so the
 * same set of conflicts is logged only once until it changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using UnityEngine;

namespace ValheimMjolnir.Input;

/// <summary>
/// Reports shortcuts that would fire together, including defaults loaded from an existing file.
/// </summary>
internal sealed class KeybindConflictReporter
{
    private readonly MjolnirConfig config;
    private readonly ManualLogSource logger;
    private bool subscribed;
    /// <summary>
    /// Starts empty, which equals the signature of a conflict-free set, so a first check that finds
    /// nothing logs nothing.
    /// </summary>
    private string lastReported = string.Empty;

    internal KeybindConflictReporter(MjolnirConfig config, ManualLogSource logger)
    {
        this.config = config;
        this.logger = logger;
    }

    internal void Subscribe()
    {
        // The flag keeps the handler from being attached twice, and Unsubscribe uses it the same
        // way in reverse.
        if (subscribed)
        {
            return;
        }

        subscribed = true;
        foreach (var entry in Entries())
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
        foreach (var entry in Entries())
        {
            entry.SettingChanged -= OnBindingChanged;
        }
    }

    private void OnBindingChanged(object sender, System.EventArgs eventArgs)
    {
        // The settings menu writes every binding one after another; deduplicate handles the burst.
        Report();
    }

    internal void Report()
    {
        var conflicts = KeybindConflictPolicy.Find(Describe());
        // Conflicts are joined in the order the policy returns them. Any change in that text
        // counts as new, including a conflict going away.
        var signature = string.Join("|", conflicts.Select(conflict => conflict.Describe()));
        if (signature == lastReported)
        {
            return;
        }

        // Remember even an empty report, so a conflict that appears again later is reported again.
        lastReported = signature;
        if (conflicts.Count == 0)
        {
            return;
        }

        logger.LogWarning(
            $"Mjolnir found {conflicts.Count} key binding conflict(s). Rebind them in the Mjolnir " +
            $"settings menu (default F4) or in the plugin's configuration file:");
        foreach (var conflict in conflicts)
        {
            logger.LogWarning($"  {conflict.Describe()}");
        }
    }

    private List<KeybindDescriptor> Describe()
    {
        // Named is the single list of bindings and feeds both the conflict check and the change
        // subscriptions, so a binding added there is covered by both.
        return Named().Select(pair => Describe(pair.Key, pair.Value)).ToList();
    }

    private IEnumerable<ConfigEntry<KeyboardShortcut>> Entries()
    {
        return Named().Select(pair => pair.Value);
    }

    private static KeyValuePair<string, ConfigEntry<KeyboardShortcut>> Binding(
        string action,
        ConfigEntry<KeyboardShortcut> entry)
    {
        return new KeyValuePair<string, ConfigEntry<KeyboardShortcut>>(action, entry);
    }

    private IEnumerable<KeyValuePair<string, ConfigEntry<KeyboardShortcut>>> Named()
    {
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
        // The modifier key is described and checked like any action binding.
        yield return Binding("Ability Modifier", config.AbilityModifierKey);
    }

    private static KeybindDescriptor Describe(string action, ConfigEntry<KeyboardShortcut> entry)
    {
        var shortcut = entry.Value;
        // Modifiers are formatted, merged and sorted ordinally. Alt from either side collapses to
        // one "Alt", and the same modifiers in any order give the same list.
        return new KeybindDescriptor(
            action,
            FormatKey(shortcut.MainKey),
            shortcut.Modifiers.Select(FormatKey).Distinct().OrderBy(name => name, StringComparer.Ordinal).ToArray());
    }

    private static string FormatKey(KeyCode key)
    {
        if (key is KeyCode.LeftAlt or KeyCode.RightAlt)
        {
            // Either alt key is reported as "Alt", matching how modifiers are checked.
            return "Alt";
        }

        var normal = (int)key;
        if (normal >= (int)KeyCode.Alpha0 && normal <= (int)KeyCode.Alpha9)
        {
            // Number-row keys are shown as digits: Alpha7 minus Alpha0 is 7, giving "7".
            return (normal - (int)KeyCode.Alpha0).ToString(CultureInfo.InvariantCulture);
        }

        // Every other key uses its KeyCode name.
        return key.ToString();
    }
}
