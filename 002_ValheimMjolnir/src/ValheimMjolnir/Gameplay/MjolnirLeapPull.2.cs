/*
 * Runs a leap that pulls the player toward an anchor point by writing the Rigidbody velocity each
 * physics tick, with a raised-arm pose that follows the pull. Begin sets up a per-player component
 * and records it as the single active pull. The UpdateMotion prefix finds it through For and calls
 * Simulate each tick. Simulate stops the pull on arrival, overshoot, timeout or obstruction, or
 * when the player, body or held hammer is no longer valid. Finish, StopImmediately and
 * AbandonMotion all clear the active slot and blend the arm pose out.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay
{
    internal sealed class MjolnirLeapPull : MonoBehaviour
    {
        /// <summary>
        /// The distance in metres that counts as arrival.
        /// </summary>
        private const float ArrivalRadius = 1.6f;
        /// <summary>
        /// The square of 0.2 m. Closer than this, the direction to the anchor is unstable, so the
        /// launch direction is kept.
        /// </summary>
        private const float SteeringDeadZoneSquared = 0.04f;
        private const int BlockedStepLimit = 3;
        private const float BlockedTravelFraction = 0.3f;
        /// <summary>
        /// Extra time beyond pullSeconds before IsStillValid gives up, as a backstop to the
        /// elapsed-time check in Simulate.
        /// </summary>
        private const float DeadlineGraceSeconds = 0.5f;
        private const float PoseBlendOutSeconds = 0.28f;

        /// <summary>
        /// Only one pull is tracked at a time, and For answers only for this one.
        /// </summary>
        private static MjolnirLeapPull active;

        private ManualLogSource logger;
        private Player player;
        /// <summary>
        /// The item held when the pull began. The pull stops if the right hand holds any other item
        /// reference.
        /// </summary>
        private ItemDrop.ItemData token;
        private Rigidbody body;
        private MjolnirAnimationDriver animation;
        private Vector3 anchor;
        private Vector3 launchDirection;
        private Vector3 previousPosition;
        private float pullSpeed;
        private float pullSeconds;
        private float elapsed;
        private float deadline;
        private int blockedSteps;
        private bool running;

        /// <summary>
        /// Returns the active pull only for its own player and only while it is running, so
        /// finished or replaced pulls are invisible to the motion patch.
        /// </summary>
        internal static MjolnirLeapPull For(Player candidate)
        {
            MjolnirLeapPull pull = active;
            if (pull == null || !pull || candidate == null || pull.player != candidate) return null;
            return pull.running ? pull : null;
        }

        internal bool OwnsMotion => running && body != null && !body.isKinematic;
        /// <summary>
        /// Ignores running, unlike OwnsMotion. The patch checks it first and routes such pulls to
        /// Simulate, which finishes them.
        /// </summary>
        internal bool MotionBodyUnavailable => body == null || body.isKinematic;

        internal static MjolnirLeapPull Begin(
            Player owner,
            ItemDrop.ItemData held,
            Vector3 anchorPoint,
            float speed,
            float seconds,
            MjolnirAnimationDriver driver,
            ManualLogSource log)
        {
            // Reusing the component stops the previous pull first, which lowers its arm and clears
            // the active slot.
            MjolnirLeapPull pull = owner.GetComponent<MjolnirLeapPull>();
            if (pull == null) pull = owner.gameObject.AddComponent<MjolnirLeapPull>();
            else pull.StopImmediately();
            pull.logger = log;
            pull.player = owner;
            pull.token = held;
            pull.body = owner.GetComponent<Rigidbody>();
            pull.animation = driver;
            pull.anchor = anchorPoint;
            // Speed is floored at 0.1 and duration at 0.2 s. Example: a 1 s duration gives a
            // deadline 1.5 s after launch.
            pull.pullSpeed = Mathf.Max(0.1f, speed);
            pull.pullSeconds = Mathf.Max(0.2f, seconds);
            pull.elapsed = 0f;
            pull.deadline = Time.time + pull.pullSeconds
                + DeadlineGraceSeconds;
            pull.blockedSteps = 0;
            pull.previousPosition = owner.transform.position;
            Vector3 toward = anchorPoint - owner.transform.position;
            // A near-zero offset to the anchor falls back to the player's facing.
            pull.launchDirection = toward.sqrMagnitude > 0.001f
                ? toward.normalized
                : owner.transform.forward;
            pull.running = true;
            active = pull;
            // A pose failure is logged, but the pull still starts.
            try { driver?.BeginFlight(pull.launchDirection); }
            catch (Exception exception)
            {
                log.LogWarning(
                    $"Mjolnir leap pose failed to start: {exception}");
            }
            return pull;
        }

        internal void Simulate(float fixedDeltaTime)
        {
            if (!running) return;
            if (!IsStillValid())
            {
                Finish();
                return;
            }

            // The floor keeps elapsed advancing and the expected travel in TrackObstruction
            // positive.
            float dt = Mathf.Max(0.0001f, fixedDeltaTime);
            elapsed += dt;
            Vector3 position = player.transform.position;
            Vector3 remaining = anchor - position;
            Vector3 direction = remaining.sqrMagnitude > SteeringDeadZoneSquared
                ? remaining.normalized
                : launchDirection;
            // LeapMath.PullSpeedFactor shapes speed over time. Velocity is set outright each tick
            // and spin is zeroed.
            float speed = pullSpeed * LeapMath.PullSpeedFactor(elapsed, pullSeconds);
            body.linearVelocity = direction * speed;
            body.angularVelocity = Vector3.zero;
            UpdatePose(direction);
            TrackObstruction(position, speed, dt);
            previousPosition = position;

            // The dot-product test catches overshoot: once the anchor lies behind the launch
            // direction (for example after passing beside it, outside the 1.6 m radius), the pull
            // ends.
            if (remaining.sqrMagnitude <= ArrivalRadius * ArrivalRadius
                || Vector3.Dot(remaining, launchDirection) <= 0f
                || elapsed >= pullSeconds
                || blockedSteps >= BlockedStepLimit)
            {
                Finish();
            }
        }

        /// <summary>
        /// Unlike Finish, this acts whether or not the pull is running and does not log.
        /// </summary>
        internal void StopImmediately()
        {
            running = false;
            if (active == this) active = null;
            LowerArm();
        }

        internal void AbandonMotion(Exception exception)
        {
            logger?.LogWarning($"Mjolnir leap pull abandoned: {exception}");
            StopImmediately();
        }

        private bool IsStillValid()
        {
            // A missing or kinematic body, the deadline passing, death, teleporting or a flight
            // controller taking over each ends the pull.
            if (player == null || !player || body == null || body.isKinematic) return false;
            if (Time.time >= deadline) return false;
            if (player.IsDead() || player.IsTeleporting()) return false;
            if (MjolnirFlightController.For(player) != null) return false;
            ItemDrop.ItemData held = player.RightItem;
            // The check uses reference equality with token, so swapping to another Mjolnir
            // instance also ends the pull.
            return held != null && held == token && MjolnirItemIdentity.IsMjolnir(held);
        }

        private void UpdatePose(Vector3 direction)
        {
            MjolnirAnimationDriver current = animation;
            if (current == null || !current) return;
            try
            {
                float reach = LeapMath.Reach01(elapsed);
                current.UpdateFlight(new MjolnirFlightPose(
                    direction,
                    speed01: reach,
                    horizontalBias: 0f,
                    upDown01: Mathf.Clamp(direction.y, -1f, 1f),
                    flight01: 0f,
                    aerialStrike01: reach,
                    dodge01: 0f,
                    spin01: 0f));
            }
            catch (Exception exception)
            {
                // Dropping the driver after a failure stops further pose updates and makes
                // LowerArm do nothing for this pull.
                animation = null;
                logger?.LogWarning($"Mjolnir leap pose failed: {exception}");
            }
        }

        private void LowerArm()
        {
            MjolnirAnimationDriver current = animation;
            // Clearing the reference first makes a second call do nothing, so Finish followed by
            // OnDisable or OnDestroy blends out only once.
            animation = null;
            if (current == null || !current) return;
            try { current.BlendOutFlightPose(PoseBlendOutSeconds); }
            catch (Exception exception)
            {
                logger?.LogWarning($"Mjolnir leap pose teardown failed: {exception}");
            }
        }

        /// <summary>
        /// Counts blockage only once the normalized reach has reached full
        /// forward extension.
        /// </summary>
        private void TrackObstruction(Vector3 position, float speed, float dt)
        {
            // Example: speed 10 and a 0.02 s step expect 0.2 m of travel. Moving less than 0.06 m
            // counts as blocked, three blocked steps in a row end the pull, and any normal step
            // resets the count.
            if (LeapMath.Reach01(elapsed) < 1f) return;
            float expected = speed * dt;
            if (expected <= 0.0001f) return;
            float travelled = (position - previousPosition).magnitude;
            blockedSteps = travelled < (expected * BlockedTravelFraction)
                ? blockedSteps + 1
                : 0;
        }

        /// <summary>
        /// The normal end: only the first call acts, and it logs the release.
        /// </summary>
        private void Finish()
        {
            if (!running) return;
            running = false;
            if (active == this) active = null;
            LowerArm();
            logger?.LogDebug("Mjolnir leap pull released.");
        }

        /// <summary>
        /// Disabling or destroying the component ends the pull without logging.
        /// </summary>
        private void OnDisable() { StopImmediately(); }
        private void OnDestroy() { StopImmediately(); }
    }
}
