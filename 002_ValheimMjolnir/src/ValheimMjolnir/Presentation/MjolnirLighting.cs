using System;
using System.Collections.Generic;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// Shared, template-driven lightning light. The native strike prefab's own lights are read once
    /// and used as the template — colour, render mode, shadow strength and the native flicker
    /// frequency. Scene colour, exposure and fog are read live on every use rather than cached.
    /// </summary>
    internal static class MjolnirLighting
    {
        /// <summary>
        /// Looked up only through ZNetScene, so no template exists until a world has loaded.
        /// </summary>
        private const string LightningPrefabName = "fx_Lightning";

        /// <summary>Peak intensity of a strike flash at scale 1.</summary>
        private const float FlashIntensity = 3.2f;
        private const float FlashRange = 11f;

        /// <summary>Distance from the camera beyond which a fresh strike flash is skipped outright.</summary>
        private const float FlashCullDistance = 70f;

        /// <summary>The most finished strike flashes kept for reuse.</summary>
        private const int MaximumPooledFlashes = 10;
        /// <summary>The most strike flashes simultaneously allocated in the scene.</summary>
        private const int MaximumConcurrentFlashes = 6;

        private static bool templateProbed;

        /// <summary>
        /// Fallback template values. They stay when the probe finds no prefab or no light, and when
        /// the native shadow strength or flicker speed is zero.
        /// </summary>
        private static Color nativeColor = new Color(0.62f, 0.8f, 1f, 1f);
        private static float nativeShadowStrength = 0.8f;
        private static LightRenderMode nativeRenderMode = LightRenderMode.Auto;
        private static float nativeFlickerSpeed = 9f;

        internal static Color NativeColor
        {
            get
            {
                ProbeNativeTemplate();
                return nativeColor;
            }
        }

        /// <summary>
        /// Reads the native strike prefab's own lights the first time it is needed (ZNetScene is only
        /// populated once the world loads, not at plugin init). Only the brightest light is used as
        /// the template.
        /// </summary>
        private static void ProbeNativeTemplate()
        {
            // A null ZNetScene leaves templateProbed false, so the next call tries again. Once the
            // flag is set, a missing prefab or light is not retried until Dispose.
            if (templateProbed || ZNetScene.instance == null)
            {
                return;
            }
            templateProbed = true;

            GameObject prefab = ZNetScene.instance.GetPrefab(LightningPrefabName);
            if (prefab == null)
            {
                return;
            }

            Light brightest = null;
            // Includes inactive children. Only a strictly greater intensity replaces the current
            // pick, so a tie keeps the first light found.
            Light[] lights = prefab.GetComponentsInChildren<Light>(true);
            foreach (Light candidate in lights)
            {
                if (candidate != null && (brightest == null || candidate.intensity > brightest.intensity))
                {
                    brightest = candidate;
                }
            }
            if (brightest == null)
            {
                return;
            }

            nativeColor = brightest.color;
            nativeRenderMode = brightest.renderMode;
            // A native shadow strength of 0 would cast nothing — keep the default in that case.
            if (brightest.shadowStrength > 0f)
            {
                nativeShadowStrength = brightest.shadowStrength;
            }

            LightFlicker nativeFlicker = brightest.GetComponent<LightFlicker>();
            if (nativeFlicker != null && nativeFlicker.m_flickerSpeed > 0f)
            {
                nativeFlickerSpeed = nativeFlicker.m_flickerSpeed;
            }
        }

        /// <summary>Intensity multiplier for the live scene's ambient brightness and interior state.</summary>
        internal static float Exposure()
        {
            float ambient = RenderSettings.ambientLight.grayscale;
            return LightningLightMath.ExposureScale(ambient, IsInterior());
        }

        /// <summary>Range multiplier for the live scene's fog density and interior state.</summary>
        internal static float RangeScale()
        {
            // With fog switched off, density counts as zero whatever fogDensity still holds.
            float fogDensity = RenderSettings.fog ? RenderSettings.fogDensity : 0f;
            return LightningLightMath.RangeScale(fogDensity, IsInterior());
        }

        /// <summary>Nudges the native colour toward the live fog colour — never touches the cached
        /// native colour itself.</summary>
        internal static Color SceneColor()
        {
            Color native = NativeColor;
            if (!RenderSettings.fog)
            {
                return native;
            }
            // Moves 12% of the way to the fog colour: native (0.62, 0.8, 1) under black fog gives
            // (0.546, 0.704, 0.88).
            return Color.Lerp(native, RenderSettings.fogColor, 0.12f);
        }

        /// <summary>Folds the configured lightning effect intensity (0.1–2.0) and the reduced flash
        /// option into one common multiplier.</summary>
        internal static float ConfiguredScale(MjolnirConfig config)
        {
            // Example: 2.0 with reduced flash gives 1.0; a configured 0.05 is raised to 0.1, then
            // halved to 0.05 when reduced.
            float scale = Mathf.Clamp(config.LightningEffectIntensity.Value, 0.1f, 2f);
            // "Reduced lightning flash" halves the brightness rather than removing the light.
            if (config.ReducedLightningFlash.Value)
            {
                scale *= 0.5f;
            }
            return scale;
        }

        /// <summary>
        /// One strike's own short flash light. Returns false — nothing created — when there is no
        /// graphics device, the scale is not positive, the concurrency cap would be exceeded, or the
        /// strike is too far from the camera.
        /// </summary>
        internal static bool Flash(Vector3 position, float scale, float duration, MjolnirConfig config, int concurrencyBudget = MaximumConcurrentFlashes)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || scale <= 0f)
            {
                return false;
            }
            // The caller's budget can only lower the cap of 6, never raise it; a budget of 0 or
            // less refuses every flash.
            if (ActiveFlashes.Count >= Mathf.Min(MaximumConcurrentFlashes, concurrencyBudget))
            {
                return false;
            }

            // Without a main camera, nothing is culled by distance.
            Camera camera = Utils.GetMainCamera();
            if (camera != null && Vector3.Distance(camera.transform.position, position) > FlashCullDistance)
            {
                return false;
            }

            // Fire reads the native shadow strength, render mode and flicker speed fields
            // directly, and those reads do not probe, so the probe must run first.
            ProbeNativeTemplate();
            MjolnirFlashLight flash = AcquireFlash();
            flash.transform.SetParent(null, false);
            flash.transform.position = position;
            // Intensity at scale 1 is 3.2 × exposure × configured scale. The range factor is 0.55
            // + 0.45 × scale, clamped: scale 1 gives 11, scale 2 hits the 1.4 cap at 15.4, and
            // scale near 0 gives about 6.05. Duration is at least 0.08 s.
            flash.Fire(
                SceneColor(),
                FlashIntensity * Mathf.Clamp(scale, 0f, 2f) * Exposure() * ConfiguredScale(config),
                FlashRange * Mathf.Clamp(0.55f + (scale * 0.45f), 0.55f, 1.4f) * RangeScale(),
                Mathf.Max(0.08f, duration),
                ShouldCastShadows(config),
                nativeShadowStrength,
                nativeRenderMode,
                nativeFlickerSpeed);
            return true;
        }

        /// <summary>Shadows need a non-low performance mode, a shadow light budget and shadows enabled
        /// in the quality settings.</summary>
        private static bool ShouldCastShadows(MjolnirConfig config)
        {
            if (config.Performance.Value == PerformancePreset.Low || LightLod.m_shadowLimit == 0)
            {
                return false;
            }
            return QualitySettings.shadows != ShadowQuality.Disable;
        }

        private static bool IsInterior()
        {
            Player player = Player.m_localPlayer;
            return player != null && player.InInterior();
        }

        private static readonly Stack<MjolnirFlashLight> FlashPool = new Stack<MjolnirFlashLight>();
        private static readonly HashSet<MjolnirFlashLight> ActiveFlashes = new HashSet<MjolnirFlashLight>();

        private static MjolnirFlashLight AcquireFlash()
        {
            // Pooled entries whose objects were destroyed elsewhere compare equal to null, so they
            // are dropped here instead of reused.
            while (FlashPool.Count > 0)
            {
                MjolnirFlashLight pooled = FlashPool.Pop();
                if (pooled != null)
                {
                    pooled.gameObject.SetActive(true);
                    ActiveFlashes.Add(pooled);
                    return pooled;
                }
            }

            // Pool empty: a new flash is built. The concurrency check in Flash, not this method,
            // limits how many exist at once.
            GameObject holder = new GameObject("Jalledex_Mjolnir_FlashLight");
            MjolnirFlashLight created = holder.AddComponent<MjolnirFlashLight>();
            created.Build();
            ActiveFlashes.Add(created);
            return created;
        }

        internal static void ReleaseFlash(MjolnirFlashLight flash)
        {
            if (flash == null)
            {
                return;
            }
            // Leaves the active set before it is pooled or destroyed, so it stops counting toward
            // the concurrency cap.
            ActiveFlashes.Remove(flash);
            flash.transform.SetParent(null, false);
            // At most 10 finished flashes are kept inactive; any beyond that are destroyed.
            if (FlashPool.Count >= MaximumPooledFlashes)
            {
                UnityEngine.Object.Destroy(flash.gameObject);
            }
            else
            {
                flash.gameObject.SetActive(false);
                FlashPool.Push(flash);
            }
        }

        /// <summary>
        /// Destroys every active and pooled flash and marks the template for re-probing. Native
        /// values already read stay in use until a new probe replaces them.
        /// </summary>
        internal static void Dispose()
        {
            foreach (MjolnirFlashLight flash in ActiveFlashes)
            {
                if (flash != null)
                {
                    UnityEngine.Object.Destroy(flash.gameObject);
                }
            }
            ActiveFlashes.Clear();

            while (FlashPool.Count > 0)
            {
                MjolnirFlashLight pooled = FlashPool.Pop();
                if (pooled != null)
                {
                    UnityEngine.Object.Destroy(pooled.gameObject);
                }
            }
            // A subsequent load may have a different native template — re-probe.
            templateProbed = false;
        }

        // Factories shared by MjolnirFlashLight and MjolnirHammerLight — one place that knows how a
        // Mjolnir light is built.

        /// <summary>A child point light with the given colour and render mode.</summary>
        internal static Light CreateEmitter(Transform parent, Color color, LightRenderMode renderMode)
        {
            GameObject holder = new GameObject("Emitter");
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;

            Light light = holder.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.renderMode = renderMode;
            // These lights add no indirect bounce lighting.
            light.bounceIntensity = 0f;
            // Placeholder only; every caller sets intensity to 0 before the light is shown.
            light.intensity = 1f;
            return light;
        }

        /// <summary>
        /// Wires a native LightFlicker owned by us (never on a native light). Time-to-live and fades
        /// stay 0 so it flickers around our own driven baseline. Base position is seeded so enabling
        /// cannot snap the light away.
        /// </summary>
        internal static LightFlicker AttachFlicker(Light light, float flickerIntensity, float flickerSpeed, float movement)
        {
            LightFlicker flicker = light.gameObject.AddComponent<LightFlicker>();
            flicker.m_flashingLightsSetting = LightFlicker.LightFlashSettings.OnIncludeFade;
            flicker.m_accessibilityBrightnessMultiplier = 0.55f;
            flicker.m_flickerIntensity = flickerIntensity;
            flicker.m_flickerSpeed = flickerSpeed;
            flicker.m_movement = movement;
            flicker.m_ttl = 0f;
            flicker.m_fadeDuration = 0f;
            flicker.m_fadeInDuration = 0f;
            MjolnirNativeLightAccess.SetBasePosition(flicker, Vector3.zero);
            MjolnirNativeLightAccess.ApplySettings(flicker);
            return flicker;
        }

        /// <summary>True when the game's LightFlicker animates our light's intensity.</summary>
        internal static bool FlickerIsDriven()
        {
            return MjolnirNativeLightAccess.FlickerIsDriven();
        }
    }
}
