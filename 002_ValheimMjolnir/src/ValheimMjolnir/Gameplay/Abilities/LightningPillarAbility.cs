/*
 * Runs the lightning pillar power: while a plan is set, queued slots in `pendingSlots` are raised
 * once their delay since `cast` has passed, each at ground found below `centre` plus the slot
 * offset. Every raised pillar is registered as a conductor and pulses area damage at the plan's
 * interval until the planner reports it expired. `TickPillars`, called from `Tick` every frame,
 * drives the whole cycle. It retires every pillar if the owner is gone or dead. Once nothing
 * stands or waits, `plan` and `owner` are dropped.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Services;
using ValheimMjolnir.Presentation;
using ValheimMjolnir.Core.State;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Abilities;

internal sealed class LightningPillarAbility : IMjolnirAbility
{
    internal const string AbilityId = "mjolnir.lightningpillar";
    /// <summary>
    /// The ground probe starts 4 units above its sample point, so 14 units of reach ends about 10
    /// units below the sample.
    /// </summary>
    private const float ProbeDistance = 14f;
    /// <summary>
    /// Static, so conductor ids stay unique across all instances of this ability; `RetireAll` never
    /// resets it.
    /// </summary>
    private static int nextConductorId = 1;
    private readonly List<Pillar> pillars = new();
    /// <summary>
    /// Indexes into the current plan's `Slots` for pillars that have not risen yet.
    /// </summary>
    private readonly List<int> pendingSlots = new();
    private LightningPillarPlan plan;
    private Player owner;
    private Vector3 centre;
    /// <summary>
    /// Time.time reference that every slot's `DelaySeconds` is measured against.
    /// </summary>
    private float cast;

    public string Id => AbilityId;
    /// <summary>
    /// Queued slots count as active too, so a cast whose pillars have not risen yet still reports
    /// active.
    /// </summary>
    public bool IsActive => pillars.Count > 0 || pendingSlots.Count > 0;

    private sealed class Pillar
    {
        internal int ConductorId { get; set; }
        internal Vector3 Position { get; set; }
        /// <summary>
        /// Time.time at rise; both pulse timing and expiry use elapsed time from this value.
        /// </summary>
        internal float Raised { get; set; }
        internal int Pulses { get; set; }
        internal bool Retired { get; set; }
    }

    public bool CanStart(MjolnirAbilityContext context)
    {
        Player candidate = context.Player;
        // The second test catches a Player whose Unity object has been destroyed but whose
        // reference is not null.
        if (candidate == null || !candidate || !context.Config.EnableLightningPillars.Value)
            return false;
        return AbilityGate.CanStart(context, candidate, AbilityId, candidate.RightItem, true);
    }

    public AbilityStartResult Start(MjolnirAbilityContext context)
    {
        Player player = context.Player;
        if (player == null || !player)
            return AbilityStartResult.InvalidState;
        if (!context.Config.EnableLightningPillars.Value)
            return AbilityStartResult.Rejected;
        AbilityStartResult? refusal = AbilityGate.Refuse(context, player, AbilityId, player.RightItem, true, true);
        if (refusal.HasValue)
            return refusal.Value;
        if (!context.Stamina.CanPay(player, context.Config.LightningPillarStamina.Value))
        {
            context.Messages.Show(player, "$msg_mjolnir_stamina");
            return AbilityStartResult.InsufficientStamina;
        }
        if (!TryResolveCentre(context, player, out Vector3 resolvedCentre))
        {
            context.Messages.Show(player, "$msg_mjolnir_invalid_ground");
            return AbilityStartResult.InvalidState;
        }

        context.Stamina.Pay(player, context.Config.LightningPillarStamina.Value);
        context.Cooldowns.Start(AbilityId, context.Config.LightningPillarCooldown.Value);
        var settings = new LightningPillarSettings(
            context.Config.LightningPillarCount.Value,
            context.Config.LightningPillarRingRadius.Value,
            context.Config.LightningPillarRiseInterval.Value,
            context.Config.LightningPillarPulseInterval.Value,
            context.Config.LightningPillarDuration.Value);
        plan = LightningPillarPlanner.Build(in settings);
        owner = player;
        centre = resolvedCentre;
        cast = Time.time;
        // Clearing first drops slots from an earlier cast that had not risen yet.
        pendingSlots.Clear();
        for (int i = 0; i < plan.Slots.Count; i++)
            pendingSlots.Add(i);
        // Skill gain and noise are feedback only; a failure is logged and the cast still counts.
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
    /// Picks the nearest crosshair hit within range that the impact service does not ignore. If
    /// there is none, it probes for ground under the ray's far end. For example, with a range of 30
    /// and nothing hit, it probes below the point 30 units along the ray.
    /// </summary>
    private static bool TryResolveCentre(MjolnirAbilityContext context, Player player, out Vector3 resolved)
    {
        resolved = default;
        if (!MjolnirAbilityCommon.TryGetCameraCrosshairRay(out Ray ray))
            return false;

        float range = context.Config.LightningPillarRange.Value;
        RaycastHit[] hits = context.Impact.QueryLightningRay(ray.origin, ray.direction, range, out int hitCount);
        float nearest = float.MaxValue;
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = hits[i];
            // The loop does not rely on hit order; rejecting distances at or beyond the best so
            // far leaves only the closest valid hit.
            if (hit.collider == null || hit.distance >= nearest)
                continue;
            if (context.Impact.ShouldIgnoreLightningCollider(hit.collider, true))
                continue;
            nearest = hit.distance;
            resolved = hit.point;
        }
        if (nearest < float.MaxValue)
            return true;

        Vector3 probeAnchor = ray.origin + ray.direction * range;
        return TryProbeGround(context, probeAnchor, out resolved);
    }

    /// <summary>
    /// Casts straight down from 4 units above the sample. It keeps the nearest hit on a surface
    /// whose normal has y of at least 0.3 (no steeper than about 72 degrees) that is neither a
    /// trigger nor part of a character, so pillars never stand on creatures.
    /// </summary>
    private static bool TryProbeGround(MjolnirAbilityContext context, Vector3 sample, out Vector3 resolved)
    {
        resolved = default;
        Vector3 probe = new(sample.x, sample.y + 4f, sample.z);
        RaycastHit[] hits = context.Impact.QueryLightningRay(
            probe, Vector3.down, ProbeDistance, out int hitCount);
        float nearest = float.MaxValue;
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = hits[i];
            if (hit.collider == null || hit.distance >= nearest || hit.normal.y < 0.3f)
                continue;
            if (hit.collider.isTrigger || hit.collider.GetComponentInParent<Character>() != null)
                continue;
            nearest = hit.distance;
            resolved = hit.point;
        }
        return nearest < float.MaxValue;
    }

    internal void TickInput(MjolnirAbilityContext context, Player player, bool modifierHeld)
    {
        if (modifierHeld && context.Input.IsDown(context.Input.CrosshairControl))
            Start(context);
    }

    /// <summary>
    /// Due pillars are raised before the owner check and pulse loop. A pillar raised this frame
    /// therefore joins the same pass, with zero elapsed time.
    /// </summary>
    internal void TickPillars(MjolnirAbilityContext context)
    {
        LightningPillarPlan active = plan;
        if (active is not null)
            RaiseDuePillars(context, active);

        if (pillars.Count == 0)
            return;
        Player castOwner = owner;
        if (castOwner == null || !castOwner || castOwner.IsDead())
        {
            RetireAll(context);
            return;
        }

        // Walks backwards so `RemoveAt(i)` never shifts an unvisited pillar into the current
        // index.
        for (int i = pillars.Count - 1; i >= 0; i--)
        {
            Pillar pillar = pillars[i];
            float elapsed = Time.time - pillar.Raised;
            // A missing plan retires every standing pillar. The planner receives the local plan by
            // reference, so the rest of this pass uses whatever it leaves there.
            if (pillar.Retired || active is null || LightningPillarPlanner.IsExpired(elapsed, ref active))
            {
                Retire(context, pillar);
                pillars.RemoveAt(i);
                continue;
            }
            // The planner is given the pulses already fired. Each due pulse increments the count
            // before firing, so a long frame catches up without double-firing on the next frame.
            int duePulses = LightningPillarPlanner.CountDuePulses(
                elapsed, active.PulseIntervalSeconds, pillar.Pulses);
            for (int pulse = 0; pulse < duePulses; pulse++)
            {
                pillar.Pulses++;
                Pulse(context, castOwner, pillar);
            }
        }

        // State is only released when nothing stands and nothing is queued, so a cast with
        // later-delayed slots keeps its plan.
        if (pillars.Count == 0 && pendingSlots.Count == 0)
        {
            plan = null;
            owner = null;
        }
    }

    /// <summary>
    /// A slot is removed from the queue even when no ground is found, so a failed probe drops that
    /// pillar rather than retrying it.
    /// </summary>
    private void RaiseDuePillars(MjolnirAbilityContext context, LightningPillarPlan active)
    {
        if (pendingSlots.Count == 0)
            return;
        float elapsed = Time.time - cast;
        for (int i = pendingSlots.Count - 1; i >= 0; i--)
        {
            LightningPillarSlot slot = active.Slots[pendingSlots[i]];
            if (slot.DelaySeconds > elapsed)
                continue;
            pendingSlots.RemoveAt(i);
            // The sample sits 2 units above centre height and the probe adds 4 more. It casts from
            // 6 units above the centre down 14 units, reaching 8 units below it.
            Vector3 sample = new(
                centre.x + slot.OffsetX,
                centre.y + 2f,
                centre.z + slot.OffsetZ);
            if (!TryProbeGround(context, sample, out Vector3 ground))
                continue;
            Raise(context, ground);
        }
    }

    private void Raise(MjolnirAbilityContext context, Vector3 position)
    {
        // The limit is enforced before adding, so after the add the count never exceeds the limit.
        EnforceActiveLimit(context);
        Pillar pillar = new()
        {
            ConductorId = nextConductorId++,
            Position = position,
            Raised = Time.time,
            Pulses = 0
        };
        // The conductor reports this fixed copy of the position and stays alive only until the
        // pillar is marked retired.
        Vector3 fixedPosition = position;
        context.Conductors.Register(
            pillar.ConductorId,
            ValheimMjolnir.Core.Gameplay.LightningConductorKind.LightningPillar,
            () => fixedPosition,
            () => !pillar.Retired);
        pillars.Add(pillar);
        // Effects run after registration. A presentation failure is only logged and the pillar
        // keeps working.
        try
        {
            MjolnirEffects.CreateLightningBolt(
                position + Vector3.up * context.Config.LightningPillarHeight.Value,
                position,
                context.Config,
                0.9f);
            MjolnirEffects.CreatePillarRiseCadence(
                position, context.Config.LightningPillarRadius.Value, context.Config);
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning(
                $"Mjolnir pillar rise presentation failed: {exception}");
        }
    }

    private void EnforceActiveLimit(MjolnirAbilityContext context)
    {
        // Floored at 1, so a zero or negative setting still allows one pillar. With a limit of 3
        // and three standing, the oldest (index 0, since `Add` appends) is retired first.
        int limit = Math.Max(1, context.Config.LightningPillarActiveLimit.Value);
        while (pillars.Count >= limit)
        {
            Retire(context, pillars[0]);
            pillars.RemoveAt(0);
        }
    }

    private void Pulse(MjolnirAbilityContext context, Player castOwner, Pillar pillar)
    {
        // Damage and visuals sit in separate try blocks. A failure in one still lets the other
        // run, and nothing escapes to break the `TickPillars` loop.
        try
        {
            context.Impact.DamageDestructiblesAt(
                castOwner, pillar.Position,
                context.Config.LightningPillarRadius.Value,
                context.Config.LightningPillarDamage.Value,
                true,
                context.Config.LightningPillarStagger.Value,
                context.Config.LightningPillarKnockback.Value,
                true,
                false,
                null);
        }
        catch (Exception exception)
        {
            context.Logger.LogError($"Mjolnir pillar pulse failed: {exception}");
        }

        try
        {
            // Each recurrence re-energises the same column from top
            // to ground rather than striking a second, unrelated point.
            MjolnirEffects.CreateLightningBolt(
                pillar.Position + Vector3.up * context.Config.LightningPillarHeight.Value,
                pillar.Position,
                context.Config,
                0.6f);
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning(
                $"Mjolnir pillar pulse presentation failed: {exception}");
        }
    }

    /// <summary>
    /// Only flags and unregisters; removing the pillar from `pillars` is the caller's job.
    /// </summary>
    private static void Retire(MjolnirAbilityContext context, Pillar pillar)
    {
        pillar.Retired = true;
        context.Conductors.Unregister(pillar.ConductorId);
    }

    /// <summary>
    /// Resets all cast state, including the queue and the cast time, so `IsActive` becomes false.
    /// </summary>
    private void RetireAll(MjolnirAbilityContext context)
    {
        foreach (Pillar pillar in pillars)
            Retire(context, pillar);
        pillars.Clear();
        pendingSlots.Clear();
        plan = null;
        owner = null;
        cast = 0f;
    }

    /// <summary>
    /// Only `Tick` does work; `FixedTick` and `Release` are empty because pillars run on frame
    /// time.
    /// </summary>
    public void Tick(MjolnirAbilityContext context, float deltaTime)
    {
        TickPillars(context);
    }

    public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
    {
    }

    public void Release(MjolnirAbilityContext context)
    {
    }

    public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
    {
        RetireAll(context);
    }

    /// <summary>
    /// If `RetireAll` throws partway, the catch still empties the lists and drops the plan and
    /// owner, so the ability reports inactive.
    /// </summary>
    public void ForceCleanup(MjolnirAbilityContext context)
    {
        try
        {
            RetireAll(context);
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning(
                $"Mjolnir pillar force cleanup failed: {exception}");
            pillars.Clear();
            pendingSlots.Clear();
            plan = null;
            owner = null;
        }
    }
}
