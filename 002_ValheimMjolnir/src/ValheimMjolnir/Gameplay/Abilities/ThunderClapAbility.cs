/*
 * Implements a charged area attack that damages hostiles with an expanding ring. Start, called
 * directly or from TickInput when the lightning key goes down with the modifier held, records a
 * charge timestamp. Releasing the key calls Fire, which builds a profile from the hold time, pays
 * stamina, starts the cooldown and launches the ring at the player's position. Each Tick advances
 * the ring front through ThunderClapMath and damages hostiles whose distance the front crossed
 * since the previous tick, each one at most once per ring. The charge and the ring are separate
 * states, cleared by ClearCharge and ClearRing respectively.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class ThunderClapAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.thunderclap";
        /// <summary>
        /// Instance IDs already hit by the current ring. The set is cleared when a ring fires or
        /// ends.
        /// </summary>
        private readonly HashSet<int> damaged = new HashSet<int>();
        /// <summary>
        /// Player who began the charge. TickInput drops the charge if a different player ticks it.
        /// </summary>
        private Player chargingPlayer;
        private float chargeStart = -1f;
        private Player owner;
        private ThunderClapProfile profile;
        private Vector3 center;
        /// <summary>
        /// previousFront is the ring radius at the last tick, so each sweep covers only the band
        /// between it and the new front.
        /// </summary>
        private float started, previousFront;
        private bool ringActive;
        public string Id { get { return AbilityId; } }
        /// <summary>
        /// True while charging or while a ring is expanding, which blocks new starts.
        /// </summary>
        public bool IsActive { get { return chargeStart >= 0f || ringActive; } }
        internal bool IsCharging { get { return chargeStart >= 0f; } }
        internal float ChargeSeconds { get { return chargeStart >= 0f ? Time.time - chargeStart : -1f; } }

        public bool CanStart(MjolnirAbilityContext context)
        {
            var player = context.Player;
            if (player == null || !player || IsActive || !context.Config.EnableThunderClap.Value) return false;
            return AbilityGate.CanStart(context, player, AbilityId, player.RightItem, true);
        }
        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            var player = context.Player;
            if (player == null || !player) return AbilityStartResult.InvalidState;
            // IsActive refuses a new charge while a ring is running.
            if (!context.Config.EnableThunderClap.Value || IsActive) return AbilityStartResult.Rejected;
            AbilityStartResult? refusal = AbilityGate.Refuse(context, player, AbilityId, player.RightItem, true, true);
            if (refusal.HasValue) return refusal.Value;
            if (!context.Stamina.CanPay(player, context.Config.ThunderClapStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }
            chargingPlayer = player;
            chargeStart = Time.time;
            return AbilityStartResult.Started;
        }
        /// <summary>
        /// Starting needs the key-down edge, the modifier held and no charge running. While
        /// charging, letting go of the modifier, losing the hammer from the right hand or being
        /// unable to continue drops the charge at no cost. Releasing the key fires.
        /// </summary>
        internal void TickInput(MjolnirAbilityContext context, Player player, bool modifierHeld)
        {
            if (context.Input.IsDown(context.Input.Lightning) && chargeStart < 0f && modifierHeld)
            {
                Start(context);
                return;
            }
            if (chargeStart < 0f) return;
            if (chargingPlayer != player || !modifierHeld || !MjolnirAbilityCommon.CanContinueThrow(player) || player.RightItem == null || !MjolnirItemIdentity.IsMjolnir(player.RightItem))
            {
                ClearCharge();
                return;
            }
            float held = Time.time - chargeStart;
            // Fires on the up edge or whenever the key is no longer pressed, so a missed up event
            // still fires.
            if (context.Input.IsUp(context.Input.Lightning) || !context.Input.IsPressed(context.Input.Lightning)) Fire(context, player, held);
        }
        /// <summary>
        /// Clears the charge first, so a fire refused because a ring is still running also ends the
        /// charge without paying stamina or starting the cooldown.
        /// </summary>
        private void Fire(MjolnirAbilityContext context, Player player, float heldSeconds)
        {
            ClearCharge();
            if (ringActive) return;
            var newProfile = ThunderClapMath.Build(
                heldSeconds,
                context.Config.ThunderClapMaximumCharge.Value,
                context.Config.ThunderClapMinimumRadius.Value,
                context.Config.ThunderClapMaximumRadius.Value,
                context.Config.ThunderClapMinimumDamage.Value,
                context.Config.ThunderClapMaximumDamage.Value,
                context.Config.ThunderClapMinimumStagger.Value,
                context.Config.ThunderClapMaximumStagger.Value,
                context.Config.ThunderClapMinimumKnockback.Value,
                context.Config.ThunderClapMaximumKnockback.Value,
                context.Config.ThunderClapMinimumExpansion.Value,
                context.Config.ThunderClapMaximumExpansion.Value);
            // Cost and cooldown are applied when the ring launches, not when charging begins.
            context.Stamina.Pay(player, context.Config.ThunderClapStamina.Value);
            context.Cooldowns.Start(AbilityId, context.Config.ThunderClapCooldown.Value);
            // The center is fixed at the player's position at fire time, so the ring does not
            // follow the player.
            owner = player; profile = newProfile; center = player.transform.position;
            started = Time.time; previousFront = 0f; ringActive = true; damaged.Clear();
            // Presentation errors are only logged; the ring and its damage state are already set
            // up.
            try
            {
                player.RaiseSkill(Skills.SkillType.Clubs, 1.5f); player.AddNoise(90f);
                MjolnirEffects.CreateAreaLightningImpact(center, context.Config, 0.8f);
                MjolnirEffects.CreateRollingThunder(center, newProfile.Radius, newProfile.ExpansionSeconds, context.Config);
                MjolnirEffects.Shake(center, newProfile.Radius * 2f, 0.9f, context.Config);
                // The fourth argument maps the radius onto 0..1 between the configured minimum and
                // maximum radius. The +0.01 floor avoids a zero-width range when the two are
                // equal. Example: minimum 4, maximum 12 and radius 8 give 0.5.
                MjolnirAudio.Play(MjolnirSoundCue.ThunderClap, center, context.Config,
                    Mathf.InverseLerp(context.Config.ThunderClapMinimumRadius.Value,
                        Mathf.Max(context.Config.ThunderClapMinimumRadius.Value + 0.01f,
                            context.Config.ThunderClapMaximumRadius.Value), newProfile.Radius), 0f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning("Mjolnir thunder clap presentation failed: " + exception);
            }
        }
        /// <summary>
        /// Ends the ring if its owner is gone or dead. Otherwise it sweeps from the last front to
        /// the current one and ends the ring once ThunderClapMath reports completion. It returns
        /// false on every path.
        /// </summary>
        internal bool TickRing(MjolnirAbilityContext context, float deltaTime)
        {
            if (!ringActive) return false;
            var localOwner = owner;
            if (localOwner == null || !localOwner || localOwner.IsDead()) { ClearRing(); return false; }
            float elapsed = Time.time - started;
            float front = ThunderClapMath.FrontRadius(elapsed, ref profile);
            ResolveSweep(context, localOwner, previousFront, front);
            previousFront = front;
            if (ThunderClapMath.IsComplete(elapsed, ref profile)) ClearRing();
            return false;
        }
        private void ResolveSweep(MjolnirAbilityContext context, Player castOwner, float from, float to)
        {
            // A front that has not grown sweeps nothing.
            if (to <= from) return;
            try
            {
                foreach (var target in Character.GetAllCharacters())
                {
                    if (target == null || !target || !MjolnirAbilityCommon.IsHostile(castOwner, target)) continue;
                    var point = target.GetCenterPoint();
                    float distance = Vector3.Distance(center, point);
                    if (!ThunderClapMath.HasFrontCrossed(from, to, distance)) continue;
                    // The target is added to the set before the line-of-effect check, so a target
                    // blocked when the front passes is not retried later in this ring.
                    if (!damaged.Add(target.GetInstanceID())) continue;
                    if (!context.Impact.HasLightningLineOfEffect(center + Vector3.up * 0.25f, point, target, false, null)) continue;
                    context.Impact.DamageCharacter(castOwner, target, point, profile.Damage, 0.5f, profile.Knockback, true, profile.Stagger, false
                    );
                }
            }
            catch (Exception exception)
            {
                context.Logger.LogError("Mjolnir thunder clap sweep failed: " + exception);
            }
        }
        public void Tick(MjolnirAbilityContext context, float deltaTime) { TickRing(context, deltaTime); }
        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }
        /// <summary>
        /// Fires a running charge early, using the hold time so far; does nothing when not
        /// charging.
        /// </summary>
        public void Release(MjolnirAbilityContext context)
        {
            var player = context.Player;
            if (player != null && player && chargeStart >= 0f) Fire(context, player, Time.time - chargeStart);
        }
        /// <summary>
        /// Ends both the charge and any running ring.
        /// </summary>
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason) { ClearCharge(); ClearRing(); }
        private void ClearCharge() { chargingPlayer = null; chargeStart = -1f; }
        private void ClearRing()
        {
            owner = null; ringActive = false; previousFront = 0f; started = 0f;
            // The profile is reset to its default value along with the hit set.
            profile = new ThunderClapProfile(); damaged.Clear();
        }
        /// <summary>
        /// Falls back to clearing both states directly if Cancel throws.
        /// </summary>
        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try { Cancel(context, AbilityCancelReason.ExceptionRecovery); }
            catch (Exception exception)
            {
                context.Logger.LogWarning("Mjolnir thunder clap force cleanup failed: " + exception);
                ClearCharge(); ClearRing();
            }
        }
    }
}
