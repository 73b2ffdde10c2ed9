/*
 * Drives a player's rigidbody toward a fixed anchor point for a limited time, one fixed step at a
 * time. Begin attaches a single component to the player, or reuses the one already there. It
 * records the anchor, speed, duration and a wall-clock deadline, and publishes the pull as the one
 * active pull that For hands out. The class has no update method of its own, so callers step it
 * with Simulate. Each step checks validity, writes a velocity from an eased speed, updates the
 * flight pose and counts blocked steps. Finish or StopImmediately clear the running flag and the
 * static slot and blend the arm down; disabling or destroying the component stops it too.
 */
using System;
using BepInEx.Logging;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Items;
using ValheimMjolnir.Presentation;

namespace ValheimMjolnir.Gameplay;

/// <summary>
/// Moves the thrower toward Mjolnir's landing point during Stormguard Leap.
/// Applies the eased velocity toward the anchor, drives the closing pose, and
/// ends the pull on arrival, overshoot, timeout or a blocked path.
/// </summary>
internal sealed class MjolnirLeapPull : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Distance from the anchor at which the pull counts as arrived. It is compared squared, so 1.6
    /// becomes 2.56 against toAnchor.sqrMagnitude.
    /// </summary>
    private const float ArrivalRadius = 1.6f;
    /// <summary>
    /// Number of consecutive under-travelling steps, counted after the reach phase, that ends the
    /// pull. TrackObstruction resets the count on any step that moves far enough.
    /// </summary>
    private const int BlockedStepLimit = 3;
    /// <summary>
    /// A step counts as blocked when actual travel is below this fraction of speed × dt. For
    /// example, at speed 20 and dt 0.02 the expected travel is 0.4, so anything under 0.12 counts.
    /// </summary>
    private const float BlockedTravelFraction = 0.3f;
    /// <summary>
    /// Added to pullSeconds to form the wall-clock deadline in IsStillValid. It backs up the
    /// elapsed check in Simulate, which only advances on steps that actually run.
    /// </summary>
    private const float DeadlineGraceSeconds = 0.5f;
    /// <summary>How long the arm takes to come back down once the flight ends.</summary>
    private const float PoseBlendOutSeconds = 0.28f;
    /// <summary>
    /// The one pull that For will hand out. Begin overwrites it, while Finish and StopImmediately
    /// clear it only if it still points at their own instance, so stopping an older pull never
    /// clears a newer one.
    /// </summary>
    private static MjolnirLeapPull? active;

    private ManualLogSource? logger;
    private Player? player;
    private ItemDrop.ItemData? token;
    private UnityEngine.Rigidbody? body;
    private MjolnirAnimationDriver? animation;
    private UnityEngine.Vector3 anchor;
    /// <summary>
    /// Direction at launch. It is the fallback heading when very close to the anchor, and the
    /// reference for overshoot detection through a non-positive dot product.
    /// </summary>
    private UnityEngine.Vector3 launchDirection;
    private UnityEngine.Vector3 previousPosition;
    private float pullSpeed;
    private float pullSeconds;
    private float elapsed;
    private float deadline;
    private int blockedSteps;
    private bool running;

    /// <summary>
    /// Whether this pull is running and has a body it may move.
    /// </summary>
    internal bool OwnsMotion
        => this.running && this.body != null && !this.body!.isKinematic;

    /// <summary>
    /// Whether there is no movable body to drive.
    /// </summary>
    internal bool MotionBodyUnavailable
        => this.body == null || this.body!.isKinematic;

    /// <summary>
    /// Returns the active pull only when it belongs to candidate, its component is still alive (the
    /// Unity bool check), and it is running. Otherwise it returns null, including for a null
    /// candidate.
    /// </summary>
    internal static MjolnirLeapPull For(Player candidate)
    {
        MjolnirLeapPull? pull = active;
        if (pull == null
            || !pull
            || candidate == null
            || pull.player != candidate) {
            return null;
        }

        if (!pull.running) {
            return null;
        }

        return pull;
    }

    internal static MjolnirLeapPull Begin(
        Player owner,
        ItemDrop.ItemData held,
        UnityEngine.Vector3 anchorPoint,
        float speed,
        float seconds,
        MjolnirAnimationDriver? driver,
        ManualLogSource log)
    {
        // Keeps at most one component per player. An existing one is stopped first, which lowers
        // its arm and clears the static slot, and then all of its state is overwritten below.
        MjolnirLeapPull pull = owner.GetComponent<MjolnirLeapPull>();
        if (pull == null) {
            pull = owner.gameObject.AddComponent<MjolnirLeapPull>();
        }
        else {
            // Refresh in place rather than stacking a second component.
            pull.StopImmediately();
        }

        pull.logger = log;
        pull.player = owner;
        pull.token = held;
        pull.body = owner.GetComponent<UnityEngine.Rigidbody>();
        pull.animation = driver;
        pull.anchor = anchorPoint;
        // The floors keep the pull moving and give the ease a nonzero duration. For example, speed
        // 0 becomes 0.1 and seconds 0.05 becomes 0.2, so the deadline falls 0.7 s after now.
        pull.pullSpeed = UnityEngine.Mathf.Max(0.1f, speed);
        pull.pullSeconds = UnityEngine.Mathf.Max(LeapMath.MinimumPullSeconds, seconds);
        pull.elapsed = 0f;
        pull.deadline = UnityEngine.Time.time + pull.pullSeconds + DeadlineGraceSeconds;
        pull.blockedSteps = 0;
        pull.previousPosition = owner.transform.position;
        UnityEngine.Vector3 first = anchorPoint - owner.transform.position;
        // When the anchor is within about 0.03 units (sqrMagnitude 0.001), the player's facing is
        // used instead, so normalising never works on a near-zero vector.
        pull.launchDirection = first.sqrMagnitude > 0.001f ? first.normalized : owner.transform.forward;
        // The pull is marked running and published before the pose starts, so a failing driver
        // only logs and leaves the pull live.
        pull.running = true;
        MjolnirLeapPull.active = pull;

        try {
            driver?.BeginFlight(pull.launchDirection);
        } catch (Exception ex) {
            log.LogWarning($"Mjolnir leap pose failed to start: {ex}");
        }

        return pull;
    }

    /// <summary>
    /// One fixed step of the pull. Applies the eased speed along the bearing to
    /// the anchor, or stops and leaves the body to normal gravity and collision
    /// once the pull is no longer valid, has arrived, has overshot, has run its
    /// time, or has been blocked for several steps.
    /// </summary>
    internal void Simulate(float fixedDeltaTime)
    {
        if (!this.running) {
            return;
        }

        if (!this.IsStillValid()) {
            this.Finish();
            return;
        }

        // The floor on dt keeps elapsed advancing and keeps the expected-travel product positive
        // even on a zero step.
        float dt = UnityEngine.Mathf.Max(0.0001f, fixedDeltaTime);
        this.elapsed += dt;

        UnityEngine.Vector3 position = this.player!.transform.position;
        UnityEngine.Vector3 toAnchor = this.anchor - position;
        // Close enough that pulling further only jitters; keep the last direction.
        UnityEngine.Vector3 direction = toAnchor.sqrMagnitude > 0.04f
            ? toAnchor.normalized
            : this.launchDirection;

        // Eased speed: pullSpeed scaled by LeapMath.PullSpeedFactor of elapsed time against the
        // total duration.
        float speedNow = this.pullSpeed * LeapMath.PullSpeedFactor(this.elapsed, this.pullSeconds);
        // Velocity is overwritten each step rather than added to, and spin is cleared, so the pull
        // alone decides the body's motion while it runs.
        this.body!.linearVelocity = direction * speedNow;
        this.body!.angularVelocity = UnityEngine.Vector3.zero;

        this.UpdatePose(direction);
        this.TrackObstruction(position, speedNow, dt);
        // Stored after TrackObstruction, so the next step measures travel across exactly one step.
        this.previousPosition = position;

        // There are four exits: within ArrivalRadius, past the anchor (the remaining vector now
        // points against the launch direction, so the dot is ≤ 0), duration spent, or blocked for
        // BlockedStepLimit steps. Finish does not zero the velocity just written, so the body
        // keeps that momentum.
        if (toAnchor.sqrMagnitude <= ArrivalRadius * ArrivalRadius
            || UnityEngine.Vector3.Dot(toAnchor, this.launchDirection) <= 0f
            || this.elapsed >= this.pullSeconds
            || this.blockedSteps >= BlockedStepLimit) {
            this.Finish();
        }
    }

    /// <summary>
    /// Stop applying velocity immediately.
    /// </summary>
    internal void StopImmediately()
    {
        // Unlike Finish, this runs even when not running, so the arm is always lowered. It logs
        // nothing.
        this.running = false;
        if (object.ReferenceEquals(MjolnirLeapPull.active, this)) {
            MjolnirLeapPull.active = null;
        }

        this.LowerArm();
    }

    /// <summary>
    /// The body could not be moved this frame: stop pulling and report it.
    /// </summary>
    internal void AbandonMotion(Exception exception)
    {
        // The logger is null if Begin never ran on this component.
        ManualLogSource? log = this.logger;
        if (log != null) {
            log.LogWarning($"Mjolnir leap pull abandoned: {exception}");
        }

        this.StopImmediately();
    }

    private bool IsStillValid()
    {
        // Unity's overloaded bool catches a destroyed player behind a live reference. A kinematic
        // body cannot be moved by setting velocity.
        if (this.player == null
            || !this.player
            || this.body == null
            || this.body!.isKinematic) {
            return false;
        }

        // Wall-clock backstop that ends pulls whose Simulate calls stopped arriving or fell behind
        // real time.
        if (UnityEngine.Time.time >= this.deadline) {
            return false;
        }

        if (this.player!.IsDead() || this.player!.IsTeleporting()) {
            return false;
        }

        // A hammer flight owns the body; the pull steps aside.
        if (MjolnirFlightController.For(this.player!) != null) {
            return false;
        }

        // The pull is tied to the exact item instance held at Begin. Switching to any other item,
        // even another Mjolnir, ends it.
        ItemDrop.ItemData? right = this.player!.RightItem;
        if (right == null
            || !ReferenceEquals(right, this.token)
            || !MjolnirItemIdentity.IsMjolnir(right)) {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Point the arm along the approach and let the phase curve track flight
    /// progress.
    /// </summary>
    private void UpdatePose(UnityEngine.Vector3 direction)
    {
        MjolnirAnimationDriver? driver = this.animation;
        if (driver == null || !driver) {
            return;
        }

        try {
            // Progress is LeapMath.Reach01 of elapsed seconds and is fed to two pose slots. Pitch
            // is the y component of the unit direction, clamped to [-1, 1].
            float progress = LeapMath.Reach01(this.elapsed);
            float pitch = UnityEngine.Mathf.Clamp(direction.y, -1f, 1f);
            MjolnirFlightPose pose = new(
                direction,
                progress,
                0f,
                pitch,
                0f,
                progress,
                0f,
                0f);
            driver.UpdateFlight(pose);
        }
        catch (Exception ex) {
            // A driver fault must never strand an armed pose.
            this.animation = null;
            this.logger?.LogWarning($"Mjolnir leap pose failed: {ex}");
        }
    }

    private void LowerArm()
    {
        // The field is cleared before the driver is called, so the blend-out is requested at most
        // once even when OnDisable and OnDestroy both stop the pull.
        MjolnirAnimationDriver? driver = this.animation;
        this.animation = null;
        if (driver == null || !driver) {
            return;
        }

        try {
            driver.BlendOutFlightPose(PoseBlendOutSeconds);
        }
        catch (Exception ex) {
            this.logger?.LogWarning($"Mjolnir leap pose teardown failed: {ex}");
        }
    }

    /// <summary>
    /// Counts consecutive steps, after the reach phase, in which the body moved
    /// far less than the applied speed should have carried it.
    /// </summary>
    private void TrackObstruction(UnityEngine.Vector3 position, float speed, float dt)
    {
        // No obstruction counting while Reach01 is below 1, so the start of the leap is never
        // counted as blocked.
        if (LeapMath.Reach01(this.elapsed) < 1f) {
            return;
        }

        float expected = speed * dt;
        // A near-zero expected travel would make any step look blocked, so such steps leave the
        // count unchanged.
        if (expected <= 0.0001f) {
            return;
        }

        float travelled = (position - this.previousPosition).magnitude;
        // The count is consecutive: one step that travels far enough resets it to zero.
        this.blockedSteps = travelled < expected * BlockedTravelFraction ? this.blockedSteps + 1 : 0;
    }

    private void Finish()
    {
        // A second call, or a call after StopImmediately, does nothing, so the release is logged
        // only once.
        if (!this.running) {
            return;
        }

        this.running = false;
        if (object.ReferenceEquals(MjolnirLeapPull.active, this)) {
            MjolnirLeapPull.active = null;
        }

        this.LowerArm();
        this.logger?.LogDebug("Mjolnir leap pull released.");
    }

    /// <summary>
    /// Disabling the component, like destroying it, releases the static slot and lowers the arm.
    /// </summary>
    private void OnDisable()
    {
        this.StopImmediately();
    }

    private void OnDestroy()
    {
        this.StopImmediately();
    }
}
