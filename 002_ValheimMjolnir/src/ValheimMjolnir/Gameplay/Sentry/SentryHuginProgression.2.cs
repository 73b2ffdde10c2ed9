using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Sentry
{
    /// <summary>
    /// Hugin's first-time Sentry manifestation-count tutorials. Each tier is gated on a
    /// worthiness tier AND a minimum committed manifestation count, and fires exactly
    /// once per character (custom-data flag), in order.
    /// </summary>
    internal sealed class SentryHuginProgression
    {
        public const string FlagTier1 = "HuginSentryManifestationTier1Shown";
        public const string FlagTier2 = "HuginSentryManifestationTier2Shown";
        public const string FlagTier3 = "HuginSentryManifestationTier3Shown";

        // Worthiness: Draugr 1, Huldra 2, Boar/Neck 3, Troll 4.
        private const string TutorialTier1 = "jalledex_mjolnir_raven_sentry_tier1"; // >= Huldra, 2 projections
        private const string TutorialTier2 = "jalledex_mjolnir_raven_sentry_tier2"; // >= Boar/Neck, 3 projections
        private const string TutorialTier3 = "jalledex_mjolnir_raven_sentry_tier3"; // >= Troll, 4 projections

        // A due tier is queued and spoken on the next local update instead of
        // being skipped.
        private string pendingTutorialName;
        private string pendingFlag;

        public void OnManifestationCountReached(Player player, float worthiness, int manifestationCount)
        {
            if (player == null || !player || !ReferenceEquals(player, Player.m_localPlayer))
            {
                return;
            }

            // One tutorial is pending at a time. Later reports are ignored until it is shown or
            // Reset drops it.
            if (pendingTutorialName != null)
            {
                return;
            }

            // The thresholds are Huldra with 2 projections, Boar with 3, and Troll with 4.
            WorthinessTier worthinessTier = WorthinessTierPolicy.FromLevel(worthiness);
            bool tier1Shown = HasShown(player, FlagTier1);
            bool tier2Shown = HasShown(player, FlagTier2);
            bool tier3Shown = HasShown(player, FlagTier3);

            // Strictly in order. Even a Troll-worthy player with 4 projections gets tier 1 first,
            // because each unshown tier returns before the next is checked.
            if (!tier1Shown)
            {
                if (worthinessTier >= WorthinessTier.Huldra
                    && manifestationCount >= 2)
                {
                    pendingTutorialName = TutorialTier1;
                    pendingFlag = FlagTier1;
                }
                return;
            }
            if (!tier2Shown)
            {
                if (worthinessTier >= WorthinessTier.Boar
                    && manifestationCount >= 3)
                {
                    pendingTutorialName = TutorialTier2;
                    pendingFlag = FlagTier2;
                }
                return;
            }
            if (!tier3Shown
                && worthinessTier >= WorthinessTier.Troll
                && manifestationCount >= 4
            )
            {
                pendingTutorialName = TutorialTier3;
                pendingFlag = FlagTier3;
            }
        }

        /// <summary>
        /// Consumes one queued first-time Hugin tutorial at the next safe local
        /// frame. A refused voice keeps the queue unchanged for another attempt.
        /// </summary>
        public void TryShowPending(Player player)
        {
            if (pendingTutorialName == null || pendingFlag == null)
            {
                return;
            }
            if (player == null || !player
                || !ReferenceEquals(player, Player.m_localPlayer))
            {
                return;
            }

            // Wait for the player to settle (a tutorial speaks as the raven and should
            // not fire through a death, the intro, or a teleport).
            if (player.IsDead() || player.InIntro() || player.IsTeleporting())
            {
                return;
            }

            // The flag is set only after the voice accepted the line, so a refusal retries on a
            // later frame.
            if (MjolnirRavenVoice.SpeakCustom(pendingTutorialName))
            {
                MarkShown(player, pendingFlag);
                pendingTutorialName = null;
                pendingFlag = null;
            }
        }

        /// <summary>
        /// Drops the pending tutorial without marking it, so it can be queued again.
        /// </summary>
        public void Reset()
        {
            pendingTutorialName = null;
            pendingFlag = null;
        }

        // ---- custom-data flags ----

        private static bool HasShown(Player player, string flag)
        {
            try
            {
                var customData = player.m_customData;
                return customData != null && customData.ContainsKey(flag);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void MarkShown(Player player, string flag)
        {
            try
            {
                if (player.m_customData == null)
                {
                    player.m_customData = new Dictionary<string, string>();
                }

                // Only the key's presence is checked, never its value.
                player.m_customData[flag] = "1";
            }
            catch (Exception)
            {
                // Persisting the flag is a nicety; a failure just risks repeating the line.
            }
        }
    }
}
