/*
 * Drives the visuals of a player charging a storm call: a light and a procedural lightning orbit
 * on the hammer, charge arcs from the hammer and arm, and a gathering-sky effect. Attach keeps one
 * component per player and reinitialises it. The caller then feeds SetCharge a charge from 0 to 1
 * and finishes with Release or Detach. Update eases the displayed charge toward the target at
 * separate rise and fall rates, and looks for the hammer anchor at most four times a second while
 * it is missing. Once a release has faded the charge out, the component destroys itself, and
 * OnDestroy tears down the orbit, sky and hammer light it created.
 */
using System;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;

namespace ValheimMjolnir.Presentation
{
    internal sealed class MjolnirStormCallEffects : MonoBehaviour
    {
        /// <summary>
        /// These rates are per second: rising from 0 to 1 takes about 0.38 s, and falling from 1 to
        /// 0 takes about 0.53 s.
        /// </summary>
        private const float IntensityRise = 2.6f;
        private const float IntensityFall = 1.9f;
        /// <summary>
        /// A charge at or below this value counts as extinguished; it ends a release and hides the
        /// orbit.
        /// </summary>
        private const float ExtinguishedIntensity = 0.002f;

        private MjolnirConfig config;
        private Player owner;
        private MjolnirAnimationDriver animation;
        private Transform cachedAnchor;
        private float nextAnchorCheck;
        private MjolnirHammerLight hammerLight;
        private MjolnirProceduralLightningOrbit hammerOrbit;
        private MjolnirStormGathering sky;
        private float targetCharge;
        private float currentCharge;
        private bool releasing;
        private bool maximumAnnounced;
        private float nextHammerArc;
        private float nextArmArc;
        private float nextOrbitRefresh;

