/*
 * Runs a press-and-hold latch that lets the camera crosshair steer the hammer. TickInput runs on
 * every Tick: pressing the bind calls TryBeginControl, which checks worthiness, exhaustion
 * lockout, stamina and a reachable ray target before starting control on the actor. While the bind
 * stays held past the hold threshold, TickManipulation re-aims the actor at a freshly resolved
 * target, and TickStaminaDrain charges stamina on scheduled ticks. Letting go, holding the
 * modifier, running out of stamina or Cancel clears the latch. pressedAt doubles as the latch
 * flag, and previousTarget and targetSpeed carry the camera sweep speed into the stamina cost.
 */
using System;
using ValheimMjolnir.Core.Content;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.State;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Abilities;

/// <summary>Manual direct flight controlled by the game camera, not free-look character aiming.</summary>
internal sealed class CrosshairControlAbility : IMjolnirAbility
{
    internal const string AbilityId = "mjolnir.crosshaircontrol";
    /// <summary>
    /// Latch sentinel: -1 means idle, and any value of zero or more is the Time.time at which
    /// control began. It also anchors the hold-threshold measurement.
    /// </summary>
    private float pressedAt = -1f;
    private Vector3 previousTarget;
    private float targetSpeed;
    /// <summary>
    /// Time.time before which TryBeginControl refuses to start. It is only set when stamina runs
    /// out during control.
    /// </summary>
    private float lockoutUntil;
    private float nextStaminaTick;
    private bool wasManipulated;
    /// <summary>
    /// Reused buffer for RaycastNonAlloc, so aiming does not allocate each tick. When all 32 slots
    /// fill, TryResolveTarget falls back to RaycastAll.
    /// </summary>
    private readonly RaycastHit[] rayHits = new RaycastHit[32];
    public string Id => AbilityId;
    public bool IsActive => pressedAt >= 0f;

    internal bool OwnsHammer(MjolnirWorldActor actor)
    {
        return pressedAt >= 0f && actor is not null && actor && actor.IsCrosshairControlled;
    }

    public bool CanStart(MjolnirAbilityContext context) =>
        context.Config.CrosshairControlEnabled.Value && context.Actor is not null && !context.Actor.IsReturning;

    /// <summary>Control is started through TickInput, not through the ability coordinator.</summary>
    public AbilityStartResult Start(MjolnirAbilityContext context) => AbilityStartResult.Rejected;

    /// <summary>
    /// The coordinator's per-tick entry point, which hands off to TickInput with the current
    /// modifier state.
    /// </summary>
    public void Tick(MjolnirAbilityContext context, float deltaTime) => TickInput(context, context.Input.IsModifierHeld);

    internal void TickInput(MjolnirAbilityContext context, bool modifierHeld)
    {
        var player = context.Player;
        var actor = context.Host.Actor;
        if (player is null || !player)
        {
            return;
        }
        if (modifierHeld)
        {
            // Drop the latch on modifier bind too, not just release an owned hammer.
            if (pressedAt >= 0f)
            {
                // A bind that was only tapped and never manipulated leaves the actor's control
                // state alone; only the latch is dropped.
                if (wasManipulated && actor is not null && actor && actor.IsCrosshairControlled)
                {
                    actor.ReleaseCrosshairControl();
                }
                ReleaseLatch();
            }
            return;
        }
        if (!context.Config.CrosshairControlEnabled.Value || actor is null || !actor || actor.IsReturning)
        {
            ReleaseLatch();
            return;
        }
        // This runs on every press of the bind, even while latched. A refused start ends the tick
        // here, so an idle latch is not processed further.
        if (context.Input.IsDown(context.Input.CrosshairControl) && !TryBeginControl(context, player, actor))
        {
            return;
        }
        // Letting go of the bind ends the control.
        if (pressedAt >= 0f && !IsHeld(context))
        {
            // As with the modifier path, a tap without manipulation does not release the actor's
            // control when the bind goes up.
            if (wasManipulated && actor.IsCrosshairControlled)
            {
                actor.ReleaseCrosshairControl();
            }
            ReleaseLatch();
            return;
        }
        if (!actor.IsCrosshairControlled)
        {
            return;
        }
        TickManipulation(context, player, actor);
        TickStaminaDrain(context, player, actor);
    }

