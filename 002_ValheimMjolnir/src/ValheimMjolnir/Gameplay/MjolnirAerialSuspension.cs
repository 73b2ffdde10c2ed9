/*
 * Takes over one creature's rigid body so that it is thrown upward, held near its starting point
 * and then driven down to the ground. Begin attaches the component, zeroes the creature's air
 * control and launches it. Each FixedUpdate then checks that the victim is still valid. While
 * holding, it steers the body's velocity back toward the anchor. Once Smash has been called, it
 * forces a downward speed until the victim touches ground or a timeout runs out. Release,
 * OnDisable and OnDestroy all lead to Restore, which writes the saved air control back exactly
 * once.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// Temporarily owns the trajectory of one already-locked finisher victim.
    /// The victim's air control is zeroed while suspended and restored on release.
    /// </summary>
    internal sealed class MjolnirAerialSuspension : MonoBehaviour
    {
        /// <summary>
        /// Horizontal distance from the anchor beyond which the hold counts as abandoned.
        /// IsStillValid passes it to AerialFinisherMath.SuspensionAbandoned together with the
        /// vertical margin.
        /// </summary>
        private const float AbandonDistance = 30f;
        private const float VerticalAbandonMargin = 15f;
        /// <summary>
        /// A smash counts as landed after this many seconds, even if the victim never reports
        /// ground contact.
        /// </summary>
        private const float SmashTimeoutSeconds = 2.5f;
        /// <summary>
        /// Caps the horizontal part of the launch impulse. A hint of (3, 0, 4) has length 5, so it
        /// is scaled to length 1.6, giving (0.96, 0, 1.28).
        /// </summary>
        private const float LaunchHorizontalLimit = 1.6f;
        private const float CorrectionSpeed = 2.2f;
        /// <summary>
        /// Per-second rate that bleeds horizontal velocity toward zero during the smash. The same
        /// value is handed to the suspension math during the hold.
        /// </summary>
        private const float HorizontalDamping = 9f;

        private ManualLogSource logger;
        private Character victim;
        private Rigidbody body;
        /// <summary>
        /// World position at launch. Both the steering correction and the abandonment check measure
        /// from it.
        /// </summary>
        private Vector3 anchor;
        /// <summary>
        /// Air control value saved by Begin and written back by Restore.
        /// </summary>
        private float originalAirControl;
        private float launchSpeed;
        private float riseSeconds;
        private float hangSeconds;
        private float began;
        private float smashBegan;
        private float smashSpeed;
        private float smashAcceleration;
        private float smashMaximumSpeed;
        private bool smashing;
        private bool running;
        /// <summary>
        /// Makes Restore run at most once, even though Release, OnDisable and OnDestroy all call
        /// it.
        /// </summary>
        private bool restored;
        /// <summary>
        /// Set only when a smash ends by ground contact or timeout. A hold that expires or is lost
        /// leaves it false.
        /// </summary>
        private bool landed;

        internal bool IsHolding => running && !landed;
        internal bool IsLost { get; private set; }
        internal bool HasLanded => landed;
        internal bool IsSmashing => smashing;
        /// <summary>
        /// Seconds of hang left, measured from Begin and clamped at zero. For example, a 3 s hang
        /// with 1.2 s elapsed gives 1.8.
        /// </summary>
        internal float RemainingHang => Mathf.Max(0f, hangSeconds - (Time.time - began));

        /// <summary>
        /// Returns the active suspension on a creature, or null when there is none or it has
        /// stopped running. A released component that is still awaiting destruction is therefore
        /// not reported.
        /// </summary>
        internal static MjolnirAerialSuspension For(Character candidate)
        {
            // The bool conversion also catches a destroyed Unity object that is not yet null in
            // C#.
            if (candidate == null || !candidate) return null;
            MjolnirAerialSuspension suspension = candidate.GetComponent<MjolnirAerialSuspension>();
            return suspension != null && suspension && suspension.running ? suspension : null;
        }

        /// <summary>
        /// Lets a creature be lifted only if all of these hold: it is alive and not already held;
        /// it is locally owned, on foot and not a player; it can move; it has a non-kinematic rigid
        /// body; and it is within the mass limit. Any exception from the game queries counts as a
        /// refusal.
        /// </summary>
        internal static bool CanSuspend(Character candidate, float maximumMass,
            bool allowBosses)
        {
            if (candidate == null || !candidate || candidate.IsDead() ||
                For(candidate) != null) return false;
            try
            {
                if (!candidate.IsOwner() || candidate.IsTeleporting() ||
                    candidate.IsAttached() || candidate.IsFlying() ||
                    candidate.IsSwimming() || candidate.IsPlayer()) return false;
                if (candidate.IsBoss() && !allowBosses) return false;
                if (candidate.m_speed <= .01f) return false;
                Rigidbody candidateBody = candidate.GetComponent<Rigidbody>();
                if (candidateBody == null || !candidateBody || candidateBody.isKinematic)
                    return false;
                // A maximum mass below 1 is raised to 1, so a zero or negative setting still
                // admits creatures of mass 1 or less.
                return candidate.GetMass() <= Mathf.Max(1f, maximumMass);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Attaches the component, records the anchor and timings, then launches with ForceJump.
        /// Returns null if there is no rigid body or if the launch throws. In the throwing case,
        /// Release restores air control and removes the component.
        /// </summary>
        internal static MjolnirAerialSuspension Begin(Character target, float launch,
            float rise, float hang, Vector3 horizontalHint, ManualLogSource log)
        {
            Rigidbody targetBody = target.GetComponent<Rigidbody>();
            if (targetBody == null || !targetBody) return null;

            MjolnirAerialSuspension suspension =
                target.gameObject.AddComponent<MjolnirAerialSuspension>();
            suspension.logger = log;
            suspension.victim = target;
            suspension.body = targetBody;
            suspension.anchor = target.transform.position;
            suspension.launchSpeed = Mathf.Max(0f, launch);
            // Rise lasts at least 0.05 s, and hang at least rise plus 0.2 s. For example, rise 1
            // with hang 0.5 holds for 1.2 s.
            suspension.riseSeconds = Mathf.Max(.05f, rise);
            suspension.hangSeconds = Mathf.Max(suspension.riseSeconds + .2f, hang);
            suspension.began = Time.time;
            suspension.running = true;

            try
            {
                // Air control is saved before it is zeroed so that Restore can return the exact
                // earlier value.
                suspension.originalAirControl = target.m_airControl;
                target.m_airControl = 0f;
                Vector3 jump = Vector3.ClampMagnitude(new Vector3(horizontalHint.x, 0,
                    horizontalHint.z), LaunchHorizontalLimit);
                target.ForceJump(new Vector3(jump.x, suspension.launchSpeed, jump.z),
                    false);
                return suspension;
            }
            catch (Exception exception)
            {
                log.LogWarning($"Mjolnir aerial finisher could not launch {target.name}: {exception}");
                suspension.Release();
                return null;
            }
        }

        /// <summary>
        /// Constant-speed smash: zero acceleration, with the cap equal to the starting speed.
        /// </summary>
        internal void Smash(float downwardSpeed)
        {
            Smash(downwardSpeed, 0f, downwardSpeed);
        }

        /// <summary>
        /// Switches to the downward phase. Ignored once released or already smashing. Speed is at
        /// least 1, and the cap is never below the starting speed, so a call of (5, 10, 3) starts
        /// at 5 and stays at 5.
        /// </summary>
        internal void Smash(float downwardSpeed, float acceleration,
            float maximumSpeed)
        {
            if (!running || smashing) return;
            smashing = true;
            smashBegan = Time.time;
            smashSpeed = Mathf.Max(1f, downwardSpeed);
            smashAcceleration = Mathf.Max(0f, acceleration);
            smashMaximumSpeed = Mathf.Max(smashSpeed, maximumSpeed);
        }

        /// <summary>
        /// Ends the hold from any phase. Clearing running first makes any later FixedUpdate return
        /// at once.
        /// </summary>
        internal void Release()
        {
            running = false;
            Restore();
            if (this != null && this) Destroy(this);
        }

        /// <summary>
        /// Validity is checked first, so a dead or drifted victim is marked lost. The smash branch
        /// skips the hang timeout, so a smash can outlast the hang.
        /// </summary>
        private void FixedUpdate()
        {
            if (!running) return;
            if (!IsStillValid()) { IsLost = true; Release(); return; }
            if (smashing) { DriveSmash(); return; }

            float elapsed = Time.time - began;
            // An expired hold releases without setting IsLost or HasLanded.
            if (AerialFinisherMath.SuspensionExpired(elapsed, hangSeconds))
            {
                Release(); return;
            }

            try
            {
                Vector3 victimPosition = victim.transform.position;
                FlightVector currentVelocity = ToCore(body.linearVelocity);
                FlightVector correction = ToCore(anchor - victimPosition);
                FlightVector velocity = AerialFinisherMath.SuspensionVelocity(
                    elapsed, Time.fixedDeltaTime, launchSpeed, riseSeconds,
                    hangSeconds, 2.4f,
                    ref currentVelocity, ref correction, CorrectionSpeed,
                    HorizontalDamping);
                body.linearVelocity = ToUnity(velocity);
                // Zeroing again every step keeps air control off for the whole hold, whatever else
                // writes to it.
                victim.m_airControl = 0f;
            }
            catch (Exception exception)
            {
                logger?.LogWarning($"Mjolnir aerial suspension failed: {exception}");
                IsLost = true; Release();
            }
        }

        /// <summary>
        /// Each step moves the downward speed toward its cap by acceleration times the step, and
        /// moves horizontal speed toward zero. With 0.02 s steps, speed 10, acceleration 50 and cap
        /// 30, the downward speed rises by 1 per step until it reaches 30.
        /// </summary>
        private void DriveSmash()
        {
            try
            {
                if (victim.IsOnGround() ||
                    Time.time - smashBegan >= SmashTimeoutSeconds)
                { landed = true; Release(); return; }

                Vector3 velocity = body.linearVelocity;
                smashSpeed = Mathf.MoveTowards(smashSpeed, smashMaximumSpeed,
                    smashAcceleration * Time.fixedDeltaTime);
                body.linearVelocity = new Vector3(
                    Mathf.MoveTowards(velocity.x, 0f, HorizontalDamping *
                        Time.fixedDeltaTime),
                    -smashSpeed,
                    Mathf.MoveTowards(velocity.z, 0f, HorizontalDamping *
                        Time.fixedDeltaTime));
                victim.m_airControl = 0f;
            }
            catch (Exception exception)
            {
                logger?.LogWarning($"Mjolnir aerial smash failed: {exception}");
                IsLost = true; Release();
            }
        }

        private bool IsStillValid()
        {
            if (victim == null || !victim || body == null || !body ||
                body.isKinematic) return false;
            try
            {
                if (victim.IsDead() || !victim.IsOwner() || victim.IsTeleporting() ||
                    victim.IsAttached() || victim.IsSwimming()) return false;
            }
            catch (Exception) { return false; }
            Vector3 delta = victim.transform.position - anchor;
            // Expected launch peak, taken as half of launch speed times rise time. For example,
            // launch 12 with rise 0.5 gives 3.
            float riseHeight = launchSpeed * riseSeconds * .5f;
            return !AerialFinisherMath.SuspensionAbandoned(
                new Vector3(delta.x, 0f, delta.z).magnitude, delta.y, riseHeight,
                AbandonDistance, VerticalAbandonMargin);
        }

        private void Restore()
        {
            if (restored) return;
            restored = true;
            try
            {
                if (victim != null && victim)
                    victim.m_airControl = originalAirControl;
            }
            catch (Exception exception)
            {
                logger?.LogWarning("Mjolnir aerial suspension could not restore air control: " +
                    exception);
            }
        }

        /// <summary>
        /// Covers disabling or destruction that does not come through Release, so air control is
        /// still restored.
        /// </summary>
        private void OnDisable() { running = false; Restore(); }
        private void OnDestroy() { running = false; Restore(); }

        private static FlightVector ToCore(Vector3 value) =>
            new FlightVector(value.x, value.y, value.z);

        private static Vector3 ToUnity(in FlightVector value) =>
            new Vector3(value.X, value.Y, value.Z);
    }
}
