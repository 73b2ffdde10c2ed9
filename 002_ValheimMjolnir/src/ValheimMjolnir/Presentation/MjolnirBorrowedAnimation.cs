/*
 * Plays a swing on the player by looking up the donor item's attack animation name in ObjectDB and
 * firing it through ZSyncAnimation.SetTrigger, which is found by reflection. TryPlay resolves the
 * trigger first, then the animator component, then the reflected method. Any missing piece, or any
 * thrown exception, makes it return false and log at most a warning. Both lookups are cached in
 * static state. A failed trigger lookup is stored as null, so it is not retried until ResetCache,
 * and the method search runs only once per process.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using BepInEx.Logging;
using System.Reflection;
using HarmonyLib;

namespace ValheimMjolnir.Presentation;

/// <summary>
/// Plays the donor item's attack animation trigger on the player's synced animator.
/// The trigger is read once per donor item and cached; a missing trigger or animator
/// plays nothing.
/// </summary>
internal static class MjolnirBorrowedAnimation
{
    /// <summary>
    /// Maps donor prefab name to trigger name. A null value records a failed lookup, so that donor
    /// is neither read nor warned about again.
    /// </summary>
    private static readonly Dictionary<string, string?> TriggerCache = [];
    private static MethodInfo? setTrigger;
    /// <summary>
    /// Set before the first search, so a missing SetTrigger is searched for and logged only once.
    /// ResetCache does not clear it.
    /// </summary>
    private static bool setTriggerSearched;

    internal static bool TryPlay(Player player, string donorPrefabName, ManualLogSource logger)
    {
        if (player == null || !player || string.IsNullOrEmpty(donorPrefabName))
        {
            return false;
        }

        string? trigger = ResolveTrigger(donorPrefabName, logger);
        if (string.IsNullOrEmpty(trigger))
        {
            return false;
        }

        try
        {
            // The animator is looked up on every call, so a player whose children change still
            // gets the current component.
            ZSyncAnimation? reference = player.GetComponentInChildren<ZSyncAnimation>();
            if (reference == null || !reference)
            {
                return false;
            }

            MethodInfo? method = ResolveSetTrigger(logger);
            if (method == null)
            {
                return false;
            }

            // Passes the trigger as the single string argument. An exception thrown here is caught
            // below and returns false.
            method.Invoke(reference, [trigger]);
            return true;
        }
        catch (Exception exception)
        {
            logger?.LogWarning($"Mjolnir could not play the borrowed '{trigger}' animation: {exception}");
            return false;
        }
    }

    private static MethodInfo? ResolveSetTrigger(ManualLogSource logger)
    {
        if (setTriggerSearched)
        {
            return setTrigger;
        }

        setTriggerSearched = true;
        setTrigger = AccessTools.Method(
            typeof(ZSyncAnimation),
            nameof(ZSyncAnimation.SetTrigger),
            [typeof(string)]);
        if (setTrigger == null)
        {
            logger?.LogWarning("Mjolnir found no ZSyncAnimation.SetTrigger; the slam will play no swing.");
        }

        return setTrigger;
    }

    internal static void ResetCache()
    {
        TriggerCache.Clear();
    }

    private static string? ResolveTrigger(string donorPrefabName, ManualLogSource logger)
    {
        if (TriggerCache.TryGetValue(donorPrefabName, out string? cached))
        {
            return cached;
        }

        string? resolved = null;
        try
        {
            ObjectDB database = ObjectDB.instance;
            GameObject? prefab = database != null ? database.GetItemPrefab(donorPrefabName) : null;
            ItemDrop? item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string? animation = item?.m_itemData?.m_shared?.m_attack?.m_attackAnimation;
            if (!string.IsNullOrEmpty(animation))
            {
                resolved = animation;
            }
            else
            {
                logger?.LogWarning($"Mjolnir found no attack animation on donor item '{donorPrefabName}'; the slam will play no swing.");
            }
        }
        catch (Exception exception)
        {
            logger?.LogWarning($"Mjolnir could not read the attack animation from '{donorPrefabName}': {exception}");
        }

        // Stored even when null, so a donor without an attack animation warns once per cache
        // lifetime.
        TriggerCache[donorPrefabName] = resolved;
        return resolved;
    }
}
