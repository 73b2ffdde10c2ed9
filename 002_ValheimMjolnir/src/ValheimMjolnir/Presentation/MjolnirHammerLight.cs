/*
 * One light controller per anchor, reused across phases. Attach finds or builds it under the
 * anchor. SetPhase records a phase and its progress, and only the highest-priority claim in a
 * frame wins. Release starts a fade-out and Detach destroys the light. Each Update either forwards
 * the phase to a bone-following light and keeps its own emitter dark, or eases its own intensity
 * and range toward the phase profile and publishes them through the native flicker. After a
 * finished release the component is disabled, and SetPhase enables it again.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// One native light controller shared by every Mjölnir state; each state is a
    /// phase of this same controller instead of a separate light.
    /// </summary>
    internal sealed class MjolnirHammerLight : MonoBehaviour
    {
        private const float ShadowDistance = 24f;
        /// <summary>
        /// Intensity rises at 6 and falls at 3.5 units per second, so lighting up is faster than
        /// fading.
        /// </summary>
        private const float IntensityRise = 6f;
        private const float IntensityFall = 3.5f;

        private Light light;
        private LightFlicker flicker;
        private LightLod lod;
        private MjolnirConfig config;
        private MjolnirLightPhase phase;
        private float phaseProgress;
        private float currentIntensity;
        private float currentRange;
        private bool releasing;
        private MjolnirBoneFollowingLight boneFollowing;
        private LightingMode observedMode;
        // Per-frame phase claims: the highest-priority claim in a frame wins outright.
        private int claimFrame = -1;
        /// <summary>
        /// int.MinValue lets the first claim of every frame through, whatever its priority.
        /// </summary>
        private int claimPriority = int.MinValue;

        /// <summary>
        /// IsAlive needs every native part, so a partly built light counts as dead and Attach
        /// replaces it.
        /// </summary>
        internal bool IsAlive => this != null
            && gameObject != null
            && light != null
            && flicker != null
            && lod != null;

        internal bool IsAttachedTo(Transform anchor)
        {
            // Transform.IsChildOf is also true when the light's own transform is the anchor.
            return IsAlive && anchor != null && transform.IsChildOf(anchor);
        }

        internal static MjolnirHammerLight Attach(Transform anchor,
            MjolnirConfig settings,
            MjolnirLightPhase initialPhase)
        {
            // No light is made without a graphics device or an anchor, so callers receive null in
            // those cases.
            if (UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || anchor == null)
            {
                return null;
            }

            // Inactive children are included, so a light left disabled by an earlier release is
            // found and reused.
            MjolnirHammerLight existing = anchor.GetComponentInChildren<MjolnirHammerLight>(true);
            if (existing != null)
            {
                if (existing.IsAlive)
                {
                    // Reuse the existing light, reactivating it before handoff.
                    existing.gameObject.SetActive(true);
                    existing.config = settings;
                    // Clearing releasing stops a pending fade-out from switching the reused light
                    // off.
                    existing.releasing = false;
                    existing.enabled = true;
                    existing.SetPhase(initialPhase, 0f);
                    return existing;
                }

                // An incomplete light is torn down and a complete one is built below.
                existing.Detach();
            }

            GameObject child = new GameObject("Jalledex_Mjolnir_StateLight");
            // The child keeps its local transform and sits at the anchor's origin.
            child.transform.SetParent(anchor, false);
            child.transform.localPosition = Vector3.zero;
            MjolnirHammerLight created = child.AddComponent<MjolnirHammerLight>();
            created.Build(settings, initialPhase);
            return created;
        }

        private void Build(MjolnirConfig settings, MjolnirLightPhase initialPhase)
        {
            config = settings;
            phase = initialPhase;
            observedMode = settings.LightingMode.Value;
            // The profile at progress 0 seeds currentRange, so the range starts at its target
            // instead of easing in from zero.
            LightningLightProfile profile = LightningLightMath.Profile(initialPhase, 0f);

            light = MjolnirLighting.CreateEmitter(transform, MjolnirLighting.SceneColor(), LightRenderMode.Auto);
            light.range = profile.Range;
            light.intensity = 0f;
            light.shadows = LightShadows.Soft;
            light.shadowStrength = 0.75f;
            light.shadowBias = 0.05f;
            flicker = MjolnirLighting.AttachFlicker(light, profile.Flicker, 7.5f, 0.02f);

            // Only the native shadow governor is used, with an explicit bounded distance.
            lod = light.gameObject.AddComponent<LightLod>();
            lod.m_lightLod = false;
            lod.m_shadowLod = true;
            lod.m_shadowDistance = ShadowDistance;
            MjolnirNativeLightAccess.SeedLodBaseline(lod, light.range, light.shadowStrength);

            // While bone following owns the emitter, this governor stays disabled.
            lod.enabled = !MjolnirLightingModeController.UsesBoneFollowing(settings);
            currentRange = profile.Range;
        }

        internal void SetPhase(MjolnirLightPhase newPhase, float normalized)
        {
            if (!IsAlive)
            {
                return;
            }

            // Priority is claimed per frame, not remembered across frames.
            int frame = Time.frameCount;
            // The first call in a new frame resets the priority, so a lower phase takes over as
            // soon as higher claims stop arriving.
            if (frame != claimFrame)
            {
                claimFrame = frame;
                claimPriority = int.MinValue;
            }

            int priority = LightningLightMath.Priority(newPhase);
            // An equal priority passes, so the last of several equal claims in a frame wins.
            if (priority < claimPriority)
            {
                return;
            }

            claimPriority = priority;
            phase = newPhase;
            phaseProgress = Mathf.Clamp01(normalized);
            releasing = false;
            // In bone-following mode the phase is forwarded at once, and the follower is created
            // on first need.
            if (MjolnirLightingModeController.UsesBoneFollowing(config))
            {
                MjolnirBoneFollowingLight follower = GetOrCreateBoneFollowing();
                if (follower != null && follower.IsAlive)
                {
                    follower.SetPhase(newPhase, phaseProgress);
                }
            }

            enabled = true;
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
            // Resetting the claim lets any SetPhase in the same frame cancel the release, since
            // SetPhase clears releasing.
            claimPriority = int.MinValue;
            MjolnirBoneFollowingLight follower = boneFollowing;
            if (follower != null && follower.IsAlive)
            {
                follower.Release();
            }
            // Re-enabling makes sure Update runs the fade-out even if the component had stopped.
            enabled = true;
        }

        /// <summary>
        /// Immediately disables any bone-following light and destroys this light's object.
        /// </summary>
        internal void Detach()
        {
            MjolnirBoneFollowingLight follower = boneFollowing;
            if (follower != null && follower.IsAlive)
            {
                follower.DisableImmediately();
            }
            boneFollowing = null;

            // this != null uses Unity's check, so an already destroyed controller is not destroyed
            // again.
            if (this != null && gameObject != null)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        private MjolnirBoneFollowingLight GetOrCreateBoneFollowing()
        {
            if (boneFollowing == null || !boneFollowing.IsAlive)
            {
                // The follower attaches to this light's parent, which is the anchor passed to
                // Attach.
                boneFollowing = MjolnirBoneFollowingLight.Attach(transform.parent, config);
            }

            return boneFollowing != null && boneFollowing.IsAlive ? boneFollowing : null;
        }

        private void Update()
        {
            if (!IsAlive)
            {
                // The check guards against writing enabled on a destroyed component.
                if (this != null)
                {
                    enabled = false;
                }
                return;
            }

            LightingMode mode = config.LightingMode.Value;
            // A mode change is only traced here; the branch below reads the config directly each
            // frame.
            if (mode != observedMode)
            {
                observedMode = mode;
                MjolnirLightingModeController.TraceModeChange(mode);
            }

            if (MjolnirLightingModeController.UsesBoneFollowing(config))
            {
                MjolnirBoneFollowingLight follower = GetOrCreateBoneFollowing();
                if (follower == null)
                {
                    enabled = false;
                    return;
                }

                // With a follower, a release hands Release to the follower, switches the own
                // emitter off at once and disables this component.
                if (releasing)
                {
                    follower.Release();
                    MjolnirNativeLightAccess.SetBaseIntensity(flicker, 0f);
                    lod.enabled = false;
                    flicker.enabled = false;
                    light.intensity = 0f;
                    light.enabled = false;
                    enabled = false;
                    return;
                }

                follower.SetPhase(phase, phaseProgress);
                // The own emitter is forced dark on every frame in this mode, so only the follower
                // can be lit.
                MjolnirNativeLightAccess.SetBaseIntensity(flicker, 0f);
                lod.enabled = false;
                flicker.enabled = false;
                light.intensity = 0f;
                light.enabled = false;
                return;
            }

            // Leaving bone-following mode switches the follower off immediately rather than fading
            // it.
            if (boneFollowing != null && boneFollowing.IsAlive)
            {
                boneFollowing.DisableImmediately();
            }

            lod.enabled = true;

            LightningLightProfile accent = LightningLightMath.Profile(phase, phaseProgress);
            // Example: a profile intensity of 2 with exposure 1 and configured scale 1 gives 2 ×
            // 0.7 = 1.4.
            float targetIntensity = releasing
                ? 0f
                : accent.Intensity * MjolnirLighting.Exposure() * MjolnirLighting.ConfiguredScale(config) * 0.7f;
            float targetRange = accent.Range * MjolnirLighting.RangeScale();
            // Rising from 0 to 1.4 at 6 per second takes about 0.23 s; falling back at 3.5 per
            // second takes 0.4 s.
            float fallRate = targetIntensity > currentIntensity ? IntensityRise : IntensityFall;
            currentIntensity = Mathf.MoveTowards(currentIntensity, targetIntensity, fallRate * Time.deltaTime);
            // Range moves at twice the target range per second, at least 2 units per second; a
            // target of 8 moves 16 units per second.
            currentRange = Mathf.MoveTowards(currentRange, targetRange, Mathf.Max(1f, targetRange) * 2f * Time.deltaTime);

            if (releasing && currentIntensity <= 0.001f)
            {
                // A released light fades out and then ends as a disabled component.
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
            light.color = MjolnirLighting.SceneColor();
            light.range = currentRange;
            // The flicker amount follows the current phase profile on every frame.
            flicker.m_flickerIntensity = accent.Flicker;

            // Publish the native flicker base; set the intensity directly when the
            // flicker is not driven.
            MjolnirNativeLightAccess.SetBaseIntensity(flicker, currentIntensity);
            if (!MjolnirLighting.FlickerIsDriven())
            {
                light.intensity = currentIntensity;
            }
        }
    }
}
