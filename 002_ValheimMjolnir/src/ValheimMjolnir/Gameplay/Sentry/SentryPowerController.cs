/*
 * Drives the hammer guard's power from input to finish. Each frame, HandleInput turns a modifier
 * plus Sentry press into a charge while the guard is orbiting, and plays staged feedback while the
 * press is held. On release or at a time cap, the held time decides between a tap (Thunder God
 * Orbit) and a hold (Clone Storm). A launch pays stamina and eitr, starts a cooldown, hands pooled
 * hammers to the sequence and announces the ability over the network. Tick advances the sequence,
 * gives the guard back its own motion and attacks when the sequence ends, and then offers any
 * queued raven hint. Cancel and Dispose clear all of this state.
 */
using BepInEx.Logging;
using UnityEngine;
using Jotunn.Managers;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Gameplay.Passives;
using ValheimMjolnir.Networking;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Sentry;

/// <summary>
/// Owns the Sentry Power input state (Tap vs Hold), pool lifecycle,
/// and delegation to the sequence, effects, and presentation layers.
/// Keeps Gameplay/Sentry separate from Gameplay/Passives.
/// </summary>
internal sealed class SentryPowerController : System.IDisposable
{
    private readonly MjolnirConfig config;
    private readonly ManualLogSource logger;
    private readonly PhantomHammerPool pool = new();
    private readonly SentryPowerSequence sequence;
    private readonly SentryEitrController eitrController = new();
    private readonly SentryHuginProgression huginProgression = new();

    /// <summary>
    /// chargeFeedbackStage records the highest feedback step already played in the current charge,
    /// so each effect fires once. Steps: 1 is the hum, 2 the tremble, 3 the threshold flash, and 3
    /// plus n is hammer level n.
    /// </summary>
    private float chargeStartTime;
    private bool isCharging;
    private int chargeFeedbackStage;
    /// <summary>
    /// Set at launch so that Tick or Cancel gives the guard its own motion back exactly once.
    /// </summary>
    private bool wasOverridingMotion;
    private bool overchargePaid;

    internal SentryPowerState State
    {
        get
        {
            // An active charge takes precedence over whatever the sequence reports.
            if (isCharging)
            {
                return SentryPowerState.Charging;
            }

            return sequence.State;
        }
    }

    internal bool IsPowerActive
    {
        get
        {
            return isCharging || sequence.IsSequenceActive;
        }
    }

    internal SentryPowerController(
        MjolnirConfig config,
        ManualLogSource logger)
    {
        this.config = config;
        this.logger = logger;
        sequence = new SentryPowerSequence(config, pool);
        // Dispose removes this subscription.
        config.Model.SettingChanged += OnModelChanged;
    }

    private void OnModelChanged(object? sender, System.EventArgs e)
    {
        try
        {
            // Called with no arguments, so only the fixed-name prefab can resolve here. Errors are
            // logged and do not escape into the settings event.
            GameObject? prefab = ResolvePrefab();
            if (prefab != null)
            {
                pool.RefreshVisuals(prefab, config.Model.Value);
            }
        }
        catch (System.Exception ex)
        {
            logger.LogWarning($"Could not refresh phantom hammer pool on model change: {ex}");
        }
    }

    private GameObject? ResolvePrefab(
        MjolnirSentryController? sentry = null,
        MjolnirAbilityContext? context = null,
        Player? player = null)
    {
        // Lookup order: the prefab registered under a fixed name first, then the sentry's token
        // drop prefab, then the context token's, then a token found on the player. Returns null
        // when none of these is available.
        object? registeredPrefab = PrefabManager.Instance?.GetPrefab("FIT_Mjolnir");
        if (registeredPrefab != null)
        {
            return (GameObject)registeredPrefab;
        }

        object? prefab = sentry?.Token?.m_dropPrefab;
        prefab ??= context?.Token?.m_dropPrefab;
        if (prefab == null)
        {
            if (player == null)
            {
                return null;
            }

            ItemDrop.ItemData? token = MjolnirAbilityCommon.FindToken(player);
            if (token == null)
            {
                return null;
            }

            prefab = token.m_dropPrefab;
        }

        return (GameObject)prefab;
    }

