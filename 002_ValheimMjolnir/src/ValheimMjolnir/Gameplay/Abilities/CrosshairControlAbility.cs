/*
 * Lets the owner steer the thrown hammer toward the point under the camera crosshair while a
 * control key is held, and charges stamina on a fixed cadence while it does. Start always rejects,
 * so all of the work happens in TickInput, which runs every frame. On a key-down, TryBeginControl
 * checks worthiness, item quality, lockout and stamina, finds a target by raycast and hands it to
 * the actor. While the key stays held, TickManipulation pushes new targets once the hold threshold
 * has passed, and TickStaminaDrain bills the player. The pressedAt, wasManipulated and targetSpeed
 * fields form a latch shared by these steps, and ReleaseLatch, Cancel and ForceCleanup all reset
 * it.
 */
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.State;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class CrosshairControlAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.crosshaircontrol";
        /// <summary>
        /// Reused buffer of 32 hits so that per-frame target lookups don't allocate;
        /// TryResolveTarget switches to an unbounded query when the buffer fills.
        /// </summary>
        private readonly RaycastHit[] rayHits = new RaycastHit[32];
        /// <summary>
        /// Time.time when control began; -1 means no latch, and any value at or above zero makes
        /// IsActive and OwnsHammer true.
        /// </summary>
        private float pressedAt = -1f;
        /// <summary>
        /// Last target pushed to the actor; TickManipulation measures the next target's movement
        /// from it.
        /// </summary>
        private Vector3 previousTarget;
        /// <summary>
        /// Apparent speed of the target in units per second; it is zero until a held frame moves
        /// the target, and it feeds the stamina cost formula.
        /// </summary>
        private float targetSpeed;
        /// <summary>
        /// Set to the current time when the player runs out of stamina mid-control; TryBeginControl
        /// asks CrosshairControlPolicy whether that still blocks a new start.
        /// </summary>
        private float lockoutUntil;
        private float nextStaminaTick;
        /// <summary>
        /// True only after a hold past the threshold has actually moved the target; release calls
        /// ReleaseCrosshairControl only in that case, so a tap just drops the latch.
        /// </summary>
        private bool wasManipulated;

        public string Id => AbilityId;

        public bool IsActive => pressedAt >= 0f;

        internal bool OwnsHammer(MjolnirWorldActor actor)
        {
            // Needs both the latch and the actor's own flag; the Unity truthiness check makes a
            // destroyed actor count as not owning.
            return pressedAt >= 0f
                && actor != null && actor
                && actor.IsCrosshairControlled;
        }

        public bool CanStart(MjolnirAbilityContext context)
        {
            // Checks only config, actor presence and not-returning; worthiness, quality, lockout
            // and stamina are checked later, in TryBeginControl.
            return context.Config.CrosshairControlEnabled.Value
                && context.Actor != null
                && !context.Actor.IsReturning;
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            return AbilityStartResult.Rejected;
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            TickInput(context, context.Input.IsModifierHeld);
        }

        // Split from Tick so both the release rule and begin guard are
        // unit-testable without the Unity input system.
        internal void TickInput(MjolnirAbilityContext context, bool modifierHeld)
        {
            Player player = context.Player;
            MjolnirWorldActor actor = context.Host.Actor;
            if (player == null || !player)
            {
                return;
            }
            // Holding the throw-recall modifier releases the latch; it must
            // precede every bail-out below.
            if (modifierHeld)
            {
                // Only an existing latch is released; holding the modifier with nothing latched is
                // a no-op that still skips the rest of the tick.
                if (pressedAt >= 0f)
                {
                    if (wasManipulated && actor != null && actor
                        && actor.IsCrosshairControlled)
                    {
                        actor.ReleaseCrosshairControl();
                    }
                    ReleaseLatch();
                }
                return;
            }
            // A disabled config, a missing or destroyed actor, or a returning hammer drops the
            // latch without calling the actor.
            if (!context.Config.CrosshairControlEnabled.Value
                || actor == null
                || !actor
                || actor.IsReturning)
            {
                ReleaseLatch();
                return;
            }
            // A failed begin returns at once, so no release or manipulation runs that frame; a
            // successful begin falls through, and IsHeld is true because IsDown counts.
            if (context.Input.IsDown(context.Input.CrosshairControl)
                && !TryBeginControl(context, player, actor))
            {
                return;
            }
            if (pressedAt >= 0f
                && !IsHeld(context))
            {
                if (wasManipulated && actor.IsCrosshairControlled)
                {
                    actor.ReleaseCrosshairControl();
                }
                ReleaseLatch();
                return;
            }
            // Manipulation and drain run only while the actor reports control, so a latch whose
            // control was ended elsewhere idles until the key is released.
            if (actor.IsCrosshairControlled)
            {
                TickManipulation(context, player, actor);
                TickStaminaDrain(context, player, actor);
            }
        }

        private static bool IsHeld(MjolnirAbilityContext context)
        {
            // The press frame counts as held whatever IsPressed reports on that frame.
            return context.Input.IsPressed(
                    context.Input.CrosshairControl)
                || context.Input.IsDown(
                    context.Input.CrosshairControl);
        }

        private void ReleaseLatch()
        {
            pressedAt = -1f;
            wasManipulated = false;
            targetSpeed = 0f;
        }

        private bool TryBeginControl(
            MjolnirAbilityContext context,
            Player player,
            MjolnirWorldActor actor)
        {
            // Each failing check shows its own message and returns false; the token must be
            // non-null with m_quality of at least 3, and the latch is set only after the actor
            // accepts the target.
            if (!context.Worthiness.CanUse(
                player,
                actor.Token,
                false,
                false)
                || actor.Token == null
                || actor.Token.m_quality < 3)
            {
                context.Messages.Show(
                    player,
                    "$msg_mjolnir_unworthy",
                    0L,
                    1.5f);
                return false;
            }
            if (CrosshairControlPolicy.IsLockedOut(
                Time.time,
                lockoutUntil))
            {
                context.Messages.Show(
                    player,
                    "$msg_mjolnir_recovering",
                    0L,
                    1.5f);
                return false;
            }
            if (!context.Config.NoStaminaCost.Value
                && !CrosshairControlPolicy.HasActivationStamina(
                    player.GetStamina(),
                    context.Config.CrosshairControlMinimumStamina.Value))
            {
                context.Messages.Show(
                    player,
                    "$msg_mjolnir_stamina",
                    0L,
                    1.5f);
                return false;
            }
            if (!TryResolveTarget(
                context,
                player,
                actor,
                out Vector3 target)
                || !actor.BeginCrosshairControl(target))
            {
                context.Messages.Show(
                    player,
                    "$msg_mjolnir_target_unreachable",
                    0L,
                    1.5f);
                return false;
            }
            // targetSpeed starts at zero so the first drain tick has no camera-speed term, and
            // wasManipulated starts false so a quick tap never calls ReleaseCrosshairControl.
            pressedAt = Time.time;
            previousTarget = target;
            targetSpeed = 0f;
            nextStaminaTick =
                CrosshairControlPolicy.NextStaminaTick(Time.time);
            wasManipulated = false;
            context.Messages.Show(
                player,
                "$msg_mjolnir_obeys",
                0L,
                1f);
            return true;
        }

        private void TickManipulation(
            MjolnirAbilityContext context,
            Player player,
            MjolnirWorldActor actor)
        {
            // Uses IsPressed alone and waits for the hold threshold, so a short tap leaves the
            // hammer heading for the target chosen at begin.
            if (context.Input.IsPressed(
                    context.Input.CrosshairControl)
                && CrosshairControlPolicy.IsManipulationHold(
                    Time.time - pressedAt,
                    context.Config.CrosshairControlHoldThreshold.Value)
                && TryResolveTarget(
                    context,
                    player,
                    actor,
                    out Vector3 target))
            {
                wasManipulated = true;
                // For example, a target that moved 0.5 units in a 0.02 s frame gives 25 units per
                // second; a near-zero deltaTime yields 0 instead of dividing.
                targetSpeed =
                    Time.deltaTime > 0.0001f
                        ? Vector3.Distance(
                            previousTarget,
                            target) / Time.deltaTime
                        : 0f;
                actor.UpdateCrosshairTarget(target);
                previousTarget = target;
            }
        }

        private void TickStaminaDrain(
            MjolnirAbilityContext context,
            Player player,
            MjolnirWorldActor actor)
        {
            if (!CrosshairControlPolicy.IsStaminaTickDue(
                Time.time,
                nextStaminaTick))
            {return;}
            nextStaminaTick =
                CrosshairControlPolicy.NextStaminaTick(Time.time);
            // The full formula applies only while the actor is controlled and its logical state is
            // CrosshairControlled; otherwise the flat maintenance drain is halved, so a drain of 4 charges 2 per
            // tick.
            float cost = actor.IsCrosshairControlled
                && actor.LogicalState == MjolnirState.CrosshairControlled
                ? AbilityMath.CrosshairControlStaminaCost(
                    context.Config.CrosshairControlBaseStamina.Value,
                    actor.Speed,
                    context.Config.CrosshairControlMaximumSpeed.Value,
                    actor.DistanceToOwner,
                    actor.ControlUpwardSpeed,
                    targetSpeed,
                    0.5f,
                    context.Config.CrosshairControlSpeedMultiplier.Value,
                    context.Config.CrosshairControlDistanceMultiplier.Value,
                    context.Config.CrosshairControlLiftMultiplier.Value,
                    context.Config.CrosshairControlCameraMultiplier.Value)
                : context.Config.CrosshairControlMaintenanceDrain.Value
                    * 0.5f;
            // A zero or negative cost pays nothing and cannot end control.
            if (cost <= 0f)
            {
                return;
            }
            if (!context.Stamina.CanPay(player, cost))
            {
                // If the player can't pay, control stops with true, the lockout time is recorded
                // and the latch drops, so the next frame starts fresh.
                actor.StopCrosshairControl(true);
                lockoutUntil = Time.time;
                ReleaseLatch();
                context.Messages.Show(
                    player,
                    "$msg_mjolnir_stamina",
                    0L,
                    1.5f);
                return;
            }
            context.Stamina.Pay(player, cost);
        }

        private bool TryResolveTarget(
            MjolnirAbilityContext context,
            Player player,
            MjolnirWorldActor actor,
            out Vector3 target)
        {
            // Without a camera ray there is no target, and begin or manipulation fails for that
            // frame.
            if (!MjolnirAbilityCommon.TryGetCameraCrosshairRay(out Ray ray))
            {
                target = Vector3.zero;
                return false;
            }
            float maximumDistance =
                context.Config.CrosshairControlMaximumRange.Value;
            float minimumDistance =
                context.Config.CrosshairControlMinimumRange.Value;
            RaycastHit[] hits = rayHits;
            int count = Physics.RaycastNonAlloc(
                ray.origin,
                ray.direction,
                hits,
                maximumDistance,
                -5,
                QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so the query is repeated with RaycastAll, which
            // returns every hit at the cost of an allocation.
            if (count == hits.Length)
            {
                hits = Physics.RaycastAll(
                    ray.origin,
                    ray.direction,
                    maximumDistance,
                    -5,
                    QueryTriggerInteraction.Ignore);
                count = hits.Length;
            }
            float nearest = float.MaxValue;
            RaycastHit selected = default;
            // Hits are not ordered, so this scans for the nearest non-trigger hit beyond minimum
            // range that belongs to neither the player nor the hammer.
            for (int index = 0; index < count; index++)
            {
                RaycastHit hit = hits[index];
                if (hit.collider == null
                    || hit.collider.isTrigger
                    || hit.distance < minimumDistance
                    || hit.distance >= nearest
                    || hit.collider.transform.IsChildOf(
                        player.transform))
                {continue;}
                if (actor != null
                    && hit.collider.transform.IsChildOf(actor.transform))
                {continue;}
                nearest = hit.distance;
                selected = hit;
            }
            // A surface hit is pushed out along its normal by the offset, so a hit at (0,0,10)
            // with normal (0,0,-1) and offset 0.5 gives (0,0,9.5); with no hit, the target is the
            // point at maximum range.
            target = nearest < float.MaxValue
                ? selected.point + selected.normal
                    * context.Config.CrosshairControlSurfaceOffset.Value
                : ray.origin + ray.direction * maximumDistance;
            // The surface offset can pull a target back inside minimum range, so the distance is
            // checked again after the offset is applied.
            if (Vector3.Distance(ray.origin, target) < minimumDistance)
            {
                return false;
            }
            float clearance =
                context.Config.RecallProbeRadius.Value;
            // Rejects a target whose RecallProbeRadius sphere overlaps any non-trigger collider in
            // the mask, so the hammer is never sent inside geometry.
            return !Physics.CheckSphere(
                target,
                clearance,
                -5,
                QueryTriggerInteraction.Ignore);
        }

        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
        {
        }

        public void Release(MjolnirAbilityContext context)
        {
        }

        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            MjolnirWorldActor actor = context.Host.Actor;
            if (actor != null && actor && actor.IsCrosshairControlled)
            {
                // Passes false here, whereas the out-of-stamina path in TickStaminaDrain passes
                // true.
                actor.StopCrosshairControl(false);
            }
            ReleaseLatch();
        }

        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try
            {
                Cancel(
                    context,
                    AbilityCancelReason.ExceptionRecovery);
            }
            catch (System.Exception exception)
            {
                context.Logger.LogWarning(
                    $"Mjolnir crosshair control force cleanup failed: {exception}");
                // Even if Cancel throws, the latch is dropped so the ability cannot stay active.
                ReleaseLatch();
            }
        }
    }
}
