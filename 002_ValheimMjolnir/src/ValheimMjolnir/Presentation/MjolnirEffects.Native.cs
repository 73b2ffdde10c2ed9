/*
 * Spawns the game's own effect prefabs around hammer events. The Try calls first relay the effect
 * to other players, then queue it in MjolnirDeferredEffects with a profile that sets its scale,
 * tint and light budget. CreateVanillaEffectNow builds the instance, either from a per-prefab pool
 * of hit-spark effects or as a fresh local copy, and attaches a timed cleanup component that later
 * destroys it or sends it back to the pool through RecycleNativeImpact. Boss-derived visuals are
 * wrapped in an inactive parent and stripped of gameplay components before they ever run.
 */
using System.Collections.Generic;
using ValheimMjolnir.Gameplay;
using ValheimMjolnir.Configuration;
using UnityEngine;
namespace ValheimMjolnir.Presentation;

internal static partial class MjolnirEffects
{
    /// <summary>
    /// Plain effect: default profile, 1× scale, relayed as non-boss, skipped locally without a
    /// graphics device or scene.
    /// </summary>
    internal static void TryCreateVanillaEffect(
        string prefabName,
        Vector3 position,
        Quaternion rotation,
        float cleanupMinimumSeconds = 6f,
        float cleanupMaximumSeconds = 6f)
    {
        StormMultiplayerVisual.NativeFx(
            prefabName, position, rotation, 1f, cleanupMinimumSeconds,
            cleanupMaximumSeconds, false);
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
            || ZNetScene.instance == null) return;
        MjolnirDeferredEffects.Enqueue(
            prefabName, position, rotation, cleanupMinimumSeconds,
            cleanupMaximumSeconds, MjolnirNativeEffectProfile.Default);
    }

    /// <summary>
    /// Boss-derived effect: relayed, then queued with a presentation-only profile that scales,
    /// tints blue and caps lights.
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
        StormMultiplayerVisual.NativeFx(
            prefabName, position, rotation, scale,
            cleanupMinimumSeconds, cleanupMaximumSeconds, true);
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
            || ZNetScene.instance == null) return;
        // Scale is clamped to 0.08..3 so extreme requests cannot create huge or invisible copies.
        var visualScale = Mathf.Clamp(scale, 0.08f, 3f);
        // Light budgets are 0 Low, 0.35 Medium, 0.9 Cinematic and 0.6 for any other preset; a zero
        // budget switches the copy's lights off.
        var lightBudget = config.Performance.Value == PerformancePreset.Low ? 0f :
            config.Performance.Value == PerformancePreset.Medium ? 0.35f :
            config.Performance.Value == PerformancePreset.Cinematic ? 0.9f : 0.6f;
        MjolnirDeferredEffects.Enqueue(
            prefabName, position, rotation, cleanupMinimumSeconds,
            cleanupMaximumSeconds, new MjolnirNativeEffectProfile(
                true, Vector3.one * visualScale, true, config.ReducedLightningFlash.Value, lightBudget));
    }

    /// <summary>
    /// Builds one effect instance for the given profile, taken from a pool or newly made, and gives
    /// it a random cleanup lifetime.
    /// </summary>
    internal static void CreateVanillaEffectNow(
        string prefabName,
        Vector3 position,
        Quaternion rotation,
        float cleanupMinimumSeconds,
        float cleanupMaximumSeconds,
        MjolnirNativeEffectProfile profile)
    {
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
            || ZNetScene.instance == null) return;
        var prefab = GetScenePrefab(prefabName);
        if (prefab == null) return;
        // Only the two hit-spark prefabs listed in IsPooledNativeImpact are pooled, and never a
        // presentation-only effect, so a wrapper always exists whenever PrepareBossVisual runs.
        var pooled = !profile.PresentationOnly && IsPooledNativeImpact(prefabName);
        var pooledName = pooled ? prefabName : null;
        GameObject wrapper = null;
        GameObject instance;
        if (!pooled || !TryAcquireNativeImpact(prefabName, position, rotation, out instance))
        {
            if (profile.PresentationOnly)
            {
                wrapper = new GameObject("Jalledex_Mjolnir_" + prefabName + "_VisualWrapper");
                // The wrapper stays inactive while the prefab is instantiated under it, so the
                // copy's components do not wake up before PrepareBossVisual removes them.
                wrapper.SetActive(false);
                wrapper.transform.SetPositionAndRotation(position, rotation);
                wrapper.transform.localScale = profile.Scale;
                instance = InstantiateLocal(prefab, wrapper.transform);
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;
            }
            else instance = InstantiateLocal(prefab, position, rotation);
        }

        instance.name = "Jalledex_Mjolnir_" + prefabName;
        // Runs on pooled instances too; when no ZNetView is left it returns at once.
        SanitizeLocalPresentationInstance(instance);
        if (profile.PresentationOnly)
        {
            PrepareBossVisual(instance, wrapper, in profile);
            // Activated only after stripping, which is when the cleaned-up copy first runs.
            wrapper.SetActive(true);
        }

        // Lifetime is random between a minimum of at least 0.1 s and a maximum no lower than that
        // minimum; a 2.5 s min with a 1.5 s max gives exactly 2.5 s.
        var minimum = Mathf.Max(0.1f, cleanupMinimumSeconds);
        var maximum = Mathf.Max(minimum, cleanupMaximumSeconds);
        // Cleanup sits on the wrapper when there is one, so destroying it also removes the copy
        // beneath it.
        var owner = wrapper != null ? wrapper : instance;
        var cleanup = owner.GetComponent<MjolnirNativeEffectCleanup>();
        if (cleanup == null) cleanup = owner.AddComponent<MjolnirNativeEffectCleanup>();
        if (pooled && owner.GetComponent<MjolnirNativeImpactPoolEntry>() == null)
            owner.AddComponent<MjolnirNativeImpactPoolEntry>().Initialize();
        // pooledName is null for unpooled effects, so the cleanup knows whether to destroy or
        // recycle.
        cleanup.Initialize(Random.Range(minimum, maximum), pooledName);
        if (pooled) ActiveNativeImpacts.Add(owner);
    }

    private static bool IsPooledNativeImpact(string prefabName) =>
        prefabName == "vfx_HitSparks" || prefabName == "fx_lightningweapon_hit";

    /// <summary>
    /// Returns the most recently recycled live instance, moved into place and with its particles
    /// restarted; false means the caller must instantiate a new one.
    /// </summary>
    private static bool TryAcquireNativeImpact(
        string prefabName, Vector3 position, Quaternion rotation, out GameObject instance)
    {
        Stack<GameObject> pool;
        if (!NativeImpactPools.TryGetValue(prefabName, out pool)) { instance = null; return false; }
        while (pool.Count > 0)
        {
            instance = pool.Pop();
            // Entries destroyed while pooled are skipped.
            if (instance == null) continue;
            instance.transform.SetPositionAndRotation(position, rotation);
            instance.SetActive(true);
            // Never revive an unmanaged instance.
            var entry = instance.GetComponent<MjolnirNativeImpactPoolEntry>();
            if (entry == null) { instance = null; return false; }
            foreach (var effect in entry.Particles)
                if (effect != null) { effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); effect.Play(true); }
            ActiveNativeImpacts.Add(instance);
            return true;
        }
        instance = null;
        return false;
    }

    /// <summary>
    /// Called with the prefab name stored at cleanup setup; when the pool is full at 8 instances
    /// the object is destroyed instead of pooled.
    /// </summary>
    internal static void RecycleNativeImpact(GameObject root, string prefabName)
    {
        ActiveNativeImpacts.Remove(root);
        root.SetActive(false);
        Stack<GameObject> pool;
        if (!NativeImpactPools.TryGetValue(prefabName, out pool))
        { pool = new Stack<GameObject>(); NativeImpactPools.Add(prefabName, pool); }
        if (pool.Count >= MaximumPooledNativeImpactsPerPrefab) Object.Destroy(root);
        else pool.Push(root);
    }

    /// <summary>
    /// Makes a copied boss effect purely visual: removes gameplay behaviours, physics and sound,
    /// caps its lights, and when asked tints it lightning blue.
    /// </summary>
    private static void PrepareBossVisual(GameObject instance, GameObject wrapper, in MjolnirNativeEffectProfile profile)
    {
        foreach (var behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour == null) continue;
            var typeName = behaviour.GetType().Name;
            // Exact type names are removed first; the substring test below then catches any
            // related gameplay or network types.
            var shouldRemove = typeName == "Aoe" || typeName == "Projectile" ||
                typeName == "SpawnAbility" || typeName == "LightFlicker" ||
                typeName == "TriggerSpawnAbility" || typeName == "CamShaker" ||
                typeName == "TimedDestruction" || typeName == "CharacterTimedDestruction" ||
                typeName == "ZSFX";
            if (!shouldRemove && (typeName.Contains("Attack") || typeName.Contains("Character") ||
                typeName.Contains("Damage") || typeName.Contains("Destruct") ||
                typeName.Contains("Network") || typeName.Contains("Spawn") ||
                typeName.Contains("Terrain"))) shouldRemove = true;
            if (!shouldRemove) continue;
            // Disabled before Destroy because Destroy only takes effect at the end of the frame.
            behaviour.enabled = false;
            Object.Destroy(behaviour);
        }
        foreach (var collider in instance.GetComponentsInChildren<Collider>(true))
        { collider.enabled = false; Object.Destroy(collider); }
        foreach (var body in instance.GetComponentsInChildren<Rigidbody>(true))
        { body.detectCollisions = false; body.isKinematic = true; Object.Destroy(body); }
        foreach (var source in instance.GetComponentsInChildren<AudioSource>(true))
        {
            source.playOnAwake = false;
            source.loop = false;
            source.mute = true;
            source.Stop();
            source.enabled = false;
            Object.Destroy(source);
        }
        foreach (var light in instance.GetComponentsInChildren<Light>(true))
        {
            light.shadows = LightShadows.None;
            light.range = Mathf.Min(light.range, 18f);
            // Reduced flashing zeroes every light; otherwise intensity is capped at the profile
            // budget, and a light left at zero is disabled.
            light.intensity = profile.ReducedFlashing
                ? 0f : Mathf.Min(light.intensity, Mathf.Max(0f, profile.MaximumLightIntensity));
            light.enabled = light.intensity > 0f;
        }
        if (!profile.TintLightningBlue) return;

        foreach (var fx in instance.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = fx.main;
            var color = main.startColor.color;
            // Particle systems with zero start alpha are made fully opaque so the blue tint shows.
            var alpha = color.a > 0f ? color.a : 1f;
            main.startColor = new Color(LightningBlue.r, LightningBlue.g, LightningBlue.b, alpha);
            // Non-looping with no stop action, so particles run out on their own and the cleanup
            // component decides when the object goes.
            main.loop = false;
            main.stopAction = ParticleSystemStopAction.None;
            if (profile.ReducedFlashing)
                main.simulationSpeed = Mathf.Min(main.simulationSpeed, 0.65f);
        }
        var materials = new List<Material>();
        foreach (var renderer in instance.GetComponentsInChildren<Renderer>(true))
            foreach (var material in renderer.materials)
            {
                if (material == null) continue;
                materials.Add(material);
                if (material.HasProperty("_Color"))
                {
                    var existing = material.GetColor("_Color");
                    material.SetColor("_Color", new Color(LightningBlue.r, LightningBlue.g, LightningBlue.b, existing.a));
                }
                if (material.HasProperty("_EmissionColor"))
                {
                    // Emission is 0.35 of the blue under reduced flashing and 1.2 of it otherwise.
                    var intensity = profile.ReducedFlashing ? 0.35f : 1.2f;
                    material.SetColor("_EmissionColor", LightningBlue * intensity);
                }
            }
        // The tints above are per-asset instances, which nobody else destroys.
        if (materials.Count > 0)
            wrapper.AddComponent<MjolnirOwnedNativeMaterials>().Initialize(materials);
    }
}
