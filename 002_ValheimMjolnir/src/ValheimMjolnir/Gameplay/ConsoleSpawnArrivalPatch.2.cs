using System;
using BepInEx.Logging;
using HarmonyLib;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// Makes Valheim's own console spawn arrive out of the sky.
    ///
    /// The console runs its own <c>Terminal.TryRunCommand</c> Spawn command. For
    /// <c>Jalledex_Mjolnir_Item</c> alone, and only with cheats enabled, this Prefix intercepts it,
    /// cancels that vanilla route and begins the Mjolnir arrival instead.
    ///
    /// Everything about it is last-resort: an unresolved Terminal method, or any exception, leaves the
    /// vanilla spawn untouched, so the command is either the arrival or plain vanilla, never nothing.
    /// The ability state is reset for a world respawn before the arrival begins.
    /// </summary>
    internal static class ConsoleSpawnArrivalPatch
    {
        internal static void Apply(Harmony harmony, ManualLogSource logger)
        {
            try
            {
                // The patch is applied by hand so a missing method is logged rather than failing.
                // Any exception leaves the command unpatched.
                System.Reflection.MethodInfo method =
                    AccessTools.Method(typeof(Terminal), "TryRunCommand");
                if (method == null)
                {
                    logger.LogWarning("Terminal.TryRunCommand was not found; 'spawn Jalledex_Mjolnir_Item' " +
                                      "keeps its vanilla behaviour. Use 'mjolnir spawn' for the arrival.");
                    return;
                }

                harmony.Patch(method,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(ConsoleSpawnArrivalPatch),
                        nameof(RerouteMjolnirSpawn))));
                logger.LogInfo("Console 'spawn Jalledex_Mjolnir_Item' now calls Mjolnir out of the sky.");
            }
            catch (Exception exception)
            {
                logger.LogWarning("Could not reroute the console spawn; it keeps its vanilla behaviour " +
                                  "and 'mjolnir spawn' still works: " + exception.Message);
            }
        }

        // Skip the vanilla spawn only when we are certain the arrival is available; on any failure here
        // we let the original run, so a broken reroute degrades to plain vanilla, never to nothing.
        private static bool RerouteMjolnirSpawn(Terminal __instance, string text)
        {
            // These cheap checks run outside the try. Any other command goes straight to vanilla.
            if (!MjolnirArrival.IsAvailable || !IsMjolnirSpawn(text))
            {
                return true;
            }

            try
            {
                // Without cheats, vanilla handles the command as usual.
                if (!__instance.IsCheatsEnabled())
                {
                    return true;
                }

                // The ability state is reset before the arrival begins.
                MjolnirAbilityController.Current?.ResetForWorldRespawn();
                MjolnirArrival.TryBegin(Player.m_localPlayer, out string output);
                // The console shows TryBegin's output, and the vanilla spawn is skipped.
                __instance.AddString(output);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private static bool IsMjolnirSpawn(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // For example, "  SPAWN  jalledex_mjolnir_item 3" matches. Case is ignored and words
            // after the second are ignored.
            string[] words = text.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return words.Length >= 2
                   && string.Equals(words[0], "spawn", StringComparison.OrdinalIgnoreCase)
                   && string.Equals(words[1], "Jalledex_Mjolnir_Item", StringComparison.OrdinalIgnoreCase);
        }
    }
}
