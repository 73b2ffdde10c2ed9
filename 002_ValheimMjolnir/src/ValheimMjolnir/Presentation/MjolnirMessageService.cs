/*
 * Shows centre-screen messages to a player, throttled per localization token. Each token gets its
 * own cooldown measured on unscaled time. An optional positive sequence number drops updates that
 * are not newer than the last one shown for that token. Nothing appears unless both configuration
 * switches allow messages.
 */
using System.Collections.Generic;
using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Presentation;

internal sealed class MjolnirMessageService(MjolnirConfig settings)
{
    private readonly MjolnirConfig config = settings;
    private readonly Dictionary<string, float> nextAllowed = new();
    private readonly Dictionary<string, long> lastSequence = new();

    internal void Show(
        global::Player player,
        string localizationToken,
        long sequence = 0,
        float minimumRepeatInterval = 0f)
    {
        if (!ShouldShow() || player == null || !player)
        {
            return;
        }

        // Keep every sequence monotonic per message token so stale updates cannot restore text.
        if (sequence > 0L &&
            lastSequence.TryGetValue(localizationToken, out long latestSequence) &&
            sequence <= latestSequence)
        {
            return;
        }

        if (nextAllowed.TryGetValue(localizationToken, out float next) &&
            UnityEngine.Time.unscaledTime < next)
        {
            return;
        }

        // The longer of the configured cooldown and the caller's minimum wins: 2 seconds
        // configured and 5 requested gives 5 seconds.
        float cooldown = UnityEngine.Mathf.Max(config.MessageCooldown.Value, minimumRepeatInterval);
        nextAllowed[localizationToken] = UnityEngine.Time.unscaledTime + cooldown;
        // A sequence of 0 is never tracked, and a sequence dropped by the cooldown above is not
        // recorded.
        if (sequence > 0L)
        {
            lastSequence[localizationToken] = sequence;
        }

        player.Message(MessageHud.MessageType.Center, localizationToken);
    }

    private bool ShouldShow()
    {
        // Turning off failure messages silences every call, whatever the message mode.
        return config.Messages.Value != ValheimMjolnir.Contracts.MessageMode.Off &&
               config.ShowFailureMessages.Value;
    }
}
