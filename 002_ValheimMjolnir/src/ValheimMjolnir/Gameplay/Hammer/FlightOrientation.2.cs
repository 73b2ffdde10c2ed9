/*
 * Turns a thrown hammer so its configured head axis follows its travel direction. It needs no
 * physics body and has no randomness. BeginFlight zeroes the flight clock. AlignStraight gives the
 * pose at release. Steer is then called each frame: it advances the clock, aims the head along the
 * velocity plus a wobble that fades with both time and speed, and eases the current rotation
 * toward that target. Both paths share TargetRotation, which keeps the handle's roll as close as
 * it can to the rotation it is given.
 */
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Hammer
{
    /// <summary>
    /// Deterministic in-flight orientation for the source hammer. The prefab has no
    /// Rigidbody, so this eases the hammer toward its travel direction with a
    /// decaying, speed-damped wobble about two perpendicular axes.
    /// </summary>
    internal sealed class FlightOrientation
    {
        /// <summary>
        /// Compared against squared magnitudes, so vectors shorter than about 0.01 count as
        /// degenerate and fall back to a safe default.
        /// </summary>
        private const float MinimumAxisMagnitude = 0.0001f;
        private readonly ValheimMjolnir.Configuration.MjolnirConfig config;
        /// <summary>
        /// Seconds of flight since BeginFlight. It drives both the wobble decay and the wobble
        /// phase, so BeginFlight must run before each new flight or a fresh throw starts with an
        /// already faded wobble.
        /// </summary>
        private float flightTime;

        internal FlightOrientation(ValheimMjolnir.Configuration.MjolnirConfig config)
        {
            this.config = config;
        }

        internal void BeginFlight()
        {
            flightTime = 0f;
        }

        /// Release pose: the configured head axis points along the first travel
        /// vector, keeping the handle roll of the reference rotation.
        internal Quaternion AlignStraight(Quaternion rollReference, Vector3 velocity)
        {
            if (velocity.sqrMagnitude <= MinimumAxisMagnitude)
            {
                return rollReference;
            }
            return TargetRotation(rollReference, velocity.normalized);
        }


        internal Quaternion Steer(Quaternion current, Vector3 velocity, float deltaTime)
        {
            // A paused frame or a near-stationary hammer leaves the rotation untouched and does
            // not advance the wobble clock.
            if (deltaTime <= 0f || velocity.sqrMagnitude <= MinimumAxisMagnitude)
            {
                return current;
            }

            flightTime += deltaTime;
            var aim = velocity.normalized;
            var handleAxis = ConfiguredHandleAxis();
            var currentHandleUp = current * handleAxis;
            var target = AddDeterministicWobble(aim, currentHandleUp, velocity.magnitude);
            var targetRotation = TargetRotation(current, target);
            // Exponential easing keeps the turn rate independent of frame rate. For example,
            // authority 5 and deltaTime 0.02 give a blend of 1 - e^-0.1 ≈ 0.095 of the remaining
            // angle.
            var blend = 1f - Mathf.Exp(-config.ThrowOrientationAuthority.Value * deltaTime);
            return Quaternion.Slerp(current, targetRotation, blend);
        }

        /// <summary>
        /// Builds the world rotation that carries the model's local head/handle frame onto aim and
        /// desiredHandleUp: LookRotation(aim, up) times the inverse of the local frame. The handle
        /// roll is taken from the given rotation projected off the aim.
        /// </summary>
        private Quaternion TargetRotation(Quaternion current, Vector3 aim)
        {
            var headAxis = NormalizedOr(config.ThrowHeadForwardAxis.Value, Vector3.forward);
            var handleAxis = PerpendicularHandleAxis(headAxis, config.ThrowHandleUpAxis.Value);
            var desiredHandleUp = Vector3.ProjectOnPlane(current * handleAxis, aim);
            // When the current handle lies along the aim, the projection vanishes, so a fixed
            // perpendicular keeps LookRotation well defined.
            if (desiredHandleUp.sqrMagnitude <= MinimumAxisMagnitude)
            {
                desiredHandleUp = StablePerpendicular(aim);
            }

            var localAssets = Quaternion.LookRotation(headAxis, handleAxis);
            return Quaternion.LookRotation(aim, desiredHandleUp.normalized) *
                   Quaternion.Inverse(localAssets);
        }

        private Vector3 ConfiguredHandleAxis()
        {
            return PerpendicularHandleAxis(
                NormalizedOr(config.ThrowHeadForwardAxis.Value, Vector3.forward),
                config.ThrowHandleUpAxis.Value);
        }

        private Vector3 AddDeterministicWobble(Vector3 travel, Vector3 currentHandleUp, float speed)
        {
            // For example, speed 5 with a stable speed of 10 gives stability 0.5. At or above the
            // stable speed the wobble is zero. The 0.01 floor avoids dividing by zero when the
            // setting is zero.
            var stability = Mathf.Clamp01(1f - speed / Mathf.Max(0.01f, config.ThrowWobbleStableSpeed.Value));
            var decay = Mathf.Exp(-config.ThrowWobbleDecay.Value * flightTime);
            var amplitude = config.ThrowMaximumWobble.Value * stability * decay;
            if (amplitude <= MinimumAxisMagnitude)
            {
                return travel;
            }

            var tangent = Vector3.ProjectOnPlane(currentHandleUp, travel);
            if (tangent.sqrMagnitude <= MinimumAxisMagnitude)
            {
                tangent = StablePerpendicular(travel);
            }
            tangent.Normalize();
            var secondary = Vector3.Cross(travel, tangent).normalized;
            // The frequency is in cycles per second and is turned into radians for Sin and Cos.
            var phase = flightTime * config.ThrowWobbleFrequency.Value * Mathf.PI * 2f;
            var primaryRotation = Quaternion.AngleAxis(
                Mathf.Sin(phase) * amplitude,
                tangent);
            // The secondary swing uses half the amplitude and is 90° out of phase, so the aim
            // traces an ellipse around the travel direction. The amplitude is in degrees, as
            // AngleAxis expects.
            var secondaryRotation = Quaternion.AngleAxis(
                Mathf.Cos(phase) * amplitude * 0.5f,
                secondary);
            return (secondaryRotation * primaryRotation * travel).normalized;
        }

        /// <summary>
        /// If the configured handle axis is parallel to the head axis, nothing is left after the
        /// projection, so a derived perpendicular is used instead.
        /// </summary>
        private static Vector3 PerpendicularHandleAxis(Vector3 headAxis, Vector3 configured)
        {
            var projected = Vector3.ProjectOnPlane(configured, headAxis);
            return projected.sqrMagnitude <= MinimumAxisMagnitude
                ? StablePerpendicular(headAxis)
                : projected.normalized;
        }

        private static Vector3 NormalizedOr(Vector3 candidate, Vector3 fallback)
        {
            return candidate.sqrMagnitude <= MinimumAxisMagnitude ? fallback : candidate.normalized;
        }

        private static Vector3 StablePerpendicular(Vector3 direction)
        {
            // World up is used unless the direction lies within about 18° of vertical (|dot| ≥
            // 0.95). In that case world right is used, so the projection never collapses.
            var reference = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) < 0.95f
                ? Vector3.up
                : Vector3.right;
            return Vector3.ProjectOnPlane(reference, direction).normalized;
        }
    }
}
