/*
 * Drives hammer-carried flight from the per-frame Tick rather than from Start. Tick checks the
 * held flight input and whether the right-hand hammer can carry the player, begins a flight when
 * both hold and stamina allows, then feeds movement, braking and stamina drain into the player's
 * MjolnirFlightController every frame. Begin and Stop wrap each flight in an authority preview and
 * commit, a network announcement and a state marker in the item's custom data; the failure paths
 * in Begin, Stop and ForceCleanup clear owner, token and controller so IsActive reads false again.
 * TickDirectionalPull runs apart from Tick and turns a held throw/recall input into a charged pull
 * while airborne. The throw and lightning abilities are only consulted to hold off takeoff while
 * they are busy.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;
using ValheimMjolnir.Networking;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class FlightAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.flight";

        private readonly ThrowAbility throwAbility;
        private readonly LightningAbility lightningAbility;
        /// <summary>
        /// A stick axis must exceed 0.15 in magnitude before the stick overrides the keys; a stick
        /// resting at 0.1 on both axes falls back to keyboard movement.
        /// </summary>
        private const float JoystickDeadzone = 0.15f;
        /// <summary>
        /// Non-null exactly while a flight is in progress; set in Begin and cleared in Stop, and
        /// IsActive is derived from it.
        /// </summary>
        private Player owner;
        /// <summary>
        /// The hammer item whose custom-data state Begin marked as flying, kept so Stop can restore
        /// that item even if the player now holds something else.
        /// </summary>
        private ItemDrop.ItemData token;
        private MjolnirFlightController controller;
        private Vector3 pullDirection;
        /// <summary>
        /// Time.time when the directional pull charge began; -1 means no charge is in progress.
        /// </summary>
        private float pullChargeStart = -1f;

        internal FlightAbility(ThrowAbility throwAbility, LightningAbility lightningAbility)
        {
            this.throwAbility = throwAbility;
            this.lightningAbility = lightningAbility;
        }

        public string Id => AbilityId;
        public bool IsActive => owner != null;

        internal Player Owner => owner;
        internal bool IsFinished => controller?.IsFinished ?? false;

        public bool CanStart(MjolnirAbilityContext context)
        {
            Player player = context.Player;

            // Passes true as the worthiness bind flag, matching what Tick passes while no flight
            // is active.
            return player != null && player && owner == null && CanUseHammerFlight(context, player, player.RightItem, true);
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            // Flight never starts through this entry point; Tick begins it from held input, so
            // Start always reports Rejected.
            return AbilityStartResult.Rejected;
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            Player player = context.Player;
            if (player == null || !player)
            {
                return;
            }

            // IsPressed means the button is held; releasing it makes shouldFly false, which
            // reaches the controller through SetInput below instead of stopping the flight
            // directly.
            bool wantsFlight = context.Config.EnableFlight.Value && context.Input.IsPressed(context.Input.Flight);

            ItemDrop.ItemData heldItem = player.RightItem;
            // The bind flag is true only before takeoff, so an ongoing flight rechecks worthiness
            // without asking to bind.
            bool usable = CanUseHammerFlight(context, player, heldItem, owner == null);
            bool shouldFly = wantsFlight && usable && !throwAbility.IsActive && !lightningAbility.IsBusy;

            // A controller that has finished is torn down with an authority transition and a
            // landing observation.
            if (owner != null && (controller?.IsFinished ?? false))
            {
                Stop(context, true, true);

                return;
            }

            // Losing usability mid-flight only interrupts the controller; Stop follows once the
            // controller reports IsFinished on this or a later tick.
            if (owner != null && !usable)
            {
                // Worthiness refusal gets its own player message; every other cause, such as
                // swimming or the hammer leaving the hand, is only logged through the interrupt
                // reason.
                if (RefusedByWorthiness(context, player, heldItem))
                {
                    context.Messages.Show(player, "$msg_mjolnir_flight_refused");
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

            if (owner == null)
            {
                // Takeoff only checks that the minimum can be paid; nothing is charged here, and
                // the check is skipped when NoStaminaCost is set.
                if (!context.Config.NoStaminaCost.Value && !context.Stamina.CanPay(player, context.Config.FlightMinimumStamina.Value))
                {
                    context.Messages.Show(player, "$msg_mjolnir_stamina", 0, 1.5f);

                    return;
                }

                // Begin can return without setting owner when the authority preview declines,
                // which the check below catches.
                Begin(context, player, heldItem);
            }

            if (owner != player || controller == null)
            {
                return;
            }

            bool sprint = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
            bool brakeButton = ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch");
            ReadMovementAxes(out float forward, out float strafe);
            // Jump gives +1 and the crouch brake -1, so holding both yields 0.
            float vertical = ReadVerticalAxis(brakeButton);
            controller.SetInput(shouldFly, sprint, brakeButton, forward, strafe, vertical);
            TickStaminaDrain(context, player, sprint);
            controller.UpdateVisuals();

            // Rechecked after this frame's input and drain, so a flight that ends now is cleaned
            // up in the same frame.
            if (controller.IsFinished)
            {
                Stop(context, true, true);
            }
        }

        /// <summary>
        /// Stick input wins whenever either axis passes the deadzone; the stick's Y is negated, so
        /// a stick Y of -0.8 yields forward 0.8.
        /// </summary>
        private static void ReadMovementAxes(out float forward, out float strafe)
        {
            float stickStrafe = ZInput.GetJoyLeftStickX();
            float stickForward = ZInput.GetJoyLeftStickY();

            if (Mathf.Abs(stickStrafe) > JoystickDeadzone || Mathf.Abs(stickForward) > JoystickDeadzone)
            {
                forward = Mathf.Clamp(-stickForward, -1f, 1f);
                strafe = Mathf.Clamp(stickStrafe, -1f, 1f);
            }
            else
            {
                // Opposing keys cancel: Forward and Backward held together give 0.
                forward = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
                strafe = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
            }
        }

        private static float ReadVerticalAxis(bool braking)
        {
            float jump = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump") ? 1f : 0f;
            float brake = braking ? 1f : 0f;

            return jump - brake;
        }

        private void TickStaminaDrain(MjolnirAbilityContext context, Player player, bool sprinting)
        {
            if (controller == null || !controller.ConsumesStamina)
            {
                return;
            }

            // Overload is the fraction above carry capacity: maximum 300 with 450 carried gives
            // (450-300)/300 = 0.5, anything under capacity clamps to 0, and the floor of 1 on the
            // maximum avoids dividing by zero. Any exception leaves overload at 0.
            float overload = 0f;
            try
            {
                float maximum = Mathf.Max(1f, player.GetMaxCarryWeight());
                overload = Mathf.Clamp01((player.GetInventory().GetTotalWeight() - maximum) / maximum);
            }
            catch
            {
            }

            // The per-second rate is scaled by the controller's multiplier and by Time.deltaTime,
            // not by Tick's deltaTime parameter.
            float staminaDrain = Core.Gameplay.FlightMath.StaminaPerSecond(
                context.Config.FlightStaminaPerSecond.Value,
                controller.Acceleration01,
                controller.Climb01,
                sprinting,
                controller.Steering01,
                overload,
                controller.LowSpeedLift)
                * controller.StaminaMultiplier
                * Time.deltaTime;
            // Running out mid-flight cuts the controller's power instead of stopping the flight.
            if (!context.Config.NoStaminaCost.Value && !context.Stamina.CanPay(player, staminaDrain))
            {
                controller.CutPower("stamina depleted");
                context.Messages.Show(player, "$msg_mjolnir_stamina", 0, 1.5f);

                return;
            }

            context.Stamina.Pay(player, staminaDrain);
        }

        public void FixedTick(MjolnirAbilityContext context, float fixedDeltaTime)
        {
            // Intentionally inert.
        }

        /// <summary>
        /// Pressing ThrowRecall starts a charge, holding it keeps the direction following the look,
        /// and releasing commits the pull. Any call while this player is not flying cancels a
        /// pending charge.
        /// </summary>
        internal void TickDirectionalPull(MjolnirAbilityContext context, Player player)
        {
            if (owner != player || controller == null)
            {
                ResetDirectionalPull();
                return;
            }

            Vector3 look = player.GetLookDir();
            if (look.sqrMagnitude < 0.001f)
            {
                look = player.transform.forward;
            }

            look.Normalize();

            // IsDown fires on the press frame, restarting the charge at zero even if one was
            // already running.
            if (context.Input.IsDown(context.Input.ThrowRecall))
            {
                pullChargeStart = Time.time;
                pullDirection = look;
                controller.PreviewDirectionalPull(pullDirection, 0f);
                context.Logger.LogDebug("Mjolnir flight directional pull charging; normal throw release is suppressed.");
            }

            if (pullChargeStart < 0f)
            {
                return;
            }

            pullDirection = look;
            // Charge time scales with maximum stamina against 260: 130 max stamina gives 0.5 and
            // halves the full-charge time, 260 gives 1, and the scale never drops below 0.01.
            float staminaScale = Mathf.Max(0.01f, player.GetMaxStamina() / 260f);
            float charge = Core.Gameplay.FlightMath.DirectionalPullCharge(
                Time.time - pullChargeStart,
                context.Config.ThrowFullChargeTime.Value * staminaScale);
            controller.PreviewDirectionalPull(pullDirection, charge);

            // Commits on the release frame, or whenever the input is no longer held, so a missed
            // release event still commits.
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
        /// True only when the hammer is still held in the right hand and worthiness alone refuses
        /// it; binding is never requested here.
        /// </summary>
        private static bool RefusedByWorthiness(MjolnirAbilityContext context, Player player, ItemDrop.ItemData held)
        {
            return held != null
                   && MjolnirItemIdentity.IsMjolnir(held)
                   && player.RightItem == held
                   && !context.Worthiness.CanUse(player, held, false, false);
        }

        /// <summary>
        /// Requires no Host.Actor, the candidate to be the hammer held in the right hand, a
        /// non-kinematic rigidbody and none of the listed busy or mounted player states. Worthiness
        /// is checked last, so the bind flag only reaches it after every other condition has
        /// passed.
        /// </summary>
        private static bool CanUseHammerFlight(MjolnirAbilityContext context, Player player, ItemDrop.ItemData candidate, bool bindIfAllowed)
        {
            if (context.Host.Actor != null
                || candidate == null
                || !MjolnirItemIdentity.IsMjolnir(candidate)
                || player.RightItem != candidate)
            {
                return false;
            }

            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic)
            {
                return false;
            }

            return !player.IsDead()
                   && !player.IsSwimming()
                   && !player.IsTeleporting()
                   && !player.InAttack()
                   && !player.IsStaggering()
                   && !player.IsAttached()
                   && !player.IsAttachedToShip()
                   && player.GetDoodadController() == null
                   && !player.InBed()
                   && !player.IsSleeping()
                   && !player.IsSitting()
                   && !player.InPlaceMode()
                   && !player.InCutscene()
                   && !player.IsRiding()
                   && !player.InInterior()
                   && !player.InDodge()
                   && !player.InMinorAction()
                   && context.Worthiness.CanUse(player, candidate, bindIfAllowed, false);
        }

        /// <summary>
        /// If the authority preview declines, nothing is changed. Otherwise fields are set before
        /// the controller is created, so the catch block can undo a partial start.
        /// </summary>
        private void Begin(MjolnirAbilityContext context, Player player, ItemDrop.ItemData flightToken)
        {
            MjolnirFlightLandingObserver.CancelFor(player);
            MjolnirAuthorityPreview authorityPreview = context.Authority.Preview(flightToken, Core.State.MjolnirCommand.Flight, "Begin");
            if (!authorityPreview.ShouldProceed)
            {
                return;
            }

            MjolnirFlightController beginningController = null;
            try
            {
                pullChargeStart = -1f;
                pullDirection = Vector3.zero;

                owner = player;
                token = flightToken;
                // RestoreTokenStateSafely reverts this value only while it still reads
                // FlightActive.
                flightToken.m_customData["com.jalledex.valheimmjolnir.state"] = "FlightActive";

                MjolnirAnimationDriver animationDriver = context.Host.EnsureAnimation(player);

                MjolnirFlightController newController = MjolnirFlightController.GetOrCreate(player, context.Config, context.Logger, animationDriver);
                beginningController = newController;
                controller = newController;
                newController.Begin();
                // Committed only after the controller has begun, so a failure before this point
                // abandons the preview instead.
                context.Authority.Commit(authorityPreview);
                MjolnirNetService.Current?.AnnounceFlight(flightToken, player, true);
                MjolnirRestingSite.Current?.NotifyFirstFlight();
            }
            catch (Exception e)
            {
                context.Logger.LogWarning($"Mjolnir flight begin failed: {e}");

                // Prefers the controller created in this call, falling back to the field if
                // creation itself failed.
                StopControllerSafely(context, beginningController ?? controller, "begin failure");
                controller = null;
                owner = null;
                token = null;
                RestoreTokenStateSafely(context, flightToken, "begin failure");

                try
                {
                    context.Authority.Abandon(authorityPreview, "exception");
                }
                catch (Exception authorityException)
                {
                    context.Logger.LogWarning($"Mjolnir flight begin authority cleanup failed: {authorityException}");
                }

                // The exception still propagates to the caller after all state has been rolled
                // back.
                throw;
            }
        }

        /// <summary>
        /// Former owner, token, controller, phase and exit velocity are captured first, because the
        /// fields are cleared partway through.
        /// </summary>
        internal void Stop(MjolnirAbilityContext context, bool transitionAuthority = true, bool observeLanding = false)
        {
            Player formerOwner = owner;
            ItemDrop.ItemData formerToken = token;
            MjolnirFlightController formerController = controller;
            FlightPhase formerPhase = formerController?.State ?? FlightPhase.Inactive;
            bool wasActive = formerOwner != null || formerToken != null || formerController != null;
            // Landing is observed only when the caller asks for it, the observer accepts this
            // player and the controller never reached DescendComplete.
            bool shouldObserveLanding = observeLanding
                                        && formerOwner != null
                                        && formerToken != null
                                        && MjolnirFlightLandingObserver.CanObservePostFlightLanding(formerOwner)
                                        && formerController != null
                                        && formerController.State != FlightPhase.DescendComplete;
            // Read before StopImmediately runs, so the observer receives the last airborne
            // velocity.
            Vector3 exitVelocity = formerController != null ? formerController.LastAirborneVelocity : Vector3.zero;
            MjolnirAuthorityPreview authorityPreview = null;
            try
            {
                // A failed preview is logged and the stop continues without an authority
                // transition.
                if (transitionAuthority && formerToken != null)
                {
                    authorityPreview = context.Authority.Preview(formerToken, Core.State.MjolnirCommand.Descend, "Stop");
                }
            }
            catch (Exception e)
            {
                context.Logger.LogWarning($"Mjolnir flight stop authority preview failed: {e}");
            }

            if (wasActive && formerOwner != null && formerOwner)
            {
                try
                {
                    MjolnirNetService.Current?.AnnounceFlight(formerToken, formerOwner, false);
                }
                catch (Exception e)
                {
                    context.Logger.LogWarning($"Mjolnir flight exit announcement failed: {e}");
                }
            }

            // ResetDirectionalPull still sees the controller field here, so it cancels the pull on
            // the flight being stopped; the finally block clears fields and restores the item even
            // if that throws.
            try
            {
                ResetDirectionalPull();
                StopControllerSafely(context, formerController, "stop");
            }
            finally
            {
                owner = null;
                token = null;
                controller = null;

                RestoreTokenStateSafely(context, formerToken, "stop");
            }

            // Committed only after local state has been cleared; a failed commit falls back to
            // abandoning the preview.
            if (authorityPreview != null)
            {
                try
                {
                    context.Authority.Commit(authorityPreview);
                }
                catch (Exception e)
                {
                    context.Logger.LogWarning($"Mjolnir flight stop authority commit failed: {e}");

                    try
                    {
                        context.Authority.Abandon(authorityPreview, "exception");
                    }
                    catch (Exception authorityException)
                    {
                        context.Logger.LogWarning($"Mjolnir flight stop authority cleanup failed: {authorityException}");
                    }
                }
            }

            if (shouldObserveLanding && formerOwner != null && formerOwner && context.Animation != null)
            {
                try
                {
                    MjolnirFlightLandingObserver.Begin(
                        formerOwner,
                        context.Animation,
                        context.Config,
                        context.Logger,
                        exitVelocity);
                }
                catch (Exception e)
                {
                    context.Logger.LogWarning($"Mjolnir flight landing observation failed: {e}");
                }
            }

            if (wasActive)
            {
                string had = formerPhase == FlightPhase.DescendComplete
                    ? "confirmed landing"
                    : formerPhase.ToString();
                context.Logger.LogDebug($"Mjolnir flight cleanup complete ({had}); held-hammer and presentation state restored.");
            }
        }

        /// <summary>
        /// Tolerates a null target and logs instead of throwing, so cleanup paths can always
        /// continue.
        /// </summary>
        private static void StopControllerSafely(MjolnirAbilityContext context, MjolnirFlightController target, string reason)
        {
            if (target == null)
            {
                return;
            }

            try
            {
                target.StopImmediately();
            }
            catch (Exception e)
            {
                context.Logger.LogWarning($"Mjolnir flight controller cleanup failed during {reason}: {e}");
            }
        }

        /// <summary>
        /// Only a FlightActive marker becomes Held; any other state value is left alone.
        /// </summary>
        private static void RestoreTokenStateSafely(MjolnirAbilityContext context, ItemDrop.ItemData target, string reason)
        {
            if (target == null)
            {
                return;
            }

            try
            {
                if (target.m_customData.TryGetValue("com.jalledex.valheimmjolnir.state", out string stateValue) && stateValue == "FlightActive")
                {
                    target.m_customData["com.jalledex.valheimmjolnir.state"] = "Held";
                }
            }
            catch (Exception e)
            {
                context.Logger.LogWarning($"Mjolnir flight token restoration failed during {reason}: {e}");
            }
        }

        public void Release(MjolnirAbilityContext context)
        {
        }

        /// <summary>
        /// Cancel stops with an authority transition but no landing observation.
        /// </summary>
        public void Cancel(MjolnirAbilityContext context, AbilityCancelReason reason)
        {
            Stop(context);
        }

        /// <summary>
        /// If Stop throws, the fields are cleared directly so the ability can start again.
        /// </summary>
        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try
            {
                Stop(context, observeLanding: false);
            }
            catch (Exception e)
            {
                context.Logger.LogWarning($"Mjolnir flight force cleanup failed: {e}");
                owner = null;
                token = null;
                controller = null;
                pullChargeStart = -1f;
                pullDirection = Vector3.zero;
            }
        }
    }
}
