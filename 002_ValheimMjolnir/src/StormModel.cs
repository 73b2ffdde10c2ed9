/*
 * Loads a packed hammer mesh and per-group textures from embedded resources and builds five opaque
 * metallic or glowing materials from a host item's material. It then fits that model, or smaller
 * packed part meshes, onto existing item objects by measuring the host geometry. The mesh, its
 * materials, the part meshes, the icons and the projectile mesh are each built once and cached in
 * static fields, so later calls only attach renderers. The entry points set donorMaterial before
 * anything loads, because every surface is cloned from it. ChargeGlow then changes the shared
 * glowing materials on every instance at once.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

/* Restored supplied Stormbreaker mesh with five original material groups. */
internal static class StormModel {
    /// <summary>
    /// Material group names in submesh order. Each name also prefixes the group's texture
    /// resources, and the parallel arrays below use the same index.
    /// </summary>
    static readonly string[] stormNames = {
        "Blade_steel",
        "Hammer_steel_inlays",
        "Polished_silver",
        "Root_wood",
        "Pommel_engraving"
    };
    /// <summary>
    /// Per-group metallic values, from 0 to 1. StormSurface writes them both to shader floats and
    /// to a small mask texture.
    /// </summary>
    static readonly float[] stormMetal = { 0.64f, 0.62f, 0.84f, 0f, 0.65f };
    /// <summary>
    /// Per-group smoothness values, stored the same way as the metallic values but in the mask's
    /// alpha channel.
    /// </summary>
    static readonly float[] stormSmooth = { 0.62f, 0.65f, 0.88f, 0.40f, 0.66f };
    /// <summary>
    /// Groups 0, 1 and 4 load an emission texture. ChargeGlow brightens exactly these indices.
    /// </summary>
    static readonly bool[] stormGlow = { true, true, false, false, true };
    /// <summary>
    /// Shared source material, set by each entry point just before loading. Its shader is inherited
    /// by every surface created while it is set.
    /// </summary>
    static Material donorMaterial;
    /// <summary>
    /// Filled together with stormMats on the first BuildStorm call and reused by every later
    /// call.
    /// </summary>
    static Mesh stormMesh;
    static Material[] stormMats;
    static Mesh rootShotMesh;

    /// <summary>
    /// Drives the glow from t: 0 gives 1.25, which matches the build-time emission, and 1 gives
    /// 5.0. Every instance shares these materials, so all of them change together. Before the first
    /// load this does nothing.
    /// </summary>
    internal static void ChargeGlow(float t) {
        if (stormMats == null) return;
        foreach (int i in new[] { 0, 1, 4 }) {
            Material m = stormMats[i];
            if (m != null && m.HasProperty("_EmissionColor"))
                m.SetColor("_EmissionColor", Color.white * (1.25f + 3.75f * t));
        }
    }

    /// <summary>
    /// Reads a gzip resource holding two Int32 values (width and height) followed by width*height
    /// RGBA bytes with nothing after them. It returns a mipmapped sRGB texture that repeats when
    /// wrapped.
    /// </summary>
    static Texture2D StormTexture(string name) {
        using (Stream s = typeof(StormModel).Assembly.GetManifestResourceStream("Storm79." + name + ".rgba.gz")) {
            if (s == null) throw new InvalidDataException("Missing Stormcaller texture: " + name);
            using (GZipStream z = new GZipStream(s, CompressionMode.Decompress))
            using (BinaryReader r = new BinaryReader(z)) {
                int width = r.ReadInt32();
                int height = r.ReadInt32();
                // Sizes are limited to 1 through 4096 per side, so the checked products below
                // cannot overflow. Checked arithmetic still throws rather than wrapping.
                if (width < 1 || height < 1 || width > 4096 || height > 4096)
                    throw new InvalidDataException("Invalid Stormcaller texture dimensions: " + name);
                int pixels = checked(width * height);
                byte[] rgba = r.ReadBytes(checked(pixels * 4));
                // A short read, or any byte left over after the pixel data, rejects the resource.
                if (rgba.Length != pixels * 4 || z.ReadByte() != -1)
                    throw new InvalidDataException("Invalid Stormcaller texture length: " + name);
                Color32[] values = new Color32[pixels];
                for (int i = 0, o = 0; i < pixels; i++, o += 4)
                    values[i] = new Color32(rgba[o], rgba[o + 1], rgba[o + 2], rgba[o + 3]);
                Texture2D t = new Texture2D(width, height, TextureFormat.RGBA32, true, false);
                t.SetPixels32(values);
                // Applying with mip updates builds the mip chain that trilinear filtering samples.
                // Passing false keeps the CPU copy readable.
                t.Apply(true, false);
                t.name = "Stormcaller " + name;
                t.wrapMode = TextureWrapMode.Repeat;
                t.filterMode = FilterMode.Trilinear;
                t.anisoLevel = 4;
                return t;
            }
        }
    }

    /// <summary>
    /// Sets a float only when the shader has the property, so one routine serves shaders with
    /// different property sets.
    /// </summary>
    static void StormFloat(Material m, string name, float value) {
        if (m.HasProperty(name)) m.SetFloat(name, value);
    }

    /// <summary>
    /// Assigns the texture (null clears the slot) to every listed slot that exists and resets its
    /// tiling and offset. It returns whether any slot matched, which callers use to detect whether
    /// the shader supports a map type.
    /// </summary>
    static bool StormMap(Material m, Texture tex, params string[] names) {
        bool any = false;
        foreach (string n in names) {
            if (!m.HasProperty(n)) continue;
            m.SetTexture(n, tex);
            m.SetTextureScale(n, Vector2.one);
            m.SetTextureOffset(n, Vector2.zero);
            any = true;
        }
        return any;
    }