    /// <summary>Device-agnostic hold check: keyboard/mouse hold and controller game-action hold are equivalent.</summary>
    private static bool IsHeld(MjolnirAbilityContext context) =>
        context.Input.IsPressed(context.Input.CrosshairControl) || context.Input.IsDown(context.Input.CrosshairControl);

    private void ReleaseLatch()
    {
        // Resetting targetSpeed keeps a stale camera sweep from inflating the next stamina cost.
        pressedAt = -1f;
        wasManipulated = false;
        targetSpeed = 0f;
    }
    private bool TryBeginControl(MjolnirAbilityContext context, Player player, MjolnirWorldActor actor)
    {
        // The two false flags are passed through to CanUse as they stand. A level below the
        // configured minimum refuses control even when CanUse passes.
        if (!context.Worthiness.CanUse(player, actor.Token, false, false)
            || context.Worthiness.GetWorthinessLevel(player) < context.Config.CrosshairControlMinimumWorthiness.Value)
        {
            context.Messages.Show(player, "$msg_mjolnir_unworthy", duration: 1.5f);
            return false;
        }
        if (CrosshairControlPolicy.IsLockedOut(Time.time, lockoutUntil))
        {
            context.Messages.Show(player, "$msg_mjolnir_recovering", duration: 1.5f);
            return false;
        }
        if (!context.Config.NoStaminaCost.Value
            && !CrosshairControlPolicy.HasActivationStamina(player.GetStamina(), context.Config.CrosshairControlMinimumStamina.Value))
        {
            context.Messages.Show(player, "$msg_mjolnir_stamina", duration: 1.5f);
            return false;
        }
        if (!TryResolveTarget(context, player, actor, out var target) || !actor.BeginCrosshairControl(target))
        {
            context.Messages.Show(player, "$msg_mjolnir_target_unreachable", duration: 1.5f);
            return false;
        }
        // Starting with targetSpeed 0 and previousTarget set to the starting point means the first
        // manipulation tick measures speed from where control began.
        pressedAt = Time.time;
        previousTarget = target;
        targetSpeed = 0f;
        nextStaminaTick = CrosshairControlPolicy.NextStaminaTick(Time.time);
        wasManipulated = false;
        context.Messages.Show(player, "$msg_mjolnir_obeys", duration: 1f);
        return true;
    }
    private void TickManipulation(MjolnirAbilityContext context, Player player, MjolnirWorldActor actor)
    {
        if (!context.Input.IsPressed(context.Input.CrosshairControl)
            || !CrosshairControlPolicy.IsManipulationHold(Time.time - pressedAt, context.Config.CrosshairControlHoldThreshold.Value)
            || !TryResolveTarget(context, player, actor, out var target))
        {
            return;
        }
        wasManipulated = true;
        // The speed is the distance the aim point moved in one frame. For example, 0.5 m in a 0.02
        // s frame gives 25 m/s. The guard returns 0 on a near-zero delta instead of dividing by
        // it.
        targetSpeed = Time.deltaTime > 0.0001f ? Vector3.Distance(previousTarget, target) / Time.deltaTime : 0f;
        actor.UpdateCrosshairTarget(target);
        previousTarget = target;
    }
    private void TickStaminaDrain(MjolnirAbilityContext context, Player player, MjolnirWorldActor actor)
    {
        if (!CrosshairControlPolicy.IsStaminaTickDue(Time.time, nextStaminaTick))
        {
            return;
        }
        nextStaminaTick = CrosshairControlPolicy.NextStaminaTick(Time.time);
        // The full cost formula only applies while the actor reports the CrosshairControlled
        // logical state. Otherwise a flat half of the maintenance drain is charged, so a drain of
        // 4 costs 2 per tick.
        float maintenance = actor.IsCrosshairControlled && actor.LogicalState == MjolnirState.CrosshairControlled
            ? AbilityMath.CrosshairControlStaminaCost(
                context.Config.CrosshairControlBaseStamina.Value, actor.Speed, context.Config.CrosshairControlMaximumSpeed.Value,
                actor.DistanceToOwner, actor.ControlUpwardSpeed, targetSpeed, 0.5f, context.Config.CrosshairControlSpeedMultiplier.Value,
                context.Config.CrosshairControlDistanceMultiplier.Value, context.Config.CrosshairControlLiftMultiplier.Value,
                context.Config.CrosshairControlCameraMultiplier.Value)
            : context.Config.CrosshairControlMaintenanceDrain.Value * 0.5f;
        if (maintenance <= 0f)
        {
            return;
        }
        // Being unable to pay forces control off and releases the recall input. It also starts the
        // exhaustion lockout so control cannot be re-grabbed at once.
        if (!context.Stamina.CanPay(player, maintenance))
        {
            actor.StopCrosshairControl(releaseRecallInput: true);
            lockoutUntil = CrosshairControlPolicy.ExhaustionLockoutUntil(Time.time, context.Config.CrosshairControlExhaustionLockout.Value);
            ReleaseLatch();
            context.Messages.Show(player, "$msg_mjolnir_stamina", duration: 1.5f);
            return;
        }
        context.Stamina.Pay(player, maintenance);
    }
    private bool TryResolveTarget(MjolnirAbilityContext context, Player player, MjolnirWorldActor actor, out Vector3 target)
    {
        if (!MjolnirAbilityCommon.TryGetCameraCrosshairRay(out var ray))
        {
            target = default;
            return false;
        }
        float maximum = context.Config.CrosshairControlMaximumRange.Value;
        float minimum = context.Config.CrosshairControlMinimumRange.Value;
        var hits = rayHits;
        // The mask value -5 is passed as given, and trigger colliders are ignored at the query
        // level.
        int count = Physics.RaycastNonAlloc(ray.origin, ray.direction, hits, maximum, -5, QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped hits, including nearer ones, so the query is repeated
        // with RaycastAll to see every hit.
        if (count == hits.Length)
        {
            hits = Physics.RaycastAll(ray.origin, ray.direction, maximum, -5, QueryTriggerInteraction.Ignore);
            count = hits.Length;
        }
        float nearest = float.MaxValue;
        RaycastHit selected = default;
        // Raycast hits are not ordered by distance, so every hit is scanned while keeping the
        // nearest one that is not a trigger, is at least the minimum range away, and is not part
        // of the player or the hammer.
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = hits[i];
            if (hit.collider is null || hit.collider.isTrigger || hit.distance < minimum || hit.distance >= nearest
                || hit.collider.transform.IsChildOf(player.transform) || (actor is not null && hit.collider.transform.IsChildOf(actor.transform)))
            {
                continue;
            }
            nearest = hit.distance;
            selected = hit;
        }
        // A hit is pushed out along its normal by the surface offset: with an offset of 0.5 and a
        // floor hit, the target sits 0.5 m above the floor. With no hit, the target is the point
        // at maximum range along the ray.
        target = nearest < float.MaxValue
            ? selected.point + selected.normal * context.Config.CrosshairControlSurfaceOffset.Value
            : ray.origin + ray.direction * maximum;
        // The target is rejected if it is nearer than the minimum range or if a sphere of the
        // recall probe radius there overlaps geometry.
        return Vector3.Distance(ray.origin, target) >= minimum
            && !Physics.CheckSphere(target, context.Config.RecallProbeRadius.Value, -5, QueryTriggerInteraction.Ignore);
    }
    public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }
    public void Release(MjolnirAbilityContext context) { }
    /// <summary>
    /// Cancel does not release the recall input, which differs from the exhaustion path in
    /// TickStaminaDrain.
    /// </summary>
    public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
    {
        var actor = context.Host.Actor;
        if (actor is not null && actor && actor.IsCrosshairControlled)
        {
            actor.StopCrosshairControl(releaseRecallInput: false);
        }
        ReleaseLatch();
    }
    public void ForceCleanup(MjolnirAbilityContext context)
    {
        // If Cancel throws, the latch is still cleared in the catch, so IsActive cannot stay stuck
        // on.
        try { Cancel(context, AbilityCancelReason.ExceptionRecovery); }
        catch (Exception exception) { context.Logger.LogWarning($"Mjolnir crosshair control force cleanup failed: {exception}"); ReleaseLatch(); }
    }
}
