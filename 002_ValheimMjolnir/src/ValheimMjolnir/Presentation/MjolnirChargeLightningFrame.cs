/*
 * A per-anchor component that measures the hammer mesh once, keeps the ground and sky strike
 * timers, and drives mist clearing for MjolnirChargeLightning. For finds the component on the
 * anchor or adds one. TryResolve measures on first use and then caches either the shape or a
 * permanent failure. ClearMist must be called again and again to keep clearing on, because Update
 * turns clearing off 0.4 seconds after the last call.
 */
using System;
using UnityEngine;
namespace ValheimMjolnir.Presentation;

/// <summary>
/// Holds the hammer's measured shape, its strike timers and its mist clearing on the
/// effect anchor itself, so they need no separate bookkeeping and die with the hammer.
/// </summary>
internal sealed class MjolnirChargeLightningFrame : MonoBehaviour
{
    /// <summary>
    /// The renderer the shape was measured from. TryResolve measures again if it or the shape's
    /// frame has been destroyed.
    /// </summary>
    private Renderer? source;
    private MjolnirChargeLightning.HammerShape shape;
    private bool resolved;
    /// <summary>
    /// Set after a failed measurement. Later calls return false without retrying.
    /// </summary>
    private bool unresolvable;
    private MjolnirMistClearer? mistClearer;
    private float clearMistUntil;

    internal float NextSkyStrikeAt { get; set; }

    internal float NextGroundStrikeAt { get; set; }

    internal void ClearMist(float radius)
    {
        if (mistClearer == null)
        {
            // The clearer is attached on first use. If Attach returns null this call does nothing,
            // and the next call tries again.
            mistClearer = MjolnirMistClearer.Attach(transform);
            if (mistClearer == null)
            {
                return;
            }
        }

        mistClearer.SetRadius(radius);
        mistClearer.SetClearing(true);
        // Each call extends clearing to 0.4s from now.
        clearMistUntil = Time.time + 0.4f;
    }

    private void Update()
    {
        if (mistClearer != null && Time.time > clearMistUntil)
        {
            mistClearer.SetClearing(false);
        }
    }

    internal static MjolnirChargeLightningFrame For(Transform anchor)
    {
        MjolnirChargeLightningFrame? frame = anchor.GetComponent<MjolnirChargeLightningFrame>();
        return frame != null ? frame : anchor.gameObject.AddComponent<MjolnirChargeLightningFrame>();
    }

    internal bool TryResolve(out MjolnirChargeLightning.HammerShape result)
    {
        // The cached shape is reused only while both the source renderer and the frame still
        // exist. Otherwise the code falls through to measure again.
        if (resolved && source != null && shape.Frame != null)
        {
            result = shape;
            return true;
        }

        result = default;
        if (unresolvable)
        {
            return false;
        }

        resolved = Measure(out shape, out source);
        unresolvable = !resolved;
        result = shape;
        return resolved;
    }

