/*
 * A pooled light that plays a single strike flash. Build creates a dark, disabled light and
 * flicker once. Fire configures and enables both for one strike, so it must follow Build. Update
 * then scales intensity by the strike envelope each frame until the lifetime ends, then darkens
 * everything and hands the component back through MjolnirLighting.ReleaseFlash.
 */
using ValheimMjolnir.Core.Gameplay;
using UnityEngine;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// A pooled one-shot strike flash. Follows the strike envelope over its lifetime, then turns
    /// itself off and returns to the pool.
    /// </summary>
    internal sealed class MjolnirFlashLight : MonoBehaviour
    {
        private Light light;
        private LightFlicker flicker;
        /// <summary>
        /// Seconds since the last Fire, measured against lifetime.
        /// </summary>
        private float age;
        private float lifetime;
        private float peakIntensity;

        internal void Build()
        {
            light = MjolnirLighting.CreateEmitter(transform, MjolnirLighting.NativeColor, LightRenderMode.Auto);
            light.shadows = LightShadows.Hard;
            flicker = MjolnirLighting.AttachFlicker(light, 0.18f, 9f, 0f);
            // A zero base intensity keeps the flicker dark until Fire sets the peak.
            MjolnirNativeLightAccess.SetBaseIntensity(flicker, 0f);
            flicker.enabled = false;
            light.intensity = 0f;
            light.enabled = false;
            // Keeps Update from running until Fire re-enables the component.
            enabled = false;
        }

        internal void Fire(Color color, float intensity, float range, float duration, bool castShadows, float shadowStrength, LightRenderMode renderMode, float flickerSpeed)
        {
            age = 0f;
            // The 0.05 s floor keeps age / lifetime finite. For example, a duration of 0 plays for
            // 0.05 s.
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
            // Restarts the flicker's timer so each strike begins from the same point.
            MjolnirNativeLightAccess.SetFlickerTime(flicker, 0f);
            flicker.enabled = true;
            enabled = true;
        }

        private void Update()
        {
            age += Time.deltaTime;
            float envelope = LightningLightMath.StrikeEnvelope(age / lifetime);
            MjolnirNativeLightAccess.SetBaseIntensity(flicker, peakIntensity * envelope);
            // When the flicker is not driven, the intensity is written here directly rather than
            // only through the flicker's base intensity.
            if (!MjolnirLighting.FlickerIsDriven())
            {
                light.intensity = peakIntensity * envelope;
            }

            if (age < lifetime)
            {
                return;
            }

            // The final frame still applies the envelope at a ratio of 1 or more before shutdown.
            enabled = false;
            flicker.enabled = false;
            light.intensity = 0f;
            light.enabled = false;
            MjolnirLighting.ReleaseFlash(this);
        }
    }
}
