/*
 * Builds the hammer's procedural and borrowed visuals: jagged line-renderer bolts, the effect
 * anchor on the carried mesh, charge and flight sounds, state lights and auras. Every bolt request
 * ends in the private CreateLightningBolt, which first relays the bolt through
 * StormMultiplayerVisual and only then, on a machine that renders, takes a pooled bolt, lays out
 * its points and adds flashes. Looping sounds and anchors are found again by child name and
 * reused, not stacked. The Ensure/Update/Release triples are meant to be called every frame with
 * the handle the previous call returned.
 */
using ValheimMjolnir.Core.Gameplay;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Configuration;
using UnityEngine;
namespace ValheimMjolnir.Presentation;

internal static partial class MjolnirEffects
{
    /// <summary>
    /// Fixed child name; FindHammerEffectAnchor and AddHammerEffectAnchor look for it to reuse an
    /// anchor rather than add a second one.
    /// </summary>
    internal const string HammerEffectAnchorName = "Jalledex_Mjolnir_HammerEffectAnchor";

    /// <summary>
    /// Draws a bolt with no flash, no parent and a caller-chosen width, routed through the same
    /// private builder and so relayed again like any other bolt.
    /// </summary>
    internal static void FitRemoteBolt(Vector3 start, Vector3 end, MjolnirConfig config, float scale, float duration, float width) =>
        CreateLightningBolt(start, end, config, scale, false, duration, null, width);

    /// <summary>
    /// Returns one anchor under the carried mesh, positioned at the centre of that mesh's rendered
    /// bounds; repeated calls reuse the same anchor.
    /// </summary>
    internal static Transform AddHammerEffectAnchor(GameObject itemPrefab, Transform existing = null)
    {
        // Prefers the "attach" child, then "attach_skin", and falls back to the prefab root.
        var carriedMesh = itemPrefab.transform.Find("attach") ?? itemPrefab.transform.Find("attach_skin") ?? itemPrefab.transform;
        // Reuse order is the anchor passed in, then one already inside the prefab, then a new one,
        // so repeated calls never create a second anchor.
        var anchor = existing ?? FindHammerEffectAnchor(itemPrefab) ?? new GameObject(HammerEffectAnchorName).transform;
        anchor.name = HammerEffectAnchorName;
        anchor.SetParent(carriedMesh, false);
        // Renderers under the anchor itself (auras, lights, trails attached later) are excluded so
        // they cannot pull the computed centre away from the mesh.
        var renderers = System.Array.FindAll(carriedMesh.GetComponentsInChildren<Renderer>(true), renderer => !renderer.transform.IsChildOf(anchor));
        // With no mesh renderers there are no bounds to centre on, so the anchor gets a fixed
        // local offset of 0.15 up instead.
        if (renderers.Length == 0) { anchor.localPosition = new Vector3(0f, 0.15f, 0f); return anchor; }
        var bounds = renderers[0].bounds;
        for (var index = 1; index < renderers.Length; index += 1) bounds.Encapsulate(renderers[index].bounds);
        // Sets the world position to the union bounds centre, so the anchor ends at the visual
        // middle of the mesh whatever the mesh's pivot is.
        anchor.position = bounds.center;
        return anchor;
    }

    internal static Transform FindHammerEffectAnchor(GameObject root) =>
        root == null ? null : FindDescendant(root.transform, HammerEffectAnchorName);

