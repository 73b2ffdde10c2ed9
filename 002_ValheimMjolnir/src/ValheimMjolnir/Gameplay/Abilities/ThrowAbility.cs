/*
 * Implements the hammer's charge-and-throw ability. Start checks the held hammer, stamina and
 * authority, records when charging begins, and creates the glow and hum. Each frame Tick drives
 * TickCharge, which builds a ThrowProfile from the seconds held and feeds it to animation, HUD and
 * effects; letting go of the button arms a pending release. Tick then waits for the animation's
 * release event or a 1.5-second watchdog before calling Release, which pays stamina and
 * durability, unequips the hammer and spawns the world actor. Cancel, ForceCleanup and
 * RecoverFailedRelease return the shared fields to idle, and each state change is wrapped in an
 * authority Preview followed by Commit or Abandon.
 */
using System;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace ValheimMjolnir.Gameplay.Abilities
{
    /// <summary>
    /// The ability is idle when chargeStart is below zero and releasePending is false, charging
    /// while chargeStart is zero or more, and awaiting release once TickCharge has set
    /// releasePending.
    /// </summary>
    internal sealed class ThrowAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.throw";
        /// <summary>
        /// Seconds after releaseArmedAt at which Tick releases the throw even if the animation
        /// never reports its release event.
        /// </summary>
        private const float ReleaseWatchdogSeconds = 1.5f;
        /// <summary>
        /// -1 means not charging; otherwise it is the time from which charge is counted, which can
        /// lie in the future while the charged-throw cooldown is still running.
        /// </summary>
        private float chargeStart = -1f;
        /// <summary>
        /// Time at which TickCharge armed the release; -1 when no release is pending.
        /// </summary>
        private float releaseArmedAt = -1f;
        /// <summary>
        /// True while chargeStart has been pushed forward past a running cooldown, so
        /// StormChargeElapsed knows to pin it once the cooldown ends.
        /// </summary>
        private bool stormChargeWaiting;
        /// <summary>
        /// Set when the throw button is let go while the inventory is open; the charge then waits
        /// for a fresh press instead of releasing.
        /// </summary>
        private bool fitInventoryRelease;
        /// <summary>
        /// Starts counting after any remaining cooldown, e.g. 3 seconds left at time 100 gives
        /// chargeStart 103 with the waiting flag set; with no cooldown it starts now.
        /// </summary>
        private void StormBeginCharge(Player player)
        {
            float remaining = StormThrowRemaining(player);
            stormChargeWaiting = remaining > 0f;
            chargeStart = Time.time + remaining;
        }
        /// <summary>
        /// Returns 0 when not charging, and also while the cooldown runs, sliding chargeStart
        /// forward each frame. Once the cooldown is over it counts from its end, e.g. start pinned
        /// at 103 and time 104.5 gives 1.5 seconds.
        /// </summary>
        private float StormChargeElapsed(Player player)
        {
            if (chargeStart < 0f) return 0f;
            float remaining = StormThrowRemaining(player);
            if (remaining > 0f) { stormChargeWaiting = true; chargeStart = Time.time + remaining; return 0f; }
            if (stormChargeWaiting)
            {
                // The start predicted last frame can be slightly later than now; clamping it to
                // now makes counting begin this frame.
                chargeStart = Mathf.Min(chargeStart, Time.time);
                stormChargeWaiting = false;
            }
            return Mathf.Max(0f, Time.time - chargeStart);
        }
        /// <summary>
        /// Fraction of the 10-second full charge, e.g. 4 seconds gives 0.4; -1 tells the HUD that
        /// nothing is charging.
        /// </summary>
        internal float StormHudCharge(Player player)
        {
            return IsCharging ? Mathf.Clamp01(StormChargeElapsed(player) / 10f) : -1f;
        }
        /// <summary>
        /// Reads the per-character charged-throw cooldown that Release starts under the same key.
        /// </summary>
        internal static float StormThrowRemaining(Player player)
        {
            return StormCooldownPersistence.Remaining(StormCooldownPersistence.CharacterId(player), "mjolnir.chargedthrow");
        }
        /// <summary>
        /// The hammer item being charged or thrown; TickCharge cancels if it is no longer the
        /// right-hand item.
        /// </summary>
        private ItemData pendingToken;
        /// <summary>
        /// Captured when the release is armed; Release reads its charge, speed and tier.
        /// </summary>
        private ThrowProfile pendingProfile;
        private MjolnirThrowVariant pendingVariant;
        private bool releasePending;
        /// <summary>
        /// Read by Release to start recall on the new actor at once; cleared by Start, Cancel and
        /// ClearPending.
        /// </summary>
        private bool recallAfterReleaseRequested;
        /// <summary>
        /// Glow and hum are owned here and released only through DestroyChargeFeedback.
        /// </summary>
        private MjolnirHammerLight chargeGlow;
        private AudioSource chargeHum;
        /// <summary>
        /// Once charge presentation throws, it is not retried until the charge ends, so one fault
        /// doesn't log every frame.
        /// </summary>
        private bool chargePresentationFaulted;

        public string Id => AbilityId;
        /// <summary>
        /// Covers both the charging phase and the wait for the release event.
        /// </summary>
        public bool IsActive => chargeStart >= 0f || releasePending;
        internal bool IsCharging => chargeStart > 0f;
        internal bool IsReleasePending => releasePending;

        /// <summary>
        /// May be called during a charge or a pending release; Release honours it after the actor
        /// spawns.
        /// </summary>
        internal void RequestRecallAfterRelease()
        {
            recallAfterReleaseRequested = true;
        }

        /// <summary>
        /// Only a quick gate on player, hammer identity and no pending release; Start repeats these
        /// and adds worthiness, busy, stamina and authority checks.
        /// </summary>
        public bool CanStart(MjolnirAbilityContext context)
        {
            var player = context.Player;
            if (player == null || !player || releasePending) return false;
            var right = player.RightItem;
            return right != null && MjolnirItemIdentity.IsMjolnir(right);
        }

        /// <summary>
        /// Checks run in order: flight, held hammer, worthiness, busy state, minimum stamina, then
        /// authority. Nothing is changed before the authority preview succeeds, and any exception
        /// after that is abandoned, cancelled and rethrown.
        /// </summary>
        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            var player = context.Player;
            if (player == null || !player) return AbilityStartResult.InvalidState;
            // While flying, the held hammer belongs to flight, so no charge may begin.
            if (context.Host.FlightOwner == player)
            {
                context.Logger.LogDebug("Rejected in-flight throw charge; flight retains the held hammer.");
                return AbilityStartResult.Blocked;
            }

            var right = player.RightItem;
            if (right == null || !MjolnirItemIdentity.IsMjolnir(right))
            {
                context.Messages.Show(player, "$msg_mjolnir_equip_first");
                return AbilityStartResult.InvalidState;
            }

            if (!context.Worthiness.CanUse(player, right, true, true)) return AbilityStartResult.NotUnlocked;
            if (player.InAttack() || player.IsStaggering() || player.IsTeleporting())
            {
                context.Messages.Show(player, "$msg_mjolnir_busy");
                return AbilityStartResult.InvalidState;
            }
            // 13 is the same base cost Release charges at zero charge; more charge raises the
            // cost, so Release checks stamina again.
            if (!context.Stamina.CanPay(player, 13f))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }

            var authorityPreview = context.Authority.Preview(right, MjolnirCommand.BeginThrowCharge);
            if (!authorityPreview.ShouldProceed) return AbilityStartResult.Blocked;
            try
            {
                chargeStart = Time.time;
                // Overwrites the start time just set, pushing it past any running charged-throw
                // cooldown.
                StormBeginCharge(player);
                fitInventoryRelease = false;
            pendingToken = right;
            recallAfterReleaseRequested = false;
            chargePresentationFaulted = false;
            // Marks the item as charging; Cancel resets this to Held if the charge ends before
            // release.
            right.m_customData["com.jalledex.valheimmjolnir.state"] = "ChargingThrow";
            // The Quick tier is only a starting pose; TickCharge picks the variant again from the
            // real tier when it arms the release.
            pendingVariant = SelectVariant(player, ThrowChargeTier.QuickThrow);
            context.Host.EnsureAnimation(player).BeginCharge(pendingVariant, context.Config);
            // A presentation fault is logged and its effects removed, but the charge itself still
            // commits.
            try
            {
                Transform anchor = StormChargeSpin.Anchor
                    ?? MjolnirEffects.FindHammerEffectAnchor(player.gameObject);
                if (anchor != null)
                {
                    // Removes any leftover glow or hum so a new charge never leaves two attached.
                    DestroyChargeFeedback();
                    chargeGlow = MjolnirEffects.CreateStateLight(anchor, context.Config, MjolnirLightPhase.Charging);
                    chargeHum = MjolnirEffects.CreateChargeHum(anchor);
                }
            }
            catch (Exception exception)
            {
                chargePresentationFaulted = true;
                context.Logger.LogWarning($"Mjolnir throw charge presentation failed: {exception}");
                DestroyChargeFeedback();
            }
                context.Authority.Commit(authorityPreview);
            }
            catch
            {
                context.Authority.Abandon(authorityPreview, "exception");
                // Cancel sees chargeStart and pendingToken already set and so undoes this partial
                // start.
                Cancel(context, AbilityCancelReason.ExceptionRecovery);
                throw;
            }
            MjolnirRestingSite.Current?.NotifyFirstThrow();
            return AbilityStartResult.Started;
        }

        /// <summary>
        /// Charge handling runs first, so a release armed this frame can fire in the same frame if
        /// the animation's release event is already there.
        /// </summary>
        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            var player = context.Player;
            if (player == null || !player) return;

            if (chargeStart >= 0f) TickCharge(context, player);
            if (!releasePending) return;

            // With no hammer or no animation driver the release can't proceed, so the ability
            // cancels as HammerLost.
            if (pendingToken == null || context.Animation == null)
            {
                Cancel(context, AbilityCancelReason.HammerLost);
                return;
            }

            // E.g. armed at 10.0 and now 11.5 gives 1.5 seconds, so the watchdog fires.
            bool watchdogExpired = releaseArmedAt >= 0f && Time.time - releaseArmedAt >= ReleaseWatchdogSeconds;
            if (context.Animation.TryConsumeReleaseEvent() || watchdogExpired)
            {
                // The throw event is the normal trigger; the watchdog releases
                // the throw if that event never arrives.
                if (watchdogExpired)
                {
                    context.Logger.LogWarning("Mjolnir's throw release marker never arrived; releasing on the watchdog rather than leaving the throw armed.");
                }
                Release(context);
            }
        }

        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
        {
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, an open inventory alone keeps the charge alive
        /// unless the player is also dead, teleporting, attacking or staggering; losing the hammer
        /// from the right hand always cancels.
        /// </summary>
        private void TickCharge(MjolnirAbilityContext context, Player player)
        {
            if (!MjolnirAbilityCommon.CanContinueThrow(player)
                && (!InventoryGui.IsVisible() || player.IsDead() || player.IsTeleporting() || player.InAttack() || player.IsStaggering())
                || pendingToken == null || player.RightItem != pendingToken)
            {
                Cancel(context, AbilityCancelReason.Conflict);
                return;
            }

            float heldSeconds = StormChargeElapsed(player);
            bool autoRelease = false;
            // The profile is rebuilt every frame from the seconds held so far; the same profile is
            // kept when the release is armed.
            ThrowProfile profile = BuildProfile(context, player, heldSeconds);
            context.Animation?.SetCharge(profile);
            context.Host.Hud.SetCharge(profile);
            StormChargeSpin.Tick(player, profile.NormalizedCharge);
            StormMotionAudio.SpinTick(player, context.Config, profile.NormalizedCharge);
            StormReadySparks.Throw(player, context.Config, profile.NormalizedCharge);
            // Glow and hum are re-attached each frame to the current anchor. The glow level adds a
            // quarter of the overcharge, which BuildProfile always sets to 0.
            if (!chargePresentationFaulted)
            {
                try
                {
                    Transform anchor = StormChargeSpin.Anchor ?? MjolnirEffects.FindHammerEffectAnchor(player.gameObject);
                    if (anchor != null)
                    {
                        chargeGlow = MjolnirEffects.EnsureStateLight(
                            chargeGlow, anchor, context.Config, MjolnirLightPhase.Charging,
                            profile.NormalizedCharge + profile.Overcharge * 0.25f);
                        chargeHum = MjolnirEffects.EnsureChargeHum(chargeHum, anchor);
                    }
                    else
                    {
                        DestroyChargeFeedback();
                    }

                    MjolnirEffects.UpdateChargeHum(chargeHum, profile.NormalizedCharge);
                    EmitChargeArcs(context, player, profile);
                }
                catch (Exception exception)
                {
                    chargePresentationFaulted = true;
                    context.Logger.LogWarning($"Mjolnir throw charge presentation failed: {exception}");
                    DestroyChargeFeedback();
                }
            }
            // While the inventory is open the charge keeps growing, but release is held back;
            // letting go there only sets the flag.
            if (InventoryGui.IsVisible())
            {
                if (!context.Input.IsPressed(context.Input.ThrowRecall)) fitInventoryRelease = true;
                return;
            }
            // After the inventory closes with the button up, the next press restarts the charge
            // from zero, or from the end of any cooldown.
            if (fitInventoryRelease)
            {
                if (context.Input.IsPressed(context.Input.ThrowRecall))
                {
                    fitInventoryRelease = false;
                    StormBeginCharge(player);
                }
                return;
            }
            // Keeps charging while the button is held; release happens on button-up or when it is
            // no longer pressed.
            if (!context.Input.IsUp(context.Input.ThrowRecall)
                && context.Input.IsPressed(context.Input.ThrowRecall)
                && !autoRelease) return;

            // Arming the release sets chargeStart to -1, which stops TickCharge, and sets
            // releasePending, which hands control to Tick's release branch.
            var authorityPreview = context.Authority.Preview(pendingToken, MjolnirCommand.RequestThrowRelease);
            try
            {
                pendingProfile = profile;
                pendingVariant = SelectVariant(player, profile.Tier);
                chargeStart = -1f;
                releasePending = true;
                releaseArmedAt = Time.time;
                context.Host.Hud.ClearCharge();
                context.Animation?.RequestRelease(pendingVariant);
                context.Authority.Commit(authorityPreview);
            }
            catch
            {
                context.Authority.Abandon(authorityPreview, "exception");
                throw;
            }
        }

        /// <summary>
        /// Only schedules the host's next arc time: the interval goes from 0.2 seconds at no charge
        /// to 0.05 at full, e.g. charge 0.5 gives 0.125.
        /// </summary>
        private void EmitChargeArcs(MjolnirAbilityContext context, Player player, ThrowProfile profile)
        {
            Transform anchor = StormChargeSpin.Anchor
                ?? MjolnirEffects.FindHammerEffectAnchor(player.gameObject);
            if (anchor == null || Time.time < context.Host.NextChargeArcAt) return;
            context.Host.NextChargeArcAt = Time.time + Mathf.Lerp(0.2f, 0.05f, profile.NormalizedCharge);
        }

        /// <summary>
        /// Called from Tick once the release event or watchdog fires. It computes direction and
        /// velocity before taking authority, so failures in the try block go through
        /// RecoverFailedRelease.
        /// </summary>
        public void Release(MjolnirAbilityContext context)
        {
            var player = context.Player;
            if (player == null || !player) return;
            // Flight owns the hammer, so the pending throw is dropped without paying costs or
            // spawning anything.
            if (context.Host.FlightOwner == player)
            {
                context.Logger.LogDebug("Rejected in-flight throw release; the held hammer remains assigned to flight.");
                chargeStart = -1f;
                context.Host.Hud.ClearCharge();
                ClearPending(context);
                return;
            }

            var token = pendingToken;
            var animation = context.Animation;
            if (token == null || animation == null)
            {
                Cancel(context, AbilityCancelReason.HammerLost);
                return;
            }

            // Aim assist may swap the look direction for the direction to a nearby hostile; the
            // animation then bends it into the hand's release direction.
            Vector3 direction = GetAssistedDirection(context, player);
            Vector3 handDirection = animation.GetReleaseDirection(direction);
            // Spawns 0.18 units ahead of the hand along the release direction.
            Vector3 releaseOrigin = animation.HandPosition + handDirection * 0.18f;
            Vector3 inheritedVelocity = player.GetVelocity() * context.Config.ThrowInheritedVelocity.Value;
            // The player's scaled velocity is added, and the sum is capped at the configured
            // maximum impact speed whatever the charge.
            Vector3 releaseVelocity = Vector3.ClampMagnitude(handDirection * pendingProfile.Speed + inheritedVelocity, context.Config.ThrowMaximumImpactSpeed.Value);
            long throwSequence = context.Host.NextThrowSequence();
            var authorityPreview = context.Authority.Preview(token, MjolnirCommand.CommitThrow);
            bool authorityCommitted = false;

            try
            {
                // Cost runs from 13 at no charge to 35 at full, e.g. charge 0.5 costs 24.
                float cost = 13f + 22f * pendingProfile.NormalizedCharge;
                var tokenRef = pendingToken;
                // Stamina and durability are checked again at release, since charging may have
                // raised the cost; failing here abandons authority and Cancel returns the hammer
                // to the hand.
                if (tokenRef == null || !context.Stamina.CanPay(player, cost) || tokenRef.m_durability <= 0f)
                {
                    context.Authority.Abandon(authorityPreview, "insufficient resources");
                    Cancel(context, AbilityCancelReason.Conflict);
                    return;
                }
                float before = player.GetStamina();
                context.Stamina.Pay(player, cost);
                context.Logger.LogInfo(string.Format("Stormcaller throw: quality={0}, charge={1:F3}, requested stamina={2:F2}, actual stamina={3:F2}", tokenRef.m_quality, pendingProfile.NormalizedCharge, cost * StormDamage.CostFactor(tokenRef.m_quality), before - player.GetStamina()));
                // Durability loss is 1 at no charge up to 5 at full, never going below zero.
                tokenRef.m_durability = Mathf.Max(0f, tokenRef.m_durability - (1f + 4f * pendingProfile.NormalizedCharge));
                context.Host.StopFlight(true, false);
                // The hammer leaves the hand before the actor spawns; the state and sequence
                // written to its custom data follow it.
                player.UnequipItem(token, true);
                token.m_customData["com.jalledex.valheimmjolnir.state"] = "ThrownOutbound";
                token.m_customData["JalledexMjolnir.ThrowSequence"] = throwSequence.ToString();
                MjolnirEffects.PlayVanillaSound("sfx_mace_swing", releaseOrigin);

                var actor = MjolnirWorldActor.Spawn(player, token, releaseOrigin, releaseVelocity, pendingProfile, throwSequence, context.Config, context.Logger, animation, context.Authority, context.Host.NextReturnSequence, context.Host.NotifyActorCaught, context.Host.NotifyActorLost, context.Host.NotifyActorEvent);
                context.Host.Actor = actor;
                // Commit comes after the actor is assigned; the flag tells recovery whether
                // authority still needs abandoning.
                context.Authority.Commit(authorityPreview);
                authorityCommitted = true;
                // Charge is held seconds over 10, so only throws held longer than 5 seconds start
                // the cooldown: 150 scaled by the quality cost factor, then passed through
                // StormPowerTest.Duration.
                if (pendingProfile.NormalizedCharge > 0.5f)
                {
                    StormCooldownPersistence.Start(StormCooldownPersistence.CharacterId(player), "mjolnir.chargedthrow",
                        StormPowerTest.Duration(150f * StormDamage.CostFactor(pendingToken?.m_quality ?? StormDamage.LocalTier(player))));
                    context.Logger.LogInfo("Charged throw cooldown started.");
                }
                StormChargeSpin.Stop();
            animation.CompleteThrowRelease();
            // The flag passed says whether the actor is at least the lightning summon distance
            // from its owner.
            if (recallAfterReleaseRequested)
                actor.BeginRecall(actor.DistanceToOwner >= context.Config.LightningSummonDistance.Value);
            }
            catch (Exception exception)
            {
                RecoverFailedRelease(context, player, token, animation, authorityPreview, authorityCommitted, exception);
                return;
            }

            // Sound, particles, effects, and light are presentation. Their failure
            // never undoes a committed throw.
            try
            {
                MjolnirEffects.CreateThrowRelease(player, releaseOrigin, handDirection, pendingProfile, context.Config);
                MjolnirEffects.PulseAbilityLightning(player, context.Config);
                player.AddNoise(20f);
                if (context.Config.VerboseLogging.Value)
                    context.Logger.LogInfo($"Released Mjolnir {token.m_customData["com.jalledex.valheimmjolnir.id"]} from the hand socket at charge {pendingProfile.NormalizedCharge:0.00}.");
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir throw committed, but release presentation failed: {exception}");
            }
            finally
            {
                // Runs whether or not presentation succeeded. chargeStart was already set to -1
                // when the release was armed.
                ClearPending(context);
            }
        }

        /// <summary>
        /// Each step has its own try, so a failed rollback, re-equip or pose cancel never skips the
        /// steps after it.
        /// </summary>
        private void RecoverFailedRelease(
            MjolnirAbilityContext context,
            Player player,
            ItemData token,
            MjolnirAnimationDriver animation,
            MjolnirAuthorityPreview preview,
            bool authorityCommitted,
            Exception exception)
        {
            // Authority is abandoned only if the throw had not yet committed.
            if (!authorityCommitted)
            {
                context.Authority.Abandon(preview, "exception");
            }

            // Never imply the throw succeeded after exception recovery. Remove a
            // half-constructed actor only if it exists, then restore the canonical item.
            var actor = context.Host.Actor;
            // The host's actor reference is cleared before rollback, so nothing later treats the
            // half-built actor as live.
            context.Host.Actor = null;
            if (actor != null)
            {
                try
                {
                    actor.RollbackFailedSpawn();
                }
                catch (Exception destroyException)
                {
                    context.Logger.LogError($"Mjolnir actor rollback also failed: {destroyException}");
                }
            }

            try
            {
                token.m_customData["com.jalledex.valheimmjolnir.state"] = "Held";
                // The hammer is re-equipped only if it is still in the inventory.
                if (player.GetInventory().ContainsItem(token)) player.EquipItem(token, true);
            }
            catch (Exception restoreException)
            {
                context.Logger.LogError($"Mjolnir inventory recovery also failed: {restoreException}");
            }
            try
            {
                animation.CancelPose();
            }
            catch (Exception animationException)
            {
                context.Logger.LogWarning($"Mjolnir pose cleanup failed after throw rollback: {animationException}");
            }

            ClearPending(context);
            context.Logger.LogError($"Mjolnir throw creation failed and was safely recovered: {exception}");
            try
            {
                context.Messages.Show(player, "$msg_mjolnir_recovered");
            }
            catch (Exception messageException)
            {
                context.Logger.LogWarning($"Mjolnir recovery message failed: {messageException}");
            }
        }

        /// <summary>
        /// needsCleanup and the preview command are decided from the state before it is reset;
        /// releasePending chooses CancelRelease over CancelCharge. Local state is fully reset
        /// before Commit, so a Commit that throws is abandoned and rethrown with the ability
        /// already idle.
        /// </summary>
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            bool needsCleanup = pendingToken != null
                || chargeStart >= 0f
                || releasePending
                || chargeGlow != null
                || chargeHum != null;
            var token = pendingToken;
            var cancellationPreview = token != null && needsCleanup
                ? context.Authority.Preview(token, releasePending ? MjolnirCommand.CancelThrowRelease : MjolnirCommand.CancelThrowCharge)
                : null;

            // A pre-release charge cancellation must not leave ChargingThrow latched.
            if (pendingToken != null
                && pendingToken.m_customData != null
                && pendingToken.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out string pendingState)
                && pendingState == "ChargingThrow")
                pendingToken.m_customData["com.jalledex.valheimmjolnir.state"] = "Held";

            // Returns the hammer to the hand when no world actor has taken it.
            RestoreCancelledHammerToHand(context, token);

            chargeStart = -1f;
            releasePending = false;
            releaseArmedAt = -1f;
            recallAfterReleaseRequested = false;
            pendingToken = null;
            context.Host.NextChargeArcAt = 0f;
            // The charge pose is cancelled only if something was actually active.
            if (needsCleanup) context.Animation?.CancelThrowChargePose();
            DestroyChargeFeedback();
            chargePresentationFaulted = false;
            context.Host.Hud.ClearCharge();
            if (cancellationPreview == null) return;

            try
            {
                context.Authority.Commit(cancellationPreview);
            }
            catch
            {
                context.Authority.Abandon(cancellationPreview, "exception");
                throw;
            }
        }

        /// <summary>
        /// If Cancel throws, the core fields are reset directly so the ability still ends idle; the
        /// pose is cancelled in either case.
        /// </summary>
        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try
            {
                Cancel(context, AbilityCancelReason.ExceptionRecovery);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir throw force cleanup failed: {exception}");
                chargeStart = -1f;
                releasePending = false;
                releaseArmedAt = -1f;
                recallAfterReleaseRequested = false;
                pendingToken = null;
                DestroyChargeFeedback();
                chargePresentationFaulted = false;
            }
            context.Animation?.CancelPose();
        }

        /// <summary>
        /// Leaves chargeStart and the HUD alone; callers clear those themselves, as the in-flight
        /// branch of Release does.
        /// </summary>
        private void ClearPending(MjolnirAbilityContext context)
        {
            pendingToken = null;
            releasePending = false;
            releaseArmedAt = -1f;
            recallAfterReleaseRequested = false;
            chargePresentationFaulted = false;
            context.Host.NextChargeArcAt = 0f;
            DestroyChargeFeedback();
        }

        /// <summary>
        /// Skips when there is no token, no valid player, an assigned world actor, or the hammer is
        /// already in hand.
        /// </summary>
        private void RestoreCancelledHammerToHand(MjolnirAbilityContext context, ItemData cancelledToken)
        {
            var player = context.Player;
            if (cancelledToken == null || player == null || !player || context.Host.Actor != null || player.RightItem == cancelledToken) return;
            try
            {
                var inventory = player.GetInventory();
                if (inventory.ContainsItem(cancelledToken)) player.EquipItem(cancelledToken, true);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir could not be returned to the hand after a cancelled throw: {exception}");
            }
        }

        /// <summary>
        /// The fields are cleared before the release calls, so they end up null even if a release
        /// call throws.
        /// </summary>
        private void DestroyChargeFeedback()
        {
            StormChargeSpin.Stop();
            MjolnirHammerLight glow = chargeGlow;
            AudioSource hum = chargeHum;
            chargeGlow = null;
            chargeHum = null;
            MjolnirEffects.ReleaseStateLight(glow);
            MjolnirEffects.ReleaseChargeHum(hum);
        }

        /// <summary>
        /// Taps of 0.25 seconds or less, and any hold during cooldown, count as zero charge and
        /// give a quick throw. Charge reaches full at 10 seconds. Speed rises from the quick speed
        /// to at least 175, and range from the quick range to the maximum range.
        /// </summary>
        private static ThrowProfile BuildProfile(MjolnirAbilityContext context, Player player, float heldSeconds)
        {
            if (StormThrowRemaining(player) > 0f) heldSeconds = 0f;
            if (heldSeconds <= 0.25f) heldSeconds = 0f;
            float normalized = Mathf.Clamp01(heldSeconds / 10f);
            var bounded = AbilityMath.BuildThrowProfile(
                heldSeconds,
                0f,
                10f,
                10f,
                false,
                context.Config.ThrowQuickSpeed.Value,
                Mathf.Max(context.Config.ThrowQuickSpeed.Value, 175f),
                context.Config.ThrowQuickRange.Value,
                Mathf.Max(context.Config.ThrowQuickRange.Value, context.Config.ThrowMaximumRange.Value),
                1f,
                1f,
                context.Config.ThrowChargeKnockbackMultiplier.Value);
        // Both damage multipliers are 1 plus the quality's charge bonus times charge, e.g. bonus
        // 0.5 at charge 0.6 gives 1.3; quality 1 is used when nothing is in hand.
        float chargeBonus = StormDamage.ChargeBonus(player.RightItem == null ? 1 : player.RightItem.m_quality);
        return new ThrowProfile(normalized, 0f, bounded.Tier, bounded.Speed, bounded.Range, 1f + chargeBonus * normalized, 1f + chargeBonus * normalized, bounded.KnockbackMultiplier, bounded.SpinRate);
        }

        /// <summary>
        /// Airborne if a 0.65 ray cast down from 0.2 above the feet hits nothing, ignoring layer 2
        /// and triggers, or if vertical speed exceeds 2.5. Sprinting if horizontal speed exceeds
        /// 6.5. Otherwise the tier decides, with any other tier treated as Charged.
        /// </summary>
        private static MjolnirThrowVariant SelectVariant(Player player, ThrowChargeTier tier)
        {
            Vector3 velocity = player.GetVelocity();
            bool inAir = !Physics.Raycast(player.transform.position + Vector3.up * 0.2f, Vector3.down, 0.65f, ~(1 << 2), QueryTriggerInteraction.Ignore)
                || Mathf.Abs(velocity.y) > 2.5f;
            if (inAir) return MjolnirThrowVariant.Airborne;

            Vector3 horizontal = Vector3.ProjectOnPlane(velocity, Vector3.up);
            if (horizontal.magnitude > 6.5f) return MjolnirThrowVariant.Sprinting;
            return tier == ThrowChargeTier.QuickThrow
                ? MjolnirThrowVariant.Quick
                : tier == ThrowChargeTier.OverchargedThrow
                    ? MjolnirThrowVariant.Overcharged
                    : MjolnirThrowVariant.Charged;
        }

        /// <summary>
        /// Picks the hostile within lightning range and inside the aim cone with the lowest score,
        /// which mostly favours angle. E.g. alignment 0.99 at 20 m scores 1.2, but 0.995 at 40 m
        /// scores 0.9 and wins. Falls back to the raw look direction.
        /// </summary>
        private static Vector3 GetAssistedDirection(MjolnirAbilityContext context, Player player)
        {
            var origin = player.GetEyePoint();
            var look = player.GetLookDir().normalized;
            Character target = null;
            float bestScore = float.MaxValue;
            foreach (var character in Character.GetAllCharacters())
            {
                if (!MjolnirAbilityCommon.IsHostile(player, character)) continue;
                Vector3 to = character.GetCenterPoint() - origin;
                float distance = to.magnitude;
                // Skips characters at the eye point, whose direction would divide by near zero.
                if (distance <= .01f || distance > context.Config.LightningRange.Value) continue;
                float alignment = Vector3.Dot(look, to / distance);
                if (!AbilityMath.IsInsideAimCone(alignment, context.Config.ThrowAimAssistDegrees.Value)) continue;
                float score = (1f - alignment) * 100f + distance * 0.01f;
                if (score < bestScore) { bestScore = score; target = character; }
            }
            if (target == null) return look;
            return (target.GetCenterPoint() - origin).normalized;
        }
    }
}
