/*
 * Keeps a thrown hammer that is planted in the world working as a lightning rod. Each tick checks
 * the planted actor, its owner and its footing, then on separate timers rescans for hostile
 * targets and pulses damage at them. Scan rebuilds a cached target list sorted wet first, then
 * nearest, then by instance id; Pulse walks the first N entries and rechecks each one, because the
 * list can be up to one scan interval old. A failed check, an expired duration or lost footing
 * recalls the actor through RecallAndClear, which always ends by clearing all rod state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Abilities;

internal sealed class GroundedLightningRodAbility : IMjolnirAbility
{
    internal const string AbilityId = "mjolnir.groundedlightningrod";
    private readonly List<Character> targets = new();
    /// <summary>
    /// Reused buffer for the landing probe; any hits beyond 8 are dropped by the non-allocating
    /// raycast.
    /// </summary>
    private readonly RaycastHit[] landingHits = new RaycastHit[8];
    private Player owner;
    private MjolnirWorldActor planted;
    private float plantedAt, nextScan, nextPulse;

    public string Id => AbilityId;
    /// <summary>
    /// Checks both the null reference and Unity's destroyed-object test.
    /// </summary>
    public bool IsActive => planted != null && planted;

    public bool CanStart(MjolnirAbilityContext context)
    {
        // Needs a world actor (the thrown hammer) to exist, no conflict with the current ability
        // and hammer states, and a ready cooldown.
        return context.Config.EnableGroundedLightningRod.Value
            && context.Player != null
            && context.Actor != null
            && ValheimMjolnir.Core.Gameplay.AbilityConflictRules.CanStart(
                AbilityId,
                context.State.Ability,
                context.State.Hammer)
            && context.Cooldowns.IsReady(AbilityId);
    }

    internal void TickInput(
        MjolnirAbilityContext context,
        Player player)
    {
        // Only a fresh press while nothing is planted leads to a start attempt.
        if (!context.Input.IsDown(context.Input.GroundedLightningRod)
            || IsActive)
        {
            return;
        }
        // When there is no world actor, the player is told to throw first and no start is
        // attempted.
        if (player != null && player && context.Actor == null)
        {
            context.Messages.Show(player, "$msg_mjolnir_throw_first", 0L, 0f);
            return;
        }
        AbilityStartResult result = Start(context);
        if (result != AbilityStartResult.Started
            && context.Config.VerboseLogging.Value)
        {
            context.Logger.LogInfo(
                $"Mjolnir grounded rod input detected; start result={result}, " +
                $"hammer={context.State.Hammer}, " +
                $"ability={context.State.Ability}.");
        }
    }

    public AbilityStartResult Start(MjolnirAbilityContext context)
    {
        Player player = context.Player;
        MjolnirWorldActor actor = context.Actor;
        if (player == null || !player || actor == null || !actor)
        {
            return AbilityStartResult.InvalidState;
        }
        if (!context.Config.EnableGroundedLightningRod.Value
            || !context.Cooldowns.IsReady(AbilityId))
        {
            return AbilityStartResult.Blocked;
        }
        // The hammer lies in the world as the actor's token, so it need not be equipped.
        if (!context.Worthiness.CanUse(player, actor.Token, false, true)
            || !context.IsTierUnlocked(AbilityId))
        {
            context.ShowTierRefusal(player, AbilityId);
            return AbilityStartResult.NotUnlocked;
        }
        if (!ValheimMjolnir.Core.Gameplay.AbilityConflictRules.CanStart(
                AbilityId,
                context.State.Ability,
                context.State.Hammer))
        {
            return AbilityStartResult.Blocked;
        }
        if (!context.Stamina.CanPay(player, context.Config.GroundedLightningRodStamina.Value))
        {
            context.Messages.Show(player, "$msg_mjolnir_stamina", 0L, 0f);
            return AbilityStartResult.InsufficientStamina;
        }
        if (!TryFindLanding(actor, out RaycastHit selected))
        {
            context.Messages.Show(player, "$msg_mjolnir_invalid_ground", 0L, 0f);
            return AbilityStartResult.InvalidState;
        }
        // Planting comes before stamina and cooldown are charged, so a rejected plant costs
        // nothing.
        if (!actor.Plant(selected.point, selected.normal))
        {
            return AbilityStartResult.Blocked;
        }
        context.Stamina.Pay(player, context.Config.GroundedLightningRodStamina.Value);
        context.Cooldowns.Start(AbilityId, context.Config.GroundedLightningRodCooldown.Value);
        owner = player;
        planted = actor;
        // All three timers start now, so the first Tick both scans and pulses.
        plantedAt = nextScan = nextPulse = Time.time;
        targets.Clear();
        return AbilityStartResult.Started;
    }

    private bool TryFindLanding(
        MjolnirWorldActor actor,
        out RaycastHit selected)
    {
        selected = default;
        // Casts 1.5 m down from 0.75 m above the actor, so only ground within 0.75 m below its
        // position counts; triggers are ignored.
        int count = Physics.RaycastNonAlloc(
            actor.Position + Vector3.up * 0.75f,
            Vector3.down,
            landingHits,
            1.5f,
            Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);
        float nearest = float.MaxValue;
        for (int index = 0; index < count; index++)
        {
            RaycastHit hit = landingHits[index];
            // Raycast buffer order is not sorted, so this is a minimum search: it keeps the
            // closest hit that is not part of any world actor and is a valid anchor.
            if (hit.collider == null || hit.distance >= nearest
                || hit.collider.GetComponentInParent<MjolnirWorldActor>() != null
                || !IsSafeAnchor(
                    hit.collider,
                    hit.normal,
                    hit.point))
            {
                continue;
            }
            nearest = hit.distance;
            selected = hit;
        }
        // float.MaxValue left in place means no hit qualified.
        return nearest < float.MaxValue;
    }

    private static bool IsSafeAnchor(
        Collider collider,
        Vector3 normal,
        Vector3 point)
    {
        // Rejects surfaces steeper than about 49 degrees (normal.y below 0.65), triggers, and
        // anything under a character, ship, building piece, wear component, destructible or
        // rigidbody.
        if (normal.y < 0.65f || collider.isTrigger
            || collider.GetComponentInParent<Character>() != null
            || collider.GetComponentInParent<Ship>() != null
            || collider.GetComponentInParent<Piece>() != null
            || collider.GetComponentInParent<WearNTear>() != null
            || collider.GetComponentInParent<Destructible>() != null
            || collider.GetComponentInParent<Rigidbody>() != null)
        {
            return false;
        }
        return point.y > 30.05f;
    }

    public void Tick(MjolnirAbilityContext context, float deltaTime)
    {
        MjolnirWorldActor actor = planted;
        Player player = owner;
        // Recalls when the plant has drifted in any way: the actor is destroyed or no longer
        // planted, the owner is gone or changed, the context points at a different actor, or the
        // owner is dead or teleporting.
        if (actor == null || !actor || player == null || !player
            || actor.Owner != player || context.Actor != actor
            || player.IsDead() || player.IsTeleporting()
            || !actor.IsPlanted)
        {
            RecallAndClear(context, actor);
            return;
        }
        // Footing is probed again every tick, so the rod is recalled as soon as the ground under
        // it stops qualifying.
        if (!TryFindLanding(actor, out _))
        {
            RecallAndClear(context, actor);
            return;
        }
        if (Time.time - plantedAt
            >= context.Config.GroundedLightningRodDuration.Value)
        {
            RecallAndClear(context, actor);
            return;
        }
        // Scan runs before Pulse in the same tick, so when both are due the pulse uses fresh
        // targets.
        if (Time.time >= nextScan)
        {
            nextScan = Time.time
                + context.Config.GroundedLightningRodScanInterval.Value;
            Scan(
                player,
                actor.Position,
                context.Config.GroundedLightningRodRadius.Value);
        }
        if (Time.time >= nextPulse)
        {
            nextPulse = Time.time
                + context.Config.GroundedLightningRodPulseInterval.Value;
            Pulse(context, player, actor.Position);
        }
    }

    private void Scan(Player player, Vector3 position, float radius)
    {
        // The list is reused across scans; clearing it drops dead or departed targets from the
        // previous scan.
        targets.Clear();
        float radiusSquared = radius * radius;
        foreach (Character candidate in Character.GetAllCharacters())
        {
            if (candidate == null || !candidate
                || candidate.IsDead()
                || !MjolnirAbilityCommon.IsHostile(player, candidate)
                || (candidate.GetCenterPoint() - position).sqrMagnitude
                    > radiusSquared)
            {
                continue;
            }
            targets.Add(candidate);
        }
        // The sort captures position, so the ordering is relative to where the rod was at scan
        // time.
        targets.Sort(
            (left, right) => CompareTargets(left, right, position));
    }

    private static int CompareTargets(
        Character left,
        Character right,
        Vector3 origin)
    {
        bool leftWet = IsWet(left);
        bool rightWet = IsWet(right);
        // Wet targets (in water or carrying the wet status) always come first regardless of
        // distance; a wet enemy 9 m away outranks a dry one 2 m away.
        if (leftWet != rightWet)
        {
            return leftWet ? -1 : 1;
        }
        int distance = (left.GetCenterPoint() - origin).sqrMagnitude
            .CompareTo(
                (right.GetCenterPoint() - origin).sqrMagnitude);
        // Instance id breaks exact distance ties, so the order is deterministic.
        return distance != 0
            ? distance
            : left.GetInstanceID().CompareTo(right.GetInstanceID());
    }

    private static bool IsWet(Character target)
    {
        SEMan manager = target.GetSEMan();
        // `== true` treats a missing status manager as not wet.
        return target.InWater()
            || manager?.HaveStatusEffect(SEMan.s_statusEffectWet) == true;
    }

    private void Pulse(
        MjolnirAbilityContext context,
        Player player,
        Vector3 origin)
    {
        // Caps hits per pulse: with 5 targets and a maximum of 3, only the 3 best-ranked are
        // pulsed; a zero or negative maximum pulses none.
        int count = Math.Min(
            targets.Count,
            context.Config.GroundedLightningRodMaximumTargets.Value);
        for (int index = 0; index < count; index++)
        {
            Character target = targets[index];
            try
            {
                // Rechecks each target because the cached list can be stale: it may have died,
                // left range or stopped being hostile since the scan.
                if (target == null || !target || target.IsDead()
                    || !MjolnirAbilityCommon.IsHostile(player, target))
                {
                    continue;
                }
                Vector3 point = target.GetCenterPoint();
                float radius = context.Config.GroundedLightningRodRadius.Value;
                // Range is rechecked against the current center, and the bolt needs a lightning
                // line of effect from the rod, with the planted actor passed to the check.
                if ((point - origin).sqrMagnitude > radius * radius
                    || !context.Impact.HasLightningLineOfEffect(
                        origin,
                        point,
                        target,
                        false,
                        planted))
                {
                    continue;
                }
                context.Impact.DamageCharacter(
                    player,
                    target,
                    point,
                    context.Config.GroundedLightningRodDamage.Value,
                    0f,
                    0f,
                    true,
                    context.Config.GroundedLightningRodStagger.Value,
                    true);
                if (context.Config.GroundedLightningRodVfx.Value)
                {
                    // The visual bolt starts 1.2 m above the rod origin.
                    Presentation.MjolnirEffects.CreateLightningBolt(
                        origin + Vector3.up * 1.2f,
                        point,
                        context.Config,
                        0.55f);
                }
            }
            catch (Exception exception)
            {
                // The per-target try keeps one failing target from stopping the rest of the pulse.
                context.Logger.LogWarning(
                    $"Mjolnir grounded rod target pulse failed: {exception}");
            }
        }
    }

    public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
    {
    }

    public void Release(MjolnirAbilityContext context)
    {
    }

    public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
    {
        RecallAndClear(context, planted);
    }

    public void ForceCleanup(MjolnirAbilityContext context)
    {
        try
        {
            RecallAndClear(context, planted);
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning(
                $"Mjolnir grounded rod force cleanup failed: {exception}");
            // Falls back to Clear so references are dropped even if recall handling throws.
            Clear();
        }
    }

    private void RecallAndClear(
        MjolnirAbilityContext context,
        MjolnirWorldActor actor)
    {
        try
        {
            // Tries a normal recall first; if the actor is still planted and the recall was
            // refused, it is recovered at once.
            bool recalled = actor != null && actor && actor.IsPlanted
                && actor.BeginRecall(false, 0L);
            if (actor != null && actor.IsPlanted && !recalled)
            {
                context.Logger.LogWarning(
                    "Mjolnir grounded rod recall was rejected; recovering " +
                    "the planted actor immediately.");
                actor.RecoverNow(true);
            }
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning(
                $"Mjolnir grounded rod recall failed: {exception}");
            // Last-resort recovery has its own try, so a second failure is logged and never
            // escapes.
            try
            {
                if (actor != null && actor)
                {
                    actor.RecoverNow(true);
                }
            }
            catch (Exception recoveryException)
            {
                context.Logger.LogError(
                    "Mjolnir grounded rod emergency recovery failed: " +
                    $"{recoveryException}");
            }
        }
        finally
        {
            // The finally drops the ability's references even when both recall and recovery fail.
            Clear();
        }
    }

    private void Clear()
    {
        targets.Clear();
        owner = null;
        planted = null;
        plantedAt = nextScan = nextPulse = 0f;
    }
}
