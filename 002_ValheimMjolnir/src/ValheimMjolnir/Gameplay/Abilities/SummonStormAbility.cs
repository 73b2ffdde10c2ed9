/*
 * Drives the hammer's held storm call through a chain of per-frame calls. TickInput is called by
 * the input router on each visit while the hammer is held; it raises, charges, resolves or
 * abandons the hold, and on release it turns the held time into a 0–1 charge. A committed release
 * goes through Start and, only if that returns Ok, schedules a deferred strike that Tick's
 * TickCast lands once the lift's impact delay has passed. While the storm is active, Tick checks
 * the owner, weather transition, expiry and stamina before firing timed volleys. Stop, Cancel and
 * ForceCleanup share one teardown that restores the weather, lowers the pose and releases effects,
 * ambience and the stamina drain.
 */
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Passives;
using ValheimMjolnir.Gameplay.Services;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities;

internal sealed class SummonStormAbility : IMjolnirAbility
{
    /// <summary>
    /// Passed to the gate and conflict checks, and used as the prefix of the upkeep drain key so
    /// StopDrain can find that drain by name.
    /// </summary>
    internal const string AbilityId = "mjolnir.summonstorm";
    private const string DrainId = AbilityId + ".upkeep";
    private readonly MjolnirPassiveController passives;
    private readonly MjolnirWeatherService weather;

    // The Storm Call charge: the overhead lift is HELD, and the held time decides how fierce the
    // strike is when it lands. Releasing short of the commit point cancels, so a single tap costs
    // nothing.
    private float holdStart = -1f;                     // -1 while the charge is not being held
    /// <summary>
    /// Pairs with castPlayer and castCharge; all three are set together in BeginCast and reset
    /// together in ClearCast.
    /// </summary>
    private float castLandsAt = -1f;                   // -1 while no deferred strike is owed
    // A raised call is abandoned if the input router stops visiting it for this long.
    private const float AbandonUnvisitedHoldAfterSeconds = 0.35f;
    private ValheimMjolnir.Presentation.MjolnirStormCallEffects chargeEffects;
    // A released cast waits out the lift before the strike lands.
    private Player castPlayer;
    private float castCharge;
    private const float AbandonCastAfterSeconds = 2f;

    /// <summary>
    /// The player the running storm belongs to; Tick stops the storm when this player is gone or
    /// dead.
    /// </summary>
    private Player owner;
    private float started;
    private float duration;
    private bool active;
    private ValheimMjolnir.Presentation.MjolnirLoopingSound ambience;
    /// <summary>
    /// Volley settings for the running storm, reset to default by Stop; TickVolleys reads strike
    /// count, radius, damage, interval and charge from it.
    /// </summary>
    private SummonedStormProfile profile;
    private float nextVolleyAt;
    /// <summary>
    /// The player who raised the current hold; a release from another player cannot commit it, and
    /// a press from another player starts a fresh hold.
    /// </summary>
    private Player holdingPlayer;
    /// <summary>
    /// Stamped on every TickInput visit so TickHoldWatchdog can tell when the router stopped
    /// calling.
    /// </summary>
    private float holdInputSeenAt;
    private bool beginRefusalLogged; // one-time log when a hold attempt is refused

    internal SummonStormAbility(MjolnirPassiveController passives, MjolnirWeatherService weather)
    {
        this.passives = passives;
        this.weather = weather;
    }

    public string Id => AbilityId;
    public bool IsActive => active;
    internal bool IsSummonedStormActive => active || weather.IsTransitioningOut;
    internal bool IsCharging => holdStart >= 0f;
    /// <summary>
    /// Max guards against a negative span; when no hold is raised the value is 0.
    /// </summary>
    internal float ChargeSeconds => holdStart >= 0f ? UnityEngine.Mathf.Max(0f, Time.time - holdStart) : 0f;
    // Charge remaining on the conjured storm, for the HUD.
    internal float Remaining01 => active ? StormSummonPolicy.Remaining01(Time.time - started, duration) : 0f;

    /// <summary>
    /// Returns -1 rather than 0 while inactive, so callers can tell "no storm" from "storm at its
    /// end"; e.g. duration 30 and 12 s elapsed gives 18.
    /// </summary>
    internal float RemainingSeconds => active ? UnityEngine.Mathf.Max(0f, duration - (Time.time - started)) : -1f;

