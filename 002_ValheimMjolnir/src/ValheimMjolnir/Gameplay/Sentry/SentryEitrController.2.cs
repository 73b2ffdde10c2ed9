using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Sentry
{
    /// <summary>
    /// Sentry's activation, per-projection and overcharge Eitr costs, plus the
    /// zero-regeneration channel pause. Pay through this controller at each
    /// commit instead of calling Character.UseEitr directly.
    /// </summary>
    public sealed class SentryEitrController
    {
        public const float ActivationCost = 10f;
        public const float ManifestationCost = 9f;
        /// <summary>
        /// The Sentry overcharge Eitr cost.
        /// </summary>
        public const float OverchargeCost = 25f;

        /// <summary>
        /// The minimum number of committed Sentry projections.
        /// </summary>
        public const int MinimumManifestations = 2;

        /// <summary>
        /// The Eitr regeneration delay held during the channel; regeneration
        /// resumes this long after release.
        /// </summary>
        public const float PostReleaseRegenDelay = 1.5f;

        /// <summary>
        /// Gives a ref to the private field, so assigning through it writes the player's timer.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> EitrRegenTimerRef =
            AccessTools.FieldRefAccess<Player, float>("m_eitrRegenTimer");

        // Insufficient Eitr is a silent boolean path. The regeneration state is
        // static so the UpdateStats prefix can see the active channel.
        private static bool _sentryEitrRegenSuppressed;
        /// <summary>
        /// Suppression applies only to this exact Player instance. A different or respawned
        /// instance regenerates normally.
        /// </summary>
        private static Player _activeChannelPlayer;

        /// <summary>
        /// The minimum Eitr needed to begin a channel. This exists so the
        /// cast gate can check before any item "use" animation or sound runs.
        /// </summary>
        public float MinimumCastCost => ActivationCost + (MinimumManifestations * ManifestationCost);

        /// <summary>
        /// Requires 10 + 2 × 9 = 28 Eitr, though TryBegin charges only the 10 for activation. Each
        /// manifestation is paid later at its own commit.
        /// </summary>
        public bool CanBegin(Player player)
        {
            if (player == null || !player
                || !ReferenceEquals(player, Player.m_localPlayer)
                || player.IsDead())
            {
                return false;
            }

            return player.GetEitr() >= MinimumCastCost;
        }

        public bool TryBegin(Player player)
        {
            if (!CanBegin(player))
            {
                return false;
            }

            player.UseEitr(ActivationCost);
            BeginChannel(player);
            return true;
        }

        // ---- pay helpers ----

        public bool TryPayForManifestation(Player player)
        {
            if (player == null || !player
                || !ReferenceEquals(player, Player.m_localPlayer)
                || player.IsDead())
            {
                return false;
            }

            // The full cost must be available; nothing is ever partly paid.
            if (player.GetEitr() < ManifestationCost)
            {
                return false;
            }

            player.UseEitr(ManifestationCost);
            return true;
        }

        public bool TryPayOvercharge(Player player)
        {
            if (player == null || !player
                || !ReferenceEquals(player, Player.m_localPlayer)
                || player.IsDead())
            {
                return false;
            }

            if (player.GetEitr() < OverchargeCost)
            {
                return false;
            }

            player.UseEitr(OverchargeCost);
            return true;
        }

        public void BeginChannel(Player player)
        {
            if (player == null || !player || !ReferenceEquals(player, Player.m_localPlayer))
            {
                return;
            }

            _sentryEitrRegenSuppressed = true;
            _activeChannelPlayer = player;
            SetEitrRegenTimer(player, PostReleaseRegenDelay);
        }

        public void EndChannel(Player player)
        {
            // Cleared before the player checks, so ending a channel never leaves suppression set,
            // even for a destroyed player.
            _sentryEitrRegenSuppressed = false;
            _activeChannelPlayer = null;

            Player target = player != null && player ? player : Player.m_localPlayer;
            if (target != null && target && !target.IsDead())
            {
                SetEitrRegenTimer(target, PostReleaseRegenDelay);
            }
        }

        /// <summary>
        /// True only while this controller has suppressed natural regeneration for
        /// the exact local player still channeling.
        /// </summary>
        internal static bool IsRegenSuppressedFor(Player player)
        {
            return _sentryEitrRegenSuppressed
                && player != null && player
                && ReferenceEquals(player, _activeChannelPlayer)
                && ReferenceEquals(player, Player.m_localPlayer)
                && !player.IsDead();
        }

        private static void SetEitrRegenTimer(Player player, float seconds)
        {
            try
            {
                // Only raises the timer, never lowers it. For example, 3 stays 3 and 0.4 becomes
                // 1.5.
                if (EitrRegenTimerRef != null && EitrRegenTimerRef(player) < seconds)
                {
                    EitrRegenTimerRef(player) = seconds;
                }
            }
            catch (Exception)
            {
                // The regen delay is best-effort.
            }
        }
    }

    /// <summary>
    /// Suppresses Eitr regeneration while a Sentry channel is active by keeping
    /// the player's Eitr-regen delay re-armed before every UpdateStats call.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
    internal static class SentryEitrRegenPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance, ref float ___m_eitrRegenTimer)
        {
            // Re-armed before each UpdateStats, so the delay never runs down during the channel.
            // After EndChannel, the 1.5s counts down normally.
            if (SentryEitrController.IsRegenSuppressedFor(__instance)
                && ___m_eitrRegenTimer < SentryEitrController.PostReleaseRegenDelay)
            {
                ___m_eitrRegenTimer = SentryEitrController.PostReleaseRegenDelay;
            }
        }
    }
}
