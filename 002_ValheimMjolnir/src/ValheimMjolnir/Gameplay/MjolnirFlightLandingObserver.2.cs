/*
 * Keeps a player's descent under control after flight until they touch down. Begin attaches a
 * per-player component whose FixedUpdate limits vertical and horizontal velocity and drives a
 * descent pose. On confirmed ground contact it plays a landing effect and removes itself. A static
 * per-owner generation counter ties each observer to the newest Begin, so CancelFor, a later Begin
 * or a stale tick ends older work without touching a newer observer's pose. Other code calls
 * IsProtecting to ask whether a current observer exists, and calls SuppressPoseFor to take the
 * pose back.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay
{
    internal sealed class MjolnirFlightLandingObserver : MonoBehaviour
    {
        /// <summary>
        /// Holds the latest generation for each player, keyed by Unity instance ID. Begin and
        /// CancelFor each increment it, and an observer whose stored generation differs is treated
        /// as stale.
        /// </summary>
        private static readonly Dictionary<int, int> OwnerGenerations = new Dictionary<int, int>();

        private Player player;
        private MjolnirAnimationDriver animation;
        private MjolnirConfig config;
        private ManualLogSource logger;
        private Rigidbody body;
        /// <summary>
        /// Stands in as the current velocity when the player has no Rigidbody, and is refreshed
        /// each tick with the adjusted velocity.
        /// </summary>
        private Vector3 lastAirborneVelocity;
        /// <summary>
        /// Becomes true only after this observer has pushed a descent pose, so teardown knows
        /// whether the pose is its own to cancel.
        /// </summary>
        private bool ownsFlightPose;
        /// <summary>
        /// Acts as a one-way latch: once set, UpdateDescentPose writes no more poses for the rest
        /// of this observer's life.
        /// </summary>
        private bool poseSuppressed;
        /// <summary>
        /// Is set before destruction so repeated teardown calls return early, and so the static
        /// queries skip a component Unity has not yet destroyed.
        /// </summary>
        private bool finishing;
        private int generation;

        /// <summary>
        /// Starts a fresh observer for the owner. CancelFor first bumps the generation and marks
        /// every existing observer finishing, so the lookup below can only find a finishing one and
        /// a new component is added instead. Example: a stored generation of 3 becomes 4 in
        /// CancelFor and then 5 here, and only this observer holds 5.
        /// </summary>
        internal static void Begin(
            Player owner,
            MjolnirAnimationDriver driver,
            MjolnirConfig settings,
            ManualLogSource log,
            Vector3 lastAirborneVelocity)
        {
            CancelFor(owner);
            var observer = owner.GetComponent<MjolnirFlightLandingObserver>();
            if (observer == null || observer.finishing)
            {
                observer = owner.gameObject.AddComponent<MjolnirFlightLandingObserver>();
            }

            observer.player = owner;
            observer.animation = driver;
            observer.config = settings;
            observer.logger = log;
            observer.body = owner.GetComponent<Rigidbody>();
            observer.lastAirborneVelocity = lastAirborneVelocity;
            observer.ownsFlightPose = false;
            observer.poseSuppressed = false;
            observer.finishing = false;
            int ownerId = owner.GetInstanceID();
            OwnerGenerations.TryGetValue(ownerId, out int generation);
            observer.generation = generation + 1;
            OwnerGenerations[ownerId] = observer.generation;
        }

        internal static void CancelFor(Player owner)
        {
            // The second test catches a Unity object that has been destroyed while its C#
            // reference is still non-null.
            if (owner == null || !owner)
            {
                return;
            }

            int ownerId = owner.GetInstanceID();
            OwnerGenerations.TryGetValue(ownerId, out int generation);
            // Bumping the generation makes any observer not reached below fail IsCurrentGeneration
            // on its next tick. A missing key reads as 0, so the first cancel stores 1.
            OwnerGenerations[ownerId] = generation + 1;
            foreach (var observer in owner.GetComponents<MjolnirFlightLandingObserver>())
            {
                observer.CancelForReplacement();
            }
        }

        internal static bool IsProtecting(Player owner)
        {
            if (owner == null || !owner)
            {
                return false;
            }

            foreach (var observer in owner.GetComponents<MjolnirFlightLandingObserver>())
            {
                // Requires an unfinished observer that belongs to this exact player and still
                // holds the owner's latest generation.
                if (!observer.finishing && observer.player == owner && observer.IsCurrentGeneration())
                {
                    return true;
                }
            }

            return false;
        }

        internal static void SuppressPoseFor(Player owner)
        {
            if (owner == null || !owner)
            {
                return;
            }

            foreach (var observer in owner.GetComponents<MjolnirFlightLandingObserver>())
            {
                if (!observer.finishing && observer.IsCurrentGeneration())
                {
                    observer.SuppressPose();
                }
            }
        }

        /// <summary>
        /// Returns true only for a live, free-moving player. Any of these makes it false: death,
        /// swimming, teleporting, attachment to an object or ship, a doodad controller, bed, sleep,
        /// sitting or riding.
        /// </summary>
        internal static bool CanObservePostFlightLanding(Player owner)
        {
            return owner != null
                && owner
                && !owner.IsDead()
                && !owner.IsSwimming()
                && !owner.IsTeleporting()
                && !owner.IsAttached()
                && !owner.IsAttachedToShip()
                && owner.GetDoodadController() == null
                && !owner.InBed()
                && !owner.IsSleeping()
                && !owner.IsSitting()
                && !owner.IsRiding();
        }

        private void FixedUpdate()
        {
            // A missing player or a newer generation means another observer may now own the pose,
            // so this one finishes without cancelling it.
            if (player == null || !player || !IsCurrentGeneration())
            {
                Finish(false);
                return;
            }

            if (!CanObservePostFlightLanding(player))
            {
                // Leaving the observable states cancels the pose only if this observer applied
                // one.
                Finish(ownsFlightPose);
                return;
            }

            // Attacks, staggers, dodges and minor actions take the pose back for good, while the
            // velocity control below keeps running.
            if (player.InAttack() || player.IsStaggering() || player.InDodge() || player.InMinorAction())
            {
                SuppressPose();
            }

            // Touchdown needs both the game's grounded flag and a ray cast from 0.35 above the
            // feet over 1.25, which finds a surface within 0.9 below the feet. The layer mask is
            // passed as given.
            if (player.IsOnGround()
                && Physics.Raycast(
                    player.transform.position + Vector3.up * 0.35f,
                    Vector3.down,
                    1.25f,
                    -5,
                    QueryTriggerInteraction.Ignore))
            {
                logger.LogDebug("Mjolnir flight landing observer: touchdown confirmed; procedural pose restored.");
                // The landing effect is wrapped so a presentation failure is only logged and the
                // observer still finishes.
                try
                {
                    MjolnirEffects.CreateFlightTransition(player.transform.position, grounded: true, config);
                }
                catch (Exception exception)
                {
                    logger.LogWarning($"Mjolnir flight landing presentation failed: {exception}");
                }
                Finish();
                return;
            }

            // Velocity is read from the body, passed through the descent limits, stored as the
            // fallback and then used for the pose.
            Vector3 velocity = body != null ? body.linearVelocity : lastAirborneVelocity;
            velocity = ApplyGracefulDescent(velocity);
            lastAirborneVelocity = velocity;
            UpdateDescentPose(velocity);
        }

        /// <summary>
        /// Limits descent and air speed and writes the result to the Rigidbody. It returns the
        /// input untouched when there is no dynamic body, or while the flight controller still owns
        /// motion, so the two never both write velocity in the same tick.
        /// </summary>
        private Vector3 ApplyGracefulDescent(Vector3 velocity)
        {
            if (body == null || body.isKinematic)
            {
                return velocity;
            }

            var flight = MjolnirFlightController.For(player);
            if (flight?.OwnsMotion == true)
            {
                logger.LogWarning("Mjolnir flight landing observer suppressed a descent write while flight still owned motion.");
                return velocity;
            }

            const float descentSpeed = 4.5f;
            // Ground within 5 m below the center point switches to the near-ground limits.
            bool nearGround = Physics.Raycast(
                player.GetCenterPoint(),
                Vector3.down,
                5f,
                -5,
                QueryTriggerInteraction.Ignore);
            const float fallingMaximumAcceleration = 22f;
            const float groundedMaximumAcceleration = 120f;
            float maximumVerticalAcceleration = nearGround
                ? groundedMaximumAcceleration
                : fallingMaximumAcceleration;

            // FlightMath.GracefulDescentVelocity gets a target descent speed of 4.5 and an allowed
            // vertical acceleration of 120 near ground, or 22 when higher up.
            velocity.y = FlightMath.GracefulDescentVelocity(
                velocity.y,
                Time.fixedDeltaTime,
                descentSpeed,
                maximumVerticalAcceleration);

            Vector3 horizontal = Vector3.ProjectOnPlane(velocity, Vector3.up);
            const float fallingMaximumAirSpeed = 8f;
            const float fallingAirSpeedAcceleration = 22f;
            const float groundedMaximumAirSpeed = 6f;
            const float groundedAirSpeedAcceleration = 22f;
            bool clingingNearGround = nearGround;
            float maximumAirSpeed = clingingNearGround
                ? groundedMaximumAirSpeed
                : fallingMaximumAirSpeed;
            float airSpeedAcceleration = clingingNearGround
                ? groundedAirSpeedAcceleration
                : fallingAirSpeedAcceleration;
            // Only horizontal speed above the cap is changed. Near ground it snaps straight to 6
            // m/s. Otherwise it moves toward 8 m/s by at most 22 m/s² per step, so 12 m/s with a
            // 0.02 s step becomes 11.56 m/s.
            if (horizontal.sqrMagnitude > maximumAirSpeed * maximumAirSpeed)
            {
                Vector3 target = horizontal.normalized * maximumAirSpeed;
                horizontal = clingingNearGround
                    ? target
                    : Vector3.MoveTowards(
                        horizontal,
                        target,
                        airSpeedAcceleration * Time.fixedDeltaTime);
            }

            velocity = horizontal + Vector3.up * velocity.y;
            body.linearVelocity = velocity;
            return velocity;
        }

        private void UpdateDescentPose(Vector3 velocity)
        {
            if (poseSuppressed)
            {
                return;
            }

            const float downwardBlendSpeed = 12f;
            // Below 0.5 m/s (squared 0.25) the velocity direction is unreliable, so the player's
            // facing is used instead.
            Vector3 direction = velocity.sqrMagnitude > 0.25f
                ? velocity.normalized
                : player.transform.forward;
            // Example: a speed of 6 with FlightSpeed 12 gives 0.5. The Max(1, …) keeps a small or
            // zero setting from dividing by zero.
            float speed = Mathf.Clamp01(velocity.magnitude / Mathf.Max(1f, config.FlightSpeed.Value));
            // The vertical blend is velocity.y / 12 clamped to ±1, so falling at 6 m/s gives -0.5.
            // The flight weight, the fifth argument, is held at 1.
            animation.UpdateFlight(new MjolnirFlightPose(
                direction,
                speed,
                0f,
                Mathf.Clamp(velocity.y / downwardBlendSpeed, -1f, 1f),
                1f,
                0f,
                0f,
                0f));
            ownsFlightPose = true;
        }

        /// <summary>
        /// Latches suppression, and cancels the pose only when this observer had applied one.
        /// </summary>
        private void SuppressPose()
        {
            if (poseSuppressed)
            {
                return;
            }

            poseSuppressed = true;
            if (!ownsFlightPose)
            {
                return;
            }

            animation.CancelFlightPose();
            ownsFlightPose = false;
        }

        /// <summary>
        /// Teardown that runs once per observer; passing cancelPose false leaves the current pose
        /// to whoever owns it. A failed cancel is logged and the component is still destroyed.
        /// Unity defers Destroy to the end of the frame, which is why the finishing flag is needed.
        /// </summary>
        private void Finish(bool cancelPose = true)
        {
            if (finishing)
            {
                return;
            }

            finishing = true;
            try
            {
                if (cancelPose)
                {
                    animation?.CancelFlightPose();
                }
            }
            catch (Exception exception)
            {
                logger?.LogWarning($"Mjolnir flight landing observer cleanup failed: {exception}");
            }

            Destroy(this);
        }

        /// <summary>
        /// Used by CancelFor. Unlike Finish, it always cancels the pose, because a replacement is
        /// about to take over.
        /// </summary>
        private void CancelForReplacement()
        {
            if (finishing)
            {
                return;
            }

            finishing = true;
            try
            {
                animation?.CancelFlightPose();
            }
            catch (Exception exception)
            {
                logger?.LogWarning($"Mjolnir flight landing observer replacement cleanup failed: {exception}");
            }

            Destroy(this);
        }

        /// <summary>
        /// Returns false when the player is gone or has no recorded generation.
        /// </summary>
        private bool IsCurrentGeneration()
        {
            return player != null
                && OwnerGenerations.TryGetValue(player.GetInstanceID(), out int current)
                && current == generation;
        }

        /// <summary>
        /// Disabling the component or its GameObject ends observation and cancels the pose.
        /// </summary>
        private void OnDisable()
        {
            Finish();
        }
    }
}