    internal void HandleInput(
        Player player,
        MjolnirAbilityContext context,
        MjolnirSentryController sentry,
        bool modifierHeld)
    {
        // A missing or dead player cancels everything, including any queued hint.
        if (player == null ||
            !player ||
            player.IsDead())
        {
            Cancel(AbilityCancelReason.PlayerDeath, sentry);
            return;
        }

        // While the guard is not orbiting, a modifier plus Sentry press only shows a notice and
        // never starts a charge.
        if (!sentry.IsOrbiting)
        {
            if (modifierHeld)
            {
                if (context.Input.IsDown(context.Input.Sentry))
                {
                    context.Messages.Show(player, "$msg_mjolnir_sentry_required");
                }
            }
            return;
        }

        if (!isCharging &&
            !sequence.IsSequenceActive &&
            modifierHeld &&
            context.Input.IsDown(context.Input.Sentry))
        {
            // A charge needs at least one power enabled, the orbit tier unlocked and enough eitr.
            // The same tier id gates both the tap and the hold.
            if (!config.EnableThunderGodOrbit.Value &&
                !config.EnableCloneStorm.Value)
            {
                return;
            }

            if (!context.IsTierUnlocked("mjolnir.thundergodorbit"))
            {
                context.ShowTierRefusal(player, "mjolnir.thundergodorbit");
                return;
            }

            if (!eitrController.CanBegin(player))
            {
                context.Messages.Show(player, "$msg_mjolnir_sentry_eitr_lacks");
                return;
            }

            GameObject? prefab = ResolvePrefab(sentry, context, player);
            if (prefab != null)
            {
                pool.EnsureInitialized(prefab, config.Model.Value);
            }

            // Starting a charge opens an eitr channel and pauses the guard's attacks. The finally
            // block in ExecuteRelease, or Cancel, closes the channel again.
            isCharging = true;
            chargeStartTime = Time.time;
            chargeFeedbackStage = 0;
            overchargePaid = false;
            eitrController.BeginChannel(player);

            sentry.PauseAttacks(true);
        }
        else if (isCharging)
        {
            float held = Time.time - chargeStartTime;
            // The charge releases itself 0.85 s after the maximum hold time. Example: with a 3 s
            // maximum, overcharge opens at 3.75 s and the forced release comes at 3.85 s.
            float safetyCap = config.CloneStormMaxHoldSeconds.Value + 0.85f;

            if (context.Input.IsUp(context.Input.Sentry) || !modifierHeld || held >= safetyCap)
            {
                // isCharging is cleared before the release, so State stops reporting Charging even
                // if the release is refused.
                isCharging = false;
                ExecuteRelease(player, context, sentry, held);
            }
            else
            {
                UpdateChargeFeedback(player, context, sentry, held);
            }
        }
    }

