/*
 * Short-lived and fading lightning visuals around the hammer, plus a holder that frees a material.
 * MjolnirHammerAura lives for a fixed span after Initialize. It holds a channel-phase state light,
 * spawns charge arcs at jittered preset intervals, and releases the light when its object is
 * destroyed. MjolnirFlightLightningAura is steered by Begin, SetIntensity and Stop, which only set
 * a target and re-enable the component. Its Update then eases toward that target, rebuilds or
 * rescales two orbits, and disables itself once faded out. Initialize must run before any Update,
 * because both Update methods read config.
 */
using System;
using System.Linq;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation;

/// <summary>
/// Short-lived aura with a channel state light. It emits charge arcs at a
/// preset-dependent interval and destroys itself when its duration ends.
/// </summary>
internal sealed class MjolnirHammerAura : MonoBehaviour
{
    MjolnirConfig config;
    MjolnirHammerLight stateLight;
    float expiresAt;
    float nextArc;

    internal void Initialize(MjolnirConfig settings, float duration)
    {
        config = settings;
        // The duration is floored at 0.05 s, so a zero or negative value still gives a brief life;
        // for example, duration 2 at Time.time 10 expires at 12.
        expiresAt = Time.time + Mathf.Max(0.05f, duration);
        stateLight = MjolnirEffects.CreateStateLight(transform, settings,
                                                      MjolnirLightPhase.Channel);
    }

    void Update()
    {
        // Expiry is checked first, so no arc spawns on the frame of destruction; nextArc starts at
        // 0, so the first Update after Initialize emits an arc at once.
        if (Time.time >= expiresAt) { Destroy(gameObject); return; }
        if (Time.time < nextArc) return;
        float baseInterval = config.Performance.Value switch
        {
            PerformancePreset.Low => 0.24f,
            PerformancePreset.Medium => 0.16f,
            _ => 0.11f
        };
        float interval = baseInterval;
        // The next arc is jittered by ±20%; for example, Medium's 0.16 s gives a next arc 0.128 to
        // 0.192 s later.
        nextArc = Time.time + UnityEngine.Random.Range(interval * 0.8f, interval * 1.2f);
        MjolnirEffects.CreateChargeArc(transform, config,
            UnityEngine.Random.Range(0.75f, 1f), false);
    }

    void OnDestroy()
    {
        MjolnirEffects.ReleaseStateLight(stateLight);
        stateLight = null;
    }
}

/// <summary>
/// Two procedural streak orbits and a flight state light that fade towards a
/// target intensity while the hammer flies.
/// </summary>
internal sealed class MjolnirFlightLightningAura : MonoBehaviour
{
    MjolnirConfig config;
    MjolnirProceduralLightningOrbit primaryOrbit;
    MjolnirProceduralLightningOrbit secondaryOrbit;
    MjolnirHammerLight stateLight;
    float currentIntensity;
    float targetIntensity;
    float nextRefresh;
    bool initialized;

    internal void Initialize(MjolnirConfig settings)
    {
        config = settings;
        // A repeated Initialize only swaps config; the light and orbits are built once, so they
        // are never duplicated.
        if (initialized) return;
        initialized = true;
        stateLight = MjolnirEffects.CreateStateLight(transform, settings,
                                                      MjolnirLightPhase.Flight);
        primaryOrbit = MjolnirProceduralLightningOrbit.Create(transform,
            "Jalledex_Mjolnir_FlightLightningPrimary", true, settings);
        secondaryOrbit = MjolnirProceduralLightningOrbit.Create(transform,
            "Jalledex_Mjolnir_FlightLightningSecondary", true, settings);
    }

    internal void Begin()
    {
        // 0.58 is the same floor that SetIntensity clamps to, so flight starts at the weakest
        // visible level.
        targetIntensity = 0.58f;
        enabled = true;
    }

    internal void SetIntensity(float normalizedIntensity)
    {
        // For example, 0.2 becomes 0.58 and 1.5 becomes 1.
        targetIntensity = Mathf.Clamp(normalizedIntensity, 0.58f, 1f);
        enabled = true;
    }

    internal void Stop()
    {
        targetIntensity = 0f;
        // The component stays enabled so Update can fade down to zero and then disable itself.
        enabled = true;
    }

    void Update()
    {
        // Fading up runs slower than fading down: 0 to 0.58 takes about 0.21 s at 2.8/s, and 1 to
        // 0 takes about 0.24 s at 4.2/s.
        float fadeSpeed = targetIntensity > currentIntensity ? 2.8f : 4.2f;
        currentIntensity = Mathf.MoveTowards(currentIntensity, targetIntensity,
                                              fadeSpeed * Time.deltaTime);
        // Once faded out with a zero target, the orbits are hidden, the light is released and
        // Update stops until Begin or SetIntensity re-enables it.
        if (currentIntensity <= 0.001f && targetIntensity <= 0f)
        {
            currentIntensity = 0f;
            Hide();
            MjolnirEffects.ReleaseStateLight(stateLight);
            enabled = false;
            return;
        }
        Show();
        MjolnirEffects.UpdateStateLight(stateLight, MjolnirLightPhase.Flight,
                                         currentIntensity);
        // For example, LightningEffectIntensity 1 at intensity 0.58 gives 1.7 + 0.7 × 0.58 =
        // 2.106.
        float width = config.LightningEffectIntensity.Value *
                      Mathf.Lerp(1.7f, 2.4f, currentIntensity);
        // Streak geometry is rebuilt only at this cadence; the frames between refreshes only
        // rescale width through SetOpacity.
        if (Time.time >= nextRefresh)
        {
            float refreshInterval = config.Performance.Value == PerformancePreset.Low
                ? 0.085f
                : 0.045f;
            nextRefresh = Time.time + refreshInterval;
            primaryOrbit?.Refresh(currentIntensity, width);
            // The second orbit is drawn at 90% intensity and 92% width so that the two read as
            // separate layers.
            secondaryOrbit?.Refresh(currentIntensity * 0.9f, width * 0.92f);
        }
        else
        {
            primaryOrbit?.SetOpacity(currentIntensity);
            secondaryOrbit?.SetOpacity(currentIntensity * 0.9f);
        }
    }

    void Show()
    {
        primaryOrbit?.Show();
        secondaryOrbit?.Show();
    }

    void Hide()
    {
        primaryOrbit?.Hide();
        secondaryOrbit?.Hide();
    }

    void OnDestroy()
    {
        // Cleanup also runs if a fade already released the light, so ReleaseStateLight is reached
        // again here.
        primaryOrbit?.Destroy();
        secondaryOrbit?.Destroy();
        MjolnirEffects.ReleaseStateLight(stateLight);
        primaryOrbit = null;
        secondaryOrbit = null;
        stateLight = null;
    }
}

/// <summary>Owns a duplicated native material and releases it with its visual.</summary>
internal sealed class MjolnirMaterialOwner : MonoBehaviour
{
    internal Material Material { get; set; }

    void OnDestroy()
    {
        // A material created at runtime is not destroyed together with the objects that use it, so
        // it is freed here.
        if (Material != null) Destroy(Material);
    }
}
