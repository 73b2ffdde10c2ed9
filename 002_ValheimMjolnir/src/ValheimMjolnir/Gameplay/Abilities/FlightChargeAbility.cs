/*
 * Runs a timed dash during flight. Start pays stamina, starts the cooldown and records the look
 * direction, then either hands AdvanceFixed to the player's flight controller as its
 * ExternalDriver or leaves Tick to move the player each frame. Tick steers, raises speed between
 * the launch and maximum speeds, and caches speed and context for the fixed-step callback. Advance
 * sphere-casts ahead by one step, strikes hostile characters and breaks light structures once each
 * per dash, and shortens the step and sets heavyImpact on heavy obstacles. The next Tick then
 * calls Stop with endFlight true, which ends flight through the host; Stop also detaches the
 * driver and resets all dash state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class FlightChargeAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.flightcharge";

        /// <summary>
        /// Radius of the forward sweep, also used to place the heavy-impact point just ahead of the
        /// player.
        /// </summary>
        private const float SweepRadius = 0.55f;
        /// <summary>
        /// Distance travelled between wake effects; the first wake is due after 5 units.
        /// </summary>
        private const float WakeSpacing = 5f;

        private Player owner;
        /// <summary>
        /// Cached because the ExternalDriver callback receives only the fixed delta time.
        /// </summary>
        private MjolnirAbilityContext driveContext;
        /// <summary>
        /// The flight controller currently calling AdvanceFixed; null means Tick moves the dash
        /// itself.
        /// </summary>
        private MjolnirFlightController driver;
        private float driveSpeed;
        private Vector3 direction;
        private float started;
        private float travelled;
        private float nextWakeDistance;
        /// <summary>
        /// Set by Advance when a heavy obstacle stops the dash; read by Tick and Stop to decide
        /// whether flight ends.
        /// </summary>
        private bool heavyImpact;
        private MjolnirLoopingSound charge;
        /// <summary>
        /// Instance ids already hit this dash, so each character or structure is damaged at most
        /// once; cleared on start and stop.
        /// </summary>
        private readonly HashSet<int> struck = new HashSet<int>();
        /// <summary>
        /// Reused sweep buffer; SphereCastNonAlloc drops hits beyond 24.
        /// </summary>
        private readonly RaycastHit[] sweepHits = new RaycastHit[24];

        public string Id => AbilityId;
        public bool IsActive => owner != null;

        /// <summary>
        /// Tier and stamina are not checked here; Start checks them and reports why it refused.
        /// </summary>
        public bool CanStart(MjolnirAbilityContext context)
        {
            Player player = context.Player;

            return player != null
                   && player
                   && owner == null
                   && context.Config.EnableFlightCharge.Value
                   && context.Host.FlightOwner == player
                   && context.Cooldowns.IsReady(AbilityId);
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            if (player == null || !player)
            {
                return AbilityStartResult.InvalidState;
            }

            if (!context.Config.EnableFlightCharge.Value || owner != null)
            {
                return AbilityStartResult.Rejected;
            }

            if (context.Host.FlightOwner != player)
            {
                return AbilityStartResult.Blocked;
            }

            if (!context.IsTierUnlocked(AbilityId))
            {
                context.ShowTierRefusal(player, AbilityId);

                return AbilityStartResult.NotUnlocked;
            }

            if (!context.Cooldowns.IsReady(AbilityId))
            {
                context.Messages.Show(player, "$msg_mjolnir_cooldown");

                return AbilityStartResult.Blocked;
            }

            if (!context.Stamina.CanPay(player, context.Config.FlightChargeStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");

                return AbilityStartResult.InsufficientStamina;
            }

            Vector3 lookDirection = player.GetLookDir();
            if (lookDirection.sqrMagnitude < 0.001f)
            {
                lookDirection = player.transform.forward;
            }

            // Stamina and cooldown are spent before the presentation block, so a presentation
            // failure does not refund them.
            context.Stamina.Pay(player, context.Config.FlightChargeStamina.Value);
            context.Cooldowns.Start(AbilityId, context.Config.FlightChargeCooldown.Value);

            owner = player;
            direction = lookDirection.normalized;
            started = Time.time;
            travelled = 0f;
            nextWakeDistance = WakeSpacing;
            heavyImpact = false;
            struck.Clear();

            try
            {
                MjolnirEffects.PulseAbilityLightning(player, context.Config);
                player.AddNoise(50f);
                charge = MjolnirLoopingSound.Attach(MjolnirSoundCue.FlightCharge, player.transform, context.Config);
                // The looping sound starts silent and Tick raises its level with speed.
                charge?.SetLevel(0f);
            }
            catch (Exception e)
            {
                context.Logger.LogWarning($"Mjolnir flight charge presentation failed: {e}");
            }

            driveContext = context;
            // Seeded with the launch speed so a fixed step arriving before the first Tick still
            // moves the dash.
            driveSpeed = context.Config.FlightChargeLaunchSpeed.Value;

            // If flight's controller is active this dash is driven from the
            // physics boundary. No controller: Tick advances it from Update.
            driver = MjolnirFlightController.For(player);
            if (driver != null)
            {
                driver.ExternalDriver = AdvanceFixed;
            }

            context.Logger.LogDebug("Mjolnir flight charge launched.");

            return AbilityStartResult.Started;
        }

        /// <summary>
        /// Starts a dash on the frame ThrowRecall is pressed while the modifier is held; Start's
        /// result is ignored.
        /// </summary>
        internal void TickInput(MjolnirAbilityContext context, Player player, bool modifierHeld)
        {
            if (modifierHeld
                && context.Input.IsDown(context.Input.ThrowRecall)
                && owner == null)
            {
                Start(context);
            }
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            Player player = owner;
            if (player == null)
            {
                return;
            }

            // Losing the player or the flight stops the dash without ending flight.
            if (!player || player.IsDead() || player.IsTeleporting() || context.Host.FlightOwner != player)
            {
                Stop(context, false);

                return;
            }

            // The dash ends once ChargeMath reports the elapsed time or the distance travelled as
            // spent against their configured maximums.
            if (ChargeMath.IsSpent(
                    Time.time - started,
                    travelled,
                    context.Config.FlightChargeMaximumSeconds.Value,
                    context.Config.FlightChargeMaximumDistance.Value))
            {
                Stop(context, false);

                return;
            }

            float speed = ChargeMath.Speed(
                Time.time - started,
                context.Config.FlightChargeLaunchSpeed.Value,
                context.Config.FlightChargeMaximumSpeed.Value);

            // Maps speed to a 0–1 sound level: launch 20, maximum 40 and speed 30 give 0.5. The
            // upper bound is kept at least 0.01 above launch so the range never collapses to zero
            // width.
            charge?.SetLevel(Mathf.InverseLerp(
                context.Config.FlightChargeLaunchSpeed.Value,
                Mathf.Max(context.Config.FlightChargeLaunchSpeed.Value + 0.01f, context.Config.FlightChargeMaximumSpeed.Value),
                speed));

            ApplySteering(context, player, speed);

            // Cached for the callback, and advanced at Update rate only when no
            // controller is here to drive it from the boundary.
            driveContext = context;
            driveSpeed = speed;

            if (driver == null)
            {
                float step = speed * deltaTime;
                if (step > 0f)
                {
                    Advance(context, player, step, deltaTime);
                }
            }

            // heavyImpact may have been set by Advance in this Tick or by AdvanceFixed since the
            // last one.
            if (heavyImpact)
            {
                Stop(context, true);
            }
        }

        /// <summary>
        /// Runs once per fixed substep, in place of Update's dash, whenever a
        /// controller is driving.
        /// </summary>
        private void AdvanceFixed(float fixedDeltaTime)
        {
            MjolnirAbilityContext context = driveContext;
            Player dasher = owner;
            if (context == null || dasher == null || !dasher || heavyImpact)
            {
                return;
            }

            // Uses the speed cached by the last Tick, since this callback has no context of its
            // own.
            float step = driveSpeed * fixedDeltaTime;
            if (step <= 0f)
            {
                return;
            }

            Advance(context, dasher, step, fixedDeltaTime);
        }

        /// <summary>
        /// A zero look direction leaves the heading unchanged; otherwise it turns toward the look
        /// by a ChargeMath blend factor.
        /// </summary>
        private void ApplySteering(MjolnirAbilityContext context, Player player, float speed)
        {
            Vector3 lookDirection = player.GetLookDir();
            if (lookDirection.sqrMagnitude < 0.001f)
            {
                return;
            }

            float blend = ChargeMath.SteeringBlend(speed, context.Config.FlightChargeMaximumSpeed.Value, context.Config.FlightChargeSteering.Value);
            direction = Vector3.Slerp(direction, lookDirection.normalized, blend).normalized;
        }

        private void Advance(MjolnirAbilityContext context, Player player, float step, float deltaTime)
        {
            // Sweeps from 0.9 units above the player's position along the heading, exactly as far
            // as this step will move.
            int hitCount = Physics.SphereCastNonAlloc(
                player.transform.position + Vector3.up * 0.9f,
                SweepRadius,
                direction,
                sweepHits,
                step,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);

            // Cut back to 0.1 short of the nearest heavy hit: a hit at 0.5 with a step of 2 allows
            // 0.4, and one at 0.05 allows 0.
            float allowedStep = step;
            for (int index = 0; index < hitCount; index++)
            {
                RaycastHit hit = sweepHits[index];
                Collider collider = hit.collider;
                // Colliders belonging to the player's own hierarchy are skipped.
                if (collider == null || collider.isTrigger || collider.transform.IsChildOf(player.transform))
                {
                    continue;
                }

                Character character = collider.GetComponentInParent<Character>();
                if (character != null && character)
                {
                    // Characters never block motion; the dash passes through them after the
                    // strike.
                    StrikeCharacter(context, player, character);

                    continue;
                }

                IDestructible destructible = collider.GetComponentInParent(typeof(IDestructible)) as IDestructible;
                Component destructibleComponent = destructible as Component;
                bool staticTerrain = collider.GetComponentInParent<Heightmap>() != null;
                // Classifies by terrain, by whether a destructible component exists and by its
                // EstimateHealth value against the configured threshold.
                ChargeImpact impact = ChargeMath.Classify(
                    staticTerrain,
                    false,
                    destructible != null && destructibleComponent != null,
                    EstimateHealth(destructibleComponent),
                    context.Config.FlightChargeLightStructureThreshold.Value);
                // Light hits are broken without stopping; a heavy hit only shortens the step when
                // it is nearer than any earlier heavy hit.
                if (impact == ChargeImpact.Light && destructible != null && destructibleComponent != null)
                {
                    BreakLightStructure(context, player, destructible, destructibleComponent);
                }
                else if (impact == ChargeImpact.Heavy && hit.distance < allowedStep)
                {
                    allowedStep = Mathf.Max(0f, hit.distance - 0.1f);
                    heavyImpact = true;
                }
            }

            Vector3 motion = direction * allowedStep;
            // Moves the transform directly rather than through physics forces.
            player.transform.position += motion;
            travelled += allowedStep;
            EmitDistanceWake(context, player);

            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null && !body.isKinematic)
            {
                // Written even when the step is zero, as after a wall hit.
                body.linearVelocity = direction * (allowedStep > 0f ? allowedStep / Mathf.Max(0.0001f, deltaTime) : 0f);
            }

            if (heavyImpact)
            {
                ResolveHeavyImpact(context, player);
            }
        }

        /// <summary>
        /// Emits at most three wakes per call, each placed back along the heading by how far the
        /// player has already passed its mark; for example, travelled 12 with a mark at 5 puts the
        /// wake 7 units behind. If a wake is still due after three, the next mark jumps to the
        /// current distance plus the spacing.
        /// </summary>
        private void EmitDistanceWake(MjolnirAbilityContext context, Player player)
        {
            const int maximumTrailObjectsPerTick = 3;
            for (int emitted = 0; emitted < maximumTrailObjectsPerTick && BossDerivedPresentationMath.IsFlightWakeDue(travelled, nextWakeDistance); emitted++)
            {
                float overshoot = Mathf.Max(0f, travelled - nextWakeDistance);
                MjolnirEffects.CreateFlightChargeWake(player.transform.position - direction * overshoot, context.Config);
                nextWakeDistance += WakeSpacing;
            }

            if (BossDerivedPresentationMath.IsFlightWakeDue(travelled, nextWakeDistance))
            {
                nextWakeDistance = travelled + WakeSpacing;
            }
        }

        /// <summary>
        /// Returns 0 for a component without a Piece parent and float.MaxValue otherwise, including
        /// for null.
        /// </summary>
        private static float EstimateHealth(Component component)
        {
            if (component == null)
            {
                return float.MaxValue;
            }

            if (component.GetComponentInParent<Piece>() == null)
            {
                return 0f;
            }

            return float.MaxValue;
        }

        private void StrikeCharacter(MjolnirAbilityContext context, Player player, Character character)
        {
            // Only hostile characters are hit, each at most once per dash.
            if (!MjolnirAbilityCommon.IsHostile(player, character) || !struck.Add(character.GetInstanceID()))
            {
                return;
            }

            try
            {
                context.Impact.DamageCharacter(
                    player,
                    character,
                    character.GetCenterPoint(),
                    context.Config.FlightChargeDamage.Value,
                    0.7f,
                    context.Config.FlightChargeKnockback.Value,
                    false,
                    context.Config.FlightChargeStagger.Value,
                    false);
                MjolnirEffects.CreateFlightImpact(player, character.GetCenterPoint(), context.Config, 0.75f);
            }
            catch (Exception e)
            {
                context.Logger.LogError($"Mjolnir flight charge hit failed: {e}");
            }
        }

        private void BreakLightStructure(MjolnirAbilityContext context, Player player, IDestructible destructible, Component component)
        {
            // The id is recorded before the protection check, so a refused structure is not
            // retried during this dash.
            if (!struck.Add(component.GetInstanceID()) || !MjolnirProtectionApi.Allows(player, component, component.transform.position))
            {
                return;
            }

            try
            {
                HitData data = new HitData();
                data.m_damage.m_blunt = context.Config.FlightChargeDamage.Value;
                data.m_point = component.transform.position;
                data.m_dir = direction;
                data.m_pushForce = context.Config.FlightChargeKnockback.Value;
                data.m_toolTier = 4;
                data.m_dodgeable = false;
                data.m_blockable = false;
                data.m_skill = Skills.SkillType.Clubs;
                data.SetAttacker(player);
                MjolnirDamageScaling.ApplyBaseScale(data, context.Config);
                destructible.Damage(data);
            }
            catch (Exception e)
            {
                context.Logger.LogWarning($"Mjolnir flight charge could not break a light structure: {e}");
            }
        }

        /// <summary>
        /// Damages destructibles around a point one sweep radius ahead, then plays the slam and
        /// shake effects.
        /// </summary>
        private void ResolveHeavyImpact(MjolnirAbilityContext context, Player player)
        {
            try
            {
                Vector3 impactPoint = player.transform.position + direction * SweepRadius;
                context.Impact.DamageDestructiblesAt(player, impactPoint, context.Config.FlightChargeImpactRadius.Value, context.Config.FlightChargeDamage.Value, false, context.Config.FlightChargeStagger.Value, context.Config.FlightChargeKnockback.Value, true, false, null);
                MjolnirEffects.CreateSlamImpact(impactPoint, -direction, context.Config, true);
                MjolnirEffects.Shake(impactPoint, 25f, 0.9f, context.Config);
            }
            catch (Exception e)
            {
                context.Logger.LogWarning($"Mjolnir flight charge impact failed: {e}");
            }
        }

        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
        {
            // Intentionally inert.
        }

        public void Release(MjolnirAbilityContext context)
        {
        }

        /// <summary>
        /// The driver is detached first so the controller stops calling AdvanceFixed on state that
        /// is being cleared. Flight ends only when the caller passes endFlight and a heavy impact
        /// occurred.
        /// </summary>
        internal void Stop(MjolnirAbilityContext context, bool endFlight)
        {
            bool wasActive = owner != null;

            MjolnirFlightController wasDriving = driver;
            driver = null;
            driveContext = null;
            driveSpeed = 0f;
            if (wasDriving != null)
            {
                wasDriving.ExternalDriver = null;
            }

            owner = null;
            direction = Vector3.zero;
            started = 0f;
            travelled = 0f;
            nextWakeDistance = 0f;
            struck.Clear();
            MjolnirLoopingSound endingSound = charge;
            charge = null;
            if (endingSound != null)
            {
                endingSound.Release();
            }

            // Read before the reset, because the flag decides whether flight ends.
            bool shouldEndFlight = heavyImpact;
            heavyImpact = false;
            if (!wasActive || !endFlight || !shouldEndFlight)
            {
                return;
            }

            try
            {
                context.Host.StopFlight(true, true);
            }
            catch (Exception e)
            {
                context.Logger.LogWarning($"Mjolnir flight charge could not end flight cleanly: {e}");
            }
        }

        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            Stop(context, false);
        }

        /// <summary>
        /// If Stop throws, the driver is still detached and the dash fields cleared without
        /// releasing the sound.
        /// </summary>
        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try
            {
                Stop(context, false);
            }
            catch (Exception e)
            {
                context.Logger.LogWarning($"Mjolnir flight charge force cleanup failed: {e}");
                if (driver != null)
                {
                    driver.ExternalDriver = null;
                }

                driver = null;
                driveContext = null;
                driveSpeed = 0f;
                owner = null;
                heavyImpact = false;
                charge = null;
                struck.Clear();
            }
        }
    }
}
