/*
 * Keeps a player's landing gentle after flight ends. Begin attaches a per-player component that
 * runs each physics tick. It caps fall and horizontal speed, drives a descent pose, and removes
 * itself on confirmed touchdown or when the player enters a state it must not steer. A static
 * per-player generation counter decides which observer is current: Begin and CancelFor both raise
 * it, so any older observer sees a mismatch and retires on its next tick. IsProtecting and
 * SuppressPoseFor let other code ask whether a landing is being handled, or stop the pose without
 * ending speed control.
 */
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
        /// Maps a player's instance ID to the newest generation number; an observer counts as
        /// current only while its own generation equals this entry.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, int> OwnerGenerations = new System.Collections.Generic.Dictionary<int, int>();
        private Player player;
        private MjolnirAnimationDriver animation;
        private MjolnirConfig config;
        private ManualLogSource logger;
        private Rigidbody body;
        private Vector3 lastAirborneVelocity;
        /// <summary>
        /// Set once this observer has written a flight pose to the driver, so cleanup knows whether
        /// a cancel is its to make.
        /// </summary>
        private bool ownsFlightPose;
        /// <summary>
        /// Once set, the descent pose stays off for the rest of this observer's life, while
        /// velocity limiting continues.
        /// </summary>
        private bool poseSuppressed;
        /// <summary>
        /// First step of teardown: it keeps Finish and CancelForReplacement from running twice, and
        /// marks a component still attached until its deferred Destroy as not reusable.
        /// </summary>
        private bool finishing;
        private int generation;

        /// <summary>
        /// Starts or restarts landing control for owner. Example: with the owner's entry at 3,
        /// CancelFor raises it to 4 and tears down existing observers, then this observer takes 5
        /// and stores 5, so only it passes IsCurrentGeneration.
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
            // After CancelFor every existing observer is marked finishing but stays attached until
            // Destroy takes effect, so a fresh component is added instead of reusing one that is
            // about to vanish.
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
            // CancelFor has just written this entry, so the read sees the raised value and the new
            // observer takes one above it.
            OwnerGenerations.TryGetValue(ownerId, out int currentGeneration);
            observer.generation = currentGeneration + 1;
            OwnerGenerations[ownerId] = observer.generation;
        }

        /// <summary>
        /// Invalidates every observer for owner by raising its generation, then tears each one down
        /// at once, cancelling any pose it holds; a null or destroyed player makes this a no-op.
        /// </summary>
        internal static void CancelFor(Player owner)
        {
            if (owner == null || !owner)
            {
                return;
            }

            int ownerId = owner.GetInstanceID();
            OwnerGenerations.TryGetValue(ownerId, out int currentGeneration);
            OwnerGenerations[ownerId] = currentGeneration + 1;

            foreach (var observer in owner.GetComponents<MjolnirFlightLandingObserver>())
            {
                observer.CancelForReplacement();
            }
        }

        /// <summary>
        /// True only while an unfinished observer bound to this owner holds the current generation,
        /// that is, while a post-flight landing is still being managed.
        /// </summary>
        internal static bool IsProtecting(Player owner)
        {
            if (owner == null || !owner)
            {
                return false;
            }

            foreach (var observer in owner.GetComponents<MjolnirFlightLandingObserver>())
            {
                if (!observer.finishing && observer.player == owner && observer.IsCurrentGeneration())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Turns the descent pose off on the current observer without ending velocity control;
        /// stale or finishing observers are skipped.
        /// </summary>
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
        /// Any state in which the game or another system holds the player, such as death, swimming,
        /// teleporting, attachment, a ship, a doodad, bed, sleep, sitting or riding, ends landing
        /// control.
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

        /// <summary>
        /// Order per tick: retire if stale, retire if unsafe, drop the pose during actions, finish
        /// on touchdown, otherwise limit velocity and refresh the pose.
        /// </summary>
        private void FixedUpdate()
        {
            if (player == null || !player || !IsCurrentGeneration())
            {
                // A stale observer leaves the pose alone, since a newer observer for the same
                // player may now own it.
                Finish(cancelPose: false);
                return;
            }

            // If the local owner loses a safety predicate while latched, relinquish without writing motion.
            if (!CanObservePostFlightLanding(player))
            {
                // Cancels the pose only when this observer actually wrote one.
                Finish(ownsFlightPose);
                return;
            }

            // These actions play their own animations, so the descent pose is dropped for good,
            // not just for this tick.
            if (player.InAttack() || player.IsStaggering() || player.InDodge() || player.InMinorAction())
            {
                SuppressPose();
            }

            // Touchdown needs both the game's ground flag and solid ground under the feet. The ray
            // starts 0.35 above the feet and is 1.25 long, so it reaches 0.9 below them, ignoring
            // triggers.
            if (player.IsOnGround()
                && Physics.Raycast(
                    player.transform.position + (Vector3.up * 0.35f),
                    Vector3.down,
                    1.25f,
                    Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore))
            {
                logger.LogDebug("Mjolnir flight landing observer: touchdown confirmed; procedural pose restored.");
                // A failing effect is only logged, so Finish still runs and the observer does not
                // stay attached.
                try
                {
                    MjolnirEffects.CreateFlightTransition(player.transform.position, landing: true, config);
                }
                catch (System.Exception error)
                {
                    logger.LogWarning($"Mjolnir flight landing presentation failed: {error}");
                }

                Finish();
                return;
            }

            // Without a Rigidbody the last computed velocity is reused, and ApplyGracefulDescent
            // returns it unchanged.
            Vector3 current = body != null ? body.linearVelocity : lastAirborneVelocity;
            Vector3 velocity = ApplyGracefulDescent(current);
            lastAirborneVelocity = velocity;
            UpdateDescentPose(velocity);
        }

        /// <summary>
        /// Writes a softened velocity to the body and returns it. The input comes back untouched
        /// when there is no movable body or flight still controls motion.
        /// </summary>
        private Vector3 ApplyGracefulDescent(Vector3 velocity)
        {
            if (body == null || body.isKinematic)
            {
                return velocity;
            }

            var controller = MjolnirFlightController.For(player);
            if (controller != null && controller.OwnsMotion)
            {
                logger.LogWarning("Mjolnir flight landing observer suppressed a descent write while flight still owned motion.");
                return velocity;
            }

            // Ground within 5 below the centre point marks the final approach, which allows a
            // larger descent limit and a harder horizontal clamp.
            bool grounded = Physics.Raycast(
                player.GetCenterPoint(),
                Vector3.down,
                5f,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            float maximumDescent = grounded ? 120f : 22f;
            velocity.y = FlightMath.GracefulDescentVelocity(
                velocity.y,
                Time.fixedDeltaTime,
                terminalDownwardSpeed: 4.5f,
                maximumDescent);

            Vector3 horizontal = Vector3.ProjectOnPlane(velocity, Vector3.up);
            // Example: airborne at 12 horizontal with a 0.02 fixed step, the cap is 8 and
            // MoveTowards trims 0.44 per tick, so speed eases to 8 over about ten ticks. Near
            // ground, anything above 6 is cut to 6 at once.
            float horizontalLimit = grounded ? 6f : 8f;
            if (horizontal.sqrMagnitude > horizontalLimit * horizontalLimit)
            {
                Vector3 limited = horizontal.normalized * horizontalLimit;
                horizontal = grounded ? limited : Vector3.MoveTowards(horizontal, limited, 22f * Time.fixedDeltaTime);
            }

            velocity = horizontal + (Vector3.up * velocity.y);
            body.linearVelocity = velocity;
            return velocity;
        }

        private void UpdateDescentPose(Vector3 velocity)
        {
            if (poseSuppressed)
            {
                return;
            }

            // Below a speed of 0.5 the direction of travel is unreliable, so the player's facing
            // is used instead.
            Vector3 heading = velocity.sqrMagnitude > 0.25f
                ? velocity.normalized
                : player.transform.forward;
            // Example: a speed of 10 with FlightSpeed 20 gives 0.5, and Max(1, ...) keeps a zero
            // or tiny setting from dividing by zero. The vertical term maps -6 to -0.5 and clamps
            // beyond 12 either way.
            float relativeSpeed = Mathf.Clamp01(velocity.magnitude / Mathf.Max(1f, config.FlightSpeed.Value));
            animation.UpdateFlight(new MjolnirFlightPose(
                heading,
                relativeSpeed,
                0f,
                Mathf.Clamp(velocity.y / 12f, -1f, 1f),
                1f,
                0f,
                0f,
                0f));
            ownsFlightPose = true;
        }

        private void SuppressPose()
        {
            if (poseSuppressed)
            {
                return;
            }

            poseSuppressed = true;
            if (ownsFlightPose)
            {
                animation.CancelFlightPose();
                ownsFlightPose = false;
            }
        }

        /// <summary>
        /// Teardown for normal endings. Passing cancelPose false keeps a pose that may belong to a
        /// newer observer, and cleanup errors are logged so Destroy is still reached.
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
            catch (System.Exception error)
            {
                logger?.LogWarning($"Mjolnir flight landing observer cleanup failed: {error}");
            }

            Destroy(this);
        }

        /// <summary>
        /// Teardown used by CancelFor; it cancels the pose unconditionally because a replacement is
        /// about to start its own.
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
            catch (System.Exception error)
            {
                logger?.LogWarning($"Mjolnir flight landing observer replacement cleanup failed: {error}");
            }

            Destroy(this);
        }

        /// <summary>
        /// False when the owner is gone, no entry exists, or a later Begin or CancelFor has moved
        /// the entry past this observer's number.
        /// </summary>
        private bool IsCurrentGeneration()
        {
            return player != null
                   && OwnerGenerations.TryGetValue(player.GetInstanceID(), out int currentGeneration)
                   && currentGeneration == generation;
        }

        /// <summary>
        /// Disabling the component ends the landing. When Destroy triggers this call, finishing is
        /// already set and it does nothing.
        /// </summary>
        private void OnDisable()
        {
            Finish();
        }
    }
}
