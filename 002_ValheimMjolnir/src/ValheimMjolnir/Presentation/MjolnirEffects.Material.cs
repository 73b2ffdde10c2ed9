/*
 * Supplies the materials the procedural effects draw with and keeps game-owned objects out of the
 * network layer. A material is copied from a particle renderer on one of the game's lightning or
 * spark prefabs when possible, otherwise built from a built-in particle shader; the donor search
 * runs once per reset. Prefab lookups are cached per ZNetScene, and the local instantiation
 * helpers turn off ZNetView start-up so copied effects never register as networked objects.
 * ResetBorrowedMaterial clears all of this and is called first by DisposePools.
 */
using System.Collections.Generic;
using ValheimMjolnir.Compatibility;
using ValheimMjolnir.Configuration;
using UnityEngine;
namespace ValheimMjolnir.Presentation;

internal static partial class MjolnirEffects
{
    /// <summary>
    /// Every call returns a new material that the caller must destroy; MaterialsAvailable records
    /// whether a usable shader was found.
    /// </summary>
    internal static Material CreateMaterial()
    {
        var source = ResolveDonorMaterial();
        if (source != null)
        {
            MaterialsAvailable = true;
            // The donor is copied rather than shared, so tinting it never changes the game's own
            // effect.
            var donor = new Material(source) { name = "Jalledex_Mjolnir_TransientMaterial" };
            Tint(donor, LightningWhite);
            return donor;
        }

        // Shader fallback order: Particles/Standard Unlit, Sprites/Default, Legacy
        // Shaders/Particles/Additive.
        var shader = Shader.Find("Particles/Standard Unlit")
            ?? Shader.Find("Sprites/Default")
            ?? Shader.Find("Legacy Shaders/Particles/Additive");
        if (shader == null)
        {
            // The warning is logged once until ResetBorrowedMaterial clears the flag.
            if (!materialFallbackWarned)
            {
                materialFallbackWarned = true;
                Debug.LogWarning(
                    "Mjolnir could not borrow a particle material from any vanilla " +
                    "effect, and this build has no built-in particle shader either. " +
                    "Procedural effects will not be drawn.");
            }
            MaterialsAvailable = false;
            return new Material(Shader.Find("Sprites/Default")) { name = "Jalledex_Mjolnir_TransientMaterial_Unavailable" };
        }

        MaterialsAvailable = true;
        var material = new Material(shader) { name = "Jalledex_Mjolnir_TransientMaterial" };
        MakeTransparent(material);
        Tint(material, LightningWhite);
        return material;
    }

