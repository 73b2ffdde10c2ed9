/*
 * Plays a donor item's attack animation on a player in two lookups: the donor prefab's attack
 * animation name is read from ObjectDB and cached per prefab name, and ZSyncAnimation.SetTrigger
 * is found once by reflection. TryPlay then invokes that method on the player's ZSyncAnimation
 * with the name. ResetCache clears only the name cache, so the reflection result survives it.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimMjolnir.Presentation
{
  /// <summary>
  /// Plays a donor weapon's attack animation on the player by reading the donor
  /// item's attack animation name and passing it to ZSyncAnimation.SetTrigger,
  /// which is found by reflection. Any missing piece or exception results in no
  /// animation being played.
  /// </summary>
  internal static class MjolnirBorrowedAnimation
  {
    // Trigger per donor prefab, resolved once; misses are cached too until ResetCache.
    private static readonly Dictionary<string, string> TriggerCache
      = new Dictionary<string, string>();
    private static MethodInfo setTrigger;
    /// <summary>
    /// Set even when the search fails, so the reflection lookup and its warning happen at most once
    /// per session.
    /// </summary>
    private static bool setTriggerSearched;

    internal static bool TryPlay(Player player, string donorPrefabName, ManualLogSource logger)
    {
      // The second check catches a destroyed Unity object that is not a true null reference.
      if (player == null || !player || string.IsNullOrEmpty(donorPrefabName))
      {
        return false;
      }
      // Resolved outside the try because ResolveTrigger handles its own exceptions and never
      // throws.
      string trigger = ResolveTrigger(donorPrefabName, logger);
      if (string.IsNullOrEmpty(trigger))
      {
        return false;
      }
      try
      {
        ZSyncAnimation syncAnimation = player.GetComponentInChildren<ZSyncAnimation>();
        if (syncAnimation == null || !syncAnimation)
        {
          return false;
        }
        MethodInfo method = ResolveSetTrigger(logger);
        if (method == null)
        {
          return false;
        }
        // The single string argument matches the one-parameter overload searched for in
        // ResolveSetTrigger.
        method.Invoke(syncAnimation, new object[] { trigger });
        return true;
      }
      catch (System.Exception exception)
      {
        logger?.LogWarning(
          $"Mjolnir could not play the borrowed '{trigger}' animation: {exception}");
        return false;
      }
    }

    private static MethodInfo ResolveSetTrigger(ManualLogSource logger)
    {
      if (!setTriggerSearched)
      {
        setTriggerSearched = true;
        setTrigger = AccessTools.Method(typeof(ZSyncAnimation), "SetTrigger", new System.Type[] { typeof(string) });
        if (setTrigger == null)
        {
          logger?.LogWarning("Mjolnir found no ZSyncAnimation.SetTrigger; the slam will play no swing.");
        }
      }
      return setTrigger;
    }

    internal static void ResetCache()
    {
      TriggerCache.Clear();
    }

    private static string ResolveTrigger(string donorPrefabName, ManualLogSource logger)
    {
      // A cached null is returned here too, so a donor without an animation is not re-read or
      // warned about again.
      if (TriggerCache.TryGetValue(donorPrefabName, out string cached))
      {
        return cached;
      }
      string trigger = null;
      try
      {
        ObjectDB objectDB = ObjectDB.instance;
        GameObject prefab = objectDB != null ? objectDB.GetItemPrefab(donorPrefabName) : null;
        ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        string attackAnimation =
          itemDrop?.m_itemData?.m_shared?.m_attack?.m_attackAnimation;
        if (!string.IsNullOrEmpty(attackAnimation))
        {
          trigger = attackAnimation;
        }
        else
        {
          logger?.LogWarning(
            "Mjolnir found no attack animation on donor item '"
            + donorPrefabName + "'; the slam will play no swing.");
        }
      }
      catch (System.Exception exception)
      {
        logger?.LogWarning($"Mjolnir could not read the attack animation from '{donorPrefabName}': {exception}");
      }
      // Stored whether or not a trigger was found, including after an exception.
      TriggerCache[donorPrefabName] = trigger;
      return trigger;
    }
  }
}