    public bool CanStart(MjolnirAbilityContext context)
    {
        Player player = context.Player;
        // The `!player` test catches a destroyed Unity object that is not yet null.
        if (player == null || !player || active || !context.Config.EnableSummonStorm.Value)
        {
            return false;
        }
        string environment = context.Config.SummonStormEnvironment.Value;
        return AbilityGate.CanStart(context, player, AbilityId, player.RightItem, true)
            && StormSummonPolicy.CanSummon(passives.Charge, context.Config.SummonStormCharge.Value)
            && weather.IsEnvironmentAvailable(environment);
    }

    public AbilityStartResult Start(MjolnirAbilityContext context)
    {
        // The charge is held, not tapped: there is no instant summon.
        return AbilityStartResult.NotUnlocked;
    }

    /// <summary>
    /// Starts the storm at the given charge, which scales its duration, stamina cost and strikes.
    /// A storm that cannot be forced is refused with a message.
    /// </summary>
    public AbilityStartResult Start(MjolnirAbilityContext context, float charge01)
    {
        Player player = context.Player;
        if (player == null || !player)
        {
            return AbilityStartResult.InvalidState;
        }
        if (!context.Config.EnableSummonStorm.Value || active)
        {
            return AbilityStartResult.Rejected;
        }
        AbilityStartResult? refusal = AbilityGate.Refuse(context, player, AbilityId, player.RightItem, true, true);
        if (refusal.HasValue)
        {
            return refusal.Value;
        }
        string environment = context.Config.SummonStormEnvironment.Value;
        if (!StormSummonPolicy.CanSummon(passives.Charge, context.Config.SummonStormCharge.Value))
        {
            context.Messages.Show(player, "$msg_mjolnir_no_charge");
            return AbilityStartResult.Blocked;
        }
        // The profile is computed once and read by the stamina gate, the forcing and the upkeep,
        // so a Start never announces one cost and charges another.
        SummonedStormProfile candidate = StormCallMath.Build(charge01,
            context.Config.SummonStormDurationSeconds.Value,
            context.Config.SummonStormStaminaCost.Value,
            context.Config.SummonStormStrikeIntervalSeconds.Value,
            context.Config.SummonStormStrikeRadius.Value,
            context.Config.SummonStormStrikeDamage.Value,
            context.Config.SummonStormStrikesPerVolley.Value,
            CallerStanding(context, player));
        float staminaCost = candidate.StaminaCost;
        if (!context.Config.NoStaminaCost.Value && !context.Stamina.CanPay(player, staminaCost))
        {
            context.Messages.Show(player, "$msg_mjolnir_stamina");
            return AbilityStartResult.Blocked;
        }
        // Forcing the weather is the only gate that changes world state, so it runs last: once it
        // succeeds nothing below refuses.
        if (!weather.IsEnvironmentAvailable(environment) || !weather.TryForce(environment))
        {
            context.Messages.Show(player, "$msg_mjolnir_no_storm");
            return AbilityStartResult.Blocked;
        }
        profile = candidate;
        duration = candidate.DurationSeconds;
        passives.SpendCharge();
        context.Stamina.Pay(player, staminaCost);
        context.Cooldowns.Start(AbilityId, context.Config.SummonStormCooldown.Value);
        owner = player;
        started = Time.time;
        active = true;
        MjolnirRestingSite.Current?.NotifyFirstStorm();
        // The first volley comes due a full interval in, not immediately.
        nextVolleyAt = Time.time + profile.StrikeIntervalSeconds;
        float upkeep = context.Config.SummonStormUpkeepPerSecond.Value;
        if (upkeep > 0f)
        {
            context.Stamina.BeginDrain(DrainId, upkeep);
        }
        // Presentation is best-effort.
        try
        {
            player.RaiseSkill(Skills.SkillType.Clubs, 1.5f);
            MjolnirEffects.CreateAreaLightningImpact(player.transform.position, context.Config,
                Mathf.Lerp(0.9f, 1.4f, profile.Charge01));
            MjolnirEffects.Shake(player.transform.position, 35f, Mathf.Lerp(0.8f, 1.3f, profile.Charge01), context.Config);
            player.AddNoise(140f);
            MjolnirAudio.Play(MjolnirSoundCue.StormSummon, player.transform.position, context.Config);
            // Attached once per storm: a loop restarted every frame drops out and back in.
            ambience = MjolnirLoopingSound.Attach(MjolnirSoundCue.StormAmbience, player.transform, context.Config);
            ambience?.SetLevel(1f);
        }
        catch (System.Exception e)
        {
            context.Logger.LogWarning($"Mjolnir storm summon presentation failed: {e}");
        }
        context.Logger.LogDebug($"Mjolnir summoned '{environment}' for {duration:0.0}s at charge {profile.Charge01:0.00} " +
            $"({profile.StrikesPerVolley} strikes every {profile.StrikeIntervalSeconds:0.0}s " +
            $"within {profile.StrikeRadius:0.0}m for {profile.StrikeDamage:0}).");
        return AbilityStartResult.Started;
    }

