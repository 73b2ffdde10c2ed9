using System;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// The hammer's own light — a separate owned Light with its own LightFlicker and LightLod.
    /// In bone-following mode this light stays dark and drives a MjolnirBoneFollowingLight
    /// instead; otherwise it follows the phase profile directly from its anchor.
    /// </summary>
    internal sealed class MjolnirHammerLight : MonoBehaviour
    {
        /// <summary>Distance at which the shadow LOD stops rendering this light's shadows.</summary>
        private const float ShadowDistance = 24f;

        /// <summary>Rates at which the intensity rises toward and falls toward its target, per second.</summary>
        private const float IntensityRise = 6f;
        /// <summary>
        /// Rising from 0 to 3 takes 0.5 s; falling from 3 back to 0 takes about 0.86 s.
        /// </summary>
        private const float IntensityFall = 3.5f;

        private Light light;
        private LightFlicker flicker;
        private LightLod lod;
        private MjolnirConfig config;
        private MjolnirLightPhase phase;

        /// <summary>
        /// 0–1 progress through the current phase, fed into <see cref="LightningLightMath.Profile"/>.
        /// </summary>
        private float phaseProgress;

        /// <summary>
        /// Frame index and claim priority the current frame's <see cref="SetPhase"/> call won at.
        /// Within one frame a lower-priority phase never overwrites a higher one; equal priority
        /// lets the most recent call win.
        /// </summary>
        private int claimFrame = -1;
        /// <summary>
        /// int.MinValue means nothing has claimed the frame yet, so any phase wins.
        /// </summary>
        private int claimPriority = int.MinValue;

        /// <summary>
        /// Smoothed intensity and range, moved toward the profile's targets every frame so a phase
        /// change never pops.
        /// </summary>
        private float currentIntensity;

        private float currentRange;

        private bool releasing;

        /// <summary>Present only while bone-following lighting is selected.</summary>
        private MjolnirBoneFollowingLight boneFollowing;

        /// <summary>
        /// The lighting mode observed on the previous frame — a mode change is traced once on the edge.
        /// </summary>
        private LightingMode observedMode;

        internal bool IsAlive
        {
            // Unity's overloaded equality makes this false once the object or any owned component
            // has been destroyed.
            get { return this != null && gameObject != null && light != null && flicker != null && lod != null; }
        }

        /// <summary>Handles can outlive the object they cached after scene cleanup.</summary>
        internal bool IsAttachedTo(Transform anchor)
        {
            return IsAlive && anchor != null && transform.IsChildOf(anchor);
        }

        /// <summary>
        /// Creates the hammer light under the anchor, or reuses a live one already there — a no-op
        /// on a null graphics device or a missing anchor.
        /// </summary>
        internal static MjolnirHammerLight Attach(Transform anchor, MjolnirConfig settings, MjolnirLightPhase initialPhase)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || anchor == null)
            {
                return null;
            }

            // Includes inactive children, so a light switched off after its release fade is reused
            // rather than duplicated.
            MjolnirHammerLight existing = anchor.GetComponentInChildren<MjolnirHammerLight>(true);
            if (existing != null)
            {
                if (existing.IsAlive)
                {
                    // Reuse keeps the smoothed intensity and range, so the light carries on from
                    // its current level instead of restarting.
                    existing.gameObject.SetActive(true);
                    existing.config = settings;
                    existing.releasing = false;
                    existing.enabled = true;
                    // Goes through the per-frame arbitration: if a higher-priority phase was
                    // already claimed this frame, initialPhase is ignored.
                    existing.SetPhase(initialPhase, 0f);
                    return existing;
                }

                // A dead leftover is destroyed and a fresh light is built beside it.
                existing.Detach();
            }

            GameObject holder = new GameObject("Jalledex_Mjolnir_StateLight");
            holder.transform.SetParent(anchor, false);
            holder.transform.localPosition = Vector3.zero;
            MjolnirHammerLight created = holder.AddComponent<MjolnirHammerLight>();
            created.Build(settings, initialPhase);
            return created;
        }

        private void Build(MjolnirConfig settings, MjolnirLightPhase initialPhase)
        {
            config = settings;
            phase = initialPhase;
            observedMode = settings.LightingMode.Value;
            LightningLightProfile profile = LightningLightMath.Profile(initialPhase, 0f);
            light = MjolnirLighting.CreateEmitter(transform, MjolnirLighting.SceneColor(), LightRenderMode.Auto);
            light.range = profile.Range;
            // Intensity starts at zero and fades in. Range starts at the profile target so it does
            // not grow from zero.
            light.intensity = 0f;
            light.shadows = LightShadows.Soft;
            light.shadowStrength = 0.75f;
            light.shadowBias = 0.05f;
            flicker = MjolnirLighting.AttachFlicker(light, profile.Flicker, 7.5f, 0.02f);
            lod = light.gameObject.AddComponent<LightLod>();
            // Keep the light continuous and let shadow LOD degrade only the shadow map with distance.
            lod.m_lightLod = false;
            lod.m_shadowLod = true;
            lod.m_shadowDistance = ShadowDistance;
            // Receives the range and shadow strength just set, so the LOD baseline matches the
            // light's initial state.
            MjolnirNativeLightAccess.SeedLodBaseline(lod, light.range, light.shadowStrength);
            // In bone-following mode the LOD stays off because this light stays dark.
            lod.enabled = !MjolnirLightingModeController.UsesBoneFollowing(settings);
            currentRange = profile.Range;
        }

        /// <summary>
        /// External entry point for phase changes; arbitrated by priority within one frame.
        /// </summary>
        internal void SetPhase(MjolnirLightPhase newPhase, float normalized)
        {
            if (!IsAlive)
            {
                return;
            }

            int frame = Time.frameCount;
            if (frame != claimFrame)
            {
                claimFrame = frame;
                // First claim of a new frame resets the priority, so any phase can win.
                claimPriority = int.MinValue;
            }

            int priority = LightningLightMath.Priority(newPhase);
            if (priority < claimPriority)
            {
                return;
            }

            claimPriority = priority;
            phase = newPhase;
            phaseProgress = Mathf.Clamp01(normalized);
            // A new phase cancels a pending release.
            releasing = false;
            if (MjolnirLightingModeController.UsesBoneFollowing(config))
            {
                MjolnirBoneFollowingLight following = GetOrCreateBoneFollowing();
                if (following != null && following.IsAlive)
                {
                    following.SetPhase(newPhase, phaseProgress);
                }
            }

            // Reactivates a light that finished its release fade and switched itself off.
            if (!enabled)
            {
                enabled = true;
            }
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
        }

        internal void Release()
        {
            if (!IsAlive)
            {
                return;
            }

            releasing = true;
            // Lets any later SetPhase this frame win, which cancels the release.
            claimPriority = int.MinValue;
            if (boneFollowing != null && boneFollowing.IsAlive)
            {
                boneFollowing.Release();
            }

            // Update must run to drive the fade-out.
            enabled = true;
        }

        internal void Detach()
        {
            if (boneFollowing != null && boneFollowing.IsAlive)
            {
                // The bone-following light lives on the parent, not under this object, so
                // destroying this object would not remove it.
                boneFollowing.DisableImmediately();
            }

            boneFollowing = null;
            if (this != null && gameObject != null)
            {
                // Destroy takes effect at the end of the frame.
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        /// <summary>
        /// Lazily attaches the bone-following light to this hammer light's parent; null when it
        /// could not be created or is no longer alive.
        /// </summary>
        private MjolnirBoneFollowingLight GetOrCreateBoneFollowing()
        {
            if (boneFollowing == null || !boneFollowing.IsAlive)
            {
                // Attached to the parent anchor, as a sibling of this object rather than a child.
                boneFollowing = MjolnirBoneFollowingLight.Attach(transform.parent, config);
            }

            if (boneFollowing == null || !boneFollowing.IsAlive)
            {
                return null;
            }

            return boneFollowing;
        }

        private void Update()
        {
            if (!IsAlive)
            {
                // After destruction, enabled must not be touched.
                if (this != null)
                {
                    enabled = false;
                }

                return;
            }

            // The lighting mode can be changed at runtime while the hammer is held.
            LightingMode currentMode = config.LightingMode.Value;
            if (currentMode != observedMode)
            {
                observedMode = currentMode;
                MjolnirLightingModeController.TraceModeChange(currentMode);
            }

            if (MjolnirLightingModeController.UsesBoneFollowing(config))
            {
                MjolnirBoneFollowingLight following = GetOrCreateBoneFollowing();
                if (following == null)
                {
                    // Stays off until SetPhase or Release enables it again.
                    enabled = false;
                    return;
                }

                // In bone-following mode the fade-out belongs to the bone-following light; this
                // one shuts off at once.
                if (releasing)
                {
                    following.Release();
                    MjolnirNativeLightAccess.SetBaseIntensity(flicker, 0f);
                    lod.enabled = false;
                    flicker.enabled = false;
                    light.intensity = 0f;
                    light.enabled = false;
                    enabled = false;
                    return;
                }

                // Re-sent every frame while this light is held dark.
                following.SetPhase(phase, phaseProgress);
                MjolnirNativeLightAccess.SetBaseIntensity(flicker, 0f);
                lod.enabled = false;
                flicker.enabled = false;
                light.intensity = 0f;
                light.enabled = false;
                return;
            }

            // Leaving bone-following mode hides that light at once, and this one takes over.
            if (boneFollowing != null && boneFollowing.IsAlive)
            {
                boneFollowing.DisableImmediately();
            }

            lod.enabled = true;
            LightningLightProfile profile = LightningLightMath.Profile(phase, phaseProgress);
            float exposure = MjolnirLighting.Exposure();
            float scale = MjolnirLighting.ConfiguredScale(config);
            // A released hammer fades out rather than snapping off.
            float targetIntensity = releasing ? 0f : profile.Intensity * exposure * scale;
            float targetRange = profile.Range * MjolnirLighting.RangeScale();

            float intensityRate = targetIntensity > currentIntensity ? IntensityRise : IntensityFall;
            currentIntensity = Mathf.MoveTowards(currentIntensity, targetIntensity, intensityRate * Time.deltaTime);
            // Range moves at twice the target per second, so a gap the size of the target closes
            // in half a second: target 8 moves at 16 units/s.
            currentRange = Mathf.MoveTowards(currentRange, targetRange, Mathf.Max(1f, targetRange) * 2f * Time.deltaTime);

            // Below 0.001 the fade ends: light and LOD switch off, and Update stays off until
            // SetPhase or Release.
            if (releasing && currentIntensity <= 0.001f)
            {
                currentIntensity = 0f;
                MjolnirNativeLightAccess.SetBaseIntensity(flicker, 0f);
                lod.enabled = false;
                light.intensity = 0f;
                light.enabled = false;
                enabled = false;
                return;
            }

            light.enabled = true;
            flicker.enabled = true;
            // Colour is refreshed every frame so fog changes apply while the hammer is held.
            light.color = MjolnirLighting.SceneColor();
            light.range = currentRange;
            flicker.m_flickerIntensity = profile.Flicker;
            MjolnirNativeLightAccess.SetBaseIntensity(flicker, currentIntensity);
            // When the game's flicker drives intensity it works from the base intensity set above;
            // otherwise intensity is set directly.
            if (!MjolnirLighting.FlickerIsDriven())
            {
                light.intensity = currentIntensity;
            }
        }
    }
}
