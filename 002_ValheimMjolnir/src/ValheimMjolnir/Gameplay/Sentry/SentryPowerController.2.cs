/*
 * Runs a charge-and-release power on top of an orbiting sentry hammer. HandleInput is called each
 * frame: a modifier plus Sentry press starts charging, holding runs UpdateChargeFeedback, and
 * letting go (or holding too long) calls ExecuteRelease. A release before the charge threshold
 * launches Thunder God Orbit, and a later one launches Clone Storm. Both are handed to
 * SentryPowerSequence, which shares the phantom hammer pool with this class. Tick drives the
 * running sequence and gives the sentry back its motion and attacks when the sequence ends, while
 * Cancel and Dispose tear everything down.
 */
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Gameplay.Abilities;
using ValheimMjolnir.Gameplay.Passives;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Sentry
{
    /// <summary>
    /// Owns the charge state itself, and delegates sequence playback, Eitr costs and Hugin hints to
    /// its helper objects.
    /// </summary>
    internal sealed class SentryPowerController : System.IDisposable
    {
        private readonly MjolnirConfig config;
        private readonly ManualLogSource logger;
        private readonly SentryPowerSequence sequence;
        /// <summary>
        /// Set from Time.time when charging starts; the held duration is always measured against
        /// it.
        /// </summary>
        private float chargeStartTime;
        private bool isCharging;
        /// <summary>
        /// Highest feedback step already played: 1 is the arc, 2 the vibration, 3 the threshold
        /// flash and 3+i hammer i, so each step fires once per charge.
        /// </summary>
        private int chargeFeedbackStage;
        /// <summary>
        /// Records that this class turned on the sentry's motion override, so only Tick or Cancel
        /// turns it back off.
        /// </summary>
        private bool wasOverridingMotion;
        /// <summary>
        /// Keeps the overcharge Eitr cost from being paid more than once per charge.
        /// </summary>
        private bool overchargePaid;

        /// <summary>
        /// Charging has no counterpart in the sequence, so it is reported first; otherwise the
        /// sequence's own state is returned.
        /// </summary>
        internal SentryPowerState State
        {
            get
            {
                if (isCharging)
                {
                    return SentryPowerState.Charging;
                }
                return sequence.State;
            }
        }

        internal bool IsPowerActive => isCharging || sequence.IsSequenceActive;

        /// <summary>
        /// Passed to the sequence in the constructor, so the pool refreshed here is the same one
        /// the sequence draws phantoms from.
        /// </summary>
        private readonly PhantomHammerPool pool = new PhantomHammerPool();
        private readonly SentryEitrController eitrController = new SentryEitrController();
        private readonly SentryHuginProgression huginProgression = new SentryHuginProgression();

        internal SentryPowerController(MjolnirConfig config, ManualLogSource logger)
        {
            this.config = config;
            this.logger = logger;
            this.sequence = new SentryPowerSequence(config, pool);
            // Removed again in Dispose; without that the config would keep this controller alive
            // and keep calling it.
            config.Model.SettingChanged += OnModelChanged;
        }

        /// <summary>
        /// Rebuilds the phantom visuals when the Model setting changes, and logs any failure
        /// instead of throwing back into the config event.
        /// </summary>
        private void OnModelChanged(object sender, System.EventArgs e)
        {
            try
            {
                GameObject prefab = ResolvePrefab();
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

        /// <summary>
        /// Tries each source in turn: the registered prefab, then the sentry's token, then the
        /// context token, then the token found on the player. Returns null when none of them yields
        /// a prefab, so every caller checks for null.
        /// </summary>
        private GameObject ResolvePrefab(MjolnirSentryController sentry = null, MjolnirAbilityContext context = null, Player player = null)
        {
            GameObject prefab = PrefabManager.Instance?.GetPrefab("Jalledex_Mjolnir_Item");
            if (prefab is null)
            {
                prefab = sentry?.Token?.m_dropPrefab;
                if (prefab is null)
                {
                    prefab = context?.Token?.m_dropPrefab;
                    if (prefab is null)
                    {
                        if (player == null)
                        {
                            return null;
                        }
                        ItemDrop.ItemData fromPlayer = MjolnirAbilityCommon.FindToken(player);
                        if (fromPlayer == null)
                        {
                            return null;
                        }
                        prefab = fromPlayer.m_dropPrefab;
                    }
                }
            }
            return prefab;
        }

        /// <summary>
        /// Acts as a per-frame state machine with three cases: idle (may start charging), charging
        /// (feedback or release) and sequence running (input ignored).
        /// </summary>
        internal void HandleInput(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry, bool modifierHeld)
        {
            // The `!player` test uses Unity's overloaded bool, which catches a destroyed Player
            // that is still referenced.
            if (player == null || !player || player.IsDead())
            {
                Cancel(AbilityCancelReason.PlayerDeath, sentry);
                return;
            }

            // Both powers need an orbiting sentry; the refusal message is shown only when the
            // player actually tries the key combination.
            if (!sentry.IsOrbiting)
            {
                if (modifierHeld && context.Input.IsDown(context.Input.Sentry))
                {
                    context.Messages.Show(player, "$msg_mjolnir_sentry_required");
                }
                return;
            }

            if (!isCharging && !sequence.IsSequenceActive)
            {
                if (modifierHeld && context.Input.IsDown(context.Input.Sentry))
                {
                    // With both powers disabled the press is ignored without any message.
                    if (!config.EnableThunderGodOrbit.Value && !config.EnableCloneStorm.Value)
                    {
                        return;
                    }
                    // Both powers are gated on the Thunder God Orbit tier id, so Clone Storm needs
                    // the same unlock.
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
                    // Pre-warm pool in case it wasn't initialized
                    GameObject prefab = ResolvePrefab(sentry, context, player);
                    if (prefab != null)
                    {
                        pool.EnsureInitialized(prefab, config.Model.Value);
                    }
                    // Starting the charge resets the feedback and overcharge flags, opens the Eitr
                    // channel and pauses the sentry's normal attacks until the release or cancel
                    // resumes them.
                    isCharging = true;
                    chargeStartTime = Time.time;
                    chargeFeedbackStage = 0;
                    overchargePaid = false;
                    eitrController.BeginChannel(player);
                    sentry.PauseAttacks(true);
                }
            }
            else if (isCharging)
            {
                float held = Time.time - chargeStartTime;
                // Auto-release shortly after the maximum hold time
                float autoReleaseTime = config.CloneStormMaxHoldSeconds.Value + 0.85f;
                // Any of key up, modifier let go or the timeout releases the charge. For example,
                // a 3 s max hold auto-releases at 3.85 s. isCharging is cleared first so State
                // stops reporting Charging before the sequence starts.
                if (context.Input.IsUp(context.Input.Sentry) || !modifierHeld || held >= autoReleaseTime)
                {
                    isCharging = false;
                    ExecuteRelease(player, context, sentry, held);
                }
                else
                {
                    UpdateChargeFeedback(player, context, sentry, held);
                }
            }
        }

        /// <summary>
        /// Only fires feedback steps above chargeFeedbackStage, so every step plays at most once
        /// per charge. If a long frame passes several thresholds, they all play in that frame.
        /// </summary>
        private void UpdateChargeFeedback(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry, float held)
        {
            // Falls back to a point 1.5 units above the player when the sentry has no anchor.
            Vector3 anchorPos = sentry.Anchor != null
                ? sentry.Anchor.position
                : player.transform.position + Vector3.up * 1.5f;

            // Stage 1: Arc feedback
            if (held >= 0.25f && chargeFeedbackStage < 1)
            {
                chargeFeedbackStage = 1;
                if (sentry.Anchor != null)
                {
                    MjolnirEffects.CreateChargeArc(sentry.Anchor, config, 0.7f);
                    sentry.Glow?.Surge(1.2f);
                }
                MjolnirAudio.Play(MjolnirSoundCue.ChargeArc, anchorPos, config, 0.6f);
            }

            // Stage 2: Vibration burst (anticipation)
            if (held >= 0.5f && chargeFeedbackStage < 2)
            {
                chargeFeedbackStage = 2;
                if (sentry.RootTransform != null)
                {
                    // A single random nudge of up to 0.05 units on the step's first frame.
                    sentry.RootTransform.position += UnityEngine.Random.insideUnitSphere * 0.05f;
                }
                if (sentry.Anchor != null)
                {
                    // Stronger charge arc
                    MjolnirEffects.CreateChargeArc(sentry.Anchor, config, 0.85f);
                }
            }

            // Stage 3: Tempest announcement at threshold
            float threshold = config.CloneStormChargeThreshold.Value;
            // The stage value only ever rises. A threshold below 0.5 s, or hammer steps that
            // arrive before the threshold, can therefore set a higher stage first and skip the
            // lower step that had not yet played.
            if (held >= threshold && chargeFeedbackStage < 3)
            {
                chargeFeedbackStage = 3;
                MjolnirLighting.Flash(anchorPos, 0.4f, 0.25f, config);
                MjolnirEffects.CreateSilentLightningBolt(anchorPos, anchorPos + Vector3.up * 1.5f, config, 0.6f);
            }

            // Per-hammer charge stages: one pulse per interval
            WorthinessTier tier = context.Worthiness.GatingTier(player);
            float worthiness = context.Worthiness.GetWorthinessLevel(player);
            int maxHammers = AbilityMath.SentryHoldMaxHammers(tier, worthiness, config.CloneStormMaxHammers.Value);
            float interval = config.CloneStormMaxHoldSeconds.Value;
            // Spreads the hammer steps over the max hold. For example, 3 s and 6 hammers give 0.5
            // s per step, so hammer i pulses at i × 0.5 s. With zero hammers the loop below does
            // not run.
            float stepInterval = maxHammers > 0 ? interval / maxHammers : interval;

            for (int i = 1; i <= maxHammers; i++)
            {
                float stepTime = i * stepInterval;
                int stage = 3 + i;
                // Hammer i is stage 3+i. This uses the same maxHammers formula as ExecuteRelease,
                // so the count shown matches the count the release will use.
                if (held >= stepTime && chargeFeedbackStage < stage)
                {
                    chargeFeedbackStage = stage;

                    // Flash pulse at the hammer
                    MjolnirLighting.Flash(anchorPos, 0.35f, 0.3f, config);
                    // The last hammer gets the ChargeMax cue and a shake, bolt and max message.
                    // Earlier hammers get the rune cue and a progress message "i of max".
                    MjolnirAudio.Play(i == maxHammers ? MjolnirSoundCue.ChargeMax : MjolnirSoundCue.ChargeRune, anchorPos, config, 0.9f);

                    sentry.Glow?.Surge(1.2f + 0.3f * i);

                    // Final step: enhanced feedback
                    if (i == maxHammers)
                    {
                        MjolnirEffects.Shake(player.transform.position, 22f, 0.6f, config);
                        MjolnirEffects.CreateSilentLightningBolt(anchorPos + Vector3.up * 12f, anchorPos, config, 1.3f);
                        player.Message(MessageHud.MessageType.Center, string.Format(MjolnirPowerNames.Localize("$msg_mjolnir_clone_storm_max"), i, maxHammers));
                    }
                    else
                    {
                        player.Message(MessageHud.MessageType.Center, string.Format(MjolnirPowerNames.Localize("$msg_mjolnir_clone_storm_charge"), i, maxHammers));
                    }
                }
            }

            // Overcharge bonus: paid shortly after the full hold duration
            float releaseToleranceAt = config.CloneStormMaxHoldSeconds.Value;
            // Fires 0.75 s past the max hold, before the 0.85 s auto-release. With a 3 s hold the
            // window is 3.75–3.85 s. A failed payment is retried every frame inside that window.
            if (held >= releaseToleranceAt + 0.75f && !overchargePaid)
            {
                if (eitrController.TryPayOvercharge(player))
                {
                    overchargePaid = true;
                    MjolnirLighting.Flash(anchorPos, 0.45f, 0.35f, config);
                    MjolnirAudio.Play(MjolnirSoundCue.ChargeMax, anchorPos, config, 1.2f);
                    sentry.Glow?.Surge(2.5f);
                    MjolnirEffects.Shake(player.transform.position, 25f, 0.7f, config);
                    player.Message(MessageHud.MessageType.Center, MjolnirPowerNames.Localize("$msg_mjolnir_clone_storm_overcharged"));
                }
            }

            // Subtle root jitter at high charge for tension feedback
            if (held >= threshold && sentry.RootTransform != null)
            {
                // Strength grows with the held fraction and is clamped to 1. The offset is added
                // to the position each frame, so it builds up over time. Example: 1.5 s of 3 s
                // gives 0.5, which is a radius of 0.035.
                float jitterStrength = Mathf.Clamp01((held / config.CloneStormMaxHoldSeconds.Value)) * 1f;
                sentry.RootTransform.position += UnityEngine.Random.insideUnitSphere * (0.02f + 0.03f * jitterStrength);
            }
        }

        /// <summary>
        /// Whatever branch returns, the finally block closes the Eitr channel opened in
        /// HandleInput. Every refusal also unpauses the sentry, because no sequence will do it.
        /// </summary>
        private void ExecuteRelease(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry, float held)
        {
            try
            {
                float threshold = config.CloneStormChargeThreshold.Value;

                // Prewarm pool to guarantee phantom hammers are ready
                GameObject prefab = ResolvePrefab(sentry, context, player);
                if (prefab != null)
                {
                    pool.EnsureInitialized(prefab, config.Model.Value);
                }

                WorthinessTier tier = context.Worthiness.GatingTier(player);
                float worthiness = context.Worthiness.GetWorthinessLevel(player);

                // A release before the threshold is a tap and launches Thunder God Orbit; the
                // later code handles Clone Storm.
                if (held < threshold)
            {
                // Thunder God Orbit tap-release branch
                if (!config.EnableThunderGodOrbit.Value)
                {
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
                // CanBegin drives the refusal message; TryBegin is the call that actually commits,
                // and it fails silently.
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
                // Five or more phantoms count as the max form of the orbit.
                int orbitPhantoms = AbilityMath.SentryTapMaxHammers(tier, worthiness, config.ThunderGodOrbitPhantomCount.Value);
                bool orbitIsMaxForm = orbitPhantoms >= 5;
                // Stamina is paid and the cooldown started only after every check has passed, so a
                // refused release costs nothing.
                context.Stamina.Pay(player, stamina);
                context.Cooldowns.Start("mjolnir.thundergodorbit", config.ThunderGodOrbitCooldown.Value);
                sentry.PauseAttacks(true);
                sentry.SetMotionOverride(true);
                // The sentry's motion is handed to the sequence; the flag lets Tick hand it back
                // when the sequence ends.
                wasOverridingMotion = true;
                sequence.StartOrbit(player, sentry, orbitPhantoms, orbitIsMaxForm, eitrController, huginProgression, worthiness);
                AnnounceMultiplayer(context, "mjolnir.thundergodorbit", player.transform.position);
                logger.LogDebug($"Thunder God Orbit launched with {orbitPhantoms} hammers (isMax={orbitIsMaxForm}).");
                return;
            }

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

            int maxHammers = AbilityMath.SentryHoldMaxHammers(tier, worthiness, config.CloneStormMaxHammers.Value);
            float holdInterval = config.CloneStormMaxHoldSeconds.Value;
            float stepInterval = maxHammers > 0 ? holdInterval / maxHammers : holdInterval;
            // Counts whole steps reached, at least one. Example: 2.2 s with 0.5 s steps gives 4
            // hammers, and any release past the threshold but before the first step still gives 1.
            int actualCount = Mathf.Clamp((int)(held / stepInterval), 1, maxHammers);
            bool isMaxForm = actualCount >= 5;

            // Scale stamina by hammers used
            float stormStamina = config.CloneStormStamina.Value * ((float)actualCount / Mathf.Max(1, maxHammers));

            if (!context.Stamina.CanPay(player, stormStamina))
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

            // Both damages come from the melee values. Example: 60 blunt plus 40 lightning gives
            // 150 sentry damage and 50 direct damage.
            float meleeTotal = config.MeleeBluntDamage.Value + config.MeleeLightningDamage.Value;
            float stormSentryDamage = meleeTotal * 1.5f;
            float stormDirectDamage = meleeTotal * 0.5f;

            context.Stamina.Pay(player, stormStamina);
            context.Cooldowns.Start("mjolnir.clonestorm", config.CloneStormCooldown.Value);
            sentry.PauseAttacks(true);
            sentry.SetMotionOverride(true);
            wasOverridingMotion = true;
            sequence.StartCloneStorm(player, sentry, actualCount, isMaxForm, stormSentryDamage, stormDirectDamage, eitrController, huginProgression, worthiness);
            AnnounceMultiplayer(context, "mjolnir.clonestorm", player.transform.position);
                logger.LogDebug($"Mjolnir Clone Storm launched with {actualCount} hammers (isMax={isMaxForm}, overcharged={overchargePaid}).");
            }
            finally
            {
                eitrController.EndChannel(player);
            }
        }

        /// <summary>
        /// Detects the frame the sequence finishes, undoes the motion override and attack pause,
        /// and then lets a pending Hugin hint show.
        /// </summary>
        internal void Tick(Player player, MjolnirAbilityContext context, MjolnirSentryController sentry, float deltaTime)
        {
            if (sequence.IsSequenceActive)
            {
                sequence.Tick(player, context, sentry, deltaTime);
                if (!sequence.IsSequenceActive && wasOverridingMotion)
                {
                    wasOverridingMotion = false;
                    sentry.SetMotionOverride(false);
                    // Clear attack pause so normal Sentry resumes
                    sentry.PauseAttacks(false);
                    logger.LogDebug("Sentry Power sequence finished, normal Sentry resumed.");
                    huginProgression.TryShowPending(player);
                }
            }
        }

        /// <summary>
        /// Returns every part to idle: charge flags, Eitr channel, Hugin progress, sequence and
        /// pooled phantoms. The sentry is resumed only when one is passed in.
        /// </summary>
        internal void Cancel(AbilityCancelReason reason, MjolnirSentryController sentry = null)
        {
            isCharging = false;
            chargeFeedbackStage = 0;
            overchargePaid = false;
            // End any in-progress Eitr channel
            eitrController.EndChannel(Player.m_localPlayer);
            huginProgression.Reset();
            sequence.Reset();
            pool.ReleaseAll();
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

        /// <summary>
        /// Broadcasts the launch when a network service and a token exist. Any exception is
        /// swallowed so the local power still runs.
        /// </summary>
        private static void AnnounceMultiplayer(MjolnirAbilityContext context, string abilityId, Vector3 origin)
        {
            try
            {
                Networking.MjolnirNetService net = Networking.MjolnirNetService.Current;
                if (net != null && context.Token != null)
                {
                    net.AnnounceAbility(context.Token, abilityId, origin, 1f);
                }
            }
            catch { /* optional */ }
        }

        /// <summary>
        /// Unsubscribes first, then cancels without a sentry, so the sentry's pause and motion
        /// override are not reset here before the pool is disposed.
        /// </summary>
        public void Dispose()
        {
            config.Model.SettingChanged -= OnModelChanged;
            Cancel(AbilityCancelReason.ModDisabled);
            eitrController.EndChannel(Player.m_localPlayer);
            pool.Dispose();
        }
    }
}
