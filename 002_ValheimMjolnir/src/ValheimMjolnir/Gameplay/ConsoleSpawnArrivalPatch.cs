/*
 * Hooks the console's command runner so that "spawn FIT_Mjolnir", with cheats on, starts the
 * hammer's sky arrival for the local player instead of the game's own spawn. The patch is applied
 * by hand inside a try block, so a missing method or a Harmony failure only logs a warning. At run
 * time, any other command, or any exception while handling this one, falls through to the game's
 * own command.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;

namespace ValheimMjolnir.Gameplay;

/// <summary>
/// Makes the vanilla console command (<c>spawn FIT_Mjolnir [amount]</c>) call the hammer into the
/// player's hand out of the sky.
/// </summary>
/// <remarks>
/// Harmony is applied imperatively and optionally: if the Terminal patch cannot be applied (for
/// example a future client removing the method), the mod must keep loading and the dedicated
/// <c>fit_mjolnir spawn</c> command still works.
/// </remarks>
internal static class ConsoleSpawnArrivalPatch
{
    internal static void Apply(Harmony harmony, ManualLogSource logger)
    {
        try
        {
            var method = AccessTools.Method(typeof(Terminal), nameof(Terminal.TryRunCommand));
            if (method == null)
            {
                logger.LogWarning("Terminal.TryRunCommand was not found; 'spawn FIT_Mjolnir' keeps its vanilla behaviour. Use 'fit_mjolnir spawn' for the arrival.");
                return;
            }

            harmony.Patch(
                method,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(ConsoleSpawnArrivalPatch), nameof(RerouteMjolnirSpawn))));
            logger.LogInfo("Console 'spawn FIT_Mjolnir' now calls Mjolnir out of the sky.");
        }
        catch (Exception exception)
        {
            logger.LogWarning($"Could not reroute the console spawn; it keeps its vanilla behaviour and 'fit_mjolnir spawn' still works: {exception.Message}");
        }
    }

    // ReSharper disable once UnusedMember.Local
    private static bool RerouteMjolnirSpawn(Terminal __instance, string text)
    {
        // This is checked first, so every other console command goes back to the game with no
        // further work.
        if (!MjolnirArrival.IsAvailable || !IsMjolnirSpawn(text))
        {
            return true;
        }

        try
        {
            if (!__instance.IsCheatsEnabled())
            {
                // Vanilla prints "Cheats not enabled" itself; the original command must run unpatched.
                return true;
            }

            MjolnirAbilityController.Current?.ResetForWorldRespawn();
            // The success flag is discarded because TryBegin's message is printed either way.
            // Returning false stops the game from also spawning an item.
            _ = MjolnirArrival.TryBegin(Player.m_localPlayer, out var message);
            __instance.AddString(message);
            return false;
        }
        catch (Exception)
        {
            // Never strand a cheat command on a Mjolnir-side fault.
            return true;
        }
    }

    private static bool IsMjolnirSpawn(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var parts = text.Trim().Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        // Only the first two tokens are compared, ignoring case. "SPAWN fit_mjolnir 3" matches and
        // its amount is not read, while "spawn FIT_Mjolnir_X" does not match.
        return parts.Length >= 2
            && string.Equals(parts[0], "spawn", StringComparison.OrdinalIgnoreCase)
            && string.Equals(parts[1], "FIT_Mjolnir", StringComparison.OrdinalIgnoreCase);
    }
}
