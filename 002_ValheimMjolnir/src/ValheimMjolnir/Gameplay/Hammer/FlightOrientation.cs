/*
 * Computes the thrown hammer's rotation so its configured head axis points along its velocity
 * while the handle keeps its roll. Steer blends toward that target each frame at a
 * frame-rate-independent rate, after tilting the aim by a wobble that fades with speed and with
 * time since BeginFlight. AlignStraight returns the same target without wobble or blending. Every
 * axis comes from configuration and falls back to a stable perpendicular when degenerate.
 */
using UnityEngine;
using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Gameplay.Hammer;

/// <summary>
/// Orientation that follows the travel direction while retaining the hammer's configured roll.
/// Deterministic wobble is damped by speed and time rather than being applied continuously.
/// </summary>
internal sealed class FlightOrientation
{
    private const float MinimumAxisMagnitude = 0.0001f;
    private readonly MjolnirConfig config;
    /// <summary>
    /// Advances only in Steer, and only when it actually steers.
    /// </summary>
    private float flightTime;

    internal FlightOrientation(MjolnirConfig config) => this.config = config;

    // Restarts the wobble cycle and its decay for this flight without changing the configured
    // wobble strength.
    internal void BeginFlight() => flightTime = 0f;

    /// <summary>
    /// Forces a rest orientation to follow the launch direction directly with no transient error
    /// or wobble, keeping the hammer's configured roll reference.
    /// </summary>
    internal Quaternion AlignStraight(Quaternion rollReference, Vector3 velocity)
    {
        if (velocity.sqrMagnitude <= MinimumAxisMagnitude) return rollReference;
        return TargetRotation(rollReference, velocity.normalized);
    }

    internal Quaternion Steer(Quaternion current, Vector3 velocity, float deltaTime)
    {
        // With no time step or almost no speed, the rotation is kept and the wobble clock does not
        // advance.
        if (deltaTime <= 0f || velocity.sqrMagnitude <= MinimumAxisMagnitude) return current;
        flightTime += deltaTime;

        var travel = velocity.normalized;
        var configuredHandleUp = ConfiguredHandleAxis();
        var aim = AddDeterministicWobble(travel, current * configuredHandleUp, velocity.magnitude);
        var target = TargetRotation(current, aim);

        // Bounded first-order interpolation.
        var blend = 1f - Mathf.Exp(-config.ThrowOrientationAuthority.Value * deltaTime);
        return Quaternion.Slerp(current, target, blend);
    }

    /// <summary>
    /// Maps the local frame (head forward, handle up) onto a world frame of aim forward with the
    /// current handle projected perpendicular to aim, so the head lands on aim and the roll is
    /// kept.
    /// </summary>
    private Quaternion TargetRotation(Quaternion current, Vector3 aim)
    {
        var configuredHead = config.ThrowHeadForwardAxis.Value;
        var configuredHandle = config.ThrowHandleUpAxis.Value;

        var localHead = NormalizedOr(configuredHead, Vector3.forward);
        var localHandle = PerpendicularHandleAxis(localHead, configuredHandle);

        var currentHandle = current * localHandle;
        var projectedHandle = Vector3.ProjectOnPlane(currentHandle, aim);
        // A handle parallel to aim has no projection, so a stable perpendicular stands in.
        if (projectedHandle.sqrMagnitude <= MinimumAxisMagnitude) projectedHandle = StablePerpendicular(aim);

        // Preserve the roll around the selected weapon forward axis.
        var localFrame = Quaternion.LookRotation(localHead, localHandle);
        var desiredFrame = Quaternion.LookRotation(aim, projectedHandle.normalized);
        return desiredFrame * Quaternion.Inverse(localFrame);
    }

    private Vector3 ConfiguredHandleAxis()
    {
        var head = NormalizedOr(config.ThrowHeadForwardAxis.Value, Vector3.forward);
        return PerpendicularHandleAxis(head, config.ThrowHandleUpAxis.Value);
    }

    private Vector3 AddDeterministicWobble(Vector3 travel, Vector3 currentHandleUp, float speed)
    {
        // speedWeight is 1 at rest and 0 at or above the stable speed. With a 30° maximum, a
        // stable speed of 20, speed 10, decay 2 and t 0.5, the angle is 30·0.5·e^-1 ≈ 5.5°.
        var speedWeight = Mathf.Clamp01(1f - speed / Mathf.Max(0.01f, config.ThrowWobbleStableSpeed.Value));
        var decayWeight = Mathf.Exp(-config.ThrowWobbleDecay.Value * flightTime);
        var angle = config.ThrowMaximumWobble.Value * speedWeight * decayWeight;
        if (angle <= MinimumAxisMagnitude) return travel;

        var pitchAxis = Vector3.ProjectOnPlane(currentHandleUp, travel);
        if (pitchAxis.sqrMagnitude <= MinimumAxisMagnitude) pitchAxis = StablePerpendicular(travel);
        pitchAxis.Normalize();

        var yawAxis = Vector3.Cross(travel, pitchAxis).normalized;
        // Pitch follows a sine at full angle and yaw a cosine at half angle, so the aim traces an
        // ellipse around travel.
        var phase = flightTime * config.ThrowWobbleFrequency.Value * Mathf.PI * 2f;
        var pitch = Quaternion.AngleAxis(Mathf.Sin(phase) * angle, pitchAxis);
        var yaw = Quaternion.AngleAxis(Mathf.Cos(phase) * angle * 0.5f, yawAxis);
        return (yaw * pitch * travel).normalized;
    }

    private static Vector3 PerpendicularHandleAxis(Vector3 headAxis, Vector3 configured)
    {
        var projected = Vector3.ProjectOnPlane(configured, headAxis);
        return projected.sqrMagnitude > MinimumAxisMagnitude ? projected.normalized : StablePerpendicular(headAxis);
    }

    private static Vector3 NormalizedOr(Vector3 candidate, Vector3 fallback) =>
        candidate.sqrMagnitude > MinimumAxisMagnitude ? candidate.normalized : fallback;

    private static Vector3 StablePerpendicular(Vector3 direction)
    {
        // Uses up unless the direction is within about 18° of vertical (|dot| ≥ 0.95), where up
        // would be nearly parallel.
        var reference = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) < 0.95f ? Vector3.up : Vector3.right;
        return Vector3.ProjectOnPlane(reference, direction).normalized;
    }
}
