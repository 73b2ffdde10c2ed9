using System;
using System.Globalization;
using System.Collections.Generic;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay;
using UnityEngine;

namespace ValheimMjolnir.Presentation;

/// <summary>
/// Watches one live player for worthiness-tier advances and announces each ascension once.
/// </summary>
/// <remarks>
/// Samples every <see cref="SampleIntervalSeconds"/>. Announcement is gated by the highest tier
/// announced, not by crossings, so reaching several tiers at once shows a single banner. The last
/// announced tier is persisted in the player's custom data so the same tier is never announced
/// twice across a relog. Disabled config is inert.
/// </remarks>
internal sealed class MjolnirUnlockNotifier
{
    internal const string AnnouncedTierKey = "mjolnir_announced_tier";

    private const float SampleIntervalSeconds = 1f;
    private const float AnnouncementSpacingSeconds = 3.5f;

    private readonly MjolnirConfig config;

    private Player watched;
    /// <summary>
    /// Replaced by the persisted tier when a player is first watched.
    /// </summary>
    private WorthinessTier announced = WorthinessTierProgress.Unannounced;
    private bool observedAny;
    private WorthinessTier lastObserved = WorthinessTierProgress.Unannounced;
    private float nextSample;
    private float nextAnnouncement;

    internal MjolnirUnlockNotifier(MjolnirConfig config)
    {
        this.config = config;
    }

    /// <summary>Samples the player's tier and announces an advance or a loss.</summary>
    internal void Tick(Player player, Func<Player, WorthinessTier> resolveTier)
    {
        if (player == null || !player || !config.EnableWorthinessTiers.Value
            || !config.ShowUnlockNotifications.Value)
        {
            return;
        }

        if (watched != player)
        {
            watched = player;
            // Changing players reloads that player's stored tier, so a relog does not repeat a
            // banner.
            announced = ReadAnnouncedTier(player);
            lastObserved = WorthinessTierProgress.Unannounced;
            observedAny = false;
            nextSample = 0f;
            nextAnnouncement = 0f;
        }

        // A recent announcement also holds back sampling, so nothing is sampled for 3.5 s after a
        // banner.
        if (Time.time < nextSample || Time.time < nextAnnouncement)
        {
            return;
        }

        // Advanced before resolving, so a resolver exception just retries one second later.
        nextSample = Time.time + SampleIntervalSeconds;
        WorthinessTier current;
        try
        {
            current = resolveTier(player);
        }
        catch (Exception)
        {
            return;
        }

        // The first sample can never count as a loss. A loss leaves the announced and stored tier
        // unchanged, so regaining it is judged against that earlier highest tier.
        if (observedAny && current < lastObserved)
        {
            // A penalty or a config edit lowered the tier: say so once, quietly. No ascension fires.
            lastObserved = current;
            nextAnnouncement = Time.time + AnnouncementSpacingSeconds;
            AnnounceLoss(player, current);
            return;
        }

        lastObserved = current;
        observedAny = true;

        WorthinessTier announce;
        if (!WorthinessTierProgress.TryAdvance(announced, current, out announce))
        {
            return;
        }

        announced = announce;
        // Written before the banner so a failing HUD cannot make the same tier announce again.
        WriteAnnouncedTier(player, announce);
        nextAnnouncement = Time.time + AnnouncementSpacingSeconds;

        // When the resting site takes over the full-power moment, the headline banner stands down.
        bool rewardFired = announce == WorthinessTier.ThorApproved
            && MjolnirRestingSite.Current?.NotifyFullyWorthy() == true;
        Announce(player, announce, !rewardFired);
    }

    internal void Reset()
    {
        watched = null;
        announced = WorthinessTierProgress.Unannounced;
        lastObserved = WorthinessTierProgress.Unannounced;
        observedAny = false;
        nextSample = 0f;
        nextAnnouncement = 0f;
    }

    private static void AnnounceLoss(Player player, WorthinessTier tier)
    {
        MjolnirRestingSite.Current?.NotifyWorthinessLost();
        try
        {
            string name = MjolnirPowerNames.Localize(MjolnirPowerNames.TierToken(tier));
            player.Message(
                MessageHud.MessageType.Center,
                MjolnirPowerNames.Localize("$msg_mjolnir_tier_lost") + "\n" + name);
        }
        catch (Exception)
        {
            // Localization or HUD unavailable in this scene: custom data and config still converge.
        }
    }

    private void Announce(Player player, WorthinessTier tier, bool showHeadline)
    {
        try
        {
            MjolnirEffects.CreateWorthinessAscension(player, tier, config);
            if (showHeadline)
            {
                string name = MjolnirPowerNames.Localize(MjolnirPowerNames.TierToken(tier));
                player.Message(
                    MessageHud.MessageType.Center,
                    MjolnirPowerNames.Localize("$msg_mjolnir_tier_reached") + "\n" + name);
            }

            // Each power unlocked at this tier gets its own top-left line.
            foreach (string ability in WorthinessTierPolicy.PowersUnlockedAt(tier))
            {
                if (IsPowerEnabled(ability))
                {
                    player.Message(
                        MessageHud.MessageType.TopLeft,
                        MjolnirPowerNames.Localize("$msg_mjolnir_power_unlocked") + "  "
                        + MjolnirPowerNames.Localize(MjolnirPowerNames.Token(ability)));
                }
            }
        }
        catch (Exception)
        {
            // Localization or HUD unavailable in this scene: the ascension still stands.
        }
    }

    private bool IsPowerEnabled(string ability)
    {
        return true;
    }

    // ---- persistent announced-tier state ----

    private static WorthinessTier ReadAnnouncedTier(Player player)
    {
        try
        {
            Dictionary<string, string> data = player.m_customData;
            string raw;
            int value;
            // Parsed with the invariant culture, matching the write. Stored values outside the
            // enum are rejected and fall back to Unannounced.
            if (data != null && data.TryGetValue(AnnouncedTierKey, out raw)
                && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                && Enum.IsDefined(typeof(WorthinessTier), value))
            {
                return (WorthinessTier)value;
            }
        }
        catch (Exception)
        {
            // Unreadable state announces once more at worst.
        }

        return WorthinessTierProgress.Unannounced;
    }

    private static void WriteAnnouncedTier(Player player, WorthinessTier tier)
    {
        try
        {
            if (player.m_customData == null)
            {
                player.m_customData = new Dictionary<string, string>();
            }

            player.m_customData[AnnouncedTierKey] = ((int)tier).ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception)
        {
            // The next tier change retries the write.
        }
    }

}