    /// <summary>
    /// Order matters: the modifier and cancel checks come first so they abandon without casting,
    /// and only a released slam input resolves as a possible cast.
    /// </summary>
    internal void TickInput(MjolnirAbilityContext context, Player player, bool modifierHeld)
    {
        // Stamped before any early return, so even an abandoning visit counts as the router still
        // reaching the hammer.
        holdInputSeenAt = Time.time;
        if (!modifierHeld || !context.Config.EnableSummonStorm.Value)
        {
            AbandonHold(context);
            return;
        }
        if (context.Input.IsDown(context.Input.CancelAbility))
        {
            AbandonHold(context);
            return;
        }
        if (!context.Input.IsPressed(context.Input.OverheadSlam))
        {
            ResolveRelease(context, player);
            return;
        }
        if (active)
        {
            if (holdStart >= 0f)
            {
                context.Logger.LogInfo("Mjolnir summon storm: a summoned storm is already running.");
            }
            AbandonHold(context);
            return;
        }
        // Reached on every pressed frame with no raised hold, so a refused raise is retried each
        // frame until it succeeds or the input is released.
        if (holdStart < 0f || holdingPlayer != player)
        {
            BeginHold(context, player);
            return;
        }
        if (!CanContinueHold(context, player))
        {
            AbandonHold(context);
            return;
        }
        TickHold(context);
    }

    private void BeginHold(MjolnirAbilityContext context, Player player)
    {
        ItemDrop.ItemData held = player.RightItem;
        if (held == null
            || !MjolnirItemIdentity.IsMjolnir(held)
            || !AbilityConflictRules.CanStart(AbilityId, context.State.Ability, context.State.Hammer)
            || !CanContinueHold(context, player))
        {
            // The refusal is logged once per attempt; the flag is reset on release, on abandon and
            // on a successful raise, so each new press can log again.
            if (!beginRefusalLogged)
            {
                beginRefusalLogged = true;
                context.Logger.LogDebug(
                    "Mjolnir storm call refused to raise: "
                    + $"held={held != null && MjolnirItemIdentity.IsMjolnir(held)}, "
                    + $"hammer={context.State.Hammer}, ability={context.State.Ability}.");
            }
            return;
        }
        beginRefusalLogged = false;
        // The hold counts as raised before the presentation starts, so an exception from the pose
        // or effects still leaves a working charge.
        holdStart = Time.time;
        holdingPlayer = player;
        try
        {
            context.Host.EnsureAnimation(player).BeginStormCall();
            chargeEffects = ValheimMjolnir.Presentation.MjolnirStormCallEffects.Attach(player, context.Config);
        }
        catch (System.Exception e)
        {
            context.Logger.LogWarning($"Mjolnir storm call presentation failed to start: {e}");
        }
    }

    private void TickHold(MjolnirAbilityContext context)
    {
        // Visual progress uses HoldProgress, while the release uses Charge01; both take the same
        // hold and maximum-charge settings.
        float charge01 = StormCallMath.HoldProgress(
            Time.time - holdStart,
            context.Config.SummonStormHoldSeconds.Value,
            context.Config.SummonStormMaximumChargeSeconds.Value);
        context.Animation?.SetStormCharge(charge01);
        chargeEffects?.SetCharge(charge01);
    }

    private static bool CanContinueHold(MjolnirAbilityContext context, Player player)
    {
        return MjolnirAbilityCommon.CanContinueThrow(player)
            && !player.IsSwimming()
            && player.RightItem != null
            && MjolnirItemIdentity.IsMjolnir(player.RightItem);
    }

