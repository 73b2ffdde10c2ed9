/*
 * Runs a timed empowered state for the hammer. Start requires enough stored passive charge, spends
 * it, sets the damage and stamina multipliers exposed as properties, begins a stamina upkeep drain
 * and the cooldown, and spawns activation effects, looping ambience and an aura. While active,
 * Tick ends the state on death, expiry or stamina exhaustion and otherwise runs a two-phase
 * strike: at each interval it picks the nearest hostile in range and records its center, then
 * after a telegraph delay it strikes that recorded point. Stop resets every field and releases the
 * effects, and Cancel and ForceCleanup both go through it.
 */
using System;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Passives;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Abilities
{
    /// <summary>
    /// Timed passive-state ability that spends stored charge and periodically strikes the nearest hostile.
    /// </summary>
    internal sealed class GodOfThunderAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.godofthunder";
        private const string DrainId = "mjolnir.godofthunder.upkeep";

        /// <summary>
        /// This supplies the stored Charge checked before activation and the SpendCharge call made
        /// when the ability starts.
        /// </summary>
        private readonly MjolnirPassiveController passives;

        private Player owner;
        private float started;
        private float duration;
        private float nextStrikeAt;
        /// <summary>
        /// pendingStrikeAt, pendingStrikePoint and strikePending together describe a strike that
        /// has been telegraphed but has not landed yet.
        /// </summary>
        private float pendingStrikeAt;
        private Vector3 pendingStrikePoint;
        private bool strikePending;
        private bool active;
        private MjolnirLoopingSound ambience;
        private GameObject aura;

        /// <summary>Damage multiplier applied while active.</summary>
        internal float DamageMultiplier { get; private set; } = 1f;
        /// <summary>Stamina-cost multiplier applied while active.</summary>
        internal float StaminaMultiplier { get; private set; } = 1f;

        internal GodOfThunderAbility(MjolnirPassiveController passives)
        {
            this.passives = passives;
        }

        public string Id => AbilityId;
        public bool IsActive => active;
        /// <summary>
        /// While inactive, Remaining01 reports 0 but RemainingSeconds reports -1, so callers must
        /// read each one accordingly.
        /// </summary>
        internal float Remaining01 => active ? GodOfThunderMath.Remaining01(Time.time - started, duration) : 0f;
        internal float RemainingSeconds => active ? Mathf.Max(0f, duration - (Time.time - started)) : -1f;

        public bool CanStart(MjolnirAbilityContext context)
        {
            var player = context.Player;
            if (player == null || !player || active || !context.Config.EnableGodOfThunder.Value)
            {
                return false;
            }
            if (!AbilityGate.CanStart(context, player, AbilityId, player.RightItem, true))
            {
                return false;
            }
            return GodOfThunderMath.CanActivate(passives.Charge, context.Config.GodOfThunderMinimumCharge.Value);
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            var player = context.Player;
            if (player == null || !player)
            {
                return AbilityStartResult.InvalidState;
            }
            if (!context.Config.EnableGodOfThunder.Value || active)
            {
                return AbilityStartResult.Rejected;
            }
            // Refuse returns a result only when the gate blocks the start, and a null means it may
            // proceed.
            var gateRefusal = AbilityGate.Refuse(context, player, AbilityId, player.RightItem, true, true);
            if (gateRefusal.HasValue)
            {
                return gateRefusal.Value;
            }
            if (!GodOfThunderMath.CanActivate(passives.Charge, context.Config.GodOfThunderMinimumCharge.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_no_charge");
                return AbilityStartResult.Blocked;
            }

            // The duration and multipliers are read from config at activation and stay fixed for
            // the whole run.
            duration = GodOfThunderMath.Duration(context.Config.GodOfThunderDurationSeconds.Value);
            passives.SpendCharge();
            DamageMultiplier = GodOfThunderMath.DamageMultiplier(context.Config.GodOfThunderDamageMultiplier.Value);
            StaminaMultiplier = GodOfThunderMath.StaminaMultiplier(context.Config.GodOfThunderStaminaMultiplier.Value);
            owner = player;
            started = Time.time;
            // Setting nextStrikeAt to now makes the first target search happen on the first Tick.
            nextStrikeAt = Time.time;
            pendingStrikeAt = 0f;
            pendingStrikePoint = Vector3.zero;
            strikePending = false;
            active = true;
            context.Stamina.BeginDrain(DrainId, context.Config.GodOfThunderStaminaPerSecond.Value);
            context.Cooldowns.Start(AbilityId, context.Config.GodOfThunderCooldown.Value);

            // State is already committed above, so a failure in these effects is only logged and
            // never undoes the activation.
            try
            {
                MjolnirEffects.PulseAbilityLightning(player, context.Config);
                MjolnirEffects.CreateWorthinessAscension(player, WorthinessTier.Thor, context.Config);
                MjolnirEffects.CreateAreaLightningImpact(player.transform.position, context.Config, 1.2f);
                MjolnirEffects.Shake(player.transform.position, 30f, 1.1f, context.Config);
                player.AddNoise(120f);
                MjolnirAudio.Play(MjolnirSoundCue.GodOfThunderActivate, player.transform.position, context.Config);
                ambience = MjolnirLoopingSound.Attach(MjolnirSoundCue.GodOfThunderAmbience, player.transform, context.Config);
                ambience?.SetLevel(1f);
                aura = MjolnirEffects.CreateHammerAura(player.transform, context.Config, duration);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir God of Thunder activation presentation failed: {exception}");
            }

            MjolnirRestingSite.Current?.NotifyGodOfThunder();
            context.Logger.LogDebug($"Mjolnir God of Thunder active for {duration:0.0}s.");
            return AbilityStartResult.Started;
        }

        /// <summary>
        /// Holding the modifier while pressing the Flight binding activates the ability.
        /// Re-pressing while active is ignored and logged.
        /// </summary>
        internal void TickInput(MjolnirAbilityContext context, Player player, bool modifierHeld)
        {
            // Activation needs the modifier held during the same frame the Flight binding goes
            // down.
            if (!modifierHeld || !context.Input.IsDown(context.Input.Flight))
            {
                return;
            }
            if (active)
            {
                context.Logger.LogInfo("Mjolnir God of Thunder: already active, ignoring activation.");
                return;
            }
            var result = Start(context);
            context.Logger.LogInfo($"Mjolnir God of Thunder activation: {result}.");
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            if (!active)
            {
                return;
            }

            var player = owner;
            if (player == null || !player || player.IsDead())
            {
                Stop(context);
                return;
            }
            if (GodOfThunderMath.IsExpired(Time.time - started, duration))
            {
                Stop(context);
                return;
            }
            // Upkeep stops the state as soon as stamina runs out, unless NoStaminaCost is on.
            if (!context.Config.NoStaminaCost.Value && !context.Stamina.CanPay(player, 0.01f))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina", 0L, 1.5f);
                Stop(context);
                return;
            }

            TickPassiveStrike(context, player);
        }

        private void TickPassiveStrike(MjolnirAbilityContext context, Player player)
        {
            // A due strike resolves first. Because that clears strikePending, a new strike can be
            // scheduled in the same call if its interval has also elapsed.
            if (strikePending && Time.time >= pendingStrikeAt)
            {
                ResolvePassiveStrike(context, player);
            }

            float interval = context.Config.GodOfThunderStrikeInterval.Value;
            // An interval of zero or less stops new strikes from being scheduled, but one already
            // pending still lands.
            if (strikePending || interval <= 0f || !GodOfThunderMath.IsStrikeDue(Time.time, nextStrikeAt))
            {
                return;
            }
            // The next search time advances even when no target is found, so searches run once per
            // interval rather than every frame.
            nextStrikeAt = Time.time + interval;
            try
            {
                var target = FindNearestHostile(context, player);
                if (target == null)
                {
                    return;
                }
                // The position is captured now, so the strike hits the recorded point rather than
                // following the target, and a target that moves away can escape it.
                pendingStrikePoint = target.GetCenterPoint();
                pendingStrikeAt = Time.time + BossDerivedPresentationMath.ChargedLightningTelegraphLead(1f);
                strikePending = true;
            }
            catch (Exception exception)
            {
                strikePending = false;
                context.Logger.LogError($"Mjolnir God of Thunder passive strike scheduling failed: {exception}");
            }
        }

        private void ResolvePassiveStrike(MjolnirAbilityContext context, Player player)
        {
            var point = pendingStrikePoint;
            strikePending = false;
            pendingStrikeAt = 0f;
            pendingStrikePoint = Vector3.zero;
            try
            {
                // The strike deals its damage through DamageDestructiblesAt in a radius around the
                // recorded point, scaled by the active DamageMultiplier.
                context.Impact.DamageDestructiblesAt(
                    player,
                    point,
                    context.Config.GodOfThunderStrikeRadius.Value,
                    context.Config.GodOfThunderStrikeDamage.Value * DamageMultiplier,
                    true,
                    0f,
                    15f,
                    true,
                    false);
                MjolnirEffects.CreatePlannedLightningStrike(
                    point,
                    context.Config.GodOfThunderStrikeRadius.Value,
                    context.Config,
                    1.15f);
            }
            catch (Exception exception)
            {
                context.Logger.LogError($"Mjolnir God of Thunder passive strike failed: {exception}");
            }
        }

        /// <summary>
        /// Scans every character with squared distances, measured from the player's transform to
        /// each candidate's center. When two are equally close, the first one found is kept,
        /// because equal distances are skipped.
        /// </summary>
        private static Character FindNearestHostile(MjolnirAbilityContext context, Player player)
        {
            float range = context.Config.GodOfThunderStrikeRange.Value;
            float rangeSquared = range * range;
            Character best = null;
            float bestSquared = float.MaxValue;
            var characters = Character.GetAllCharacters();
            foreach (var candidate in characters)
            {
                if (candidate == null || !candidate || !MjolnirAbilityCommon.IsHostile(player, candidate))
                {
                    continue;
                }
                float distanceSquared = (candidate.GetCenterPoint() - player.transform.position).sqrMagnitude;
                if (distanceSquared > rangeSquared || distanceSquared >= bestSquared)
                {
                    continue;
                }
                bestSquared = distanceSquared;
                best = candidate;
            }
            return best;
        }

        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
        {
        }

        public void Release(MjolnirAbilityContext context)
        {
        }

        /// <summary>
        /// The cleanup always runs, and wasActive only decides whether the end is logged. The
        /// cooldown is left running and the spent charge is not refunded.
        /// </summary>
        internal void Stop(MjolnirAbilityContext context)
        {
            bool wasActive = active;
            active = false;
            owner = null;
            started = 0f;
            duration = 0f;
            nextStrikeAt = 0f;
            pendingStrikeAt = 0f;
            pendingStrikePoint = Vector3.zero;
            strikePending = false;
            DamageMultiplier = 1f;
            StaminaMultiplier = 1f;
            StopAmbience();
            if (aura != null)
            {
                UnityEngine.Object.Destroy(aura);
                aura = null;
            }
            context.Stamina.StopDrain(DrainId);
            if (!wasActive)
            {
                return;
            }
            context.Logger.LogDebug("Mjolnir God of Thunder ended.");
        }

        private void StopAmbience()
        {
            // The field is cleared before Release is called, so an exception thrown by Release
            // cannot leave a stale reference behind.
            var local = ambience;
            ambience = null;
            if (local != null)
            {
                local.Release();
            }
        }

        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            Stop(context);
        }

        /// <summary>
        /// If Stop throws, the state is reset directly. The ambience reference is dropped without
        /// calling Release, the aura is destroyed, and stopping the upkeep drain is tried again.
        /// </summary>
        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try
            {
                Stop(context);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir God of Thunder force cleanup failed: {exception}");
                active = false;
                owner = null;
                pendingStrikeAt = 0f;
                pendingStrikePoint = Vector3.zero;
                strikePending = false;
                DamageMultiplier = 1f;
                StaminaMultiplier = 1f;
                ambience = null;
                var localAura = aura;
                aura = null;
                if (localAura != null)
                {
                    UnityEngine.Object.Destroy(localAura);
                }
                context.Stamina.StopDrain(DrainId);
            }
        }
    }
}
