/*
 * Casts a ring of lightning pillars around a point picked with the crosshair. Start runs the
 * config, gate, stamina and ground checks before paying anything, then builds a plan from the
 * config values and queues every slot index. Each frame Tick goes through TickPillars, which
 * raises the queued slots whose delay has passed since the cast by probing the ground at the
 * centre plus the slot offset. Each raised pillar is registered as a conductor, pulses area damage
 * on its interval, and is retired when the plan expires, when the active limit pushes it out, or
 * when its owner dies. The plan, owner, centre, cast time, pillar list and pending slots are
 * shared between these steps, and RetireAll resets all of them at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class LightningPillarAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.lightningpillar";
        /// <summary>
        /// Length of the downward ground probe. The probe starts 4 m above its sample point, so it
        /// covers from 4 m above the sample to 10 m below it.
        /// </summary>
        const float ProbeDistance = 14f;

        /// <summary>
        /// Null while idle. TickPillars and RetireAll clear it once no pillars or slots are left.
        /// </summary>
        LightningPillarPlan plan;
        Player owner;
        Vector3 centre;
        float cast;
        readonly List<Pillar> pillars = new List<Pillar>();
        /// <summary>
        /// Indices into plan.Slots that have not been raised yet. RaiseDuePillars removes an index
        /// as soon as its delay has passed, even if the ground probe then fails.
        /// </summary>
        readonly List<int> pendingSlots = new List<int>();

        sealed class Pillar
        {
            internal int ConductorId { get; set; }
            internal Vector3 Position { get; set; }
            /// <summary>
            /// Time.time when this pillar rose. Pulse timing and expiry are measured from this, not
            /// from the cast time.
            /// </summary>
            internal float Raised { get; set; }
            /// <summary>
            /// Number of pulses already fired. It is passed to CountDuePulses so that only the
            /// missing pulses fire on each tick.
            /// </summary>
            internal int Pulses { get; set; }
            internal bool Retired { get; set; }
        }

        /// <summary>
        /// Static, so conductor ids keep counting across every instance and are never reset.
        /// </summary>
        static int nextConductorId = 1;

        public string Id { get { return AbilityId; } }
        public bool IsActive { get { return pillars.Count > 0 || pendingSlots.Count > 0; } }

        public bool CanStart(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            // The second null test uses Unity's overloaded bool, which also catches a destroyed
            // Player.
            if (player == null || !player || !context.Config.EnableLightningPillars.Value) return false;
            return AbilityGate.CanStart(context, player, AbilityId, player.RightItem, true);
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            if (player == null || !player) return AbilityStartResult.InvalidState;
            if (!context.Config.EnableLightningPillars.Value) return AbilityStartResult.Rejected;
            AbilityStartResult? refusal = AbilityGate.Refuse(context, player, AbilityId,
                player.RightItem, true, true);
            if (refusal.HasValue) return refusal.Value;
            // Every check comes before any cost. A cast on invalid ground therefore spends neither
            // stamina nor cooldown.
            if (!context.Stamina.CanPay(player, context.Config.LightningPillarStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }
            Vector3 resolvedCentre;
            if (!TryResolveCentre(context, player, out resolvedCentre))
            {
                context.Messages.Show(player, "$msg_mjolnir_invalid_ground");
                return AbilityStartResult.InvalidState;
            }

            context.Stamina.Pay(player, context.Config.LightningPillarStamina.Value);
            context.Cooldowns.Start(AbilityId, context.Config.LightningPillarCooldown.Value);
            LightningPillarSettings settings = new LightningPillarSettings(
                context.Config.LightningPillarCount.Value,
                context.Config.LightningPillarRingRadius.Value,
                context.Config.LightningPillarRiseInterval.Value,
                context.Config.LightningPillarPulseInterval.Value,
                context.Config.LightningPillarDuration.Value);
            // Calling Start again while pillars exist replaces the plan, centre and cast time and
            // re-queues every slot. Pillars already standing stay in the list and are timed
            // against the new plan.
            plan = LightningPillarPlanner.Build(ref settings);
            owner = player;
            centre = resolvedCentre;
            cast = Time.time;
            pendingSlots.Clear();
            for (int i = 0; i < plan.Slots.Count; i++)
                pendingSlots.Add(i);
            // Skill gain and noise are wrapped in a try, so a failure here cannot undo a cast that
            // has already been paid for.
            try
            {
                player.RaiseSkill(Skills.SkillType.Clubs, 1.5f);
                player.AddNoise(60f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning("Mjolnir pillar cast feedback failed: " + exception);
            }
            return AbilityStartResult.Started;
        }

        /// <summary>
        /// Resolves the ring centre from the first solid surface under the crosshair. If nothing is
        /// hit, it falls back to probing for ground at the far end of the ray.
        /// </summary>
        static bool TryResolveCentre(MjolnirAbilityContext context, Player player, out Vector3 resolved)
        {
            resolved = default(Vector3);
            Ray ray;
            if (!MjolnirAbilityCommon.TryGetCameraCrosshairRay(out ray)) return false;
            float range = context.Config.LightningPillarRange.Value;
            int hitCount;
            RaycastHit[] hits = context.Impact.QueryLightningRay(ray.origin, ray.direction,
                range, out hitCount);
            // The hits are not assumed to be sorted, so the loop keeps the closest hit that is not
            // ignored.
            float nearest = float.MaxValue;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider == null || hit.distance >= nearest) continue;
                if (context.Impact.ShouldIgnoreLightningCollider(hit.collider, true)) continue;
                nearest = hit.distance;
                resolved = hit.point;
            }
            if (nearest < float.MaxValue) return true;

            // Fallback sample at full range along the ray. For example, with a range of 30 the
            // sample lies 30 m along the crosshair direction.
            Vector3 sample = ray.origin + ray.direction * range;
            return TryProbeGround(context, sample, out resolved);
        }

        static bool TryProbeGround(MjolnirAbilityContext context, Vector3 sample,
            out Vector3 resolved)
        {
            resolved = default(Vector3);
            int hitCount;
            RaycastHit[] hits = context.Impact.QueryLightningRay(
                new Vector3(sample.x, sample.y + 4f, sample.z), Vector3.down,
                ProbeDistance, out hitCount);
            float nearest = float.MaxValue;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = hits[i];
                // Rejects surfaces steeper than about 72.5° (normal.y below 0.30), trigger
                // colliders and anything belonging to a Character, so pillars only stand on
                // walkable ground.
                if (hit.collider == null || hit.distance >= nearest || hit.normal.y < 0.30f ||
                    hit.collider.isTrigger || hit.collider.GetComponentInParent<Character>() != null)
                    continue;
                nearest = hit.distance;
                resolved = hit.point;
            }
            return nearest < float.MaxValue;
        }

        /// <summary>
        /// Casts when the modifier is held and the crosshair control is pressed. The result of
        /// Start is ignored, because Start shows its own failure messages.
        /// </summary>
        internal void TickInput(MjolnirAbilityContext context, Player player, bool modifierHeld)
        {
            if (modifierHeld && context.Input.IsDown(context.Input.CrosshairControl))
                Start(context);
        }

        internal void TickPillars(MjolnirAbilityContext context)
        {
            // Works from a local copy of the plan. When no plan exists, every remaining pillar is
            // treated as expired below.
            LightningPillarPlan active = plan;
            if (active != null) RaiseDuePillars(context, active);
            if (pillars.Count == 0) return;

            Player castOwner = owner;
            // If the owner is gone or dead, every pillar and queued slot is dropped.
            if (castOwner == null || !castOwner || castOwner.IsDead())
            {
                RetireAll(context);
                return;
            }

            // Iterates backwards so that RemoveAt does not skip the next pillar.
            for (int i = pillars.Count - 1; i >= 0; i--)
            {
                Pillar pillar = pillars[i];
                float elapsed = Time.time - pillar.Raised;
                if (pillar.Retired || active == null || LightningPillarPlanner.IsExpired(elapsed, ref active))
                {
                    Retire(context, pillar);
                    pillars.RemoveAt(i);
                    continue;
                }
                // A long frame can make more than one pulse due. The loop fires each of them and
                // bumps the counter before every pulse.
                int due = LightningPillarPlanner.CountDuePulses(elapsed,
                    active.PulseIntervalSeconds, pillar.Pulses);
                for (int pulse = 0; pulse < due; pulse++)
                {
                    pillar.Pulses++;
                    Pulse(context, castOwner, pillar);
                }
            }
            // Clears the plan and owner once everything has finished, so IsActive turns false.
            if (pillars.Count == 0 && pendingSlots.Count == 0)
            {
                plan = null;
                owner = null;
            }
        }

        void RaiseDuePillars(MjolnirAbilityContext context, LightningPillarPlan active)
        {
            if (pendingSlots.Count == 0) return;
            // Slot delays are measured from the cast time. A slot with a 0.5 s delay rises on the
            // first tick at least 0.5 s after Start.
            float elapsedCast = Time.time - cast;
            for (int i = pendingSlots.Count - 1; i >= 0; i--)
            {
                LightningPillarSlot slot = active.Slots[pendingSlots[i]];
                if (slot.DelaySeconds > elapsedCast) continue;
                pendingSlots.RemoveAt(i);
                // Samples 2 m above the centre, so the probe runs from 6 m above the centre height
                // down to 8 m below it. For example, with centre y = 10 the probe runs from y = 16
                // down to y = 2.
                Vector3 sample = new Vector3(
                    centre.x + slot.OffsetX,
                    centre.y + 2f,
                    centre.z + slot.OffsetZ);
                Vector3 resolved;
                if (TryProbeGround(context, sample, out resolved))
                    Raise(context, resolved);
            }
        }

        void Raise(MjolnirAbilityContext context, Vector3 position)
        {
            // The limit is enforced before the new pillar is added, so the count after adding
            // never exceeds the limit.
            EnforceActiveLimit(context);
            Pillar pillar = new Pillar
            {
                ConductorId = nextConductorId++,
                Position = position,
                Raised = Time.time,
            };
            Vector3 fixedPosition = position;
            // The conductor reports a fixed position and stays live until Retire sets the Retired
            // flag.
            context.Conductors.Register(pillar.ConductorId, LightningConductorKind.Pillar,
                () => fixedPosition, () => !pillar.Retired);
            pillars.Add(pillar);
            try
            {
                MjolnirEffects.CreateLightningBolt(
                    position + Vector3.up * context.Config.LightningPillarHeight.Value,
                    position, context.Config, 0.9f);
                MjolnirEffects.CreatePillarRiseCadence(position,
                    context.Config.LightningPillarRadius.Value, context.Config);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning("Mjolnir pillar rise presentation failed: " + exception);
            }
        }

        void EnforceActiveLimit(MjolnirAbilityContext context)
        {
            // A limit of zero or less is treated as 1. The oldest pillars, at index 0, are retired
            // first. For example, with a limit of 3 and three pillars up, the oldest goes and the
            // new one makes three again.
            int limit = Math.Max(1, context.Config.LightningPillarActiveLimit.Value);
            while (pillars.Count >= limit)
            {
                Retire(context, pillars[0]);
                pillars.RemoveAt(0);
            }
        }

        void Pulse(MjolnirAbilityContext context, Player castOwner, Pillar pillar)
        {
            // Damage and visuals sit in separate try blocks, so a failing effect does not skip the
            // damage and a failing damage call does not skip the effect.
            try
            {
                context.Impact.DamageDestructiblesAt(castOwner, pillar.Position,
                    context.Config.LightningPillarRadius.Value,
                    context.Config.LightningPillarDamage.Value, true,
                    context.Config.LightningPillarStagger.Value,
                    context.Config.LightningPillarKnockback.Value,
                    true, false, null);
            }
            catch (Exception exception)
            {
                context.Logger.LogError("Mjolnir pillar pulse failed: " + exception);
            }
            try
            {
                MjolnirEffects.CreateLightningBolt(
                    pillar.Position + Vector3.up * context.Config.LightningPillarHeight.Value,
                    pillar.Position, context.Config, 0.6f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning(
                    "Mjolnir pillar pulse presentation failed: " + exception);
            }
        }

        /// <summary>
        /// Flags the pillar first so the conductor's liveness check already reads false, then
        /// unregisters it.
        /// </summary>
        static void Retire(MjolnirAbilityContext context, Pillar pillar)
        {
            pillar.Retired = true;
            context.Conductors.Unregister(pillar.ConductorId);
        }

        void RetireAll(MjolnirAbilityContext context)
        {
            foreach (Pillar pillar in pillars) Retire(context, pillar);
            pillars.Clear();
            pendingSlots.Clear();
            plan = null;
            owner = null;
            // Resetting the cast time means any later slot delay is measured from a fresh Start.
            cast = 0f;
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime) { TickPillars(context); }
        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }
        public void Release(MjolnirAbilityContext context) { }
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            RetireAll(context);
        }

        /// <summary>
        /// If RetireAll throws, the fallback still clears the lists and references, but it does not
        /// unregister the conductors again.
        /// </summary>
        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try { RetireAll(context); }
            catch (Exception exception)
            {
                context.Logger.LogWarning("Mjolnir pillar force cleanup failed: " + exception);
                pillars.Clear();
                pendingSlots.Clear();
                plan = null;
                owner = null;
            }
        }
    }
}
