/*
 * Draws the hammer's short-lived lightning, shockwaves, rings, trails and looping sounds, and
 * spawns local clones of vanilla effect prefabs that never join the network scene. Almost every
 * entry point returns early on a headless (Null) graphics device, then combines a few building
 * blocks: the private CreateLightningBolt, CreateShockwave, CreateSlamRing, TryCreateVanillaEffect
 * and TryCreateBossVisual, with counts and sizes taken from the Performance preset and other
 * MjolnirConfig values. Static state is shared by all calls: pools and active sets for bolts,
 * shockwaves and pooled native impacts, a prefab cache tied to the current ZNetScene, a lazily
 * borrowed donor material and one shared bolt material. Vanilla effects are queued through
 * MjolnirDeferredEffects and built later by CreateVanillaEffectNow, and timed sequences run
 * through Schedule. DisposePools tears all of this down so nothing from a replaced scene is
 * reused.
 */
using System;
using System.Collections.Generic;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay;
using UnityEngine;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// Every member is static, so pools, caches and warning latches last for the whole process
    /// until DisposePools or ResetBorrowedMaterial clears them.
    /// </summary>
    internal static class MjolnirEffects
    {
        /// <summary>
        /// FindHammerEffectAnchor matches this exact name, so calling AddHammerEffectAnchor again
        /// on the same prefab reuses the anchor instead of adding a second one.
        /// </summary>
        internal const string HammerEffectAnchorName = "Jalledex_Mjolnir_HammerEffectAnchor";
        /// <summary>
        /// Used as the end colour of bolts and as the tint that PrepareBossVisual applies to
        /// boss-visual particles and materials.
        /// </summary>
        internal static readonly Color LightningBlue = new Color(0.46f, 0.82f, 1f, 1f);
        /// <summary>
        /// Used as the start colour of bolts, the default material tint and the full-flash trail
        /// start colour.
        /// </summary>
        private static readonly Color LightningWhite = new Color(0.92f, 0.98f, 1f, 1f);
        /// <summary>
        /// Makes sure the raycast-saturation warning is logged at most once. ResetBorrowedMaterial
        /// does not clear this flag.
        /// </summary>
        private static bool effectGroundSaturationWarned;
        /// <summary>
        /// Caps on how many inactive instances each pool keeps. A release beyond the cap destroys
        /// the object instead of pooling it.
        /// </summary>
        private const int MaximumPooledNativeImpactsPerPrefab = 8;
        private const int MaximumPooledShockwaves = 8;
        /// <summary>
        /// Also sets the size of LightningPointBuffer. The largest bolt needs 19 positions
        /// (Cinematic with the Unified style: 14 + 4 points + 1), which fits in 32.
        /// </summary>
        private const int MaximumPooledLightningBolts = 32;
        /// <summary>
        /// Both pools are stacks, so the instance released most recently is handed out first.
        /// </summary>
        private static readonly Stack<MjolnirShockwave> ShockwavePool = new Stack<MjolnirShockwave>();
        private static readonly Stack<MjolnirLightningBolt> LightningBoltPool = new Stack<MjolnirLightningBolt>();
        /// <summary>
        /// A scratch array shared by every bolt. It is overwritten on each call, so
        /// MjolnirLightningDistortion.Emit must read it during the same call that filled it.
        /// </summary>
        private static readonly Vector3[] LightningPointBuffer = new Vector3[MaximumPooledLightningBolts];
        /// <summary>
        /// The active sets record instances that have been handed out, so DisposePools can destroy
        /// ones that are still playing.
        /// </summary>
        private static readonly HashSet<MjolnirShockwave> ActiveShockwaves = new HashSet<MjolnirShockwave>();
        private static readonly HashSet<MjolnirLightningBolt> ActiveLightningBolts = new HashSet<MjolnirLightningBolt>();
        /// <summary>
        /// Maps each pooled impact prefab name to its stack of inactive instances.
        /// RecycleNativeImpact creates a stack the first time a name is recycled.
        /// </summary>
        private static readonly Dictionary<string, Stack<GameObject>> NativeImpactPools = new Dictionary<string, Stack<GameObject>>();
        /// <summary>
        /// GetScenePrefab stores only successful lookups here, and clears the dictionary whenever
        /// ZNetScene.instance changes.
        /// </summary>
        private static readonly Dictionary<string, GameObject> ScenePrefabCache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Holds pooled-impact roots that are currently playing, whether reused from a pool or
        /// newly spawned, so DisposePools can destroy them.
        /// </summary>
        private static readonly HashSet<GameObject> ActiveNativeImpacts = new HashSet<GameObject>();
        /// <summary>
        /// A non-allocating raycast buffer. A full buffer is treated as possibly truncated, which
        /// triggers the allocating fallback in TryFindEffectGround.
        /// </summary>
        private static readonly RaycastHit[] EffectGroundHits = new RaycastHit[64];
        /// <summary>
        /// The borrowed particle material. It is never destroyed here, because it belongs to the
        /// vanilla prefab; CreateMaterial only copies it.
        /// </summary>
        private static Material donorMaterial;
        /// <summary>
        /// Once true, ResolveDonorMaterial stops searching and returns null until
        /// ResetBorrowedMaterial clears it, so a failed search is not repeated every effect.
        /// </summary>
        private static bool donorSearched;
        private static bool materialFallbackWarned;
        internal static Sprite MapIcon { get; set; }
        /// <summary>
        /// A frame stamp for the cached lightning scale. The starting value of -1 can never equal
        /// Time.frameCount, so the first read always computes the scale.
        /// </summary>
        private static int lightningVisualScaleFrame = -1;
        private static float lightningVisualScale = 1f;
        /// <summary>
        /// Looks up the worthiness potency at most once per frame. Every bolt drawn in the same
        /// frame reuses that value, and it falls back to 1 when there is no worthiness service.
        /// </summary>
        private static float LightningVisualScale
        {
            get
            {
                int frame = Time.frameCount;
                if (frame != lightningVisualScaleFrame)
                {
                    lightningVisualScaleFrame = frame;
                    // If the service or its result is null, the scale is 1, which leaves bolt
                    // sizes as the caller passed them.
                    lightningVisualScale = ValheimMjolnir.Worthiness.MjolnirWorthinessService.Current
                        ?.LightningPotencyFor(Player.m_localPlayer).VisualScale
                        ?? 1f;
                }

                return lightningVisualScale;
            }
        }

        /// <summary>
        /// Makes sure the prefab has a named anchor under its attach point (attach, then
        /// attach_skin, then the root). It then places the anchor at the centre of the visible
        /// renderers, so effects parented to it are centred on the weapon.
        /// </summary>
        internal static Transform AddHammerEffectAnchor(GameObject itemPrefab, Transform existing = null)
        {
            // The transform.Find calls return a real null when nothing is found, so the ?? chain
            // falls through to the next candidate as intended.
            Transform attachRoot = itemPrefab.transform.Find("attach")
                ?? itemPrefab.transform.Find("attach_skin")
                ?? itemPrefab.transform;
            // An anchor found anywhere in the prefab is moved under attachRoot, so an existing
            // anchor is reused rather than duplicated.
            Transform anchor = existing
                ?? FindHammerEffectAnchor(itemPrefab)
                ?? new GameObject(HammerEffectAnchorName).transform;
            anchor.name = HammerEffectAnchorName;
            // Passing false keeps the anchor's local values, so its final position is set only by
            // the bounds or the fallback below.
            anchor.SetParent(attachRoot, false);

            // Renderers under the anchor itself are excluded. Otherwise effects already parented
            // to the anchor would enlarge the bounds and move the centre on later calls.
            Renderer[] renderers = Array.FindAll(
                attachRoot.GetComponentsInChildren<Renderer>(includeInactive: true),
                renderer => !renderer.transform.IsChildOf(anchor));

            // The vanilla orientation is preserved. Centering the transform at the visible
            // volume gives rig-relative native effects, trails, and lights their centre
            // without touching the weapon's carry pose.
            if (renderers.Length == 0)
            {
                // With no renderers there are no bounds to measure, so the anchor gets a fixed
                // small upward offset from the attach root.
                anchor.localPosition = new Vector3(0f, 0.15f, 0f);
                return anchor;
            }

            // Renderer.bounds is in world space, so the combined box centre is written to the
            // world position, not the local one.
            Bounds bounds = renderers[0].bounds;
            for (int index = 1; index < renderers.Length; index++)
            {
                bounds.Encapsulate(renderers[index].bounds);
            }

            anchor.position = bounds.center;
            return anchor;
        }

        /// <summary>
        /// Returns null for a null root. Otherwise it does a depth-first search that includes the
        /// root itself.
        /// </summary>
        internal static Transform FindHammerEffectAnchor(GameObject root)
        {
            return root == null ? null : FindDescendant(root.transform, HammerEffectAnchorName);
        }

        /// <summary>
        /// Public bolt entry point. It draws the main bolt with a flash, and on any preset except
        /// Low adds one forked side bolt when the scale is at least 0.4 and the bolt is longer than
        /// 0.4.
        /// </summary>
        internal static void CreateLightningBolt(
            Vector3 start,
            Vector3 end,
            MjolnirConfig config,
            float scale = 1f)
        {
            // The main bolt uses the configured lifetime because duration is null, and it is drawn
            // in world space because there is no parent.
            CreateLightningBolt(start, end, config, scale, createFlash: true, duration: null, parent: null);

            // The scale tested here is the caller's value. The private overload multiplies by
            // LightningVisualScale later, so the fork can appear even when the scaled main bolt is
            // small.
            if (config.Performance.Value != PerformancePreset.Low && scale >= 0.4f)
            {
                Vector3 delta = end - start;
                float length = delta.magnitude;
                if (length > 0.4f)
                {
                    Vector3 axis = delta / length;
                    // When the bolt is nearly vertical, crossing with up would give a near-zero
                    // vector, so right is used instead to get a usable sideways direction.
                    Vector3 side = Vector3.Cross(axis, Mathf.Abs(Vector3.Dot(axis, Vector3.up)) > 0.9f
                        ? Vector3.right
                        : Vector3.up).normalized;
                    // The fork runs from 38% to 78% along the bolt, with sideways offsets
                    // proportional to length. For a 10 m drop, the fork starts near 3.8 m down,
                    // within ±0.8 m sideways, and ends near 7.8 m down, offset 0.6 to 1.3 m.
                    Vector3 forkEnd = Vector3.Lerp(start, end, 0.38f)
                        + side * (UnityEngine.Random.Range(-0.08f, 0.08f) * length);
                    Vector3 forkEnd2 = Vector3.Lerp(start, end, 0.78f)
                        + side * (UnityEngine.Random.Range(0.06f, 0.13f) * length);
                    // The fork is drawn at 48% of the main scale, clamped to 0.22–0.72, and lasts
                    // 55% of the configured duration. A scale-1 bolt gets a 0.48 fork.
                    CreateLightningBolt(forkEnd, forkEnd2, config, Mathf.Clamp(scale * 0.48f, 0.22f, 0.72f), false,
                        config.LightningEffectDuration.Value * 0.55f, null);
                }
            }
        }

        /// <summary>
        /// Draws a bolt parented to the player, so it moves with them. Points are converted to the
        /// player's local space, and no flash is made.
        /// </summary>
        internal static void CreatePlayerLightningBolt(
            Player player,
            Vector3 start,
            Vector3 end,
            MjolnirConfig config,
            float scale,
            float? duration = null)
        {
            // Rejects both a null reference and a destroyed player object.
            if (player == null || !player)
            {
                return;
            }

            CreateLightningBolt(start, end, config, scale, createFlash: false, duration, player.transform);
        }

        /// <summary>
        /// A world-space bolt without a flash. widthScale can only make the bolt thinner, because
        /// the core clamps it to 0.05–1.
        /// </summary>
        internal static void CreateSilentLightningBolt(
            Vector3 start,
            Vector3 end,
            MjolnirConfig config,
            float scale,
            float? duration = null,
            float widthScale = 1f)
        {
            CreateLightningBolt(start, end, config, scale, createFlash: false, duration, null, widthScale);
        }

        /// <summary>
        /// Clamps the charge to 0–1 and passes it to MjolnirChargeLightning. Does nothing on a
        /// headless device or with no anchor.
        /// </summary>
        internal static void CreateChargeArc(Transform hammerAnchor, MjolnirConfig config, float normalizedCharge, bool drawsSky = false)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || hammerAnchor == null)
            {
                return;
            }

            MjolnirChargeLightning.Discharge(hammerAnchor, config, Mathf.Clamp01(normalizedCharge), drawsSky);
        }

        /// <summary>
        /// Forwards strike: true and the jaggedness to the core. Jaggedness multiplies every
        /// point's sideways offset, so 0 gives a straight line.
        /// </summary>
        internal static void CreateDischargeArc(
            Vector3 start,
            Vector3 end,
            MjolnirConfig config,
            float scale,
            float duration,
            Transform parent,
            float widthScale,
            float jaggedness)
        {
            CreateLightningBolt(start, end, config, scale, createFlash: false, duration, parent, widthScale, strike: true, jaggedness);
        }

        /// <summary>
        /// Creates a new aura object under the anchor on each call and returns it, so the caller
        /// owns it. Returns null on a headless device or a non-positive duration.
        /// </summary>
        internal static GameObject CreateHammerAura(
            Transform hammerAnchor,
            MjolnirConfig config,
            float duration)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || duration <= 0f)
            {
                return null;
            }

            GameObject aura = new GameObject("Jalledex_Mjolnir_HammerAura");
            aura.transform.SetParent(hammerAnchor, false);
            aura.AddComponent<MjolnirHammerAura>().Initialize(config, duration);
            return aura;
        }

        /// <summary>
        /// The component check makes the call idempotent: a root that already has persistent
        /// lightning is left alone.
        /// </summary>
        internal static void AddPersistentHammerLightning(GameObject root, MjolnirConfig config)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || root.GetComponent<MjolnirPersistentHammerLightning>() != null)
            {
                return;
            }

            root.AddComponent<MjolnirPersistentHammerLightning>().Initialize(config);
        }

        /// <summary>
        /// Does nothing when the root has no persistent lightning component.
        /// </summary>
        internal static void BeginHammerLightningLandingFade(GameObject root)
        {
            root.GetComponent<MjolnirPersistentHammerLightning>()?.BeginLandingFade();
        }

        internal static void CancelHammerLightningLandingFade(GameObject root)
        {
            root.GetComponent<MjolnirPersistentHammerLightning>()?.CancelLandingFade();
        }

        /// <summary>
        /// Rejects a headless device and a missing or destroyed player before passing the strike to
        /// MjolnirLightningTrailEmitter.
        /// </summary>
        internal static void DrawFieldStrike(
            Player player,
            Vector3 from,
            Vector3 to,
            MjolnirConfig config)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
                player == null || !player)
            {
                return;
            }

            MjolnirLightningTrailEmitter.StrikeTo(player, from, to, config);
        }

        /// <summary>
        /// Uses the same guards as DrawFieldStrike and passes a fixed argument of 4 to
        /// DriveAbility.
        /// </summary>
        internal static void PulseAbilityLightning(Player player, MjolnirConfig config)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
                player == null || !player)
            {
                return;
            }

            MjolnirLightningTrailEmitter.DriveAbility(player, config, 4f);
        }

        /// <summary>
        /// Always attaches a new light. Use EnsureStateLight to reuse one that is already attached
        /// to the same anchor.
        /// </summary>
        internal static MjolnirHammerLight CreateStateLight(
            Transform hammerAnchor,
            MjolnirConfig config,
            MjolnirLightPhase phase)
        {
            return MjolnirHammerLight.Attach(hammerAnchor, config, phase);
        }

        /// <summary>
        ///     Returns the state light attached to the current hammer anchor, replacing
        ///     it when the anchor has changed, and moves it into the given phase.
        /// </summary>
        internal static MjolnirHammerLight EnsureStateLight(
            MjolnirHammerLight rig,
            Transform hammerAnchor,
            MjolnirConfig config,
            MjolnirLightPhase phase,
            float normalized)
        {
            // A missing anchor releases the old light and returns null, so the caller drops its
            // stale reference.
            if (hammerAnchor == null) { ReleaseStateLight(rig); return null; }
            // A light attached to a different anchor is released before the new one is created, so
            // an old light is not left running on the previous hammer.
            if (rig == null || !rig.IsAttachedTo(hammerAnchor))
            {
                ReleaseStateLight(rig);
                rig = CreateStateLight(hammerAnchor, config, phase);
            }
            // Runs for new lights too, so the first frame already carries the requested phase and
            // normalized value.
            UpdateStateLight(rig, phase, normalized);
            return rig;
        }

        /// <summary>
        /// The IsAlive check keeps a light that was already released or destroyed from being
        /// released twice.
        /// </summary>
        internal static void ReleaseStateLight(MjolnirHammerLight rig)
        {
            if (rig == null || !rig.IsAlive) { return; }
            rig.Release();
        }

        internal static void UpdateStateLight(
            MjolnirHammerLight rig,
            MjolnirLightPhase phase,
            float normalized)
        {
            if (rig == null || !rig.IsAlive) { return; }
            rig.SetPhase(phase, normalized);
        }

        /// <summary>
        /// Borrows the looping clip from a vanilla prefab's AudioSource and plays it from a child
        /// of the anchor. Returns null when the scene, the prefab or its clip is missing.
        /// </summary>
        internal static AudioSource CreateChargeHum(Transform hammerAnchor)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }

            // The prefab is only read for its clip and is never instantiated, so nothing networked
            // is spawned.
            GameObject source = ZNetScene.instance.GetPrefab("sfx_eikthyr_alerted");
            AudioSource template = source != null ? source.GetComponentInChildren<AudioSource>() : null;
            if (template == null || template.clip == null)
            {
                return null;
            }

            // Reuses a child left by an earlier call (ReleaseChargeHum deactivates rather than
            // destroys it), so repeated charges do not stack audio sources.
            Transform existing = FindChild(hammerAnchor, "Jalledex_Mjolnir_ThrowChargeHum");
            GameObject hum = existing != null ? existing.gameObject : new GameObject("Jalledex_Mjolnir_ThrowChargeHum");
            hum.transform.SetParent(hammerAnchor, false);
            hum.transform.localPosition = Vector3.zero;
            hum.SetActive(true);

            AudioSource audio = hum.GetComponent<AudioSource>() ?? hum.AddComponent<AudioSource>();
            audio.clip = template.clip;
            audio.loop = true;
            audio.playOnAwake = false;
            // Fully 3D with a 12 m maximum distance. The starting volume 0.02 and pitch 0.65 are
            // exactly the values UpdateChargeHum gives at charge 0.
            audio.spatialBlend = 1f;
            audio.minDistance = 1f;
            audio.maxDistance = 12f;
            audio.volume = 0.02f;
            audio.pitch = 0.65f;
            // Play restarts the clip even if the reused source was already playing.
            audio.Play();
            return audio;
        }

        /// <summary>
        /// Stops and deactivates the hum without destroying it, so CreateChargeHum can find and
        /// reuse the same object.
        /// </summary>
        internal static void ReleaseChargeHum(AudioSource source)
        {
            if (source == null)
            {
                return;
            }

            source.Stop();
            // FindDescendant walks children whether they are active or not, so the inactive object
            // is still found on the next charge.
            source.gameObject.SetActive(false);
        }

        /// <summary>
        /// Maps charge 0–1 to volume and pitch. Volume follows charge squared, so it stays quiet
        /// until late in the charge.
        /// </summary>
        internal static void UpdateChargeHum(AudioSource source, float normalizedCharge)
        {
            if (source == null)
            {
                return;
            }

            float charge = Mathf.Clamp01(normalizedCharge);
            // At charge 0.5 the volume is 0.02 + 0.26 × 0.25 = 0.085 and the pitch is 0.95. At
            // charge 1 they are 0.28 and 1.25.
            source.volume = Mathf.Lerp(0.02f, 0.28f, charge * charge);
            source.pitch = Mathf.Lerp(0.65f, 1.25f, charge);
        }

        /// <summary>
        /// Keeps the current hum if it still sits under this anchor. Otherwise it releases the hum
        /// and builds one under the new anchor; a null anchor just releases it and returns null.
        /// </summary>
        internal static AudioSource EnsureChargeHum(AudioSource source, Transform hammerAnchor)
        {
            if (hammerAnchor == null)
            {
                ReleaseChargeHum(source);
                return null;
            }

            // IsChildOf also returns true for the anchor itself, so a source placed directly on
            // the anchor counts as attached.
            if (source != null && source.transform.IsChildOf(hammerAnchor))
            {
                return source;
            }

            ReleaseChargeHum(source);
            return CreateChargeHum(hammerAnchor);
        }

        /// <summary>
        /// Sets up a looping wind sound under the anchor, using the wind prefab's clip or the
        /// alerted sound if that is absent. Reuses an existing child with the same name.
        /// </summary>
        internal static AudioSource CreateFlightWind(Transform anchor)
        {
            if (anchor == null || ZNetScene.instance == null)
            {
                return null;
            }

            // This fallback only works if GetPrefab returns a real null for an unknown name; the
            // second prefab is then tried.
            GameObject source = ZNetScene.instance.GetPrefab("sfx_wind")
                ?? ZNetScene.instance.GetPrefab("sfx_eikthyr_alerted");
            AudioSource template = source != null ? source.GetComponentInChildren<AudioSource>() : null;
            if (template == null || template.clip == null)
            {
                return null;
            }

            Transform existing = FindChild(anchor, "Jalledex_Mjolnir_FlightWind");
            GameObject owner = existing != null ? existing.gameObject : new GameObject("Jalledex_Mjolnir_FlightWind");
            owner.transform.SetParent(anchor, false);
            owner.transform.localPosition = Vector3.zero;
            owner.SetActive(true);

            AudioSource audio = owner.GetComponent<AudioSource>() ?? owner.AddComponent<AudioSource>();
            audio.clip = template.clip;
            audio.loop = true;
            audio.playOnAwake = false;
            audio.spatialBlend = 0.7f;
            audio.minDistance = 1f;
            audio.maxDistance = 18f;
            audio.volume = 0.01f;
            audio.pitch = 0.75f;
            // Unlike the charge hum, a reused source that is still playing is not restarted, so
            // the wind keeps running without a gap.
            if (!audio.isPlaying)
            {
                audio.Play();
            }

            return audio;
        }

        /// <summary>
        /// Maps speed 0–1 to volume and pitch. At speed 0.5 the volume is 0.01 + 0.13 × 0.25 =
        /// 0.0425 and the pitch is 0.95.
        /// </summary>
        internal static void UpdateFlightWind(AudioSource source, float normalizedSpeed)
        {
            if (source == null)
            {
                return;
            }

            float speed = Mathf.Clamp01(normalizedSpeed);
            source.volume = Mathf.Lerp(0.01f, 0.14f, speed * speed);
            source.pitch = Mathf.Lerp(0.75f, 1.15f, speed);
        }

        /// <summary>
        /// Reuses the aura component on the anchor if there is one, and calls Initialize then Begin
        /// every time, so a stopped aura can be restarted with the current config.
        /// </summary>
        internal static MjolnirFlightLightningAura CreateFlightLightning(
            Transform hammerAnchor,
            MjolnirConfig config)
        {
            if (hammerAnchor == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return null;
            }

            MjolnirFlightLightningAura aura = hammerAnchor.GetComponent<MjolnirFlightLightningAura>()
                ?? hammerAnchor.gameObject.AddComponent<MjolnirFlightLightningAura>();
            aura.Initialize(config);
            aura.Begin();
            return aura;
        }

        /// <summary>
        /// A null aura is ignored, so callers can pass whatever CreateFlightLightning returned.
        /// </summary>
        internal static void UpdateFlightLightning(MjolnirFlightLightningAura aura, float normalizedIntensity)
        {
            aura?.SetIntensity(normalizedIntensity);
        }

        internal static void ReleaseFlightLightning(MjolnirFlightLightningAura aura)
        {
            aura?.Stop();
        }

        /// <summary>
        /// Draws a brief bolt from the player's centre to the impact point, plus screen shake that
        /// grows with scale.
        /// </summary>
        internal static void CreateFlightImpact(
            Player player,
            Vector3 point,
            MjolnirConfig config,
            float scale)
        {
            if (player == null || !player)
            {
                return;
            }

            // Scale is clamped to 0–1. At 0.5 the bolt scale is 0.28, and with ScreenShake 1 the
            // shake strength is 0.12 within 8 m.
            float normalized = Mathf.Clamp01(scale);
            CreatePlayerLightningBolt(
                player,
                player.GetCenterPoint(),
                point,
                config,
                Mathf.Lerp(0.18f, 0.38f, normalized),
                duration: 0.14f);

            // A ScreenShake value of 0 turns the shake off completely.
            if (GameCamera.instance != null && config.ScreenShake.Value > 0f)
            {
                GameCamera.instance.AddShake(
                    point,
                    8f,
                    0.24f * normalized * config.ScreenShake.Value,
                    false);
            }
        }

        /// <summary>
        /// Core bolt builder. It takes a pooled LineRenderer, lays out a jagged polyline from start
        /// to end, sets colour, width and lifetime, and then optionally adds a flash, screen
        /// distortion and a vanilla lightning effect.
        /// </summary>
        private static void CreateLightningBolt(
            Vector3 start,
            Vector3 end,
            MjolnirConfig config,
            float scale,
            bool createFlash,
            float? duration,
            Transform parent,
            float widthScale = 1f,
            bool strike = false,
            float jaggedness = 1f)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }

            // The per-frame potency scale is applied before any threshold below, so flash and
            // layered-effect decisions use the scaled value.
            scale *= LightningVisualScale;
            bool unified = config.LightningBoltStyle.Value == LightningBoltStyle.Unified;
            // Segment counts are Low 5, Medium 7, Cinematic 14, and 10 for any other preset. The
            // line has one more position than segments.
            int pointCount =
                config.Performance.Value == PerformancePreset.Low ? 5 :
                config.Performance.Value == PerformancePreset.Medium ? 7 :
                config.Performance.Value == PerformancePreset.Cinematic ? 14 : 10;

            if (unified)
            {
                // The Unified style adds four segments with a floor of 9: Low becomes 9, Medium
                // 11, Cinematic 18, and other presets 14.
                pointCount = Mathf.Max(9, pointCount + 4);
            }

            MjolnirLightningBolt lightning = AcquireLightningBolt();
            GameObject temporary = lightning.gameObject;
            // A parented bolt follows its parent and uses local coordinates. An unparented one is
            // detached from any earlier parent it had while pooled and reset to the origin.
            if (parent != null)
            {
                temporary.transform.SetParent(parent, false);
            }
            else
            {
                temporary.transform.SetParent(null, false);
                temporary.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            }

            LineRenderer line = lightning.Line;
            line.sharedMaterial = SharedLightningMaterial();
            // This must match how positions are written below: world points for unparented bolts,
            // points converted by InverseTransformPoint for parented ones.
            line.useWorldSpace = parent == null;
            line.positionCount = pointCount + 1;
            // Width is the style base (0.13, or 0.065 for Unified) times the scale with a floor of
            // 0.55, times widthScale clamped to 0.05–1. Scale 0.3 with the Layered style gives
            // 0.13 × 0.55 = 0.0715.
            line.widthMultiplier = (unified ? 0.065f : 0.13f) * Mathf.Max(0.55f, scale) * Mathf.Clamp(widthScale, 0.05f, 1f);
            line.numCapVertices = 4;
            line.startColor = unified
                ? new Color(LightningWhite.r, LightningWhite.g, LightningWhite.b, 0.9f)
                : LightningWhite;
            line.endColor = unified
                ? new Color(LightningBlue.r, LightningBlue.g, LightningBlue.b, 0.72f)
                : LightningBlue;

            Vector3 span = end - start;
            float length = span.magnitude;
            // A near-zero span falls back to a downward axis, so the perpendicular directions
            // below are still defined.
            Vector3 axis = length > 0.01f ? span / length : Vector3.down;
            Vector3 normal1 = axis;
            // normal0 and normal2 are unit vectors perpendicular to the axis and to each other.
            // All sideways offsets are built from them, so the bolt never drifts along its own
            // length.
            Vector3 normal0 = Vector3.Cross(
                normal1,
                Mathf.Abs(Vector3.Dot(normal1, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up).normalized;
            Vector3 normal2 = Vector3.Cross(axis, normal0).normalized;
            // Random phases make each Unified bolt meander differently even when start and end are
            // the same.
            float meanderPhase = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float meanderPhase2 = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            for (int point = 0; point <= pointCount; point++)
            {
                float amount = point / (float)pointCount;
                // The sine envelope is 0 at both ends and 1 in the middle, so the endpoints stay
                // on start and end and the largest swing is at the midpoint.
                float envelope = Mathf.Sin(amount * Mathf.PI);
                Vector3 offset;
                if (unified)
                {
                    // A smooth planar meander plus a little depth and noise keeps the
                    // unified bolt readable.
                    float primary = Mathf.Sin(meanderPhase + amount * Mathf.PI * 2.6f) * 0.68f
                        + Mathf.Sin(meanderPhase2 + amount * Mathf.PI * 7.4f) * 0.24f
                        + UnityEngine.Random.Range(-0.12f, 0.12f);
                    float secondary = Mathf.Cos(meanderPhase2 + amount * Mathf.PI * 2.1f) * 0.58f
                        + Mathf.Sin(meanderPhase + amount * Mathf.PI * 8.2f) * 0.28f
                        + UnityEngine.Random.Range(-0.12f, 0.12f);
                    // The amplitude is 4% of the length. For a 20 m Unified bolt, each
                    // perpendicular component is at most about 0.8 × 1.04 ≈ 0.83 m at the
                    // midpoint.
                    offset = (normal0 * primary + normal2 * secondary) * length * 0.04f * envelope;
                }
                else
                {
                    // The other styles use independent random jitter of up to ±3.5% of the length
                    // along each perpendicular, which gives a rougher look.
                    offset = (normal0 * UnityEngine.Random.Range(-1f, 1f)
                        + normal2 * UnityEngine.Random.Range(-1f, 1f)) * length * 0.035f * envelope;
                }

                // Jaggedness scales only the offset, so it stretches or flattens the shape without
                // moving the endpoints.
                offset *= jaggedness;
                Vector3 position = Vector3.Lerp(start, end, amount) + offset;
                // The buffer always holds world positions, so distortion works even when the line
                // itself is stored in its parent's local space.
                LightningPointBuffer[point] = position;
                line.SetPosition(point, parent != null ? parent.InverseTransformPoint(position) : position);
            }

            // An explicit duration wins. Otherwise the bolt lasts 0.32 s, or 0.18 s with
            // ReducedLightningFlash.
            float lifetime = duration ?? (config.ReducedLightningFlash.Value ? 0.18f : 0.32f);
            // Hands the lifetime, current width and strike flag to the pooled bolt component.
            lightning.Activate(lifetime, line.widthMultiplier, strike);

            // A flash needs the caller to ask for it, a scaled value of at least 0.35, and any
            // preset except Low.
            bool shouldFlash = createFlash && scale >= 0.35f && config.Performance.Value != PerformancePreset.Low;
            if (shouldFlash)
            {
                MjolnirLighting.Flash(end, scale, lifetime, config);
            }

            // Distortion is only added to bolts that also flash, and reads the positions just
            // written to LightningPointBuffer.
            if (config.LightningDistortion.Value && shouldFlash)
            {
                MjolnirLightningDistortion.Emit(
                    LightningPointBuffer,
                    pointCount + 1,
                    scale,
                    lifetime,
                    config.LightningDistortionStrength.Value,
                    config.LightningDistortionLifetime.Value);
            }

            // Only the Layered style adds the vanilla fx_Lightning prefab at the end point, and
            // only for a flashing bolt without reduced flashing and not on Low.
            if (config.LightningBoltStyle.Value == LightningBoltStyle.Layered && createFlash && scale >= 0.35f && !config.ReducedLightningFlash.Value && config.Performance.Value != PerformancePreset.Low)
            {
                Vector3 arrival = start - end;
                // The effect is turned to face back toward the bolt's origin. If start and end
                // coincide it uses the identity rotation, because LookRotation cannot use a zero
                // vector.
                Quaternion rotation = arrival.sqrMagnitude > 0.001f
                    ? Quaternion.LookRotation(arrival.normalized)
                    : Quaternion.identity;
                TryCreateVanillaEffect("fx_Lightning", end, rotation, 7f, 14f);
            }
        }

        /// <summary>
        /// Depth-first search that checks the node before its children and returns the first match,
        /// so with duplicate names the earliest one in hierarchy order wins.
        /// </summary>
        private static Transform FindDescendant(Transform parent, string name)
        {
            if (parent.name == name)
            {
                return parent;
            }

            for (int index = 0; index < parent.childCount; index++)
            {
                Transform found = FindDescendant(parent.GetChild(index), name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Area strike: one tall bolt onto the centre, a ring of smaller bolts around it, ground
        /// arcs from the centre to every second ring target, then flash, vanilla sparks and sound,
        /// an accent and screen shake.
        /// </summary>
        internal static void CreateAreaLightningImpact(Vector3 center, MjolnirConfig config, float scale)
        {
            float visualRadius = config.LightningVisualRadius.Value;
            // Intensity has a floor of 0.1, and the central bolt's scale has a floor of 0.65, so
            // even faint strikes show a visible main bolt.
            float intensity = Mathf.Max(0.1f, config.LightningEffectIntensity.Value * scale);
            // The main bolt makes no flash of its own; CreateImpactFlash below lights the impact
            // once.
            CreateLightningBolt(center + Vector3.up * 18f, center, config, Mathf.Max(0.65f, intensity),
                createFlash: false, duration: config.LightningEffectDuration.Value, parent: null);

            // Ring bolt counts are Low 3, Medium 5, Cinematic 10, and 7 for any other preset.
            int boltCount = config.Performance.Value == PerformancePreset.Low ? 3 :
                config.Performance.Value == PerformancePreset.Medium ? 5 :
                config.Performance.Value == PerformancePreset.Cinematic ? 10 : 7;
            float firstAngle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            for (int index = 0; index < boltCount; index++)
            {
                // Bolts are spaced evenly, starting at a random angle, with ±0.12 rad of jitter.
                // With 7 bolts the spacing is about 0.90 rad.
                float angle = firstAngle + index * Mathf.PI * 2f / boltCount
                    + UnityEngine.Random.Range(-0.12f, 0.12f);
                // Ring targets fall between 48% and 96% of LightningVisualRadius, and each ring
                // bolt starts 7–13 m above its target.
                float ring = visualRadius * UnityEngine.Random.Range(0.48f, 0.96f);
                Vector3 offset = new Vector3(
                    Mathf.Cos(angle) * ring,
                    0f,
                    Mathf.Sin(angle) * ring);
                Vector3 target = center + offset + Vector3.up * 0.1f;
                CreateLightningBolt(
                    target + Vector3.up * UnityEngine.Random.Range(7f, 13f),
                    target,
                    config,
                    Mathf.Max(0.3f, intensity * UnityEngine.Random.Range(0.38f, 0.65f)),
                    createFlash: false,
                    duration: config.LightningEffectDuration.Value * 0.7f,
                    parent: null);

                // Ground arcs are drawn only for even indices. With 7 ring bolts that is indices
                // 0, 2, 4 and 6, so four arcs.
                if (index % 2 == 0)
                {
                    CreateLightningBolt(
                        center + Vector3.up * 0.14f,
                        target + Vector3.up * 0.04f,
                        config,
                        Mathf.Max(0.22f, intensity * 0.30f),
                        createFlash: false,
                        duration: config.LightningEffectDuration.Value * 0.85f,
                        parent: null);
                }
            }

            CreateImpactFlash(center, config, intensity);
            TryCreateVanillaEffect("vfx_HitSparks", center, Quaternion.identity);
            TryCreateVanillaEffect("sfx_eikthyr_attack", center, Quaternion.identity);
            CreateEikthyrStrikeAccent(center, config, scale);
            // The shake radius is at least 22 m, or twice the damage radius if that is larger.
            Shake(center, Mathf.Max(22f, config.LightningDamageRadius.Value * 2f), 0.7f * intensity, config);
        }

        /// <summary>
        /// Planned strike. scale selects a profile that drives sky height, branch and jolt counts,
        /// the shockwave size and which extra vanilla visuals and sounds play.
        /// </summary>
        internal static void CreatePlannedLightningStrike(Vector3 center, float radius, MjolnirConfig config, float scale)
        {
            // Maps scale 0.65–1.5 onto 0–1. Scale 0.8 gives about 0.18, and scale 1.5 or more
            // gives 1.
            float profileScale = Mathf.Clamp01(Mathf.InverseLerp(0.65f, 1.5f, scale));
            // The configured intensity is multiplied by 0.85–1.8 according to the profile, then
            // clamped to 0.1–3.
            float intensity = Mathf.Clamp(config.LightningEffectIntensity.Value * Mathf.Lerp(0.85f, 1.8f, profileScale), 0.1f, 3f);
            Vector3 impact = center + Vector3.up * 0.08f;
            Vector2 drift = UnityEngine.Random.insideUnitCircle * Mathf.Lerp(0.8f, 3.2f, profileScale);
            // The sky point is 30–48 m above the impact, with a horizontal drift of 0.8–3.2 m, so
            // high-profile strikes fall from higher up and at a slant.
            Vector3 sky = impact + new Vector3(drift.x, Mathf.Lerp(30f, 48f, profileScale), drift.y);
            CreateLightningBolt(sky, impact, config, Mathf.Clamp(intensity * 1.15f, 0.8f, 2.4f), createFlash: true,
                duration: config.LightningEffectDuration.Value * Mathf.Lerp(1f, 1.35f, profileScale), parent: null);

            // Branch count is the preset base (Low 0, Medium 2, Cinematic 4, other 3) times
            // 0.35–1, rounded up. Profile 0.18 on the default preset gives ceil(3 × 0.46) = 2,
            // while Low always gets none.
            int branches = Mathf.CeilToInt((config.Performance.Value == PerformancePreset.Low ? 0 :
                config.Performance.Value == PerformancePreset.Medium ? 2 :
                config.Performance.Value == PerformancePreset.Cinematic ? 4 : 3) * Mathf.Lerp(0.35f, 1f, profileScale));
            for (int branch = 0; branch < branches; branch++)
            {
                float angle = (branch + UnityEngine.Random.Range(0.1f, 0.9f)) * Mathf.PI * 2f / Mathf.Max(1, branches);
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 branchStart;
                Vector3 branchEnd;
                // Both styles place branches between the sky point and the impact. The angle
                // spreads them around the strike.
                if (config.LightningBoltStyle.Value == LightningBoltStyle.Unified)
                {
                    // The secondary crossing is part of the same flash, so it starts on
                    // the main bolt instead of appearing from empty space.
                    float split = UnityEngine.Random.Range(0.2f, 0.58f);
                    branchStart = Vector3.Lerp(sky, impact, split);
                    branchEnd = Vector3.Lerp(sky, impact, Mathf.Min(0.92f, split + UnityEngine.Random.Range(0.16f, 0.3f))) + outward * UnityEngine.Random.Range(1.5f, 4.5f);
                }
                else
                {
                    // The other styles start and end branches off the main bolt at separate random
                    // heights, so each branch crosses the air beside it.
                    branchStart = Vector3.Lerp(sky, impact, UnityEngine.Random.Range(0.18f, 0.5f)) + outward * UnityEngine.Random.Range(1.5f, 4.5f);
                    branchEnd = Vector3.Lerp(sky, impact, UnityEngine.Random.Range(0.62f, 0.86f)) + outward * UnityEngine.Random.Range(0.7f, 2.2f);
                }
                CreateLightningBolt(
                    branchStart,
                    branchEnd,
                    config,
                    Mathf.Clamp(intensity * UnityEngine.Random.Range(0.32f, 0.52f), 0.28f, 1.05f),
                    createFlash: false,
                    duration: config.LightningEffectDuration.Value * UnityEngine.Random.Range(0.5f, 0.85f),
                    parent: null);
            }

            Vector3 groundPoint;
            // Ground jolts and the shockwave are drawn only when solid ground is found under the
            // centre.
            if (TryFindEffectGround(center, out groundPoint))
            {
                // The burst radius is the smaller of the strike radius and the visual radius, but
                // at least 0.75.
                float burstRadius = Mathf.Max(0.75f, Mathf.Min(radius, config.LightningVisualRadius.Value));
                // Jolt counts grow with the profile: Low 2, Medium 3–5, Cinematic 5–10, other
                // presets 4–7. Profile 0.18 on the default preset gives 4 + round(0.53) = 5.
                int jolts = config.Performance.Value == PerformancePreset.Low ? 2 :
                    config.Performance.Value == PerformancePreset.Medium ? 3 + Mathf.RoundToInt(profileScale * 2f) :
                    config.Performance.Value == PerformancePreset.Cinematic ? 5 + Mathf.RoundToInt(profileScale * 5f) :
                    4 + Mathf.RoundToInt(profileScale * 3f);
                float first = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                for (int index = 0; index < jolts; index++)
                {
                    float angle = first + index * Mathf.PI * 2f / jolts + UnityEngine.Random.Range(-0.2f, 0.2f);
                    float distance = burstRadius * UnityEngine.Random.Range(0.4f, 1f);
                    // Each candidate is lifted 1.5 m and dropped onto the ground again, so jolts
                    // follow slopes instead of a flat plane.
                    Vector3 candidate = groundPoint + new Vector3(Mathf.Cos(angle) * distance, 1.5f, Mathf.Sin(angle) * distance);
                    Vector3 destination;
                    if (!TryFindEffectGround(candidate, out destination))
                    {
                        // Do not draw a jolt over an unknown surface.
                        continue;
                    }

                    CreateLightningBolt(
                        groundPoint + Vector3.up * UnityEngine.Random.Range(0.1f, 0.35f),
                        destination + Vector3.up * 0.08f,
                        config,
                        Mathf.Clamp(intensity * UnityEngine.Random.Range(0.22f, 0.42f), 0.2f, 0.8f),
                        createFlash: false,
                        duration: config.LightningEffectDuration.Value * UnityEngine.Random.Range(0.65f, 1.05f),
                        parent: null);
                }

                // The shockwave radius is 65–100% of the burst radius, and its intensity is
                // 0.7–1.25, both from the profile.
                CreateShockwave(groundPoint, burstRadius * Mathf.Lerp(0.65f, 1f, profileScale), config, Mathf.Lerp(0.7f, 1.25f, profileScale));
            }

            CreateImpactFlash(center, config, intensity);
            TryCreateVanillaEffect("fx_lightningweapon_hit", center, Quaternion.identity, 7f, 14f);
            TryCreateVanillaEffect("fx_chainlightning_hit", center, Quaternion.identity, 7f, 14f);
            TryCreateVanillaEffect("vfx_HitSparks", center, Quaternion.identity, 7f, 14f);
            // From profile 0.45 up (scale of about 1.03 or more), any preset except Low also gets
            // the chain-spread effect and a forward-shockwave boss visual.
            if (profileScale >= 0.45f && config.Performance.Value != PerformancePreset.Low)
            {
                TryCreateVanillaEffect("fx_chainlightning_spread", center, Quaternion.identity, 7f, 14f);
                TryCreateBossVisual(
                    "fx_eikthyr_forwardshockwave",
                    center,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f),
                    config,
                    Mathf.Lerp(0.55f, 0.9f, profileScale),
                    1.5f,
                    2.5f);
            }

            // The stomp visual needs profile 0.85 or more and only appears on Medium or Cinematic,
            // not on the other presets.
            if (profileScale >= 0.85f && (config.Performance.Value == PerformancePreset.Medium ||
                config.Performance.Value == PerformancePreset.Cinematic))
            {
                TryCreateBossVisual("fx_eikthyr_stomp", center, Quaternion.identity, config, 0.75f, 1.8f, 2.8f);
            }

            PlayVanillaSound("sfx_weapons_lightning_impact", center);
            // Distant thunder needs profile 0.65 or more, which is a scale of about 1.2 or higher.
            if (profileScale >= 0.65f)
            {
                CreateDistantThunder(center, config);
            }
            // The shake radius is at least 24 m, or 2.25 times the strike radius if that is
            // larger.
            Shake(center, Mathf.Max(24f, radius * 2.25f), Mathf.Lerp(0.65f, 1.35f, profileScale) * intensity, config);
        }

        /// <summary>
        /// Finds the closest walkable surface under a point. It casts down from 3 m above over 10 m
        /// and accepts only the nearest hit that is not a trigger, faces upward (normal.y ≥ 0.3)
        /// and is not part of a Character.
        /// </summary>
        private static bool TryFindEffectGround(Vector3 candidate, out Vector3 groundPoint)
        {
            // Trigger colliders are excluded from the query here and also rejected in the loop
            // below.
            int hitCount = Physics.RaycastNonAlloc(
                candidate + Vector3.up * 3f, Vector3.down, EffectGroundHits, 10f,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            RaycastHit[] hits = EffectGroundHits;
            // A full buffer may have cut off some hits, so the allocating RaycastAll repeats the
            // query to get the complete set.
            if (hitCount == hits.Length)
            {
                hits = Physics.RaycastAll(candidate + Vector3.up * 3f, Vector3.down, 10f,
                    Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore);
                hitCount = hits.Length;
                if (!effectGroundSaturationWarned)
                {
                    effectGroundSaturationWarned = true;
                    Debug.LogWarning($"Mjolnir effect ground ray exceeded {EffectGroundHits.Length} hits; using the complete allocating fallback.");
                }
            }
            // float.MaxValue marks that nothing has been chosen yet. Any accepted hit lowers it,
            // because every hit is within the 10 m ray.
            float nearest = float.MaxValue;
            RaycastHit selected = default;
            for (int candidateIndex = 0; candidateIndex < hitCount; candidateIndex++)
            {
                RaycastHit hit = hits[candidateIndex];
                // Steep faces, creatures and players are skipped, so effects do not land on walls
                // or on characters standing in the way.
                if (hit.collider == null || hit.collider.isTrigger || hit.normal.y < 0.3f ||
                    hit.collider.GetComponentInParent<Character>() != null ||
                    hit.distance >= nearest)
                {
                    continue;
                }

                nearest = hit.distance;
                selected = hit;
            }

            // A hit more than 6.5 m above or below the candidate is rejected, so a deep drop under
            // the point is treated as no ground.
            if (nearest == float.MaxValue || Mathf.Abs(selected.point.y - candidate.y) > 6.5f)
            {
                groundPoint = default;
                return false;
            }

            // The point is raised 0.06 along the surface normal so effects drawn there do not clip
            // into the ground.
            groundPoint = selected.point + selected.normal * 0.06f;
            return true;
        }

        /// <summary>
        /// Skipped on Low. Scale 0–1 maps to a boss-visual scale of 0.2–0.36.
        /// </summary>
        internal static void CreateEikthyrStrikeAccent(Vector3 center, MjolnirConfig config, float scale)
        {
            if (config.Performance.Value == PerformancePreset.Low)
            {
                return;
            }

            TryCreateBossVisual(
                "fx_eikthyr_forwardshockwave",
                center,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f),
                config,
                Mathf.Lerp(0.2f, 0.36f, Mathf.Clamp01(scale)),
                1.1f,
                1.6f);
        }

        /// <summary>
        /// Each rift segment gets a planned strike at a fixed scale of 0.8. The stomp visual is
        /// added only for the segments that BossDerivedPresentationMath picks within a per-preset
        /// cap.
        /// </summary>
        internal static void CreateThunderRiftImpact(
            Vector3 center,
            float radius,
            int segmentIndex,
            int totalSegments,
            MjolnirConfig config)
        {
            CreatePlannedLightningStrike(center, radius, config, 0.8f);

            // The cap on segment visuals is Low 2, Medium 4, Cinematic 8, and 6 for any other
            // preset.
            int maximumBossVisuals = config.Performance.Value == PerformancePreset.Low ? 2 :
                config.Performance.Value == PerformancePreset.Medium ? 4 :
                config.Performance.Value == PerformancePreset.Cinematic ? 8 : 6;
            if (!BossDerivedPresentationMath.ShouldUseNativeSegmentVisual(segmentIndex, totalSegments, maximumBossVisuals))
            {
                return;
            }

            TryCreateBossVisual(
                "vfx_gdking_stomp",
                center,
                Quaternion.identity,
                config,
                0.38f,
                1.4f,
                2f);
        }

        /// <summary>
        /// Plays an optional opening boss visual on Medium or Cinematic, then schedules three
        /// delayed pulses that each add a shockwave and a slam ring. Delay and radius come from
        /// BossDerivedPresentationMath.
        /// </summary>
        internal static void CreateRollingThunder(
            Vector3 center,
            float radius,
            float expansionSeconds,
            MjolnirConfig config)
        {
            if (config.Performance.Value == PerformancePreset.Medium ||
                config.Performance.Value == PerformancePreset.Cinematic)
            {
                TryCreateBossVisual("fx_Bonemass_aoe_start", center, Quaternion.identity, config, 0.42f, 1.3f, 1.9f);
            }

            MjolnirPresentationStep[] steps = new MjolnirPresentationStep[3];
            for (int index = 0; index < steps.Length; index++)
            {
                // The loop variable of a for loop is shared by all iterations, so each lambda
                // needs its own copy; otherwise every pulse would see the final index.
                int pulse = index;
                // Pulse intensities are 0.55, 0.73 and 0.91, so later rings hit harder.
                steps[index] = new MjolnirPresentationStep(
                    BossDerivedPresentationMath.RollingThunderDelay(pulse, expansionSeconds),
                    () =>
                    {
                        float pulseRadius = BossDerivedPresentationMath.RollingThunderRadius(radius, pulse);
                        CreateShockwave(center, pulseRadius, config, 0.55f + 0.18f * pulse);
                        CreateSlamRing(center, Vector3.up, pulseRadius, config);
                    });
            }

            Schedule(steps);
        }

        /// <summary>
        /// Adds an optional ground-pierce visual aligned to the surface on Medium or Cinematic,
        /// then a second shockwave 0.2 s later.
        /// </summary>
        internal static void CreateOverheadSlamDoublePulse(
            Vector3 center,
            Vector3 surfaceNormal,
            float radius,
            MjolnirConfig config)
        {
            if (config.Performance.Value == PerformancePreset.Medium ||
                config.Performance.Value == PerformancePreset.Cinematic)
            {
                TryCreateBossVisual(
                    "fx_QueenPierceGround",
                    center,
                    Quaternion.FromToRotation(Vector3.up, surfaceNormal),
                    config,
                    0.45f,
                    1.1f,
                    1.6f);
            }

            // The delayed shockwave always lies flat, because CreateShockwave does not use
            // surfaceNormal.
            Schedule(new MjolnirPresentationStep(0.2f, () =>
                CreateShockwave(center, radius, config, 0.82f)));
        }

        /// <summary>
        /// Three rings at 0, 0.14 and 0.28 s, with radii of 0.55, 0.77 and 0.99 times the radius,
        /// so they seem to rise outward.
        /// </summary>
        internal static void CreatePillarRiseCadence(Vector3 center, float radius, MjolnirConfig config)
        {
            MjolnirPresentationStep[] steps = new MjolnirPresentationStep[3];
            for (int index = 0; index < steps.Length; index++)
            {
                int pulse = index;
                // As in CreateRollingThunder, the copied pulse keeps each ring's delay and radius
                // separate.
                steps[index] = new MjolnirPresentationStep(pulse * 0.14f, () =>
                    CreateSlamRing(center, Vector3.up, radius * (0.55f + 0.22f * pulse), config));
            }

            Schedule(steps);
        }

        /// <summary>
        /// Takeoff and landing use the same effects at different sizes. Landing uses visual scale
        /// 0.5 and a 3.2 m shockwave; takeoff uses 0.32 and 1.8 m.
        /// </summary>
        internal static void CreateFlightTransition(
            Vector3 center,
            bool landing,
            MjolnirConfig config)
        {
            // The boss visual is skipped on Low, but the shockwave below is always drawn.
            float scale = landing ? 0.5f : 0.32f;
            if (config.Performance.Value != PerformancePreset.Low)
            {
                TryCreateBossVisual(
                    "fx_dragon_land",
                    center,
                    Quaternion.identity,
                    config,
                    scale,
                    1.2f,
                    1.8f);
            }

            CreateShockwave(center, landing ? 3.2f : 1.8f, config, landing ? 0.7f : 0.4f);
        }

        /// <summary>
        /// Drops a short 2.5 m bolt onto the ground under the flight path. Skipped on Low or when
        /// no ground is found.
        /// </summary>
        internal static void CreateFlightChargeWake(
            Vector3 candidate,
            MjolnirConfig config)
        {
            if (config.Performance.Value == PerformancePreset.Low ||
                !TryFindEffectGround(candidate, out Vector3 ground))
            {
                return;
            }

            CreateLightningBolt(
                ground + Vector3.up * 2.5f,
                ground,
                config,
                0.28f,
                createFlash: false,
                duration: 0.14f,
                parent: null);

            if (config.Performance.Value == PerformancePreset.Medium ||
                config.Performance.Value == PerformancePreset.Cinematic)
            {
                TryCreateBossVisual(
                    "fx_Queen_BurrowUp",
                    ground,
                    Quaternion.identity,
                    config,
                    0.18f,
                    0.8f,
                    1.2f);
            }
        }

        /// <summary>
        /// Plays activation visuals at the player's position when they became worthy. Then, after
        /// delays, it plays a tier-specific stone effect and a final glow.
        /// </summary>
        internal static void CreateWorthinessAscension(
            Player player,
            WorthinessTier tier,
            MjolnirConfig config)
        {
            if (player == null || !player)
            {
                return;
            }

            Vector3 center = player.GetCenterPoint();
            TryCreateBossVisual("fx_GP_Activation", center, player.transform.rotation, config, 0.72f, 2f, 3f);

            // Tiers not listed here get an empty name, which skips the stone effect.
            string stoneEffect = tier switch
            {
                WorthinessTier.Eikthyr => "fx_bossstone_activate_Eikthyr",
                WorthinessTier.TheElder => "fx_bossstone_activate_TheElder",
                WorthinessTier.DragonQueen => "fx_bossstone_activate_DragonQueen",
                WorthinessTier.Yagluth => "fx_bossstone_activate_Yagluth",
                _ => string.Empty
            };
            if (stoneEffect.Length > 0 && config.Performance.Value != PerformancePreset.Low)
            {
                // center was taken when the method was called, so the delayed effects appear where
                // the ascension began. The player's rotation is read when each step runs.
                Schedule(new MjolnirPresentationStep(0.35f, () =>
                    TryCreateBossVisual(stoneEffect, center, player.transform.rotation, config, 0.55f, 2f, 3f)));
            }

            if (config.Performance.Value == PerformancePreset.Medium ||
                config.Performance.Value == PerformancePreset.Cinematic)
            {
                Schedule(new MjolnirPresentationStep(0.8f, () =>
                    TryCreateBossVisual("fx_GP_Player", center, player.transform.rotation, config, 0.55f, 2.5f, 3.5f)));
            }
        }

        /// <summary>
        /// Repeats a thin 0.12 s bolt between two points a few times, 0.1 s apart, with small
        /// random endpoint jitter each time.
        /// </summary>
        internal static void CreateSustainedLightningCadence(
            Vector3 start,
            Vector3 end,
            MjolnirConfig config,
            float intensity)
        {
            // Pulse counts are Low 0 (nothing scheduled), Medium 2, Cinematic 5, and 3 for any
            // other preset.
            int pulses = config.Performance.Value == PerformancePreset.Low ? 0 :
                config.Performance.Value == PerformancePreset.Medium ? 2 :
                config.Performance.Value == PerformancePreset.Cinematic ? 5 : 3;
            if (pulses <= 0)
            {
                return;
            }

            MjolnirPresentationStep[] steps = new MjolnirPresentationStep[pulses];
            for (int index = 0; index < pulses; index++)
            {
                // Scale grows by 0.08 per pulse before clamping. Intensity 1 on the default preset
                // gives 0.42, 0.50 and 0.58.
                int pulse = index;
                steps[index] = new MjolnirPresentationStep(pulse * 0.1f, () =>
                    CreateLightningBolt(
                        start + UnityEngine.Random.insideUnitSphere * 0.18f,
                        end + UnityEngine.Random.insideUnitSphere * 0.12f,
                        config,
                        Mathf.Clamp(intensity * (0.42f + 0.08f * pulse), 0.22f, 0.85f),
                        createFlash: false,
                        duration: 0.12f,
                        parent: null));
            }

            Schedule(steps);
        }

        /// <summary>
        /// Each call creates its own host object with a MjolnirPresentationSequence, which runs the
        /// steps. Nothing is created for an empty list or on a headless device.
        /// </summary>
        private static void Schedule(params MjolnirPresentationStep[] steps)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || steps.Length == 0)
            {
                return;
            }

            // Sequences are not pooled, so overlapping calls each get a separate host.
            GameObject owner = new GameObject("Jalledex_Mjolnir_BossPresentationSequence");
            owner.AddComponent<MjolnirPresentationSequence>().Initialize(steps);
        }

        /// <summary>
        /// Layers boss visuals aligned to the surface: the stomp always, debris unless on Low or
        /// excluded, and a landing visual on Medium or Cinematic without reduced flashing. Then it
        /// adds an impact light flash.
        /// </summary>
        internal static void CreateSlamImpact(Vector3 center, Vector3 surfaceNormal, MjolnirConfig config, bool includeElderDebris = true)
        {
            // A zero normal falls back to up, so FromToRotation and the flash offset stay defined.
            Vector3 normal = surfaceNormal.sqrMagnitude > 0.001f ? surfaceNormal.normalized : Vector3.up;
            Quaternion surfaceRotation = Quaternion.FromToRotation(Vector3.up, normal);
            TryCreateBossVisual("fx_eikthyr_stomp", center, surfaceRotation, config, 0.72f, 1.8f, 2.8f);
            if (includeElderDebris && config.Performance.Value != PerformancePreset.Low)
            {
                TryCreateBossVisual("vfx_gdking_stomp", center, surfaceRotation, config, 0.58f, 1.6f, 2.4f);
            }
            if (!config.ReducedLightningFlash.Value && (config.Performance.Value == PerformancePreset.Medium || config.Performance.Value == PerformancePreset.Cinematic))
            {
                TryCreateBossVisual("fx_dragon_land", center, surfaceRotation, config, 0.65f, 1.5f, 2.4f);
            }
            // The flash strength comes from the Impact light profile at full value and does not
            // depend on the configured light intensity.
            var lightProfile = ValheimMjolnir.Core.Gameplay.LightningLightMath.Profile(
                ValheimMjolnir.Core.Gameplay.MjolnirLightPhase.Impact, 1f);
            MjolnirLighting.Flash(center + normal * 0.5f, lightProfile.Intensity,
                config.LightningEffectDuration.Value, config);
        }

        /// <summary>
        /// The release sound always plays. Charges of at least 0.55 add a bolt dropping onto the
        /// release point, parented to the player.
        /// </summary>
        internal static void CreateThrowRelease(Player player, Vector3 position, Vector3 direction, ThrowProfile profile, MjolnirConfig config)
        {
            Quaternion rotation = direction.sqrMagnitude > 0.001f ? Quaternion.LookRotation(direction) : Quaternion.identity;
            TryCreateVanillaEffect("sfx_eikthyr_attack", position, rotation);

            // At charge 1 the bolt starts 1.8 m above the release point with scale 0.8. At 0.55 it
            // starts about 1.14 m up with scale 0.575.
            if (profile.NormalizedCharge >= 0.55f)
            {
                CreateLightningBolt(position + Vector3.up * Mathf.Lerp(0.6f, 1.8f, profile.NormalizedCharge),
                    position,
                    config,
                    0.3f + profile.NormalizedCharge * 0.5f,
                    createFlash: false,
                    duration: null,
                    parent: player.transform);
            }

            // Shake strength rises from 0.08 at no charge to 0.24 at full charge, within 10 m.
            Shake(position, 10f, 0.08f + profile.NormalizedCharge * 0.16f, config);
        }

        /// <summary>
        /// Summon: a big bolt from 22 m above the player onto a point beside their eyes, side
        /// branches, a bolt onto the hammer when it is within 500 m, an ability pulse and strong
        /// shake.
        /// </summary>
        internal static void CreateDramaticSummon(Player player, Vector3 hammerPosition, MjolnirConfig config)
        {
            // The target sits 0.35 m to the player's right of the eye point, so the bolt does not
            // run through the camera.
            Vector3 playerPoint = player.GetEyePoint() + player.transform.right * 0.35f;
            Vector3 source = playerPoint + Vector3.up * 22f;
            CreateLightningBolt(source, playerPoint, config, 1.6f, createFlash: false, duration: null, parent: player.transform);

            // Branch counts are Low 2, Medium 4, Cinematic 8, and 6 for any other preset. All are
            // parented to the player.
            int branches = config.Performance.Value == PerformancePreset.Low ? 2 :
                config.Performance.Value == PerformancePreset.Medium ? 4 :
                config.Performance.Value == PerformancePreset.Cinematic ? 8 : 6;
            for (int index = 0; index < branches; index++)
            {
                Vector3 start = Vector3.Lerp(source, playerPoint, UnityEngine.Random.Range(0.12f, 0.72f));
                Vector3 end = start + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(2f, 6f);
                // Branch ends may not drop more than 0.5 m below the target, so branches do not
                // dive into the ground.
                end.y = Mathf.Max(playerPoint.y - 0.5f, end.y);
                CreateLightningBolt(start, end, config, UnityEngine.Random.Range(0.45f, 0.85f), createFlash: false, duration: null, parent: player.transform);
            }

            // Beyond 500 m the hammer bolt and its visual are skipped.
            if (Vector3.Distance(hammerPosition, playerPoint) < 500f)
            {
                CreateLightningBolt(hammerPosition + Vector3.up * 12f, hammerPosition,
                    config, 1.1f, createFlash: false, duration: null, parent: null);
                if (config.Performance.Value != PerformancePreset.Low)
                {
                    TryCreateBossVisual("fx_Queen_BurrowUp", hammerPosition, Quaternion.identity, config, 0.42f, 1.25f, 2f);
                }
            }

            PulseAbilityLightning(player, config);
            Shake(player.transform.position, 45f, 1.25f, config);
        }

        /// <summary>
        /// Scales the shockwave radius from the configuration, not from the impact.
        /// </summary>
        internal static void CreateDroppedHammerLightningShockwave(Vector3 hammerPosition, MjolnirConfig config)
        {
            TryCreateBossVisual("fx_eikthyr_stomp", hammerPosition, Quaternion.identity, config, 0.62f, 1.5f, 2.3f);
            CreateShockwave(hammerPosition, config.LightningShockwaveRadius.Value, config, 1f);
        }

        /// <summary>
        /// Picks vanilla hit effects by material group. Metal adds a small bolt, Protected gets
        /// only a faint bolt, and near-full charge adds a shockwave for every material except
        /// Protected.
        /// </summary>
        internal static void CreateMaterialImpact(
            Vector3 point,
            Vector3 normal,
            MjolnirImpactMaterial material,
            MjolnirConfig config,
            float normalizedCharge)
        {
            // The effects face along the surface normal. A zero normal falls back to the identity
            // rotation.
            Quaternion rotation = normal.sqrMagnitude > 0.001f ? Quaternion.LookRotation(normal) : Quaternion.identity;

            // A material not listed here gets no effect from this switch, but can still get the
            // shockwave below.
            switch (material)
            {
                case MjolnirImpactMaterial.LightWood:
                case MjolnirImpactMaterial.CoreWood:
                case MjolnirImpactMaterial.HeavyWood:
                case MjolnirImpactMaterial.Ship:
                    TryCreateVanillaEffect("vfx_WoodHit", point, rotation);
                    TryCreateVanillaEffect("sfx_wood_hit", point, rotation);
                    break;
                case MjolnirImpactMaterial.Stone:
                case MjolnirImpactMaterial.ReinforcedStone:
                case MjolnirImpactMaterial.BlackMarble:
                case MjolnirImpactMaterial.Terrain:
                    TryCreateVanillaEffect("vfx_RockHit", point, rotation);
                    TryCreateVanillaEffect("sfx_rock_hit", point, rotation);
                    break;
                case MjolnirImpactMaterial.IronReinforced:
                case MjolnirImpactMaterial.Metal:
                    TryCreateVanillaEffect("vfx_MetalHit", point, rotation);
                    TryCreateVanillaEffect("sfx_metal_blocked", point, rotation);
                    // This goes through the public overload, so the metal spark can flash and
                    // fork. The 0.5 m bolt is just over the 0.4 m fork length, and its scale
                    // reaches 0.4 from a charge of about 0.34.
                    CreateLightningBolt(point + normal * 0.5f, point, config, 0.3f + normalizedCharge * 0.3f);
                    break;
                case MjolnirImpactMaterial.Creature:
                    TryCreateVanillaEffect("vfx_HitSparks", point, rotation);
                    break;
                case MjolnirImpactMaterial.Protected:
                    CreateLightningBolt(point + normal * 0.4f, point, config, 0.22f);
                    break;
            }

            // Charge 0.9 gives a 3.3 m shockwave, and charge 1 gives 3.5 m.
            if (normalizedCharge >= 0.9f && material != MjolnirImpactMaterial.Protected)
            {
                CreateShockwave(point, Mathf.Lerp(1.5f, 3.5f, normalizedCharge), config);
            }
        }

        /// <summary>
        /// Draws a closed glowing circle flat on the surface with its own material, then hands both
        /// to MjolnirTransientEffect for a 0.65 s lifetime. Nothing is drawn when CosmeticCraters
        /// is off.
        /// </summary>
        internal static void CreateSlamRing(Vector3 center, Vector3 surfaceNormal, float radius, MjolnirConfig config)
        {
            if (!config.CosmeticCraters.Value || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }

            // Low uses 24 points and other presets 48. line.loop closes the circle, so no repeated
            // point is needed.
            int segments = config.Performance.Value == PerformancePreset.Low ? 24 : 48;
            GameObject temporary = new GameObject("Jalledex_Mjolnir_SlamRing");
            LineRenderer line = temporary.AddComponent<LineRenderer>();
            // Each ring gets a fresh material, unlike bolts, which share one. The transient effect
            // receives it along with the line.
            Material material = CreateMaterial();
            line.material = material;
            line.useWorldSpace = true;
            line.loop = true;
            line.positionCount = segments;
            line.widthMultiplier = 0.12f;
            line.startColor = new Color(0.25f, 0.6f, 1f, 0.9f);
            line.endColor = line.startColor;

            Vector3 normal = surfaceNormal.sqrMagnitude > 0.001f ? surfaceNormal.normalized : Vector3.up;
            // The helper direction is switched when the normal is close to forward, so the cross
            // product below does not collapse to zero.
            Vector3 tangent = Mathf.Abs(Vector3.Dot(normal, Vector3.forward)) > 0.9f ? Vector3.right : Vector3.forward;
            Vector3 firstAxis = Vector3.Cross(normal, tangent).normalized;
            Vector3 secondAxis = Vector3.Cross(normal, firstAxis).normalized;
            for (int index = 0; index < segments; index++)
            {
                float angle = index * Mathf.PI * 2f / segments;
                Vector3 offset = firstAxis * Mathf.Cos(angle) + secondAxis * Mathf.Sin(angle);
                // Each point is raised 0.08 along the normal so the ring sits just above the
                // surface.
                line.SetPosition(index, center + offset * radius + normal * 0.08f);
            }

            temporary.AddComponent<MjolnirTransientEffect>().Initialize(material, line, 0.65f);
        }

        /// <summary>
        /// Adds a trail that tapers to nothing, once per root. Its length and width grow with
        /// charge plus a quarter of any overcharge.
        /// </summary>
        internal static void AddHammerTrail(GameObject root, bool reducedFlash,
            float normalizedCharge = 0f, float overcharge = 0f)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || root.GetComponent<TrailRenderer>() != null)
            {
                return;
            }

            TrailRenderer ownedTrail = root.AddComponent<TrailRenderer>();
            Material material = CreateMaterial();
            ownedTrail.material = material;
            // Charge 0.6 with overcharge 0.8 gives burst 0.8, a trail time of 0.372 s and a start
            // width of 0.2 × 1.48 = 0.296 (0.178 with reduced flashing).
            float burst = Mathf.Clamp01(normalizedCharge + overcharge * 0.25f);
            ownedTrail.time = Mathf.Lerp(0.18f, 0.42f, burst);
            ownedTrail.startWidth = (reducedFlash ? 0.12f : 0.2f) * Mathf.Lerp(0.8f, 1.65f, burst);
            ownedTrail.endWidth = 0f;
            ownedTrail.startColor = reducedFlash ? new Color(0.25f, 0.55f, 0.9f, 0.65f) : LightningWhite;
            ownedTrail.endColor = new Color(0.15f, 0.45f, 1f, 0f);
            // The trail material goes to a MjolnirMaterialOwner component. RemoveHammerTrail
            // destroys that component together with the trail.
            root.AddComponent<MjolnirMaterialOwner>().Material = material;
        }

        /// <summary>
        /// Removes both components added by AddHammerTrail. Each is skipped if it is missing.
        /// </summary>
        internal static void RemoveHammerTrail(GameObject root)
        {
            TrailRenderer trail = root.GetComponent<TrailRenderer>();
            if (trail != null)
            {
                UnityEngine.Object.Destroy(trail);
            }

            MjolnirMaterialOwner owner = root.GetComponent<MjolnirMaterialOwner>();
            if (owner != null)
            {
                UnityEngine.Object.Destroy(owner);
            }
        }

        /// <summary>
        /// The component check makes the call idempotent, like AddPersistentHammerLightning.
        /// </summary>
        internal static void AddSummonLightningTrail(GameObject root, MjolnirConfig config)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || root.GetComponent<MjolnirSummonLightningTrail>() != null)
            {
                return;
            }

            root.AddComponent<MjolnirSummonLightningTrail>().Initialize(config);
        }

        internal static void RemoveSummonLightningTrail(GameObject root)
        {
            root.GetComponent<MjolnirSummonLightningTrail>()?.StopAndFade();
        }

        /// <summary>
        /// Public access to the pooled shockwave path.
        /// </summary>
        internal static void CreateImpactShockwave(Vector3 center, float radius, MjolnirConfig config, float intensityScale = 1f)
        {
            CreateShockwave(center, radius, config, intensityScale);
        }

        /// <summary>
        /// Takes a shockwave from the pool and sets it up. Its intensity is the configured
        /// intensity times intensityScale, clamped to 0.1–3.
        /// </summary>
        private static void CreateShockwave(Vector3 center, float radius, MjolnirConfig config, float intensityScale = 1f)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                return;
            }

            MjolnirShockwave shockwave = AcquireShockwave();
            // Lifted 0.08 m off the ground to avoid z-fighting with the surface.
            shockwave.transform.position = center + Vector3.up * 0.08f;
            shockwave.Initialize(radius, config.ReducedLightningFlash.Value,
                config.LightningEffectDuration.Value, Mathf.Clamp(config.LightningEffectIntensity.Value * intensityScale, 0.1f, 3f));
        }

        /// <summary>
        /// Returns a shockwave to the pool, or destroys it when the pool already holds
        /// MaximumPooledShockwaves. Null is ignored.
        /// </summary>
        internal static void ReleaseShockwave(MjolnirShockwave shockwave)
        {
            if (shockwave == null)
            {
                return;
            }

            ActiveShockwaves.Remove(shockwave);
            // Removing it from the active set first means DisposePools will not destroy it twice.
            if (ShockwavePool.Count >= MaximumPooledShockwaves)
            {
                UnityEngine.Object.Destroy(shockwave.gameObject);
                return;
            }

            shockwave.gameObject.SetActive(false);
            ShockwavePool.Push(shockwave);
        }

        /// <summary>
        /// Lights an impact 0.4 m above the centre with intensity times LightningLightIntensity. A
        /// configured value of 0 or less turns impact flashes off.
        /// </summary>
        private static void CreateImpactFlash(Vector3 center, MjolnirConfig config, float intensity)
        {
            if (config.LightningLightIntensity.Value <= 0f)
            {
                return;
            }

            MjolnirLighting.Flash(center + Vector3.up * 0.4f, intensity * config.LightningLightIntensity.Value,
                config.LightningEffectDuration.Value, config);
        }

        /// <summary>
        /// Scales the caller's strength by the ScreenShake setting. 0 turns shake off, and no
        /// camera means no shake.
        /// </summary>
        internal static void Shake(Vector3 point, float radius, float strength, MjolnirConfig config)
        {
            if (GameCamera.instance != null && config.ScreenShake.Value > 0f)
            {
                GameCamera.instance.AddShake(point, radius, strength * config.ScreenShake.Value, false);
            }
        }

        /// <summary>
        /// Returns a new material that the caller owns and must destroy. It prefers a copy of the
        /// borrowed vanilla particle material, then falls back to built-in shaders made
        /// transparent. Each path updates MaterialsAvailable.
        /// </summary>
        internal static Material CreateMaterial()
        {
            // Valheim's additive particle materials are already tuned for transparent,
            // layered additive corona. Borrow one for all transient effects instead of
            // authoring an opaque primitive shader colour.
            Material borrowed = ResolveDonorMaterial();
            // new Material(borrowed) copies shader and settings, so tinting the copy leaves the
            // vanilla prefab's material unchanged.
            if (borrowed != null)
            {
                MaterialsAvailable = true;
                Material instanceFromDonor = new Material(borrowed)
                {
                    name = "Jalledex_Mjolnir_TransientMaterial"
                };
                Tint(instanceFromDonor, LightningWhite);
                return instanceFromDonor;
            }

            // The shader names are tried in order until Shader.Find returns one.
            Shader shader = Shader.Find("Particles/Standard Unlit")
                ?? Shader.Find("Sprites/Default")
                ?? Shader.Find("Legacy Shaders/Particles/Additive");
            if (shader == null)
            {
                if (!materialFallbackWarned)
                {
                    materialFallbackWarned = true;
                    Debug.LogWarning("Mjolnir could not borrow a particle material from any vanilla effect, and this build has no built-in particle shader either. Procedural effects will not be drawn.");
                }

                // MaterialsAvailable tells the rest of the code that procedural effects cannot be
                // drawn.
                MaterialsAvailable = false;
                return new Material(Shader.Find("Sprites/Default")) { name = "Jalledex_Mjolnir_TransientMaterial_Unavailable" };
            }

            MaterialsAvailable = true;
            Material instance = new Material(shader)
            {
                name = "Jalledex_Mjolnir_TransientMaterial"
            };
            MakeTransparent(instance);
            Tint(instance, LightningWhite);
            return instance;
        }

        /// <summary>
        /// Finds and caches the first particle material among MaterialDonors, in list order, or
        /// returns null.
        /// </summary>
        private static Material ResolveDonorMaterial()
        {
            if (donorMaterial != null)
            {
                return donorMaterial;
            }

            ZNetScene scene = ZNetScene.instance;
            // With no scene loaded, the method returns without setting donorSearched, so a later
            // call after a scene loads still searches.
            if (scene == null)
            {
                return null;
            }

            // After one search, a destroyed or missing donor is not looked up again until
            // ResetBorrowedMaterial clears the flag.
            if (donorSearched)
            {
                return null;
            }

            // Donor prefabs are read, not instantiated. The first renderer with a material and
            // shader wins, including renderers on inactive children.
            for (int name = 0; name < MaterialDonors.Length; name++)
            {
                GameObject prefab = scene.GetPrefab(MaterialDonors[name]);
                if (prefab == null)
                {
                    continue;
                }

                foreach (ParticleSystemRenderer renderer in
                    prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    Material candidate = renderer.sharedMaterial;
                    if (candidate != null && candidate.shader != null)
                    {
                        donorMaterial = candidate;
                        donorSearched = true;
                        return donorMaterial;
                    }
                }
            }

            donorSearched = true;
            return null;
        }

        /// <summary>
        /// Sets whichever of the two common tint properties the shader has, so the same call works
        /// on particle and sprite shaders.
        /// </summary>
        internal static void Tint(Material material, Color color)
        {
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", color);
            }

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
        }

        /// <summary>
        /// Switches the material to additive, see-through blending: the source is weighted by
        /// alpha, the destination is kept at full, depth writes are off, and it draws in the
        /// transparent queue.
        /// </summary>
        private static void MakeTransparent(Material material)
        {
            if (material.HasProperty("_Mode"))
            {
                // Mode 2 is the fade mode of Standard-style shaders. Shaders without the property
                // are left alone.
                material.SetFloat("_Mode", 2f);
            }

            if (material.HasProperty("_SrcBlend"))
            {
                // SrcAlpha/One blending adds light on top of the scene, so overlapping bolts
                // brighten instead of hiding each other.
                material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            }

            if (material.HasProperty("_DstBlend"))
            {
                material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            }

            if (material.HasProperty("_ZWrite"))
            {
                material.SetInt("_ZWrite", 0);
            }

            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // 3000 is the standard start of Unity's transparent render queue, so these materials
            // draw after opaque geometry.
            material.renderQueue = 3000;
        }

        /// <summary>
        /// Clears the donor material, search flag, shader warning and prefab cache, and marks
        /// materials as available again. It does not destroy the shared bolt material; DisposePools
        /// does that.
        /// </summary>
        internal static void ResetBorrowedMaterial()
        {
            donorMaterial = null;
            donorSearched = false;
            materialFallbackWarned = false;
            MaterialsAvailable = true;
            ScenePrefabCache.Clear();
            cachedPrefabScene = null;
        }

        /// <summary>
        /// The scene the prefab cache belongs to. A different ZNetScene instance empties the cache.
        /// </summary>
        private static ZNetScene cachedPrefabScene;

        /// <summary>
        /// Caches GetPrefab results per scene. Names that are not found are not cached, so they are
        /// looked up again on every call.
        /// </summary>
        private static GameObject GetScenePrefab(string prefabName)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return null;
            }

            // Comparing to the live scene instance detects scene replacement even if
            // ResetBorrowedMaterial was not called.
            if (cachedPrefabScene != scene)
            {
                cachedPrefabScene = scene;
                ScenePrefabCache.Clear();
            }

            if (ScenePrefabCache.TryGetValue(prefabName, out GameObject cached))
            {
                // A cached prefab that has since been destroyed comes back as a real null, which
                // callers treat as missing.
                return cached != null ? cached : null;
            }

            GameObject prefab = scene.GetPrefab(prefabName);
            if (prefab != null)
            {
                ScenePrefabCache[prefabName] = prefab;
            }

            return prefab;
        }

        /// <summary>
        /// Destroys an effect tree that may contain ZNetView objects. Those objects go through the
        /// scene's Destroy, the scene's instance list is sanitized, and the root gets a plain
        /// Destroy if it was not already handled.
        /// </summary>
        internal static void DestroyNativeEffectGraph(GameObject root)
        {
            if (root == null)
            {
                return;
            }

            // Detaching parented children before destroying them prevents recursive
            // native cleanup of the same objects.
            root.transform.SetParent(null, true);

            // Without a scene there is nothing to unregister from, so the whole tree is destroyed
            // directly.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                UnityEngine.Object.Destroy(root);
                return;
            }

            // The HashSet collects each GameObject once, even if it carries more than one
            // ZNetView.
            ZNetView[] views = root.GetComponentsInChildren<ZNetView>(true);
            HashSet<GameObject> objects = new HashSet<GameObject>();
            for (int index = 0; index < views.Length; index++)
            {
                ZNetView view = views[index];
                if (view != null)
                {
                    objects.Add(view.gameObject);
                }
            }

            // The first loop finishes collecting before the second changes parents, so the set is
            // not modified while being walked.
            foreach (GameObject gameObject in objects)
            {
                if (gameObject != root && gameObject.transform.parent != null)
                {
                    gameObject.transform.SetParent(null, true);
                }
            }

            // Records whether the root carried a ZNetView, and so was already handed to the scene,
            // so it is not destroyed a second time below.
            bool destroyedRoot = false;
            foreach (GameObject gameObject in objects)
            {
                destroyedRoot |= gameObject == root;
                scene.Destroy(gameObject);
            }

            // Runs after every scene.Destroy call, so stale entries are cleaned in one pass.
            ValheimMjolnir.Compatibility.ZNetSceneSanityPatch.SanitizeInstances(scene);

            if (!destroyedRoot && root != null)
            {
                UnityEngine.Object.Destroy(root);
            }
        }

        // Suppresses ZNetView initialisation while the local presentation clone is
        // created, so it never registers itself with the network scene.
        private static GameObject InstantiateLocal(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            // The previous value is restored in finally, so a throwing Instantiate never leaves
            // initialization disabled, and an outer caller's setting is kept.
            bool previous = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                return UnityEngine.Object.Instantiate(prefab, position, rotation);
            }
            finally
            {
                ZNetView.m_forceDisableInit = previous;
            }
        }

        /// <summary>
        /// Same as the overload above, but the clone is created under parent with local coordinates
        /// (worldPositionStays false).
        /// </summary>
        private static GameObject InstantiateLocal(GameObject prefab, Transform parent)
        {
            bool previous = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                return UnityEngine.Object.Instantiate(prefab, parent, false);
            }
            finally
            {
                ZNetView.m_forceDisableInit = previous;
            }
        }

        /// <summary>
        ///     Local Mjolnir presentation never owns replication. Removes every
        ///     ZNetView on the clone and lets the scene drop any stale instances.
        /// </summary>
        internal static void SanitizeLocalPresentationInstance(GameObject instance)
        {
            if (instance == null)
            {
                return;
            }

            // Collects views on inactive children too, since wrapped visuals are created inactive.
            ZNetView[] views = instance.GetComponentsInChildren<ZNetView>(true);
            if (views.Length == 0)
            {
                return;
            }

            for (int index = 0; index < views.Length; index++)
            {
                ZNetView view = views[index];
                if (view != null)
                {
                    // DestroyImmediate removes the views before the clone is set up or activated,
                    // instead of waiting for the end of the frame.
                    UnityEngine.Object.DestroyImmediate(view);
                }
            }

            // The scene is sanitized only when views were removed, because of the early return
            // above.
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                ValheimMjolnir.Compatibility.ZNetSceneSanityPatch.SanitizeInstances(scene);
            }
        }

        /// <summary>
        /// Does not spawn right away. It queues the prefab in MjolnirDeferredEffects with the
        /// default profile and a cleanup time, 6 s unless given.
        /// </summary>
        internal static void TryCreateVanillaEffect(
            string prefabName,
            Vector3 position,
            Quaternion rotation,
            float cleanupMinimumSeconds = 6f,
            float cleanupMaximumSeconds = 6f)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || ZNetScene.instance == null)
            {
                return;
            }

            // The Default profile is not presentation-only, so the two pooled impact prefabs can
            // reuse pooled instances when this request is built.
            MjolnirDeferredEffects.Enqueue(prefabName, position, rotation, cleanupMinimumSeconds, cleanupMaximumSeconds,
                MjolnirNativeEffectProfile.Default);
        }

        /// <summary>
        /// Queues a vanilla prefab as a stripped-down, blue-tinted presentation visual with a scale
        /// and a light cap that depend on the preset.
        /// </summary>
        internal static void TryCreateBossVisual(
            string prefabName,
            Vector3 position,
            Quaternion rotation,
            MjolnirConfig config,
            float scale = 1f,
            float cleanupMinimumSeconds = 2f,
            float cleanupMaximumSeconds = 2f)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || ZNetScene.instance == null)
            {
                return;
            }

            // Scale is clamped to 0.08–3, so an out-of-range caller cannot make the wrapper vanish
            // or grow too large.
            float normalizedScale = Mathf.Clamp(scale, 0.08f, 3f);
            // Light caps are Low 0 (lights off), Medium 0.35, Cinematic 0.9, and 0.6 for any other
            // preset. PrepareBossVisual applies them.
            float maximumLightIntensity = config.Performance.Value == PerformancePreset.Low ? 0f :
                config.Performance.Value == PerformancePreset.Medium ? 0.35f :
                config.Performance.Value == PerformancePreset.Cinematic ? 0.9f : 0.6f;
            MjolnirDeferredEffects.Enqueue(
                prefabName,
                position,
                rotation,
                cleanupMinimumSeconds,
                cleanupMaximumSeconds,
                new MjolnirNativeEffectProfile(
                    presentationOnly: true,
                    scale: Vector3.one * normalizedScale,
                    tintLightningBlue: true,
                    reducedFlashing: config.ReducedLightningFlash.Value,
                    maximumLightIntensity: maximumLightIntensity));
        }

        /// <summary>
        /// Builds one queued effect. It looks up the prefab, reuses or spawns an instance, removes
        /// networking, prepares presentation-only visuals, and attaches a cleanup component with a
        /// random lifetime.
        /// </summary>
        internal static void CreateVanillaEffectNow(
            string prefabName,
            Vector3 position,
            Quaternion rotation,
            float cleanupMinimumSeconds,
            float cleanupMaximumSeconds,
            MjolnirNativeEffectProfile profile)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || ZNetScene.instance == null)
            {
                return;
            }

            GameObject prefab = GetScenePrefab(prefabName);
            if (prefab == null)
            {
                return;
            }

            // Only non-presentation requests for the two pooled names use the pool, so boss
            // visuals always get a fresh wrapper.
            bool pooledImpact = !profile.PresentationOnly && IsPooledNativeImpact(prefabName);

            string pooledPrefabName = pooledImpact ? prefabName : null;
            GameObject wrapper = null;
            GameObject instance;
            // Falls back to a new instance when the pool is empty or unusable.
            if (!pooledImpact || !TryAcquireNativeImpact(prefabName, position, rotation, out instance))
            {
                if (profile.PresentationOnly)
                {
                    // The wrapper starts inactive, so the clone's components do not wake until
                    // PrepareBossVisual has removed the unwanted ones and the wrapper is
                    // activated.
                    wrapper = new GameObject("Jalledex_Mjolnir_" + prefabName + "_VisualWrapper");
                    wrapper.SetActive(false);
                    wrapper.transform.SetPositionAndRotation(position, rotation);
                    // The scale goes on the wrapper, so the prefab keeps its own local scale
                    // inside it.
                    wrapper.transform.localScale = profile.Scale;
                    // Presentation-only visuals are created under the wrapper and then centred on
                    // it.
                    instance = InstantiateLocal(prefab, wrapper.transform);
                    instance.transform.localPosition = Vector3.zero;
                    instance.transform.localRotation = Quaternion.identity;
                }
                else
                {
                    instance = InstantiateLocal(prefab, position, rotation);
                }
            }
            // Reused pooled instances are renamed too. The name already matches, so this has no
            // visible effect for them.
            instance.name = "Jalledex_Mjolnir_" + prefabName;
            // Runs on every instance, pooled or new, so no ZNetView survives even if one was
            // added.
            SanitizeLocalPresentationInstance(instance);
            if (profile.PresentationOnly)
            {
                // wrapper is never null here, because presentation-only requests always take the
                // wrapper branch above.
                PrepareBossVisual(instance, wrapper, in profile);
                wrapper.SetActive(true);
            }

            // Lifetimes are at least 0.1 s, and the maximum is raised to the minimum if needed.
            // (6, 6) gives 6 s, and (2, 1) becomes (2, 2).
            float sanitizedMinimum = Mathf.Max(0.1f, cleanupMinimumSeconds);
            float sanitizedMaximum = Mathf.Max(sanitizedMinimum, cleanupMaximumSeconds);
            GameObject cleanupTarget = wrapper != null ? wrapper : instance;
            MjolnirNativeEffectCleanup cleanup = cleanupTarget.GetComponent<MjolnirNativeEffectCleanup>();
            if (cleanup == null)
            {
                cleanup = cleanupTarget.AddComponent<MjolnirNativeEffectCleanup>();
            }
            // The pool entry is added only once. Later reuses find it already on the object.
            if (pooledImpact && cleanupTarget.GetComponent<MjolnirNativeImpactPoolEntry>() == null)
            {
                cleanupTarget.AddComponent<MjolnirNativeImpactPoolEntry>().Initialize();
            }
            // A non-null prefab name tells the cleanup to give the object back for recycling
            // instead of just destroying it.
            cleanup.Initialize(
                UnityEngine.Random.Range(sanitizedMinimum, sanitizedMaximum),
                returnablePrefabName: pooledPrefabName);
            // TryAcquireNativeImpact also adds reused instances. The HashSet ignores the repeat.
            if (pooledImpact)
            {
                ActiveNativeImpacts.Add(cleanupTarget);
            }
        }

        /// <summary>
        /// Only these two frequently spawned prefabs are pooled. Every other vanilla effect is
        /// created and destroyed each time.
        /// </summary>
        private static bool IsPooledNativeImpact(string prefabName)
        {
            return prefabName == "vfx_HitSparks" || prefabName == "fx_lightningweapon_hit";
        }

        /// <summary>
        /// Reuses a pooled impact at a new pose and restarts its particles. Returns false when
        /// there is no pool for the name or no usable instance.
        /// </summary>
        private static bool TryAcquireNativeImpact(string prefabName, Vector3 position, Quaternion rotation,
            out GameObject instance)
        {
            // No pool exists until the first instance of that name has been recycled.
            if (!NativeImpactPools.TryGetValue(prefabName, out Stack<GameObject> pool))
            {
                instance = null;
                return false;
            }

            // Entries destroyed while pooled come back as null and are skipped.
            while (pool.Count > 0)
            {
                instance = pool.Pop();
                if (instance == null)
                {
                    continue;
                }

                instance.transform.SetPositionAndRotation(position, rotation);
                instance.SetActive(true);
                // An instance without its pool entry has no particle list to restart, so the
                // caller falls back to spawning a new one.
                MjolnirNativeImpactPoolEntry entry = instance.GetComponent<MjolnirNativeImpactPoolEntry>();
                if (entry == null)
                {
                    instance = null;
                    return false;
                }

                // true includes child particle systems in both Stop and Play.
                foreach (ParticleSystem particles in entry.Particles)
                {
                    if (particles != null)
                    {
                        // Clear particles left over from the previous use before replaying
                        // at the new position.
                        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        particles.Play(true);
                    }
                }
                ActiveNativeImpacts.Add(instance);
                return true;
            }

            instance = null;
            return false;
        }

        /// <summary>
        /// Deactivates a finished impact and pools it under its prefab name, or destroys it when
        /// that name's pool already holds eight.
        /// </summary>
        internal static void RecycleNativeImpact(GameObject root, string prefabName)
        {
            ActiveNativeImpacts.Remove(root);
            root.SetActive(false);
            // Creates the stack the first time a name is recycled. TryAcquireNativeImpact relies
            // on it existing after that.
            if (!NativeImpactPools.TryGetValue(prefabName, out Stack<GameObject> pool))
            {
                pool = new Stack<GameObject>();
                NativeImpactPools.Add(prefabName, pool);
            }

            // Objects past the per-prefab cap are destroyed instead of being kept.
            if (pool.Count >= MaximumPooledNativeImpactsPerPrefab)
            {
                UnityEngine.Object.Destroy(root);
                return;
            }

            pool.Push(root);
        }

        /// <summary>
        /// Removes gameplay behaviour from a presentation clone, mutes its sounds, limits its
        /// lights, and, when the profile asks, recolours its particles and materials blue.
        /// </summary>
        private static void PrepareBossVisual(GameObject instance, GameObject wrapper, in MjolnirNativeEffectProfile profile)
        {
            // A presentation visual should never own damage, hit detection, knockback,
            // timed lifetime, networking, or spawning behaviour.
            foreach (MonoBehaviour behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null)
                {
                    continue;
                }

                // Matching is by type name: exact names, then broad substrings. Any behaviour
                // whose name contains Attack, Character, Damage, Destruct, Network, Spawn or
                // Terrain is removed too.
                string behaviourName = behaviour.GetType().Name;
                if (behaviourName == "Aoe" || behaviourName == "Projectile" ||
                    behaviourName == "SpawnAbility" || behaviourName == "TriggerSpawnAbility" ||
                    behaviourName == "CamShaker" || behaviourName == "TimedDestruction" ||
                    behaviourName == "CharacterTimedDestruction" || behaviourName == "LightFlicker" ||
                    behaviourName == "ZSFX" ||
                    behaviourName.Contains("Attack") || behaviourName.Contains("Character") ||
                    behaviourName.Contains("Damage") || behaviourName.Contains("Destruct") ||
                    behaviourName.Contains("Network") || behaviourName.Contains("Spawn") ||
                    behaviourName.Contains("Terrain"))
                {
                    // Destroy only takes effect at the end of the frame, so each component is also
                    // disabled right away.
                    behaviour.enabled = false;
                    UnityEngine.Object.Destroy(behaviour);
                }
            }

            // Colliders and rigidbodies are removed so the visual cannot block, be hit by or push
            // anything.
            Collider[] colliders = instance.GetComponentsInChildren<Collider>(true);
            for (int index = 0; index < colliders.Length; index++)
            {
                colliders[index].enabled = false;
                UnityEngine.Object.Destroy(colliders[index]);
            }

            // The body is made kinematic and stops detecting collisions until its deferred Destroy
            // runs.
            Rigidbody[] rigidbodies = instance.GetComponentsInChildren<Rigidbody>(true);
            for (int index = 0; index < rigidbodies.Length; index++)
            {
                rigidbodies[index].detectCollisions = false;
                rigidbodies[index].isKinematic = true;
                UnityEngine.Object.Destroy(rigidbodies[index]);
            }

            // The clone's own sounds are silenced and removed. Any sound is played separately by
            // PlayVanillaSound.
            foreach (AudioSource audio in instance.GetComponentsInChildren<AudioSource>(true))
            {
                audio.playOnAwake = false;
                audio.loop = false;
                audio.mute = true;
                audio.Stop();
                audio.enabled = false;
                UnityEngine.Object.Destroy(audio);
            }

            foreach (Light light in instance.GetComponentsInChildren<Light>(true))
            {
                // Vanilla effect lights are clamped to the preset's limit so they stay subdued.
                light.shadows = LightShadows.None;
                // Range is capped at 18 m. Reduced flashing sets intensity to 0, otherwise it is
                // capped at the preset limit. Lights left at 0 are disabled.
                light.range = Mathf.Min(light.range, 18f);
                light.intensity = profile.ReducedFlashing ? 0f : Mathf.Min(light.intensity, Mathf.Max(0f, profile.MaximumLightIntensity));
                light.enabled = light.intensity > 0f;
            }

            // Without tinting, the clone keeps its original colours.
            if (!profile.TintLightningBlue)
            {
                return;
            }

            ParticleSystem[] particleSystems = instance.GetComponentsInChildren<ParticleSystem>(true);
            for (int index = 0; index < particleSystems.Length; index++)
            {
                ParticleSystem particles = particleSystems[index];
                ParticleSystem.MainModule main = particles.main;
                Color original = main.startColor.color;
                // Only the single-colour start value is read. Its alpha is kept, except that a
                // zero alpha becomes 1 so the tinted particles stay visible.
                float alpha = original.a > 0f ? original.a : 1f;
                main.startColor = new Color(LightningBlue.r, LightningBlue.g, LightningBlue.b, alpha);
                // Looping is turned off so the effect ends by itself. The stop action is cleared
                // so the particle system does not act on its object when it stops.
                main.loop = false;
                main.stopAction = ParticleSystemStopAction.None;
                // Reduced flashing slows the simulation to at most 0.65, which stretches out fast
                // flicker.
                if (profile.ReducedFlashing)
                {
                    main.simulationSpeed = Mathf.Min(main.simulationSpeed, 0.65f);
                }
            }

            // Renderer.materials yields per-instance copies; they are recoloured here and
            // handed to a cleanup owner, leaving the shared source materials untouched.
            List<Material> clonedMaterials = new List<Material>();
            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                // Reading materials makes per-renderer copies. They are collected so their owner
                // can dispose of them with the wrapper.
                Material[] materials = renderers[rendererIndex].materials;
                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    if (material == null)
                    {
                        continue;
                    }

                    clonedMaterials.Add(material);
                    if (material.HasProperty("_Color"))
                    {
                        Color original = material.GetColor("_Color");
                        material.SetColor("_Color", new Color(LightningBlue.r, LightningBlue.g, LightningBlue.b, original.a));
                    }

                    if (material.HasProperty("_EmissionColor"))
                    {
                        // Emission is set to the blue scaled by 1.2, or by 0.35 with reduced
                        // flashing.
                        float emission = profile.ReducedFlashing ? 0.35f : 1.2f;
                        material.SetColor("_EmissionColor", LightningBlue * emission);
                    }
                }
            }

            // The copies are given to a component on the wrapper, which is always present for
            // presentation-only visuals.
            if (clonedMaterials.Count > 0)
            {
                wrapper.AddComponent<MjolnirOwnedNativeMaterials>().Initialize(clonedMaterials);
            }
        }

        /// <summary>
        /// Plays a thunder sound for the local player with a delay, volume and pitch worked out
        /// from their distance to the origin by ThunderAcoustics. Nothing plays when the feature is
        /// off or the strike is out of range.
        /// </summary>
        internal static void CreateDistantThunder(Vector3 origin, MjolnirConfig config, string prefabName = "sfx_thunder")
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || !config.DistantThunderEnabled.Value)
            {
                return;
            }

            // Distance is measured to the local player, so there is nothing to play without one.
            Player player = Player.m_localPlayer;
            if (player == null || !player)
            {
                return;
            }

            float distance = Vector3.Distance(player.transform.position, origin);
            float range = config.DistantThunderRange.Value;
            float delay;
            // A failed resolve means the origin is outside the audible range, so nothing is
            // scheduled.
            if (!ValheimMjolnir.Core.Gameplay.ThunderAcoustics.TryResolve(distance, range, out delay, out float volume))
            {
                return;
            }

            float pitch = ValheimMjolnir.Core.Gameplay.ThunderAcoustics.PitchScale(distance, range);
            // The delay is rounded to 0.05 s steps. A delay that ends up at zero or less plays at
            // once instead of creating a sequence host.
            delay = ValheimMjolnir.Core.Gameplay.ThunderAcoustics.Quantize(delay, 0.05f);
            if (delay <= 0f)
            {
                PlayVanillaSound(prefabName, origin, volume, pitch);
                return;
            }

            // volume and pitch are captured when the call is made, so the sound matches the
            // distance at the time of the strike.
            Schedule(new MjolnirPresentationStep(delay, () => PlayVanillaSound(prefabName, origin, volume, pitch)));
        }

        /// <summary>
        /// Plays at the prefab's own volume and pitch.
        /// </summary>
        internal static void PlayVanillaSound(string prefabName, Vector3 position)
        {
            PlayVanillaSound(prefabName, position, 1f, 1f);
        }

        /// <summary>
        /// Copies a vanilla prefab's clip and its mixer, spatial and distance settings onto a
        /// temporary source at the given position, then destroys that source after the clip ends.
        /// </summary>
        internal static void PlayVanillaSound(
            string prefabName,
            Vector3 position,
            float volumeScale,
            float pitchScale)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || ZNetScene.instance == null)
            {
                return;
            }

            GameObject sourcePrefab = ZNetScene.instance.GetPrefab(prefabName);
            AudioSource source = sourcePrefab != null ? sourcePrefab.GetComponentInChildren<AudioSource>() : null;
            if (source == null || source.clip == null)
            {
                return;
            }

            GameObject temporary = new GameObject("Jalledex_Mjolnir_SFX_" + prefabName)
            {
                transform =
                {
                    position = position
                }
            };
            AudioSource audio = temporary.AddComponent<AudioSource>();
            audio.clip = source.clip;
            // Using the prefab's mixer group means the game's volume settings apply to this sound
            // as well.
            audio.outputAudioMixerGroup = source.outputAudioMixerGroup;
            audio.spatialBlend = source.spatialBlend;
            audio.rolloffMode = source.rolloffMode;
            audio.minDistance = source.minDistance;
            audio.maxDistance = source.maxDistance;
            // Volume can only be lowered, because the scale is clamped to 0–1. Pitch is clamped to
            // 0.25–2 times the prefab's pitch.
            audio.volume = source.volume * Mathf.Clamp01(volumeScale);
            audio.pitch = source.pitch * Mathf.Clamp(pitchScale, 0.25f, 2f);
            audio.Play();
            // The extra 0.1 s keeps the object alive slightly past the clip's length.
            UnityEngine.Object.Destroy(temporary, audio.clip.length + 0.1f);
        }

        /// <summary>
        /// Reuses a pooled shockwave when possible, skipping destroyed entries; otherwise it
        /// creates one. Either way the shockwave is marked active.
        /// </summary>
        private static MjolnirShockwave AcquireShockwave()
        {
            // Popping until a live entry is found clears destroyed references out of the pool.
            while (ShockwavePool.Count > 0)
            {
                MjolnirShockwave pooled = ShockwavePool.Pop();
                if (pooled != null)
                {
                    pooled.gameObject.SetActive(true);
                    ActiveShockwaves.Add(pooled);
                    return pooled;
                }
            }

            // A new shockwave needs no further setup here. CreateShockwave calls Initialize on
            // every acquired instance.
            MjolnirShockwave owner = new GameObject("Jalledex_Mjolnir_Shockwave").AddComponent<MjolnirShockwave>();
            ActiveShockwaves.Add(owner);
            return owner;
        }

        /// <summary>
        /// Searches the whole subtree, not just direct children, and includes root itself.
        /// </summary>
        private static Transform FindChild(Transform root, string name)
        {
            return FindDescendant(root, name);
        }

        /// <summary>
        /// Same reuse pattern as AcquireShockwave. New bolts get a LineRenderer and are initialized
        /// with it once, and later uses keep them.
        /// </summary>
        private static MjolnirLightningBolt AcquireLightningBolt()
        {
            while (LightningBoltPool.Count > 0)
            {
                MjolnirLightningBolt pooled = LightningBoltPool.Pop();
                if (pooled != null)
                {
                    pooled.gameObject.SetActive(true);
                    ActiveLightningBolts.Add(pooled);
                    return pooled;
                }
            }

            // Pooled bolts keep their LineRenderer, so the core only updates its settings on each
            // draw.
            GameObject owner = new GameObject("Jalledex_Mjolnir_Lightning");
            LineRenderer line = owner.AddComponent<LineRenderer>();
            MjolnirLightningBolt bolt = owner.AddComponent<MjolnirLightningBolt>();
            bolt.Initialize(line);
            ActiveLightningBolts.Add(bolt);
            return bolt;
        }

        /// <summary>
        /// Returns a bolt to the pool, or destroys it when 32 are already pooled. Null is ignored.
        /// </summary>
        internal static void ReleaseLightningBolt(MjolnirLightningBolt bolt)
        {
            if (bolt == null)
            {
                return;
            }

            ActiveLightningBolts.Remove(bolt);
            // Detaching before pooling means a pooled bolt is not destroyed with a former parent,
            // such as a player it was attached to.
            bolt.transform.SetParent(null, false);
            if (LightningBoltPool.Count >= MaximumPooledLightningBolts)
            {
                UnityEngine.Object.Destroy(bolt.gameObject);
                return;
            }

            bolt.gameObject.SetActive(false);
            LightningBoltPool.Push(bolt);
        }

        /// <summary>
        /// One material shared by every bolt. It is created lazily and destroyed only by
        /// DisposePools.
        /// </summary>
        private static Material sharedLightningMaterial;

        /// <summary>
        ///     Every transient lightning bolt shares one tinted material so repeated
        ///     strikes do not create duplicate materials.
        /// </summary>
        private static Material SharedLightningMaterial()
        {
            // A material destroyed elsewhere compares equal to null, so a new one is built.
            if (sharedLightningMaterial == null)
            {
                sharedLightningMaterial = CreateMaterial();
                sharedLightningMaterial.name = "Jalledex_Mjolnir_SharedLightningMaterial";
            }

            return sharedLightningMaterial;
        }

        /// <summary>
        /// Tears down everything this class has handed out or pooled, then disposes the other
        /// lighting, trail, distortion and audio subsystems.
        /// </summary>
        internal static void DisposePools()
        {
            // Valheim can reset its scene/prefab replicas while this plugin component
            // instance remains alive. Any materials borrowed from the previous scene are
            // invalid after that boundary, so clear them before the next effect is drawn.
            ResetBorrowedMaterial();

            // Playing impacts are destroyed directly. They are not recycled because their pools
            // are cleared as well.
            foreach (GameObject root in ActiveNativeImpacts)
            {
                if (root != null)
                {
                    UnityEngine.Object.Destroy(root);
                }
            }
            ActiveNativeImpacts.Clear();
            foreach (Stack<GameObject> pool in NativeImpactPools.Values)
            {
                while (pool.Count > 0)
                {
                    GameObject root = pool.Pop();
                    if (root != null)
                    {
                        UnityEngine.Object.Destroy(root);
                    }
                }
            }
            NativeImpactPools.Clear();

            // Active and pooled bolts are both destroyed, so no LineRenderer is left using the
            // shared material destroyed below.
            foreach (MjolnirLightningBolt bolt in ActiveLightningBolts)
            {
                if (bolt != null)
                {
                    UnityEngine.Object.Destroy(bolt.gameObject);
                }
            }
            ActiveLightningBolts.Clear();
            while (LightningBoltPool.Count > 0)
            {
                MjolnirLightningBolt bolt = LightningBoltPool.Pop();
                if (bolt != null)
                {
                    UnityEngine.Object.Destroy(bolt.gameObject);
                }
            }

            foreach (MjolnirShockwave shockwave in ActiveShockwaves)
            {
                if (shockwave != null)
                {
                    UnityEngine.Object.Destroy(shockwave.gameObject);
                }
            }
            ActiveShockwaves.Clear();
            while (ShockwavePool.Count > 0)
            {
                MjolnirShockwave shockwave = ShockwavePool.Pop();
                if (shockwave != null)
                {
                    UnityEngine.Object.Destroy(shockwave.gameObject);
                }
            }

            // Setting the field to null makes the next bolt build a new shared material from
            // whatever donor the new scene provides.
            if (sharedLightningMaterial != null)
            {
                UnityEngine.Object.Destroy(sharedLightningMaterial);
                sharedLightningMaterial = null;
            }

            // These run last, once this class's own objects and materials are gone.
            MjolnirLightningTrail.DisposePool();
            MjolnirLightningDistortion.Dispose();
            MjolnirLighting.Dispose();
            MjolnirAudio.Dispose();
        }

        /// <summary>
        /// True until CreateMaterial fails to find any donor or shader, and set back to true by
        /// ResetBorrowedMaterial.
        /// </summary>
        internal static bool MaterialsAvailable { get; private set; } = true;

        // Vanilla lightning effects whose particle materials may be borrowed for the
        // procedural effects, in order of preference.
        private static readonly string[] MaterialDonors =
        {
            "fx_Lightning",
            "fx_chainlightning_hit",
            "fx_lightningweapon_hit",
            "vfx_HitSparks"
        };
    }
}
