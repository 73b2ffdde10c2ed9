/*
 * Runs a timed storm mode that, while active, checks its owner, expiry and stamina every frame and
 * periodically strikes the nearest hostile in range. Each strike has two phases: TickPassiveStrike
 * picks a target and stores its center and a landing time, and a later tick resolves it at that
 * stored point with area damage and a lightning effect. Only one strike is pending at a time. Stop
 * returns every field to its idle value, releases the looping sound and aura, and ends the upkeep
 * drain; Cancel and ForceCleanup both go through it.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay.Abilities;

internal sealed class GodOfThunderAbility : IMjolnirAbility
{
    internal const string AbilityId = "mjolnir.godofthunder";
    /// <summary>
    /// Key for the upkeep stamina drain; Stop always ends the drain by this key, whether or not one
    /// is running.
    /// </summary>
    private const string DrainId = "mjolnir.godofthunder.upkeep";
    private readonly Passives.MjolnirPassiveController passives;
    private Player owner;
    /// <summary>
    /// Time.time stamps: started and duration bound the mode, nextStrikeAt gates scheduling, and
    /// pendingStrikeAt is when a scheduled strike lands.
    /// </summary>
    private float started, duration, nextStrikeAt, pendingStrikeAt;
    /// <summary>
    /// Captured when the strike is scheduled, so the strike lands where the target was, not where
    /// it has moved since.
    /// </summary>
    private Vector3 pendingStrikePoint;
    private bool strikePending;
    private bool active;
    private Presentation.MjolnirLoopingSound ambience;
    private GameObject aura;

    public string Id => AbilityId;
    public bool IsActive => active;
    internal float DamageMultiplier { get; private set; } = 1f;
    internal float StaminaMultiplier { get; private set; } = 1f;
    internal float Remaining01 => active
        ? GodOfThunderMath.Remaining01(Time.time - started, duration)
        : 0f;
    /// <summary>
    /// Returns -1 when inactive, which is distinct from 0 seconds left on a running mode.
    /// </summary>
    internal float RemainingSeconds => active
        ? Mathf.Max(0f, duration - (Time.time - started))
        : -1f;

    internal GodOfThunderAbility(Passives.MjolnirPassiveController passives)
    {
        this.passives = passives;
    }

    public bool CanStart(MjolnirAbilityContext context)
    {
        Player player = context.Player;
        // `player is not null && player` checks both the C# reference and Unity's destroyed-object
        // test. Activation also needs the mode enabled, the shared gate passing for the right-hand
        // item, and a passive charge at or above the configured minimum.
        return player is not null && player
            && !active
            && context.Config.EnableGodOfThunder.Value
            && AbilityGate.CanStart(
                context,
                player,
                AbilityId,
                player.RightItem,
                true)
            && GodOfThunderMath.CanActivate(
                passives.Charge,
                context.Config.GodOfThunderMinimumCharge.Value);
    }

    public AbilityStartResult Start(MjolnirAbilityContext context)
    {
        Player player = context.Player;
        if (player == null || !player)
        {
            return AbilityStartResult.InvalidState;
        }
        if (!context.Config.EnableGodOfThunder.Value || active)
        {
            return AbilityStartResult.Rejected;
        }
        AbilityStartResult? refusal = AbilityGate.Refuse(context, player, AbilityId, player.RightItem, true, true);
        if (refusal.HasValue)
        {
            return refusal.Value;
        }
        if (!GodOfThunderMath.CanActivate(passives.Charge, context.Config.GodOfThunderMinimumCharge.Value))
        {
            context.Messages.Show(player, "$msg_mjolnir_no_charge");
            return AbilityStartResult.Blocked;
        }

        duration = GodOfThunderMath.Duration(context.Config.GodOfThunderDurationSeconds.Value);
        // Charge is spent only after every refusal check passes, and nothing after this point
        // gives it back.
        passives.SpendCharge();
        DamageMultiplier = GodOfThunderMath.DamageMultiplier(context.Config.GodOfThunderDamageMultiplier.Value);
        StaminaMultiplier = GodOfThunderMath.StaminaMultiplier(context.Config.GodOfThunderStaminaMultiplier.Value);
        owner = player;
        started = Time.time;
        // The first target search happens on the first Tick.
        nextStrikeAt = Time.time;
        pendingStrikeAt = 0f;
        pendingStrikePoint = Vector3.zero;
        strikePending = false;
        active = true;
        context.Stamina.BeginDrain(DrainId, context.Config.GodOfThunderStaminaPerSecond.Value);
        // The cooldown starts at activation and runs alongside the active duration.
        context.Cooldowns.Start(AbilityId, context.Config.GodOfThunderCooldown.Value);
        // A presentation failure is logged and the mode stays active.
        try
        {
            Presentation.MjolnirEffects.PulseAbilityLightning(player, context.Config);
            Presentation.MjolnirEffects.CreateWorthinessAscension(player, WorthinessTier.ThorApproved, context.Config);
            Presentation.MjolnirEffects.CreateAreaLightningImpact(player.transform.position, context.Config, 1.2f);
            Presentation.MjolnirEffects.Shake(player.transform.position, 30f, 1.1f, context.Config);
            player.AddNoise(120f);
            Presentation.MjolnirAudio.Play(MjolnirSoundCue.GodOfThunderActivation, player.transform.position, context.Config);
            ambience = Presentation.MjolnirLoopingSound.Attach(MjolnirSoundCue.GodOfThunderAmbience, player.transform, context.Config);
            ambience?.SetLevel(1f);
            // Stop destroys the aura if the mode ends before the duration does.
            aura = Presentation.MjolnirEffects.CreateHammerAura(player.transform, context.Config, duration);
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning($"Mjolnir God of Thunder activation presentation failed: {exception}");
        }

        MjolnirRestingSite.Current?.NotifyGodOfThunder();
        context.Logger.LogDebug($"Mjolnir God of Thunder active for {duration:0.0}s.");
        return AbilityStartResult.Started;
    }

    internal void TickInput(
        MjolnirAbilityContext context,
        Player player,
        bool modifierHeld)
    {
        // Activation needs the modifier held and the flight key pressed this frame; a second press
        // while active is logged and ignored rather than restarting the mode.
        if (modifierHeld && context.Input.IsDown(context.Input.Flight))
        {
            if (active)
            {
                context.Logger.LogInfo(
                    "Mjolnir God of Thunder: already active, ignoring activation.");
                return;
            }

            AbilityStartResult result = Start(context);
            context.Logger.LogInfo(
                $"Mjolnir God of Thunder activation: {result}.");
        }
    }

    public void Tick(MjolnirAbilityContext context, float deltaTime)
    {
        if (!active)
        {
            return;
        }

        Player player = owner;
        // A missing or dead owner, or running past the duration, stops the mode before any stamina
        // check or strike.
        if (player == null || !player || player.IsDead()
            || GodOfThunderMath.IsExpired(
                Time.time - started,
                duration))
        {
            Stop(context);
            return;
        }
        // A 0.01 affordability probe: once stamina cannot cover even that much, the mode ends with
        // a message, unless stamina costs are turned off.
        if (!context.Config.NoStaminaCost.Value
            && !context.Stamina.CanPay(player, 0.01f))
        {
            context.Messages.Show(
                player,
                "$msg_mjolnir_stamina",
                0L,
                1.5f);
            Stop(context);
            return;
        }
        TickPassiveStrike(context, player);
    }

    private void TickPassiveStrike(MjolnirAbilityContext context, Player player)
    {
        // A due pending strike resolves first, so a new one can be scheduled in the same tick
        // right after it clears.
        if (strikePending && Time.time >= pendingStrikeAt)
        {
            ResolvePassiveStrike(context, player);
        }
        float interval = context.Config.GodOfThunderStrikeInterval.Value;
        // No new strike is scheduled while one is pending, and a zero or negative interval
        // disables strikes altogether.
        if (strikePending || interval <= 0f
            || !GodOfThunderMath.IsStrikeDue(
                Time.time,
                nextStrikeAt))
        {
            return;
        }
        // The interval restarts even when no target is found, so an empty search waits a full
        // interval before it retries.
        nextStrikeAt = Time.time + interval;
        try
        {
            Character target = FindNearestHostile(context, player);
            if (target == null)
            {
                return;
            }
            pendingStrikePoint = target.GetCenterPoint();
            // The landing delay is the charged-lightning telegraph lead computed with an argument
            // of 1.
            pendingStrikeAt = Time.time
                + BossDerivedPresentationMath.ChargedLightningTelegraphLead(
                    1f);
            strikePending = true;
        }
        catch (Exception exception)
        {
            // After a failure nothing stays pending, so the next due interval can schedule again.
            strikePending = false;
            context.Logger.LogError(
                $"Mjolnir God of Thunder passive strike scheduling failed: {exception}");
        }
    }

    private void ResolvePassiveStrike(
        MjolnirAbilityContext context,
        Player player)
    {
        // Pending state is cleared before the damage call, so an exception in damage or effects
        // cannot leave a strike pending forever.
        Vector3 point = pendingStrikePoint;
        strikePending = false;
        pendingStrikeAt = 0f;
        pendingStrikePoint = Vector3.zero;
        try
        {
            context.Impact.DamageDestructiblesAt(
                player,
                point,
                context.Config.GodOfThunderStrikeRadius.Value,
                context.Config.GodOfThunderStrikeDamage.Value
                    * DamageMultiplier,
                true,
                0f,
                15f,
                true,
                false,
                null);
            Presentation.MjolnirEffects.CreatePlannedLightningStrike(
                point,
                context.Config.GodOfThunderStrikeRadius.Value,
                context.Config,
                1.15f);
        }
        catch (Exception exception)
        {
            context.Logger.LogError(
                $"Mjolnir God of Thunder passive strike failed: {exception}");
        }
    }

    private static Character FindNearestHostile(
        MjolnirAbilityContext context,
        Player player)
    {
        float range = context.Config.GodOfThunderStrikeRange.Value;
        // Compares squared distances to avoid square roots; distance runs from the player's
        // transform position to each candidate's center.
        float rangeSquared = range * range;
        Character selected = null;
        float nearest = float.MaxValue;
        foreach (Character candidate in Character.GetAllCharacters())
        {
            if (candidate == null || !candidate
                || !MjolnirAbilityCommon.IsHostile(player, candidate))
            {
                continue;
            }
            float distance = (candidate.GetCenterPoint()
                - player.transform.position).sqrMagnitude;
            // The strict < keeps the first-found candidate when two are tied.
            if (distance <= rangeSquared && distance < nearest)
            {
                nearest = distance;
                selected = candidate;
            }
        }
        return selected;
    }

    public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
    {
    }

    public void Release(MjolnirAbilityContext context)
    {
    }

    internal void Stop(MjolnirAbilityContext context)
    {
        // Captured before the reset so only a real end is logged; Stop can be called again on an
        // idle ability.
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
        if (wasActive)
        {
            context.Logger.LogDebug("Mjolnir God of Thunder ended.");
        }
    }

    private void StopAmbience()
    {
        // The field is cleared before Release, so the ability never keeps a handle to a sound it
        // has already released.
        Presentation.MjolnirLoopingSound sound = ambience; ambience = null;
        if (sound != null) sound.Release();
    }

    public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
    {
        Stop(context);
    }

    public void ForceCleanup(MjolnirAbilityContext context)
    {
        // If Stop throws partway, the catch repeats the resets directly so the ability still ends
        // idle; here the ambience is dropped without calling Release.
        try
        {
            Stop(context);
        }
        catch (Exception exception)
        {
            context.Logger.LogWarning(
                $"Mjolnir God of Thunder force cleanup failed: {exception}");
            active = false;
            owner = null;
            pendingStrikeAt = 0f;
            pendingStrikePoint = Vector3.zero;
            strikePending = false;
            DamageMultiplier = 1f;
            StaminaMultiplier = 1f;
            ambience = null;
            GameObject vfx = aura; aura = null;
            if (vfx != null) UnityEngine.Object.Destroy(vfx);
            context.Stamina.StopDrain(DrainId);
        }
    }
}