    // Release at the commit point casts; release before it cancels.
    private void ResolveRelease(MjolnirAbilityContext context, Player player)
    {
        // A release with no raised hold only resets the refusal log, so a refused press can log
        // again next time.
        if (holdStart < 0f)
        {
            beginRefusalLogged = false;
            return;
        }
        float heldSeconds = Time.time - holdStart;
        float committedAfter = context.Config.SummonStormHoldSeconds.Value;
        // The charge and commit test are computed before EndHold, because EndHold clears
        // holdStart.
        float charge01 = StormCallMath.Charge01(
            heldSeconds, committedAfter, context.Config.SummonStormMaximumChargeSeconds.Value);
        bool committed = StormCallMath.IsCommitted(heldSeconds, committedAfter)
            && holdingPlayer == player;
        EndHold(context);
        if (!committed)
        {
            context.Logger.LogDebug(
                $"Mjolnir storm call released at {heldSeconds:0.00}s, below the {committedAfter:0.00}s commit point.");
            return;
        }
        // A cast is scheduled only when Start returns Started; every other result is logged and nothing
        // is cast.
        AbilityStartResult result = Start(context, charge01);
        if (result == AbilityStartResult.Started)
        {
            BeginCast(context, player, charge01);
        }
        context.Logger.LogInfo($"Mjolnir summon storm: {result} at charge {charge01:0.00}.");
    }

    private void BeginCast(MjolnirAbilityContext context, Player player, float charge01)
    {
        castPlayer = player;
        castCharge = charge01;

        // Stays false when the borrowed clip throws, so an exception also leads to the fallback
        // pose.
        bool swung = false;
        try
        {
            // The hold's pose is cancelled before the lift swings.
            context.Animation?.CancelStormPose();
            swung = MjolnirBorrowedAnimation.TryPlay(
                player, context.Config.OverheadSlamAnimationDonor.Value, context.Logger);
        }
        catch (System.Exception e)
        {
            context.Logger.LogWarning($"Mjolnir storm cast animation failed: {e}");
        }
        if (!swung)
        {
            try
            {
                // Fallback pose when the borrowed clip does not play.
                context.Animation?.BeginStormCast();
            }
            catch (System.Exception e)
            {
                context.Logger.LogWarning($"Mjolnir storm cast fallback pose failed: {e}");
            }
        }
        // Max clamps a negative configured delay to zero; e.g. a delay of 0.4 at time 10 lands at
        // 10.4, and TickCast lands it on its first Tick at or after that time.
        castLandsAt = swung
            ? Time.time + UnityEngine.Mathf.Max(0f, context.Config.OverheadSlamImpactDelay.Value)
            : Time.time; // no real swing: land this frame
    }

    // Deferred-cast watchdog, run from Tick rather than waited on.
    private void TickCast(MjolnirAbilityContext context)
    {
        if (castLandsAt < 0f)
        {
            return;
        }
        Player player = castPlayer;
        // A dead, teleporting or destroyed caster drops the owed strike without landing it.
        if (player == null || !player || player.IsDead() || player.IsTeleporting())
        {
            ClearCast();
            return;
        }
        // A strike not landed within 2 s past its time is dropped; e.g. due at 10, a first Tick at
        // 12.1 abandons it.
        if (Time.time > castLandsAt + AbandonCastAfterSeconds)
        {
            context.Logger.LogWarning("Mjolnir storm cast outlived its landing window and was abandoned.");
            ClearCast();
            return;
        }
        if (Time.time < castLandsAt)
        {
            return;
        }
        // Snapshot and clear before landing.
        float charge01 = castCharge;
        ClearCast();
        LandCast(context, player, charge01);
    }

