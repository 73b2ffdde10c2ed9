/*
 * Wraps one pooled hammer object that is purely visual. The constructor adds and configures a
 * trail, tints the renderers and removes every collider, rigidbody and network view in the
 * hierarchy, so the object neither collides nor replicates; it then leaves the object inactive.
 * The settable properties hold per-flight state written by other code. Reset returns all of that
 * state to defaults and deactivates the object, which is what marks it free in the pool.
 */
using System;
using ValheimMjolnir.Compatibility;
using ValheimMjolnir.Presentation;
using UnityEngine;

namespace ValheimMjolnir.Gameplay.Sentry;

/// <summary>
/// Single visual-only ghost hammer held by the phantom pool.
/// </summary>
internal sealed class PhantomHammer
{
    internal GameObject GameObject { get; }
    internal Transform Transform { get; }
    internal TrailRenderer Trail { get; }

    internal PhantomState State { get; set; }

    internal Character? Target { get; set; }
    internal int TargetInstanceId { get; set; }

    /// <summary>
    /// Flight values set by callers; Reset zeroes every one of them.
    /// </summary>
    internal Vector3 StartPosition { get; set; }
    internal Vector3 ControlPosition { get; set; }
    internal Vector3 TargetPosition { get; set; }
    internal Vector3 Velocity { get; set; }
    internal float Progress { get; set; }
    internal float Duration { get; set; }
    internal float StateTimer { get; set; }
    internal int SlotIndex { get; set; }
    internal int ChainsRemaining { get; set; }

    /// <summary>
    /// Starts as an empty array rather than null and is filled by RefreshRenderers. It also
    /// contains the trail renderer, which SetVisible therefore toggles too.
    /// </summary>
    internal Renderer[] Renderers { get; private set; } = Array.Empty<Renderer>();

    internal float TrailDetonateAt { get; set; } = 0f;

    /// <summary>
    /// Unity's null check makes a destroyed object read as inactive; activeSelf is the only marker
    /// of whether a phantom is in use.
    /// </summary>
    internal bool IsActive => GameObject != null && GameObject.activeSelf;

    internal PhantomHammer(GameObject root)
    {
        GameObject = root;
        Transform = root.transform;

        // Guarded because AddComponent can fail and return null; the trail is configured only if
        // it was added.
        Trail = root.AddComponent<TrailRenderer>();
        if (Trail != null)
        {
            Trail.material = MjolnirEffects.CreateMaterial();
            MjolnirEffects.Tint(Trail.material, new Color(0.4f, 0.85f, 1f, 0.9f));
            Trail.time = 0.45f;
            Trail.startWidth = 0.16f;
            Trail.endWidth = 0f;
            Trail.startColor = new Color(0.4f, 0.85f, 1f, 0.9f);
            Trail.endColor = new Color(0.1f, 0.4f, 1f, 0f);
            Trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Trail.receiveShadows = false;
            // Emission starts off, so no streak is drawn until a flight turns it on.
            Trail.emitting = false;
        }

        RefreshRenderers();

        // DestroyImmediate takes effect right away, so the components are gone before the object
        // is deactivated below.
        foreach (var collider in root.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.DestroyImmediate(collider);
        }
        foreach (var rb in root.GetComponentsInChildren<Rigidbody>(true))
        {
            UnityEngine.Object.DestroyImmediate(rb);
        }
        foreach (var netView in root.GetComponentsInChildren<ZNetView>(true))
        {
            UnityEngine.Object.DestroyImmediate(netView);
        }
        if (ZNetScene.instance != null)
        {
            ZNetSceneSanityPatch.SanitizeInstances(ZNetScene.instance);
        }

        GameObject.SetActive(false);
    }

    /// <summary>
    /// Rescans the hierarchy, which matters after the visual is replaced. Shadows and probes are
    /// disabled on every renderer except the trail. Each material that has the properties gets
    /// emission enabled and its base color shifted 30% toward pale blue.
    /// </summary>
    internal void RefreshRenderers()
    {
        if (GameObject == null) return;
        Renderers = GameObject.GetComponentsInChildren<Renderer>(true);
        foreach (var renderer in Renderers)
        {
            if (renderer == Trail) continue;

            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            // Reading materials gives per-renderer instances, so the tint does not change shared
            // prefab materials; writing the array back applies the edits.
            var materials = renderer.materials;
            foreach (var material in materials)
            {
                if (material == null) continue;
                if (material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", new Color(0.25f, 0.65f, 1f) * 1.5f);
                }
                if (material.HasProperty("_Color"))
                {
                    var orig = material.GetColor("_Color");
                    // Example: an opaque pure red becomes (0.85, 0.255, 0.3) after the 0.3 lerp
                    // toward (0.5, 0.85, 1).
                    material.SetColor("_Color", Color.Lerp(orig, new Color(0.5f, 0.85f, 1f), 0.3f));
                }
            }
            renderer.materials = materials;
        }
    }

    internal void SetVisible(bool visible)
    {
        if (Renderers == null) return;
        for (int i = 0; i < Renderers.Length; i++)
        {
            if (Renderers[i] != null) Renderers[i].enabled = visible;
        }
    }

    internal void SetTrailActive(bool active)
    {
        if (Trail != null) Trail.emitting = active;
    }

    internal void ClearTrail()
    {
        if (Trail != null)
        {
            // Clear erases points already drawn, while SetTrailActive(false) only stops new ones.
            Trail.Clear();
            Trail.emitting = false;
        }
    }

    internal void Reset()
    {
        State = PhantomState.Inactive;
        Target = null;
        TargetInstanceId = 0;
        StartPosition = Vector3.zero;
        ControlPosition = Vector3.zero;
        TargetPosition = Vector3.zero;
        Velocity = Vector3.zero;
        Progress = 0f;
        Duration = 0f;
        StateTimer = 0f;
        SlotIndex = 0;
        ChainsRemaining = 0;
        TrailDetonateAt = 0f;
        ClearTrail();
        // Renderers are re-enabled before deactivation, so the next holder starts visible.
        SetVisible(true);

        if (GameObject != null)
        {
            GameObject.SetActive(false);
        }
    }
}
