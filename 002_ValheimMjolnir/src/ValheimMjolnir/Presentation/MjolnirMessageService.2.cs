/*
 * Shows centre-screen messages to a player, keyed by localization token, with throttling per
 * token. Two checks can drop a message: an optional sequence number that must rise for each token,
 * and a cooldown window measured in unscaled time. Both dictionaries gain one entry per distinct
 * token, and nothing here removes entries.
 */
using System.Collections.Generic;
using ValheimMjolnir.Configuration;
using UnityEngine;
using HarmonyLib;
using ValheimMjolnir.Compatibility;

namespace ValheimMjolnir.Presentation
{
    internal sealed class MjolnirMessageService
    {
        private readonly MjolnirConfig config;
        /// <summary>
        /// The unscaled time before which a token may not be shown again.
        /// </summary>
        private readonly Dictionary<string, float> nextAllowed =
            new Dictionary<string, float>();
        /// <summary>
        /// The highest positive sequence shown so far for each token.
        /// </summary>
        private readonly Dictionary<string, long> lastSequence =
            new Dictionary<string, long>();

        internal MjolnirMessageService(MjolnirConfig settings)
        {
            this.config = settings;
        }

        internal void Show(
            Player player,
            string localizationToken,
            long sequence = 0,
            float minimumRepeatInterval = 0f)
        {
            // Silent messages or disabled failure messages suppress every message, not only
            // failures. A null or destroyed player also returns.
            if (!ShouldShow() || player == null || !player)
            {
                return;
            }

            // After sequence 5 is shown, sequence 5 or 4 is dropped and 6 passes. A sequence of 0
            // or less skips this check and is never recorded.
            if (sequence > 0 &&
                lastSequence.TryGetValue(localizationToken, out long previous) &&
                sequence <= previous)
            {
                return;
            }
            if (nextAllowed.TryGetValue(localizationToken, out float allowed) &&
                Time.unscaledTime < allowed)
            {
                return;
            }

            // With a cooldown of 2 and a minimum of 5, the token waits 5 seconds.
            float repeatInterval = Mathf.Max(
                config.MessageCooldown.Value,
                minimumRepeatInterval);
            // Set only when a message is shown, so dropped calls do not extend the window.
            nextAllowed[localizationToken] = Time.unscaledTime + repeatInterval;
            if (sequence > 0)
            {
                lastSequence[localizationToken] = sequence;
            }
            player.Message(MessageHud.MessageType.Center, localizationToken);
        }

        private bool ShouldShow()
        {
            return config.Messages.Value != MessageProfile.Silent &&
                config.ShowFailureMessages.Value;
        }
    }
}
