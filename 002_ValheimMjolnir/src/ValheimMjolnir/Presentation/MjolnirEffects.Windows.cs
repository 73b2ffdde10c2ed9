/*
 * Draws ring, trail and shockwave effects and manages the bolt and shockwave pools. Ring and
 * shockwave calls relay first and draw locally only with a graphics device; bolts share one lazily
 * created material, while rings and trails get their own material that is destroyed with their
 * effect. DisposePools destroys everything the class holds, pooled or active, and resets borrowed
 * material state.
 */
using System.Collections.Generic;
using ValheimMjolnir.Compatibility;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Configuration;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ValheimMjolnir.Presentation;

internal static partial class MjolnirEffects
{
    internal static void CreateSlamRing(Vector3 center, Vector3 surfaceNormal, float radius, MjolnirConfig config)
    {
        // Relayed before the crater setting is checked, so other players get the ring even when
        // this machine has craters turned off.
        StormMultiplayerVisual.Send(8, center, new Vector3(radius, 0f, 0f), surfaceNormal);
        if (!config.CosmeticCraters.Value) return;
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

        // Low uses 24 points around the ring and every other preset 48.
        var segments = config.Performance.Value == PerformancePreset.Low ? 24 : 48;
        var owner = new GameObject("Jalledex_Mjolnir_SlamRing");
        var ring = owner.AddComponent<LineRenderer>();
        var material = ring.material = CreateMaterial();
        ring.useWorldSpace = true;
        ring.loop = true;
        ring.positionCount = segments;
        ring.widthMultiplier = 0.12f;
        ring.startColor = new Color(0.25f, 0.6f, 1f, 0.9f);
        ring.endColor = ring.startColor;
        var normal = surfaceNormal.sqrMagnitude > 0.001f ? surfaceNormal.normalized : Vector3.up;
        // Builds a tangent basis on the surface plane; the reference switches to right when the
        // normal is near forward, so the cross product stays defined.
        var tangentReference = Mathf.Abs(Vector3.Dot(normal, Vector3.forward)) > 0.9f ? Vector3.right : Vector3.forward;
        var tangent = Vector3.Cross(normal, tangentReference).normalized;
        var bitangent = Vector3.Cross(normal, tangent).normalized;
        for (var index = 0; index < segments; index += 1)
        {
            var angle = index * Mathf.PI * 2f / segments;
            var direction = tangent * Mathf.Cos(angle) + bitangent * Mathf.Sin(angle);
            // Each point sits on the plane at the radius and 0.08 above the surface, to keep the
            // ring from clipping into it.
            ring.SetPosition(index, center + direction * radius + normal * 0.08f);
        }
        // The transient effect receives the material along with the line so it can remove both
        // after 0.65 s.
        owner.AddComponent<MjolnirTransientEffect>().Initialize(material, ring, 0.65f);
    }

    internal static void AddHammerTrail(GameObject root, bool reducedFlash, float normalizedCharge = 0f, float overcharge = 0f)
    {
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        // One trail per root; a second call with different charge values keeps the existing trail
        // unchanged.
        if (root.GetComponent<TrailRenderer>() != null) return;

        var trail = root.AddComponent<TrailRenderer>();
        var material = trail.material = CreateMaterial();
        // Overcharge adds a quarter of its value before clamping; charge 0.5 with no overcharge
        // gives a 0.3 s trail and width 0.2 × 1.225 = 0.245.
        var charge = Mathf.Clamp01(normalizedCharge + overcharge * 0.25f);
        trail.time = Mathf.Lerp(0.18f, 0.42f, charge);
        trail.startWidth = (reducedFlash ? 0.12f : 0.2f) * Mathf.Lerp(0.8f, 1.65f, charge);
        trail.endWidth = 0f;
        trail.startColor = reducedFlash ? new Color(0.25f, 0.55f, 0.9f, 0.65f) : LightningWhite;
        trail.endColor = new Color(0.15f, 0.45f, 1f, 0f);
        // The owner component holds the trail's own material so it can be destroyed when the trail
        // goes.
        root.AddComponent<MjolnirMaterialOwner>().Material = material;
    }

    /// <summary>
    /// Destroys the trail and its material owner together.
    /// </summary>
    internal static void RemoveHammerTrail(GameObject root)
    {
        var trail = root.GetComponent<TrailRenderer>();
        if (trail != null) Object.Destroy(trail);
        var materialOwner = root.GetComponent<MjolnirMaterialOwner>();
        if (materialOwner != null) Object.Destroy(materialOwner);
    }

    internal static void AddSummonLightningTrail(GameObject root, MjolnirConfig config)
    {
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        if (root.GetComponent<MjolnirSummonLightningTrail>() == null)
            root.AddComponent<MjolnirSummonLightningTrail>().Initialize(config);
    }

    internal static void RemoveSummonLightningTrail(GameObject root)
    {
        // The summon trail is asked to fade rather than removed at once.
        root.GetComponent<MjolnirSummonLightningTrail>()?.StopAndFade();
    }

    internal static void CreateImpactShockwave(
        Vector3 center,
        float radius,
        MjolnirConfig config,
        float intensityScale = 1f) =>
        CreateShockwave(center, radius, config, intensityScale);