    /// <summary>
    /// Builds material group i by cloning donorMaterial, which inherits a shader the game can
    /// render. If that shader has neither main-texture slot, the clone is swapped for a Standard
    /// shader material.
    /// </summary>
    static Material StormSurface(int i) {
        Material m = new Material(donorMaterial);
        if (!m.HasProperty("_MainTex") && !m.HasProperty("_BaseMap")) {
            Shader standard = Shader.Find("Standard");
            if (standard == null || !standard.isSupported)
                throw new Exception("No compatible Stormcaller surface shader");
            // The unusable clone is destroyed before it is replaced, so it does not linger
            // unreferenced.
            UnityEngine.Object.Destroy(m);
            m = new Material(standard);
        }
        m.name = "Stormbreaker79 " + stormNames[i];
        StormMap(m, StormTexture(stormNames[i] + "_base"), "_MainTex", "_BaseMap");
        // Clears every inherited map slot first, so no host normal, mask or emission texture
        // bleeds into the new surface.
        StormMap(m, null, "_BumpMap", "_NormalMap", "_MetallicGlossMap", "_MaskMap", "_EmissiveTex", "_EmissionMap");
        // Turns off inherited feature and transparency keywords. Only the keywords re-enabled
        // below stay active.
        foreach (string k in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A", "_EMISSION",
            "_SPECULARHIGHLIGHTS_OFF", "_GLOSSYREFLECTIONS_OFF", "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON",
            "_SURFACE_TYPE_TRANSPARENT" })
            m.DisableKeyword(k);
        foreach (string k in new[] { "_Color", "_BaseColor" })
            if (m.HasProperty(k)) m.SetColor(k, Color.white);
        StormFloat(m, "_Metallic", stormMetal[i]);
        StormFloat(m, "_Glossiness", stormSmooth[i]);
        StormFloat(m, "_Smoothness", stormSmooth[i]);
        StormFloat(m, "_SpecularHighlights", 1f);
        StormFloat(m, "_GlossyReflections", 1f);
        // These values together force an opaque, depth-writing, back-face-culled surface whatever
        // blend mode the donor used.
        StormFloat(m, "_Mode", 0f);
        StormFloat(m, "_Surface", 0f);
        StormFloat(m, "_Blend", 0f);
        StormFloat(m, "_AlphaClip", 0f);
        StormFloat(m, "_SrcBlend", (float)BlendMode.One);
        StormFloat(m, "_DstBlend", (float)BlendMode.Zero);
        StormFloat(m, "_ZWrite", 1f);
        StormFloat(m, "_Cull", 2f);
        m.SetOverrideTag("RenderType", "Opaque");
        m.renderQueue = 2000;
        // A 2x2 linear mask with metal in RGB and smoothness in alpha. For group 0, 0.64*255
        // rounds to 163 and 0.62*255 rounds to 158.
        Texture2D scalar = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
        byte metal = (byte)Mathf.RoundToInt(stormMetal[i] * 255f);
        byte smooth = (byte)Mathf.RoundToInt(stormSmooth[i] * 255f);
        Color32 pixel = new Color32(metal, metal, metal, smooth);
        scalar.SetPixels32(new[] { pixel, pixel, pixel, pixel });
        scalar.Apply();
        // The mask keyword and its scale are enabled only when the shader actually has a mask
        // slot. Otherwise the plain float values written above still apply.
        if (StormMap(m, scalar, "_MetallicGlossMap", "_MaskMap")) {
            m.EnableKeyword("_METALLICGLOSSMAP");
            StormFloat(m, "_GlossMapScale", 1f);
            StormFloat(m, "_SmoothnessTextureChannel", 0f);
        }
        // Emission starts black, so the groups that do not glow stay unlit.
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
        if (stormGlow[i]) {
            Texture2D e = StormTexture(stormNames[i] + "_emission");
            // If the shader has no emission slot, the glow group is left with only its base
            // texture and a warning is logged.
            if (StormMap(m, e, "_EmissionMap", "_EmissiveTex")) {
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.white * 1.25f);
                m.EnableKeyword("_EMISSION");
            } else {
                Debug.LogWarning("79 shader has no emission map for " + stormNames[i] + "; colored albedo remains visible");
            }
        }
        return m;
    }

    /// <summary>
    /// On first use this parses the packed mesh and builds all five materials, then caches them.
    /// Every call adds a child renderer under parent that shares the cached mesh and materials.
    /// </summary>
    internal static void BuildStorm(Transform parent) {
        if (stormMesh == null || stormMats == null) {
            using (Stream s = typeof(StormModel).Assembly.GetManifestResourceStream("Stormbreaker79.bin")) {
                if (s == null) throw new InvalidDataException("Missing Stormbreaker79.bin");
                using (BinaryReader r = new BinaryReader(s)) {
                    // The resource must start with this fixed Int32 tag. It is followed by the
                    // vertex count, the group count and then one record of eight floats per
                    // vertex: position, normal and UV.
                    if (r.ReadInt32() != 0x53423739) throw new InvalidDataException("Invalid Stormbreaker79 header");
                    int vc = r.ReadInt32(), mats = r.ReadInt32();
                    // The group count must equal the five material names, so submesh i always
                    // pairs with material i.
                    if (vc < 3 || vc > 200000 || mats != stormNames.Length)
                        throw new InvalidDataException("Invalid Stormbreaker79 counts");
                    Vector3[] verts = new Vector3[vc], normals = new Vector3[vc]; Vector2[] uv = new Vector2[vc];
                    for (int i = 0; i < vc; i++) {
                        verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    }
                    Mesh mesh = new Mesh();
                    mesh.name = "Stormcaller textured 79";
                    // More than 65535 vertices cannot be addressed with 16-bit indices, so the
                    // index format is widened before the triangles are set.
                    if (vc > 65535) mesh.indexFormat = IndexFormat.UInt32;
                    mesh.vertices = verts;
                    mesh.normals = normals;
                    mesh.uv = uv;
                    mesh.subMeshCount = mats;
                    // Each group holds an Int32 count that is a positive multiple of three,
                    // followed by that many indices. Every index must refer to an existing vertex.
                    for (int i = 0; i < mats; i++) {
                        int count = r.ReadInt32();
                        if (count < 3 || count % 3 != 0 || count > 600000)
                            throw new InvalidDataException("Invalid Stormbreaker79 indices");
                        int[] indices = new int[count];
                        for (int j = 0; j < count; j++) {
                            indices[j] = r.ReadInt32();
                            if (indices[j] < 0 || indices[j] >= vc)
                                throw new InvalidDataException("Stormbreaker79 index out of range");
                        }
                        mesh.SetTriangles(indices, i);
                    }
                    mesh.RecalculateBounds();
                    // Tangents are recalculated after the triangles and UVs exist. Normal-mapped
                    // shaders need them.
                    mesh.RecalculateTangents();
                    Material[] ms = new Material[stormNames.Length];
                    for (int i = 0; i < ms.Length; i++) ms[i] = StormSurface(i);
                    // The caches are written only after every material is built, so an exception
                    // leaves them null and the next call tries the whole load again.
                    stormMesh = mesh;
                    stormMats = ms;
                    UnityEngine.Debug.Log("79 textured Stormcaller loaded: " + mesh.vertexCount + " vertices, 5 materials, shader " + ms[0].shader.name);
                }
            }
        }
        GameObject visual = new GameObject("Battle axe blade");
        visual.layer = parent.gameObject.layer;
        visual.transform.SetParent(parent, false);
        MeshFilter visualFilter = visual.AddComponent<MeshFilter>();
        visualFilter.sharedMesh = stormMesh;
        visual.AddComponent<MeshRenderer>().sharedMaterials = stormMats;
        try {
            // The crown preparation runs on the new filter. A failure there is logged and does not
            // stop the visual from being built.
            StormCrownVisual.Ensure(visualFilter);
        } catch (Exception e) {
            Debug.LogWarning("[CROWN][MESH] preparation failed: " + e);
        }
    }

    /// <summary>
    /// Toggles the replacement visual on a host mesh. When storm is false it hides the child and
    /// shows the host renderer again. When storm is true it creates the child once, fitted to the
    /// host's mesh bounds, and hides the host renderer.
    /// </summary>
    internal static void Apply(MeshFilter f, bool storm) {
        Transform child = f.transform.Find("Stormbreaker79Visual");
        Renderer r = f.GetComponent<Renderer>();
        if (r == null) return;
        if (!storm) {
            if (child != null) { child.gameObject.SetActive(false); r.enabled = true; }
            return;
        }
        if (child == null) {
            // The host's own material becomes the clone source. With none, the method returns
            // without building anything.
            donorMaterial = r.sharedMaterial;
            if (donorMaterial == null) return;
            GameObject go = new GameObject("Stormbreaker79Visual");
            go.transform.SetParent(f.transform, false);
            BuildStorm(go.transform);
            child = go.transform;
            Bounds src = f.sharedMesh.bounds;
            Bounds model = stormMesh.bounds;
            // Picks the longest bounds axis: x is 0, y is 1 and z is 2, and the later axis wins
            // ties.
            int axis = src.size.x > src.size.y ? (src.size.x > src.size.z ? 0 : 2) : (src.size.y > src.size.z ? 1 : 2);
            Vector3 up = axis == 0 ? Vector3.right : (axis == 1 ? Vector3.up : Vector3.forward);
            Vector3[] verts = f.sharedMesh.vertices;
            float center = src.center[axis];
            float positiveWidth = 0, negativeWidth = 0;
            foreach (Vector3 v in verts) {
                // The squared distance from the centre minus the squared offset along the axis
                // gives the squared distance perpendicular to the axis. The larger maximum marks
                // the wider end.
                float width = (v - src.center).sqrMagnitude - Mathf.Pow(v[axis] - center, 2);
                if (v[axis] > center) positiveWidth = Mathf.Max(positiveWidth, width);
                else negativeWidth = Mathf.Max(negativeWidth, width);
            }
            // The model's +Y is pointed toward the wider end of the host.
            if (negativeWidth > positiveWidth) up = -up;
            child.localRotation = Quaternion.FromToRotation(Vector3.up, up);
            // Dividing by the world length of the host's up axis makes the model's height come out
            // at 1.75 world units whatever the host's scale. The 0.01 floor prevents division by
            // zero.
            float scale = 1.75f / Mathf.Max(0.01f, model.size.y * f.transform.TransformVector(up).magnitude);
            child.localScale = Vector3.one * scale;
            // Offsets the position so the rotated and scaled model centre lands on the host bounds
            // centre. For example, a model centre of (0, 0.5, 0) at scale 2 with no rotation moves
            // the child down by 1.
            child.localPosition = src.center - child.localRotation * (model.center * scale);
        }
        child.gameObject.SetActive(true);
        r.enabled = false;
        // Children whose names start with this prefix are hidden so they do not show through the
        // new model.
        foreach (Transform t in f.transform)
            if (t.name.StartsWith("ReforgedRune74_")) t.gameObject.SetActive(false);
    }

    static void CopyPose(Transform target, Transform source) {
        target.localPosition = source.localPosition;
        target.localRotation = source.localRotation;
        target.localScale = source.localScale;
    }

    /// <summary>
    /// Makes the target's marker match the source's: it creates the marker if missing and copies
    /// its local pose. If the source has no such marker, the target's marker is removed
    /// immediately.
    /// </summary>
    static void CopyMarker(Transform target, Transform source, string name) {
        Transform s = source.Find(name);
        Transform t = target.Find(name);
        if (s == null) {
            if (t != null) UnityEngine.Object.DestroyImmediate(t.gameObject);
            return;
        }
        if (t == null) {
            GameObject go = new GameObject(name);
            t = go.transform;
            t.SetParent(target, false);
        }
        CopyPose(t, s);
    }

    /// <summary>
    /// Unit vector along axis n, where n is 0, 1 or 2.
    /// </summary>
    static Vector3 Axis(int n) { Vector3 v = Vector3.zero; v[n] = 1; return v; }

    /// <summary>
    /// Spread along the width axis of the points at or beyond cutoff, on the high or low side of
    /// the length axis. It returns 0 when no point falls in that slice.
    /// </summary>
    static float EndWidth(List<Vector3> points, int axis, int width, float cutoff, bool high) {
        Vector3[] vertices = points.Where(v => high ? v[axis] >= cutoff : v[axis] <= cutoff).ToArray();
        return vertices.Length > 0 ? vertices.Max(v => v[width]) - vertices.Min(v => v[width]) : 0f;
    }

    /* Native geometry-driven Battleaxe attach basis with one unified scale. */
    internal static void BuildNativeStorm(GameObject clone, GameObject donor) {
        // Fits the hammer into a cloned item's attachment by measuring the host's geometry in that
        // attachment's local space.
        Transform cloneAttach = clone.transform.Find("attach") ?? clone.transform.Find("attach_skin");
        Transform donorAttach = donor.transform.Find("attach") ?? donor.transform.Find("attach_skin");
        if (cloneAttach == null || donorAttach == null) throw new Exception("Missing greataxe attach hierarchy");
        List<Vector3> estimate = new List<Vector3>();
        foreach (MeshFilter filter in donorAttach.GetComponentsInChildren<MeshFilter>(true)) {
            if (filter.sharedMesh == null) continue;
            try {
                // Reading vertices throws on meshes that are not readable. In that case the eight
                // bounds corners stand in for the vertices.
                foreach (Vector3 vertex in filter.sharedMesh.vertices)
                    estimate.Add(donorAttach.InverseTransformPoint(filter.transform.TransformPoint(vertex)));
            } catch {
                Bounds b = filter.sharedMesh.bounds;
                for (int i = -1; i <= 1; i += 2) for (int j = -1; j <= 1; j += 2) for (int k = -1; k <= 1; k += 2)
                    estimate.Add(donorAttach.InverseTransformPoint(filter.transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(i, j, k)))));
            }
        }
        // Fewer than eight points means no mesh gave even one set of bounds corners.
        if (estimate.Count < 8) throw new Exception("No measurable Battleaxe geometry");
        Vector3 lo = estimate[0], hi = estimate[0];
        foreach (Vector3 v in estimate) {
            lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v);
        }
        Vector3 span = hi - lo;
        // Sorts the axes by extent: the longest becomes the length axis, then width, then depth.
        int[] order = new[] { 0, 1, 2 }.OrderByDescending(k => span[k]).ToArray();
        int length = order[0], width = order[1], depth = order[2];
        float L = span[length];
        if (L < 0.001f) throw new Exception("Invalid Battleaxe length");
        /* Measure both ends before choosing the head direction: the wider end holds the head. */
        bool headPositive = EndWidth(estimate, length, width, hi[length] - 0.30f * L, true)
                         >= EndWidth(estimate, length, width, lo[length] + 0.30f * L, false);
        Vector3 headAxis = Axis(length) * (headPositive ? 1 : -1);
        Vector3 faceAxis = Axis(depth);
        // Points in the 45% of the length away from the head. Their averaged width and depth
        // coordinates centre the model on the handle rather than on the asymmetric head.
        Vector3[] butt = estimate.Where(v => headPositive ? v[length] < lo[length] + 0.45f * L : v[length] > hi[length] - 0.45f * L).ToArray();
        Vector3 center = (lo + hi) * 0.5f;
        if (butt.Length > 0) {
            center[width] = butt.Average(v => v[width]);
            center[depth] = butt.Average(v => v[depth]);
        }
        /* Measured STL: 2.119013 native-normalized length units from the last handle vertex
           to the blade tip. */
        float scale = L / 2.119013f, thicknessScale = scale;
        // Moves the centre back from the head tip by 0.29490018 per scale unit. With L = 2.119013
        // the scale is 1, so a tip at 1.5 puts the centre at about 1.205.
        center[length] = (headPositive ? hi[length] : lo[length]) - (headPositive ? 1 : -1) * 0.29490018f * scale;
        CopyPose(cloneAttach, donorAttach);
        /* Copy the host's socket markers for equipping and back stowage. */
        CopyMarker(clone.transform, donor.transform, "equipoffset");
        CopyMarker(clone.transform, donor.transform, "backAttach");
        CopyMarker(cloneAttach, donorAttach, "backAttach");
        // Removes the clone's own mesh and renderer with that name, keeping its material as the
        // clone source. DestroyImmediate makes them disappear before the visual is built, not at
        // the end of the frame.
        foreach (MeshFilter filter in clone.GetComponentsInChildren<MeshFilter>(true)) {
            if (filter.sharedMesh == null || filter.sharedMesh.name != "Jalledex_Mjolnir_Mesh" && filter.sharedMesh.name != "Jalledex_Mjolnir_Ornate_Mesh") continue;
            Renderer renderer = filter.GetComponent<Renderer>();
            if (renderer != null) { donorMaterial = renderer.sharedMaterial; UnityEngine.Object.DestroyImmediate(renderer); }
            UnityEngine.Object.DestroyImmediate(filter);
        }
        Transform visual = new GameObject("StormVisual78D").transform;
        visual.SetParent(cloneAttach, false);
        visual.localPosition = center;
        // Aligns the model's forward with the depth axis and its up with the head direction. These
        // axes are distinct unit axes, so they are perpendicular.
        visual.localRotation = Quaternion.LookRotation(faceAxis, headAxis);
        visual.localScale = new Vector3(thicknessScale, scale, thicknessScale);
        BuildStorm(visual);
    }

    /* Custom reforge silhouettes. Native supplied axe geometry, normals and material
       groups are preserved; no procedural mesh substitution. */
    static readonly Dictionary<string, PartMesh> partMeshes = new Dictionary<string, PartMesh>();
    static readonly Dictionary<string, Sprite> partIcons = new Dictionary<string, Sprite>();
    static readonly Material[] reforgeMats = new Material[5];

    /// <summary>
    /// A cached part mesh together with its material for each submesh.
    /// </summary>
    sealed class PartMesh { internal Mesh Mesh; internal Material[] Materials; }

    /// <summary>
    /// Returns a cached part or parses its resource. The format is like the hammer's, but each
    /// group also stores the index of the shared material it uses.
    /// </summary>
    static PartMesh LoadPart(string name) {
        PartMesh cached;
        if (partMeshes.TryGetValue(name, out cached)) return cached;
        // If the shared materials are not built yet, a throwaway inactive object forces the full
        // hammer load. This requires donorMaterial to be set, and the object is destroyed even if
        // loading fails.
        if (stormMats == null) {
            /* Build the five shared surface materials first. */
            GameObject source = new GameObject("Storm material source");
            source.SetActive(false);
            try { BuildStorm(source.transform); }
            finally { UnityEngine.Object.Destroy(source); }
        }
        using (Stream s = typeof(StormModel).Assembly.GetManifestResourceStream("Storm79." + name + ".bin")) {
            if (s == null) throw new InvalidDataException("Missing part mesh " + name);
            using (BinaryReader r = new BinaryReader(s)) {
                if (r.ReadInt32() != 0x534D4231) throw new InvalidDataException("Invalid part mesh header");
                int vc = r.ReadInt32(), mats = r.ReadInt32();
                // Parts may have from one to five groups, because each group refers to one of the
                // five shared materials.
                if (vc < 3 || vc > 200000 || mats < 1 || mats > 5) throw new InvalidDataException("Invalid part mesh counts");
                Vector3[] verts = new Vector3[vc], normals = new Vector3[vc]; Vector2[] uv = new Vector2[vc];
                for (int i = 0; i < vc; i++) {
                    verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                }
                Mesh mesh = new Mesh(); mesh.name = name + " supplied STL";
                if (vc > 65535) mesh.indexFormat = IndexFormat.UInt32;
                mesh.vertices = verts; mesh.normals = normals; mesh.uv = uv; mesh.subMeshCount = mats;
                Material[] ms = new Material[mats];
                for (int i = 0; i < mats; i++) {
                    int m = r.ReadInt32(), count = r.ReadInt32();
                    // The material index must select one of the loaded shared materials. The
                    // triangle rules match the hammer's.
                    if (m < 0 || m >= stormMats.Length || count < 3 || count % 3 != 0 || count > 600000)
                        throw new InvalidDataException("Invalid part material or triangle count");
                    int[] indices = new int[count];
                    for (int j = 0; j < count; j++) {
                        indices[j] = r.ReadInt32();
                        if (indices[j] < 0 || indices[j] >= vc) throw new InvalidDataException("Part triangle index out of range");
                    }
                    mesh.SetTriangles(indices, i);
                    /* Reforge pieces get their own plain surfaces instead of the hammer's materials. */
                    ms[i] = name == "ReforgeMold" || name == "ReforgeCast" ? ReforgeMaterial(m) : stormMats[m];
                }
                mesh.RecalculateBounds(); mesh.RecalculateTangents();
                PartMesh part = new PartMesh { Mesh = mesh, Materials = ms };
                // Only a fully validated part is cached, so a failed load is retried on the next
                // request.
                partMeshes[name] = part;
                Debug.Log("Stormcaller supplied STL loaded: " + name + ", vertices=" + vc + ", material groups=" + mats);
                return part;
            }
        }
    }

    /// <summary>
    /// Builds, or returns from the per-group cache, a flat colored surface for a reforge group.
    /// Group 3 is blue, slightly smoother and emissive, and every other group is matte and
    /// non-metallic.
    /// </summary>
    static Material ReforgeMaterial(int i) {
        if (reforgeMats[i] != null) return reforgeMats[i];
        /* Clone a loaded material so the shader is always renderable. */
        Material source = (stormMats != null ? stormMats[2] : null);
        if (source == null || source.shader == null) source = donorMaterial;
        if (source == null || source.shader == null) throw new InvalidOperationException("No loaded reforge donor material");
        Material m = new Material(source);
        m.name = "Stormcaller reforge surface " + i;
        Color32[] colors = {
            new Color32(42, 55, 59, 255),
            new Color32(12, 24, 29, 255),
            new Color32(96, 78, 43, 255),
            new Color32(18, 135, 225, 255),
            new Color32(53, 65, 68, 255)
        };
        // A white main texture lets the color tint alone decide how the surface looks.
        StormMap(m, Texture2D.whiteTexture, "_MainTex", "_BaseMap");
        StormMap(m, null, "_BumpMap", "_NormalMap", "_MetallicGlossMap", "_MaskMap", "_EmissiveTex", "_EmissionMap");
        foreach (string k in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_EMISSION", "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON", "_SURFACE_TYPE_TRANSPARENT" })
            m.DisableKeyword(k);
        foreach (string k in new[] { "_Color", "_BaseColor" }) if (m.HasProperty(k)) m.SetColor(k, colors[i]);
        StormFloat(m, "_Metallic", 0f); StormFloat(m, "_Glossiness", i == 3 ? 0.25f : 0.08f); StormFloat(m, "_Smoothness", i == 3 ? 0.25f : 0.08f);
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
        // Emission is added only when the shader supports it. The white map makes the whole
        // surface emit the fixed blue color.
        if (i == 3 && m.HasProperty("_EmissionColor")) {
            StormMap(m, Texture2D.whiteTexture, "_EmissionMap", "_EmissiveTex");
            m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(0.035f, 0.38f, 0.75f));
        }
        Debug.Log("[REFORGE][MATERIAL] group=" + i + " cloned=" + source.name + " shader=" + m.shader.name);
        return reforgeMats[i] = m;
    }

    /// <summary>
    /// Replaces a cloned item's looks with a part mesh. It hides every existing renderer, places
    /// the part at the first rendered mesh's bounds centre, swaps the physics colliders for a box
    /// and sets the inventory icon.
    /// </summary>
    internal static void BuildReforgePart(GameObject clone, string name) {
        MeshFilter donor = clone.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null);
        if (donor == null) throw new InvalidOperationException("Reforge donor mesh missing");
        // Must be set before LoadPart, which may need it to build the shared materials.
        donorMaterial = donor.GetComponent<MeshRenderer>().sharedMaterial;
        PartMesh part = LoadPart(name);
        Transform attach = clone.transform.Find("attach") ?? clone.transform.Find("attach_skin") ?? clone.transform;
        Transform donorAttach = attach;
        Vector3 donorLocal = donorAttach.InverseTransformPoint(donor.transform.TransformPoint(donor.sharedMesh.bounds.center));
        // This runs before the new model exists, so only the original renderers are hidden.
        foreach (MeshRenderer mr in clone.GetComponentsInChildren<MeshRenderer>(true)) mr.enabled = false;
        GameObject model = new GameObject(name + " custom silhouette");
        model.transform.SetParent(attach, false);
        model.transform.localPosition = donorLocal;
        if (name == "ReforgeMold") {
            int itemLayer = LayerMask.NameToLayer("item");
            model.layer = itemLayer >= 0 ? itemLayer : clone.layer;
        }
        // Gives the model the clone root's world rotation, whatever the attachment is rotated by.
        model.transform.localRotation = Quaternion.Inverse(attach.rotation) * clone.transform.rotation;
        // Divides by the attachment's world x scale, so the part appears at 0.72 of its mesh size
        // in world units.
        model.transform.localScale = Vector3.one * (0.72f / Mathf.Max(0.001f, attach.TransformVector(Vector3.right).magnitude));
        model.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
        model.AddComponent<MeshRenderer>().sharedMaterials = part.Materials;
        // Only solid colliders are turned off. Trigger colliders keep working.
        foreach (Collider c in clone.GetComponentsInChildren<Collider>(true)) if (!c.isTrigger) c.enabled = false;
        BoxCollider box = model.AddComponent<BoxCollider>();
        // The box lies in the model's local space, so it follows the model's scale and rotation.
        box.center = part.Mesh.bounds.center; box.size = part.Mesh.bounds.size;
        Rigidbody body = clone.GetComponent<Rigidbody>();
        // The collider set changed, so the mass properties are recalculated from the new box.
        if (body != null) { body.ResetCenterOfMass(); body.ResetInertiaTensor(); }
        clone.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { PartIcon(name) };
        Debug.Log("[REFORGE][MODEL] " + name + " custom axe-head silhouette, vertices=" + part.Mesh.vertexCount);
    }

    /// <summary>
    /// Loads a 128x128 raw RGBA icon, which is not compressed, and caches the sprite. The null
    /// check also rebuilds a cached sprite that Unity has destroyed.
    /// </summary>
    internal static Sprite PartIcon(string name) {
        Sprite s;
        if (partIcons.TryGetValue(name, out s) && s != null) return s;
        using (Stream st = typeof(StormModel).Assembly.GetManifestResourceStream("Storm79." + name + "Icon.rgba")) {
            if (st == null) throw new InvalidDataException("Missing part icon " + name);
            using (BinaryReader r = new BinaryReader(st)) {
                byte[] data = r.ReadBytes(128 * 128 * 4);
                if (data.Length != 128 * 128 * 4) throw new InvalidDataException("Invalid part icon length");
                Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                tex.LoadRawTextureData(data); tex.Apply();
                tex.name = "Stormcaller 0.4.1K " + name + " icon";
                // The pivot sits at the centre of the full texture.
                s = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
                s.name = tex.name; return partIcons[name] = s;
            }
        }
    }

    /// <summary>
    /// Adds a tapered wood spike renderer to g. The shared materials must already be loaded,
    /// because group 3 supplies the wood.
    /// </summary>
    internal static void BuildRootSplinter(GameObject g) {
        if (stormMats == null || stormMats[3] == null) throw new InvalidOperationException("Wood material unavailable");
        Material wood = stormMats[3];
        if (wood.shader == null || !wood.shader.isSupported) throw new InvalidOperationException("Wood shader unavailable");
        if (rootShotMesh == null) {
            // Six rings from bottom to top. The radius swells in the middle and narrows to almost
            // nothing at the top, forming a point.
            float[] heights = { -0.33f, -0.24f, -0.08f, 0.10f, 0.25f, 0.34f };
            float[] radii = { 0.012f, 0.034f, 0.041f, 0.032f, 0.018f, 0.001f };
            List<Vector3> vertices = new List<Vector3>(); List<Vector2> uvs = new List<Vector2>(); List<int> tris = new List<int>();
            for (int ring = 0; ring < heights.Length; ring++) {
                // Ten vertices per ring: segment 9 repeats segment 0's angle so the U coordinate
                // can run from 0 to 1 without wrapping. The radius wobbles three times around the
                // ring, and the ring centre sways with height.
                for (int seg = 0; seg <= 9; seg++) {
                    float a = seg * Mathf.PI * 2f / 9f, rr = radii[ring] * (1f + .16f * Mathf.Sin(a * 3f + ring));
                    vertices.Add(new Vector3(Mathf.Cos(a) * rr + Mathf.Sin(ring * 1.5f) * .014f, heights[ring], Mathf.Sin(a) * rr + Mathf.Sin(ring * .8f) * .013f));
                    uvs.Add(new Vector2(seg / 9f, ring / (float)(heights.Length - 1)));
                }
            }
            for (int ring = 0; ring < heights.Length - 1; ring++) for (int seg = 0; seg < 9; seg++) {
                // Ring r starts at vertex r*10, so b is the same segment on the next ring up. Each
                // quad becomes two triangles.
                int a = ring * 10 + seg, b = a + 10;
                tris.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
            }
            int bottom = vertices.Count; vertices.Add(new Vector3(0, heights[0], 0)); uvs.Add(new Vector2(.5f, 0));
            // The top cap's centre uses ring 5's sway offset, so it lines up with the tip ring.
            // Ring 5 occupies vertices 50 to 59.
            int top = vertices.Count; vertices.Add(new Vector3(Mathf.Sin(5 * 1.5f) * .014f, heights[5], Mathf.Sin(5 * .8f) * .013f)); uvs.Add(new Vector2(.5f, 1));
            // Bottom fans use ring 0 vertices and top fans use ring 5 vertices, with the winding
            // reversed between the two caps.
            for (int seg = 0; seg < 9; seg++) { int v = 50 + seg; tris.AddRange(new[] { bottom, seg, seg + 1, top, v + 1, v }); }
            rootShotMesh = new Mesh { name = "Root Staff tapered root projectile" };
            rootShotMesh.SetVertices(vertices); rootShotMesh.SetUVs(0, uvs); rootShotMesh.SetTriangles(tris, 0);
            // Normals are recalculated rather than supplied, which shades the seam and cap
            // vertices separately.
            rootShotMesh.RecalculateNormals(); rootShotMesh.RecalculateBounds(); rootShotMesh.RecalculateTangents();
        }
        g.AddComponent<MeshFilter>().sharedMesh = rootShotMesh;
        g.AddComponent<MeshRenderer>().sharedMaterial = wood;
    }

    /// <summary>
    /// Builds one projectile from twelve splinters. The fixed seed gives every projectile the same
    /// arrangement.
    /// </summary>
    internal static void BuildRootShot(GameObject g) {
        /* Twelve interwoven tapered bodies at seeded random angles. */
        System.Random random = new System.Random(295);
        for (int i = 0; i < 12; i++) {
            GameObject bridge = new GameObject("Interwoven root");
            bridge.transform.SetParent(g.transform, false);
            float a = (float)(random.NextDouble() * Math.PI * 2), b = (float)(random.NextDouble() * Math.PI * 2);
            // The two random angles set the x and y rotation. The z rotation steps by 137.5
            // degrees per splinter.
            bridge.transform.localRotation = Quaternion.Euler(a * Mathf.Rad2Deg, b * Mathf.Rad2Deg, i * 137.5f);
            // Each splinter is pushed up to 0.075 out from the centre, using the same two angles.
            bridge.transform.localPosition = new Vector3(Mathf.Sin(a) * .075f, Mathf.Cos(b) * .075f, Mathf.Sin(b) * .075f);
            bridge.transform.localScale = new Vector3(1.35f, .43f, 1.35f);
            BuildRootSplinter(bridge);
        }
    }

    /// <summary>
    /// Replaces a club's looks with the Groot part. It orients and places the part with the same
    /// widest-end test as Apply, but scales it to the donor's own length, not to a fixed size.
    /// </summary>
    internal static void BuildGroot(GameObject clone) {
        Transform attach = clone.transform.Find("attach") ?? clone.transform.Find("attach_skin");
        if (attach == null) throw new Exception("Club attachment not located");
        MeshFilter donor = attach.GetComponentsInChildren<MeshFilter>(true)
            .FirstOrDefault(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null);
        if (donor == null) throw new Exception("Club mesh not located");
        MeshRenderer donorRenderer = donor.GetComponent<MeshRenderer>();
        // Must be set before LoadPart, which may need it to build the shared materials.
        donorMaterial = donorRenderer.sharedMaterial;
        if (donorMaterial == null) throw new Exception("Club material missing");
        PartMesh part = LoadPart("Groot");
        Bounds src = donor.sharedMesh.bounds, model = part.Mesh.bounds;
        int axis = src.size.x > src.size.y ? (src.size.x > src.size.z ? 0 : 2) : (src.size.y > src.size.z ? 1 : 2);
        Vector3 up = Axis(axis);
        Vector3[] verts = donor.sharedMesh.vertices;
        float center = src.center[axis], positiveWidth = 0, negativeWidth = 0;
        foreach (Vector3 v in verts) {
            float width = (v - src.center).sqrMagnitude - Mathf.Pow(v[axis] - center, 2);
            if (v[axis] > center) positiveWidth = Mathf.Max(positiveWidth, width);
            else negativeWidth = Mathf.Max(negativeWidth, width);
        }
        if (negativeWidth > positiveWidth) up = -up;
        GameObject visual = new GameObject("Root Staff supplied roots");
        visual.transform.SetParent(donor.transform, false);
        visual.transform.localRotation = Quaternion.FromToRotation(Vector3.up, up);
        // Matches the model's height to the donor's longest extent. A donor 1.2 long and a model
        // 0.6 tall give a scale of 2.
        float scale = src.size[axis] / Mathf.Max(0.01f, model.size.y);
        visual.transform.localScale = Vector3.one * scale;
        visual.transform.localPosition = src.center - visual.transform.localRotation * (model.center * scale);
        visual.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
        // Each material is copied so the green emission override does not change the shared
        // materials used by other items.
        Material[] materials = part.Materials.Select(m => {
            Material copy = new Material(m);
            if (copy.HasProperty("_EmissionColor")) {
                copy.EnableKeyword("_EMISSION");
                // Clearing the emission map makes the whole surface glow evenly in the forest
                // color.
                copy.SetTexture("_EmissionMap", null);
                copy.SetColor("_EmissionColor", GrootGreenGlow.ForestEmission);
            }
            return copy;
        }).ToArray();
        visual.AddComponent<MeshRenderer>().sharedMaterials = materials;
        donorRenderer.enabled = false;
        GrootGreenGlow.ToneDown(clone, visual.transform, out _, out _);
        attach.gameObject.AddComponent<GrootGreenGlow>();
        clone.AddComponent<GrootGroundSparkles>();
        foreach (Collider c in clone.GetComponentsInChildren<Collider>(true)) if (!c.isTrigger) c.enabled = false;
        BoxCollider box = visual.AddComponent<BoxCollider>();
        box.center = model.center;
        // The box matches the mesh bounds, but its x and z sizes never go below 0.04, so a thin
        // mesh still gets a solid collider.
        box.size = new Vector3(Mathf.Max(0.04f, model.size.x), model.size.y, Mathf.Max(0.04f, model.size.z));
        Rigidbody body = clone.GetComponent<Rigidbody>();
        if (body != null) { body.ResetCenterOfMass(); body.ResetInertiaTensor(); }
        clone.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { PartIcon("Groot") };
    }

    /// <summary>
    /// Adds an anchor named attach_cook to the prefab, with the axe head lying flat on it, and
    /// returns the anchor.
    /// </summary>
    internal static GameObject BuildFoundryHeadDisplay(Transform prefab) {
        /* Reuse the reforge axe head, laid flat on the display anchor. */
        PartMesh part = LoadPart("AxeHead");
        Bounds bounds = part.Mesh.bounds;
        GameObject anchor = new GameObject("attach_cook");
        anchor.transform.SetParent(prefab, false);
        try {
            GameObject display = new GameObject("StormbreakerFoundryHeadDisplay");
            display.transform.SetParent(anchor.transform, false);
            // A 90 degree turn about x makes the mesh's z extent vertical.
            Quaternion lie = Quaternion.Euler(90f, 0f, 0f);
            display.transform.localRotation = lie;
            display.transform.localScale = Vector3.one * 0.7f;
            // Lifts the head by half its scaled thickness plus 0.015 so it rests above the anchor,
            // then subtracts the rotated, scaled mesh centre so the mesh is centred on the anchor.
            // A thickness of 0.1 gives a lift of 0.05.
            display.transform.localPosition = Vector3.up * (bounds.size.z * 0.7f * 0.5f + 0.015f)
                                              - lie * (bounds.center * 0.7f);
            display.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
            Renderer renderer = display.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = part.Materials;
            renderer.enabled = true;
            return anchor;
        } catch {
            // A failure removes the anchor, so the prefab is not left with an empty one, and the
            // exception is passed on.
            UnityEngine.Object.DestroyImmediate(anchor);
            throw;
        }
    }

    /// <summary>
    /// Works like BuildReforgePart for the AxeHead part at a world size of 0.7. It sets neither the
    /// layer nor the reforge colors, because the axe head uses the shared materials.
    /// </summary>
    internal static void BuildAxeHead(GameObject clone) {
        /* Prefer the ordinary attachment before the skin attachment. */
        Transform attach = clone.transform.Find("attach") ?? clone.transform.Find("attach_skin") ?? clone.transform;
        MeshFilter donor = clone.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null);
        if (donor == null) throw new Exception("Material donor mesh not located");
        donorMaterial = donor.GetComponent<MeshRenderer>().sharedMaterial;
        PartMesh part = LoadPart("AxeHead");
        Transform donorAttach = attach;
        /* Place the supplied model at the donor mesh's bounds centre in the attachment's space. */
        Vector3 donorLocal = donorAttach.InverseTransformPoint(donor.transform.TransformPoint(donor.sharedMesh.bounds.center));
        foreach (MeshRenderer mr in clone.GetComponentsInChildren<MeshRenderer>(true)) mr.enabled = false;
        GameObject model = new GameObject("Stormcaller supplied axe head");
        model.transform.SetParent(attach, false);
        model.transform.localPosition = donorLocal;
        // The trailing rotation is the identity, so the model takes the clone root's world
        // rotation.
        model.transform.localRotation = Quaternion.Inverse(attach.rotation) * clone.transform.rotation * Quaternion.Euler(0f, 0f, 0f);
        // Divides by the attachment's world x scale, so the part appears at 0.7 of its mesh size
        // in world units.
        model.transform.localScale = Vector3.one * (0.7f / Mathf.Max(0.001f, attach.TransformVector(Vector3.right).magnitude));
        model.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
        model.AddComponent<MeshRenderer>().sharedMaterials = part.Materials;
        foreach (Collider c in clone.GetComponentsInChildren<Collider>(true)) if (!c.isTrigger) c.enabled = false;
        BoxCollider box = model.AddComponent<BoxCollider>();
        // The box lies in the model's local space and matches the part mesh bounds.
        box.center = part.Mesh.bounds.center; box.size = part.Mesh.bounds.size;
        Rigidbody body = clone.GetComponent<Rigidbody>();
        if (body != null) { body.ResetCenterOfMass(); body.ResetInertiaTensor(); }
        clone.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { PartIcon("AxeHead") };
    }
}
