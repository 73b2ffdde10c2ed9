/*
 * Runs a hold-to-charge lightning beam for the Mjolnir hammer. Start checks config, cooldown,
 * conflict rules, the wielded item, worthiness, tier and stamina, then records the owner and aim
 * and begins a per-second stamina drain. Tick drives the state each frame: while charging it grows
 * charge01 from elapsed time over the maximum charge and fires on its own at the maximum, and
 * Release fires early if the minimum was held or aborts otherwise. Fire spends eitr, freezes
 * charge01 and any external empowerment, and switches to discharging, where DamageTick sweeps a
 * sphere cast along an aim that turns at a limited rate. After the discharge window the ability
 * stays active until a lockout passes, and Stop resets all shared state for Cancel and
 * ForceCleanup.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class GodBlastAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.godblast";
        private const string DrainId = "mjolnir.godblast";
        // Every layer except Ignore Raycast.
        private const int BlastLayerMask = ~(1 << 2);
        /// <summary>
        /// Instance IDs of characters already damaged in the current DamageTick. It is cleared at
        /// the start of each tick, so a character whose several colliders all appear in the hit
        /// list takes damage once per tick rather than once per collider.
        /// </summary>
        private readonly HashSet<int> hitTargets = new HashSet<int>();
        /// <summary>
        /// Preallocated 32-slot buffer for the non-allocating sphere cast. When it comes back
        /// completely full, DamageTick repeats the query with SphereCastAll so no hits are lost.
        /// </summary>
        private readonly RaycastHit[] sphereHits = new RaycastHit[32];
        private Player owner;
        private float chargeStarted;
        private float dischargeEnds;
        private float charge01;
        private float nextTick;
        private float lockoutEnds;
        private float nextChargeEffect;
        private bool sphereCastSaturationWarned;
        private MjolnirHammerLight chargeLight;
        private UnityEngine.AudioSource chargeHum;
        /// <summary>
        /// Optional callback supplied from outside. It is invoked once per Fire, and its result,
        /// clamped to 0..1, is stored in castExternalEmpowerment to scale damage and visuals for
        /// that cast only.
        /// </summary>
        private Func<float> externalEmpowermentConsumer;
        private float castExternalEmpowerment;
        public string Id => AbilityId;
        public bool IsActive => charging || discharging;
        internal bool IsCharging => charging;
        internal bool IsDischarging => discharging;
        /// <summary>
        /// Returns -1 when not charging, so callers can tell "no charge in progress" apart from a
        /// charge that has just begun at 0.
        /// </summary>
        internal float Charge01 => charging ? charge01 : -1f;

        internal void SetExternalEmpowermentConsumer(Func<float> consumer)
        {
            externalEmpowermentConsumer = consumer;
        }
        public bool CanStart(MjolnirAbilityContext context)
        {
            // Both the null test and Unity's bool conversion are needed: the second is false for a
            // destroyed object that is not yet C# null.
            return context.Player != null
                && context.Player
                && context.Config.EnableGodBlast.Value
                && !IsActive
                && context.Cooldowns.IsReady(Id)
                && AbilityConflictRules.CanStart(Id, context.State.Ability, context.State.Hammer);
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            var player = context.Player;
            if (player == null || !player)
            {
                return AbilityStartResult.InvalidState;
            }

            if (!CanStart(context))
            {
                return AbilityStartResult.Blocked;
            }

            var wielded = player.RightItem;
            if (wielded == null
                || !MjolnirItemIdentity.IsMjolnir(wielded)
                || !context.Worthiness.CanUse(player, wielded, true, true))
            {
                return AbilityStartResult.NotUnlocked;
            }
            if (!context.IsTierUnlocked(Id))
            {
                context.ShowTierRefusal(player, Id);
                return AbilityStartResult.NotUnlocked;
            }

            // This only probes that some stamina remains; the real cost comes from the per-second
            // drain begun below.
            if (!context.Stamina.CanPay(player, 0.01f))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }

            owner = player;
            chargeStarted = Time.time;
            // The aim is seeded from the look direction here, and from then on UpdateAim turns it
            // toward the look direction at a capped rate.
            aim = player.GetLookDir();
            castExternalEmpowerment = 0f;
            charging = true;
            context.Stamina.BeginDrain(DrainId, context.Config.GodBlastStaminaPerSecond.Value);
            context.Logger.LogDebug("Mjolnir God Blast charge entered.");
            return AbilityStartResult.Started;
        }
        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            var player = owner;
            // Losing any precondition, including being ticked while inactive, routes through
            // Cancel, which resets every field through Stop.
            if (!IsActive || player == null || !player || player.IsDead() || !IsHoldingMjolnir(player))
            {
                Cancel(context, AbilityCancelReason.HammerLost);
                return;
            }
            if (!context.AcceptsGameplayInput)
            {
                context.Logger.LogDebug("Mjolnir God Blast cancelled because gameplay input became unavailable.");
                Cancel(context, AbilityCancelReason.Conflict);
                return;
            }
            // Stamina is enforced only while charging or inside the discharge window, not during
            // the post-discharge lockout, and never when NoStaminaCost is on.
            if ((charging || (discharging && Time.time < dischargeEnds))
                && !context.Config.NoStaminaCost.Value
                && !context.Stamina.CanPay(player, 0.01f))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                Cancel(context, AbilityCancelReason.OutOfStamina);
                return;
            }

            UpdateAim(player, context.Config.GodBlastTurnRate.Value, deltaTime);
            if (charging)
            {
                float minimum = EffectiveMinimum(context);
                float maximum = EffectiveMaximum(context, minimum);
                // Example: with a maximum of 2 s and 0.5 s held, charge01 is 0.25. Past 2 s it
                // clamps to 1 and the charge fires below.
                charge01 = Mathf.Clamp01((Time.time - chargeStarted) / maximum);
                TickChargePresentation(context, player);
                if (Time.time - chargeStarted >= maximum)
                {
                    Fire(context);
                }
                return;
            }

            if (discharging && Time.time < dischargeEnds)
            {
                if (Time.time >= nextTick)
                {
                    // The interval is floored at 0.01 s so nextTick always moves past the current
                    // time. Even then, at most one damage tick runs per Tick call.
                    nextTick = Time.time + Mathf.Max(0.01f, context.Config.GodBlastTickInterval.Value);
                    DamageTick(context, player);
                }
                return;
            }

            // The discharge window is over. The drain and charge visuals are released again on
            // every frame until the lockout ends, and those repeat calls act as no-ops once the
            // references are nulled. IsActive stays true throughout, so CanStart refuses a restart
            // until Stop runs.
            if (discharging)
            {
                context.Stamina.StopDrain(DrainId);
                ReleaseChargePresentation();
                if (Time.time >= lockoutEnds)
                {
                    Stop(context);
                }
                return;
            }
        }

        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
        {
        }

        public void Release(MjolnirAbilityContext context)
        {
            if (!charging)
            {
                return;
            }

            // Letting go before the minimum aborts the charge without spending eitr or starting
            // the cooldown, because only Fire starts the cooldown.
            if (Time.time - chargeStarted < EffectiveMinimum(context))
            {
                Stop(context);
                return;
            }

            Fire(context);
        }

        /// <summary>
        /// Converts the charge into a discharge. Eitr is checked and paid before the external
        /// empowerment is consumed, so a failed eitr check cancels the cast without using up the
        /// empowerment or starting the cooldown.
        /// </summary>
        private void Fire(MjolnirAbilityContext context)
        {
            if (!charging || owner == null || !owner)
            {
                return;
            }

            float cost = Mathf.Max(0f, context.Config.GodBlastEitrCost.Value);
            if (cost > 0f && owner.GetEitr() < cost)
            {
                context.Messages.Show(owner, "$msg_mjolnir_eitr");
                Stop(context);
                return;
            }
            if (cost > 0f)
            {
                owner.UseEitr(cost);
            }
            castExternalEmpowerment = ConsumeExternalEmpowerment(context);

            charging = false;
            discharging = true;
            float minimum = EffectiveMinimum(context);
            float maximum = EffectiveMaximum(context, minimum);
            // charge01 is recomputed once at release and then stays frozen for the whole
            // discharge, scaling its duration, range, width, damage, recoil and visuals.
            charge01 = Mathf.Clamp01((Time.time - chargeStarted) / maximum);
            // Example: with a configured duration of 4 s and charge01 at 0.5, the discharge lasts
            // Lerp(1.8, 4, 0.5) = 2.9 s.
            dischargeEnds = Time.time + Mathf.Lerp(
                Mathf.Max(0.01f, context.Config.GodBlastDuration.Value) * 0.45f,
                Mathf.Max(0.01f, context.Config.GodBlastDuration.Value),
                charge01);
            lockoutEnds = dischargeEnds + Mathf.Max(0f, context.Config.GodBlastPostDischargeSeconds.Value);
            ReleaseChargePresentation();
            // Setting nextTick to now makes the first damage tick land on the very next Tick call.
            nextTick = Time.time;
            context.Cooldowns.Start(Id, context.Config.GodBlastCooldown.Value);
            context.Logger.LogDebug($"Mjolnir God Blast fired at charge {charge01:0.00}; discharge ends at {dischargeEnds:0.00}.");
            // The state has already switched to discharging at this point, so a failure while
            // adding noise is only logged and never aborts the cast.
            try
            {
                owner.AddNoise(100f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir God Blast feedback failed: {exception}");
            }
        }

        /// <summary>
        /// Runs one beam pulse. It sizes the beam from charge01 and sphere-casts along the aim,
        /// then shortens the beam to the nearest qualifying hit. Hostiles near that shortened
        /// segment with line of effect take damage, then optional structure damage lands at the end
        /// point, and recoil and visuals follow. Example: with a configured range of 30 and
        /// charge01 at 0, range is 13.5 and width is 40% of the configured width.
        /// </summary>
        private void DamageTick(MjolnirAbilityContext context, Player player)
        {
            float range = Mathf.Lerp(
                context.Config.GodBlastRange.Value * 0.45f,
                context.Config.GodBlastRange.Value,
                charge01);
            float width = Mathf.Lerp(
                context.Config.GodBlastWidth.Value * 0.4f,
                context.Config.GodBlastWidth.Value,
                charge01);

            var start = player.GetCenterPoint() + Vector3.up * 0.25f;
            var end = start + aim * range;
            var hits = sphereHits;
            int hitCount = Physics.SphereCastNonAlloc(
                start,
                width,
                aim,
                hits,
                range,
                BlastLayerMask,
                QueryTriggerInteraction.Ignore);
            // A completely full buffer may mean hits were truncated, so the cast is rerun without
            // a size limit. The warning is logged once per instance.
            if (hitCount == hits.Length)
            {
                hits = Physics.SphereCastAll(
                    start,
                    width,
                    aim,
                    range,
                    BlastLayerMask,
                    QueryTriggerInteraction.Ignore);
                hitCount = hits.Length;
                if (!sphereCastSaturationWarned)
                {
                    sphereCastSaturationWarned = true;
                    context.Logger.LogWarning("Mjolnir God Blast sphere cast saturated; using complete fallback.");
                }
            }
            // First pass: the nearest hit that is neither an initial overlap nor ignored by the
            // Impact filter clamps the beam length.
            float effectiveRange = range;
            hitTargets.Clear();
            for (int i = 0; i < hitCount; i++)
            {
                var hit = hits[i];
                if (hit.collider == null || IsInitialOverlap(hit) || context.Impact.ShouldIgnoreLightningCollider(hit.collider, true))
                {
                    continue;
                }
                effectiveRange = Mathf.Min(effectiveRange, hit.distance);
            }
            end = start + aim * effectiveRange;
            // Second pass over all hits, including those beyond the clamp. The segment-distance
            // test against the shortened segment discards targets whose centers lie more than the
            // width away from it.
            for (int i = 0; i < hitCount; i++)
            {
                var hit = hits[i];
                if (hit.collider == null)
                {
                    continue;
                }

                var character = hit.collider.GetComponentInParent<Character>();
                // A failed Add means this character was already handled through another collider
                // during this tick.
                if (character == null || !character || !MjolnirAbilityCommon.IsHostile(player, character) || !hitTargets.Add(character.GetInstanceID()))
                {
                    continue;
                }

                var targetCenter = character.GetCenterPoint();
                if (DistanceToSegmentSquared(targetCenter, start, end) > width * width)
                {
                    continue;
                }
                if (!context.Impact.HasLightningLineOfEffect(start, targetCenter, character, false))
                {
                    continue;
                }

                // Character damage keeps a 35% floor: with charge01 at 0 it is 0.35 times the base
                // value, and full empowerment multiplies it by a further 1.5.
                context.Impact.DamageCharacterFromDirection(
                    player,
                    character,
                    targetCenter,
                    aim,
                    context.Config.GodBlastDamage.Value * Mathf.Lerp(0.35f, 1f, charge01) * ExternalDamageMultiplier,
                    0f,
                    0f,
                    true,
                    context.Config.GodBlastStagger.Value * Mathf.Lerp(0.35f, 1f, charge01),
                    true);
            }

            if (context.Config.GodBlastStructureDamage.Value)
            {
                // Structure damage scales with charge01 directly and has no floor, unlike
                // character damage. It lands at the clamped end point.
                context.Impact.DamageDestructiblesAt(
                    player,
                    end,
                    width,
                    context.Config.GodBlastDamage.Value
                        * context.Config.GodBlastStructureDamageMultiplier.Value
                        * charge01
                        * ExternalDamageMultiplier,
                    true,
                    0f,
                    -1f,
                    false,
                    false);
            }

            var body = player.GetComponent<Rigidbody>();
            if (body != null)
            {
                // The recoil pushes the player opposite the aim on every damage tick, scaled by
                // charge01.
                body.AddForce(-aim * context.Config.GodBlastRecoil.Value * charge01, UnityEngine.ForceMode.Acceleration);
            }
            try
            {
                MjolnirEffects.CreateLightningBolt(
                    start,
                    end,
                    context.Config,
                    Mathf.Lerp(0.35f, 1f, charge01) * context.Config.GodBlastVfxIntensity.Value * ExternalVfxMultiplier);
                MjolnirEffects.Shake(player.transform.position, 16f, 0.2f * context.Config.GodBlastVfxIntensity.Value * ExternalVfxMultiplier, context.Config);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir God Blast presentation failed: {exception}");
            }
        }
        private Vector3 aim;
        private bool charging;
        private bool discharging;

        private static bool IsInitialOverlap(RaycastHit hit)
        {
            // For sweep queries Unity reports distance 0 for colliders already overlapping at the
            // start, so these are excluded from the beam clamp.
            return hit.distance <= 0f;
        }
        private void UpdateAim(Player player, float turnRate, float deltaTime)
        {
            var desired = player.GetLookDir();
            // The turn is capped at turnRate degrees per second. Example: at 90°/s with a 0.02 s
            // frame, the aim moves at most 1.8° toward the look direction.
            aim = UnityEngine.Vector3.RotateTowards(
                aim,
                desired,
                Mathf.Deg2Rad * turnRate * deltaTime,
                0f).normalized;
        }

        private static bool IsHoldingMjolnir(Player player)
        {
            return player.RightItem != null && MjolnirItemIdentity.IsMjolnir(player.RightItem);
        }

        private static float DistanceToSegmentSquared(Vector3 point, Vector3 start, Vector3 end)
        {
            var segment = end - start;
            // Projects the point onto the segment and clamps it to the ends. The 0.0001 floor
            // avoids dividing by zero when start equals end.
            float t = Mathf.Clamp01(Vector3.Dot(point - start, segment) / Mathf.Max(0.0001f, segment.sqrMagnitude));
            return (point - (start + segment * t)).sqrMagnitude;
        }

        /// <summary>
        /// An empowerment of 0..1 maps to damage ×1..1.5 and visuals ×1..2.
        /// </summary>
        private float ExternalDamageMultiplier => 1f + (castExternalEmpowerment * 0.5f);
        private float ExternalVfxMultiplier => 1f + castExternalEmpowerment;

        internal void NotifyIncomingDamage(MjolnirAbilityContext context)
        {
            // Incoming damage interrupts only the charge or the live discharge window and is
            // ignored during the lockout.
            if (charging || (discharging && Time.time < dischargeEnds))
            {
                Cancel(context, AbilityCancelReason.IncomingDamage);
            }
        }

        private static float EffectiveMinimum(MjolnirAbilityContext context)
        {
            return Mathf.Max(0.01f, context.Config.GodBlastMinimumCharge.Value);
        }

        private static float EffectiveMaximum(MjolnirAbilityContext context, float minimum)
        {
            // The maximum never drops below the minimum, which is itself at least 0.01, so the
            // charge01 divisor is always positive.
            return Mathf.Max(minimum, context.Config.GodBlastMaximumCharge.Value);
        }

        private void TickChargePresentation(MjolnirAbilityContext context, Player player)
        {
            var anchor = MjolnirEffects.FindHammerEffectAnchor(player.gameObject);
            if (anchor == null)
            {
                return;
            }
            chargeLight = MjolnirEffects.EnsureStateLight(
                chargeLight,
                anchor,
                context.Config,
                MjolnirLightPhase.Equipped,
                charge01);
            chargeHum = MjolnirEffects.EnsureChargeHum(chargeHum, anchor);
            MjolnirEffects.UpdateChargeHum(chargeHum, charge01);
            if (Time.time >= nextChargeEffect)
            {
                // The spacing between arc effects shrinks from 0.18 s at empty charge to 0.06 s at
                // full.
                nextChargeEffect = Time.time + Mathf.Lerp(0.18f, 0.06f, charge01);
                MjolnirEffects.CreateChargeArc(anchor, context.Config, charge01, true);
            }
        }

        private void ReleaseChargePresentation()
        {
            MjolnirEffects.ReleaseStateLight(chargeLight);
            chargeLight = null;
            MjolnirEffects.ReleaseChargeHum(chargeHum);
            chargeHum = null;
        }

        private float ConsumeExternalEmpowerment(MjolnirAbilityContext context)
        {
            try
            {
                // A missing consumer yields 0. A thrown exception also yields 0 after a warning,
                // so Fire continues either way.
                return Mathf.Clamp01(externalEmpowermentConsumer?.Invoke() ?? 0f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir God Blast external empowerment failed: {exception}");
                return 0f;
            }
        }

        /// <summary>
        /// Resets to idle without starting a cooldown. The aim and the saturation-warning flag are
        /// left as they are.
        /// </summary>
        private void Stop(MjolnirAbilityContext context)
        {
            charging = false;
            discharging = false;
            owner = null;
            chargeStarted = 0f;
            dischargeEnds = 0f;
            lockoutEnds = 0f;
            charge01 = 0f;
            nextChargeEffect = 0f;
            castExternalEmpowerment = 0f;
            hitTargets.Clear();
            ReleaseChargePresentation();
            context.Stamina.StopDrain(DrainId);
        }

        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            Stop(context);
        }

        /// <summary>
        /// If Stop throws, for example from the stamina drain call, the core flags and presentation
        /// are reset directly so the ability cannot stay stuck active.
        /// </summary>
        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try
            {
                Stop(context);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir God Blast cleanup failed: {exception}");
                charging = false;
                discharging = false;
                owner = null;
                castExternalEmpowerment = 0f;
                hitTargets.Clear();
                ReleaseChargePresentation();
            }
        }
    }
}
