/*
 * Runs a two-phase sequence for the thrown hammer. In the chaining phase it walks an ordered list
 * of hostile characters and strikes each one when the hammer's path passes within a hit radius. In
 * the orbiting phase it circles the owner for a random time, then hands off to recall.
 * BuildChainRoute fills chainTargets, and each frame Tick checks the owner, actor, worthiness,
 * cancel input and stamina before dispatching to TickChain or TickOrbit. Both phases steer only
 * through actor.UpdateAbilityControlTarget, and any refusal ends the sequence through Stop, which
 * resets every field, releases the sound and stamina drain, and decides whether the hammer is
 * recalled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities
{
    /// <summary>
    /// The Mjolnir seeks hostile enemies one after another, then orbits its
    /// owner before returning to the owner's hand.
    /// </summary>
    internal sealed class CycloneAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.cyclone";
        /// <summary>
        /// Key of the stamina drain that Stop always ends, whether or not the sequence was active.
        /// </summary>
        private const string DrainId = AbilityId + ".upkeep";

        /// <summary>
        /// The player who owns the running sequence; Tick validates this player rather than
        /// context.Player, and Stop clears it.
        /// </summary>
        private Player owner;
        private CyclonePhase phase;
        /// <summary>
        /// Position in chainTargets of the target being chased; AdvanceChainTarget moves it on and
        /// restarts chainTargetStarted, which gives each target its own timeout.
        /// </summary>
        private int chainIndex;
        private float chainTargetStarted;
        /// <summary>
        /// Current orbit angle, seeded from the hammer's bearing in BeginOrbit and advanced every
        /// orbit tick.
        /// </summary>
        private float angle;
        private float orbitStarted;
        private float orbitDuration;
        /// <summary>
        /// Earliest time the next wake trail may be drawn.
        /// </summary>
        private float nextWakeAt;
        /// <summary>
        /// Hammer position on the previous tick, used as the start of the swept hit segment in
        /// TickChain.
        /// </summary>
        private Vector3 lastHammerPosition;
        /// <summary>
        /// The two earlier wake points, used to draw a two-segment trail behind the hammer.
        /// </summary>
        private Vector3 wakePrevious;
        private Vector3 wakeOlder;
        /// <summary>
        /// Scratch list used only while building the route; chainTargets holds the final
        /// nearest-first order.
        /// </summary>
        private readonly List<Character> candidates = new List<Character>();
        private readonly List<Character> chainTargets = new List<Character>();
        /// <summary>
        /// Looping rotation sound; it may be null, so every use is null-conditional, and Stop
        /// releases it.
        /// </summary>
        private MjolnirLoopingSound rotation;

        public string Id => AbilityId;

        public bool IsActive => phase != CyclonePhase.None;

        public bool CanStart(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            MjolnirWorldActor actor = context.Actor;
            // Refuses while a sequence is already running and requires AbilityGate to pass with a
            // motionless hold.
            return player != null && player
                && !IsActive
                && context.Config.EnableCyclone.Value
                && actor != null && actor
                && AbilityGate.CanStart(
                    context,
                    player,
                    AbilityId,
                    actor.Token,
                    requireMotionlessHold: true);
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            Player player = context.Player;
            MjolnirWorldActor actor = context.Actor;
            if (player == null || !player || actor == null || !actor)
            {
                return AbilityStartResult.InvalidState;
            }
            if (!context.Config.EnableCyclone.Value || IsActive)
            {
                return AbilityStartResult.Rejected;
            }
            AbilityStartResult? refusal = AbilityGate.Refuse(context, player, AbilityId, actor.Token, true);
            if (refusal.HasValue)
            {
                return refusal.Value;
            }
            // Starting requires one second's worth of upkeep up front.
            if (!context.Stamina.CanPay(player, context.Config.CycloneStaminaPerSecond.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }
            // The hammer cannot be taken while the player is steering it.
            if (actor.IsCrosshairControlled && actor.LogicalState == ValheimMjolnir.Core.State.MjolnirState.CrosshairControlled)
            {
                context.Messages.Show(player, "$msg_mjolnir_busy");
                return AbilityStartResult.Blocked;
            }
            // Hostiles are gathered around the player, but the route is ordered from the hammer's
            // current position; with none in range the hammer heads straight for its orbit slot.
            BuildChainRoute(player, actor.Position, context.Config.CycloneTargetRange.Value);
            Vector3 firstTarget = chainTargets.Count > 0
                ? chainTargets[0].GetCenterPoint()
                : FirstOrbitPoint(context, player, actor.Position);
            // Floored at 1 so the engage rates stay positive: speed 20 accelerates at 80 and
            // brakes at 100.
            float linearSpeed = Mathf.Max(1f, context.Config.CycloneLinearSpeed.Value);
            if (!actor.BeginAbilityControl(firstTarget, linearSpeed, linearSpeed * 4f, linearSpeed * 5f, true))
            {
                ClearRoute();
                return AbilityStartResult.Blocked;
            }
            owner = player;
            phase = chainTargets.Count > 0 ? CyclonePhase.Chaining : CyclonePhase.Orbiting;
            chainIndex = 0;
            chainTargetStarted = Time.time;
            lastHammerPosition = actor.Position;
            wakePrevious = actor.Position;
            wakeOlder = actor.Position;
            nextWakeAt = Time.time;
            context.Stamina.BeginDrain(DrainId, context.Config.CycloneStaminaPerSecond.Value);
            rotation = MjolnirLoopingSound.Attach(MjolnirSoundCue.CycloneRotation, actor.transform, context.Config);
            rotation?.SetLevel(chainTargets.Count > 0 ? 0.7f : 0.35f);
            // Effect failures are logged and never abort the start.
            try
            {
                MjolnirEffects.CreateAreaLightningImpact(actor.Position, context.Config, 0.5f);
                MjolnirEffects.PlayVanillaSound("sfx_thunder", actor.Position, 0.55f, 1.08f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir enemy-chain presentation failed: {exception}");
            }
            if (phase == CyclonePhase.Orbiting)
            {
                BeginOrbit(context, player, actor);
            }
            context.Logger.LogDebug($"Mjolnir chain route acquired {chainTargets.Count} hostile(s).");
            return AbilityStartResult.Started;
        }

        /// <summary>
        /// Gathers hostile characters in range and orders them nearest-first.
        /// This is a greedy route over observed characters rather than a full
        /// minimum-cost tour.
        /// </summary>
        private void BuildChainRoute(
            Player player,
            Vector3 hammerPosition,
            float range)
        {
            candidates.Clear();
            chainTargets.Clear();
            foreach (Character character in Character.GetAllCharacters())
            {
                // Range is measured from the player, not the hammer, so only enemies near the
                // owner qualify even though ordering starts at the hammer.
                if (character == null
                    || !character
                    || !MjolnirAbilityCommon.IsHostile(player, character)
                    || Vector3.Distance(
                        player.transform.position,
                        character.GetCenterPoint()) > range)
                {continue;}
                candidates.Add(character);
            }
            Vector3 cursor = hammerPosition;
            // Greedy nearest-neighbour on squared distances: with the hammer at x 0 and enemies at
            // x 3, 5 and 10, the order is 3, 5, 10, since each pick moves the cursor; cost grows
            // with the square of the enemy count.
            while (candidates.Count > 0)
            {
                int nearest = 0;
                float best = float.MaxValue;
                for (int index = 0; index < candidates.Count; index++)
                {
                    float distance = (candidates[index].GetCenterPoint() - cursor)
                        .sqrMagnitude;
                    if (distance < best)
                    {
                        best = distance;
                        nearest = index;
                    }
                }
                Character next = candidates[nearest];
                candidates.RemoveAt(nearest);
                chainTargets.Add(next);
                cursor = next.GetCenterPoint();
            }
        }

        internal void TickInput(
            MjolnirAbilityContext context,
            Player player,
            bool modifierHeld)
        {
            // Needs the modifier held and ThrowRecall pressed this frame while nothing is running;
            // the result of Start is not used.
            if (modifierHeld
                && context.Input.IsDown(context.Input.ThrowRecall)
                && !IsActive)
            {
                Start(context);
            }
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            if (!IsActive)
            {
                return;
            }
            Player player = owner;
            MjolnirWorldActor actor = context.Actor;
            // Any of these conditions ends with the default Interrupted, so no recall follows;
            // losing crosshair control on the actor also ends the sequence.
            if (player == null || !player || player.IsDead()
                || player.IsTeleporting() || actor == null || !actor
                || !actor.IsCrosshairControlled
                || !context.Worthiness.CanUse(
                    player,
                    actor.Token,
                    false,
                    false))
            {
                Stop(context);
                return;
            }
            if (context.Input.IsDown(context.Input.CancelAbility))
            {
                Stop(context);
                return;
            }
            if (!context.Config.NoStaminaCost.Value
                && !context.Stamina.CanPay(player, 0.01f))
            {
                context.Messages.Show(
                    player,
                    "$msg_mjolnir_stamina",
                    0L,
                    1.5f);
                Stop(context, CycloneEnd.Exhausted);
                return;
            }
            if (phase == CyclonePhase.Chaining)
            {
                TickChain(context, player, actor);
                return;
            }
            TickOrbit(context, player, actor, deltaTime);
        }

        private void TickChain(
            MjolnirAbilityContext context,
            Player player,
            MjolnirWorldActor actor)
        {
            // Several targets can be handled in one frame: dead or no-longer-hostile ones are
            // skipped, and a strike moves straight on to the next. The loop returns only while
            // still travelling toward a live target.
            while (chainIndex < chainTargets.Count)
            {
                Character target = chainTargets[chainIndex];
                if (target == null
                    || !target
                    || target.IsDead()
                    || !MjolnirAbilityCommon.IsHostile(player, target))
                {
                    AdvanceChainTarget();
                    continue;
                }
                Vector3 targetPoint = target.GetCenterPoint();
                // A refused steering update ends the whole sequence rather than skipping the
                // target.
                if (!actor.UpdateAbilityControlTarget(targetPoint))
                {
                    Stop(context);
                    return;
                }
                PresentWake(context, actor.Position, 0.9f);
                // Swept test: the distance from the target to the segment between last tick's and
                // this tick's hammer positions. With radius 1, moving from (0,0,0) to (4,0,0) past
                // a target at (2,0.5,0) gives 0.5 and strikes, although both endpoints are about 2
                // away.
                float segmentDistance = OrbitMath.DistanceToSegment(
                    ToOffset(lastHammerPosition),
                    ToOffset(actor.Position),
                    ToOffset(targetPoint));
                // Updated after the segment test so that the next tick's segment starts here.
                lastHammerPosition = actor.Position;
                if (segmentDistance <= context.Config.CycloneHitRadius.Value
                    || Vector3.Distance(
                        actor.Position,
                        targetPoint) <= context.Config.CycloneHitRadius.Value)
                {
                    StrikeChainTarget(
                        context,
                        player,
                        actor,
                        target,
                        targetPoint,
                        chainIndex);
                    AdvanceChainTarget();
                    continue;
                }
                // A target not reached within the timeout is logged and skipped, so an unreachable
                // enemy cannot stall the chain.
                if (Time.time - chainTargetStarted
                    >= context.Config.CycloneChainTargetTimeout.Value)
                {
                    context.Logger.LogDebug(
                        "Mjolnir chain skipped unreachable target "
                        + target.name + ".");
                    AdvanceChainTarget();
                    continue;
                }
                return;
            }
            // Reached only when every target has been struck, skipped or timed out, including when
            // the route was empty.
            BeginOrbit(context, player, actor);
        }

        private static void StrikeChainTarget(
            MjolnirAbilityContext context,
            Player player,
            MjolnirWorldActor actor,
            Character target,
            Vector3 point,
            int chainIndex)
        {
            // Failures are caught and logged so that one broken strike or effect doesn't abort the
            // chain; chainIndex + 1 gives the audio call a count starting at 1.
            try
            {
                Vector3 direction = point - actor.Position;
                context.Impact.DamageCharacterFromDirection(
                    player,
                    target,
                    point,
                    direction,
                    context.Config.CycloneDamage.Value,
                    0.2f,
                    context.Config.CycloneKnockback.Value,
                    true,
                    context.Config.CycloneStagger.Value,
                    true);
                MjolnirEffects.CreateLightningBolt(
                    actor.Position,
                    point,
                    context.Config,
                    0.75f);
                MjolnirEffects.CreateAreaLightningImpact(
                    point,
                    context.Config,
                    0.32f);
                MjolnirAudio.PlayChainJump(
                    point,
                    context.Config,
                    chainIndex + 1);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning(
                    $"Mjolnir enemy-chain strike failed: {exception}");
            }
        }

        private void AdvanceChainTarget()
        {
            chainIndex++;
            chainTargetStarted = Time.time;
        }

        private void BeginOrbit(
            MjolnirAbilityContext context,
            Player player,
            MjolnirWorldActor actor)
        {
            phase = CyclonePhase.Orbiting;
            orbitStarted = Time.time;
            // Clamping keeps Random.Range's bounds ordered: a minimum of -1 and maximum of 0.5
            // give 0 to 0.5, and a minimum of 3 with a maximum of 2 gives exactly 3.
            float minimum = Mathf.Max(
                0f,
                context.Config.CycloneOrbitMinimumSeconds.Value);
            float maximum = Mathf.Max(
                minimum,
                context.Config.CycloneOrbitMaximumSeconds.Value);
            orbitDuration = UnityEngine.Random.Range(minimum, maximum);
            Vector3 delta = actor.Position - player.transform.position;
            // The start angle is the hammer's horizontal bearing from the player, so the orbit
            // picks up near where the chain left the hammer.
            angle = OrbitMath.AngleOf(delta.x, delta.z);
            if (!actor.UpdateAbilityControlTarget(
                OrbitPoint(
                    context,
                    player.transform.position,
                    angle)))
            {
                Stop(context);
                return;
            }
            rotation?.SetLevel(0.4f);
            // The ring is drawn on the ground under the player; a failure is only logged, and the
            // orbit continues.
            try
            {
                MjolnirEffects.CreateSlamRing(
                    GroundEffectPoint(
                        context,
                        player.transform.position),
                    Vector3.up,
                    context.Config.CycloneRadius.Value,
                    context.Config);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning(
                    $"Mjolnir return-orbit presentation failed: {exception}");
            }
        }

        private void TickOrbit(
            MjolnirAbilityContext context,
            Player player,
            MjolnirWorldActor actor,
            float deltaTime)
        {
            float elapsed = Time.time - orbitStarted;
            // Reaching the random duration is the only path to Completed, which is the only end
            // that recalls the hammer.
            if (elapsed >= orbitDuration)
            {
                Stop(context, CycloneEnd.Completed);
                return;
            }
            // The ramp scales the angular speed so the spin builds up; Mathf.Lerp clamps scale to
            // 0 through 1 when blending the sound level from 0.35 to 0.8 and the wake intensity
            // from 0.45 to 0.75.
            float scale = OrbitMath.RampScale(
                elapsed,
                context.Config.CycloneSpinUpSeconds.Value);
            angle = OrbitMath.AdvanceAngle(
                angle,
                OrbitMath.AngularSpeed(
                    context.Config.CycloneLinearSpeed.Value,
                    context.Config.CycloneRadius.Value) * scale,
                deltaTime);
            if (!actor.UpdateAbilityControlTarget(
                OrbitPoint(
                    context,
                    player.transform.position,
                    angle)))
            {
                Stop(context);
                return;
            }
            rotation?.SetLevel(Mathf.Lerp(0.35f, 0.8f, scale));
            PresentWake(
                context,
                actor.Position,
                Mathf.Lerp(0.45f, 0.75f, scale));
            lastHammerPosition = actor.Position;
        }

        private Vector3 OrbitPoint(
            MjolnirAbilityContext context,
            Vector3 centre,
            float atAngle)
        {
            OrbitOffset offset = OrbitMath.Sample(
                context.Config.CycloneRadius.Value,
                atAngle,
                context.Config.CycloneHeight.Value);
            Vector3 point = new Vector3(
                centre.x + offset.X,
                centre.y + offset.Y,
                centre.z + offset.Z);
            // Adds a vertical bob of sin(2 × angle) times the amplitude, so an amplitude of 0.5
            // moves the point between 0.5 below and 0.5 above the base height, before the
            // ground-clearance adjustment.
            point.y += Mathf.Sin(atAngle * 2f)
                * context.Config.CycloneOrbitVerticalAmplitude.Value;
            // Without ground under the point, the bobbed height is used unchanged.
            if (TryProbeGround(context, point, out float groundY))
            {
                point.y = OrbitMath.ClearGround(
                    point.y,
                    groundY,
                    context.Config.CycloneGroundClearance.Value);
            }
            return point;
        }

        private Vector3 FirstOrbitPoint(
            MjolnirAbilityContext context,
            Player player,
            Vector3 hammerPosition)
        {
            // Produces the same point BeginOrbit seeds from, based on the hammer's bearing from
            // the player.
            Vector3 delta = hammerPosition - player.transform.position;
            return OrbitPoint(
                context,
                player.transform.position,
                OrbitMath.AngleOf(delta.x, delta.z));
        }

        private void PresentWake(
            MjolnirAbilityContext context,
            Vector3 hammerPosition,
            float intensity)
        {
            // Throttled by CycloneWakeInterval; the trail history moves forward only when a trail
            // is drawn.
            if (Time.time < nextWakeAt)
            {return;}
            nextWakeAt = Time.time
                + context.Config.CycloneWakeInterval.Value;
            try
            {
                MjolnirEffects.CreateSilentLightningBolt(
                    hammerPosition,
                    wakePrevious,
                    context.Config,
                    intensity,
                    0.15f,
                    1f);
                // The older segment is fainter (0.6 of the intensity) and thinner, which makes the
                // trail taper.
                MjolnirEffects.CreateSilentLightningBolt(
                    wakePrevious,
                    wakeOlder,
                    context.Config,
                    intensity * 0.6f,
                    0.11f,
                    1f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning(
                    $"Mjolnir chain wake presentation failed: {exception}");
            }
            // History shifts even if drawing threw, so the next trail starts from the current
            // position.
            wakeOlder = wakePrevious;
            wakePrevious = hammerPosition;
        }

        private static bool TryProbeGround(
            MjolnirAbilityContext context,
            Vector3 sample,
            out float height)
        {
            // Casts down from 6 above the sample for 24 units, so it finds ground from 6 above to
            // 18 below the sample.
            RaycastHit[] hits = context.Impact.QueryLightningRay(
                new Vector3(sample.x, sample.y + 6f, sample.z),
                Vector3.down,
                24f,
                out int count);
            float distance = float.MaxValue;
            height = 0f;
            for (int index = 0; index < count; index++)
            {
                RaycastHit hit = hits[index];
                // Keeps the nearest non-trigger hit whose surface faces upward enough (normal y of
                // at least 0.2) and which doesn't belong to a Character, so enemies and steep
                // walls don't count as ground.
                if (hit.collider == null
                    || hit.distance >= distance
                    || hit.normal.y < 0.2f
                    || hit.collider.isTrigger
                    || hit.collider.GetComponentInParent<Character>()
                        != null)
                {continue;}
                distance = hit.distance;
                height = hit.point.y;
            }
            // With no usable hit, height stays 0 and false is returned, so callers must check the
            // result.
            return distance < float.MaxValue;
        }

        private static Vector3 GroundEffectPoint(
            MjolnirAbilityContext context,
            Vector3 sample)
        {
            // Lifts the effect 0.05 above found ground; otherwise the sample point is used
            // unchanged.
            return TryProbeGround(context, sample, out float groundY)
                ? new Vector3(sample.x, groundY + 0.05f, sample.z)
                : sample;
        }

        private static OrbitOffset ToOffset(Vector3 value)
        {
            return new OrbitOffset(value.x, value.y, value.z);
        }

        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
        {
        }

        public void Release(MjolnirAbilityContext context)
        {
        }

        internal void Stop(
            MjolnirAbilityContext context,
            CycloneEnd end = CycloneEnd.Interrupted)
        {
            // State is reset before any call that could throw, and the sound field is nulled
            // before Release, so a re-entrant Stop can't release it twice.
            bool wasActive = IsActive;
            Player actualOwner = owner;
            owner = null;
            phase = CyclonePhase.None;
            chainIndex = 0;
            chainTargetStarted = 0f;
            angle = 0f;
            orbitStarted = 0f;
            orbitDuration = 0f;
            nextWakeAt = 0f;
            lastHammerPosition = Vector3.zero;
            wakePrevious = Vector3.zero;
            wakeOlder = Vector3.zero;
            ClearRoute();
            MjolnirLoopingSound sound = rotation;
            rotation = null;
            sound?.Release();
            context.Stamina.StopDrain(DrainId);
            // The cooldown and the hammer release happen only if a sequence was actually running.
            if (!wasActive)
            {return;}
            context.Cooldowns.Start(AbilityId, 1f);
            try
            {
                MjolnirWorldActor actor = context.Actor;
                if (actor != null && actor)
                {
                    if (actor.IsCrosshairControlled)
                    {
                        // An Exhausted end passes true, matching the out-of-stamina stop in
                        // crosshair control.
                        actor.StopCrosshairControl(
                            end == CycloneEnd.Exhausted);
                    }
                    // Only a Completed sequence with a living owner who may still use the token
                    // starts a recall; any other end leaves the hammer where control stopped.
                    if (end == CycloneEnd.Completed
                        && actualOwner != null && actualOwner
                        && !actualOwner.IsDead()
                        && context.Worthiness.CanUse(
                            actualOwner,
                            actor.Token,
                            false,
                            false))
                    {
                        // Normal recall then escalates to the ordinary lightning
                        // summon when the returning hammer is still too far away.
                        actor.BeginRecall(
                            actor.DistanceToOwner
                                >= context.Config.LightningSummonDistance.Value,
                            0L);
                    }
                }
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning(
                    $"Mjolnir chain sequence could not release the hammer: {exception}");
            }
        }

        private void ClearRoute()
        {
            candidates.Clear();
            chainTargets.Clear();
        }

        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            // OutOfStamina maps to Exhausted; every other reason counts as an interruption.
            Stop(
                context,
                reason == AbilityCancelReason.OutOfStamina
                    ? CycloneEnd.Exhausted
                    : CycloneEnd.Interrupted);
        }

        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try
            {
                Stop(context);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning(
                    $"Mjolnir enemy-chain force cleanup failed: {exception}");
                // If Stop throws, the essential fields are still cleared so that IsActive reads
                // false.
                owner = null;
                phase = CyclonePhase.None;
                rotation = null;
                ClearRoute();
            }
        }
    }
}
