using UnityEngine;

namespace ValheimMjolnir.Items
{
    /// <summary>
    /// Decides how the dropped hammer rests: turned so that its head points at the ground.
    ///
    /// Which way "the head" points is measured, not assumed. It is taken from the grip anchor
    /// ("attach", or "attach_skin") and the "equipoffset" child, so the head leaves the grip at
    /// <c>attach * (Inverse(equipoffset) * forward)</c>.
    /// </summary>
    internal static class MjolnirPlantedPose
    {
        /// <summary>How closely the head must point down before the hammer counts as at rest.</summary>
        private const float PlantedDot = 0.9f;

        internal static bool TryHeadDirection(GameObject root, out Vector3 headDirection)
        {
            headDirection = Vector3.forward;
            // Unity's overloaded comparison also rejects a destroyed object, which a plain
            // reference check would not.
            if (root == null || !root)
            {
                return false;
            }

            // The "attach" anchor wins when both exist. "attach_skin" is read only when "attach"
            // is missing.
            Transform attach = root.transform.Find("attach")
                               ?? root.transform.Find("attach_skin");
            Transform equipOffset = root.transform.Find("equipoffset");
            if (attach == null || equipOffset == null)
            {
                return false;
            }

            // The result is in the root's local space. IsPlanted turns it into world space with
            // the root rotation.
            Vector3 forward = Quaternion.Inverse(equipOffset.localRotation) * Vector3.forward;
            Vector3 head = attach.localRotation * forward;
            // This guards against a degenerate rotation, so normalizing never runs on a near-zero
            // vector.
            if (head.sqrMagnitude <= 0.0001f)
            {
                return false;
            }

            headDirection = head.normalized;
            return true;
        }

        /// <summary>
        /// World rotation that turns the hammer's head straight down, spun by the given yaw about
        /// the vertical. Without a measurable head it is the yaw alone.
        /// </summary>
        internal static Quaternion Upright(GameObject root, float yawDegrees)
        {
            Quaternion yaw = Quaternion.AngleAxis(yawDegrees, Vector3.up);
            if (!TryHeadDirection(root, out Vector3 head))
            {
                return yaw;
            }

            // FromToRotation is applied first and points the head down. The yaw then spins it
            // about the vertical, which leaves a downward head still pointing down.
            return yaw * Quaternion.FromToRotation(head, Vector3.down);
        }

        internal static bool IsPlanted(GameObject root)
        {
            if (root == null || !root || !TryHeadDirection(root, out Vector3 head))
            {
                return false;
            }

            Vector3 worldHead = (root.transform.rotation * head).normalized;
            // A dot of 0.9 accepts a head within about 25.8 degrees of straight down.
            return Vector3.Dot(worldHead, Vector3.down) >= PlantedDot;
        }

        internal static void Plant(GameObject root)
        {
            if (root == null || !root)
            {
                return;
            }

            var body = root.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic)
            {
                return;
            }

            // Velocities are zeroed while the body is still dynamic, then it is frozen. A body
            // that is already kinematic is left alone, so repeated calls do nothing.
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.isKinematic = true;
        }
    }
}
