/*
 * Flies a dropped Mjölnir to its owner's hand. Begin attaches this component to the drop, records
 * collider states, freezes the rigidbody, turns colliders off, starts the summon pose and effects,
 * and marks the drop as summoning. Each Update moves the item toward the animation driver's live
 * hand position. It steers the item in flight or blends it into the grip rotation near arrival,
 * and hovers at the catch distance until the driver is ready. It then snaps the item to the hand
 * and hands it over on the next frame. Cancel, catch and destroy all restore physics and clear the
 * summoning flag, with each step guarded separately.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Gameplay.Hammer;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Core.State;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay;

/// <summary>
/// Recalls a visible Mjölnir item to the caster's animated right hand. The item flies toward
/// the hand, blends into the grip rotation as it arrives, and is handed over once the
/// <see cref="MjolnirAnimationDriver"/> is ready to catch. If the summon is cancelled, every
/// suspended physics field and collider state is restored.
/// </summary>
internal sealed class MjolnirWorldItemSummon : MonoBehaviour
{
    private Player owner = null!;
    private ItemDrop drop = null!;
    private MjolnirConfig config = null!;
    private MjolnirAnimationDriver animationDriver = null!;
    private Func<ItemDrop, bool> caught = null!;
    private Rigidbody? body;
    private Collider[] colliders = Array.Empty<Collider>();
    private bool[] colliderEnabled = Array.Empty<bool>();
    private FlightOrientation flightOrientation = null!;
    private Vector3 originalLinearVelocity;
    private Vector3 originalAngularVelocity;
    private bool originalIsKinematic;
    private bool originalUseGravity;
    /// <summary>
    /// Together these make RestorePhysics a one-shot that runs only after a capture, so every
    /// cleanup path can call it without reapplying stale values.
    /// </summary>
    private bool physicsCaptured;
    private bool physicsRestored;
    private float age;
    /// <summary>
    /// Initial speed in units per second; Update moves it toward the current limit by at most
    /// acceleration times frame time.
    /// </summary>
    private float speed = 8f;
    private bool completed;
    /// <summary>
    /// catchBlending latches once the arrival estimate falls inside the blend window and is never
    /// reset. catchPoseArrived defers the handover to the frame after the snap.
    /// </summary>
    private bool catchBlending;
    private bool catchPoseArrived;
    private Quaternion catchBlendStartRotation;
    private float catchBlendWeight;

    internal static MjolnirWorldItemSummon Begin(
        Player owner,
        ItemDrop drop,
        MjolnirConfig config,
        MjolnirAnimationDriver animationDriver,
        Func<ItemDrop, bool> caught)
    {
        MjolnirWorldItemSummon recall = drop.gameObject.AddComponent<MjolnirWorldItemSummon>();
        recall.owner = owner;
        recall.drop = drop;
        recall.config = config;
        recall.flightOrientation = new FlightOrientation(config);
        recall.flightOrientation.BeginFlight();
        recall.animationDriver = animationDriver;
        recall.caught = caught;
        recall.body = drop.GetComponent<Rigidbody>();
        recall.colliders = drop.GetComponentsInChildren<Collider>(true);
        // Enabled flags are recorded before suspension, index for index with the colliders array,
        // so RestorePhysics puts each collider back as it was and leaves already-disabled ones
        // off.
        recall.colliderEnabled = new bool[recall.colliders.Length];
        for (int i = 0; i < recall.colliders.Length; i++)
        {
            recall.colliderEnabled[i] = recall.colliders[i] != null && recall.colliders[i].enabled;
        }

        // If any start-up step throws, CancelSummon undoes whatever was already suspended or
        // flagged, and the exception is rethrown so the drop is not left frozen.
        try
        {
            recall.CaptureAndSuspendPhysics();
            animationDriver.BeginSummon(drop.transform);
            Presentation.MjolnirEffects.CreateDramaticSummon(owner, drop.transform.position, config);
            MjolnirWorldDropRegistration registration = drop.GetComponent<MjolnirWorldDropRegistration>()
                ?? drop.gameObject.AddComponent<MjolnirWorldDropRegistration>();
            // A registration that already holds a drop is kept as is. A fresh one is initialized
            // here so it is registered before its state changes.
            if (registration.Drop == null) { registration.Initialize(drop); }
            registration.SetSummoning(true);
            MjolnirActiveRegistry.Current?.SetState(drop.m_itemData, MjolnirState.Recalling);
            Presentation.MjolnirEffects.AddSummonLightningTrail(drop.gameObject, config);
            return recall;
        }
        catch
        {
            recall.CancelSummon();
            throw;
        }
    }

    internal void CancelSummon()
    {
        // After a completed catch, physics were already restored during the handover, so only the
        // flag, trail and pose are cleared.
        if (!completed)
        {
            TryCleanup(RestorePhysics);
        }

        if (drop is not null && drop)
        {
            TryCleanup(() => drop.GetComponent<MjolnirWorldDropRegistration>()?.SetSummoning(false));
            TryCleanup(() => Presentation.MjolnirEffects.RemoveSummonLightningTrail(drop.gameObject));
        }
        TryCleanup(() => animationDriver?.CancelPose());
        // Destroying the component also runs OnDestroy, which repeats these steps; RestorePhysics
        // tolerates the repeat through its guard flags.
        Destroy(this);
    }

    private void Update()
    {
        age += Time.deltaTime;
        // The Unity null check also catches a destroyed player. The timeout counts seconds since
        // the summon began, whatever the distance.
        if (owner is null || !owner || owner.IsDead() || owner.IsTeleporting()
            || age >= config.RecallTimeout.Value)
        {
            CancelSummon();
            return;
        }

        Vector3 targetHand = animationDriver.HandPosition;
        Vector3 toHand = targetHand - drop.transform.position;
        float distance = toHand.magnitude;

        // Set by the previous frame's snap, so the handover always happens one frame after the
        // item reaches the hand.
        if (catchPoseArrived)
        {
            // Hold the grip pose at the hand and hand the item over.
            drop.transform.SetPositionAndRotation(targetHand, animationDriver.HandRotation);
            CompleteCatch();
            return;
        }

        // The recall profile and the catch speed limit are recomputed from the current distance
        // every frame. The limit receives the profile's maximum as its long-distance ceiling and
        // 10 as the minimum approach speed.
        RecallProfile profile = AbilityMath.AdaptiveRecall(
            distance,
            config.RecallBaseAcceleration.Value,
            config.RecallLongDistanceAcceleration.Value,
            config.RecallBaseMaximumSpeed.Value,
            config.RecallLongDistanceMaximumSpeed.Value,
            config.RecallLongDistanceThreshold.Value,
            config.RecallExtremeDistanceThreshold.Value);
        float maximumSpeed = AbilityMath.CatchSpeedLimit(distance, config.RecallCatchDecelerationDistance.Value,
            minimumCatchSpeed: 10f, currentMaximumSpeed: profile.MaximumSpeed);
        // Speed changes by at most acceleration times delta per frame, up or down. With
        // acceleration 40 and a 0.02 s frame, it moves at most 0.8 toward the limit.
        speed = Mathf.MoveTowards(speed, maximumSpeed,
            profile.Acceleration * Time.deltaTime);
        // A zero vector avoids dividing by zero at the hand. This velocity only feeds flight
        // steering; the position is moved separately below.
        Vector3 velocity = distance > 0.0001f ? (toHand / distance) * speed : Vector3.zero;

        // Begin blending into the grip rotation before the position arrives, so the hammer
        // already holds the grip pose when it reaches the hand.
        float catchBlendSeconds = config.RecallCatchBlendSeconds.Value;
        // Time to arrival at the current speed, with speed floored at 0.01. For example, 3 units
        // at 12 per second gives 0.25 s, which starts the blend when the window is at least 0.25
        // s.
        float arrivalEstimate = distance / Mathf.Max(0.01f, speed);
        if (!catchBlending && arrivalEstimate <= catchBlendSeconds)
        {
            catchBlending = true;
            catchBlendStartRotation = drop.transform.rotation;
            catchBlendWeight = 0f;
        }

        // The item moves by transform while its body is kinematic, and MoveTowards never
        // overshoots the hand.
        drop.transform.position = Vector3.MoveTowards(
            drop.transform.position,
            targetHand,
            speed * Time.deltaTime);

        if (catchBlending)
        {
            // The target grip rotation is read live each frame; the blend weight never decreases.
            float blendProgress = 1f - Mathf.Clamp01(arrivalEstimate / catchBlendSeconds);
            // Max keeps the weight from falling back if speed drops and the arrival estimate
            // grows.
            catchBlendWeight = Mathf.Max(catchBlendWeight, blendProgress);
            // Cubic ease-out: a 0.3 s window with a 0.15 s estimate gives progress 0.5, so the
            // blend is 1 − 0.5³ = 0.875.
            float blend = 1f - Mathf.Pow(1f - catchBlendWeight, 3f);
            drop.transform.rotation = Quaternion.Slerp(
                catchBlendStartRotation,
                animationDriver.HandRotation,
                blend);
        }
        else
        {
            drop.transform.rotation = flightOrientation.Steer(
                drop.transform.rotation,
                velocity,
                Time.deltaTime);
        }

        // Distance is measured again after the move, so the catch check sees where the item ended
        // up this frame.
        toHand = targetHand - drop.transform.position;
        distance = toHand.magnitude;
        if (distance <= config.RecallCatchDistance.Value)
        {
            if (!animationDriver.CatchReady)
            {
                // The hand is not ready to catch yet: hover at the catch distance while
                // holding the grip rotation.
                Vector3 holdDir = distance > 0.0001f ? toHand / distance : owner.transform.forward;
                drop.transform.SetPositionAndRotation(
                    targetHand - holdDir * config.RecallCatchDistance.Value,
                    animationDriver.HandRotation);
                // Forcing the weight to 1 keeps any later blend frames at the full grip rotation.
                catchBlendWeight = 1f;
                return;
            }

            // Arrive exactly at the hand with the grip rotation applied; the catch
            // completes on the next frame.
            drop.transform.SetPositionAndRotation(targetHand, animationDriver.HandRotation);
            catchBlendWeight = 1f;
            catchPoseArrived = true;
        }
    }

    private void CompleteCatch()
    {
        try
        {
            // Physics are restored and the trail removed before the handover callback runs.
            RestorePhysics();
            TryCleanup(() => Presentation.MjolnirEffects.RemoveSummonLightningTrail(drop.gameObject));
            // The callback decides whether the catch succeeded. Only on success does the driver
            // start its catch pose; otherwise the finally block clears the flag and the pose.
            completed = caught(drop);
            if (completed)
            {
                TryCleanup(() => animationDriver.BeginCatch());
            }
        }
        finally
        {
            // The finally block also runs if RestorePhysics or the callback throws. completed then
            // stays false, so the summoning flag and pose are still cleared.
            if (!completed)
            {
                TryCleanup(() => drop.GetComponent<MjolnirWorldDropRegistration>()?.SetSummoning(false));
                TryCleanup(() => animationDriver.CancelPose());
            }
            Destroy(this);
        }
    }

    private void CaptureAndSuspendPhysics()
    {
        // A second capture would overwrite the saved values with the already-suspended ones.
        if (physicsCaptured) { return; }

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
            // Velocities are zeroed only while the body is still dynamic, before it is switched to
            // kinematic.
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            body.isKinematic = true;
            body.useGravity = false;
        }
        foreach (Collider collider in colliders)
        {
            if (collider != null) { collider.enabled = false; }
        }
    }

    private void RestorePhysics()
    {
        if (!physicsCaptured || physicsRestored) { return; }

        for (int i = 0; i < colliders.Length; i++)
        {
            if (colliders[i] != null) { colliders[i].enabled = colliderEnabled[i]; }
        }
        if (body != null)
        {
            body.isKinematic = originalIsKinematic;
            body.useGravity = originalUseGravity;
            // Saved velocities are reapplied only to a body that was dynamic, so the item resumes
            // the motion it had before the summon.
            if (!originalIsKinematic)
            {
                body.linearVelocity = originalLinearVelocity;
                body.angularVelocity = originalAngularVelocity;
            }
        }
        physicsRestored = true;
    }

    private void OnDestroy()
    {
        // When the component is destroyed without a completed catch, for example together with its
        // GameObject, the summon is undone here as well.
        if (!completed)
        {
            if (drop is not null && drop)
            {
                TryCleanup(() => drop.GetComponent<MjolnirWorldDropRegistration>()?.SetSummoning(false));
            }
            TryCleanup(RestorePhysics);
            TryCleanup(() => animationDriver?.CancelPose());
        }
        if (drop is not null && drop)
        {
            TryCleanup(() => Presentation.MjolnirEffects.RemoveSummonLightningTrail(drop.gameObject));
        }
    }

    /// <summary>
    /// Swallows any exception so each cleanup step runs regardless of the others.
    /// </summary>
    private static void TryCleanup(Action cleanup)
    {
        try
        {
            cleanup();
        }
        catch
        {
        }
    }
}
