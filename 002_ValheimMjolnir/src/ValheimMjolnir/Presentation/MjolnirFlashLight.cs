/*
 * A pooled strike flash. Build creates a dark, disabled light with a flicker component and must
 * run once before Fire. Fire configures the light and starts it, and Update scales the intensity
 * by LightningLightMath.StrikeEnvelope over the flash lifetime. When the lifetime ends, the flash
 * switches itself off and returns itself through MjolnirLighting.ReleaseFlash.
 */
using UnityEngine;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// One pooled native flash light.  Calling Fire() restarts the impulse without
    /// allocating a new Unity object.
    /// </summary>
    internal sealed class MjolnirFlashLight : MonoBehaviour
    {
        private Light light;
        private LightFlicker flicker;
        private float age;
        private float lifetime;
        private float peakIntensity;

        internal void Build()
        {
            light = MjolnirLighting.CreateEmitter(transform, MjolnirLighting.NativeColor, LightRenderMode.Auto);
            light.shadows = LightShadows.Hard;
            flicker = MjolnirLighting.AttachFlicker(light, 0.18f, 9f, 0f);
            MjolnirNativeLightAccess.SetBaseIntensity(flicker, 0f);
            flicker.enabled = false;
            light.intensity = 0f;
            light.enabled = false;
            // Everything starts dark and disabled, so Update does not run until Fire enables the
            // component.
            enabled = false;
        }

        internal void Fire(Color color,
            float intensity,
            float range,
            float duration,
            bool castShadows,
            float shadowStrength,
            LightRenderMode renderMode,
            float flickerSpeed)
        {
            age = 0f;
            // The 0.05 second floor keeps the age/lifetime division in Update finite even for zero
            // or negative durations.
            lifetime = Mathf.Max(0.05f, duration);
            peakIntensity = Mathf.Max(0f, intensity);

            light.color = color;
            light.range = Mathf.Max(0.5f, range);
            light.renderMode = renderMode;
            light.shadows = castShadows ? LightShadows.Hard : LightShadows.None;
            light.shadowStrength = shadowStrength;
            light.intensity = 0f;
            light.enabled = true;
            flicker.m_flickerSpeed = flickerSpeed;
            MjolnirNativeLightAccess.SetBaseIntensity(flicker, peakIntensity);
            // Resetting the flicker time makes each reuse start its flicker from the same point.
            MjolnirNativeLightAccess.SetFlickerTime(flicker, 0f);
            flicker.enabled = true;
            enabled = true;
        }

        private void Update()
        {
            age += Time.deltaTime;
            // Age over lifetime is normalized progress: 0.1 s into a 0.2 s flash gives 0.5, and
            // the last frame can pass 1.
            float envelope = LightningLightMath.StrikeEnvelope(age / lifetime);
            MjolnirNativeLightAccess.SetBaseIntensity(flicker, peakIntensity * envelope);
            // When the flicker drives the light, it works from the base intensity set above;
            // otherwise the light is written directly.
            if (!MjolnirLighting.FlickerIsDriven())
            {
                light.intensity = peakIntensity * envelope;
            }

            if (age >= lifetime)
            {
                enabled = false;
                flicker.enabled = false;
                light.intensity = 0f;
                light.enabled = false;
                // ReleaseFlash runs only after the light, flicker and component are all off, so a
                // reused flash starts dark.
                MjolnirLighting.ReleaseFlash(this);
            }
        }
    }
}