    private void UpdateChargeFeedback(
        Player player,
        MjolnirAbilityContext context,
        MjolnirSentryController sentry,
        float held)
    {
        // With no anchor, effects play 1.5 m above the player.
        Vector3 pos = sentry.Anchor != null ? sentry.Anchor.position : player.transform.position + (Vector3.up * 1.5f);

        // Orbit braking, electrostatic hum, charge arcs.
        if (held >= 0.25f && chargeFeedbackStage < 1)
        {
            chargeFeedbackStage = 1;
            if (sentry.Anchor != null)
            {
                MjolnirEffects.CreateChargeArc(
                    sentry.Anchor,
                    config,
                    0.7f,
                    false);
                sentry.Glow?.Surge(1.2f);
            }
            MjolnirAudio.Play(MjolnirSoundCue.GodOfThunderAmbience, pos, config, 0.6f);
        }

        // Hammers in orbit tremble slightly (simulated via small position offsets).
        if (held >= 0.5f && chargeFeedbackStage < 2)
        {
            chargeFeedbackStage = 2;
            if (sentry.RootTransform != null)
            {
                sentry.RootTransform.position += Random.insideUnitSphere * 0.05f;
            }
            if (sentry.Anchor != null)
            {
                MjolnirEffects.CreateChargeArc(sentry.Anchor, config, 0.85f, false);
            }
        }

        // Clone Storm charge threshold reached: flash and silent lightning.
        float thresholdSeconds = config.CloneStormChargeThreshold.Value;
        if (held >= thresholdSeconds && chargeFeedbackStage < 3)
        {
            chargeFeedbackStage = 3;
            MjolnirLighting.Flash(pos, 0.4f, 0.25f, config, 2);
            MjolnirEffects.CreateSilentLightningBolt(
                pos,
                pos + (Vector3.up * 1.5f),
                config,
                0.6f);
        }

        WorthinessTier tier = context.Worthiness.GatingTier(player);
        float worthiness = context.Worthiness.GetWorthinessLevel(player);
        int maxAvailable = AbilityMath.SentryHoldMaxHammers(
            tier,
            worthiness,
            config.CloneStormMaxHammers.Value);

        float maxHoldSeconds = config.CloneStormMaxHoldSeconds.Value;
        // Example: a 4 s maximum hold with 4 hammers gives 1 s per level, so level n lights at n
        // seconds. With zero hammers available the loop below never runs.
        float perLevelInterval = maxAvailable > 0 ? (maxHoldSeconds / maxAvailable) : maxHoldSeconds;

        for (int level = 1; level <= maxAvailable; level++)
        {
            float thresholdSec = level * perLevelInterval;
            // Hammer levels use stage numbers above 3, so each level fires once and only in rising
            // order.
            int stageTarget = 3 + level;
            if (held >= thresholdSec && chargeFeedbackStage < stageTarget)
            {
                chargeFeedbackStage = stageTarget;
                MjolnirLighting.Flash(pos, 0.35f, 0.3f, config, 2);
                MjolnirAudio.Play(
                    level == maxAvailable ? MjolnirSoundCue.GodOfThunderActivation : MjolnirSoundCue.StormLine,
                    pos,
                    config,
                    0.9f);
                sentry.Glow?.Surge(1.2f + (level * 0.3f));

                if (level == maxAvailable)
                {
                    MjolnirEffects.Shake(player.transform.position, 22f, 0.6f, config);
                    MjolnirEffects.CreateSilentLightningBolt(
                        pos + (Vector3.up * 12.0f),
                        pos,
                        config,
                        1.3f);
                    player.Message(
                        MessageHud.MessageType.TopLeft,
                        string.Format(
                            MjolnirPowerNames.Localize(
                                "$msg_mjolnir_clone_storm_max"),
                            level,
                            maxAvailable));
                }
                else
                {
                    player.Message(
                        MessageHud.MessageType.TopLeft,
                        string.Format(
                            MjolnirPowerNames.Localize(
                                "$msg_mjolnir_clone_storm_charge"),
                            level,
                            maxAvailable));
                }
            }
        }

        // Overcharge: +0.75s past max, extra eitr, only if controller has enough
        if (held >= maxHoldSeconds + 0.75f && !overchargePaid)
        {
            if (eitrController.TryPayOvercharge(player))
            {
                overchargePaid = true;
                MjolnirLighting.Flash(pos, 0.45f, 0.35f, config, 2);
                MjolnirAudio.Play(MjolnirSoundCue.GodOfThunderActivation, pos, config, 1.2f);
                sentry.Glow?.Surge(2.5f);
                MjolnirEffects.Shake(player.transform.position, 25f, 0.7f, config);
                player.Message(
                    MessageHud.MessageType.TopLeft,
                    MjolnirPowerNames.Localize(
                        "$msg_mjolnir_clone_storm_overcharged"));
            }
        }

        // Increase shake intensity based on stage.
        if (held >= thresholdSeconds && sentry.RootTransform != null)
        {
            // The jitter radius grows from 0.02 to 0.05 as the held time approaches the maximum
            // hold.
            float intensity = Mathf.Clamp01(held / config.CloneStormMaxHoldSeconds.Value);
            sentry.RootTransform.position += Random.insideUnitSphere * (0.02f + (0.03f * intensity));
        }
    }

