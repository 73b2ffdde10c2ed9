/*
 * Charges Eitr for the sentry ability and holds back its regeneration during the channel. TryBegin
 * requires enough Eitr for activation plus two manifestations, pays only the activation cost and
 * starts the channel; each manifestation and overcharge is paid separately later. Static fields
 * record the single channeling player. A Harmony prefix on Player.UpdateStats keeps that player's
 * regen timer from dropping below the delay while the channel lasts, and EndChannel clears the
 * state and leaves one delay before regen resumes.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Sentry;

/// <summary>
/// Charges Eitr for the sentry ability: an activation cost, a cost per
/// manifestation and an overcharge cost. Regeneration is suppressed while
/// channeled and delayed afterward.
/// </summary>
public sealed class SentryEitrController
{
    public const float ActivationCost = 10f;
    public const float ManifestationCost = 9f;
    public const float OverchargeCost = 25f;
    public const int MinimumManifestations = 2;
    public const float PostReleaseRegenDelay = 1.5f;

    /// <summary>
    /// Static, so one channel is tracked across all controller instances, and the patch can read it
    /// without an instance.
    /// </summary>
    private static bool _sentryEitrRegenSuppressed;
    private static Player? _activeChannelPlayer;

    /// <summary>
    /// 10 + 9 × 2 = 28 Eitr must be available to begin, though only 10 is taken at once.
    /// </summary>
    public float MinimumCastCost => ActivationCost + ManifestationCost * MinimumManifestations;

    public bool CanBegin(Player? player)
    {
        // Only the local, living player may cast; the implicit bool check also rejects a destroyed
        // Player object.
        if (player == null || !player || player != Player.m_localPlayer || player.IsDead())
        {
            return false;
        }
        return player.GetEitr() >= MinimumCastCost;
    }

    public bool TryBegin(Player? player)
    {
        if (!CanBegin(player)) return false;
        // CanBegin already rejected null, so the null-forgiving operator holds here.
        player!.UseEitr(ActivationCost);
        BeginChannel(player);
        return true;
    }

    public bool TryPayForManifestation(Player? player)
    {
        if (player == null || !player || player != Player.m_localPlayer || player.IsDead()) return false;
        // Each payment is all-or-nothing: with 8 Eitr, a 9-Eitr manifestation is refused and
        // nothing is spent.
        if (player.GetEitr() < ManifestationCost) return false;
        player.UseEitr(ManifestationCost);
        return true;
    }

    public bool TryPayOvercharge(Player? player)
    {
        if (player == null || !player || player != Player.m_localPlayer || player.IsDead()) return false;
        if (player.GetEitr() < OverchargeCost) return false;
        player.UseEitr(OverchargeCost);
        return true;
    }

    public void BeginChannel(Player? player)
    {
        if (player == null || !player || player != Player.m_localPlayer) return;
        _sentryEitrRegenSuppressed = true;
        _activeChannelPlayer = player;
        // Raises the timer right away, so regen stops before the patch first runs.
        SetEitrRegenTimer(player, PostReleaseRegenDelay);
    }

    public void EndChannel(Player? player)
    {
        // Suppression is cleared whichever player is passed. The delay then goes to the given
        // player, falling back to the local player, and a dead player gets no delay.
        _sentryEitrRegenSuppressed = false;
        _activeChannelPlayer = null;

        Player? local = player != null ? player : Player.m_localPlayer;
        if (local != null && !local.IsDead())
        {
            SetEitrRegenTimer(local, PostReleaseRegenDelay);
        }
    }

    internal static bool IsRegenSuppressedFor(Player player)
    {
        // Suppression applies only to the player that began the channel, and only while that
        // player is local and alive.
        return _sentryEitrRegenSuppressed &&
               player != null &&
               player == _activeChannelPlayer &&
               player == Player.m_localPlayer &&
               !player.IsDead();
    }

    /// <summary>
    /// Typed reference to the private regen timer field, letting it be read and written directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, float> EitrRegenTimerRef =
        AccessTools.FieldRefAccess<Player, float>("m_eitrRegenTimer");

    /// <summary>
    /// Only raises the timer: with 3 seconds left, a 1.5 request is ignored; with 0.4 seconds left,
    /// the timer becomes 1.5.
    /// </summary>
    private static void SetEitrRegenTimer(Player player, float seconds)
    {
        try
        {
            if (EitrRegenTimerRef != null && EitrRegenTimerRef(player) < seconds)
            {
                EitrRegenTimerRef(player) = seconds;
            }
        }
        catch (Exception)
        {
            // Private field layout may drift between Valheim builds; Eitr spend
            // is still correct, only the post-release regen delay is best-effort.
        }
    }
}

/// <summary>
/// Targets Player.UpdateStats(float).
/// </summary>
[HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
internal static class SentryEitrRegenPatch
{
    [HarmonyPrefix]
    private static void Prefix(Player __instance, ref float ___m_eitrRegenTimer)
    {
        if (SentryEitrController.IsRegenSuppressedFor(__instance) &&
            ___m_eitrRegenTimer < SentryEitrController.PostReleaseRegenDelay)
        {
            ___m_eitrRegenTimer = SentryEitrController.PostReleaseRegenDelay;
        }
    }
}