    /// <summary>
    /// Public bolt with a flash, plus on richer presets one thinner side branch that splits off the
    /// main path.
    /// </summary>
    internal static void CreateLightningBolt(
        Vector3 start,
        Vector3 end,
        MjolnirConfig config,
        float scale = 1f)
    {
        CreateLightningBolt(start, end, config, scale, true, null, null);

        // The scale test uses the scale before the per-frame visual scale is applied; short bolts
        // of 0.4 units or less get no branch.
        if (config.Performance.Value != PerformancePreset.Low && scale >= 0.4f)
        {
            var axis = end - start;
            var length = axis.magnitude;
            if (length > 0.4f)
            {
                var direction = axis / length;
                // Chooses a reference axis that is not parallel to the bolt, so the cross product
                // yields a usable sideways vector even for vertical bolts.
                var reference = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up;
                var side = Vector3.Cross(direction, reference).normalized;
                // The branch leaves the main bolt 38% of the way along, shifted up to 8% of the
                // length sideways, and ends 78% along, pushed 6 to 13% of the length out to one
                // side.
                var anchor = Vector3.Lerp(start, end, 0.38f) + side * Random.Range(-0.08f, 0.08f) * length;
                var branchTarget = Vector3.Lerp(start, end, 0.78f) + side * Random.Range(0.06f, 0.13f) * length;
                // Branch scale is 0.48 of the main bolt clamped to 0.22..0.72 (scale 1 gives 0.48,
                // scale 2 gives 0.72), and it lasts 55% of the configured duration with no flash
                // of its own.
                CreateLightningBolt(
                    anchor, branchTarget, config, Mathf.Clamp(scale * 0.48f, 0.22f, 0.72f), false,
                    config.LightningEffectDuration.Value * 0.55f, null);
            }
        }
    }

    /// <summary>
    /// Draws a bolt parented to the player so it travels with them; positions are stored local to
    /// the player's transform.
    /// </summary>
    internal static void CreatePlayerLightningBolt(
        Player player,
        Vector3 start,
        Vector3 end,
        MjolnirConfig config,
        float scale,
        float? duration = null)
    {
        // Checks both a null reference and a destroyed Unity object.
        if (player == null || !player) return;
        CreateLightningBolt(start, end, config, scale, false, duration, player.transform);
    }

    internal static void CreateSilentLightningBolt(
        Vector3 start,
        Vector3 end,
        MjolnirConfig config,
        float scale,
        float? duration = null,
        float widthScale = 1f) =>
        CreateLightningBolt(start, end, config, scale, false, duration, null, widthScale);