    private static void CreateShockwave(
        Vector3 center,
        float radius,
        MjolnirConfig config,
        float intensityScale = 1f)
    {
        // Relays radius and intensity; the local shockwave is drawn only on a machine with a
        // graphics device.
        StormMultiplayerVisual.Send(
            7, center,
            new Vector3(radius, intensityScale, 0f), default);
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        var shockwave = AcquireShockwave();
        // Raised 0.08 so the ring is not hidden in the ground.
        shockwave.transform.position = center + Vector3.up * 0.08f;
        shockwave.Initialize(
            radius,
            config.ReducedLightningFlash.Value,
            config.LightningEffectDuration.Value,
            Mathf.Clamp(config.LightningEffectIntensity.Value * intensityScale, 0.1f, 3f));
    }

    private static void CreateImpactFlash(Vector3 center, MjolnirConfig config, float intensity)
    {
        // A light-intensity setting of 0 or less disables impact flashes.
        if (config.LightningLightIntensity.Value <= 0f) return;
        MjolnirLighting.Flash(
            center + Vector3.up * 0.4f,
            intensity * config.LightningLightIntensity.Value,
            config.LightningEffectDuration.Value, config);
    }

    /// <summary>
    /// Strength is multiplied by the screen-shake setting, and a setting of 0 or less adds nothing.
    /// </summary>
    internal static void Shake(Vector3 point, float radius, float strength, MjolnirConfig config)
    {
        if (GameCamera.instance != null && config.ScreenShake.Value > 0f)
            GameCamera.instance.AddShake(point, radius, strength * config.ScreenShake.Value, false);
    }

    /// <summary>
    /// Reuses a pooled bolt when one survives, otherwise creates a bolt with its line renderer;
    /// either way the bolt is tracked as active.
    /// </summary>
    private static MjolnirLightningBolt AcquireLightningBolt()
    {
        while (LightningBoltPool.Count > 0)
        {
            var pooled = LightningBoltPool.Pop();
            if (pooled == null) continue;
            pooled.gameObject.SetActive(true);
            ActiveLightningBolts.Add(pooled);
            return pooled;
        }

        var owner = new GameObject("Jalledex_Mjolnir_Lightning");
        var line = owner.AddComponent<LineRenderer>();
        var bolt = owner.AddComponent<MjolnirLightningBolt>();
        bolt.Initialize(line);
        ActiveLightningBolts.Add(bolt);
        return bolt;
    }

    internal static void ReleaseLightningBolt(MjolnirLightningBolt bolt)
    {
        if (bolt == null) return;
        ActiveLightningBolts.Remove(bolt);
        // Detached before pooling so a pooled bolt cannot be destroyed along with its former
        // parent, such as a player.
        bolt.transform.SetParent(null, false);
        // At most 32 bolts are pooled; extra ones are destroyed.
        if (LightningBoltPool.Count >= MaximumPooledLightningBolts)
        {
            Object.Destroy(bolt.gameObject);
            return;
        }
        bolt.gameObject.SetActive(false);
        LightningBoltPool.Push(bolt);
    }

    /// <summary>
    /// All bolts share this one material; it is created on first use and destroyed only in
    /// DisposePools.
    /// </summary>
    private static Material SharedLightningMaterial()
    {
        if (sharedLightningMaterial == null)
        {
            sharedLightningMaterial = CreateMaterial();
            sharedLightningMaterial.name = "Jalledex_Mjolnir_SharedLightningMaterial";
        }
        return sharedLightningMaterial;
    }

    internal static void DisposePools()
    {
        // Borrowed-material state is reset first, so the next effect looks up donors and prefabs
        // again.
        ResetBorrowedMaterial();
        foreach (var pooled in ActiveNativeImpacts) if (pooled != null) Object.Destroy(pooled);
        ActiveNativeImpacts.Clear();
        foreach (var prefabPool in NativeImpactPools.Values)
            while (prefabPool.Count > 0)
            {
                var pooled = prefabPool.Pop();
                if (pooled != null) Object.Destroy(pooled);
            }
        NativeImpactPools.Clear();
        foreach (var bolt in ActiveLightningBolts)
            if (bolt != null) Object.Destroy(bolt.gameObject);
        ActiveLightningBolts.Clear();
        while (LightningBoltPool.Count > 0)
        {
            var bolt = LightningBoltPool.Pop();
            if (bolt != null) Object.Destroy(bolt.gameObject);
        }
        foreach (var shockwave in ActiveShockwaves)
            if (shockwave != null) Object.Destroy(shockwave.gameObject);
        ActiveShockwaves.Clear();
        while (ShockwavePool.Count > 0)
        {
            var shockwave = ShockwavePool.Pop();
            if (shockwave != null) Object.Destroy(shockwave.gameObject);
        }
        if (sharedLightningMaterial != null)
        {
            Object.Destroy(sharedLightningMaterial);
            sharedLightningMaterial = null;
        }
        MjolnirLightningTrail.DisposePool();
        MjolnirLightningDistortion.Dispose();
        MjolnirLighting.Dispose();
        MjolnirAudio.Dispose();
    }
}