    /// <summary>
    /// Measures the largest mesh beside the anchor: its longest axis runs along the
    /// handle, and a collar as deep as the mesh's narrower cross size, capped at 45%
    /// of the length, forms the head at the end chosen by <see cref="HeadSign"/>.
    /// </summary>
    private bool Measure(out MjolnirChargeLightning.HammerShape measured, out Renderer? renderer)
    {
        measured = default;
        renderer = null;
        Transform transform = this.transform;
        // Measures only an anchor with exactly this name and a parent. Any other transform fails
        // and is then marked unresolvable.
        if (transform.name != "Jalledex_Mjolnir_HammerEffectAnchor" || transform.parent == null)
        {
            return false;
        }

        Mesh? mesh = null;
        float best = 0f;
        // Walks the active renderers under the parent, skipping the anchor's own children and
        // particle, line and trail renderers. It keeps the mesh with the largest squared bounds
        // size.
        foreach (Renderer other in transform.parent.GetComponentsInChildren<Renderer>(false))
        {
            if (other.transform.IsChildOf(transform)
                || other is ParticleSystemRenderer or LineRenderer or TrailRenderer)
            {
                continue;
            }

            Mesh? candidate = other is SkinnedMeshRenderer skinned
                ? skinned.sharedMesh
                : other is MeshRenderer ? other.GetComponent<MeshFilter>()?.sharedMesh : null;
            if (candidate == null)
            {
                continue;
            }

            float magnitude = candidate.bounds.size.sqrMagnitude;
            if (magnitude > best)
            {
                best = magnitude;
                mesh = candidate;
                renderer = other;
            }
        }

        if (mesh == null || renderer == null)
        {
            return false;
        }

        Bounds bounds = mesh.bounds;
        Vector3 size = bounds.size;
        // Picks the longest axis. Ties prefer x, then y.
        int axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        int firstCross = (axis + 1) % 3;
        int secondCross = (axis + 2) % 3;
        if (size[axis] <= 0.0001f)
        {
            return false;
        }

        // Points below come from the mesh's own bounds and are later mapped to world through the
        // renderer's transform.
        float headSign = HeadSign(mesh, bounds, axis);
        Vector3 headAxis = Vector3.zero;
        headAxis[axis] = headSign;
        Vector3 across = Vector3.zero;
        across[firstCross] = 1f;
        Vector3 across2 = Vector3.zero;
        across2[secondCross] = 1f;
        // For example, size (0.2, 1.0, 0.3) gives the y axis, cross = 0.2 and collar = min(0.2,
        // 0.45) = 0.2. The head then covers the last 0.2 of the length, with its centre 0.1 in
        // from the head end.
        Vector3 headEnd = bounds.center + (headAxis * (size[axis] * 0.5f));
        Vector3 handleEnd = bounds.center - (headAxis * (size[axis] * 0.5f));
        float cross = Mathf.Min(size[firstCross], size[secondCross]);
        float collar = Mathf.Min(cross, size[axis] * 0.45f);
        Vector3 handleTop = headEnd - (headAxis * collar);
        Vector3 headCenter = headEnd - (headAxis * (collar * 0.5f));
        Vector3 headExtents = Vector3.zero;
        headExtents[axis] = collar * 0.5f;
        headExtents[firstCross] = size[firstCross] * 0.5f;
        headExtents[secondCross] = size[secondCross] * 0.5f;
        // The handle radius is a tenth of the narrower cross size, kept between 0.012 and 0.04.
        float handleRadius = Mathf.Clamp(cross * 0.1f, 0.012f, 0.04f);
        // The grip sits 4% of the way from the handle end to the handle top.
        Vector3 grip = Vector3.Lerp(handleEnd, handleTop, 0.04f);

        measured = new MjolnirChargeLightning.HammerShape(renderer.transform,
            grip: grip, handleTop: handleTop, headCenter: headCenter,
            headExtents: headExtents, across: across, across2: across2,
            handleRadius: handleRadius);
        return true;
    }

    /// <summary>
    /// Which end of the axis is the head: the half whose vertices spread wider across
    /// the axis when the mesh is readable, otherwise the end of the bounds farther
    /// from the mesh origin.
    /// </summary>
    private static float HeadSign(Mesh mesh, Bounds bounds, int axis)
    {
        try
        {
            if (mesh.isReadable)
            {
                Vector3[] vertices = mesh.vertices;
                int firstCross = (axis + 1) % 3;
                int secondCross = (axis + 2) % 3;
                double positive = 0, negative = 0;
                int positiveCount = 0, negativeCount = 0;
                // Adds up each vertex's squared distance from the axis line, separately for each
                // side of the bounds centre. The side with the larger mean spread is taken as the
                // head.
                foreach (Vector3 vertex in vertices)
                {
                    float alongFirst = vertex[firstCross] - bounds.center[firstCross];
                    float alongSecond = vertex[secondCross] - bounds.center[secondCross];
                    double radial = (alongFirst * alongFirst) + (alongSecond * alongSecond);
                    if (vertex[axis] >= bounds.center[axis])
                    {
                        positive += radial;
                        positiveCount++;
                    }
                    else
                    {
                        negative += radial;
                        negativeCount++;
                    }
                }

                // If every vertex falls on one side, the bounds test below decides.
                if (positiveCount > 0 && negativeCount > 0)
                {
                    return positive / positiveCount >= negative / negativeCount ? 1f : -1f;
                }
            }
        }
        catch (Exception)
        {
            // Unreadable mesh: the bounds fallback below decides.
        }

        // Picks the end of the bounds farther from the local origin. Ties go to the positive end.
        return Mathf.Abs(bounds.max[axis]) >= Mathf.Abs(bounds.min[axis]) ? 1f : -1f;
    }
}
