/*
 * Runs the hammer throw in two phases. Start checks the player, worthiness, stamina and an
 * authority preview, marks the item as charging, and begins the charge pose and glow. Each frame,
 * Tick then drives TickCharge, which drains stamina and rebuilds the throw profile; when the
 * button is released or stamina runs out, it arms a pending release. Once a release is armed, Tick
 * waits for the animation's release event or a 1.5 second watchdog and then calls Release, which
 * unequips the item and spawns the world actor with the profile and a throw sequence number. Each
 * transition pairs an authority Preview with Commit, or with Abandon when an exception escapes,
 * and Cancel, ClearPending and ForceCleanup reset the shared fields so a later Start begins from
 * idle.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class ThrowAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.throw";
        /// <summary>
        /// Longest time, in seconds after a release is armed, that Tick waits for the animation's
        /// release marker before releasing anyway.
        /// </summary>
        private const float ReleaseWatchdogSeconds = 1.5f;
        /// <summary>
        /// Item being charged or awaiting release. TickCharge cancels if the right hand stops
        /// holding this exact reference, and Release and Cancel clear it when they finish.
        /// </summary>
        private ItemDrop.ItemData pendingToken;
        private ThrowProfile pendingProfile;
        private MjolnirThrowVariant pendingVariant;
        /// <summary>
        /// A value of -1 marks each timestamp as unset. chargeStart &gt;= 0 means a charge is
        /// running, and releaseArmedAt &gt;= 0 lets the watchdog in Tick run.
        /// </summary>
        private float chargeStart = -1f, releaseArmedAt = -1f;
        /// <summary>
        /// recallAfterReleaseRequested makes Release call BeginRecall on the new actor straight
        /// after spawning it.
        /// </summary>
        private bool releasePending, recallAfterReleaseRequested;
        private MjolnirHammerLight chargeGlow;
        private AudioSource chargeHum;
        /// <summary>
        /// Set once a glow or hum call throws, so TickCharge stops retrying presentation for the
        /// rest of this charge. Start, Cancel and ClearPending reset it.
        /// </summary>
        private bool chargePresentationFaulted;
        public string Id { get { return AbilityId; } }
        /// <summary>
        /// Stays true from Start until both the charge timestamp and the pending-release flag are
        /// cleared.
        /// </summary>
        public bool IsActive { get { return chargeStart >= 0f || releasePending; } }
        internal bool IsCharging { get { return chargeStart > 0f; } }
        internal bool IsReleasePending { get { return releasePending; } }
        internal void RequestRecallAfterRelease() { recallAfterReleaseRequested = true; }

        /// <summary>
        /// Light pre-check that refuses while a release is still pending and requires the right
        /// hand to hold an item identified as the hammer. Start repeats the full set of checks.
        /// </summary>
        public bool CanStart(MjolnirAbilityContext context)
        {
            var player = context.Player;
            // player == null catches a null reference, and !player catches a destroyed Unity
            // object.
            if (player == null || !player || releasePending) return false;
            var item = player.RightItem;
            return item != null && MjolnirItemIdentity.IsMjolnir(item);
        }

        /// <summary>
        /// Checks run in this order: flight, equipped item, worthiness, busy state, stamina,
        /// authority preview. The first failure returns its result; only the item, busy and stamina
        /// failures show a message to the player.
        /// </summary>
        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            var player = context.Player;
            if (player == null || !player) return AbilityStartResult.InvalidState;
            // While the player is the host's flight owner the hammer stays with flight, so
            // charging is refused.
            if (context.Host.FlightOwner == player)
            {
                context.Logger.LogDebug("Rejected in-flight throw charge; flight retains the held hammer.");
                return AbilityStartResult.Blocked;
            }
            var item = player.RightItem;
            if (item == null || !MjolnirItemIdentity.IsMjolnir(item))
            {
                context.Messages.Show(player, "$msg_mjolnir_equip_first");
                return AbilityStartResult.InvalidState;
            }
            if (!context.Worthiness.CanUse(player, item))
                return AbilityStartResult.NotUnlocked;
            if (player.InAttack() || player.IsStaggering() || player.IsTeleporting())
            {
                context.Messages.Show(player, "$msg_mjolnir_busy");
                return AbilityStartResult.InvalidState;
            }
            // Stamina is only checked here. The flat ThrowStamina cost is paid in Release, and
            // TickCharge drains extra stamina every frame.
            if (!context.Stamina.CanPay(player, context.Config.ThrowStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }
            // The preview must allow proceeding before any field changes. If the setup below
            // throws, the preview is abandoned and Cancel undoes the partial state.
            var preview = context.Authority.Preview(item, Core.State.MjolnirCommand.ChargeThrow, "Start");
            if (!preview.ShouldProceed) return AbilityStartResult.Blocked;
            try
            {
                chargeStart = Time.time;
                pendingToken = item;
                recallAfterReleaseRequested = false;
                chargePresentationFaulted = false;
                item.m_customData["com.jalledex.valheimmjolnir.state"] = "ChargingThrow";
                // The starting pose uses the Quick tier. The variant is chosen again from the
                // final tier when the release is armed.
                pendingVariant = SelectVariant(player, ThrowChargeTier.Quick);
                context.Host.EnsureAnimation(player).BeginCharge(pendingVariant, context.Config);
                // Presentation failures are contained here, so a missing light or sound does not
                // abort the charge. The flag stops later retries.
                try
                {
                    var anchor = MjolnirEffects.FindHammerEffectAnchor(player.gameObject);
                    if (anchor != null)
                    {
                        // Any leftover glow and hum are destroyed before new ones are made, so
                        // only one pair exists.
                        DestroyChargeFeedback();
                        chargeGlow = MjolnirEffects.CreateStateLight(anchor, context.Config, MjolnirLightPhase.Charging);
                        chargeHum = MjolnirEffects.CreateChargeHum(anchor);
                    }
                }
                catch (Exception exception)
                {
                    chargePresentationFaulted = true;
                    context.Logger.LogWarning("Mjolnir throw charge presentation failed: " + exception);
                    DestroyChargeFeedback();
                }
                context.Authority.Commit(preview);
            }
            catch
            {
                context.Authority.Abandon(preview, "exception");
                Cancel(context, AbilityCancelReason.ExceptionRecovery);
                throw;
            }
            // The resting site is notified only after the charge has been committed.
            var restingSite = MjolnirRestingSite.Current;
            if (restingSite != null) restingSite.NotifyFirstThrow();
            return AbilityStartResult.Started;
        }

        /// <summary>
        /// If TickCharge arms a release this frame, the release checks below run in the same frame.
        /// </summary>
        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            var player = context.Player;
            if (player == null || !player) return;
            if (chargeStart >= 0f) TickCharge(context, player);
            if (!releasePending) return;
            // Without the item or an animation driver the release can never complete, so it is
            // cancelled as a lost hammer.
            if (pendingToken == null || context.Animation == null)
            {
                Cancel(context, AbilityCancelReason.HammerLost);
                return;
            }
            // Example: a release armed at time 10.0 fires on the watchdog at 11.5 even if no
            // marker arrived.
            bool timedOut = releaseArmedAt >= 0f && Time.time - releaseArmedAt >= ReleaseWatchdogSeconds;
            if (context.Animation.TryConsumeReleaseEvent() || timedOut)
            {
                if (timedOut) context.Logger.LogWarning("Mjolnir's throw release marker never arrived; releasing on the watchdog rather than leaving the throw armed.");
                Release(context);
            }
        }
        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }

        /// <summary>
        /// Cancels on any conflict. Otherwise it drains stamina, updates the profile, HUD and
        /// effects, and arms the release when the button is let go or stamina is spent.
        /// </summary>
        private void TickCharge(MjolnirAbilityContext context, Player player)
        {
            if (!MjolnirAbilityCommon.CanContinueThrow(player) || pendingToken == null || player.RightItem != pendingToken)
            {
                Cancel(context, AbilityCancelReason.Conflict);
                return;
            }
            // Charge times scale with max stamina relative to 260. A player with 130 max stamina
            // gets a scale of 0.5, so a 2 s configured full charge becomes 1 s. The 0.01 floors
            // keep the divisor above zero.
            float staminaScale = Mathf.Max(0.01f, player.GetMaxStamina() / 260f);
            float fullCharge = Mathf.Max(0.01f, context.Config.ThrowFullChargeTime.Value * staminaScale);
            float held = Time.time - chargeStart;
            // One full-charge time spends 200 stamina. With fullCharge 1 s and a 0.02 s frame that
            // is 4 stamina per frame, halved to 2 at worthiness 80 or more.
            float drain = 200f * Time.deltaTime / fullCharge;
            if (context.Worthiness.GetWorthinessLevel(player) >= 80f) drain *= 0.5f;
            context.Stamina.Pay(player, drain);
            // Exhaustion forces the release at 1 stamina or below, unless the no-stamina-cost
            // option is on.
            bool staminaExhausted = !context.Config.NoStaminaCost.Value && player.GetStamina() <= 1f;
            ThrowProfile profile = BuildProfile(context, player, held);
            if (context.Animation != null) context.Animation.SetCharge(profile);
            context.Host.Hud.SetCharge(profile);
            if (!chargePresentationFaulted) try
            {
                var anchor = MjolnirEffects.FindHammerEffectAnchor(player.gameObject);
                if (anchor != null)
                {
                    // The glow level adds a quarter of the overcharge on top of the normalized
                    // charge.
                    chargeGlow = MjolnirEffects.EnsureStateLight(
                        chargeGlow,
                        anchor,
                        context.Config,
                        MjolnirLightPhase.Charging,
                        profile.NormalizedCharge + profile.Overcharge * 0.25f);
                    chargeHum = MjolnirEffects.EnsureChargeHum(chargeHum, anchor);
                }
                else DestroyChargeFeedback();
                MjolnirEffects.UpdateChargeHum(chargeHum, profile.NormalizedCharge);
                EmitChargeArcs(context, player, profile);
            }
            catch (Exception exception)
            {
                chargePresentationFaulted = true;
                context.Logger.LogWarning("Mjolnir throw charge presentation failed: " + exception);
                DestroyChargeFeedback();
            }
            // Release is requested on the button-up edge or whenever the button is no longer held,
            // so a missed up event still ends the charge.
            bool releaseRequested = context.Input.IsUp(context.Input.ThrowRecall) || !context.Input.IsPressed(context.Input.ThrowRecall);
            if (!releaseRequested && !staminaExhausted) return;
            var preview = context.Authority.Preview(pendingToken, Core.State.MjolnirCommand.ReleaseThrow, "TickCharge");
            try
            {
                pendingProfile = profile;
                pendingVariant = SelectVariant(player, profile.Tier);
                // Clearing chargeStart ends the charging phase, and setting releaseArmedAt starts
                // the watchdog that Tick checks.
                chargeStart = -1f; releasePending = true; releaseArmedAt = Time.time;
                context.Host.Hud.ClearCharge();
                if (context.Animation != null) context.Animation.RequestRelease(pendingVariant);
                context.Authority.Commit(preview);
            }
            catch { context.Authority.Abandon(preview, "exception"); throw; }
        }
        /// <summary>
        /// Rate-limits arcs through the host's shared NextChargeArcAt. The gap shrinks from 0.2 s
        /// at zero charge to 0.05 s at full charge, for example 0.125 s at half charge.
        /// </summary>
        private void EmitChargeArcs(MjolnirAbilityContext context, Player player, ThrowProfile profile)
        {
            var anchor = MjolnirEffects.FindHammerEffectAnchor(player.gameObject);
            if (anchor == null || Time.time < context.Host.NextChargeArcAt) return;
            context.Host.NextChargeArcAt = Time.time + Mathf.Lerp(0.2f, 0.05f, profile.NormalizedCharge);
            MjolnirEffects.CreateChargeArc(anchor, context.Config, profile.NormalizedCharge, true);
        }

        /// <summary>
        /// Computes the launch, then in one guarded block pays stamina, unequips, tags the item and
        /// spawns the world actor. Presentation runs only after that block, and its failures are
        /// logged without undoing the throw.
        /// </summary>
        public void Release(MjolnirAbilityContext context)
        {
            var player = context.Player;
            if (player == null || !player) return;
            // During flight the pending throw is dropped without spawning anything, and the hammer
            // stays held.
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
            // Aim assist picks a direction, which the animation driver may then adjust for the
            // hand pose.
            var assisted = GetAssistedDirection(context, player);
            var direction = animation.GetReleaseDirection(assisted);
            // The spawn point sits 0.18 units ahead of the hand along the launch direction.
            var spawn = animation.HandPosition + direction * 0.18f;
            var inherited = player.GetVelocity() * context.Config.ThrowInheritedVelocity.Value;
            // Player velocity scaled by ThrowInheritedVelocity is added before clamping. With
            // speed 30 forward, 5 inherited forward and a maximum of 25, the launch speed is 25.
            var velocity = Vector3.ClampMagnitude(direction * pendingProfile.Speed + inherited, context.Config.ThrowMaximumImpactSpeed.Value);
            // The sequence number is written into the item data and passed to the actor, tying
            // both to this throw.
            long sequence = context.Host.NextThrowSequence();
            var authorityPreview = context.Authority.Preview(token, Core.State.MjolnirCommand.Release, "Release");
            bool authorityCommitted = false;
            try
            {
                context.Stamina.Pay(player, context.Config.ThrowStamina.Value);
                context.Host.StopFlight(true, false);
                // Unequip comes before the state marker changes to ThrownOutbound, so the hand no
                // longer holds the item the actor takes over.
                player.UnequipItem(token, true);
                token.m_customData["com.jalledex.valheimmjolnir.state"] = "ThrownOutbound";
                token.m_customData["JalledexMjolnir.ThrowSequence"] = sequence.ToString();
                MjolnirEffects.PlayVanillaSound("sfx_mace_swing", spawn);
                var actor = MjolnirWorldActor.Spawn(player, token, spawn, velocity, pendingProfile, sequence,
                    context.Config, context.Logger, animation, context.Authority,
                    context.Host.NextReturnSequence, context.Host.NotifyActorCaught,
                    context.Host.NotifyActorLost, context.Host.NotifyActorEvent);
                context.Host.Actor = actor;
                context.Authority.Commit(authorityPreview);
                // Records whether Commit ran, so recovery abandons the preview only if it was
                // never committed.
                authorityCommitted = true;
                animation.CompleteThrowRelease();
                // A recall requested during the release window starts at once. The first argument
                // is true when the actor is at least LightningSummonDistance from its owner.
                if (recallAfterReleaseRequested)
                    actor.BeginRecall(actor.DistanceToOwner >= context.Config.LightningSummonDistance.Value, 0L);
            }
            catch (Exception exception)
            {
                // Recovery clears pending state itself, and the return skips the presentation
                // block.
                RecoverFailedRelease(context, player, token, animation, authorityPreview, authorityCommitted, exception);
                return;
            }
            // Presentation runs only after the throw is committed. Failures here are logged and
            // the throw stands, and the finally clears pending state and effects either way.
            try
            {
                MjolnirEffects.CreateThrowRelease(player, spawn, direction, pendingProfile, context.Config);
                MjolnirEffects.PulseAbilityLightning(player, context.Config);
                player.AddNoise(20f);
                if (context.Config.VerboseLogging.Value)
                    context.Logger.LogInfo("Released Mjolnir " + token.m_customData["com.jalledex.valheimmjolnir.id"] + " from the hand socket at charge " + pendingProfile.NormalizedCharge.ToString("0.00") + ".");
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning("Mjolnir throw committed, but release presentation failed: " + exception);
            }
            finally
            {
                ClearPending(context);
            }
        }
        /// <summary>
        /// Undoes a failed release step by step, each step in its own try so one failed cleanup
        /// does not stop the next. It abandons an uncommitted preview, rolls back any half-spawned
        /// actor, marks the item Held and re-equips it if it is still in the inventory. It then
        /// cancels the pose, clears pending state, logs and shows a message.
        /// </summary>
        private void RecoverFailedRelease(MjolnirAbilityContext context, Player player, ItemDrop.ItemData token,
                                          MjolnirAnimationDriver animation, MjolnirAuthorityPreview preview,
                                          bool authorityCommitted, Exception exception)
        {
            if (!authorityCommitted) context.Authority.Abandon(preview, "exception");
            var partialActor = context.Host.Actor;
            // The host's actor slot is cleared before rollback, so nothing else treats the partial
            // actor as the hammer's owner.
            context.Host.Actor = null;
            if (partialActor != null) try { partialActor.RollbackFailedSpawn(); }
            catch (Exception cleanupException) { context.Logger.LogError("Mjolnir actor rollback also failed: " + cleanupException); }
            try
            {
                token.m_customData["com.jalledex.valheimmjolnir.state"] = "Held";
                if (player.GetInventory().ContainsItem(token)) player.EquipItem(token, true);
            }
            catch (Exception cleanupException) { context.Logger.LogError("Mjolnir inventory recovery also failed: " + cleanupException); }
            try { animation.CancelPose(); }
            catch (Exception cleanupException) { context.Logger.LogWarning("Mjolnir pose cleanup failed after throw rollback: " + cleanupException); }
            ClearPending(context);
            context.Logger.LogError("Mjolnir throw creation failed and was safely recovered: " + exception);
            try { context.Messages.Show(player, "$msg_mjolnir_recovered"); }
            catch (Exception cleanupException) { context.Logger.LogWarning("Mjolnir recovery message failed: " + cleanupException); }
        }

        /// <summary>
        /// Previews ReleaseFailed if a release was armed, otherwise Revert. It then restores the
        /// item, resets all fields, pose, effects and HUD, and commits last.
        /// </summary>
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            // hadState decides whether authority is told and whether the charge pose is cancelled.
            // Cancelling while idle only clears fields.
            bool hadState = pendingToken != null || chargeStart >= 0f || releasePending || chargeGlow != null || chargeHum != null;
            var token = pendingToken;
            var preview = token != null && hadState ? context.Authority.Preview(token,
                releasePending ? Core.State.MjolnirCommand.ReleaseFailed : Core.State.MjolnirCommand.Revert,
                "Cancel") : null;
            string state;
            // Only a ChargingThrow marker is reverted to Held; any other state marker is left
            // unchanged.
            if (pendingToken != null && pendingToken.m_customData != null &&
                pendingToken.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out state) && state == "ChargingThrow")
                pendingToken.m_customData["com.jalledex.valheimmjolnir.state"] = "Held";
            // A cancelled throw must not leave the hammer in limbo. After release,
            // the world actor becomes the sole hammer owner.
            RestoreCancelledHammerToHand(context, token);
            chargeStart = -1f; releasePending = false; releaseArmedAt = -1f;
            recallAfterReleaseRequested = false; pendingToken = null; context.Host.NextChargeArcAt = 0f;
            if (hadState) context.Animation?.CancelThrowChargePose();
            DestroyChargeFeedback();
            chargePresentationFaulted = false;
            context.Host.Hud.ClearCharge();
            // Commit runs after the fields are reset. If it throws, the preview is abandoned and
            // the exception reaches the caller with the ability already idle.
            if (preview == null) return;
            try { context.Authority.Commit(preview); }
            catch { context.Authority.Abandon(preview, "exception"); throw; }
        }
        /// <summary>
        /// If Cancel throws partway, the fields are reset directly here. The pose is cancelled in
        /// both cases.
        /// </summary>
        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try { Cancel(context, AbilityCancelReason.ExceptionRecovery); }
            catch (Exception exception)
            {
                context.Logger.LogWarning("Mjolnir throw force cleanup failed: " + exception);
                chargeStart = -1f; releasePending = false; releaseArmedAt = -1f;
                recallAfterReleaseRequested = false; pendingToken = null;
                DestroyChargeFeedback(); chargePresentationFaulted = false;
            }
            context.Animation?.CancelPose();
        }

        /// <summary>
        /// Leaves chargeStart, the HUD and the item's state marker untouched and makes no authority
        /// call.
        /// </summary>
        private void ClearPending(MjolnirAbilityContext context)
        {
            pendingToken = null; releasePending = false; releaseArmedAt = -1f;
            recallAfterReleaseRequested = false; chargePresentationFaulted = false;
            context.Host.NextChargeArcAt = 0f;
            DestroyChargeFeedback();
        }

        /// <summary>
        /// Skipped when the host has an actor, since the world actor then holds the hammer, or when
        /// the hand already has the item.
        /// </summary>
        private void RestoreCancelledHammerToHand(MjolnirAbilityContext context, ItemDrop.ItemData cancelledToken)
        {
            var player = context.Player;
            if (cancelledToken == null || player == null || !player ||
                context.Host.Actor != null || player.RightItem == cancelledToken) return;
            try
            {
                if (player.GetInventory().ContainsItem(cancelledToken))
                    player.EquipItem(cancelledToken, true);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning("Mjolnir could not be returned to the hand after a cancelled throw: " + exception);
            }
        }

        /// <summary>
        /// Both fields are nulled before the release calls, so the ability never refers to these
        /// objects again even if a release call throws.
        /// </summary>
        private void DestroyChargeFeedback()
        {
            var glow = chargeGlow;
            var hum = chargeHum;
            chargeGlow = null;
            chargeHum = null;
            MjolnirEffects.ReleaseStateLight(glow);
            MjolnirEffects.ReleaseChargeHum(hum);
        }
        /// <summary>
        /// Full and maximum charge times use the same stamina scale as TickCharge. Each maximum is
        /// floored at its quick or full counterpart: with full 2 s and maximum 1.5 s, the maximum
        /// used is 2 s.
        /// </summary>
        private static ThrowProfile BuildProfile(MjolnirAbilityContext context, Player player, float heldSeconds)
        {
            float staminaScale = Mathf.Max(0.01f, player.GetMaxStamina() / 260f);
            return AbilityMath.BuildThrowProfile(heldSeconds,
                context.Config.ThrowMinimumChargeTime.Value,
                context.Config.ThrowFullChargeTime.Value * staminaScale,
                Mathf.Max(context.Config.ThrowFullChargeTime.Value, context.Config.ThrowMaximumChargeTime.Value) * staminaScale,
                context.Config.AllowThrowOvercharge.Value,
                context.Config.ThrowQuickSpeed.Value, Mathf.Max(context.Config.ThrowQuickSpeed.Value, context.Config.ThrowMaximumSpeed.Value),
                context.Config.ThrowQuickRange.Value, Mathf.Max(context.Config.ThrowQuickRange.Value, context.Config.ThrowMaximumRange.Value),
                context.Config.ThrowChargeDamageMultiplier.Value,
                context.Config.ThrowChargeStructureDamageMultiplier.Value,
                context.Config.ThrowChargeKnockbackMultiplier.Value);
        }
        /// <summary>
        /// Being airborne takes priority, then sprinting, then the charge tier.
        /// </summary>
        private static MjolnirThrowVariant SelectVariant(Player player, ThrowChargeTier tier)
        {
            var velocity = player.GetVelocity();
            // Counts as airborne if a 0.65-unit downward ray from 0.2 above the feet hits nothing,
            // or if vertical speed exceeds 2.5. The mask ~4 excludes layer 2.
            bool airborne = !Physics.Raycast(player.transform.position + Vector3.up * 0.2f, Vector3.down, 0.65f, ~4, QueryTriggerInteraction.Ignore) || Mathf.Abs(velocity.y) > 2.5f;
            if (airborne) return MjolnirThrowVariant.Airborne;
            var planar = Vector3.ProjectOnPlane(velocity, Vector3.up);
            // Horizontal speed above 6.5 picks the sprinting variant regardless of tier.
            if (planar.magnitude > 6.5f) return MjolnirThrowVariant.Sprinting;
            switch (tier)
            {
                case ThrowChargeTier.Overcharged: return MjolnirThrowVariant.Overcharged;
                case ThrowChargeTier.Quick: return MjolnirThrowVariant.Quick;
                default: return MjolnirThrowVariant.Charged;
            }
        }
        /// <summary>
        /// Among hostiles within LightningRange and inside the aim cone, picks the lowest score,
        /// where the angle term dominates. A target at dot 0.99 and 40 units scores 1.4 and beats
        /// one at dot 0.98 and 5 units, which scores 2.05. With no candidate it returns the plain
        /// look direction.
        /// </summary>
        private static Vector3 GetAssistedDirection(MjolnirAbilityContext context, Player player)
        {
            var eye = player.GetEyePoint();
            var facing = player.GetLookDir().normalized;
            Character best = null;
            float bestScore = float.MaxValue;
            foreach (var candidate in Character.GetAllCharacters())
            {
                if (!MjolnirAbilityCommon.IsHostile(player, candidate)) continue;
                var to = candidate.GetCenterPoint() - eye;
                float distance = to.magnitude;
                if (distance <= 0.01f || distance > context.Config.LightningRange.Value) continue;
                float dot = Vector3.Dot(facing, to / distance);
                if (!AbilityMath.IsInsideAimCone(dot, context.Config.ThrowAimAssistDegrees.Value)) continue;
                float score = (1f - dot) * 100f + distance * 0.01f;
                if (score < bestScore) { best = candidate; bestScore = score; }
            }
            return best == null ? facing : (best.GetCenterPoint() - eye).normalized;
        }
    }
}