    // The lift strikes where the caster stands, scaled by charge.
    private static void LandCast(MjolnirAbilityContext context, Player player, float charge01)
    {
        Vector3 point = player.transform.position;
        int branches = context.Config.SummonStormCastLightningBranches.Value;
        // Charge is clamped to 0–1 and mapped to 0.7–1.2; e.g. charge 0.5 gives 0.95, scaling the
        // configured damage and the shake strength.
        float scale = UnityEngine.Mathf.Lerp(0.7f, 1.2f, UnityEngine.Mathf.Clamp01(charge01));
        // With zero or negative branches no lightning is deployed, but the impact effects, shake
        // and noise below still play.
        if (branches > 0)
        {
            try
            {
                context.Impact.DeployRadialLightning(
                    player,
                    point,
                    branches,
                    context.Config.SummonStormCastSpreadRadius.Value,
                    context.Config.SummonStormCastLightningRadius.Value,
                    context.Config.SummonStormCastLightningDamage.Value * scale, 0f, scale);
            }
            catch (System.Exception e)
            {
                context.Logger.LogError($"Mjolnir storm cast lightning failed: {e}");
            }
        }
        try
        {
            ValheimMjolnir.Presentation.MjolnirEffects.CreateSlamImpact(point, Vector3.up, context.Config, true);
            ValheimMjolnir.Presentation.MjolnirEffects.PulseAbilityLightning(player, context.Config);
            // The shake reaches three times the cast spread radius; e.g. a spread of 4 shakes out
            // to 12.
            ValheimMjolnir.Presentation.MjolnirEffects.Shake(
                point,
                context.Config.SummonStormCastSpreadRadius.Value * 3f,
                scale,
                context.Config);
            player.AddNoise(100f);
        }
        catch (System.Exception e)
        {
            context.Logger.LogWarning($"Mjolnir storm cast presentation failed: {e}");
        }
        context.Logger.LogDebug($"Mjolnir storm cast landed at charge {charge01:0.00}.");
    }

    private void ClearCast()
    {
        castPlayer = null;
        castLandsAt = -1f;
        castCharge = 0f;
    }

    private void AbandonHold(MjolnirAbilityContext context)
    {
        // With no raised hold, charge effects are still released in case any remain attached.
        if (holdStart < 0f)
        {
            ReleaseChargeEffects();
            beginRefusalLogged = false;
            return;
        }
        EndHold(context);
    }

    private void EndHold(MjolnirAbilityContext context)
    {
        // Hold state is cleared first, so a failure while lowering the pose still leaves no raised
        // hold behind.
        ClearHold();
        try
        {
            context.Animation?.EndStormCall();
        }
        catch (System.Exception e)
        {
            context.Logger.LogWarning($"Mjolnir storm call pose failed to lower: {e}");
        }
        ReleaseChargeEffects();
    }

    public void Tick(MjolnirAbilityContext context, float deltaTime)
    {
        // The hold watchdog and the deferred cast run before the active check, so they keep
        // working when no storm is running.
        TickHoldWatchdog(context);
        TickCast(context);
        if (!active)
        {
            return;
        }
        Player player = owner;
        if (player == null || !player || player.IsDead())
        {
            Stop(context);
            return;
        }
        // When the weather transition reports failure, the player is told the storm was lost and
        // the storm stops.
        if (!weather.TickTransition(deltaTime))
        {
            context.Messages.Show(player, "$msg_mjolnir_storm_lost", 0, 5f);
            Stop(context);
            return;
        }
        if (StormSummonPolicy.IsExpired(Time.time - started, duration))
        {
            Stop(context);
            return;
        }
        // Upkeep only needs the player to afford a token 0.01 stamina; the drain itself is stopped
        // by key in Stop.
        if (context.Config.SummonStormUpkeepPerSecond.Value > 0f
            && !context.Config.NoStaminaCost.Value
            && !context.Stamina.CanPay(player, 0.01f))
        {
            context.Messages.Show(player, "$msg_mjolnir_stamina", 0, 1.5f);
            Stop(context);
            return;
        }
        TickVolleys(context, player);
    }

    // The input router only visits the held hammer. If it stops reaching a raised hammer before
    // release arrives, lower the local stance instead of leaving it raised.
    private void TickHoldWatchdog(MjolnirAbilityContext context)
    {
        // More than 0.35 s since the last TickInput visit with a hold raised lowers it; a visit
        // every frame keeps it up.
        if (holdStart < 0f || Time.time - holdInputSeenAt <= AbandonUnvisitedHoldAfterSeconds)
        {
            return;
        }
        context.Logger.LogDebug("Mjolnir storm call: the input router stopped reaching a raised hammer; lowering it.");
        EndHold(context);
    }

    private void TickVolleys(MjolnirAbilityContext context, Player player)
    {
        // No strikes, no damage, or the interval not yet reached skips the volley.
        if (profile.StrikesPerVolley <= 0 || profile.StrikeDamage <= 0f || Time.time < nextVolleyAt)
        {
            return;
        }
        // The next volley time is set before deploying, so a volley that throws is not retried
        // every frame; e.g. interval 2 at time 10 fires next at 12.
        nextVolleyAt = Time.time + profile.StrikeIntervalSeconds;
        try
        {
            context.Impact.DeployStormStrikes(
                player,
                player.transform.position,
                profile.StrikesPerVolley,
                profile.StrikeRadius,
                context.Config.SummonStormStrikeImpactRadius.Value,
                profile.StrikeDamage,
                UnityEngine.Mathf.Lerp(0.75f, 1.2f, profile.Charge01));
        }
        catch (System.Exception e)
        {
            context.Logger.LogError($"Mjolnir storm volley failed: {e}");
        }
    }

