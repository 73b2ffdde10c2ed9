using System;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Passives;
using ValheimMjolnir.Gameplay.Services;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Abilities
{
    // "Call the storm." The configured environment is forced through the
    // weather service for a duration scaled by the charge of the hold, and
    // volleys of lightning strike around the caster while it lasts.
    //
    // All engine state is reverted in one place (`MjolnirWeatherService.Restore`).
    internal sealed class SummonStormAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.summonstorm";
        private const string DrainId = "mjolnir.summonstorm.upkeep";

        private readonly MjolnirPassiveController passives;
        private readonly MjolnirWeatherService weather;

        private Player owner;
        private float started;
        private float duration;
        private bool active;

        private MjolnirLoopingSound ambience;

        // The storm of this cast, frozen at the moment the feat resolved. See
        // SummonedStormProfile -- nothing below is re-read per tick.
        private SummonedStormProfile profile;
        private float nextVolleyAt;

        // The held windup. Released past the grace period, the slam input
        // casts. `holdStart < 0` means no hold.
        private Player holdingPlayer;
        private float holdInputSeenAt;
        private bool beginRefusalLogged;
        private const float AbandonUnvisitedHoldAfterSeconds = 0.35f;
        private MjolnirStormCallEffects chargeEffects;

        // The landing after the release. The cast lands a short, cancellable
        // beat after the release, on the overlay's own contact frame.
        private Player castPlayer;
        /// <summary>
        /// -1 means no cast is pending.
        /// </summary>
        private float castLandsAt = -1f;
        private float castCharge;
        private const float AbandonCastAfterSeconds = 2f;
        private float holdStart = -1f;


        internal SummonStormAbility(MjolnirPassiveController passives, MjolnirWeatherService weather)
        {
            this.passives = passives;
            this.weather = weather;
        }


        public string Id => AbilityId;

        public bool IsActive => active;

        /// <summary>A summoned storm is running, or the weather is still
        /// transitioning out of one.</summary>
        internal bool IsSummonedStormActive => active || weather.IsTransitioningOut;

        /// <summary>A hold is in progress.</summary>
        internal bool IsCharging => holdStart >= 0f;

        /// <summary>How long the club has been raised.</summary>
        internal float ChargeSeconds
        {
            get
            {
                if (holdStart < 0f)
                {
                    return 0;
                }

                // Clamped so a negative elapsed time never reads as charge.
                return Mathf.Max(0, Time.time - holdStart);
            }
        }

        /// <summary>How much of the storm remains, 0..1.</summary>
        internal float Remaining01 => active
            ? StormSummonPolicy.Remaining01(Time.time - started, duration)
            : 0;

        /// <summary>Seconds remaining, or -1 when none is active.</summary>
        internal float RemainingSeconds =>
            active ? Mathf.Max(0, duration - (Time.time - started)) : -1;

        public bool CanStart(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            // "is null" catches a true null reference; "!player" uses Unity's overloaded bool to
            // also reject a destroyed Player.
            if (player is null || !player || active || !context.Config.EnableSummonStorm.Value)
            {
                return false;
            }

            string environment = context.Config.SummonStormEnvironment.Value;
            // Stamina is not checked here: its cost depends on the charge of the hold, which only
            // Start receives.
            return AbilityGate.CanStart(context, player, AbilityId, player.GetRightItem(), true) &&
                   StormSummonPolicy.CanSummon(passives.Charge, context.Config.SummonStormCharge.Value) &&
                   weather.IsEnvironmentAvailable(environment);
        }

        /// <summary>
        /// Starts the storm at zero charge.
        /// </summary>
        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            // Charge 0 gives the least of everything the charge scales.
            return Start(context, 0);
        }

        /// <summary>
        /// Starts the storm at the given charge, which scales its duration,
        /// stamina cost and strikes. A storm that cannot be forced is refused
        /// with a message.
        /// </summary>
        public AbilityStartResult Start(MjolnirAbilityContext context, float charge01)
        {
            Player player = context.Player;
            if (player is null || !player)
            {
                return AbilityStartResult.InvalidState;
            }

            if (!context.Config.EnableSummonStorm.Value || active)
            {
                return AbilityStartResult.Rejected;
            }

            // Refuse yields a non-null result only when a gate fails; that result is returned
            // unchanged.
            if (AbilityGate.Refuse(context, player, AbilityId, player.GetRightItem(), requireItem: true,
                    requireCooldown: true) is { } refusal)
            {
                return refusal;
            }

            string environment = context.Config.SummonStormEnvironment.Value;

            if (!StormSummonPolicy.CanSummon(passives.Charge, context.Config.SummonStormCharge.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_no_charge");
                return AbilityStartResult.Blocked;
            }

            // The profile is computed once and read by everything downstream
            // -- the stamina gate, the forcing, and the upkeep -- so a Start
            // can never announce one cost and charge another.
            SummonedStormProfile candidate = StormCallMath.Build(charge01,
                context.Config.SummonStormDurationSeconds.Value,
                context.Config.SummonStormStaminaCost.Value,
                context.Config.SummonStormStrikeIntervalSeconds.Value,
                context.Config.SummonStormStrikeRadius.Value,
                context.Config.SummonStormStrikeDamage.Value,
                context.Config.SummonStormStrikesPerVolley.Value,
                CallerStanding(context, player));

            // The same cost is checked here and paid below.
            float staminaCost = candidate.StaminaCost;
            if (!context.Config.NoStaminaCost.Value && !context.Stamina.CanPay(player, staminaCost))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.Blocked;
            }

            // Forcing the weather is the only gate that changes world state, so it runs last: once
            // it succeeds nothing below refuses, and an earlier refusal never leaves a forced
            // environment behind to restore.
            if (!weather.IsEnvironmentAvailable(environment) || !weather.TryForce(environment))
            {
                context.Messages.Show(player, "$msg_mjolnir_no_storm");
                return AbilityStartResult.Blocked;
            }

            // The profile and duration are stored only after the weather is forced, so a refused
            // Start leaves the previous state untouched.
            profile = candidate;
            duration = candidate.DurationSeconds;

            // Every gate has passed and the storm is real: only now is the
            // feat paid for.
            passives.SpendCharge();
            context.Stamina.Pay(player, staminaCost);
            context.Cooldowns.Start(AbilityId, context.Config.SummonStormCooldown.Value);
            owner = player;
            started = Time.time;
            active = true;
            MjolnirRestingSite.Current?.NotifyFirstStorm();

            // The first volley comes due a full interval in, not immediately.
            nextVolleyAt = Time.time + profile.StrikeIntervalSeconds;

            float upkeep = context.Config.SummonStormUpkeepPerSecond.Value;
            if (upkeep > 0f)
            {
                // The drain runs only for a positive upkeep, while Stop always ends it by the same
                // id.
                context.Stamina.BeginDrain(DrainId, upkeep);
            }

            // Presentation is best-effort.
            try
            {
                player.RaiseSkill(Skills.SkillType.Clubs, 1.5f);

                MjolnirEffects.CreateAreaLightningImpact(player.transform.position, context.Config,
                    Mathf.Lerp(0.9f, 1.4f, profile.Charge01));
                MjolnirEffects.Shake(player.transform.position, 35f, Mathf.Lerp(0.8f, 1.3f, profile.Charge01),
                    context.Config);
                player.AddNoise(140f);
                MjolnirAudio.Play(ValheimMjolnir.Core.Gameplay.MjolnirSoundCue.SummonStorm,
                    player.transform.position, context.Config);

                // Attached once per storm, not per tick: a loop cut and
                // restarted every frame drops the sound out and back in.
                ambience = MjolnirLoopingSound.Attach(ValheimMjolnir.Core.Gameplay.MjolnirSoundCue.SummonStormLoop,
                    player.transform, context.Config);
                ambience?.SetLevel(1f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir storm summon presentation failed: {exception}");
            }

            context.Logger.LogDebug($"Mjolnir summoned '{environment}' for {duration:0.0}s at charge {profile.Charge01:0.00} " +
                                    $"({profile.StrikesPerVolley} strikes every {profile.StrikeIntervalSeconds:0.0}s " +
                                    $"within {profile.StrikeRadius:0.0}m for {profile.StrikeDamage:0}).");
            return AbilityStartResult.Started;
        }


        // -------------------------------------------------------------------
        // Hold and release. The host calls this every Update while the
        // ability holds the modifier chord; it owns the wind-up state and
        // decides when release gestures start and commit.
        // -------------------------------------------------------------------

        /// <summary>Once per Update while the ability holds the chord --
        /// arms, advances, casts on release, or stands down.</summary>
        internal void TickInput(MjolnirAbilityContext context, Player player, bool modifierHeld)
        {
            // Stamped before any early return, so every visit, including the ones that abandon,
            // counts as seen by the hold watchdog in Tick.
            holdInputSeenAt = Time.time;

            // Letting go of the modifier, or the feat being disabled, stands
            // the hold down without casting.
            if (!modifierHeld || !context.Config.EnableSummonStorm.Value)
            {
                AbandonHold(context);
                return;
            }

            // The cancel verb stands the call down even after commitment.
            // The check must run BEFORE the release branch below, or a
            // release while cancelling would commit the call.
            if (context.Input.IsDown(context.Input.CancelAbility))
            {
                AbandonHold(context);
                return;
            }

            if (!context.Input.IsPressed(context.Input.OverheadSlam))
            {
                ResolveRelease(context, player);
                return;
            }

            // A storm already running refuses a new hold.
            if (active)
            {
                // The message is logged only when a hold had been armed, so holding the slam input
                // while a storm runs with no hold armed logs nothing frame after frame.
                if (holdStart >= 0f)
                {
                    context.Logger.LogInfo("Mjolnir summon storm: a summoned storm is already running.");
                }

                AbandonHold(context);
                return;
            }

            // A hold armed by another player is re-armed for this one rather than continued.
            if (holdStart < 0 || holdingPlayer != player)
            {
                BeginHold(context, player);
                return;
            }

            // Losing the right to the throw mid-hold stands the call down
            // silently.
            if (!CanContinueHold(context, player))
            {
                AbandonHold(context);
                return;
            }

            TickHold(context);
        }

        private void BeginHold(MjolnirAbilityContext context, Player player)
        {
            ItemDrop.ItemData item = player.GetRightItem();
            if (item is null || !MjolnirItemIdentity.IsMjolnir(item) ||
                !AbilityConflictRules.CanStart(AbilityId, context.State.Ability, context.State.Hammer) ||
                !CanContinueHold(context, player))
            {
                // Latched so a refused raise is logged once per run of refusals, not every frame;
                // the latch resets when a hold arms, when a release comes with no hold, or when a
                // hold is abandoned.
                if (!beginRefusalLogged)
                {
                    beginRefusalLogged = true;
                    context.Logger.LogDebug("Mjolnir storm call refused to raise: " +
                                            $"held={item is not null && MjolnirItemIdentity.IsMjolnir(item)}, " +
                                            $"hammer={context.State.Hammer}, ability={context.State.Ability}.");
                }

                return;
            }

            beginRefusalLogged = false;

            // Pose and charge effects are cosmetic -- the hold itself
            // completes regardless.
            holdStart = Time.time;
            holdingPlayer = player;
            try
            {
                context.Host.EnsureAnimation(player).BeginStormCall();
                chargeEffects = MjolnirStormCallEffects.Attach(player, context.Config);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir storm call presentation failed to start: {exception}");
            }
        }

        private void TickHold(MjolnirAbilityContext context)
        {
            float holdSeconds = Time.time - holdStart;
            float grace = context.Config.SummonStormHoldSeconds.Value;
            // This charge only drives the pose and the effects; the charge the storm is cast at is
            // read on release through Charge01.
            float charge01 = StormCallMath.HoldProgress(holdSeconds, grace,
                context.Config.SummonStormMaximumChargeSeconds.Value);

            context.Animation?.SetStormCharge(charge01);
            chargeEffects?.SetCharge(charge01);
        }

        private static bool CanContinueHold(MjolnirAbilityContext context, Player player)
        {
            return MjolnirAbilityCommon.CanContinueThrow(player) &&
                   !player.IsSwimming() &&
                   player.GetRightItem() is { } item && MjolnirItemIdentity.IsMjolnir(item);
        }

        private void ResolveRelease(MjolnirAbilityContext context, Player player)
        {
            // A release with no armed hold casts nothing.
            if (holdStart < 0)
            {
                // No hold was armed: only reset the refusal log latch.
                beginRefusalLogged = false;
                return;
            }

            // Read once, so the charge and the commit decision agree on the
            // hold the player actually released.
            float heldSeconds = Time.time - holdStart;
            float grace = context.Config.SummonStormHoldSeconds.Value;
            float charge01 = StormCallMath.Charge01(heldSeconds, grace,
                context.Config.SummonStormMaximumChargeSeconds.Value);

            // Released after the grace period, by the player who armed it.
            bool committed = StormCallMath.IsCommitted(heldSeconds, grace) &&
                             holdingPlayer == player;

            // The hold is ended before Start, so the pose lowers and the charge effects are
            // released whether the cast is started, refused or blocked.
            EndHold(context);

            if (!committed)
            {
                context.Logger.LogDebug($"Mjolnir storm call released at {heldSeconds:0.00}s, below the " +
                                        $"{grace:0.00}s commit point.");
                return;
            }

            AbilityStartResult result = Start(context, charge01);

            // Only a started storm plays the cast; it lands after a short
            // beat on the release overlay's own contact frame (`BeginCast`).
            if (result == AbilityStartResult.Started)
            {
                BeginCast(context, player, charge01);
            }

            context.Logger.LogInfo($"Mjolnir summon storm: {result} at charge {charge01:0.00}.");
        }

        // -------------------------------------------------------------------
        // The landing. The cast pose plays at the release, and the burst and
        // strikes resolve on the tick after `OverheadSlamImpactDelay`. Any
        // lost precondition cancels the landing cleanly.
        // -------------------------------------------------------------------
        private void BeginCast(MjolnirAbilityContext context, Player player, float charge01)
        {
            castPlayer = player;
            castCharge = charge01;

            // Stays false if TryPlay throws, so the fallback pose below still plays.
            bool usingDonorOverlay = false;
            try
            {
                context.Animation?.CancelStormPose();
                string donor = context.Config.OverheadSlamAnimationDonor.Value;
                usingDonorOverlay = MjolnirBorrowedAnimation.TryPlay(player, donor, context.Logger);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir storm cast animation failed: {exception}");
            }

            if (!usingDonorOverlay)
            {
                try
                {
                    context.Animation?.BeginStormCast();
                }
                catch (Exception exception)
                {
                    context.Logger.LogWarning($"Mjolnir storm cast fallback pose failed: {exception}");
                }
            }

            // With the borrowed overlay the landing waits for its contact frame, the delay clamped
            // at zero: a 0.4s delay released at 10.0 lands at 10.4. Without it the cast lands on
            // the next Tick.
            castLandsAt = usingDonorOverlay
                ? Time.time + Mathf.Max(0, context.Config.OverheadSlamImpactDelay.Value)
                : Time.time;
        }

        private void TickCast(MjolnirAbilityContext context)
        {
            // -1 means no cast is pending.
            if (castLandsAt < 0f)
            {
                return;
            }

            Player player = castPlayer;
            if (player is null || !player || player.IsDead() || player.IsTeleporting())
            {
                ClearCast();
                return;
            }

            // Only reached if Tick stops running for a while: a cast due at 10.4 is dropped if
            // still pending after 12.4.
            if (Time.time > castLandsAt + AbandonCastAfterSeconds)
            {
                context.Logger.LogWarning("Mjolnir storm cast outlived its landing window and was abandoned.");
                ClearCast();
                return;
            }

            if (Time.time < castLandsAt)
            {
                return;
            }

            // Copied before ClearCast, which zeroes castCharge.
            float charge01 = castCharge;
            // Cleared before landing, so a throw from LandCast cannot make the same cast land
            // again on the next tick.
            ClearCast();
            LandCast(context, player, charge01);
        }

        private static void LandCast(MjolnirAbilityContext context, Player player, float charge01)
        {
            // The cast: radial lightning around the caster, scaled gently by
            // charge, then the slam impact, pulse and shake.
            Vector3 position = player.transform.position;
            int branches = context.Config.SummonStormCastLightningBranches.Value;
            // Charge is clamped to 0..1, so the scale stays within 0.7..1.2: a charge of 0.5 gives
            // 0.95, scaling both damage and effects.
            float castScale = Mathf.Lerp(0.7f, 1.2f, Mathf.Clamp01(charge01));
            if (branches > 0)
            {
                try
                {
                    context.Impact.DeployRadialLightning(player, position,
                        branches,
                        context.Config.SummonStormCastSpreadRadius.Value,
                        context.Config.SummonStormCastLightningRadius.Value,
                        context.Config.SummonStormCastLightningDamage.Value * castScale,
                        0f,
                        castScale);
                }
                catch (Exception exception)
                {
                    context.Logger.LogError($"Mjolnir storm cast lightning failed: {exception}");
                }
            }

            try
            {
                MjolnirEffects.CreateSlamImpact(position, Vector3.up, context.Config, true);
                MjolnirEffects.PulseAbilityLightning(player, context.Config);
                // The shake reaches three times the spread: a 6m spread shakes out to 18m.
                MjolnirEffects.Shake(position, context.Config.SummonStormCastSpreadRadius.Value * 3f, castScale, context.Config);
                player.AddNoise(100);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir storm cast presentation failed: {exception}");
            }


            context.Logger.LogDebug($"Mjolnir storm cast landed at charge {charge01:0.00}.");
        }

        private void ClearCast()
        {
            castPlayer = null;
            castLandsAt = -1f;
            castCharge = 0f;
        }

        private void AbandonHold(MjolnirAbilityContext context)
        {
            if (holdStart < 0)
            {
                // With no hold armed, leftover charge effects are still released.
                ReleaseChargeEffects();
                beginRefusalLogged = false;
                return;
            }

            EndHold(context);
        }

        private void EndHold(MjolnirAbilityContext context)
        {
            // State is cleared before the pose call, so a throwing animation still leaves no hold
            // armed.
            ClearHold();

            try
            {
                context.Animation?.EndStormCall();
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir storm call pose failed to lower: {exception}");
            }

            ReleaseChargeEffects();
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            // Both run before the active check, because a hold and a pending cast can exist while
            // no storm is running.
            TickHoldWatchdog(context);
            TickCast(context);

            if (!active)
            {
                return;
            }

            Player player = owner;
            if (player is null || !player || player.IsDead())
            {
                Stop(context);
                return;
            }

            // If our forced state has been lost, there is nothing left to
            // hold.
            if (!weather.TickTransition(deltaTime))
            {
                context.Messages.Show(player, "$msg_mjolnir_storm_lost", duration: 5);
                Stop(context);
                return;
            }

            // Natural end: the duration is spent.
            if (StormSummonPolicy.IsExpired(Time.time - started, duration))
            {
                Stop(context);
                return;
            }

            // Upkeep: when the caster can no longer pay, the storm is put
            // down.
            if (context.Config.SummonStormUpkeepPerSecond.Value > 0 &&
                !context.Config.NoStaminaCost.Value &&
                !context.Stamina.CanPay(player, 0.01f))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina", duration: 1.5f);
                Stop(context);
                return;
            }

            TickVolleys(context, player);
        }

        /// <summary>
        /// The key-up can arrive on a frame where the input router does not
        /// visit us, so a hold that stops being visited is ended rather than
        /// leaving the club raised forever.
        /// </summary>
        private void TickHoldWatchdog(MjolnirAbilityContext context)
        {
            // A hold last visited at 5.00 is lowered once Time.time passes 5.35.
            if (holdStart < 0 || Time.time - holdInputSeenAt <= AbandonUnvisitedHoldAfterSeconds)
            {
                return;
            }

            context.Logger.LogDebug("Mjolnir storm call: the input router stopped reaching a raised hammer; " +
                                    "lowering it.");
            EndHold(context);
        }

        private void TickVolleys(MjolnirAbilityContext context, Player player)
        {
            // With no strikes or no damage, volleys never fire and nextVolleyAt is left as it is.
            if (profile.StrikesPerVolley <= 0 || profile.StrikeDamage <= 0f || Time.time < nextVolleyAt)
            {
                return;
            }

            // Rescheduled from now, not from the previous due time: a late frame pushes later
            // volleys back instead of firing several at once to catch up. With a 3s interval, a
            // volley that fires at 103.4 sets the next for 106.4.
            nextVolleyAt = Time.time + profile.StrikeIntervalSeconds;

            try
            {
                context.Impact.DeployStormStrikes(player, player.transform.position,
                    profile.StrikesPerVolley,
                    profile.StrikeRadius,
                    context.Config.SummonStormStrikeImpactRadius.Value,
                    profile.StrikeDamage,
                    Mathf.Lerp(0.75f, 1.2f, profile.Charge01));
            }
            catch (Exception exception)
            {
                context.Logger.LogError($"Mjolnir storm volley failed: {exception}");
            }
        }

        /// <summary>
        /// All timing runs off Time.time in Tick, so there is nothing to do per physics step.
        /// </summary>
        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
        {
        }

        public void Release(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            // Only an armed hold is resolved; with no hold this does nothing.
            if (player is not null && player && holdStart >= 0)
            {
                ResolveRelease(context, player);
            }
        }

        internal void Stop(MjolnirAbilityContext context)
        {
            bool wasActive = active;

            // Storm state first, unconditionally: the reversal lives in one
            // place -- the weather service.
            weather.Restore();

            active = false;
            owner = null;
            started = 0f;
            duration = 0f;
            profile = default;
            nextVolleyAt = 0f;

            // Stop also lowers any hold in progress and releases its charge effects.
            EndHold(context);

            StopAmbience();
            context.Stamina.StopDrain(DrainId);

            // The log marks only a storm that was really running; the resets above happen either
            // way.
            if (!wasActive)
            {
                return;
            }

            context.Logger.LogDebug("Mjolnir's summoned storm ended.");
        }

        private void ClearHold()
        {
            holdStart = -1f;
            holdingPlayer = null;
            beginRefusalLogged = false;
        }

        private void ReleaseChargeEffects()
        {
            // The field is nulled before Release, so the same effects are never released twice,
            // even if Release throws.
            MjolnirStormCallEffects effects = chargeEffects;
            chargeEffects = null;
            if (effects != null)
            {
                effects.Release();
            }
        }

        private void DetachChargeEffects()
        {
            MjolnirStormCallEffects effects = chargeEffects;
            chargeEffects = null;
            if (effects != null)
            {
                effects.Detach();
            }
        }

        private void StopAmbience()
        {
            // Same swap as ReleaseChargeEffects: the field is nulled before Release.
            MjolnirLoopingSound audio = ambience;
            ambience = null;
            if (audio != null)
            {
                audio.Release();
            }
        }


        /// <summary>Stops the storm and any pending cast, whatever the
        /// reason.</summary>
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            Stop(context);
            // Stop leaves a pending cast alone, so it is cleared here as well.
            ClearCast();
        }

        /// <summary>Deactivation and world-load cleanup. This path must be safe
        /// without a valid local player: it can run while the world is
        /// shutting down.</summary>
        public void ForceCleanup(MjolnirAbilityContext context)
        {
            ClearCast();

            // The charge effects are detached first, then the pose is
            // cancelled; every step below is best-effort.
            try
            {
                // After this, chargeEffects is null, so the release inside Stop's EndHold finds
                // nothing left to release.
                DetachChargeEffects();
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir storm call effect cleanup failed: {exception}");
            }

            try
            {
                context.Animation?.CancelStormPose();
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir storm call pose cleanup failed: {exception}");
            }

            try
            {
                // If Stop throws partway, the fallback below repeats each of its steps on its own,
                // so one failure does not leave the storm flagged active or the weather forced.
                Stop(context);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir summon storm force cleanup failed: {exception}");
                try
                {
                    // The weather restore has its own try, so a throw here still lets the field
                    // resets below run.
                    weather.Restore();
                }
                catch (Exception weatherException)
                {
                    context.Logger.LogWarning($"Mjolnir could not restore the weather: {weatherException}");
                }

                active = false;
                owner = null;
                started = 0f;
                duration = 0f;
                nextVolleyAt = 0f;
                profile = default;
                ClearHold();
                try
                {
                    StopAmbience();
                    context.Stamina.StopDrain(DrainId);
                }
                catch (Exception drainException)
                {
                    context.Logger.LogWarning(
                        $"Mjolnir storm call secondary cleanup failed: {drainException}");
                }
            }
        }

        /// <summary>Worthiness scale for the storm, from the caster's tier.
        /// Disabled tiers or bypass read 1.0.</summary>
        private static float CallerStanding(MjolnirAbilityContext context, Player player)
        {
            // 1 leaves the storm unscaled.
            if (!context.Config.EnableWorthinessTiers.Value || context.Worthiness.IsBypassed)
            {
                return 1f;
            }

            return StormCallMath.TierScale(
                WorthinessTierPolicy.FromLevel(context.Worthiness.GetWorthinessLevel(player)));
        }
    }
}
