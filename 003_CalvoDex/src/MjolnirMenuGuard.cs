/*
 * Installs three independent runtime patches on Mjolnir's input and settings-menu types, located
 * by name. Each missing method is logged and skipped without stopping the others. The IsDown
 * prefix answers for the OpenSettings button using the configured shortcut, and returns false
 * while the menu is disabled. The CanOpen prefix blocks opening while disabled. The
 * IsBindingVisible postfix hides the binding named "Ability Menu". A missing enable setting counts
 * as disabled.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;

namespace CalvoDex;

/// <summary>
/// Gates Mjolnir's settings menu behind Obdator config: opening follows the enabled
/// setting, the OpenSettings button uses the configured open key, and the open-settings
/// binding is hidden from the bindings list.
/// </summary>
internal static class MjolnirMenuGuard
{
    private const string InputBindingTypeName = "ValheimMjolnir.Input.InputBindingService";
    private const string SettingsMenuTypeName = "ValheimMjolnir.UI.MjolnirSettingsMenu";
    private const string OpenSettingsButtonName = "OpenSettings";
    private const string OpenSettingsBindingToken = "Ability Menu";

    /// <summary>
    /// Set after all three attempts, even if some methods were missing, so Apply never patches
    /// twice.
    /// </summary>
    private static bool _applied;
    /// <summary>
    /// Cached Name property, reused while the binding's type matches its declaring type.
    /// </summary>
    private static PropertyInfo _bindingNameProperty;

    internal static void Apply(Harmony harmony)
    {
        if (_applied)
            return;

        try
        {
            var inputBindingType = AccessTools.TypeByName(InputBindingTypeName);
            var isDownMethod = inputBindingType is null
                ? null
                : AccessTools.Method(
                    inputBindingType,
                    "IsDown",
                    [typeof(Jotunn.Configs.ButtonConfig)]);

            if (isDownMethod is not null)
            {
                harmony.Patch(
                    isDownMethod,
                    prefix: new HarmonyMethod(typeof(MjolnirMenuGuard), nameof(IsDownPrefix)));
            }
            else
            {
                CalvoDexPlugin.Log?.LogWarning(
                    "Mjolnir menu guard: ValheimMjolnir.Input.InputBindingService.IsDown not found.");
            }

            var settingsMenuType = AccessTools.TypeByName(SettingsMenuTypeName);
            var canOpenMethod = settingsMenuType is null
                ? null
                : AccessTools.Method(settingsMenuType, "CanOpen");

            if (canOpenMethod is not null)
            {
                harmony.Patch(
                    canOpenMethod,
                    prefix: new HarmonyMethod(typeof(MjolnirMenuGuard), nameof(CanOpenPrefix)));
            }
            else
            {
                CalvoDexPlugin.Log?.LogWarning(
                    "Mjolnir menu guard: ValheimMjolnir.UI.MjolnirSettingsMenu.CanOpen not found.");
            }

            var isBindingVisibleMethod = settingsMenuType is null
                ? null
                : AccessTools.Method(settingsMenuType, "IsBindingVisible");

            if (isBindingVisibleMethod is not null)
            {
                harmony.Patch(
                    isBindingVisibleMethod,
                    postfix: new HarmonyMethod(typeof(MjolnirMenuGuard), nameof(IsBindingVisiblePostfix)));
            }
            else
            {
                CalvoDexPlugin.Log?.LogWarning(
                    "Mjolnir menu guard: ValheimMjolnir.UI.MjolnirSettingsMenu.IsBindingVisible not found.");
            }

            _applied = true;
            // Used only for the log message; a missing key setting shows as an empty shortcut.
            var configuredKey = CalvoDexPlugin.MjolnirMenuOpenKey?.Value ?? KeyboardShortcut.Empty;
            CalvoDexPlugin.Log?.LogInfo(
                "Mjolnir settings menu " + (Enabled() ? "enabled" : "disabled") +
                "; open key: " + configuredKey.Serialize() + " (Obdator config).");
        }
        catch (Exception e)
        {
            CalvoDexPlugin.Log?.LogWarning("Could not patch Mjolnir settings menu guard: " + e.Message);
        }
    }

    private static bool Enabled()
    {
        // A null config entry counts as disabled, so the menu stays blocked.
        return CalvoDexPlugin.MjolnirMenuEnabled?.Value ?? false;
    }

    // ReSharper disable once InconsistentNaming - Harmony parameter names are semantic.
    private static bool IsDownPrefix(Jotunn.Configs.ButtonConfig __0, ref bool __result)
    {
        // Other buttons run the original IsDown; for OpenSettings the original is skipped and
        // __result is used instead.
        if (__0 is null || !string.Equals(__0.Name, OpenSettingsButtonName, StringComparison.Ordinal))
            return true;

        // Preset to false, so the disabled path reports the button as not pressed.
        __result = false;
        if (!Enabled())
            return false;

        var configuredKey = CalvoDexPlugin.MjolnirMenuOpenKey?.Value ?? KeyboardShortcut.Empty;
        // Mjolnir's own binding for this button is ignored; only the configured shortcut decides.
        __result = configuredKey.IsDown();
        return false;
    }

    // ReSharper disable once InconsistentNaming - Harmony parameter names are semantic.
    private static bool CanOpenPrefix(ref bool __result)
    {
        // When enabled, the original CanOpen still runs and applies its own checks.
        if (Enabled())
            return true;

        __result = false;
        return false;
    }

    // ReSharper disable once InconsistentNaming - Harmony parameter names are semantic.
    private static void IsBindingVisiblePostfix(object __0, ref bool __result)
    {
        // Only bindings that are currently visible are examined; hidden ones stay hidden.
        if (!__result || __0 is null)
            return;

        try
        {
            var bindingType = __0.GetType();
            // Re-resolved whenever the cached property's declaring type differs from this
            // binding's type.
            if (_bindingNameProperty is null || _bindingNameProperty.DeclaringType != bindingType)
                _bindingNameProperty = AccessTools.Property(bindingType, "Name");

            if (_bindingNameProperty is null)
                return;

            // Hidden only on an exact, case-sensitive name match.
            if (string.Equals(
                    _bindingNameProperty.GetValue(__0) as string,
                    OpenSettingsBindingToken,
                    StringComparison.Ordinal))
            {
                __result = false;
            }
        }
        catch (Exception e)
        {
            CalvoDexPlugin.Log?.LogWarning(
                "Mjolnir menu guard: could not hide open-settings binding: " + e.Message);
        }
    }
}
