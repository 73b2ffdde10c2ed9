/*
 * Looping idle lightning on the held hammer. Initialize attaches a state light, five arc lines
 * sharing one created material and a world-space spark emitter to the hammer's effect anchor, and
 * enables only as many arcs as the performance preset allows. Update re-randomizes the enabled
 * arcs at a preset cadence. BeginLandingFade schedules a fade 5 s ahead. When that time comes,
 * opacity drops over 0.55 s; at zero the light is released, the sparks stop, the arcs are hidden
 * and the component disables itself. CancelLandingFade resets both timers and restores the light,
 * sparks and arcs.
 */
using System;
using ValheimMjolnir.Configuration;
using System.Linq;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation;

/// <summary>
/// Local arcs, sparks and a state light around the held hammer. After a landing
/// delay the effect fades out, and a cancelled fade restores it.
/// </summary>
internal sealed class MjolnirPersistentHammerLightning : MonoBehaviour
{
    MjolnirConfig config;
    MjolnirHammerLight stateLight;
    Material material;
    /// <summary>
    /// All five lines are always built so that Cinematic can use every one; lower presets leave the
    /// extra lines disabled.
    /// </summary>
    readonly LineRenderer[] arcs = new LineRenderer[5];
    ParticleSystem sparks;
    float sparkRate;
    float nextArc;
    int activeArcCount;
    /// <summary>
    /// A negative value means no fade is scheduled or running.
    /// </summary>
    float landingFadeAt = -1f;
    float fadeStartedAt = -1f;

    internal void Initialize(MjolnirConfig settings)
    {
        config = settings;
        // Prefer the hammer's effect anchor, falling back to this transform.
        Transform owner = MjolnirEffects.FindHammerEffectAnchor(gameObject) ?? transform;
        stateLight = MjolnirEffects.CreateStateLight(owner, settings,
                                                      MjolnirLightPhase.Equipped);
        material = MjolnirEffects.CreateMaterial();
        // The default arm of 4 covers any preset not listed.
        activeArcCount = settings.Performance.Value switch
        {
            PerformancePreset.Low => 2,
            PerformancePreset.Medium => 3,
            PerformancePreset.Cinematic => 5,
            _ => 4
        };
        for (int i = 0; i < arcs.Length; i++)
        {
            GameObject child = new GameObject($"PersistentArc_{i + 1}");
            child.transform.SetParent(owner, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.material = material;
            line.useWorldSpace = false;
            // RefreshArcs divides by positionCount - 1, so both counts stay at 2 or above.
            line.positionCount = settings.Performance.Value == PerformancePreset.Low ? 4 : 7;
            line.numCapVertices = 3;
            // The first arc is brighter here and wider in RefreshArcs, which makes it the main
            // bolt.
            line.startColor = i == 0
                ? new Color(0.9f, 0.98f, 1f, 0.92f)
                : new Color(0.42f, 0.8f, 1f, 0.78f);
            line.endColor = new Color(0.24f, 0.56f, 1f, 0f);
            line.enabled = i < activeArcCount;
            arcs[i] = line;
        }
        BuildSparks(owner);
        // The arcs are shaped at full opacity straight away, so they are visible before the first
        // Update.
        RefreshArcs(1f);
    }

    void BuildSparks(Transform anchor)
    {
        GameObject child = new GameObject("Jalledex_Mjolnir_HammerSparks");
        child.transform.SetParent(anchor, false);
        sparks = child.AddComponent<ParticleSystem>();
        sparkRate = config.Performance.Value switch
        {
            PerformancePreset.Low => 4f,
            PerformancePreset.Medium => 8f,
            PerformancePreset.Cinematic => 16f,
            _ => 12f
        };
        // For example, Medium with an intensity of 3 clamps to 2 and gives 16 particles per
        // second.
        sparkRate *= Mathf.Clamp(config.LightningEffectIntensity.Value, 0.1f, 2f);
        var main = sparks.main;
        main.playOnAwake = false;
        main.loop = true;
        // World-space simulation leaves sparks behind when the hammer moves instead of dragging
        // them along.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.06f, 0.18f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 1.4f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.008f, 0.028f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.42f, 0.78f, 1f, 0.82f),
            new Color(0.96f, 1f, 1f, 1f));
        main.maxParticles = config.Performance.Value == PerformancePreset.Low ? 12 : 36;
        var emission = sparks.emission;
        emission.rateOverTime = sparkRate;
        var shape = sparks.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.28f;
        shape.radiusThickness = 0.35f;
        // The sparks share the arcs' material, which OnDestroy destroys once.
        sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
        sparks.Play();
    }

