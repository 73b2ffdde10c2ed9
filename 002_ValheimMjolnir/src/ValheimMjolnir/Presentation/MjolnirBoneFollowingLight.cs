/*
 * Drives a hammer light that follows its anchor and scales with the current lightning phase, only
 * while the config selects bone-following mode. Attach reuses or rebuilds one light per anchor and
 * records whether the anchor sits on the local player but outside the hammer hand; in that case
 * the light only claims the character aura and never lights itself. Callers push phases through
 * SetPhase, where higher-priority claims win within a frame. Update eases intensity and range
 * toward the phase profile, feeds the flicker's base intensity, and writes the light directly only
 * when the flicker is not driving it. Release or a mode change shuts everything off at once.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Plugin;

namespace ValheimMjolnir.Presentation
{
    internal static class MjolnirLightingModeController
    {
        internal static bool UsesBoneFollowing(MjolnirConfig config)
        {
            return config.LightingMode.Value == LightingMode.BoneFollowing;
        }

        internal static void TraceModeChange(LightingMode mode)
        {
            // The null-conditional call skips tracing when no debug logger is set.
            MjolnirPlugin.DebugLog?.Invoke($"[Lighting] Mode -> {mode}");
        }
    }

    internal sealed class MjolnirBoneFollowingLight : MonoBehaviour
    {
        private Light light;
        private LightFlicker flicker;
        private LightLod lod;
        private MjolnirConfig config;
        private MjolnirLightPhase phase;
        private float normalized;
        private float currentIntensity;
        private float currentRange;
        private bool releasing;
        /// <summary>
        /// Per-frame arbitration: the frame of the last claim and the highest priority accepted in
        /// it.
        /// </summary>
        private int claimFrame = -1;
        private int claimPriority = int.MinValue;

        private const float ShadowDistance = 24f;
        /// <summary>
        /// The hammer light runs at 82% of the profile's intensity and 64% of its range, with range
        /// never below 1.8. Intensity climbs at 7 units per second and falls at 4.
        /// </summary>
        private const float HammerIntensityFraction = 0.82f;
        private const float HammerRangeFraction = 0.64f;
        private const float MinimumHammerRange = 1.8f;
        private const float IntensityRise = 7f;
        private const float IntensityFall = 4f;

        internal bool IsAlive
        {
            get
            {
                // this != null uses Unity's overloaded operator, so a destroyed component reads as
                // not alive, as does one missing any part built in Build.
                return this != null
                       && gameObject != null
                       && light != null
                       && flicker != null
                       && lod != null;
            }
        }
        /// <summary>
        /// Fixed at Attach. Reuse of an existing light does not recompute it.
        /// </summary>
        private bool characterAuraOnly;

        internal static MjolnirBoneFollowingLight Attach(
            Transform hammerAnchor,
            MjolnirConfig settings)
        {
            // The search includes inactive children. A light found without all its parts is
            // destroyed and replaced; a healthy one only gets the new config.
            MjolnirBoneFollowingLight existing =
                hammerAnchor.GetComponentInChildren<MjolnirBoneFollowingLight>(true);
            if (existing != null)
            {
                if (existing.IsAlive)
                {
                    existing.config = settings;
                    return existing;
                }
                UnityEngine.Object.Destroy(existing.gameObject);
            }

            GameObject go = new GameObject("Jalledex_Mjolnir_BoneFollowingHammerLight");
            go.transform.SetParent(hammerAnchor, false);
            MjolnirBoneFollowingLight created = go.AddComponent<MjolnirBoneFollowingLight>();
            created.Build(settings);
            Player localPlayer = Player.m_localPlayer;
            created.characterAuraOnly = IsCharacterAuraSource(hammerAnchor, localPlayer);
            // Traces one of three sources: an aura-only anchor, an anchor under the local player,
            // or anything else.
            MjolnirPlugin.DebugLog?.Invoke(
                created.characterAuraOnly
                    ? "[Lighting] Hammer source -> CharacterAura"
                    : localPlayer != null && localPlayer
                    && hammerAnchor.IsChildOf(localPlayer.transform)
                        ? "[Lighting] Hammer source -> PlayerHand"
                        : "[Lighting] Hammer source -> Projectile");
            return created;
        }

        private static bool IsCharacterAuraSource(Transform source, Player player)
        {
            // The two null tests cover both a missing reference and a destroyed player.
            if (player == null || !player || !source.IsChildOf(player.transform))
                return false;
            Transform hand = MjolnirEffects.FindHammerEffectAnchor(player.gameObject);
            // True when the anchor is on the player but outside the hand anchor, or when no hand
            // anchor can be found.
            return hand == null || (source != hand && !source.IsChildOf(hand));
        }

        /// <summary>
        /// Sets up soft shadows, a flicker and a LightLod limited to shadow LOD within 24 m.
        /// Everything starts disabled until SetPhase enables the component.
        /// </summary>
        private void Build(MjolnirConfig settings)
        {
            config = settings;
            light = MjolnirLighting.CreateEmitter(
                transform, MjolnirLighting.SceneColor(), LightRenderMode.Auto);
            light.shadows = LightShadows.Soft;
            light.shadowStrength = 0.75f;
            light.shadowBias = 0.05f;
            flicker = MjolnirLighting.AttachFlicker(light, 0.35f, 7.5f, 0.012f);
            lod = light.gameObject.AddComponent<LightLod>();
            lod.m_lightLod = false;
            lod.m_shadowLod = true;
            lod.m_shadowDistance = ShadowDistance;
            MjolnirNativeLightAccess.SeedLodBaseline(
                lod, light.range, light.shadowStrength);
            lod.enabled = false;
            light.enabled = false;
            flicker.enabled = false;
            enabled = false;
        }

        internal void SetPhase(MjolnirLightPhase newPhase, float progress)
        {
            if (!IsAlive)
                return;
            int frame = UnityEngine.Time.frameCount;
            // A new frame resets the claim, so the first call each frame is always accepted.
            if (frame != claimFrame)
            {
                claimFrame = frame;
                claimPriority = int.MinValue;
            }

            int requestedPriority = LightningLightMath.Priority(newPhase);
            // Only a strictly lower priority is rejected. For example, in one frame a priority-3
            // call followed by a priority-1 call keeps phase 3, while a second equal-priority call
            // replaces the first.
            if (requestedPriority < claimPriority)
                return;
            claimPriority = requestedPriority;
            phase = newPhase;
            normalized = Mathf.Clamp01(progress);
            releasing = false;
            enabled = true;
        }

        /// <summary>
        /// Resets the claim so a later SetPhase in the same frame can revive the light. The actual
        /// shutdown happens in the next Update.
        /// </summary>
        internal void Release()
        {
            if (!IsAlive)
                return;
            releasing = true;
            claimPriority = int.MinValue;
            enabled = true;
        }

        internal void DisableImmediately()
        {
            if (!IsAlive)
                return;
            // Returns early when every part is already off, so repeated calls do nothing.
            if (!enabled && !light.enabled && !flicker.enabled && !lod.enabled)
                return;
            releasing = true;
            currentIntensity = 0f;
            MjolnirNativeLightAccess.SetBaseIntensity(flicker, 0f);
            lod.enabled = false;
            flicker.enabled = false;
            light.intensity = 0f;
            light.enabled = false;
            enabled = false;
        }

        private void Update()
        {
            // Turning bone-following off in the config shuts the light on the next frame, even
            // mid-phase.
            if (!MjolnirLightingModeController.UsesBoneFollowing(config) || releasing)
            {
                DisableImmediately();
                return;
            }

            Player parentPlayer = Player.m_localPlayer;
            bool parentedToPlayerHand = parentPlayer != null && parentPlayer
                && transform.IsChildOf(parentPlayer.transform);
            if (parentedToPlayerHand)
            {
                // The aura is claimed every frame while the light sits under the local player,
                // including aura-only lights.
                MjolnirBoneFollowingAura.Claim(parentPlayer, config, phase, normalized);
            }
            if (characterAuraOnly)
                return;

            LightningLightProfile profile = LightningLightMath.Profile(phase, normalized);
            float desiredIntensity = profile.Intensity * HammerIntensityFraction
                * MjolnirLighting.Exposure() * MjolnirLighting.ConfiguredScale(config);
            float desiredRange = Mathf.Max(
                MinimumHammerRange,
                profile.Range * HammerRangeFraction * MjolnirLighting.RangeScale());
            // For example, from 0 toward 2 with a deltaTime of 0.1, intensity rises by 0.7 this
            // frame. Going down it would move only 0.4.
            float rise = desiredIntensity > currentIntensity ? IntensityRise : IntensityFall;
            currentIntensity = Mathf.MoveTowards(
                currentIntensity, desiredIntensity, rise * Time.deltaTime);
            // Range moves at twice the desired range per second, at least 2 units per second. For
            // example, a desired range of 5 moves at 10 units per second.
            currentRange = Mathf.MoveTowards(
                currentRange, desiredRange,
                Mathf.Max(1f, desiredRange) * 2f * Time.deltaTime);

            lod.enabled = true;
            light.enabled = true;
            flicker.enabled = true;
            light.color = MjolnirLighting.SceneColor();
            light.range = currentRange;
            flicker.m_flickerIntensity = profile.Flicker;
            MjolnirNativeLightAccess.SetBaseIntensity(flicker, currentIntensity);
            // When the flicker drives intensity it works from the base value set above, so the
            // light is written directly only otherwise.
            if (!MjolnirLighting.FlickerIsDriven())
                light.intensity = currentIntensity;
        }
    }
}
