using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ValheimMjolnir.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation;

/// <summary>One scheduled presentation command.</summary>
internal readonly struct MjolnirPresentationStep
{
    internal MjolnirPresentationStep(float delaySeconds, Action action)
    {
        // Negative delays clamp to zero, so those steps run on the first Update.
        DelaySeconds = Mathf.Max(0f, delaySeconds);
        Action = action;
    }

    internal float DelaySeconds { get; }
    internal Action Action { get; }
}

/// <summary>
/// Runs scheduled presentation steps in order of their delay and destroys
/// itself once every step has run. A failing step is logged and skipped.
/// </summary>
internal sealed class MjolnirPresentationSequence : MonoBehaviour
{
    MjolnirPresentationStep[] steps = Array.Empty<MjolnirPresentationStep>();
    float started;
    int next;

    internal void Initialize(MjolnirPresentationStep[] scheduledSteps)
    {
        steps = scheduledSteps;
        // Sorts the caller's array in place. Array.Sort is not stable, so steps with equal delays
        // may run in any order.
        Array.Sort(steps, (left, right) => left.DelaySeconds.CompareTo(right.DelaySeconds));
        started = Time.time;
        next = 0;
    }

    void Update()
    {
        float age = Time.time - started;
        // Every step already due runs in the same frame, so a long frame never holds later steps
        // back.
        while (next < steps.Length && steps[next].DelaySeconds <= age)
        {
            // The index advances before the call, so a throwing step is skipped rather than
            // retried each frame.
            Action action = steps[next++].Action;
            try { action(); }
            catch (Exception e)
            {
                Debug.LogWarning("Mjolnir boss-derived presentation step failed: " + e.Message);
            }
        }
        // An empty step array destroys the object on its first Update.
        if (next >= steps.Length) Destroy(gameObject);
    }

    void OnDestroy()
    {
        steps = Array.Empty<MjolnirPresentationStep>();
        next = 0;
    }
}

/// <summary>Fades a line visual over its lifetime and releases its owned material.</summary>
internal sealed class MjolnirTransientEffect : MonoBehaviour
{
    Material material;
    LineRenderer line;
    float lifetime;
    float age;
    float initialWidth;

    internal void Initialize(Material ownedMaterial, LineRenderer renderer, float duration)
    {
        material = ownedMaterial;
        line = renderer;
        // The same 0.05 s floor keeps the fade division finite.
        lifetime = Mathf.Max(0.05f, duration);
        // The starting width is captured once. Every Update then overwrites widthMultiplier with a
        // fraction of it.
        initialWidth = renderer.widthMultiplier;
    }

    void Update()
    {
        age += Time.deltaTime;
        float fade = 1f - Mathf.Clamp01(age / lifetime);
        if (line != null) line.widthMultiplier = initialWidth * fade;
        if (age >= lifetime) Destroy(gameObject);
    }

    void OnDestroy()
    {
        if (material != null) Destroy(material);
    }
}

/// <summary>
/// Owns cloned native-effect materials for a prefab graph and destroys them
/// together with its game object.
/// </summary>
internal sealed class MjolnirOwnedNativeMaterials : MonoBehaviour
{
    List<Material> materials;

    internal void Initialize(List<Material> ownedMaterials) { materials = ownedMaterials; }

    void OnDestroy()
    {
        if (materials == null) return;
        for (int i = 0; i < materials.Count; i++)
            if (materials[i] != null) Destroy(materials[i]);
        // The list is held by reference, so clearing it also empties it for anyone else holding
        // it.
        materials.Clear();
        materials = null;
    }
}

/// <summary>Pooled native impact that caches its particle systems.</summary>
internal sealed class MjolnirNativeImpactPoolEntry : MonoBehaviour
{
    internal ParticleSystem[] Particles { get; private set; } = Array.Empty<ParticleSystem>();
    internal void Initialize() { Particles = GetComponentsInChildren<ParticleSystem>(true); }
}

/// <summary>Expires a fire-and-forget Valheim effect graph or returns it to its pool.</summary>
internal sealed class MjolnirNativeEffectCleanup : MonoBehaviour
{
    float expiresAt;
    string poolKey;

    internal void Initialize(float lifetime, string nativePoolKey = null)
    {
        // The lifetime is clamped to 0.1–30 s. For example, 60 s expires after 30 s.
        expiresAt = Time.time + Mathf.Clamp(lifetime, 0.1f, 30f);
        poolKey = nativePoolKey;
        enabled = true;
    }

    void Update()
    {
        if (Time.time < expiresAt) return;
        // Disabled first so expiry handling runs only once.
        enabled = false;
        if (poolKey != null)
        {
            // The key is cleared before recycling, so a later Initialize without a key destroys
            // instead of recycling.
            string key = poolKey;
            poolKey = null;
            MjolnirEffects.RecycleNativeImpact(gameObject, key);
        }
        else MjolnirEffects.DestroyNativeEffectGraph(gameObject);
    }
}