    /// <summary>
    /// Skipped on a null graphics device; the charge is clamped to 0..1 before
    /// MjolnirChargeLightning gets it.
    /// </summary>
    internal static void CreateChargeArc(Transform hammerAnchor, MjolnirConfig config, float normalizedCharge, bool drawsSky = false)
    {
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || hammerAnchor == null) return;
        MjolnirChargeLightning.Discharge(hammerAnchor, config, Mathf.Clamp01(normalizedCharge), drawsSky);
    }

    internal static void CreateDischargeArc(
        Vector3 start,
        Vector3 end,
        MjolnirConfig config,
        float scale,
        float duration,
        Transform parent,
        float widthScale,
        float jaggedness) =>
        CreateLightningBolt(start, end, config, scale, false, duration, parent, widthScale, true, jaggedness);

    /// <summary>
    /// Returns null, and creates nothing, without a graphics device or for a non-positive duration;
    /// otherwise the aura object is parented to the anchor and initialised for the given duration.
    /// </summary>
    internal static GameObject CreateHammerAura(Transform hammerAnchor, MjolnirConfig config, float duration)
    {
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null || duration <= 0f) return null;
        var aura = new GameObject("Jalledex_Mjolnir_HammerAura");
        aura.transform.SetParent(hammerAnchor, false);
        aura.AddComponent<MjolnirHammerAura>().Initialize(config, duration);
        return aura;
    }

    /// <summary>
    /// Adds the persistent lightning component at most once per root.
    /// </summary>
    internal static void AddPersistentHammerLightning(GameObject root, MjolnirConfig config)
    {
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
            || root.GetComponent<MjolnirPersistentHammerLightning>() != null) return;
        root.AddComponent<MjolnirPersistentHammerLightning>().Initialize(config);
    }

    /// <summary>
    /// Both landing-fade calls do nothing when the root has no persistent lightning component.
    /// </summary>
    internal static void BeginHammerLightningLandingFade(GameObject root) =>
        root.GetComponent<MjolnirPersistentHammerLightning>()?.BeginLandingFade();

    internal static void CancelHammerLightningLandingFade(GameObject root) =>
        root.GetComponent<MjolnirPersistentHammerLightning>()?.CancelLandingFade();

    /// <summary>
    /// Draws only when a graphics device exists and the player is live; drawing is delegated to
    /// MjolnirLightningTrailEmitter.
    /// </summary>
    internal static void DrawFieldStrike(Player player, Vector3 from, Vector3 to, MjolnirConfig config)
    {
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null
            && !(player == null) && player)
            MjolnirLightningTrailEmitter.StrikeTo(player, from, to, config);
    }

    internal static void PulseAbilityLightning(Player player, MjolnirConfig config)
    {
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null
            && !(player == null) && player)
            MjolnirLightningTrailEmitter.DriveAbility(player, config, 4f);
    }

    internal static MjolnirHammerLight CreateStateLight(
        Transform hammerAnchor,
        MjolnirConfig config,
        MjolnirLightPhase phase) =>
        MjolnirHammerLight.Attach(hammerAnchor, config, phase);

    /// <summary>
    /// Keeps one state light on the current anchor: a missing anchor releases it and returns null,
    /// a different anchor releases and recreates it, and every call then applies the phase and
    /// level.
    /// </summary>
    internal static MjolnirHammerLight EnsureStateLight(
        MjolnirHammerLight rig,
        Transform hammerAnchor,
        MjolnirConfig config,
        MjolnirLightPhase phase,
        float normalized)
    {
        if (hammerAnchor == null) { ReleaseStateLight(rig); return null; }
        // IsAttachedTo lets a rig survive frame to frame as long as the anchor stays the same, so
        // a light is rebuilt only when the anchor changes.
        if (rig == null || !rig.IsAttachedTo(hammerAnchor))
        {
            ReleaseStateLight(rig);
            rig = CreateStateLight(hammerAnchor, config, phase);
        }
        UpdateStateLight(rig, phase, normalized);
        return rig;
    }

    internal static void ReleaseStateLight(MjolnirHammerLight rig)
    {
        if (rig != null && rig.IsAlive) rig.Release();
    }

    internal static void UpdateStateLight(MjolnirHammerLight rig, MjolnirLightPhase phase, float normalized)
    {
        if (rig != null && rig.IsAlive) rig.SetPhase(phase, normalized);
    }

    /// <summary>
    /// Starts a looping 3D hum on the anchor, borrowing the audio clip of the game's
    /// sfx_eikthyr_alerted prefab; returns null when that prefab or clip cannot be found.
    /// </summary>
    internal static AudioSource CreateChargeHum(Transform hammerAnchor)
    {
        if (ZNetScene.instance == null) return null;
        var prefab = ZNetScene.instance.GetPrefab("sfx_eikthyr_alerted");
        var source = prefab != null ? prefab.GetComponentInChildren<AudioSource>() : null;
        if (source == null || source.clip == null) return null;
        // A hum child left inactive by ReleaseChargeHum is reactivated here instead of adding
        // another one.
        var existing = FindChild(hammerAnchor, "Jalledex_Mjolnir_ThrowChargeHum");
        var clone = existing != null ? existing.gameObject : new GameObject("Jalledex_Mjolnir_ThrowChargeHum");
        clone.transform.SetParent(hammerAnchor, false);
        clone.transform.localPosition = Vector3.zero;
        clone.SetActive(true);
        // Gets the existing AudioSource before adding one, so a reused child never carries two
        // sources.
        var voice = clone.GetComponent<AudioSource>() ?? clone.AddComponent<AudioSource>();
        voice.clip = source.clip;
        voice.loop = true;
        voice.playOnAwake = false;
        voice.spatialBlend = 1f;
        voice.minDistance = 1f;
        voice.maxDistance = 12f;
        // Starting volume and pitch are only placeholders; UpdateChargeHum overwrites them once a
        // charge level is known.
        voice.volume = 0.02f;
        voice.pitch = 0.65f;
        voice.Play();
        return voice;
    }

    /// <summary>
    /// Stops and hides the hum object without destroying it, leaving it for CreateChargeHum to find
    /// again by name.
    /// </summary>
    internal static void ReleaseChargeHum(AudioSource source)
    {
        if (source == null) return;
        source.Stop();
        source.gameObject.SetActive(false);
    }

    /// <summary>
    /// Volume rises with the square of the charge, pitch rises linearly; at charge 0.5 the volume
    /// is lerp(0.08, 0.75, 0.25) ≈ 0.25 and the pitch is 0.95.
    /// </summary>
    internal static void UpdateChargeHum(AudioSource source, float normalizedCharge)
    {
        if (source == null) return;
        var amount = Mathf.Clamp01(normalizedCharge);
        source.volume = Mathf.Lerp(0.08f, 0.75f, amount * amount);
        source.pitch = Mathf.Lerp(0.65f, 1.25f, amount);
    }

    // Reattaches only when the carrier's hammer anchor changes.
    internal static AudioSource EnsureChargeHum(AudioSource source, Transform hammerAnchor)
    {
        // Without an anchor any hum is stopped and the caller's handle becomes null.
        if (hammerAnchor == null) { ReleaseChargeHum(source); return null; }
        // A source still under the current anchor is kept, so calling this every frame does not
        // restart the loop.
        if (source != null && source.transform.IsChildOf(hammerAnchor)) return source;
        ReleaseChargeHum(source);
        return CreateChargeHum(hammerAnchor);
    }

    /// <summary>
    /// Looping wind sound on the anchor; falls back to the alerted clip when the scene has no
    /// sfx_wind prefab.
    /// </summary>
    internal static AudioSource CreateFlightWind(Transform anchor)
    {
        if (anchor == null || ZNetScene.instance == null) return null;
        // Fallback order: sfx_wind, then sfx_eikthyr_alerted.
        var prefab = ZNetScene.instance.GetPrefab("sfx_wind") ??
            ZNetScene.instance.GetPrefab("sfx_eikthyr_alerted");
        var source = prefab != null ? prefab.GetComponentInChildren<AudioSource>() : null;
        if (source == null || source.clip == null) return null;
        var existing = FindChild(anchor, "Jalledex_Mjolnir_FlightWind");
        var clone = existing != null ? existing.gameObject : new GameObject("Jalledex_Mjolnir_FlightWind");
        clone.transform.SetParent(anchor, false);
        clone.transform.localPosition = Vector3.zero;
        clone.SetActive(true);
        var voice = clone.GetComponent<AudioSource>() ?? clone.AddComponent<AudioSource>();
        voice.clip = source.clip;
        voice.loop = true;
        voice.playOnAwake = false;
        voice.spatialBlend = 0.7f;
        voice.minDistance = 1f;
        voice.maxDistance = 18f;
        voice.volume = 0.01f;
        voice.pitch = 0.75f;
        // Unlike the charge hum, an already playing wind loop is not restarted when the object is
        // reused.
        if (!voice.isPlaying) voice.Play();
        return voice;
    }

    /// <summary>
    /// Speed drives volume quadratically and pitch linearly; at speed 0.5 the volume is lerp(0.01,
    /// 0.14, 0.25) ≈ 0.043 and the pitch is 0.95.
    /// </summary>
    internal static void UpdateFlightWind(AudioSource source, float normalizedSpeed)
    {
        if (source == null) return;
        var amount = Mathf.Clamp01(normalizedSpeed);
        source.volume = Mathf.Lerp(0.01f, 0.14f, amount * amount);
        source.pitch = Mathf.Lerp(0.75f, 1.15f, amount);
    }

    /// <summary>
    /// Reuses the aura component already on the anchor when present, then reinitialises and
    /// restarts it; returns null without an anchor or graphics device.
    /// </summary>
    internal static MjolnirFlightLightningAura CreateFlightLightning(
        Transform hammerAnchor,
        MjolnirConfig config)
    {
        if (hammerAnchor == null || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            return null;
        // GetComponent before AddComponent keeps to one flight aura per anchor.
        var aura = hammerAnchor.GetComponent<MjolnirFlightLightningAura>() ??
            hammerAnchor.gameObject.AddComponent<MjolnirFlightLightningAura>();
        aura.Initialize(config);
        aura.Begin();
        return aura;
    }

    internal static void UpdateFlightLightning(MjolnirFlightLightningAura aura, float normalizedIntensity) =>
        aura?.SetIntensity(normalizedIntensity);

    internal static void ReleaseFlightLightning(MjolnirFlightLightningAura aura) => aura?.Stop();

    /// <summary>
    /// Short bolt from the player's centre to the impact point plus an optional camera shake, both
    /// scaled by the clamped 0..1 scale.
    /// </summary>
    internal static void CreateFlightImpact(
        Player player,
        Vector3 point,
        MjolnirConfig config,
        float scale)
    {
        if (player == null || !player) return;
        var amount = Mathf.Clamp01(scale);
        // Bolt scale runs 0.18 to 0.38 and lasts 0.14 s; at scale 0.5 it is 0.28.
        CreatePlayerLightningBolt(
            player, player.GetCenterPoint(), point, config,
            Mathf.Lerp(0.18f, 0.38f, amount), 0.14f);
        // Shake strength is 0.24 × scale × the screen-shake setting over a radius of 8; a setting
        // of 0 disables it.
        if (GameCamera.instance != null && config.ScreenShake.Value > 0f)
            GameCamera.instance.AddShake(
                point, 8f,
                0.24f * amount * config.ScreenShake.Value,
                false);
    }

    /// <summary>
    /// Single builder behind every bolt in this class, reached from public calls that pass
    /// arguments beyond the public four-parameter overload.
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
        var defaultDuration = config.ReducedLightningFlash.Value ? 0.18f : 0.32f;
        // The relay happens before the graphics-device check, so even a machine that never draws
        // still passes the bolt to other players; the packed vector holds scale, duration and
        // width.
        StormMultiplayerVisual.Send(1, start, end, new Vector3(scale, duration ?? defaultDuration, widthScale));
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

        // After the relay, scale is multiplied by the per-frame worthiness visual scale, so the
        // local size and flash decision use the scaled value.
        scale *= LightningVisualScale;
        var unified = config.LightningBoltStyle.Value == LightningBoltStyle.Unified;
        // Segment counts are 5 Low, 7 Medium, 14 Cinematic and 10 for any other preset.
        var segments = config.Performance.Value == PerformancePreset.Low ? 5 :
            config.Performance.Value == PerformancePreset.Medium ? 7 :
            config.Performance.Value == PerformancePreset.Cinematic ? 14 : 10;
        // The unified style adds four segments with a floor of 9: Low 9, Medium 11, default 14,
        // Cinematic 18, all within the 32-entry point buffer.
        if (unified) segments = Mathf.Max(9, segments + 4);

        var bolt = AcquireLightningBolt();
        var owner = bolt.gameObject;
        // Parented bolts use local positions so they follow their parent; unparented ones are
        // reset to the world origin because they are drawn in world space.
        if (parent != null) owner.transform.SetParent(parent, false);
        else
        {
            owner.transform.SetParent(null, false);
            owner.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        }

        var line = bolt.Line;
        line.sharedMaterial = SharedLightningMaterial();
        line.useWorldSpace = parent == null;
        line.positionCount = segments + 1;
        // Unified bolts are half as wide; width is multiplied by the scale with a floor of 0.55
        // and by widthScale clamped to 0.05..1; scale 0.3, widthScale 1, layered gives 0.13 × 0.55
        // ≈ 0.072.
        line.widthMultiplier = (unified ? 0.065f : 0.13f) * Mathf.Max(0.55f, scale) * Mathf.Clamp(widthScale, 0.05f, 1f);
        line.numCapVertices = 4;
        line.startColor = unified ? new Color(LightningWhite.r, LightningWhite.g, LightningWhite.b, 0.9f) : LightningWhite;
        line.endColor = unified ? new Color(LightningBlue.r, LightningBlue.g, LightningBlue.b, 0.72f) : LightningBlue;

        var axis = end - start;
        var length = axis.magnitude;
        // Degenerate bolts of 0.01 units or less fall back to pointing down so the cross products
        // stay defined.
        var direction = length > 0.01f ? axis / length : Vector3.down;
        // side and lift form two axes at right angles to the bolt; offsets along them bend the
        // line without moving it along its own path.
        var reference = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.9f ? Vector3.right : Vector3.up;
        var side = Vector3.Cross(direction, reference).normalized;
        var lift = Vector3.Cross(direction, side).normalized;
        var phaseA = Random.Range(0f, Mathf.PI * 2f);
        var phaseB = Random.Range(0f, Mathf.PI * 2f);
        for (var index = 0; index <= segments; index += 1)
        {
            var progress = (float)index / segments;
            // The sine envelope is zero at both ends, so the first and last points land exactly on
            // start and end while the middle bends most.
            var envelope = Mathf.Sin(progress * Mathf.PI);
            Vector3 offset;
            if (unified)
            {
                var sway = Mathf.Sin(phaseA + progress * Mathf.PI * 2.6f) * 0.68f +
                    Mathf.Sin(phaseB + progress * Mathf.PI * 7.4f) * 0.24f + Random.Range(-0.12f, 0.12f);
                var rise = Mathf.Cos(phaseB + progress * Mathf.PI * 2.1f) * 0.58f +
                    Mathf.Sin(phaseA + progress * Mathf.PI * 8.2f) * 0.28f + Random.Range(-0.12f, 0.12f);
                // Unified style combines two sine waves with random phases plus small noise for a
                // smooth, rolling curve; its peak is 4% of length times the envelope.
                offset = (side * sway + lift * rise) * length * 0.04f * envelope;
            }
            else
            {
                offset = (side * Random.Range(-1f, 1f) + lift * Random.Range(-1f, 1f)) * length * 0.035f * envelope;
            }
            // jaggedness scales the whole offset; 1 keeps the style's normal bend and 0 gives a
            // straight line.
            offset *= jaggedness;
            var point = Vector3.Lerp(start, end, progress) + offset;
            // The buffer keeps world-space points even when the line is parented, because the
            // distortion pass below reads them.
            LightningPointBuffer[index] = point;
            line.SetPosition(index, parent != null ? parent.InverseTransformPoint(point) : point);
        }

        var lifetime = duration ?? defaultDuration;
        bolt.Activate(lifetime, line.widthMultiplier, strike);
        // A flash needs a flash request, a scaled size of at least 0.35 and any preset but Low;
        // distortion is only emitted when the flash is.
        var flashes = createFlash && scale >= 0.35f && config.Performance.Value != PerformancePreset.Low;
        if (flashes) MjolnirLighting.Flash(end, scale, lifetime, config);
        if (config.LightningDistortion.Value && flashes)
            MjolnirLightningDistortion.Emit(
                LightningPointBuffer, segments + 1, scale, lifetime,
                config.LightningDistortionStrength.Value, config.LightningDistortionLifetime.Value);
        // The layered style also spawns the game's own fx_Lightning at the end point, turned to
        // face back toward the start, unless reduced flashing or Low is set.
        if (config.LightningBoltStyle.Value == LightningBoltStyle.Layered && createFlash && scale >= 0.35f
            && !config.ReducedLightningFlash.Value && config.Performance.Value != PerformancePreset.Low)
        {
            var reverse = start - end;
            var rotation = reverse.sqrMagnitude > 0.001f ? Quaternion.LookRotation(reverse.normalized) : Quaternion.identity;
            TryCreateVanillaEffect("fx_Lightning", end, rotation, 7f, 14f);
        }
    }

    /// <summary>
    /// Depth-first search that returns the root itself when it carries the name, otherwise the
    /// first match in child order, or null.
    /// </summary>
    private static Transform FindDescendant(Transform parent, string name)
    {
        if (parent.name == name) return parent;
        for (var index = 0; index < parent.childCount; index += 1)
        {
            var found = FindDescendant(parent.GetChild(index), name);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Despite its name this searches all descendants, not only direct children.
    /// </summary>
    private static Transform FindChild(Transform root, string name) => FindDescendant(root, name);
}
