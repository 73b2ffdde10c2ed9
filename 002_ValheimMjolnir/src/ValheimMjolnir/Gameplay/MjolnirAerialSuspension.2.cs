/*
 * Lifts a creature off the ground, holds it in the air and then slams it down, as a component
 * added to the creature by Begin. Begin saves and zeroes the creature's air control and launches
 * it with ForceJump. Each FixedUpdate first checks that the hold is still valid. Until Smash is
 * called, it sets the rigidbody velocity from AerialFinisherMath.SuspensionVelocity relative to
 * the launch anchor. After Smash, DriveSmash forces a downward speed until the creature touches
 * ground or times out. Every exit goes through Release, which clears running, restores the saved
 * air control and destroys the component.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Gameplay
{
    /// <summary>
    /// Holds a struck creature in the air for the aerial finisher: launches it, keeps it hanging
    /// near its anchor, and drives the downward smash until it lands.
    /// </summary>
    internal sealed class MjolnirAerialSuspension : MonoBehaviour
    {
        /// <summary>
        /// Passed with VerticalAbandonMargin to AerialFinisherMath.SuspensionAbandoned in
        /// IsStillValid, which decides whether drift from the anchor ends the hold.
        /// </summary>
        private const float AbandonDistance = 30f;
        private const float VerticalAbandonMargin = 15f;
        /// <summary>
        /// Caps the smash phase, measured from smashBegan, so a creature that never reports ground
        /// contact is still released.
        /// </summary>
        private const float SmashTimeoutSeconds = 2.5f;
        /// <summary>
        /// Largest horizontal speed Begin passes to ForceJump, whatever hint the caller gives.
        /// </summary>
        private const float LaunchHorizontalLimit = 1.6f;
        private const float CorrectionSpeed = 2.2f;
        /// <summary>
        /// Used in the suspension math and as a per-second rate in DriveSmash: at a 0.02 s fixed
        /// step, horizontal speed moves 0.18 toward zero per step.
        /// </summary>
        private const float HorizontalDamping = 9f;

        private ManualLogSource logger;
        private Character victim;
        private Rigidbody body;
        private Vector3 anchor;
        /// <summary>
        /// Captured in Begin and written back by Restore.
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
        /// Makes Restore run once, although Release, OnDisable and OnDestroy all call it.
        /// </summary>
        private bool restored;
        private bool landed;

        internal bool IsHolding => running && !landed;

        /// <summary>
        /// Set only when validity fails or an exception occurs, not on normal hang expiry or
        /// landing, so callers can tell a lost hold from a finished one.
        /// </summary>
        internal bool IsLost { get; private set; }

        /// <summary>
        /// Also true when the smash timed out without ground contact.
        /// </summary>
        internal bool HasLanded => landed;

        internal bool IsSmashing => smashing;

        /// <summary>
        /// Example: hang 3 s, began at 10 s, now 11.2 s gives 1.8; past the hang it stays at 0.
        /// </summary>
        internal float RemainingHang => Mathf.Max(0f, hangSeconds - (Time.time - began));

        internal static MjolnirAerialSuspension For(Character candidate)
        {
            if (candidate == null) return null;

            MjolnirAerialSuspension suspension = candidate.GetComponent<MjolnirAerialSuspension>();
            // A component that Release has already stopped but Unity has not yet destroyed counts
            // as absent.
            if (suspension == null || !suspension.running) return null;
            return suspension;
        }

        internal static bool CanSuspend(Character candidate, float maximumMass, bool allowBosses)
        {
            // The For check refuses a creature that is already held.
            if (candidate == null || candidate.IsDead() || For(candidate) != null) return false;

            try
            {
                // Creatures this client does not own, or that are busy with another movement
                // state, and players are refused.
                if (!candidate.IsOwner() || candidate.IsTeleporting() || candidate.IsAttached() || candidate.IsFlying() || candidate.IsSwimming() || candidate.IsPlayer())
                    return false;

                if (candidate.IsBoss() && !allowBosses) return false;

                // Creatures with no movement speed are refused.
                if (candidate.m_speed <= 0.01f) return false;

                Rigidbody candidateBody = candidate.GetComponent<Rigidbody>();
                // A kinematic body ignores velocity, so it cannot be launched.
                if (candidateBody == null || candidateBody.isKinematic) return false;

                // The limit is floored at 1, so a zero or negative maximumMass still admits mass
                // up to 1.
                return candidate.GetMass() <= Mathf.Max(1f, maximumMass);
            }
            catch (Exception)
            {
                // Any exception from the game's checks counts as "cannot suspend".
                return false;
            }
        }

        /// <summary>
        /// The target is used without a null check, so callers pass a creature that passed
        /// CanSuspend. Returns null when there is no rigidbody or the launch throws.
        /// </summary>
        internal static MjolnirAerialSuspension Begin(Character target, float launch, float rise, float hang, Vector3 horizontalHint, ManualLogSource log)
        {
            Rigidbody targetBody = target.GetComponent<Rigidbody>();
            if (targetBody == null) return null;

            MjolnirAerialSuspension suspension = target.gameObject.AddComponent<MjolnirAerialSuspension>();
            suspension.logger = log;
            suspension.victim = target;
            suspension.body = targetBody;
            // Anchor is the launch position. Both the correction offset and the abandon drift are
            // measured from it.
            suspension.anchor = target.transform.position;
            suspension.launchSpeed = Mathf.Max(0f, launch);
            suspension.riseSeconds = Mathf.Max(0.05f, rise);
            // Hang always outlasts rise by at least 0.2 s: rise 0.5 and hang 0.1 give a hang of
            // 0.7.
            suspension.hangSeconds = Mathf.Max(suspension.riseSeconds + 0.2f, hang);
            suspension.began = Time.time;
            suspension.running = true;

            try
            {
                suspension.originalAirControl = target.m_airControl;
                // FixedUpdate zeroes air control again every step so the creature cannot steer out
                // of the hold.
                target.m_airControl = 0f;
                // Only the flat part of the hint counts: (3, 5, 4) flattens to (3, 0, 4), length
                // 5, and is clamped to (0.96, 0, 1.28).
                Vector3 horizontal = Vector3.ClampMagnitude(new Vector3(horizontalHint.x, 0f, horizontalHint.z), LaunchHorizontalLimit);
                target.ForceJump(new Vector3(horizontal.x, suspension.launchSpeed, horizontal.z), false);
            }
            catch (Exception e)
            {
                log.LogWarning($"Mjolnir aerial finisher could not launch {target.name}: {e}");
                suspension.Release();
                return null;
            }

            return suspension;
        }

        /// <summary>
        /// Constant speed: no acceleration, and the cap equals the start speed.
        /// </summary>
        internal void Smash(float downwardSpeed)
        {
            Smash(downwardSpeed, 0f, downwardSpeed);
        }

        internal void Smash(float downwardSpeed, float acceleration, float maximumSpeed)
        {
            // Only the first Smash on a running hold takes effect.
            if (!running || smashing) return;

            smashing = true;
            smashBegan = Time.time;
            smashSpeed = Mathf.Max(1f, downwardSpeed);
            smashAcceleration = Mathf.Max(0f, acceleration);
            // Example Smash(12, 30, 20): the speed starts at 12 and gains 0.6 per 0.02 s step
            // until it reaches 20.
            smashMaximumSpeed = Mathf.Max(smashSpeed, maximumSpeed);
        }

        internal void Release()
        {
            running = false;
            Restore();
            // Unity's overloaded null check skips Destroy when the component is already destroyed.
            if (this != null)
            {
                Destroy(this);
            }
        }

        /// <summary>
        /// Order matters: validity first, then the smash, then expiry. While smashing, the hang
        /// timer no longer applies; only landing or the smash timeout ends it.
        /// </summary>
        private void FixedUpdate()
        {
            if (!running) return;

            if (!IsStillValid())
            {
                IsLost = true;
                Release();
                return;
            }

            if (smashing)
            {
                DriveSmash();
                return;
            }

            float age = Time.time - began;
            if (AerialFinisherMath.SuspensionExpired(age, hangSeconds))
            {
                Release();
                return;
            }

            try
            {
                Vector3 position = victim.transform.position;
                FlightVector velocity = ToCore(body.linearVelocity);
                FlightVector offset = ToCore(anchor - position);
                // The updated velocity and offset passed by ref are not read afterwards; only the
                // returned vector is applied.
                FlightVector next = AerialFinisherMath.SuspensionVelocity(age, Time.fixedDeltaTime, launchSpeed, riseSeconds, hangSeconds, 2.4f,
                    ref velocity, ref offset, CorrectionSpeed, HorizontalDamping);
                body.linearVelocity = ToUnity(in next);
                victim.m_airControl = 0f;
            }
            catch (Exception e)
            {
                logger?.LogWarning($"Mjolnir aerial suspension failed: {e}");
                IsLost = true;
                Release();
            }
        }

        private void DriveSmash()
        {
            try
            {
                // A timeout is also reported as landed.
                if (victim.IsOnGround() || Time.time - smashBegan >= SmashTimeoutSeconds)
                {
                    landed = true;
                    Release();
                    return;
                }

                Vector3 velocity = body.linearVelocity;
                smashSpeed = Mathf.MoveTowards(smashSpeed, smashMaximumSpeed, smashAcceleration * Time.fixedDeltaTime);
                // The vertical speed is replaced outright each step, while horizontal speed only
                // decays.
                body.linearVelocity = new Vector3(
                    Mathf.MoveTowards(velocity.x, 0f, HorizontalDamping * Time.fixedDeltaTime),
                    -smashSpeed,
                    Mathf.MoveTowards(velocity.z, 0f, HorizontalDamping * Time.fixedDeltaTime));
                victim.m_airControl = 0f;
            }
            catch (Exception e)
            {
                logger?.LogWarning($"Mjolnir aerial smash failed: {e}");
                IsLost = true;
                Release();
            }
        }

        private bool IsStillValid()
        {
            // Lost references or a kinematic body end the hold at once.
            if (victim == null || body == null || body.isKinematic) return false;

            try
            {
                if (victim.IsDead() || !victim.IsOwner() || victim.IsTeleporting() || victim.IsAttached() || victim.IsSwimming())
                    return false;
            }
            catch (Exception)
            {
                return false;
            }

            Vector3 drift = victim.transform.position - anchor;
            // Example: launch speed 10 and rise 0.8 s pass an expected rise of 4 to the abandon
            // check.
            float expectedRise = launchSpeed * riseSeconds * 0.5f;
            return !AerialFinisherMath.SuspensionAbandoned(new Vector3(drift.x, 0f, drift.z).magnitude, drift.y, expectedRise, AbandonDistance, VerticalAbandonMargin);
        }

        private void Restore()
        {
            if (restored) return;

            restored = true;
            try
            {
                if (victim != null)
                {
                    victim.m_airControl = originalAirControl;
                }
            }
            catch (Exception e)
            {
                logger?.LogWarning($"Mjolnir aerial suspension could not restore air control: {e}");
            }
        }

        /// <summary>
        /// With running cleared, FixedUpdate does nothing even if the component is re-enabled.
        /// </summary>
        private void OnDisable()
        {
            running = false;
            Restore();
        }

        private void OnDestroy()
        {
            running = false;
            Restore();
        }

        /// <summary>
        /// Converts between Unity vectors and the FlightVector type used by AerialFinisherMath.
        /// </summary>
        private static FlightVector ToCore(Vector3 value)
        {
            return new FlightVector(value.x, value.y, value.z);
        }

        private static Vector3 ToUnity(in FlightVector value)
        {
            return new Vector3(value.X, value.Y, value.Z);
        }
    }
}