    private void ExecuteRelease(
        Player player,
        MjolnirAbilityContext context,
        MjolnirSentryController sentry,
        float held)
    {
        // The finally block closes the eitr channel on every path, including refusals and early
        // returns.
        try
        {
        float thresholdSeconds = config.CloneStormChargeThreshold.Value;

        GameObject? prefab = ResolvePrefab(sentry, context, player);
        if (prefab != null)
        {
            pool.EnsureInitialized(
                prefab,
                config.Model.Value);
        }

        WorthinessTier tier = context.Worthiness.GatingTier(player);
        float worthiness = context.Worthiness.GetWorthinessLevel(player);

        // A release before the charge threshold counts as a tap. Anything at or past the threshold
        // counts as a hold.
        if (held < thresholdSeconds)
        {
            // Tap: Thunder God Orbit
            if (!config.EnableThunderGodOrbit.Value)
            {
                // Each refusal resumes the attacks that were paused when the charge started.
                sentry.PauseAttacks(false);
                return;
            }
            if (!context.Cooldowns.IsReady("mjolnir.thundergodorbit"))
            {
                context.Messages.Show(player, "$msg_mjolnir_cooldown");
                sentry.PauseAttacks(false);
                return;
            }
            float stamina = config.ThunderGodOrbitStamina.Value;
            if (!context.Stamina.CanPay(player, stamina))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                sentry.PauseAttacks(false);
                return;
            }

            if (!eitrController.CanBegin(player))
            {
                context.Messages.Show(player, "$msg_mjolnir_sentry_eitr_lacks");
                sentry.PauseAttacks(false);
                return;
            }
            // CanBegin is checked first so the player gets a notice. A later TryBegin failure
            // refuses the cast without a message.
            if (!eitrController.TryBegin(player))
            {
                sentry.PauseAttacks(false);
                return;
            }

            int tapHammerCount = AbilityMath.SentryTapMaxHammers(
                tier,
                worthiness,
                config.ThunderGodOrbitPhantomCount.Value);
            // A cast counts as "max" at 5 or more hammers, whatever the configured limits are.
            bool isMax = tapHammerCount >= 5;

            // Stamina and cooldown are charged only after every check has passed.
            context.Stamina.Pay(player, stamina);
            context.Cooldowns.Start("mjolnir.thundergodorbit", config.ThunderGodOrbitCooldown.Value);

            sentry.PauseAttacks(true);
            sentry.SetMotionOverride(true);
            wasOverridingMotion = true;
            sequence.StartOrbit(
                player,
                sentry,
                tapHammerCount,
                isMax,
                eitrController,
                huginProgression,
                worthiness);
            AnnounceMultiplayer(
                context,
                "mjolnir.thundergodorbit",
                player.transform.position);
            logger.LogDebug($"Thunder God Orbit launched with {tapHammerCount} hammers (isMax={isMax}).");
        }
        else
        {
            // Hold: Mjolnir Clone Storm
            if (!config.EnableCloneStorm.Value)
            {
                sentry.PauseAttacks(false);
                return;
            }
            if (!context.Cooldowns.IsReady("mjolnir.clonestorm"))
            {
                context.Messages.Show(player, "$msg_mjolnir_cooldown");
                sentry.PauseAttacks(false);
                return;
            }

            int maxAvailableHammers = AbilityMath.SentryHoldMaxHammers(
                tier,
                worthiness,
                config.CloneStormMaxHammers.Value);

            float maxHoldSeconds = config.CloneStormMaxHoldSeconds.Value;
            float perLevelInterval = maxAvailableHammers > 0 ? (maxHoldSeconds / maxAvailableHammers) : maxHoldSeconds;

            // The hammer count is the number of whole intervals held, kept between 1 and the
            // maximum. Example: 4 s maximum, 4 hammers, release at 2.6 s gives 2 hammers.
            int hammerCountAtRelease = Mathf.Clamp((int)(held / perLevelInterval), 1, maxAvailableHammers);
            bool isMax = hammerCountAtRelease >= 5;
            // Stamina scales with the share of hammers used. Example: a cost of 40 with 2 of 4
            // hammers costs 20.
            float stamina = config.CloneStormStamina.Value * ((float)hammerCountAtRelease / Mathf.Max(1, maxAvailableHammers));

            if (!context.Stamina.CanPay(player, stamina))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                sentry.PauseAttacks(false);
                return;
            }

            if (!eitrController.CanBegin(player))
            {
                context.Messages.Show(player, "$msg_mjolnir_sentry_eitr_lacks");
                sentry.PauseAttacks(false);
                return;
            }
            if (!eitrController.TryBegin(player))
            {
                sentry.PauseAttacks(false);
                return;
            }

            // Example: 60 blunt plus 40 lightning gives 100, so clone damage is 150 and the delay
            // value is 50.
            float playerSwing = config.MeleeBluntDamage.Value + config.MeleeLightningDamage.Value;
            float cloneDamage = playerSwing * 1.5f;
            float cloneDelay = playerSwing * 0.5f;

            context.Stamina.Pay(player, stamina);
            context.Cooldowns.Start("mjolnir.clonestorm", config.CloneStormCooldown.Value);

            sentry.PauseAttacks(true);
            sentry.SetMotionOverride(true);
            wasOverridingMotion = true;
            sequence.StartCloneStorm(
                player,
                sentry,
                hammerCountAtRelease,
                isMax,
                cloneDamage,
                cloneDelay,
                eitrController,
                huginProgression,
                worthiness);
            AnnounceMultiplayer(
                context,
                "mjolnir.clonestorm",
                player.transform.position);
            logger.LogDebug($"Mjolnir Clone Storm launched with {hammerCountAtRelease} hammers (isMax={isMax}, overcharged={overchargePaid}).");
        }
        }
        finally
        {
            eitrController.EndChannel(player);
        }
    }

    internal void Tick(
        Player player,
        MjolnirAbilityContext context,
        MjolnirSentryController sentry,
        float deltaTime)
    {
        // Tick acts only while a sequence runs, and notices the frame in which the sequence stops.
        if (sequence.IsSequenceActive)
        {
            sequence.Tick(player, context, sentry, deltaTime);
            if (!sequence.IsSequenceActive && wasOverridingMotion)
            {
                wasOverridingMotion = false;
                sentry.SetMotionOverride(false);
                sentry.PauseAttacks(false);
                logger.LogDebug("Sentry Power sequence finished, normal Sentry resumed.");
                // A hint queued during the sequence is offered only after the guard returns to
                // normal.
                huginProgression.TryShowPending(player);
            }
        }
    }

    internal void Cancel(
        AbilityCancelReason reason,
        MjolnirSentryController? sentry = null)
    {
        isCharging = false;
        chargeFeedbackStage = 0;
        overchargePaid = false;
        // The channel is closed for the local player, because Cancel may run without a player.
        eitrController.EndChannel(Player.m_localPlayer);
        // Any queued hint is dropped together with the pool's hammers.
        huginProgression.Reset();

        sequence.Reset();
        pool.ReleaseAll();

        // With a null sentry, as in Dispose, the guard's attacks and motion are left unchanged,
        // and wasOverridingMotion keeps its value.
        if (sentry != null)
        {
            sentry.PauseAttacks(false);
            if (wasOverridingMotion)
            {
                wasOverridingMotion = false;
                sentry.SetMotionOverride(false);
            }
        }
    }

    private static void AnnounceMultiplayer(
        MjolnirAbilityContext context,
        string abilityId,
        Vector3 origin)
    {
        try
        {
            MjolnirNetService? network = MjolnirNetService.Current;
            // Announces only when a network service and a token exist. Any exception is swallowed.
            if (network != null && context.Token != null)
            {
                network.AnnounceAbility(
                    context.Token,
                    abilityId,
                    origin,
                    1.0f);
            }
        }
        catch
        {
            // Never let network sync break the Sentry Power.
        }
    }

    public void Dispose()
    {
        // Unsubscribes first so a settings change cannot refresh the pool while it is being
        // disposed.
        config.Model.SettingChanged -= OnModelChanged;
        Cancel(AbilityCancelReason.ModDisabled, null);
        eitrController.EndChannel(Player.m_localPlayer);
        pool.Dispose();
    }
}
