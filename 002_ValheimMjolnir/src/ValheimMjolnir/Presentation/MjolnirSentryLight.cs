/*
 * Gives the sentry a shadow-casting pixel light it owns, sized from the vanilla wisp ball's light
 * when one is found and from fallback constants otherwise. Attach creates a child holder and
 * builds the light on it. Each frame, Update computes a target intensity from a slow sine breath,
 * occasional random shimmer, a decaying surge and two config scales, then hands that target to the
 * flicker component. LateUpdate keeps the final intensity from falling far below the target.
 */
using UnityEngine;
using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// A dedicated wisp-coloured light. Shadow casting requires a real Unity light,
    /// so the wisp's look is copied onto a light this component owns outright.
    /// </summary>
    internal sealed class MjolnirSentryLight : MonoBehaviour
    {
        private Light light;
        private LightFlicker flicker;
        private MjolnirConfig config;
        private float baseIntensity;
        private float surge;
        private float target;

        private const float FallbackIntensity = 3f;
        private const float FallbackRange = 16f;

        /// <summary>
        /// Returns null on a null graphics device or when there is no parent, so callers have to
        /// tolerate a missing light.
        /// </summary>
        internal static MjolnirSentryLight Attach(Transform parent, MjolnirConfig config)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                || parent == null)
            {
                return null;
            }

            var holder = new GameObject("Jalledex_Mjolnir_SentryLight");
            holder.transform.SetParent(parent, false);
            var presence = holder.AddComponent<MjolnirSentryLight>();
            presence.Build(config);
            return presence;
        }

        /// <summary>
        /// Extra illumination. <see cref="Update"/> eases back down once
        /// <c>surge</c> stops being refreshed.
        /// </summary>
        internal void Surge(float amount)
        {
            // Keeping the maximum means a weaker surge never cuts short a stronger one still
            // fading.
            surge = Mathf.Max(surge, amount);
        }

        private void Build(MjolnirConfig settings)
        {
            config = settings;

            Light wispLight = WispLight();
            float native = wispLight != null ? wispLight.intensity : FallbackIntensity;
            float nativeRange = wispLight != null ? wispLight.range : FallbackRange;

            light = MjolnirLighting.CreateEmitter(
                transform, MjolnirLighting.SceneColor(), LightRenderMode.ForcePixel);
            // The range is 2.2 times the wisp's but never less than 16; for example, a wisp range
            // of 5 still gives 16.
            light.range = Mathf.Max(FallbackRange, nativeRange * 2.2f);
            light.shadows = LightShadows.Soft;
            light.shadowStrength = 0.8f;
            light.shadowBias = 0.05f;

            // The base intensity is 2.5 times the wisp's, with a floor of 3.
            baseIntensity = Mathf.Max(FallbackIntensity, native * 2.5f);
            flicker = MjolnirLighting.AttachFlicker(light, 0.18f, 7f, 0.015f);
            var lod = light.gameObject.AddComponent<LightLod>();
            // LightLod is set to fade only shadows, beyond 30 units, and its baseline is seeded
            // with the light's current range and shadow strength.
            lod.m_lightLod = false;
            lod.m_shadowLod = true;
            lod.m_shadowDistance = 30f;
            MjolnirNativeLightAccess.SeedLodBaseline(lod, light.range, light.shadowStrength);
        }

        private void Update()
        {
            // Surge decays at 3 per second, so a surge of 1 is gone in about a third of a second
            // unless Surge is called again.
            surge = Mathf.MoveTowards(surge, 0f, Time.deltaTime * 3f);

            // A slow breathing, far calmer than the torch's candle flicker.
            float breath = 1f + Mathf.Sin(Time.time * 2.1f) * 0.1f;
            // On roughly 12% of frames, a shimmer of 0.25 to 0.7 is added on top of the breath.
            float shimmer = Random.value < 0.12f ? Random.Range(0.25f, 0.7f) : 0f;

            // Example: a base of 3, breath of 1.1, no shimmer or surge, brightness 1 and scale 1
            // give a target of 3.3.
            target = baseIntensity
                * (breath + shimmer + surge)
                * Mathf.Clamp(config.SentryBrightness.Value, 0.1f, 3f)
                * MjolnirLighting.ConfiguredScale(config);

            light.color = MjolnirLighting.SceneColor();
            MjolnirNativeLightAccess.SetBaseIntensity(flicker, target);
            // When the flicker is not being driven, the base intensity set on it has no effect, so
            // the light is set directly.
            if (!MjolnirLighting.FlickerIsDriven())
            {
                light.intensity = target;
            }
        }

        private void LateUpdate()
        {
            // Runs after the frame's Update work. It holds the intensity at no less than 85% of
            // the target and turns the light back on if anything switched it off earlier in the
            // frame.
            light.intensity = Mathf.Max(light.intensity, target * 0.85f);
            light.enabled = true;
        }

        private static Light WispLight()
        {
            GameObject ball = MjolnirMistClearer.Wisp?.m_ballPrefab;
            return ball != null ? ball.GetComponentInChildren<Light>(true) : null;
        }
    }
}
