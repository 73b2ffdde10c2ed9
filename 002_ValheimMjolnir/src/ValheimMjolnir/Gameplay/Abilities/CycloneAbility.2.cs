/*
 * Sends the hammer through each hostile near the player in turn, striking each one, then circles
 * it around the player and finally recalls it. Start builds a route ordered by nearest neighbour
 * and hands the actor a moving control target. Each Tick then either runs the chain phase, which
 * strikes on a swept-distance hit or skips after a timeout, or the orbit phase, which advances an
 * angle for a random duration. Phase, chain index, owner, wake history and the looping sound are
 * shared between the phases. Stop resets all of them, ends the stamina drain, starts a cooldown,
 * releases control and recalls the hammer only on completion.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Presentation;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Abilities;

/// <summary>
/// Chains the hammer through nearby hostiles one by one, then holds it in a wide high orbit overhead;
/// on completion it is recalled.
///
/// Implemented by driving the resting hammer's continuous-flight path every FixedUpdate to a moving chain
/// or orbit target (MjolnirWorldActor.BeginAbilityControl) rather than the staged throw-and-arrive machinery,
/// so there is no per-strike re-throw latency and the hammer stays live the whole time at a lowered flight
/// volume.
/// </summary>
internal sealed class CycloneAbility : IMjolnirAbility
{
    internal const string AbilityId = "mjolnir.cyclone";
    /// <summary>
    /// Key for the per-second stamina drain opened in Start and closed in Stop.
    /// </summary>
    private const string DrainId = AbilityId + ".upkeep";
    /// <summary>
    /// The player captured at Start; Tick checks this player rather than the context's player.
    /// </summary>
    private Player? owner;
    private CyclonePhase phase;
    /// <summary>
    /// Position in chainTargets. A value equal to the count means the chain is finished.
    /// </summary>
    private int chainIndex;
    /// <summary>
    /// Time the current chain target was taken on, used for the unreachable-target timeout.
    /// </summary>
    private float chainTargetStarted;
    private float angle;
    private float orbitStarted;
    private float orbitDuration;
    private float nextWakeAt;
    /// <summary>
    /// The hammer position from the previous chain step. Together with the current position it
    /// forms the segment swept since then.
    /// </summary>
    private Vector3 lastHammerPosition;
    /// <summary>
    /// The last two wake points, used to draw the trailing lightning segments.
    /// </summary>
    private Vector3 wakePrevious;
    private Vector3 wakeOlder;
    private readonly List<Character> candidates = new();
    private readonly List<Character> chainTargets = new();
    private MjolnirLoopingSound? rotation;

    public string Id => AbilityId;
    public bool IsActive => phase != CyclonePhase.None;

    public bool CanStart(MjolnirAbilityContext context)
    {
        var player = context.Player;
        var actor = context.Actor;
        return player is not null && player && !IsActive && context.Config.EnableCyclone.Value && actor is not null && actor
            && AbilityGate.CanStart(context, player, AbilityId, actor.Token, requireThrown: true);
    }

    public AbilityStartResult Start(MjolnirAbilityContext context)
    {
        var player = context.Player;
        var actor = context.Actor;
        if (player is null || !player || actor is null || !actor)
        {
            return AbilityStartResult.InvalidState;
        }
        if (!context.Config.EnableCyclone.Value || IsActive)
        {
            return AbilityStartResult.Rejected;
        }
        var refusal = AbilityGate.Refuse(context, player, AbilityId, actor.Token, needsOutside: false, requireThrown: true);
        if (refusal.HasValue)
        {
            return refusal.Value;
        }
        // Only one second's worth of drain has to be affordable to start; the rest is charged by
        // the drain while running.
        if (!context.Stamina.CanPay(player, context.Config.CycloneStaminaPerSecond.Value))
        {
            context.Messages.Show(player, "$msg_mjolnir_stamina");
            return AbilityStartResult.InsufficientStamina;
        }
        // The crosshair ability owns the hammer in this state, so the cyclone refuses to take it
        // over.
        if (actor.IsCrosshairControlled && actor.LogicalState == MjolnirState.CrosshairControlled)
        {
            context.Messages.Show(player, "$msg_mjolnir_busy");
            return AbilityStartResult.Blocked;
        }

        BuildChainRoute(player, actor.Position, context.Config.CycloneTargetRange.Value);
        // With no hostiles in range, the first target is the orbit point at the hammer's current
        // bearing from the player, so the hammer does not cut across the circle.
        var firstTarget = chainTargets.Count > 0 ? chainTargets[0].GetCenterPoint() : FirstOrbitPoint(context, player, actor.Position);
        // Speed is clamped to at least 1, so with a speed of 12 the engage acceleration is 48 and
        // the snap damping is 60.
        float linearSpeed = Mathf.Max(1f, context.Config.CycloneLinearSpeed.Value);
        // Engage-rate acceleration rather than an instant snap to cruise speed, so the hammer builds up momentum
        // and banks into fast turns instead of cutting corners.
        if (!actor.BeginAbilityControl(firstTarget, linearSpeed, engageAcceleration: linearSpeed * 4f, engageSnapDamping: linearSpeed * 5f, lowerFlightVolume: true))
        {
            // The route built above is dropped so a failed start leaves no targets behind.
            ClearRoute();
            return AbilityStartResult.Blocked;
        }

        this.owner = player;
        phase = chainTargets.Count > 0 ? CyclonePhase.Chaining : CyclonePhase.Orbiting;
        chainIndex = 0;
        chainTargetStarted = Time.time;
        lastHammerPosition = actor.Position;
        wakePrevious = actor.Position;
        wakeOlder = actor.Position;
        // Setting the next wake time to now makes the first wake draw on the first tick.
        nextWakeAt = Time.time;
        context.Stamina.BeginDrain(DrainId, context.Config.CycloneStaminaPerSecond.Value);
        rotation = MjolnirLoopingSound.Attach(MjolnirSoundCue.Cyclone, actor.transform, context.Config);
        rotation?.SetLevel(chainTargets.Count > 0 ? 0.7f : 0.35f);
        // Effect failures are only logged, because the ability's state is already committed at
        // this point.
        try
        {
            MjolnirEffects.CreateAreaLightningImpact(actor.Position, context.Config, 0.5f);
            MjolnirEffects.PlayVanillaSound("sfx_thunder", actor.Position, 0.55f, 1.08f);
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning($"Mjolnir enemy-chain presentation failed: {exception}");
        }
        // With no targets, the orbit starts at once, which also picks its duration.
        if (phase == CyclonePhase.Orbiting)
        {
            BeginOrbit(context, player, actor);
        }
        context.Logger.LogDebug($"Mjolnir chain route acquired {chainTargets.Count} hostile(s).");
        return AbilityStartResult.Started;
    }

    /// <summary>Gathers hostiles within range and orders them nearest-neighbour from the hammer's position,
    /// so the chain visits them along a short path rather than going back and forth out of order.</summary>
    private void BuildChainRoute(Player player, Vector3 hammerPosition, float range)
    {
        candidates.Clear();
        chainTargets.Clear();
        // Range is measured from the player, but the route below is ordered from the hammer's
        // position.
        foreach (var creature in Character.GetAllCharacters())
        {
            if (creature is not null && creature
                && MjolnirAbilityCommon.IsHostile(player, creature)
                && Vector3.Distance(player.transform.position, creature.GetCenterPoint()) <= range)
            {
                candidates.Add(creature);
            }
        }
        var routeFrom = hammerPosition;
        // Greedy ordering picks the candidate nearest the last chosen point. With the hammer at
        // the origin, A at 3 m, B at 10 m and C 1 m beyond B, the order is A, B, C. Squared
        // distance is enough to compare.
        while (candidates.Count > 0)
        {
            int best = 0;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                float distance = (candidates[i].GetCenterPoint() - routeFrom).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            var chosen = candidates[best];
            candidates.RemoveAt(best);
            chainTargets.Add(chosen);
            routeFrom = chosen.GetCenterPoint();
        }
    }

    /// <summary>Starts the cyclone when the modifier is held with the throw/recall bind and none is running.</summary>
    internal void TickInput(MjolnirAbilityContext context, Player player, bool modifierHeld)
    {
        if (modifierHeld && context.Input.IsDown(context.Input.ThrowRecall) && !IsActive)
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
        var player = owner;
        var actor = context.Actor;
        // Losing the owner, death, teleporting, a missing actor, lost control or lost worthiness
        // all end the ability as interrupted, with no recall.
        if (player is null || !player || player.IsDead() || player.IsTeleporting() || actor is null || !actor
            || !actor.IsCrosshairControlled || !context.Worthiness.CanUse(player, actor.Token))
        {
            Stop(context, CycloneEnd.Interrupted);
            return;
        }
        if (context.Input.IsDown(context.Input.CancelAbility))
        {
            Stop(context, CycloneEnd.Interrupted);
            return;
        }
        // The upkeep itself is charged by the drain; this only checks that a little stamina is
        // left. The check is skipped when stamina costs are off.
        if (!context.Config.NoStaminaCost.Value && !context.Stamina.CanPay(player, 0.01f))
        {
            context.Messages.Show(player, "$msg_mjolnir_stamina", duration: 1.5f);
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

    private void TickChain(MjolnirAbilityContext context, Player player, MjolnirWorldActor actor)
    {
        // Several targets can be handled in one tick, because dead and non-hostile targets are
        // skipped and a strike moves straight on to the next one.
        while (chainIndex < chainTargets.Count)
        {
            var target = chainTargets[chainIndex];
            if (target is null || !target || target.IsDead() || !MjolnirAbilityCommon.IsHostile(player, target))
            {
                AdvanceChainTarget();
                continue;
            }
            var targetPoint = target.GetCenterPoint();
            // Re-aiming each tick follows a moving target. A refused update interrupts the whole
            // ability.
            if (!actor.UpdateAbilityControlTarget(targetPoint))
            {
                Stop(context, CycloneEnd.Interrupted);
                return;
            }
            PresentWake(context, actor.Position, 0.9f);
            float reach = context.Config.CycloneHitRadius.Value;
            // The distance from the target to the segment the hammer swept since last tick catches
            // a fast pass straight through it. For example, moving from 4 m before to 3 m past the
            // target along a line gives 0, which counts as a hit.
            float sweep = OrbitMath.DistanceToSegment(ToOffset(lastHammerPosition), ToOffset(actor.Position), ToOffset(targetPoint));
            // This is updated before the strike, so a later target handled in the same tick is
            // tested only by the point distance.
            lastHammerPosition = actor.Position;
            if (sweep <= reach || Vector3.Distance(actor.Position, targetPoint) <= reach)
            {
                StrikeChainTarget(context, player, actor, target, targetPoint, chainIndex);
                AdvanceChainTarget();
            }
            else if (Time.time - chainTargetStarted >= context.Config.CycloneChainTargetTimeout.Value)
            {
                context.Logger.LogDebug($"Mjolnir chain skipped unreachable target {target.name}.");
                AdvanceChainTarget();
            }
            else
            {
                return;
            }
        }
        // Reached only once every target has been struck or skipped.
        BeginOrbit(context, player, actor);
    }

    private static void StrikeChainTarget(
        MjolnirAbilityContext context, Player player, MjolnirWorldActor actor, Character target, Vector3 point, int chainIndex)
    {
        // The damage and effects are guarded so a failing strike still lets the chain move on.
        try
        {
            var direction = point - actor.Position;
            context.Impact.DamageCharacterFromDirection(player, target, point, direction, context.Config.CycloneDamage.Value, 0.2f,
                context.Config.CycloneKnockback.Value, true, context.Config.CycloneStagger.Value, true);
            MjolnirEffects.CreateLightningBolt(actor.Position, point, context.Config, 0.75f);
            MjolnirEffects.CreateAreaLightningImpact(point, context.Config, 0.32f);
            // chainIndex is zero-based, so the audio receives a 1-based jump number.
            MjolnirAudio.PlayChainJump(point, context.Config, chainIndex + 1);
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning($"Mjolnir enemy-chain strike failed: {exception}");
        }
    }
    /// <summary>
    /// Restarts the timeout clock for the next target.
    /// </summary>
    private void AdvanceChainTarget() { chainIndex++; chainTargetStarted = Time.time; }

    private void BeginOrbit(MjolnirAbilityContext context, Player player, MjolnirWorldActor actor)
    {
        phase = CyclonePhase.Orbiting;
        orbitStarted = Time.time;
        // The minimum is floored at 0 and the maximum raised to at least the minimum. A minimum of
        // 3 and a maximum of 2 therefore gives exactly 3 seconds.
        float minimum = Mathf.Max(0f, context.Config.CycloneOrbitMinimumSeconds.Value);
        float maximum = Mathf.Max(minimum, context.Config.CycloneOrbitMaximumSeconds.Value);
        orbitDuration = UnityEngine.Random.Range(minimum, maximum);
        var offset = actor.Position - player.transform.position;
        // The orbit starts at the hammer's current horizontal bearing from the player, so it does
        // not jump around the circle.
        angle = OrbitMath.AngleOf(offset.x, offset.z);
        if (!actor.UpdateAbilityControlTarget(OrbitPoint(context, player.transform.position, angle)))
        {
            Stop(context, CycloneEnd.Interrupted);
            return;
        }
        rotation?.SetLevel(0.4f);
        try
        {
            MjolnirEffects.CreateSlamRing(GroundEffectPoint(context, player.transform.position), Vector3.up, context.Config.CycloneRadius.Value, context.Config);
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning($"Mjolnir return-orbit presentation failed: {exception}");
        }
    }

    private void TickOrbit(MjolnirAbilityContext context, Player player, MjolnirWorldActor actor, float deltaTime)
    {
        float elapsed = Time.time - orbitStarted;
        // Only this path ends as Completed, which is the case that recalls the hammer in Stop.
        if (elapsed >= orbitDuration)
        {
            Stop(context, CycloneEnd.Completed);
            return;
        }
        float envelope = OrbitMath.RampScale(elapsed, context.Config.CycloneSpinUpSeconds.Value);
        // Angular speed comes from the linear speed and radius and is scaled by the spin-up
        // envelope, so the orbit accelerates from a slow start.
        angle = OrbitMath.AdvanceAngle(angle, OrbitMath.AngularSpeed(context.Config.CycloneLinearSpeed.Value, context.Config.CycloneRadius.Value) * envelope, deltaTime);
        if (!actor.UpdateAbilityControlTarget(OrbitPoint(context, player.transform.position, angle)))
        {
            Stop(context, CycloneEnd.Interrupted);
            return;
        }
        rotation?.SetLevel(Mathf.Lerp(0.35f, 0.8f, envelope));
        PresentWake(context, actor.Position, Mathf.Lerp(0.45f, 0.75f, envelope));
        lastHammerPosition = actor.Position;
    }

    /// <summary>Target point on the circular orbit at this angle, lifted to the configured height and clamped off any ground directly beneath it.</summary>
    private Vector3 OrbitPoint(MjolnirAbilityContext context, Vector3 centre, float atAngle)
    {
        var offset = OrbitMath.Sample(context.Config.CycloneRadius.Value, atAngle, context.Config.CycloneHeight.Value);
        var point = new Vector3(centre.x + offset.X, centre.y + offset.Y, centre.z + offset.Z);
        // The vertical bob follows sin of twice the angle and is scaled by the configured
        // amplitude.
        point.y += Mathf.Sin(atAngle * 2f) * context.Config.CycloneOrbitVerticalAmplitude.Value;
        if (TryProbeGround(context, point, out var ground))
        {
            // When ground is found beneath the point, the height is passed to ClearGround with the
            // configured clearance.
            point.y = OrbitMath.ClearGround(point.y, ground, context.Config.CycloneGroundClearance.Value);
        }
        return point;
    }

    private Vector3 FirstOrbitPoint(MjolnirAbilityContext context, Player player, Vector3 hammerPosition)
    {
        var offset = hammerPosition - player.transform.position;
        return OrbitPoint(context, player.transform.position, OrbitMath.AngleOf(offset.x, offset.z));
    }

    /// <summary>Leaves a shimmering forked train of lightning segments along the hammer's recent path.</summary>
    private void PresentWake(MjolnirAbilityContext context, Vector3 hammerPosition, float intensity)
    {
        // Wakes are throttled to one per configured interval, whatever the tick rate.
        if (Time.time < nextWakeAt)
        {
            return;
        }
        nextWakeAt = Time.time + context.Config.CycloneWakeInterval.Value;
        try
        {
            MjolnirEffects.CreateSilentLightningBolt(hammerPosition, wakePrevious, context.Config, intensity, 0.15f);
            // The older segment is drawn at 60% of the intensity, so the trail fades behind the
            // hammer.
            MjolnirEffects.CreateSilentLightningBolt(wakePrevious, wakeOlder, context.Config, intensity * 0.6f, 0.11f);
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning($"Mjolnir chain wake presentation failed: {exception}");
        }
        // The history only shifts when a wake is drawn, so each segment spans one wake interval of
        // travel.
        wakeOlder = wakePrevious;
        wakePrevious = hammerPosition;
    }

    private static bool TryProbeGround(MjolnirAbilityContext context, Vector3 sample, out float height)
    {
        // The probe starts 6 m above the sample and looks 24 m down, covering from 6 m above to 18
        // m below it.
        var hits = context.Impact.QueryLightningRay(new Vector3(sample.x, sample.y + 6f, sample.z), Vector3.down, 24f, out int count);
        float nearest = float.MaxValue;
        height = 0f;
        for (int i = 0; i < count; i++)
        {
            var hit = hits[i];
            // Surfaces with a normal y below 0.2, such as steep walls or undersides, are skipped,
            // as are triggers and anything on a character. The nearest remaining hit gives the
            // ground height.
            if (hit.collider is null || hit.distance >= nearest || hit.normal.y < 0.2f || hit.collider.isTrigger
                || hit.collider.GetComponentInParent<Character>() is not null)
            {
                continue;
            }
            nearest = hit.distance;
            height = hit.point.y;
        }
        return nearest < float.MaxValue;
    }

    private static Vector3 GroundEffectPoint(MjolnirAbilityContext context, Vector3 sample) =>
        TryProbeGround(context, sample, out var height) ? new Vector3(sample.x, height + 0.05f, sample.z) : sample;
    private static OrbitOffset ToOffset(Vector3 value) => new(value.x, value.y, value.z);

    public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime) { }
    public void Release(MjolnirAbilityContext context) { }

    internal void Stop(MjolnirAbilityContext context, CycloneEnd end = CycloneEnd.Interrupted)
    {
        // All state is reset even when nothing was running, so Stop also serves as idempotent
        // cleanup. The cooldown and hammer release below only happen for a real run.
        bool wasRunning = IsActive;
        var player = owner;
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
        rotation?.Release();
        rotation = null;
        context.Stamina.StopDrain(DrainId);
        if (!wasRunning)
        {
            return;
        }
        context.Cooldowns.Start(AbilityId, 1f);
        try
        {
            var actor = context.Actor;
            if (actor is null || !actor)
            {
                return;
            }
            if (actor.IsCrosshairControlled)
            {
                // Only exhaustion releases the recall input when control is dropped.
                actor.StopCrosshairControl(releaseRecallInput: end == CycloneEnd.Exhausted);
            }
            if (end == CycloneEnd.Completed && player is not null && player && !player.IsDead()
                && context.Worthiness.CanUse(player, actor.Token, false, false))
            {
                // A recall needs a completed orbit and a live, worthy owner. The first argument is
                // whether the hammer is at least the lightning summon distance away.
                actor.BeginRecall(actor.DistanceToOwner >= context.Config.LightningSummonDistance.Value, 0L);
            }
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning($"Mjolnir chain sequence could not release the hammer: {exception}");
        }
    }

    private void ClearRoute() { candidates.Clear(); chainTargets.Clear(); }

    public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason) =>
        Stop(context, reason == AbilityCancelReason.OutOfStamina ? CycloneEnd.Exhausted : CycloneEnd.Interrupted);

    public void ForceCleanup(MjolnirAbilityContext context)
    {
        try { Stop(context, CycloneEnd.Interrupted); }
        catch (Exception exception)
        {
            context.Logger.LogWarning($"Mjolnir enemy-chain force cleanup failed: {exception}");
            // If Stop throws, only the core state is reset here, so IsActive reads false and the
            // route is emptied.
            owner = null;
            phase = CyclonePhase.None;
            rotation = null;
            ClearRoute();
        }
    }
}