    public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
    {
    }

    /// <summary>
    /// The external release path resolves only when a hold is raised, through the same commit rules
    /// as a released input.
    /// </summary>
    public void Release(MjolnirAbilityContext context)
    {
        Player player = context.Player;
        if (player != null && player && holdStart >= 0f)
        {
            ResolveRelease(context, player);
        }
    }

    /// <summary>
    /// Safe to call when nothing is running: the weather is still restored and the fields reset,
    /// and wasActive only gates the log line.
    /// </summary>
    internal void Stop(MjolnirAbilityContext context)
    {
        bool wasActive = active;
        weather.Restore();
        active = false;
        owner = null;
        started = 0f;
        duration = 0f;
        profile = default;
        nextVolleyAt = 0f;
        // EndHold, not just ClearHold, so no raised stance is left behind.
        EndHold(context);
        StopAmbience();
        context.Stamina.StopDrain(DrainId);
        if (wasActive)
        {
            context.Logger.LogDebug("Mjolnir's summoned storm ended.");
        }
    }

    private void ClearHold()
    {
        holdStart = -1f;
        holdingPlayer = null;
        beginRefusalLogged = false;
    }

    private void ReleaseChargeEffects()
    {
        var effects = chargeEffects;
        chargeEffects = null;  // null first so a reentrant teardown cannot release twice
        if (effects != null)
        {
            effects.Release();
        }
    }

    private void DetachChargeEffects()
    {
        var effects = chargeEffects;
        chargeEffects = null;
        if (effects != null)
        {
            effects.Detach();
        }
    }

    private void StopAmbience()
    {
        var sound = ambience;
        ambience = null;
        if (sound != null)
        {
            sound.Release();
        }
    }

    /// <summary>
    /// Stop does not touch the deferred cast, so it is cleared here as well; the reason does not
    /// change the teardown.
    /// </summary>
    public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
    {
        Stop(context);
        ClearCast();
    }

    /// <summary>
    /// Each cleanup step has its own try so one failure cannot skip the rest.
    /// </summary>
    public void ForceCleanup(MjolnirAbilityContext context)
    {
        ClearCast();
        try
        {
            DetachChargeEffects();
        }
        catch (System.Exception e)
        {
            context.Logger.LogWarning($"Mjolnir storm call effect cleanup failed: {e}");
        }
        try
        {
            context.Animation?.CancelStormPose();
        }
        catch (System.Exception e)
        {
            context.Logger.LogWarning($"Mjolnir storm call pose cleanup failed: {e}");
        }
        try
        {
            Stop(context);
        }
        catch (System.Exception e)
        {
            // If Stop throws partway, its resets are repeated here by hand, and the weather
            // restore is tried again on its own.
            context.Logger.LogWarning($"Mjolnir summon storm force cleanup failed: {e}");
            try
            {
                weather.Restore();
            }
            catch (System.Exception weatherEx)
            {
                context.Logger.LogWarning($"Mjolnir could not restore the weather: {weatherEx}");
            }
            active = false;
            owner = null;
            started = 0f;
            duration = 0f;
            nextVolleyAt = 0f;
            profile = default;
            ClearHold();
            try
            {
                StopAmbience();
                context.Stamina.StopDrain(DrainId);
            }
            catch (System.Exception soundEx)
            {
                context.Logger.LogWarning($"Mjolnir storm call secondary cleanup failed: {soundEx}");
            }
        }
    }

    /// <summary>
    /// Returns 1 when worthiness tiers are disabled or bypassed; otherwise the player's worthiness
    /// level is mapped to a tier and then to a scale.
    /// </summary>
    private static float CallerStanding(MjolnirAbilityContext context, Player player)
    {
        if (!context.Config.EnableWorthinessTiers.Value || context.Worthiness.IsBypassed)
        {
            return 1f;
        }
        return StormCallMath.TierScale(WorthinessTierPolicy.FromLevel(
            context.Worthiness.GetWorthinessLevel(player)));
    }
}
