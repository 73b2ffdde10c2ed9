/*
 * Builds three effects for the staff at runtime without imported assets: a ring of growing roots
 * attached to an entangled Character, a green tip light with a camera-facing halo on the held
 * staff, and looping sparkles on the dropped item. All three share one generated radial-falloff
 * texture from GrootEntangleVisual.SoftTexture. The glow and the sparkles both find the staff mesh
 * by searching children for a transform named "Root Staff supplied roots". A static per-character
 * registry makes repeat entangles extend the roots already shown instead of stacking new ones, and
 * the glow re-applies its settings every 0.12 seconds rather than once.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimMjolnir.Configuration;
using ValheimMjolnir.Core;

internal sealed class GrootEntangleVisual : MonoBehaviour
{
    /// <summary>
    /// One live visual per character. OnDestroy removes an entry only while it still points at the
    /// instance being destroyed.
    /// </summary>
    private static readonly Dictionary<Character, GrootEntangleVisual> Active = new Dictionary<Character, GrootEntangleVisual>();
    private static Texture2D soft;
    /// <summary>
    /// Built on the first spawn that plays sound, then reused by every later spawn.
    /// </summary>
    private static AudioClip earth;
    /// <summary>
    /// stems and sizes are parallel lists: sizes[i] is the full-grown local scale of stems[i].
    /// </summary>
    private readonly List<Transform> stems = new List<Transform>();
    private readonly List<Vector3> sizes = new List<Vector3>();
    private Character target;
    /// <summary>
    /// start and end are Time.time seconds. Spawn and RemoteSpawn move end, and start is never
    /// changed after creation.
    /// </summary>
    private float start;
    private float end;
    /// <summary>
    /// Creates the texture once: white, with alpha = (1 - distance from centre / 15.5)², clamped at
    /// zero. Pixel (15,15) gives about 0.91 and pixel (0,15) about 0, so the sprite fades to fully
    /// clear at its edges.
    /// </summary>
    internal static Texture2D SoftTexture()
    {
        if (soft != null) return soft;
        soft = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                // A centre of 15.5 sits between pixels 15 and 16, so the falloff is symmetric on a
                // 32-pixel grid.
                float d = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 15.5f;
                soft.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - d), 2f)));
            }
        }
        soft.Apply();
        return soft;
    }
    internal static void Spawn(Character c)
    {
        try
        {
            // A repeat entangle only restarts the 5 s countdown. start is left alone, so the roots
            // stay full-grown instead of growing again.
            if (Active.TryGetValue(c, out GrootEntangleVisual existing) && existing != null)
            {
                existing.end = Time.time + 5.0f;
                return;
            }
            // Bounds fallback chain: the character's own collider; else the largest enabled solid
            // capsule by volume; else any solid collider; else the largest skinned mesh; else a
            // 0.8×1.7×0.8 box centred 0.85 above the feet.
            CapsuleCollider body = c.GetCollider();
            if (body == null || !body.enabled || body.isTrigger) body = c.GetComponentsInChildren<CapsuleCollider>(false).Where(x => x.enabled && !x.isTrigger).OrderByDescending(x => x.bounds.size.y * x.bounds.size.x * x.bounds.size.z).FirstOrDefault();
            Bounds b;
            if (body != null)
            {
                b = body.bounds;
            }
            else
            {
                Collider fallback = c.GetComponentsInChildren<Collider>(false).Where(x => x.enabled && !x.isTrigger).OrderByDescending(x => x.bounds.size.sqrMagnitude).FirstOrDefault();
                if (fallback != null) b = fallback.bounds;
                else
                {
                    SkinnedMeshRenderer mesh = c.GetComponentsInChildren<SkinnedMeshRenderer>(false).Where(x => x.enabled).OrderByDescending(x => x.bounds.size.sqrMagnitude).FirstOrDefault();
                    b = mesh != null ? mesh.bounds : new Bounds(c.transform.position + Vector3.up * 0.85f, new Vector3(0.8f, 1.7f, 0.8f));
                }
            }
            // Clamps keep tiny or huge creatures usable. A 0.6-wide, 1.8-tall body gives height
            // 1.8 and radius max(0.285, 0.28) = 0.285.
            float height = Mathf.Clamp(b.size.y, 0.5f, 15.0f);
            float radius = Mathf.Clamp(b.extents.x * 0.95f, 0.28f, 5.0f);
            float depth = Mathf.Clamp(b.extents.z * 0.95f, 0.28f, 5.0f);
            GameObject group = new GameObject("Root Staff entangling roots");
            group.transform.SetParent(c.transform, false);
            // Ground the ring at the bottom-centre of the bounds, raised 4 cm.
            group.transform.position = new Vector3(b.center.x, b.min.y + 0.04f, b.center.z);
            group.transform.rotation = c.transform.rotation;
            // lossyScale here is the character's scale, because the local scale is still one.
            // Dividing by it makes the roots world-sized: a character scaled 2 gets a local scale
            // of 0.5. The 0.001 floor prevents division by zero.
            Vector3 parentScale = group.transform.lossyScale;
            group.transform.localScale = new Vector3(
                1f / Mathf.Max(0.001f, Mathf.Abs(parentScale.x)),
                1f / Mathf.Max(0.001f, Mathf.Abs(parentScale.y)),
                1f / Mathf.Max(0.001f, Mathf.Abs(parentScale.z)));
            GrootEntangleVisual controller = group.AddComponent<GrootEntangleVisual>();
            controller.target = c;
            controller.start = Time.time; controller.end = Time.time + 5.0f; Active[c] = controller;
            // Creatures taller than 3 units get 12 roots instead of 8.
            int count = height > 3.0f ? 12 : 8;
            // Thickness tracks height within 1.4–7: a 1.8-tall body gives 1.62.
            float rootThickness = Mathf.Clamp(height * 0.90f, 1.4f, 7f);
            for (int index = 0; index < count; index++)
            {
                // Roots are evenly spaced around the body, 45° apart for 8 and 30° apart for 12.
                float angle = index * Mathf.PI * 2f / count;
                GameObject anchor = new GameObject("Root ground anchor");
                anchor.transform.SetParent(group.transform, false);
                // Positions trace an ellipse, using the x extent across and the z extent in depth.
                anchor.transform.localPosition = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * depth);
                float tangent = index % 2 == 0 ? 0.42f : -0.42f;
                // Each root leans inward by 0.42 and sideways by ±0.42 along the tangent. The
                // sideways sign alternates, so neighbouring roots cross in opposite directions
                // around the target.
                anchor.transform.localRotation = Quaternion.FromToRotation(Vector3.up, new Vector3(-Mathf.Cos(angle) * 0.42f - Mathf.Sin(angle) * tangent, 1f, -Mathf.Sin(angle) * 0.42f + Mathf.Cos(angle) * tangent));
                GameObject stem = new GameObject("Growing root");
                stem.transform.SetParent(anchor.transform, false);
                // The stem's geometry comes from StormModel.BuildRootSplinter.
                StormModel.BuildRootSplinter(stem);
                // Even roots reach 0.62 of body height and odd roots 0.48, each divided by 0.67.
                // For height 1.8, an even root's y scale is about 1.67.
                Vector3 size = new Vector3(rootThickness, height * (index % 2 == 0 ? 0.62f : 0.48f) / 0.67f, rootThickness);
                controller.stems.Add(stem.transform); controller.sizes.Add(size);
                // Starts at 2% size, the same floor Update uses. The stem is lifted by a third of
                // its current scaled height, matching the offset Update applies each frame.
                stem.transform.localScale = size * 0.02f;
                stem.transform.localPosition = Vector3.up * (0.33f * size.y * 0.02f);
            }
            Debug.Log("[ROOT STAFF][ROOTS] target=" + c.gameObject.name + " duration=" + 5.0f + " height=" + height + " radius=" + radius + "," + depth + " stems=" + count + " capsule=" + (body != null));
            MjolnirConfig config = StormSpecialFeedback.Config;
            // Sound is skipped only when config exists and disables it. With no config it still
            // plays, at volume 0.7.
            if (config != null && !config.EnablePowerAudio.Value) return;
            if (earth == null)
            {
                // 13230 samples at 22050 Hz is 0.6 s of mono audio.
                const int n = 13230;
                float[] data = new float[n];
                // A fixed seed makes the rumble sound identical every time it is generated.
                System.Random rng = new System.Random(91);
                float filtered = 0f;
                for (int i = 0; i < n; i++)
                {
                    float t = i / 22050f;
                    // One-pole low-pass: each sample keeps 92% of the previous value and adds 8%
                    // fresh noise, muffling the noise into a rumble.
                    filtered = 0.92f * filtered + 0.08f * (float)(rng.NextDouble() * 2.0 - 1.0);
                    // Adds a 72 Hz sine at 0.25 and decays everything by exp(-7t). At the last
                    // sample (t = 0.6) the envelope is about 0.015, so the clip ends near silence.
                    data[i] = (filtered * 2f + Mathf.Sin(t * 2f * Mathf.PI * 72f) * 0.25f) * Mathf.Exp(-t * 7f);
                }
                earth = AudioClip.Create("Root Staff earthy root growth", data.Length, 1, 22050, false);
                earth.SetData(data, 0);
            }
            AudioSource.PlayClipAtPoint(earth, c.transform.position, config == null ? 0.7f : Mathf.Clamp01(config.PowerAudioVolume.Value));
        }
        catch (Exception e)
        {
            Debug.LogWarning("Root Staff root visual: " + e.Message);
        }
    }
    /// <summary>
    /// Spawns or refreshes the visual, then replaces its end time with the given remaining time
    /// clamped to 0.05–5 s. remaining = 2.3 ends 2.3 s from now, and 0 still shows 0.05 s.
    /// </summary>
    internal static void RemoteSpawn(Character c, float remaining)
    {
        Spawn(c);
        if (Active.TryGetValue(c, out GrootEntangleVisual visual) && visual != null)
        {
            visual.end = Time.time + Mathf.Clamp(remaining, 0.05f, 5.0f);
        }
    }
    private void Update()
    {
        // The root group removes itself when the character is gone or dead, or the time is up.
        if (target == null || target.IsDead() || Time.time >= end)
        {
            Destroy(gameObject);
            return;
        }
        // Growth eases from 0 to 1 over the first 0.45 s.
        float growth = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - start) / 0.45f));
        // Fade runs from 1 to 0 over the final 0.28 s. Taking the minimum with growth lets a
        // refresh that pushes end later instantly restore full size.
        float fade = Mathf.Clamp01((end - Time.time) / 0.28f);
        // Example: 4.86 s into a 5 s hold, fade = 0.14 / 0.28 = 0.5 and growth = 1, so roots are
        // at half size. The 0.02 floor keeps scale above zero.
        float scale = Mathf.Max(0.02f, Mathf.Min(growth, fade));
        for (int index = 0; index < stems.Count; index++)
        {
            // Stems destroyed independently are skipped, keeping indices aligned with sizes.
            if (stems[index] == null) continue;
            Vector3 size = sizes[index];
            stems[index].localScale = new Vector3(size.x * scale, size.y * scale, size.z * scale);
            stems[index].localPosition = Vector3.up * (0.33f * size.y * scale);
        }
    }
    private void OnDestroy()
    {
        // ReferenceEquals checks the C# reference, so a destroyed character's key is still
        // removed. The identity check stops a newer visual for the same character from being
        // unregistered.
        if (!ReferenceEquals(target, null) && Active.TryGetValue(target, out GrootEntangleVisual active) && ReferenceEquals(active, this)) Active.Remove(target);
    }
}
/// <summary>
/// Order 800 runs these callbacks after scripts with lower execution-order values in the same
/// frame.
/// </summary>
[DefaultExecutionOrder(800)]
internal sealed class GrootGreenGlow : MonoBehaviour
{
    internal static readonly Color ForestLight = new Color(0.52f, 1.00f, 0.64f);
    internal static readonly Color ForestEmission = new Color(0.014f, 0.090f, 0.024f);
    internal static readonly Color AuraTint = new Color(0.24f, 0.90f, 0.34f, 0.17f);
    internal const float LocalIntensity = 1.0f;
    internal const float LocalRange = 3.0f;
    internal const float AuraDiameter = 0.16f;
    internal const string AuraShader = "Sprites/Default";
    internal const string GlowStyle = "pinlight";
    private static Material auraMaterial;
    private static Mesh auraMesh;
    private MaterialPropertyBlock block;
    private float next;
    private bool logged;
    private bool shaderWarning;
    private MeshRenderer auraRenderer;

    /// <summary>
    /// Makes sure a child light named GrootTipLight exists under root and configures it as a
    /// shadowless green point light. It disables every other Light under attachment and stops every
    /// ParticleSystem, counting both for the log.
    /// </summary>
    internal static void ToneDown(GameObject attachment, Transform root, out int inheritedLights, out int particles)
    {
        inheritedLights = 0;
        particles = 0;
        Transform tipTransform = root.Find("GrootTipLight");
        if (tipTransform == null)
        {
            GameObject tipObject = new GameObject("GrootTipLight");
            tipObject.transform.SetParent(root, false);
            tipTransform = tipObject.transform;
            tipObject.AddComponent<Light>();
        }
        MeshFilter mesh = root.GetComponent<MeshFilter>();
        if (mesh != null && mesh.sharedMesh != null)
        {
            Bounds b = mesh.sharedMesh.bounds;
            // Places the tip light 88% of the way up the mesh's local bounds. With centre y 0 and
            // extent 1, that is y = 0.88.
            tipTransform.localPosition = b.center + Vector3.up * b.extents.y * 0.88f;
        }
        foreach (Light light in attachment.GetComponentsInChildren<Light>(true))
        {
            if (light.transform == tipTransform)
            {
                light.type = LightType.Point;
                light.enabled = true;
                light.color = ForestLight;
                light.intensity = LocalIntensity;
                light.range = LocalRange;
                light.renderMode = LightRenderMode.ForcePixel;
                // -1 lights every layer.
                light.cullingMask = -1;
                light.shadows = LightShadows.None;
            }
            else
            {
                light.enabled = false;
                light.intensity = 0f;
                inheritedLights++;
            }
        }
        foreach (ParticleSystem ps in attachment.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = false;
            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
            if (renderer != null) renderer.enabled = false;
            // StopEmittingAndClear removes live particles at once. Children are not included
            // because the loop already visits every system.
            if (ps.isPlaying || ps.particleCount > 0) ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            particles++;
        }
    }
    private static string DescribeTipLight(Transform root)
    {
        Transform tip = root.Find("GrootTipLight");
        Light light = tip == null ? null : tip.GetComponent<Light>();
        return light == null ? "missing" : "enabled=" + light.enabled + ",active=" + light.gameObject.activeInHierarchy +
            ",intensity=" + light.intensity + ",range=" + light.range + ",mode=" + light.renderMode +
            ",color=" + light.color + ",worldPosition=" + light.transform.position;
    }
    /// <summary>
    /// Reuses the cached material while its shader is still supported. It returns null when
    /// Sprites/Default is missing, unsupported, or resolves to the error shader, and callers treat
    /// null as "no halo".
    /// </summary>
    private static Material GetAuraMaterial()
    {
        if (auraMaterial != null && auraMaterial.shader != null && auraMaterial.shader.isSupported) return auraMaterial;
        Shader shader = Shader.Find(AuraShader);
        if (shader == null || !shader.isSupported || shader.name == "Hidden/InternalErrorShader") return null;
        Material m = new Material(shader)
        {
            name = "Root Staff soft green aura",
            color = Color.white,
            mainTexture = GrootEntangleVisual.SoftTexture(),
            renderQueue = 3001
        };
        auraMaterial = m;
        return m;
    }
    /// <summary>
    /// Builds a 1×1 quad centred on the origin, so scale equals diameter. Vertex colours carry
    /// AuraTint, which Sprites/Default multiplies with the soft texture, capping halo alpha at
    /// 0.17.
    /// </summary>
    private static Mesh GetAuraMesh()
    {
        if (auraMesh != null) return auraMesh;
        Mesh mesh = new Mesh { name = "Root Staff soft aura quad" };
        mesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(0.5f, -0.5f, 0f) };
        mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
        mesh.colors = new[] { AuraTint, AuraTint, AuraTint, AuraTint };
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        auraMesh = mesh;
        return mesh;
    }
    /// <summary>
    /// Returns whether a usable halo renderer exists. When no material can be made, it hides any
    /// existing halo and warns once per component, while the tip light stays on.
    /// </summary>
    private bool EnsureAura(Transform root)
    {
        Transform shell = root.Find("GrootSoftGlow");
        Material material = GetAuraMaterial();
        if (material == null)
        {
            if (shell != null)
            {
                MeshRenderer oldRenderer = shell.GetComponent<MeshRenderer>();
                if (oldRenderer != null) oldRenderer.enabled = false;
            }
            auraRenderer = null;
            if (!shaderWarning)
            {
                shaderWarning = true;
                Debug.LogWarning("[ROOT STAFF][GLOW] revision=0.4.1T shader=Sprites/Default unavailable; aura disabled, local light retained");
            }
            return false;
        }
        Mesh mesh = GetAuraMesh();
        if (shell == null)
        {
            GameObject glowObject = new GameObject("GrootSoftGlow");
            // Kept inactive while being assembled, so nothing draws before the mesh and material
            // are set.
            glowObject.SetActive(false);
            glowObject.transform.SetParent(root, false);
            MeshFilter sourceMesh = root.GetComponent<MeshFilter>();
            if (sourceMesh != null && sourceMesh.sharedMesh != null)
            {
                Bounds b = sourceMesh.sharedMesh.bounds;
                // The halo sits 74% up the bounds, a little below the tip light at 88%.
                glowObject.transform.localPosition = b.center + Vector3.up * b.extents.y * 0.74f;
            }
            else glowObject.transform.localPosition = Vector3.zero;
            glowObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = glowObject.AddComponent<MeshRenderer>();
            // Starts hidden; PoseAura enables it only after turning it toward the camera.
            renderer.enabled = false;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            glowObject.SetActive(true);
            shell = glowObject.transform;
        }
        auraRenderer = shell.GetComponent<MeshRenderer>();
        if (auraRenderer == null) return false;
        auraRenderer.sharedMaterial = material;
        return true;
    }
    /// <summary>
    /// Turns the halo to match the main camera and sizes it in world units. With an inherited scale
    /// of 0.5, localRight is 0.5, so the local scale becomes 0.16 × pulse / 0.5 = 0.32 × pulse.
    /// </summary>
    private void PoseAura()
    {
        if (auraRenderer == null) return;
        Material material = auraRenderer.sharedMaterial;
        // Any missing or unsupported shader, or no main camera, hides the halo instead of drawing
        // it wrongly.
        if (material == null || material.shader == null || !material.shader.isSupported || material.shader.name == "Hidden/InternalErrorShader")
        { auraRenderer.enabled = false; return; }
        Camera camera = Camera.main;
        if (camera == null) { auraRenderer.enabled = false; return; }
        Transform transform = auraRenderer.transform;
        transform.rotation = camera.transform.rotation;
        // Resetting to one first makes the measured axis lengths reflect only the parent chain's
        // scale.
        transform.localScale = Vector3.one;
        float localRight = transform.TransformVector(Vector3.right).magnitude;
        float localUp = transform.TransformVector(Vector3.up).magnitude;
        // Pulse breathes between 0.94 and 1.0 with a period of about 3 s (2π / 2.1).
        float pulse = 0.97f + 0.03f * Mathf.Sin(Time.time * 2.1f);
        float worldDiameter = AuraDiameter * pulse;
        transform.localScale = new Vector3(worldDiameter / Mathf.Max(0.001f, localRight), worldDiameter / Mathf.Max(0.001f, localUp), 1f);
        auraRenderer.enabled = true;
    }
    /// <summary>
    /// Resetting next forces a full pass immediately, instead of waiting up to 0.12 s.
    /// </summary>
    private void OnEnable() { next = 0f; LateUpdate(); }
    private void OnDisable()
    { if (auraRenderer != null) auraRenderer.enabled = false; }
    private void LateUpdate()
    {
        try
        {
            // The full re-application runs at most every 0.12 s. Other frames only re-pose the
            // halo so it keeps facing the camera.
            if (Time.time >= next)
            {
                next = Time.time + 0.12f;
                Transform root = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Root Staff supplied roots");
                if (root == null) return;
                if (block == null) block = new MaterialPropertyBlock();
                foreach (MeshRenderer r in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // Skips the halo so its own renderer never receives the emission override.
                    if (r.transform.name == "GrootSoftGlow") continue;
                    // For each material on the renderer, sets whichever of the three emission
                    // property names it has to ForestEmission. Clearing afterwards keeps values
                    // from leaking into the next renderer.
                    r.GetPropertyBlock(block);
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null) continue;
                        foreach (string p in new [] { "_EmissionColor", "_EmissiveColor", "_GlowColor" })
                            if (m.HasProperty(p)) block.SetColor(p, ForestEmission);
                    }
                    r.SetPropertyBlock(block);
                    block.Clear();
                }
                int inheritedLights, particles;
                // Repeated every pass, so lights or particle systems added to the attachment later
                // are suppressed too.
                ToneDown(gameObject, root, out inheritedLights, out particles);
                bool auraEnabled = EnsureAura(root);
                PoseAura();
                    // Logs once, after the first pass that produced a halo.
                    if (auraEnabled && !logged)
                    {
                        logged = true;
                        Debug.Log("[ROOT STAFF][GLOW] revision=0.4.1T" +
                            " attachment=" + name + " inheritedLightsDisabled=" + inheritedLights + " particlesSuppressed=" + particles +
                            " localLightIntensity=" + LocalIntensity + " localLightRange=" + LocalRange + " aura=" + GlowStyle +
                            " shader=" + auraRenderer.sharedMaterial.shader.name +
                            " worldDiameter=" + AuraDiameter + " rendererEnabled=" + auraRenderer.enabled +
                            " tipLight=" + DescribeTipLight(root));
                    }
                }
                else PoseAura();
            }
        catch (Exception e)
        {
            // Any failure hides the halo, and only the first failure is logged.
            if (auraRenderer != null) auraRenderer.enabled = false;
            if (!shaderWarning) { shaderWarning = true; Debug.LogWarning("[ROOT STAFF][GLOW] revision=0.4.1T aura disabled: " + e); }
        }
    }
}
/// <summary>
/// Gives a dropped staff a few rising sparkles. The system is created only on objects with
/// ItemDrop, built on the first enable, replayed on later enables, and stopped and cleared on
/// disable.
/// </summary>
internal sealed class GrootGroundSparkles : MonoBehaviour
{
    private static Material material;
    private ParticleSystem fx;
    private Transform meshRoot;
    private void OnEnable() { Ensure(); }
    private void OnDisable() { if (fx != null) fx.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear); }
    private void LateUpdate() { if (fx == null) return; Pose(); }
    private void Pose()
    {
        if (meshRoot == null || fx == null) return;
        MeshFilter mesh = meshRoot.GetComponent<MeshFilter>();
        if (mesh == null || mesh.sharedMesh == null) return;
        // Centres the sparkles 9 cm above the mesh's world-space bounds centre. Identity rotation
        // keeps the upward drift vertical however the item lies.
        fx.transform.position = meshRoot.TransformPoint(mesh.sharedMesh.bounds.center) + Vector3.up * 0.09f;
        fx.transform.rotation = Quaternion.identity;
    }
    private void Ensure()
    {
        if (GetComponent<ItemDrop>() == null) return;
        // Already built: just re-place the system and resume it.
        if (fx != null) { Pose(); fx.Play(); return; }
        meshRoot = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Root Staff supplied roots");
        if (meshRoot == null) return;
        if (material == null)
        {
            Shader shader = Shader.Find("Sprites/Default");
            // Without the shader no sparkles are made. material stays null, so the next enable
            // tries again.
            if (shader == null || !shader.isSupported) return;
            material = new Material(shader)
            {
                name = "Root Staff ground pickup sparkle",
                mainTexture = GrootEntangleVisual.SoftTexture(),
                color = Color.white
            };
        }
        GameObject fxObject = new GameObject("GrootGroundPickupSparkles");
        // Inactive during setup, so the system never starts with default settings.
        fxObject.SetActive(false);
        fxObject.transform.SetParent(transform, false);
        fx = fxObject.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = fx.main;
        main.loop = true;
        // Playback is started explicitly by Play after Pose places the system.
        main.playOnAwake = false;
        main.duration = 3f;
        // A 1.3–2.0 s lifetime at 5 per second keeps about 10 particles alive, well under the cap
        // of 24.
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.3f, 2.0f);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.035f, 0.075f);
        main.startColor = new Color(1f, 0.95f, 0.72f, 0.85f);
        main.maxParticles = 24;
        // World simulation leaves emitted sparkles in place if the item moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        ParticleSystem.EmissionModule emission = fx.emission;
        emission.rateOverTime = 5f;
        ParticleSystem.ShapeModule shape = fx.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.16f;
        ParticleSystem.VelocityOverLifetimeModule velocity = fx.velocityOverLifetime;
        velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        // At 0.23 m/s upward, each sparkle rises roughly 0.3–0.46 m before it dies.
        velocity.y = new ParticleSystem.MinMaxCurve(0.23f);
        ParticleSystem.ColorOverLifetimeModule colorLife = fx.colorOverLifetime;
        colorLife.enabled = true;
        Gradient gradient = new Gradient();
        // Alpha fades in over the first 20% of life, eases to 0.8 by 65%, and fades out by the
        // end.
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.20f), new GradientAlphaKey(0.8f, 0.65f), new GradientAlphaKey(0f, 1f) });
        colorLife.color = new ParticleSystem.MinMaxGradient(gradient);
        // The ParticleSystemRenderer already exists because Unity adds it with every
        // ParticleSystem.
        Renderer renderer = fxObject.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        fxObject.SetActive(true);
        Pose();
        fx.Play();
        Debug.Log("[ROOT STAFF][DROP SPARKLES] world-only pickup effect started");
    }
}