        internal static MjolnirStormCallEffects Attach(Player player, MjolnirConfig settings)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
                || player == null || !player)
            {
                return null;
            }
            // Any duplicates after the first are destroyed and the first is reused, so repeated
            // Attach calls never stack components.
            var existing = player.GetComponents<MjolnirStormCallEffects>();
            for (int index = 1; index < existing.Length; index++)
            {
                if (existing[index] != null) Destroy(existing[index]);
            }
            MjolnirStormCallEffects effects = existing.Length > 0 && existing[0] != null
                ? existing[0] : player.gameObject.AddComponent<MjolnirStormCallEffects>();
            effects.Initialize(player, settings);
            return effects;
        }

        private void Initialize(Player player, MjolnirConfig settings)
        {
            owner = player;
            config = settings;
            animation = player.GetComponent<MjolnirAnimationDriver>();
            // These are reset so a reused component can announce the maximum again and look up the
            // anchor immediately.
            releasing = false;
            enabled = true;
            maximumAnnounced = false;
            cachedAnchor = null;
            nextAnchorCheck = 0f;
        }

        internal void SetCharge(float charge01)
        {
            targetCharge = Mathf.Clamp01(charge01);
            releasing = false;
            enabled = true;
            // The maximum emphasis plays once per Attach, because maximumAnnounced is cleared only
            // in Initialize.
            if (!maximumAnnounced && StormCallMath.IsMaximum(targetCharge))
            {
                maximumAnnounced = true;
                EmphasizeMaximum();
            }
        }

        internal void Release()
        {
            // A target of 0 lets Update fade the charge at the fall rate. The component destroys
            // itself once the charge drops to the extinguished threshold.
            releasing = true;
            targetCharge = 0f;
            enabled = true;
            sky?.Release();
        }

        internal void Detach()
        {
            // this != null uses Unity's overloaded comparison, so calling Detach on an already
            // destroyed component does nothing.
            if (this != null) Destroy(this);
        }

        private void EmphasizeMaximum()
        {
            Transform anchor = ResolveAnchor();
            if (anchor == null) return;
            // Three full-strength arcs, a flash and a sky announcement mark the moment full charge
            // is reached.
            for (int index = 0; index < 3; index++)
            {
                MjolnirEffects.CreateChargeArc(anchor, config, 1f, false);
            }
            MjolnirLighting.Flash(anchor.position, 0.85f, 0.28f, config, 6);
            sky?.Announce(anchor.position);
        }

        private void Update()
        {
            // Example: with a current charge of 0.5, a target of 1 and deltaTime 0.02, the charge
            // moves up by 0.052.
            float rate = targetCharge > currentCharge ? IntensityRise : IntensityFall;
            currentCharge = Mathf.MoveTowards(currentCharge, targetCharge,
                rate * Time.deltaTime);
            Transform anchor = ResolveAnchor();
            // A null anchor starts a release instead of destroying the component at once, so the
            // effects fade out. This happens whether the lookup found nothing or fell between
            // throttled lookups.
            if (anchor == null && !releasing) Release();
            if (releasing && currentCharge <= ExtinguishedIntensity)
            {
                Destroy(this);
                return;
            }
            // Update first eases the charge and checks for the end of a release, so neither the
            // hammer nor the sky is driven after Destroy.
            UpdateHammer(anchor);
            UpdateSky();
        }

        private void UpdateHammer(Transform anchor)
        {
            // Without an anchor, the orbit is hidden and the hammer light is handed back, so it is
            // rebuilt once an anchor is found again.
            if (anchor == null)
            {
                hammerOrbit?.Hide();
                MjolnirEffects.ReleaseStateLight(hammerLight);
                hammerLight = null;
                return;
            }
            EnsureHammerVisuals(anchor);
            // While charging, the light is created or moved to the anchor. During a release, only
            // its phase and charge are updated.
            if (!releasing)
                hammerLight = MjolnirEffects.EnsureStateLight(
                    hammerLight, anchor, config, MjolnirLightPhase.StormCalling, currentCharge);
            else
                MjolnirEffects.UpdateStateLight(
                    hammerLight, MjolnirLightPhase.StormCalling, currentCharge);
            if (currentCharge <= ExtinguishedIntensity)
            {
                hammerOrbit?.Hide();
                return;
            }
            hammerOrbit?.Show();
            // Example: an effect intensity of 1 and a charge of 0.5 give an energy of 1.4.
            float energy = config.LightningEffectIntensity.Value * Mathf.Lerp(0.9f, 1.9f, currentCharge);
            if (Time.time >= nextOrbitRefresh)
            {
                // The orbit is rebuilt every 0.12 s on Low and every 0.06 s otherwise; between
                // rebuilds only its opacity is updated.
                nextOrbitRefresh = Time.time + (config.Performance.Value
                    == ValheimMjolnir.Configuration.PerformancePreset.Low
                    ? 0.12f : 0.06f);
                hammerOrbit?.Refresh(Mathf.Lerp(0.35f, 1f, currentCharge), energy);
            }
            else hammerOrbit?.SetOpacity(Mathf.Lerp(0.35f, 1f, currentCharge));
            // A release stops new arcs from being emitted, while the existing visuals fade with
            // the charge.
            if (releasing) return;
            EmitHammerArcs(anchor);
            EmitArmArcs(anchor);
        }

        private void EmitHammerArcs(Transform anchor)
        {
            if (Time.time < nextHammerArc) return;
            float performanceInterval =
                config.Performance.Value == ValheimMjolnir.Configuration.PerformancePreset.Low
                    ? 0.14f
                    : config.Performance.Value
                        == ValheimMjolnir.Configuration.PerformancePreset.Medium
                        ? 0.075f
                        : 0.045f;
            // The interval shrinks as the charge grows. For example, Medium at a charge of 0.5
            // gives lerp(0.34, 0.075, 0.5), about 0.21 s.
            nextHammerArc = Time.time + Mathf.Lerp(0.34f, performanceInterval, currentCharge);
            MjolnirEffects.CreateChargeArc(anchor, config, currentCharge, false);
        }

        private void EmitArmArcs(Transform anchor)
        {
            // Arm arcs start at a charge of 0.12, with intervals from 0.6 s at no charge down to
            // 0.09 s at full charge.
            if (Time.time < nextArmArc || currentCharge < 0.12f) return;
            nextArmArc = Time.time + Mathf.Lerp(0.6f, 0.09f, currentCharge);
            Vector3 target = anchor.position;
            float energy = Mathf.Lerp(0.3f, 0.85f, currentCharge);
            if (animation != null
                && animation.TryGetArmChain(out Vector3 shoulder, out Vector3 hand, out _))
            {
                // The hand and the shoulder are chosen with equal odds as the bolt's source.
                Vector3 source = UnityEngine.Random.value < 0.5f ? hand : shoulder;
                MjolnirEffects.CreatePlayerLightningBolt(
                    owner, target, source, config, energy, 0.11f);
            }
            // From a charge of 0.3, a silent bolt also shoots outward from the hammer.
            if (currentCharge < 0.3f) return;
            Vector3 direction = UnityEngine.Random.onUnitSphere;
            // The vertical part of the direction is folded upward and flattened, so bolts go up or
            // sideways rather than down. Their length runs from 0.9 up to 1.1 + 2 × charge, which
            // is 3.1 at full charge.
            direction.y = Mathf.Abs(direction.y) * 0.6f;
            Vector3 peak = target + direction.normalized * UnityEngine.Random.Range(0.9f, 1.1f + 2f * currentCharge);
            MjolnirEffects.CreateSilentLightningBolt(
                target, peak, config, energy * 0.8f, 0.1f, 1f);
        }

        private void UpdateSky()
        {
            if (sky == null)
            {
                // No new sky is created once a release has begun.
                if (releasing) return;
                sky = MjolnirStormGathering.Create(owner, config);
            }
            // During a release, the sky's target is 0 but it still receives the fading current
            // charge.
            sky?.SetCharge(releasing ? 0f : currentCharge, currentCharge);
        }

        private void EnsureHammerVisuals(Transform anchor)
        {
            // A dead orbit reference is dropped, and the orbit is recreated if it cannot be
            // reparented to the current anchor.
            if (hammerOrbit != null && !hammerOrbit.IsAlive) hammerOrbit = null;
            if (hammerOrbit == null || !hammerOrbit.SetParent(anchor))
            {
                hammerOrbit = MjolnirProceduralLightningOrbit.Create(
                    anchor, "Jalledex_Mjolnir_StormCallOrbit", true, config);
            }
        }

        private Transform ResolveAnchor()
        {
            if (owner == null || !owner) return null;
            // The cached anchor is reused while it is active. Otherwise a new lookup runs at most
            // every 0.25 s, and null is returned in between.
            if (cachedAnchor != null && cachedAnchor.gameObject.activeInHierarchy)
                return cachedAnchor;
            if (Time.time < nextAnchorCheck) return null;
            nextAnchorCheck = Time.time + 0.25f;
            cachedAnchor = MjolnirEffects.FindHammerEffectAnchor(owner.gameObject);
            return cachedAnchor;
        }

        private void OnDestroy()
        {
            // Destroying the component is the only teardown path for the orbit, sky and light,
            // whether it comes from a finished release or from Detach.
            hammerOrbit?.Destroy();
            sky?.Destroy();
            MjolnirEffects.ReleaseStateLight(hammerLight);
            hammerOrbit = null;
            sky = null;
            hammerLight = null;
            cachedAnchor = null;
        }
    }
}