    internal void BeginLandingFade()
    {
        // Only the first call sets a deadline; repeated calls while a fade is pending do not push
        // it back.
        if (landingFadeAt < 0f) landingFadeAt = Time.time + 5f;
    }

    internal void CancelLandingFade()
    {
        landingFadeAt = -1f;
        fadeStartedAt = -1f;
        // The component is re-enabled because a finished fade disables it.
        enabled = true;
        MjolnirEffects.UpdateStateLight(stateLight, MjolnirLightPhase.Equipped, 1f);
        if (sparks != null)
        {
            var emission = sparks.emission;
            emission.rateOverTime = sparkRate;
            if (!sparks.isPlaying) sparks.Play();
        }
        for (int i = 0; i < arcs.Length; i++)
            if (arcs[i] != null) arcs[i].enabled = i < activeArcCount;
        RefreshArcs(1f);
    }

    void Update()
    {
        float opacity = 1f;
        if (landingFadeAt >= 0f && Time.time >= landingFadeAt)
        {
            // The fade start is stamped on the first frame past the deadline; for example, 0.275 s
            // into the fade gives opacity 0.5.
            fadeStartedAt = fadeStartedAt < 0f ? Time.time : fadeStartedAt;
            opacity = 1f - Mathf.Clamp01((Time.time - fadeStartedAt) / 0.55f);
            if (sparks != null)
            {
                var emission = sparks.emission;
                emission.rateOverTime = sparkRate * opacity;
            }
            // During the fade, the light is set to Idle at zero on every frame, whatever the arc
            // opacity.
            MjolnirEffects.UpdateStateLight(stateLight, MjolnirLightPhase.Idle, 0f);
            if (opacity <= 0f)
            {
                MjolnirEffects.ReleaseStateLight(stateLight);
                sparks?.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                for (int i = 0; i < arcs.Length; i++)
                    if (arcs[i] != null) { arcs[i].widthMultiplier = 0f; arcs[i].enabled = false; }
                enabled = false;
                return;
            }
        }
        // Arc widths during the fade change only at this cadence, so they step down rather than
        // shrinking every frame.
        if (Time.time < nextArc) return;
        float arcTiming = config.Performance.Value switch
        {
            PerformancePreset.Low => 0.19f,
            PerformancePreset.Medium => 0.13f,
            _ => 0.09f
        };
        nextArc = Time.time + arcTiming;
        RefreshArcs(opacity);
    }

    void RefreshArcs(float opacity)
    {
        for (int i = 0; i < arcs.Length; i++)
        {
            LineRenderer line = arcs[i];
            if (line == null || !line.enabled) continue;
            // Each arc starts 0.22 to 0.46 out and ends 0.04 to 0.18 from the anchor, so it runs
            // inward.
            Vector3 from = UnityEngine.Random.onUnitSphere *
                           UnityEngine.Random.Range(0.22f, 0.46f);
            Vector3 to = UnityEngine.Random.onUnitSphere *
                         UnityEngine.Random.Range(0.04f, 0.18f);
            Vector3 axis = (to - from);
            // The normal is perpendicular to the arc and is used as the direction of sideways
            // jitter.
            Vector3 normal = Vector3.Cross(axis.normalized,
                                           UnityEngine.Random.onUnitSphere).normalized;
            for (int p = 0; p < line.positionCount; p++)
            {
                float t = p / (float)(line.positionCount - 1);
                // sin(t·π) is 0 at both ends, so the endpoints stay put while the middle point (p
                // = 3 of 7) can swing up to ±0.09.
                Vector3 jitter = normal *
                    UnityEngine.Random.Range(-0.09f, 0.09f) * Mathf.Sin(t * Mathf.PI);
                line.SetPosition(p, Vector3.Lerp(from, to, t) + jitter);
            }
            // For example, a secondary arc at intensity 1 and opacity 0.5 gets 0.022 × 0.5 =
            // 0.011.
            line.widthMultiplier = ((i == 0 ? 0.04f : 0.022f) *
                                    config.LightningEffectIntensity.Value * opacity);
        }
    }

    void OnDestroy()
    {
        MjolnirEffects.ReleaseStateLight(stateLight);
        stateLight = null;
        if (material != null) { Destroy(material); material = null; }
    }
}
