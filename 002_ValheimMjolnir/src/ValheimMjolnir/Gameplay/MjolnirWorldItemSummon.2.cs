/*
 * Moves a dropped item toward its owner's hand each frame. Begin attaches this component to the
 * item, makes its rigidbody kinematic, disables its colliders, and starts the summon pose,
 * effects, registration flag and registry state. Update speeds the item along the line to the hand
 * using a distance-based profile. Once the estimated arrival time falls inside the blend window,
 * it stops steering the flight and instead slerps toward the hand rotation. It holds the item just
 * short of the hand until the animation driver reports CatchReady. After the item lands on the
 * hand, the next frame calls CompleteCatch, which restores physics and passes the item to the
 * caught callback. A timeout, owner death or teleport, or an exception in Begin all go through
 * CancelSummon. OnDestroy repeats any cleanup still owed, and each cleanup step is wrapped so one
 * failure cannot skip the rest.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay.Hammer;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay;

/// <summary>
/// Drives a natural, vanilla-style world item through its summon flight while retaining
/// the item's simulation owner, transform, and networking.
/// </summary>
internal sealed class MjolnirWorldItemSummon : MonoBehaviour
{
    private Player owner;
    private ItemDrop drop;
    private MjolnirConfig config;
    private MjolnirAnimationDriver animationDriver;
    /// <summary>
    /// Parallel arrays: colliderEnabled[i] records whether colliders[i] was enabled when the summon
    /// began, so RestorePhysics can put each collider back to its own prior state.
    /// </summary>
    private Collider[] colliders = Array.Empty<Collider>();
    private bool[] colliderEnabled = Array.Empty<bool>();
    private Rigidbody body;
    private FlightOrientation flightOrientation;
    private Func<ItemDrop, bool> caught;
    /// <summary>
    /// Current flight speed in units per second; Update moves it toward a target each frame rather
    /// than jumping, so the item starts from this value.
    /// </summary>
    private float speed = 8f;
    private Vector3 originalLinearVelocity;
    private Vector3 originalAngularVelocity;
    private bool originalIsKinematic;
    private bool originalUseGravity;
    /// <summary>
    /// These two flags make RestorePhysics write saved values only after they were recorded and
    /// only once, although CancelSummon, CompleteCatch and OnDestroy can all call it.
    /// </summary>
    private bool physicsCaptured;
    private bool physicsRestored;
    private float age;
    /// <summary>
    /// Set only when the caught callback returns true; while false, CancelSummon and OnDestroy
    /// treat the summon as unfinished and undo its state.
    /// </summary>
    private bool completed;
    private bool catchBlending;
    /// <summary>
    /// Set on the frame the item snaps onto the hand; the following Update finishes the catch
    /// instead of flying.
    /// </summary>
    private bool catchPoseArrived;
    private Quaternion catchBlendStartRotation;
    private float catchBlendWeight;

    internal static MjolnirWorldItemSummon Begin(Player owner, ItemDrop drop, MjolnirConfig config,
        MjolnirAnimationDriver animationDriver, Func<ItemDrop, bool> caught)
    {
        // The component lives on the item's own GameObject, so it is destroyed along with the
        // item.
        MjolnirWorldItemSummon summon = drop.gameObject.AddComponent<MjolnirWorldItemSummon>();
        summon.owner = owner;
        summon.drop = drop;
        summon.config = config;
        summon.flightOrientation = new FlightOrientation(config);
        summon.flightOrientation.BeginFlight();
        summon.animationDriver = animationDriver;
        summon.caught = caught;
        summon.body = drop.GetComponent<Rigidbody>();
        summon.colliders = drop.GetComponentsInChildren<Collider>(true);
        // Enabled flags are recorded here, before CaptureAndSuspendPhysics disables every
        // collider; reading them afterwards would see all of them off.
        summon.colliderEnabled = new bool[summon.colliders.Length];
        for (int i = 0; i < summon.colliders.Length; i++)
            summon.colliderEnabled[i] = summon.colliders[i] != null && summon.colliders[i].enabled;

        // If any setup step throws, CancelSummon restores physics, removes partial effects and
        // destroys the component before the exception is rethrown to the caller.
        try
        {
            summon.CaptureAndSuspendPhysics();
            animationDriver.BeginSummon(drop.transform);
            MjolnirEffects.CreateDramaticSummon(owner, drop.transform.position, config);
            MjolnirWorldDropRegistration registration = drop.GetComponent<MjolnirWorldDropRegistration>()
                ?? drop.gameObject.AddComponent<MjolnirWorldDropRegistration>();
            // An existing registration is reused, and Initialize runs only when it has no Drop
            // yet.
            if (registration.Drop == null) registration.Initialize(drop);
            registration.SetSummoning(true);
            MjolnirActiveRegistry.Current?.SetState(drop.m_itemData,
                ValheimMjolnir.Core.State.MjolnirState.Summoning);
            MjolnirEffects.AddSummonLightningTrail(drop.gameObject, config);
            return summon;
        }
        catch
        {
            summon.CancelSummon();
            throw;
        }
    }

    internal void CancelSummon()
    {
        // Physics is restored only for an unfinished summon; after a successful catch,
        // CompleteCatch has already restored it.
        if (!completed)
        {
            TryCleanup(RestorePhysics);
        }
        // The second check uses Unity's overloaded bool to also skip a drop whose object has been
        // destroyed.
        if (drop != null && drop)
        {
            TryCleanup(() => drop.GetComponent<MjolnirWorldDropRegistration>()?.SetSummoning(false));
            TryCleanup(() => MjolnirEffects.RemoveSummonLightningTrail(drop.gameObject));
        }
        TryCleanup(() => animationDriver?.CancelPose());
        // Destroying the component triggers OnDestroy, which runs its own cleanup pass;
        // RestorePhysics skips the repeat through physicsRestored.
        Destroy(this);
    }

    private void Update()
    {
        age += Time.deltaTime;
        // age accumulates deltaTime, so RecallTimeout is compared in seconds of flight.
        if (owner == null || !owner || owner.IsDead() || owner.IsTeleporting() || age >= config.RecallTimeout.Value)
        {
            CancelSummon();
            return;
        }

        Vector3 handPosition = animationDriver.HandPosition;
        Vector3 toHand = handPosition - drop.transform.position;
        float distance = toHand.magnitude;
        if (catchPoseArrived)
        {
            // Keep the item exactly on the hand while the catch completes.
            drop.transform.SetPositionAndRotation(handPosition, animationDriver.HandRotation);
            CompleteCatch();
            return;
        }

        // AdaptiveRecall returns the acceleration and maximum speed for this distance;
        // CatchSpeedLimit then derives the target speed from the distance, the catch deceleration
        // distance and that maximum.
        RecallProfile profile = AbilityMath.AdaptiveRecall(distance,
            config.RecallBaseAcceleration.Value, config.RecallLongDistanceAcceleration.Value,
            config.RecallBaseMaximumSpeed.Value, config.RecallLongDistanceMaximumSpeed.Value,
            config.RecallLongDistanceThreshold.Value, config.RecallExtremeDistanceThreshold.Value);
        float desiredSpeed = AbilityMath.CatchSpeedLimit(distance, config.RecallCatchDecelerationDistance.Value,
            10f, profile.MaximumSpeed);
        // Speed changes by at most Acceleration × deltaTime per frame, e.g. acceleration 40 at 60
        // fps changes it by about 0.67.
        speed = Mathf.MoveTowards(speed, desiredSpeed, profile.Acceleration * Time.deltaTime);

        // Guards against dividing by a near-zero distance; this velocity only feeds flight
        // steering, not the position update.
        Vector3 flightVelocity = distance > 0.0001f ? (toHand / distance) * speed : Vector3.zero;
        // Estimated seconds to the hand, e.g. distance 3 at speed 12 gives 0.25; the Max(0.01)
        // floor prevents division by zero. With a 0.3 s blend window, blending starts here.
        float estimatedCatchSeconds = distance / Mathf.Max(0.01f, speed);
        if (!catchBlending && estimatedCatchSeconds <= config.RecallCatchBlendSeconds.Value)
        {
            catchBlending = true;
            // The rotation at the moment blending starts is the fixed slerp origin for the rest of
            // the flight.
            catchBlendStartRotation = drop.transform.rotation;
            catchBlendWeight = 0f;
        }

        // MoveTowards never overshoots, so the item stops exactly at the hand if the step exceeds
        // the remaining distance.
        drop.transform.position = Vector3.MoveTowards(drop.transform.position, handPosition,
            speed * Time.deltaTime);

        if (catchBlending)
        {
            float timeWeight = 1f - Mathf.Clamp01(estimatedCatchSeconds
                / config.RecallCatchBlendSeconds.Value);
            // The weight rises as the estimate shrinks, e.g. 0.15 s left of a 0.3 s window gives
            // 0.5, which eases to 0.875. Max keeps the weight from falling back if speed drops and
            // the estimate grows.
            catchBlendWeight = Mathf.Max(catchBlendWeight, timeWeight);
            // Ease-out cubic blend gives a soft takeover near the hand.
            float easedWeight = 1f - Mathf.Pow(1f - catchBlendWeight, 3f);
            drop.transform.rotation = Quaternion.Slerp(catchBlendStartRotation,
                animationDriver.HandRotation, easedWeight);
        }
        else
        {
            drop.transform.rotation = flightOrientation.Steer(drop.transform.rotation, flightVelocity, Time.deltaTime);
        }

        // Distance is recomputed after the move so the catch check uses this frame's new position.
        toHand = handPosition - drop.transform.position;
        distance = toHand.magnitude;
        if (distance > config.RecallCatchDistance.Value) return;

        if (!animationDriver.CatchReady)
        {
            // Kinematic physical boundary: the hammer may never cross the character.
            Vector3 direction = distance > 0.0001f ? toHand / distance : owner.transform.forward;
            // While the pose is not ready, the item is parked at RecallCatchDistance from the hand
            // along its approach direction. If it sits on the hand, the owner's forward vector
            // supplies the direction instead.
            drop.transform.SetPositionAndRotation(handPosition - direction * config.RecallCatchDistance.Value,
                animationDriver.HandRotation);
            catchBlendWeight = 1f;
            return;
        }

        // Snapping here and finishing on the next frame lets the hand pose be applied before
        // CompleteCatch runs.
        drop.transform.SetPositionAndRotation(handPosition, animationDriver.HandRotation);
        catchBlendWeight = 1f;
        catchPoseArrived = true;
    }

    private void CompleteCatch()
    {
        try
        {
            RestorePhysics();
            TryCleanup(() => MjolnirEffects.RemoveSummonLightningTrail(drop.gameObject));
            // The callback's result decides ownership. True starts the catch animation. False, or
            // an exception from the callback, leaves completed false, so the finally block clears
            // the summoning flag and pose; any exception then propagates out of Update.
            completed = caught(drop);
            if (completed) TryCleanup(() => animationDriver.BeginCatch());
        }
        finally
        {
            // Cleanup must not depend on the catch callback having succeeded.
            if (!completed)
            {
                TryCleanup(() => drop.GetComponent<MjolnirWorldDropRegistration>()?.SetSummoning(false));
                TryCleanup(() => animationDriver.CancelPose());
            }
            Destroy(this);
        }
    }

    /// <summary>
    /// Records rigidbody state once, then makes the body kinematic without gravity and disables all
    /// colliders, so the item moves only through transform writes.
    /// </summary>
    private void CaptureAndSuspendPhysics()
    {
        if (physicsCaptured) return;
        if (body != null)
        {
            originalIsKinematic = body.isKinematic;
            originalUseGravity = body.useGravity;
            originalLinearVelocity = body.linearVelocity;
            originalAngularVelocity = body.angularVelocity;
        }
        physicsCaptured = true;
        if (body != null)
        {
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            body.isKinematic = true;
            body.useGravity = false;
        }
        foreach (Collider collider in colliders)
            if (collider != null) collider.enabled = false;
    }

    /// <summary>
    /// Velocities are restored only for a body that was originally non-kinematic, mirroring the
    /// zeroing done at capture.
    /// </summary>
    private void RestorePhysics()
    {
        if (!physicsCaptured || physicsRestored) return;
        for (int i = 0; i < colliders.Length; i++)
            if (colliders[i] != null) colliders[i].enabled = colliderEnabled[i];
        if (body != null)
        {
            body.isKinematic = originalIsKinematic;
            body.useGravity = originalUseGravity;
            if (!originalIsKinematic)
            {
                body.linearVelocity = originalLinearVelocity;
                body.angularVelocity = originalAngularVelocity;
            }
        }
        physicsRestored = true;
    }

    /// <summary>
    /// Covers destruction by any path, including the item being destroyed mid-flight. Trail removal
    /// runs even after a successful catch.
    /// </summary>
    private void OnDestroy()
    {
        if (!completed)
        {
            if (drop != null && drop)
            {
                TryCleanup(() => drop.GetComponent<MjolnirWorldDropRegistration>()?.SetSummoning(false));
            }
            TryCleanup(RestorePhysics);
            TryCleanup(() => animationDriver?.CancelPose());
        }
        if (drop != null && drop)
        {
            TryCleanup(() => MjolnirEffects.RemoveSummonLightningTrail(drop.gameObject));
        }
    }

    /// <summary>
    /// Swallows any exception so each cleanup step runs independently of the others.
    /// </summary>
    private static void TryCleanup(Action cleanup)
    {
        try { cleanup(); }
        catch { }
    }
}
