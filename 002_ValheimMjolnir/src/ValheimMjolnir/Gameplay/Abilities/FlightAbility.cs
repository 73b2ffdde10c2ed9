/*
 * Runs hammer flight for the local player. Tick checks the flight key and the hammer and player
 * state each frame, starts flight through Begin, then feeds movement input, stamina drain and
 * visuals to a MjolnirFlightController until the controller finishes and Stop tears everything
 * down. The flight window, the stamina and durability drain and the cooldown bookkeeping share the
 * storm fields. EndStormPower cuts power once, and StormFlightLandingTick finishes the cooldown
 * when the player touches ground. TickDirectionalPull is driven from outside and turns a held
 * throw key into a charged pull while airborne.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Networking;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities;

/// <summary>
/// Holds at most one flight at a time. A non-null owner means flight is running, and owner, token
/// and controller are always set and cleared together.
/// </summary>
internal sealed class FlightAbility : IMjolnirAbility
{
    internal const string AbilityId = "mjolnir.flight";
    /// <summary>
    /// Flight is not started or kept while the throw ability is active or the lightning ability is
    /// busy.
    /// </summary>
    private readonly ThrowAbility throwAbility;
    private readonly LightningAbility lightningAbility;
    private const float JoystickDeadzone = 0.15f;
    private Player owner;
    private ItemDrop.ItemData token;
    private MjolnirFlightController controller;
    /// <summary>
    /// A value of -1 means no directional pull is charging. Any value of zero or more is the
    /// Time.time at which the charge began.
    /// </summary>
    private float pullChargeStart = -1f;
    public string Id => AbilityId;
    public bool IsActive => owner != null;
    internal Player Owner => owner;
    internal bool IsFinished => controller?.IsFinished == true;
    private float stormFlightStart;
    private bool stormPowerEnded;
    private long stormFlightCharacter;
    /// <summary>
    /// Runs the landing check before reading, so a cooldown waiting on touchdown can be finished
    /// before the HUD shows the remaining seconds.
    /// </summary>
    internal float StormHudCooldown(Player p)
    {
        StormFlightLandingTick(p);
        return StormCooldownPersistence.Remaining(StormCooldownPersistence.CharacterId(p), AbilityId);
    }
    /// <summary>
    /// Starts at -1 so the first landing check always sees an epoch change and resets the
    /// wait-for-landing state.
    /// </summary>
    private int stormFlightEpoch = -1;
    private int stormFlightStartEpoch;

    /// <summary>
    /// These fields are set when power is cut: the cooldown to apply, whether touchdown is still
    /// awaited, and the player that wait belongs to.
    /// </summary>
    private float stormFlightCooldown;
    private bool stormAwaitLanding;
    private Player stormCooldownPlayer;
    /// <summary>
    /// Reports true while the cooldown is held until this player lands; a new flight is refused
    /// during that time.
    /// </summary>
    internal bool StormAwaitingLanding(Player p)
    {
        StormFlightLandingTick(p);
        return stormCooldownPlayer == p && stormAwaitLanding;
    }
    private float stormNextNotice;

    /// <summary>
    /// Returns -1 when this player is not flying or power is already cut. Otherwise it returns the
    /// seconds left in the window, for example FlightSeconds 20 with 5 seconds elapsed gives 15.
    /// </summary>
    internal float StormHudFlight(Player p)
    {
        if (owner != p || token is null || stormPowerEnded) return -1f;
        return Mathf.Max(0f, StormDamage.FlightSeconds(token.m_quality) - (Time.time - stormFlightStart));
    }
    /// <summary>
    /// The quality is captured at start so the cooldown length stays tied to the hammer as it was
    /// when flight began.
    /// </summary>
    private int stormFlightQuality;
    internal FlightAbility(ThrowAbility throwAbility, LightningAbility lightningAbility)
    {
        this.throwAbility = throwAbility;
        this.lightningAbility = lightningAbility;
    }
    public bool CanStart(MjolnirAbilityContext context)
    {
        Player player = context.Player;
        return player != null && player && owner == null
            && CanUseHammerFlight(context, player, player.RightItem, true);
    }
    /// <summary>
    /// Always returns Rejected, because flight is only ever started from Tick while the flight key
    /// is held.
    /// </summary>
    public AbilityStartResult Start(MjolnirAbilityContext context) => AbilityStartResult.Rejected;
    private Vector3 pullDirection;
    public void Tick(MjolnirAbilityContext context, float deltaTime)
    {
        Player player = context.Player;
        if (player == null || !player) return;
        bool pressed = context.Config.EnableFlight.Value
                       && context.Input.IsPressed(context.Input.Flight);
        ItemDrop.ItemData hammer = player.RightItem;
        // Binding the hammer is only allowed while not flying, so the per-frame check during
        // flight never binds.
        bool prerequisites = CanUseHammerFlight(context, player, hammer, owner == null);
        bool shouldFly = pressed && prerequisites
                               && !throwAbility.IsActive && !lightningAbility.IsBusy;
        // A finished controller is stopped with an authority transition and landing observation,
        // and nothing else runs this frame.
        if (owner != null && controller is { IsFinished: true })
        {
            Stop(context, true, true);
            return;
        }
        // If the conditions fail mid-flight, the controller is interrupted rather than stopped
        // here. A worthiness refusal also shows a message to the player.
        if (owner != null && !prerequisites)
        {
            if (RefusedByWorthiness(context, player, hammer))
            {
                context.Messages.Show(player, "$msg_mjolnir_flight_refused", 0L, 0f);
                controller?.Interrupt("worthiness fell below what Mjolnir will carry");
            }
            else
            {
                controller?.Interrupt("hammer or player state became unavailable");
            }
            return;
        }
        if (owner == null && !shouldFly)
        {
            return;
        }
        // The start gates run in this order: stamina (unless stamina cost is disabled), waiting
        // for landing, persisted cooldown, then hammer durability. Any failing gate returns
        // without starting.
        if (owner == null)
        {
            if (!context.Config.NoStaminaCost.Value
                && !context.Stamina.CanPay(player, context.Config.FlightMinimumStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina", 0L, 1.5f);
                return;
            }
            StormFlightLandingTick(player);
            if (stormCooldownPlayer == player && stormAwaitLanding) return;
            float remaining = StormCooldownPersistence.Remaining(StormCooldownPersistence.CharacterId(player), AbilityId);
            if (remaining > 0f)
            {
                // The cooldown message is throttled to once per second so that holding the key
                // does not spam it.
                if (Time.time >= stormNextNotice)
                {
                    context.Messages.Show(player, $"Flight on cooldown: {Mathf.CeilToInt(remaining)} seconds.", 0L, 1f);
                    stormNextNotice = Time.time + 1f;
                }
                return;
            }
            if (hammer.m_durability <= 0f)
            {
                context.Messages.Show(player, "Repair Mjolnir to fly.", 0L, 1f);
                return;
            }
            Begin(context, player, hammer);
        }
        // This catches the case where Begin returned early because authority refused, leaving
        // owner null.
        if (owner != player || controller == null)
            return;
        bool sprinting = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
        bool braking = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
        ReadMovementAxes(out float forward, out float strafe);
        float vertical = ReadVerticalAxis(braking);
        // Releasing the key or running out the window only cuts power. The controller keeps
        // receiving input so it can carry the player down and finish on its own.
        if (!shouldFly || Time.time - stormFlightStart >= StormDamage.FlightSeconds(token.m_quality))
        {
            EndStormPower(player, "flight ended");
        }
        controller.SetInput(shouldFly, sprinting, braking, forward, strafe, vertical);
        TickStaminaDrain(context, player, sprinting);
        controller.UpdateVisuals();
        if (controller.IsFinished) Stop(context, true, true);
    }

    private static void ReadMovementAxes(out float forward, out float strafe)
    {
        float joyX = ZInput.GetJoyLeftStickX();
        float joyY = ZInput.GetJoyLeftStickY();
        // Once either stick axis passes the 0.15 deadzone, the stick replaces keyboard input. The
        // stick's Y axis is inverted, so a stick Y of -0.8 gives a forward value of 0.8.
        if (Mathf.Abs(joyX) > JoystickDeadzone || Mathf.Abs(joyY) > JoystickDeadzone)
        {
            forward = Mathf.Clamp(-joyY, -1f, 1f);
            strafe = Mathf.Clamp(joyX, -1f, 1f);
            return;
        }
        // Each key axis is -1, 0 or 1. Pressing both opposing keys cancels to 0.
        forward = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
        strafe = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
    }

    private static float ReadVerticalAxis(bool braking)
    {
        // Jump raises and crouch (brake) lowers. Holding both gives 0.
        float rise = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump") ? 1f : 0f;
        float descend = braking ? 1f : 0f;
        return rise - descend;
    }

    private void TickStaminaDrain(MjolnirAbilityContext context, Player player, bool sprinting)
    {
        // The drain stops once power is cut, so stamina and durability are charged only for
        // powered flight.
        if (controller == null || token is null || stormPowerEnded) return;
        // Charged time is capped at what was left of the flight window before this frame began.
        float dt = Mathf.Min(Time.deltaTime, Mathf.Max(0f, StormDamage.FlightSeconds(token.m_quality) - (Time.time - stormFlightStart - Time.deltaTime)));
        // Drains 10 stamina per second, so a 0.02 s frame costs 0.2 stamina and 0.02 durability.
        float cost = 10f * dt;
        // If the player cannot pay or the hammer is broken, power is cut instead of taking a
        // partial payment.
        if (token.m_durability <= 0f || !context.Stamina.CanPay(player, cost))
        {
            EndStormPower(player, "resources depleted");
            return;
        }
        context.Stamina.Pay(player, cost);
        // Setting the private regen timer to 1 every frame holds off stamina regeneration while
        // flying. If the field is not found, this step is skipped.
        FieldInfo stamRegen = AccessTools.Field(typeof(Player), "m_staminaRegenTimer");
        if (stamRegen != null)
            stamRegen.SetValue(player, 1f);
        token.m_durability = Mathf.Max(0f, token.m_durability - dt);
        if (token.m_durability <= 0f) EndStormPower(player, "durability depleted");
    }

    private void StormFlightLandingTick(Player player)
    {
        // A new epoch, or a query about a different player, drops any pending landing wait. That
        // keeps a stale wait from blocking flight.
        if (stormFlightEpoch != StormPowerTest.Epoch || (stormCooldownPlayer != null && stormCooldownPlayer != player))
        {
            stormAwaitLanding = false;
            stormCooldownPlayer = null;
            stormFlightEpoch = StormPowerTest.Epoch;
        }
        // Finishes the cooldown only for the waiting player, on the ground, once the controller is
        // gone, finished or unpowered. The Finish call is made only if the flight started in the
        // current epoch.
        if (!stormAwaitLanding || stormCooldownPlayer != player || player == null || !player.IsOnGround()) return;
        if (controller == null || controller.IsFinished || stormPowerEnded)
        {
            stormAwaitLanding = false;
            if (stormFlightStartEpoch == StormPowerTest.Epoch)
                StormCooldownPersistence.Finish(stormFlightCharacter, AbilityId, stormFlightCooldown);
        }
    }
    /// <summary>
    /// Runs at most once per flight. It records the cooldown, marks the wait for landing and tells
    /// the controller to cut power.
    /// </summary>
    private void EndStormPower(Player player, string reason)
    {
        if (stormPowerEnded) return;
        stormPowerEnded = true;
        stormCooldownPlayer = player;
        if (stormFlightStartEpoch == StormPowerTest.Epoch)
            StormCooldownPersistence.Finish(stormFlightCharacter, AbilityId, stormFlightCooldown);
        stormAwaitLanding = true;
        stormFlightEpoch = StormPowerTest.Epoch;
        controller?.CutPower(reason);
    }
    public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
    {
    }

    /// <summary>
    /// Called from outside each frame. It resets any pull when this player is not the one flying.
    /// </summary>
    internal void TickDirectionalPull(MjolnirAbilityContext context, Player player)
    {
        if (owner != player || controller == null)
        {
            ResetDirectionalPull();
            return;
        }

        // Falls back to the body's forward direction when the look direction is near zero, so
        // Normalize always has a usable vector.
        Vector3 look = player.GetLookDir();
        if (look.sqrMagnitude < 0.001f)
        {
            look = player.transform.forward;
        }
        look.Normalize();

        // Pressing the throw key restarts the charge at 0 and aims along the current look
        // direction.
        if (context.Input.IsDown(context.Input.ThrowRecall))
        {
            pullChargeStart = Time.time;
            pullDirection = look;
            controller.PreviewDirectionalPull(pullDirection, 0f);
            context.Logger.LogDebug("Mjolnir flight directional pull charging; normal throw release is suppressed.");
        }

        if (pullChargeStart < 0f)
            return;

        pullDirection = look;
        // Charge time scales with maximum stamina, clamped to at least 0.01. For example, a
        // maximum stamina of 130 gives 0.5, which halves the full-charge time passed to
        // DirectionalPullCharge.
        float mass = Mathf.Max(0.01f, player.GetMaxStamina() / 260f);
        float charge = ValheimMjolnir.Core.Gameplay.FlightMath.DirectionalPullCharge(
            Time.time - pullChargeStart, context.Config.ThrowFullChargeTime.Value * mass);
        controller.PreviewDirectionalPull(pullDirection, charge);
        // The pull is committed either when the key is released or when it is no longer held, so a
        // release missed in one frame still commits.
        if (context.Input.IsUp(context.Input.ThrowRecall) || !context.Input.IsPressed(context.Input.ThrowRecall))
        {
            controller.CommitDirectionalPull(pullDirection, charge);
            context.Logger.LogDebug($"Rejected in-flight throw release; converted to directional pull at charge {charge:0.00}.");
            pullChargeStart = -1f;
            pullDirection = Vector3.zero;
        }
    }

    private void ResetDirectionalPull()
    {
        pullChargeStart = -1f;
        pullDirection = Vector3.zero;
        controller?.CancelDirectionalPull();
    }

    /// <summary>
    /// Separates a worthiness refusal from other failures. It is true only when the held Mjolnir is
    /// in the right hand and the worthiness check fails without binding.
    /// </summary>
    private static bool RefusedByWorthiness(
        MjolnirAbilityContext context,
        Player player,
        ItemDrop.ItemData held)
    {
        return held is not null
               && ValheimMjolnir.Items.MjolnirItemIdentity.IsMjolnir(held)
               && player.RightItem == held
               && !context.Worthiness.CanUse(player, held, false, false);
    }

    private static bool CanUseHammerFlight(
        MjolnirAbilityContext context,
        Player player,
        ItemDrop.ItemData candidate,
        bool bindIfAllowed)
    {
        // Requires no host actor, a hammer of quality 2 or higher that is Mjolnir, and that hammer
        // held in the right hand.
        if (context.Host.Actor != null || candidate == null
            || candidate.m_quality < 2
            || !ValheimMjolnir.Items.MjolnirItemIdentity.IsMjolnir(candidate)
            || player.RightItem != candidate)
            return false;

        // Flight needs a non-kinematic Rigidbody on the player.
        var body = player.GetComponent<Rigidbody>();
        if (body == null || body.isKinematic) return false;
        if (player.IsDead() || player.IsSwimming() || player.IsTeleporting()
            || player.InAttack() || player.IsStaggering() || player.IsAttached()
            || player.IsAttachedToShip() || player.GetDoodadController() != null
            || player.InBed() || player.IsSleeping() || player.IsSitting()
            || player.InPlaceMode() || player.InCutscene() || player.IsRiding()
            || player.InDodge() || player.InMinorAction()) return false;
        return context.Worthiness.CanUse(player, candidate, bindIfAllowed, false);
    }

    private void Begin(MjolnirAbilityContext context, Player player, ItemDrop.ItemData flightToken)
    {
        // Any landing observer left over from the previous flight is cancelled before the new
        // flight begins.
        MjolnirFlightLandingObserver.CancelFor(player);
        MjolnirAuthorityPreview authority = context.Authority.Preview(flightToken, ValheimMjolnir.Core.State.MjolnirCommand.BeginFlight, "Begin");
        // If authority refuses, nothing has been changed yet, so returning leaves the ability
        // idle.
        if (!authority.ShouldProceed) return;

        MjolnirFlightController createdController = null;
        try
        {
            pullChargeStart = -1f;
            pullDirection = Vector3.zero;
            owner = player;
            token = flightToken;
            stormFlightStart = Time.time;
            stormPowerEnded = false;
            stormFlightQuality = flightToken.m_quality;
            stormFlightCharacter = StormCooldownPersistence.CharacterId(player);
            stormFlightStartEpoch = StormPowerTest.Epoch;
            // The cooldown length is computed once at start from the hammer's quality.
            stormFlightCooldown = StormPowerTest.Duration(10f * StormDamage.CostFactor(stormFlightQuality));
            // Marks the item as flying. RestoreTokenStateSafely reverts this to "Held".
            flightToken.m_customData["com.jalledex.valheimmjolnir.state"] = "FlightActive";
            MjolnirAnimationDriver animationDriver = context.Host.EnsureAnimation(player);
            createdController = controller = MjolnirFlightController.GetOrCreate(
                player, context.Config, context.Logger, animationDriver);
            createdController.Begin();
            context.Authority.Commit(authority);
            // The cooldown is reserved only after authority commits, passing both the cooldown and
            // the flight window length.
            StormCooldownPersistence.Reserve(stormFlightCharacter, AbilityId, stormFlightCooldown, StormDamage.FlightSeconds(stormFlightQuality));
            MjolnirNetService.Current?.AnnounceFlight(flightToken, player, true);
            MjolnirRestingSite.Current?.NotifyFirstFlight();
        }
        catch (System.Exception failure)
        {
            context.Logger.LogWarning($"Mjolnir flight begin failed: {failure}");
            StopControllerSafely(context, createdController ?? controller, "begin failure");
            controller = null;
            owner = null;
            token = null;
            RestoreTokenStateSafely(context, flightToken, "begin failure");
            try
            {
                context.Authority.Abandon(authority, "exception");
            }
            catch (System.Exception authorityFailure)
            {
                context.Logger.LogWarning($"Mjolnir flight begin authority cleanup failed: {authorityFailure}");
            }
            throw;
        }
    }

    internal void Stop(
        MjolnirAbilityContext context,
        bool transitionAuthority = true,
        bool observeLanding = false)
    {
        // Cutting power first finishes the cooldown bookkeeping while owner is still known.
        if (owner != null) EndStormPower(owner, "flight cleanup");
        Player previousOwner = owner;
        ItemDrop.ItemData previousToken = token;
        MjolnirFlightController previousController = controller;
        // The phase and flight state are captured before the fields are cleared, because the
        // logging and the landing observer below need them.
        FlightPhase completedPhase = previousController?.State ?? FlightPhase.Inactive;
        bool wasFlying = previousOwner != null || previousToken is not null || previousController != null;

        // The landing observer is started only when asked for, when the player can be observed,
        // and when the controller did not end in the Grounded phase.
        bool startLandingObserver = observeLanding
                                    && previousOwner != null
                                    && previousToken is not null
                                    && MjolnirFlightLandingObserver.CanObservePostFlightLanding(previousOwner)
                                    && previousController != null
                                    && previousController.State != FlightPhase.Grounded;
        // The last airborne velocity is read before the controller is stopped and cleared.
        Vector3 landingVelocity = previousController != null ? previousController.LastAirborneVelocity : Vector3.zero;

        MjolnirAuthorityPreview stopAuthority = null;
        try
        {
            // If the stop preview fails, it is only logged, and the stop carries on without an
            // authority commit.
            if (transitionAuthority && previousToken is not null)
                stopAuthority = context.Authority.Preview(previousToken, ValheimMjolnir.Core.State.MjolnirCommand.EndFlight, "Stop");
        }
        catch (System.Exception failure)
        {
            context.Logger.LogWarning($"Mjolnir flight stop authority preview failed: {failure}");
        }

        if (wasFlying && previousOwner != null && previousOwner)
        {
            try
            {
                MjolnirNetService.Current?.AnnounceFlight(previousToken, previousOwner, false);
            }
            catch (System.Exception failure)
            {
                context.Logger.LogWarning($"Mjolnir flight exit announcement failed: {failure}");
            }
        }

        // The finally block makes sure owner, token and controller are cleared and the item state
        // is restored, even if resetting the pull throws.
        try
        {
            ResetDirectionalPull();
            StopControllerSafely(context, previousController, "stop");
        }
        finally
        {
            owner = null;
            token = null;
            controller = null;
            RestoreTokenStateSafely(context, previousToken, "stop");
        }

        // If the commit fails, the preview is abandoned. Both failures are only logged so that
        // Stop itself does not throw.
        if (stopAuthority != null)
        {
            try
            {
                context.Authority.Commit(stopAuthority);
            }
            catch (System.Exception failure)
            {
                context.Logger.LogWarning($"Mjolnir flight stop authority commit failed: {failure}");
                try
                {
                    context.Authority.Abandon(stopAuthority, "exception");
                }
                catch (System.Exception authorityFailure)
                {
                    context.Logger.LogWarning($"Mjolnir flight stop authority cleanup failed: {authorityFailure}");
                }
            }
        }

        if (startLandingObserver && previousOwner != null && previousOwner && context.Animation != null)
        {
            try
            {
                MjolnirFlightLandingObserver.Begin(
                    previousOwner,
                    context.Animation,
                    context.Config,
                    context.Logger,
                    landingVelocity);
            }
            catch (System.Exception failure)
            {
                context.Logger.LogWarning($"Mjolnir flight landing observation failed: {failure}");
            }
        }

        if (wasFlying)
        {
            // The Grounded phase is logged as a confirmed landing. Any other phase is logged by
            // its name.
            string phase = completedPhase == FlightPhase.Grounded
                ? "confirmed landing"
                : completedPhase.ToString();
            context.Logger.LogDebug($"Mjolnir flight cleanup complete ({phase}); held-hammer and presentation state restored.");
        }
    }

    /// <summary>
    /// Stops the controller, logging any exception instead of rethrowing it. A null controller is
    /// ignored.
    /// </summary>
    private static void StopControllerSafely(
        MjolnirAbilityContext context,
        MjolnirFlightController target,
        string reason)
    {
        if (target == null)
            return;
        try
        {
            target.StopImmediately();
        }
        catch (System.Exception failure)
        {
            context.Logger.LogWarning($"Mjolnir flight controller cleanup failed during {reason}: {failure}");
        }
    }

    private static void RestoreTokenStateSafely(
        MjolnirAbilityContext context,
        ItemDrop.ItemData target,
        string reason)
    {
        if (target is null)
            return;
        try
        {
            // The value is overwritten only if it is still "FlightActive", so any other state set
            // in the meantime is kept.
            if (target.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out string state)
                && state == "FlightActive")
                target.m_customData["com.jalledex.valheimmjolnir.state"] = "Held";
        }
        catch (System.Exception failure)
        {
            context.Logger.LogWarning($"Mjolnir flight token restoration failed during {reason}: {failure}");
        }
    }

    public void Release(MjolnirAbilityContext context)
    {
    }

    /// <summary>
    /// The reason is ignored, and the stop uses the defaults: authority transition on, no landing
    /// observer.
    /// </summary>
    public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
    {
        Stop(context);
    }

    /// <summary>
    /// If Stop throws, the ability fields are cleared directly without authority or item
    /// restoration, so the ability is idle again.
    /// </summary>
    public void ForceCleanup(MjolnirAbilityContext context)
    {
        try
        {
            Stop(context);
        }
        catch (System.Exception failure)
        {
            context.Logger.LogWarning($"Mjolnir flight force cleanup failed: {failure}");
            owner = null;
            token = null;
            controller = null;
            pullChargeStart = -1f;
            pullDirection = Vector3.zero;
        }
    }
}
