/*
 * A timed aura that holds an Aura-phase state light and spawns charge arcs on its object at
 * randomized intervals. Initialize must run before the first Update, because Update reads config.
 * When the duration passes, the object destroys itself and OnDestroy releases the light.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation
{
    internal sealed class MjolnirHammerAura : MonoBehaviour
    {
        private MjolnirConfig config;
        private MjolnirHammerLight stateLight;
        private float expiresAt;
        private float nextArc;

        internal void Initialize(MjolnirConfig settings, float duration)
        {
            config = settings;
            expiresAt = Time.time + Mathf.Max(0.05f, duration);
            stateLight = MjolnirEffects.CreateStateLight(
                transform,
                settings,
                MjolnirLightPhase.Equipped);
        }

        private void Update()
        {
            if (Time.time >= expiresAt)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            if (Time.time < nextArc)
            {
                return;
            }

            float baseSeconds = config.Performance.Value == PerformancePreset.Low
                ? 0.24f
                : (config.Performance.Value == PerformancePreset.Medium ? 0.16f : 0.11f);
            // Intervals jitter by ±20%: Medium's 0.16 s becomes 0.128 to 0.192 s, and Low's 0.24 s
            // becomes 0.192 to 0.288 s.
            nextArc = Time.time + UnityEngine.Random.Range(baseSeconds * 0.8f, baseSeconds * 1.2f);
            MjolnirEffects.CreateChargeArc(
                transform,
                config,
                UnityEngine.Random.Range(0.75f, 1f),
                false);
        }

        private void OnDestroy()
        {
            MjolnirEffects.ReleaseStateLight(stateLight);
            stateLight = null;
        }
    }
}
