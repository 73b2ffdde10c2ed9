/*
 * Tracks taps of the flight input for an assisted leap. It also holds ray and sphere probes that
 * measure headroom above the player and free reach along a clamped look direction. Start
 * eligibility combines the shared ability gate with a chain rule from LeapMath. Tick polls input
 * every frame, and Cancel or ForceCleanup reset the press state and stop any leap pull on the
 * player.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Hammer;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay.Abilities
{
    internal sealed class AssistedLeapAbility : IMjolnirAbility
    {
        internal const string AbilityId = "mjolnir.assistedleap";
        private const float RequiredHeadroom = 3.5f;
        private const float ReachProbeRadius = 0.4f;
        private const float ReachOrigin = 1.4f;

        /// <summary>
        /// Fixed buffers for the non-allocating casts; hits beyond 8 upward or 16 along the reach
        /// are not reported.
        /// </summary>
        private readonly RaycastHit[] ceilingHits = new RaycastHit[8];
        private readonly RaycastHit[] reachHits = new RaycastHit[16];
        /// <summary>
        /// Time the flight key went down, or -1 when no press is being tracked.
        /// </summary>
        private float pressStarted = -1f;

        public string Id => AbilityId;
        public bool IsActive => false;

        /// <summary>
        /// The ready time is passed as now plus the remaining cooldown, so a remaining time of zero
        /// yields the current time.
        /// </summary>
        private static bool IsChainAllowed(
            MjolnirAbilityContext context,
            Player player)
        {
            return LeapMath.IsChainAllowed(
                player.IsOnGround(),
                Time.time,
                Time.time + context.Cooldowns.GetRemaining(AbilityId));
        }

        public bool CanStart(MjolnirAbilityContext context)
        {
            var player = context.Player;
            if (player == null || !context.Config.EnableAssistedLeap.Value)
            {
                return false;
            }

            // Cooldown checking is switched off here and left to the chain rule, which also
            // receives whether the player is on the ground.
            return AbilityGate.CanStart(context, player, AbilityId,
                    player.RightItem, false)
                && IsChainAllowed(context, player);
        }

        public AbilityStartResult Start(MjolnirAbilityContext context)
        {
            var player = context.Player;
            if (player == null || !player)
            {
                return AbilityStartResult.InvalidState;
            }
            if (!context.Config.EnableAssistedLeap.Value)
            {
                return AbilityStartResult.Rejected;
            }
            var hammer = player.RightItem;
            var refusal = AbilityGate.Refuse(context, player, AbilityId, hammer, true, false);
            if (refusal.HasValue)
            {
                return refusal.Value;
            }
            if (hammer == null)
            {
                return AbilityStartResult.InvalidState;
            }
            if (player.IsSwimming() || player.IsTeleporting() || player.IsStaggering()
                || !IsChainAllowed(context, player))
            {
                return AbilityStartResult.Blocked;
            }
            // Every refusal comes before stamina and cooldown, so a blocked leap costs nothing.
            if (!LeapMath.HasHeadroom(this.MeasureHeadroom(context, player), RequiredHeadroom))
            {
                context.Messages.Show(player, "$msg_mjolnir_busy");
                return AbilityStartResult.Blocked;
            }

            // A missing or kinematic body would not carry the forced velocity.
            var body = player.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic)
            {
                return AbilityStartResult.InvalidState;
            }

            var direction = ResolveReachDirection(player);
            var origin = player.transform.position + Vector3.up * ReachOrigin;
            var range = LeapMath.AnchorDistance(
                this.ProbeReach(player, origin, direction, context.Config.AssistedLeapRange.Value),
                context.Config.AssistedLeapRange.Value);
            if (!LeapMath.HasReachRoom(range))
            {
                context.Messages.Show(player, "$msg_mjolnir_busy");
                return AbilityStartResult.Blocked;
            }
            if (!context.Stamina.CanPay(player, context.Config.AssistedLeapStamina.Value))
            {
                context.Messages.Show(player, "$msg_mjolnir_stamina");
                return AbilityStartResult.InsufficientStamina;
            }

            var speed = context.Config.AssistedLeapPullSpeed.Value;
            var duration = LeapMath.PullSeconds(range, speed, context.Config.AssistedLeapPullSeconds.Value);
            context.Stamina.Pay(player, context.Config.AssistedLeapStamina.Value);
            context.Cooldowns.Start(AbilityId, context.Config.AssistedLeapCooldown.Value);
            player.ForceJump(direction * (speed * LeapMath.PullSpeedFactor(0f, duration)), false);

            // Presentation runs after every rule has committed, so a rig failure never strands the
            // stamina already paid; the pull then runs without an animation driver.
            MjolnirAnimationDriver? animation = null;
            try
            {
                animation = context.Host.EnsureAnimation(player);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir assisted leap could not reach the rig: {exception}");
            }
            MjolnirLeapPull.Begin(player, hammer, origin + direction * range, speed, duration, animation, context.Logger);
            context.Host.BeginTouchdownProtection(player, context.Config.AssistedLeapProtectionSeconds.Value);
            try
            {
                player.AddNoise(40f);
                MjolnirEffects.CreateAreaLightningImpact(player.transform.position, context.Config, 0.45f);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning($"Mjolnir assisted leap presentation failed: {exception}");
            }
            MjolnirRestingSite.Current?.NotifyFirstLeap();
            context.Logger.LogDebug($"Mjolnir assisted leap pulling {range:0.0}m along the crosshair over {duration:0.00}s.");
            return AbilityStartResult.Started;
        }

        /// <summary>
        /// Falls back to the body's forward when the look vector is near zero, then rebuilds the
        /// direction from its horizontal heading and a pitch clamped by LeapMath. For a look of (0,
        /// 0.5, 0.866) the heading is (0, 0, 1) and the requested pitch is asin(0.5) = 30 degrees;
        /// if the clamp keeps 30, the result is cos 30 forward plus sin 30 up.
        /// </summary>
        private static Vector3 ResolveReachDirection(Player player)
        {
            var look = player.GetLookDir();
            if (look.sqrMagnitude < 0.001f)
            {
                look = player.transform.forward;
            }

            look.Normalize();
            var horizontal = new Vector3(look.x, 0f, look.z);
            // Looking straight up or down leaves no heading, so the flattened body forward is
            // used. If that also vanishes, the result is straight up or world forward, chosen by
            // the sign of the look's height.
            if (horizontal.sqrMagnitude < 0.001f)
            {
                horizontal = player.transform.forward;
                horizontal.y = 0f;
                if (horizontal.sqrMagnitude < 0.001f)
                {
                    return look.y >= 0f ? Vector3.up : Vector3.forward;
                }
            }

            horizontal.Normalize();
            var requestedPitch = Mathf.Asin(
                Mathf.Clamp(look.y, -1f, 1f)) * Mathf.Rad2Deg;
            var pitch = LeapMath.ClampPitch(requestedPitch) * Mathf.Deg2Rad;
            return (horizontal * Mathf.Cos(pitch)
                    + Vector3.up * Mathf.Sin(pitch)).normalized;
        }

        /// <summary>
        /// Returns the distance to the nearest solid surface hit by a 0.4 radius sphere along the
        /// direction, or positive infinity when nothing qualifies. A negative range is treated as
        /// zero.
        /// </summary>
        private float ProbeReach(
            Player player,
            Vector3 origin,
            Vector3 direction,
            float range)
        {
            var count = Physics.SphereCastNonAlloc(
                origin,
                ReachProbeRadius,
                direction,
                this.reachHits,
                Mathf.Max(0f, range),
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            var nearest = float.PositiveInfinity;
            for (var index = 0; index < count; index++)
            {
                var hit = this.reachHits[index];
                // Skips triggers, the player's own colliders, any character, and zero-distance
                // hits, which sphere casts report for colliders already overlapping at the start.
                if (hit.collider == null
                    || hit.collider.isTrigger
                    || hit.collider.transform.IsChildOf(player.transform)
                    || hit.collider.GetComponentInParent<Character>() != null
                    || hit.distance <= 0f)
                {
                    continue;
                }
                if (hit.distance < nearest)
                {
                    nearest = hit.distance;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Casts upward 4.5 units from 0.4 above the player's position, one unit past the required
        /// 3.5. It returns the nearest non-character ceiling distance, or positive infinity when
        /// nothing is above.
        /// </summary>
        private float MeasureHeadroom(
            MjolnirAbilityContext context,
            Player player)
        {
            var count = Physics.RaycastNonAlloc(
                player.transform.position + Vector3.up * ReachProbeRadius,
                Vector3.up,
                this.ceilingHits,
                RequiredHeadroom + 1f,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            var nearest = float.PositiveInfinity;
            for (var index = 0; index < count; index++)
            {
                var hit = this.ceilingHits[index];
                if (hit.collider == null
                    || hit.collider.isTrigger
                    || hit.collider.transform.IsChildOf(player.transform)
                    || hit.collider.GetComponentInParent<Character>() != null)
                {
                    continue;
                }
                if (hit.distance < nearest)
                {
                    nearest = hit.distance;
                }
            }
            return nearest;
        }

        internal void TickInput(
            MjolnirAbilityContext context,
            Player player,
            bool modifierHeld)
        {
            // Holding the modifier drops any tracked press, so a modifier combination never also
            // produces a leap tap.
            if (modifierHeld)
            {
                this.pressStarted = -1f;
                return;
            }

            if (context.Input.IsDown(context.Input.Flight))
            {
                this.pressStarted = Time.time;
                return;
            }

            if (this.pressStarted < 0f)
            {
                return;
            }

            var heldSeconds = Time.time - this.pressStarted;
            // Once the press has lasted long enough to count as a hold, tracking stops so the
            // later release cannot also fire a tap.
            if (InputGesturePolicy.ClassifyHeld(
                    heldSeconds,
                    context.Input.HoldSeconds) == InputGesture.Hold)
            {
                this.pressStarted = -1f;
                return;
            }

            // A key that is no longer pressed also counts as released, so a missed up event still
            // ends the press.
            if (context.Input.IsUp(context.Input.Flight)
                || !context.Input.IsPressed(context.Input.Flight))
            {
                this.pressStarted = -1f;
                if (InputGesturePolicy.ClassifyReleased(
                        heldSeconds,
                        context.Input.HoldSeconds) == InputGesture.Tap)
                {
                    this.Start(context);
                }
            }
        }

        public void Tick(MjolnirAbilityContext context, float deltaTime)
        {
            var player = context.Player;
            if (player != null)
            {
                this.TickInput(context, player, context.Input.IsModifierHeld);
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
            this.pressStarted = -1f;
            MjolnirLeapPull.For(context.Player)?.StopImmediately();
        }

        public void ForceCleanup(MjolnirAbilityContext context)
        {
            try
            {
                this.Cancel(context, AbilityCancelReason.ExceptionRecovery);
            }
            catch (Exception exception)
            {
                context.Logger.LogWarning(
                    $"Mjolnir assisted leap force cleanup failed: {exception}");
                this.pressStarted = -1f;
            }
        }
    }
}
