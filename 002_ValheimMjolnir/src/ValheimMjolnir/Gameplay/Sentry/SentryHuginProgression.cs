/*
 * Queues one-time raven hints as the power's use grows and delivers them later.
 * OnManifestationCountReached maps worthiness to a tier, checks which hint flags the player has
 * already saved, and queues at most one tutorial name with its flag. TryShowPending, called once a
 * power sequence ends, speaks the queued hint and saves its flag only if speaking succeeds. Reset
 * drops whatever is queued. Hints unlock strictly in order, tier 1 before 2 before 3.
 */
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Sentry;

internal sealed class SentryHuginProgression
{
    /// <summary>
    /// These flags are saved as keys in the player's custom data. Only the key's presence matters,
    /// not its value.
    /// </summary>
    public const string FlagTier1 = "HuginSentryManifestationTier1Shown";
    public const string FlagTier2 = "HuginSentryManifestationTier2Shown";
    public const string FlagTier3 = "HuginSentryManifestationTier3Shown";

    private const string TutorialTier1 = "jalledex_mjolnir_raven_sentry_tier1";
    private const string TutorialTier2 = "jalledex_mjolnir_raven_sentry_tier2";
    private const string TutorialTier3 = "jalledex_mjolnir_raven_sentry_tier3";

    /// <summary>
    /// The pending tutorial name and flag are always set together and cleared together. A non-null
    /// name means a hint is waiting.
    /// </summary>
    private string? pendingTutorialName;
    private string? pendingFlag;

    public void OnManifestationCountReached(
        Player player,
        float worthiness,
        int manifestationCount)
    {
        // Only the local player is tracked. While a hint is waiting, nothing new is queued, so
        // later counts are ignored until that hint is delivered or Reset.
        if (player == null ||
            !player ||
            player != Player.m_localPlayer ||
            pendingTutorialName != null)
        {
            return;
        }

        ValheimMjolnir.Core.Gameplay.WorthinessTier tier =
            ValheimMjolnir.Core.Gameplay.WorthinessTierPolicy.FromLevel(
                worthiness);

        bool tier1Shown = HasShown(player, FlagTier1);
        bool tier2Shown = HasShown(player, FlagTier2);
        bool tier3Shown = HasShown(player, FlagTier3);

        // Each tier returns early when its flag is missing, so a higher tier is never queued
        // first. Example: tier 4 with count 4 and no flags queues only the tier 1 hint. Tier 2 can
        // be queued only on a later call, after the tier 1 flag is saved.
        if (!tier1Shown)
        {
            if (((int)tier) >= 2 && manifestationCount >= 2)
            {
                pendingTutorialName = TutorialTier1;
                pendingFlag = FlagTier1;
            }

            return;
        }

        if (!tier2Shown)
        {
            if (((int)tier) >= 3 && manifestationCount >= 3)
            {
                pendingTutorialName = TutorialTier2;
                pendingFlag = FlagTier2;
            }

            return;
        }

        if (!tier3Shown && ((int)tier) >= 4 && manifestationCount >= 4)
        {
            pendingTutorialName = TutorialTier3;
            pendingFlag = FlagTier3;
        }
    }

    public void TryShowPending(Player player)
    {
        // A dead, intro or teleporting player keeps the hint pending, so a later call can still
        // deliver it.
        if (pendingTutorialName == null ||
            pendingFlag == null ||
            player == null ||
            !player ||
            player != Player.m_localPlayer ||
            player.IsDead() ||
            player.InIntro() ||
            player.IsTeleporting())
        {
            return;
        }

        // If speaking fails, the hint stays queued for the next attempt and its flag is not saved.
        if (!ValheimMjolnir.Presentation.MjolnirRavenVoice.SpeakCustom(pendingTutorialName))
        {
            return;
        }

        MarkShown(player, pendingFlag);
        pendingTutorialName = null;
        pendingFlag = null;
    }

    public void Reset()
    {
        pendingTutorialName = null;
        pendingFlag = null;
    }

    private static bool HasShown(Player player, string flag)
    {
        try
        {
            // A missing dictionary or any exception counts as not shown.
            return player.m_customData?.ContainsKey(flag) == true;
        }
        catch (System.Exception)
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
                // The custom data dictionary is created if absent, so the flag can always be
                // saved.
                player.m_customData =
                    new System.Collections.Generic.Dictionary<string, string>();
            }

            player.m_customData[flag] = "1";
        }
        catch (System.Exception)
        {
            // Persistence is a nicety; never let it break a power cast.
        }
    }
}
