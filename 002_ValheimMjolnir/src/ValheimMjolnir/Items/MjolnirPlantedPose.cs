/*
 * Works out which way the hammer's head points from the "attach" and "equipoffset" child
 * transforms of its model. It uses that direction to build a head-down resting rotation, to test
 * whether a world hammer already rests head-down, and to pin such a hammer in place.
 * TryHeadDirection is shared by both Upright and IsPlanted; if it fails, Upright falls back to a
 * plain yaw and IsPlanted returns false. Plant only stops the rigidbody and never rotates the
 * hammer, so callers test IsPlanted first.
 */
using UnityEngine;

namespace ValheimMjolnir.Items;

/// <summary>Knows how the Mjolnir should lie: strike downward into the ground.</summary>
/// <remarks>
/// The head direction is derived from the model's <c>equipoffset</c> axis, inverted and carried
/// into the <c>attach</c> frame.
/// </remarks>
internal static class MjolnirPlantedPose
{
    /// <summary>Cosine of the angle at which a hammer counts as planted rather than thrown.</summary>
    private const float PlantedDot = 0.9f;

    /// <summary>Writes the direction the hammer head points, in the hammer's own frame.</summary>
    internal static bool TryHeadDirection(GameObject? root, out Vector3 headDirection)
    {
        // Forward is written before any failure return, so callers still hold a usable vector when
        // false comes back.
        headDirection = Vector3.forward;
        if (root == null || !root)
        {
            return false;
        }

        var attach = root.transform.Find("attach") ?? root.transform.Find("attach_skin");
        var equipOffset = root.transform.Find("equipoffset");
        if (attach == null || equipOffset == null)
        {
            return false;
        }

        // The head end of the equipoffset axis is that axis inverted ...
        var modelHeadDirection = Quaternion.Inverse(equipOffset.localRotation) * Vector3.forward;
        // ... carried into the attach frame.
        var headDirectionInAttach = attach.localRotation * modelHeadDirection;
        // Keeps normalization from running on a vector too short to give a direction.
        if (headDirectionInAttach.sqrMagnitude > 1e-4f)
        {
            headDirection = headDirectionInAttach.normalized;
            return true;
        }

        return false;
    }

    /// <summary>A rotation that lies the hammer down, with its head end first, and turns it about world-up.</summary>
    internal static Quaternion Upright(GameObject? root, float yawDegrees)
    {
        var yaw = Quaternion.AngleAxis(yawDegrees, Vector3.up);
        // The head is first turned to point down, then the yaw is applied about world-up.
        return TryHeadDirection(root, out var headDirection)
            ? yaw * Quaternion.FromToRotation(headDirection, Vector3.down)
            : yaw;
    }

    /// <summary>Whether the hammer's head is pointing down into the ground.</summary>
    internal static bool IsPlanted(GameObject? root)
    {
        if (root == null || !root || !TryHeadDirection(root, out var headDirection))
        {
            return false;
        }

        // A planted hammer is correct however it has been turned about world-up, so the direction it
        // faces is dropped and only where its head points is considered.
        var worldHeadDirection = (root.transform.rotation * headDirection).normalized;
        // headDirection is in the hammer's own frame, so the world rotation carries it into world
        // space before it is compared with down.
        return Vector3.Dot(worldHeadDirection, Vector3.down) >= PlantedDot;
    }

    /// <summary>Stops a planted hammer from moving.</summary>
    internal static void Plant(GameObject? root)
    {
        if (root != null && root)
        {
            FreezeMotion(root);
        }
    }

    /// <summary>
    /// Stops a dropped hammer from sliding once it is planted by clearing its velocity and making
    /// its rigidbody kinematic.
    /// </summary>
    private static void FreezeMotion(GameObject root)
    {
        var body = root.GetComponent<Rigidbody>();
        // An already kinematic body is left alone, so calling Plant again changes nothing.
        if (body == null || body.isKinematic)
        {
            return;
        }

        // Both velocities are cleared while the body is still dynamic, and only then is it
        // switched to kinematic.
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.isKinematic = true;
    }
}