    /// <summary>
    /// Returns the first particle material with a shader found across MaterialDonors in list order.
    /// </summary>
    private static Material ResolveDonorMaterial()
    {
        if (donorMaterial != null) return donorMaterial;
        var scene = ZNetScene.instance;
        if (scene == null) return null;
        // Before a scene exists it returns null without marking the search done, so a later call
        // can still search; after a failed search it keeps returning null until reset.
        if (donorSearched) return null;

        for (var donorIndex = 0; donorIndex < MaterialDonors.Length; donorIndex += 1)
        {
            var prefab = scene.GetPrefab(MaterialDonors[donorIndex]);
            if (prefab == null) continue;
            var renderers = prefab.GetComponentsInChildren<ParticleSystemRenderer>(true);
            for (var index = 0; index < renderers.Length; index += 1)
            {
                var candidate = renderers[index].sharedMaterial;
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
    /// Sets whichever colour property the shader has, _TintColor and/or _Color; shaders with
    /// neither are left untouched.
    /// </summary>
    internal static void Tint(Material material, Color color)
    {
        if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
    }

    /// <summary>
    /// SrcAlpha with One is additive blending, and with depth writes off overlapping bolts brighten
    /// each other; queue 3000 is Unity's transparent queue.
    /// </summary>
    private static void MakeTransparent(Material material)
    {
        if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 2f);
        if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
        if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
        material.DisableKeyword("_ALPHATEST_ON");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        material.renderQueue = 3000;
    }

    /// <summary>
    /// Clears the donor, warning and availability state and the prefab cache, so the next material
    /// or prefab request searches the current scene again.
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

    // Resolved prefabs are cached per scene; null results are never cached.
    private static GameObject GetScenePrefab(string prefabName)
    {
        var scene = ZNetScene.instance;
        if (scene == null) return null;
        // Any change of scene instance empties the cache, because handles from a previous scene
        // may be destroyed.
        if (!ReferenceEquals(cachedPrefabScene, scene))
        {
            cachedPrefabScene = scene;
            ScenePrefabCache.Clear();
        }

        GameObject cached;
        if (ScenePrefabCache.TryGetValue(prefabName, out cached))
            return cached != null ? cached : null;
        var prefab = scene.GetPrefab(prefabName);
        if (prefab != null) ScenePrefabCache[prefabName] = prefab;
        return prefab;
    }

    /// <summary>
    /// Tears down a spawned effect whose children may carry ZNetViews, letting ZNetScene destroy
    /// the networked parts and Unity destroy the rest.
    /// </summary>
    internal static void DestroyNativeEffectGraph(GameObject root)
    {
        if (root == null) return;

        // Detached from its parent first, so destroying it cannot take the parent's other children
        // with it.
        root.transform.SetParent(null, true);
        var scene = ZNetScene.instance;
        if (scene == null)
        {
            // Without a ZNetScene there is no registry to update, so a plain destroy is enough.
            Object.Destroy(root);
            return;
        }

        var views = root.GetComponentsInChildren<ZNetView>(true);
        // A set, because several ZNetViews on one object would otherwise queue that object twice.
        var handledObjects = new HashSet<GameObject>();
        for (var index = 0; index < views.Length; index += 1)
            if (views[index] != null) handledObjects.Add(views[index].gameObject);

        // Each networked object is moved to the top level so ZNetScene destroys it alone rather
        // than as part of another one's hierarchy.
        foreach (var graphObject in handledObjects)
            if (!ReferenceEquals(graphObject, root) && graphObject.transform.parent != null)
                graphObject.transform.SetParent(null, true);

        var removedRoot = false;
        foreach (var graphObject in handledObjects)
        {
            removedRoot |= ReferenceEquals(graphObject, root);
            scene.Destroy(graphObject);
        }

        ZNetSceneSanityPatch.SanitizeInstances(scene);

        // The root is destroyed directly only when ZNetScene has not already done so as one of the
        // networked objects.
        if (!removedRoot && root != null) Object.Destroy(root);
    }

    // Instantiates with ZNetView initialisation suppressed.
    private static GameObject InstantiateLocal(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        var previous = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        // The flag goes back to its old value in finally, so an instantiate that throws cannot
        // leave ZNetView start-up turned off for the whole game.
        try { return Object.Instantiate(prefab, position, rotation); }
        finally { ZNetView.m_forceDisableInit = previous; }
    }

    private static GameObject InstantiateLocal(GameObject prefab, Transform parent)
    {
        var previous = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try { return Object.Instantiate(prefab, parent, false); }
        finally { ZNetView.m_forceDisableInit = previous; }
    }

    /// <summary>
    /// Strips every ZNetView from a local copy at once, then has the scene sanitizer check its
    /// instance list; objects without any ZNetView are left as they are.
    /// </summary>
    internal static void SanitizeLocalPresentationInstance(GameObject instance)
    {
        if (instance == null) return;
        var children = instance.GetComponentsInChildren<ZNetView>(true);
        if (children.Length == 0) return;
        foreach (var child in children)
            if (child != null) Object.DestroyImmediate(child);

        var activeScene = ZNetScene.instance;
        if (activeScene != null)
            ZNetSceneSanityPatch.SanitizeInstances(activeScene);
    }
}
