/*
 * A plain class, not a component, that wraps a hidden root object holding two streak lines and a
 * MjolnirMaterialOwner, which destroys the shared material along with the root. Create returns
 * null when there is no graphics device, so callers use null-conditional calls. The owner toggles
 * the root with Show and Hide, calls Refresh to redraw each streak from a random pickup point up
 * to a release point, and calls SetOpacity between refreshes to rescale width. Destroy detaches
 * and destroys the root, and a second call does nothing.
 */
using System;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using Random = UnityEngine.Random;

namespace ValheimMjolnir.Presentation;

/// <summary>
/// Cached procedural lightning orbit used by Mjolnir flight.
/// It is deliberately tiny: two owned line segments, no render textures, no cameras and no
/// per-frame object creation. The owning behaviour decides when streaks are rebuilt.
/// </summary>
internal sealed class MjolnirProceduralLightningOrbit
{
    readonly GameObject root;
    readonly LineRenderer[] streaks = new LineRenderer[2];
    /// <summary>
    /// Hammer-sized orbits use smaller radii and widths and are centred on the origin instead of
    /// one unit up.
    /// </summary>
    readonly bool isHammer;
    /// <summary>
    /// This guards against a repeated Destroy; Object.Destroy is deferred, so root can still be
    /// non-null in that frame, which is why IsAlive checks both.
    /// </summary>
    bool destroyed;

    internal bool IsAlive => root != null && !destroyed;

    MjolnirProceduralLightningOrbit(Transform parent, string name, bool hammerSized,
                                    MjolnirConfig config)
    {
        isHammer = hammerSized;
        root = new GameObject(name);
        // Stays hidden until shown.
        root.SetActive(false);
        root.transform.SetParent(parent, false);
        Material material = MjolnirEffects.CreateMaterial();
        // The root owns the material, so destroying the root frees it.
        root.AddComponent<MjolnirMaterialOwner>().Material = material;

        for (int i = 0; i < streaks.Length; i++)
        {
            GameObject child = new GameObject($"ProceduralStreak_{i + 1}");
            child.transform.SetParent(root.transform, false);
            LineRenderer streak = child.AddComponent<LineRenderer>();
            streak.material = material;
            streak.useWorldSpace = false;
            streak.positionCount = config.Performance.Value == PerformancePreset.Low ? 5 : 8;
            streak.numCapVertices = 1;
            streak.startColor = new Color(0.55f, 0.84f, 1f, 0.68f);
            streak.endColor = new Color(0.40f, 0.72f, 1f, 0.14f);
            streaks[i] = streak;
        }
    }

    internal static MjolnirProceduralLightningOrbit Create(Transform parent, string name,
                                                           bool hammerSized,
                                                           MjolnirConfig config)
    {
        // With a Null graphics device no visuals are built.
        return SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
            ? null
            : new MjolnirProceduralLightningOrbit(parent, name, hammerSized, config);
    }

    internal bool SetParent(Transform parent)
    {
        if (root == null || parent == null) return false;
        Transform trailTransform = root.transform;
        // The root is reparented only on a change, but its local pose is always reset so it sits
        // exactly on the parent's origin.
        if (trailTransform.parent != parent) trailTransform.SetParent(parent, false);
        trailTransform.localPosition = Vector3.zero;
        trailTransform.localRotation = Quaternion.identity;
        return true;
    }

    internal void Show()
    {
        if (root == null) return;
        root.SetActive(true);
        for (int i = 0; i < streaks.Length; i++)
            if (streaks[i] != null) streaks[i].enabled = true;
    }

    internal void Hide()
    {
        if (root != null) root.SetActive(false);
    }

    internal void SetOpacity(float opacity)
    {
        if (root == null) return;
        for (int i = 0; i < streaks.Length; i++)
            if (streaks[i] != null)
                streaks[i].widthMultiplier = (isHammer ? 0.011f : 0.018f) * opacity;
    }

    internal void Refresh(float opacity, float intensity)
    {
        if (root == null) return;
        Vector3 center = isHammer ? Vector3.zero : Vector3.up;
        for (int i = 0; i < streaks.Length; i++)
        {
            LineRenderer streak = streaks[i];
            // Lines with fewer than two points are skipped so that count - 1 is never zero.
            if (streak == null || streak.positionCount < 2) continue;
            int count = streak.positionCount;
            float angle = Random.value * Mathf.PI * 2f;
            float pickupRadius = isHammer ? Random.Range(0.15f, 0.28f) : Random.Range(0.2f, 0.38f);
            float pickupHeight = isHammer ? Random.Range(-0.25f, -0.05f) : Random.Range(-0.8f, 0.1f);
            Vector3 pickup = center + new Vector3(Mathf.Cos(angle) * pickupRadius,
                                                  pickupHeight,
                                                  Mathf.Sin(angle) * pickupRadius);

            // The release point lies within ±1.5 rad of the pickup angle and higher up (by 0.2 to
            // 0.4 for the hammer), so each streak climbs around the orbit.
            float releaseAngle = angle + Random.Range(-1.5f, 1.5f);
            float releaseRadius = isHammer ? Random.Range(0.15f, 0.28f) : Random.Range(0.2f, 0.38f);
            float releaseHeight = pickupHeight + (isHammer
                ? Random.Range(0.2f, 0.4f)
                : Random.Range(0.4f, 1f));
            Vector3 release = center + new Vector3(Mathf.Cos(releaseAngle) * releaseRadius,
                                                   releaseHeight,
                                                   Mathf.Sin(releaseAngle) * releaseRadius);

            for (int point = 0; point < count; point++)
            {
                // The endpoints are exact; interior points are offset randomly by up to 0.18 in
                // any direction.
                if (point == 0) streak.SetPosition(point, pickup);
                else if (point == count - 1) streak.SetPosition(point, release);
                else
                {
                    float t = point / (float)(count - 1);
                    streak.SetPosition(point, Vector3.Lerp(pickup, release, t) +
                        Random.insideUnitSphere * 0.18f);
                }
            }

            float minimumWidth = isHammer ? 0.008f : 0.012f;
            float maximumWidth = isHammer ? 0.018f : 0.028f;
            // For example, with the flight aura's width of 2.106 at opacity 0.58, a hammer streak
            // ranges from about 0.0098 to 0.022.
            streak.widthMultiplier = Random.Range(minimumWidth, maximumWidth) *
                                     intensity * opacity;
        }
    }

    internal void Destroy()
    {
        if (destroyed || root == null) return;
        destroyed = true;
        // The root is detached with its world pose kept, so that during the deferred destroy it no
        // longer appears under the parent.
        root.transform.SetParent(null, true);
        UnityEngine.Object.Destroy(root);
    }
}
