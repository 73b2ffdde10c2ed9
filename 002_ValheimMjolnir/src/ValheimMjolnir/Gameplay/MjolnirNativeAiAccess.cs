/*
 * Frightens a creature's AI by writing its private timers through Harmony field references, which
 * are resolved once when the class initialises. Frighten prefers the flee timer and otherwise
 * falls back to zeroing the hurt timer. Only after one of them was written does it invoke the
 * alert method by reflection. IsAvailable and LogAvailability report which of these paths the
 * running game supports.
 */
using System;
using System.Reflection;
using HarmonyLib;
using ManualLogSource = BepInEx.Logging.ManualLogSource;

namespace ValheimMjolnir.Gameplay;

/// <summary>
/// The game fields Mjolnir's fear raises on a cast, reached through reflection
/// so that a missing field only disables the effect.
/// </summary>
internal static class MjolnirNativeAiAccess
{
    internal static bool IsAvailable => FleeTimer != null || TimeSinceHurt != null;

    internal static void LogAvailability(ManualLogSource logger)
    {
        if (FleeTimer != null) {
            logger.LogInfo("Mjolnir fear uses the native flee timer.");
        }
        else if (TimeSinceHurt != null) {
            logger.LogInfo("Mjolnir fear falls back to the native hurt timer; the flee timer was not found.");
        }
        else {
            logger.LogWarning("Mjolnir fear is disabled: neither the native flee timer nor the hurt timer could be resolved on this version of Valheim. See MjolnirNativeAiAccess.");
        }
    }

    /// <summary>
    /// Null when the field cannot be resolved, which sends Frighten to the hurt-timer fallback.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<BaseAI, float>? FleeTimer
        = TryFieldRef<BaseAI, float>("m_fleeTimer");

    /// <summary>
    /// The fallback when the flee timer is missing: zeroed to make the creature
    /// act as if it had just been hurt.
    /// </summary>
    private static readonly HarmonyLib.AccessTools.FieldRef<BaseAI, float>? TimeSinceHurt
        = TryFieldRef<BaseAI, float>("m_timeSinceHurt");

    /// <summary>
    /// Puts the creature on alert once it has been frightened.
    /// </summary>
    private static readonly MethodInfo? AlertMethod = AccessTools.Method(typeof(BaseAI), "SetAlerted", new[] { typeof(bool) });
    /// <summary>
    /// One argument array, holding true, reused for every reflective alert call.
    /// </summary>
    private static readonly object[] AlertArguments = new object[] { true };

    internal static bool Frighten(BaseAI ai, float seconds)
    {
        // A null or destroyed AI, or a duration that is not positive, returns false without
        // touching anything.
        if (ai == null || !ai || seconds <= 0f) {
            return false;
        }

        bool frightened = false;
        if (FleeTimer != null) {
            // Extends rather than shortens.
            ref float timer = ref FleeTimer(ai);
            // For example, a remaining timer of 5 with seconds 3 stays at 5, while seconds 8 raise
            // it to 8.
            if (seconds > timer) {
                timer = seconds;
            }

            frightened = true;
        }
        else if (TimeSinceHurt != null) {
            TimeSinceHurt(ai) = 0f;
            frightened = true;
        }

        // Alert is only attempted once a timer was written. A failing invocation is swallowed, so
        // the fear still counts as applied.
        if (frightened && AlertMethod != null) {
            try {
                AlertMethod.Invoke(ai, AlertArguments);
            }
            catch (Exception) {
            }
        }

        return frightened;
    }

    private static HarmonyLib.AccessTools.FieldRef<TInstance, TField>? TryFieldRef<TInstance, TField>(string name)
    {
        try {
            // The field's existence is checked first, so FieldRefAccess is only built for a
            // resolvable name; any exception yields null.
            FieldInfo field = AccessTools.Field(typeof(TInstance), name);
            return field == null
                ? null
                : AccessTools.FieldRefAccess<TInstance, TField>(name);
        }
        catch (Exception) {
            // A missing field must not break the static initialiser.
            return null;
        }
    }
}
