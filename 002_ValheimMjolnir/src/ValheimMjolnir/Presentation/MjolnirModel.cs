/*
 * Swaps the visible meshes of a hammer object tree for an embedded Mjolnir mesh. Apply first calls
 * Load, which parses the selected model's mesh and textures once per selection and caches the
 * outcome, including failure, in the static Assets dictionary. It then visits each renderer that
 * draws a mesh: Fit rotates and scales the source so its haft and head match the donor's, and
 * moves the grip onto the hand's attach point. BuildMaterial runs once, from the first donor
 * renderer's material, and every swapped renderer shares that material. Skinned renderers are
 * replaced by static MeshFilter/MeshRenderer pairs, and any loading failure leaves the donor
 * visual in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimMjolnir.Configuration;

namespace ValheimMjolnir.Presentation
{
    /// <summary>
    /// Replaces the hammer's donor meshes with the Mjolnir mesh, fitted to each
    /// donor's extent and grip. The material is a copy of the donor's material,
    /// with the Mjolnir textures placed in its texture slots.
    /// </summary>
    internal static class MjolnirModel
    {
        /// <summary>
        /// Scale trim applied after matching the Mjolnir's long axis to the donor's.
        /// </summary>
        private const float FittedScaleTrim = 1.536f;

        /// <summary>
        /// Where the grip sits along the haft, counted from the tail up to the head.
        /// </summary>
        private const float GripFromTail = 0.35f;

        /// <summary>
        /// Cache of loaded assets keyed by model selection. Load creates an entry on first use, and
        /// the entry keeps its outcome for the life of the process, so a failed load is not
        /// retried.
        /// </summary>
        private static readonly Dictionary<MjolnirModelSelection, LoadedAssets> Assets =
            new Dictionary<MjolnirModelSelection, LoadedAssets>();

        /// <summary>
        /// Per-selection load state. The textures may be null even after a successful load, because
        /// only a missing or empty mesh, or an exception, counts as failure.
        /// </summary>
        private sealed class LoadedAssets
        {
            internal Mesh SourceMesh;
            internal Texture2D Albedo;
            internal Texture2D Normal;
            internal Texture2D Mask;
            /// <summary>
            /// Set before any loading starts, so every later call returns the cached outcome
            /// instead of parsing again.
            /// </summary>
            internal bool LoadAttempted;
            /// <summary>
            /// Set on a missing mesh resource, a mesh with no faces, or an exception. A texture
            /// that fails to load does not set it.
            /// </summary>
            internal bool LoadFailed;
        }

        /// <summary>
        /// Applies the Mjolnir to a finished hammer object tree: for every renderer
        /// that drew a donor mesh, swaps in the fitted mesh and the shared material.
        /// Returns the number of renderers swapped.
        /// </summary>
        internal static int Apply(
            GameObject root,
            MjolnirModelDefinition definition,
            ManualLogSource logger,
            float scaleMultiplier,
            Vector3 rotationOffset,
            bool flip
        )
        {
            // A null root swaps nothing and reports zero renderers.
            if (root == null)
            {
                return 0;
            }

            // Without a graphics device (headless runs) the mesh swap is skipped.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return 0;
            }

            LoadedAssets assets;

            // Load reads the cache, so only the first call per selection does the parsing work.
            if (!Load(definition, logger, out assets))
            {
                return 0;
            }

            // Built lazily from the first renderer that has a donor mesh. A tree with no donor
            // mesh never creates a material.
            Material material = null;
            int swappedRenderers = 0;

            // The attach point the hand holds, if the prefab has one.
            Transform dualAttach = root.transform.Find("attach") ?? root.transform.Find("attach_skin");

            // The inverse of the equip offset, expressed as a vector from the
            // attach point back to the grip.
            Transform equipOffset = root.transform.Find("equipoffset");

            // Rotates the negated world position of equipoffset into equipoffset's own frame. The
            // result is later used as a point local to the attach transform. For example,
            // equipoffset at world (0, 0.2, 0) with identity rotation gives (0, -0.2, 0), so the
            // grip lands 0.2 below the attach point. With no equipoffset the grip lands on the
            // attach point itself.
            Vector3 equipOffsetAttachDelta = equipOffset != null
                ? Quaternion.Inverse(equipOffset.rotation) * -equipOffset.position
                : Vector3.zero;

            // Inactive children are included, so renderers that start disabled are swapped too.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

            foreach (Renderer renderer in renderers)
            {
                // Only mesh and skinned mesh renderers are handled. Particle, line and other
                // renderer types keep their visuals.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer))
                {
                    continue;
                }

                // Renderers that draw no mesh are skipped and are not counted.
                Mesh donorMesh = DonorMesh(renderer);

                if (donorMesh == null)
                {
                    continue;
                }

                if (material == null)
                {
                    material = BuildMaterial(renderer.sharedMaterial, definition, assets, logger);
                }

                // Express the grip in this renderer's own space.
                Vector3 gripRehome = dualAttach != null
                    ? renderer.transform.InverseTransformPoint(
                        dualAttach.TransformPoint(equipOffsetAttachDelta)
                    )
                    : Vector3.zero;

                // Each renderer gets its own fitted mesh, because the donor bounds and the grip
                // position differ per renderer. When no attach point exists, gripRehome is zero
                // and the grip lands on the renderer's local origin.
                Mesh fitted = Fit(
                    assets.SourceMesh, donorMesh, donorMesh.bounds,
                    gripRehome,
                    scaleMultiplier,
                    rotationOffset,
                    flip
                );

                if (renderer is SkinnedMeshRenderer skinnedRenderer)
                {
                    // The Mjolnir mesh has no bone weights, so the skinned renderer
                    // is replaced by a static MeshFilter/MeshRenderer pair.
                    GameObject donorObject = skinnedRenderer.gameObject;
                    // Read before the component is destroyed, so the replacement renderer can
                    // restore it.
                    bool wasEnabled = skinnedRenderer.enabled;
                    // DestroyImmediate removes the skinned renderer before AddComponent runs.
                    // Unity allows only one Renderer per GameObject, so adding the MeshRenderer
                    // would fail if the skinned renderer were still present.
                    UnityEngine.Object.DestroyImmediate(skinnedRenderer);
                    MeshFilter meshFilter = donorObject.AddComponent<MeshFilter>();
                    MeshRenderer staticRenderer = donorObject.AddComponent<MeshRenderer>();
                    meshFilter.sharedMesh = fitted;
                    staticRenderer.sharedMaterials = new Material[] { material };
                    // Some Valheim drop prefabs initially keep this renderer off; preserve
                    // that state.
                    staticRenderer.enabled = wasEnabled;
                }
                else
                {
                    MeshFilter donorRendererFilter = renderer.GetComponent<MeshFilter>();

                    if (donorRendererFilter == null)
                    {
                        continue;
                    }

                    donorRendererFilter.sharedMesh = fitted;
                    // The fitted mesh has a single submesh, so each donor material slot is
                    // collapsed into one slot.
                    renderer.sharedMaterials = new Material[] { material };
                }

                swappedRenderers++;
            }

            // Zero swaps is only logged; the caller receives 0 and the hammer keeps its original
            // look.
            if (swappedRenderers == 0)
            {
                logger.LogWarning("Found no mesh renderer to swap; the hammer keeps its held-pose donor visual.");
            }

            return swappedRenderers;
        }

        /// <summary>
        /// Returns the mesh a renderer draws: the sharedMesh of a skinned renderer, or that of the
        /// MeshFilter on the same object. Returns null when neither exists.
        /// </summary>
        private static Mesh DonorMesh(Renderer renderer)
        {
            if (renderer is SkinnedMeshRenderer skinnedMeshRenderer)
            {
                return skinnedMeshRenderer.sharedMesh;
            }

            MeshFilter meshFilter = renderer.GetComponent<MeshFilter>();

            return meshFilter == null ? null : meshFilter.sharedMesh;
        }

        /// <summary>
        /// Which side of the given axis is the head. The head is the half whose
        /// vertices lie farther from the axis in the other two dimensions.
        /// Missing or one-sided vertex data counts as the positive sign.
        /// </summary>
        private static float HeadSign(Vector3[] vertices, int axis, Bounds bounds)
        {
            if (vertices == null || vertices.Length == 0)
            {
                return 1f;
            }

            // The two axes other than the given one, in cyclic order. For example, axis 0 gives a
            // = 1 and b = 2, and axis 2 gives a = 0 and b = 1.
            int a = (axis + 1) % 3;
            int b = (axis + 2) % 3;
            // The split falls at the bounds center along the axis, not at the mean of the
            // vertices.
            float midpoint = bounds.center[axis];
            double positiveBroad = 0, negativeBroad = 0;
            int positiveCount = 0, negativeCount = 0;
            foreach (Vector3 vertex in vertices)
            {
                float da = vertex[a] - bounds.center[a];
                float db = vertex[b] - bounds.center[b];
                // Squared distance from the line through the bounds center along the axis. The
                // sums are kept in double to limit rounding over many vertices.
                double broad = da * da + db * db;
                // Vertices exactly on the midpoint count toward the positive half.
                if (vertex[axis] >= midpoint)
                {
                    positiveBroad += broad;
                    positiveCount++;
                }
                else
                {
                    negativeBroad += broad;
                    negativeCount++;
                }
            }
            if (positiveCount == 0 || negativeCount == 0)
            {
                return 1f;
            }

            // Compares the mean squared spread of each half, and ties go to positive. For example,
            // head vertices averaging 4 on the + side against haft vertices averaging 0.01 on the
            // − side give 1.
            return positiveBroad / positiveCount >= negativeBroad / negativeCount ? 1f : -1f;
        }

        /// <summary>
        /// The donor side's sign. Read from its mesh, falling back to the
        /// bounds when the mesh is not readable or hands back no vertices.
        /// </summary>
        private static float DonorHeadSign(Mesh donorMesh, int axis, Bounds bounds)
        {
            try
            {
                // A mesh that is not readable has no CPU-side vertex copy, so only the bounds
                // fallback is possible for it.
                if (donorMesh.isReadable)
                {
                    Vector3[] vertices = donorMesh.vertices;

                    if (vertices != null && vertices.Length > 0)
                    {
                        return HeadSign(vertices, axis, bounds);
                    }
                }
            }
            catch (Exception)
            {
            }

            // Picks the side that reaches farther from the mesh origin. For example, min −0.2 and
            // max 1.0 give 1, and a tie also gives 1.
            return Mathf.Abs(bounds.max[axis]) >= Mathf.Abs(bounds.min[axis]) ? 1f : -1f;
        }

        /// <summary>
        /// Re-homes the Mjolnir onto the donor axis-for-axis: the haft runs along
        /// the donor's long axis, the head faces the donor's second-longest axis,
        /// and the grip is translated onto the donor's grip so the hand meets the
        /// handle. The triangle list is copied unchanged.
        /// </summary>
        private static Mesh Fit(
            Mesh source,
            Mesh donorMesh,
            Bounds donor,
            Vector3 donorGrip,
            float scaleMultiplier,
            Vector3 rotationOffset,
            bool flip
        )
        {
            Bounds own = source.bounds;
            // Axis indices sorted by extent, longest first. Element 0 is the haft and element 1 is
            // the broad direction of the head.
            int[] ownAxes = AxesByExtent(own.size);
            int[] donorAxes = AxesByExtent(donor.size);
            float ownLength = own.size[ownAxes[0]];
            float donorLength = donor.size[donorAxes[0]];
            Quaternion basis = Quaternion.identity;
            float extraScale = scaleMultiplier;

            float ownHeadSign = HeadSign(source.vertices, ownAxes[0], own);
            Vector3 grip = GripPoint(own, ownAxes[0], ownHeadSign);

            // When either mesh has practically no length, no alignment is done. The mesh keeps its
            // orientation and only scaleMultiplier and rotationOffset apply.
            if (ownLength > 0.0001f && donorLength > 0.0001f)
            {
                Vector3 ownLong = Axis(ownAxes[0]) * ownHeadSign;
                Vector3 ownBroad = Axis(ownAxes[1]);
                Vector3 donorLong = Axis(donorAxes[0]) * DonorHeadSign(donorMesh, donorAxes[0], donor);
                Vector3 donorBroad = Axis(donorAxes[1]);

                if (flip)
                {
                    // Flipping turns the head to the other end of the haft.
                    donorLong = -donorLong;
                }

                // LookRotation(forward, up) maps +Z to forward and +Y to up. The inverse of the
                // source's rotation therefore takes ownBroad to Z and ownLong to Y, and the
                // donor's rotation takes them on to donorBroad and donorLong. Because AxesByExtent
                // yields distinct axes, each pair is perpendicular.
                basis = Quaternion.LookRotation(donorBroad, donorLong)
                      * Quaternion.Inverse(Quaternion.LookRotation(ownBroad, ownLong));
                // Example: a source 2.0 long, a donor 1.0 long and a multiplier of 1 give 1 × 1.0
                // / 2.0 × 1.536 = 0.768.
                extraScale *= donorLength / ownLength * FittedScaleTrim;
            }

            // The offset is applied after alignment. The translation below uses the final basis,
            // so the offset pivots the mesh about the grip rather than moving the grip.
            basis = Quaternion.Euler(rotationOffset) * basis;

            // Mesh.vertices and Mesh.normals return copies, so editing these arrays leaves the
            // cached source mesh untouched.
            Vector3[] vertices = source.vertices;
            Vector3[] normals = source.normals;
            // Chosen so that the scaled, rotated grip lands exactly on donorGrip: basis·(grip·s) +
            // t = donorGrip.
            Vector3 translation = donorGrip - basis * (grip * extraScale);

            for (int index = 0; index < vertices.Length; index++)
            {
                vertices[index] = basis * (vertices[index] * extraScale) + translation;
            }

            // Normals are only rotated, because the scale is uniform and does not change their
            // direction. A mesh without normals skips this loop.
            for (int index = 0; index < normals.Length; index++)
            {
                normals[index] = basis * normals[index];
            }

            // indexFormat is assigned before vertices in the initializer, so a source that needs
            // 32-bit indices keeps them when the vertex array is set.
            Mesh fitted = new Mesh
            {
                name = source.name,
                indexFormat = source.indexFormat,
                vertices = vertices,
                normals = normals,
                uv = source.uv,
                triangles = source.triangles
            };

            // Bounds are rebuilt from the moved vertices. Tangents are rebuilt from the new
            // normals and the copied UVs.
            fitted.RecalculateBounds();
            fitted.RecalculateTangents();

            return fitted;
        }

        /// <summary>
        /// The grip keeps the bounds center on the two other axes. Along the haft it sits 35% of
        /// the way from tail to head. Example: min −1, max 1 and headSign +1 give Lerp(−1, 1, 0.35)
        /// = −0.3. A negative headSign mirrors this to 0.3.
        /// </summary>
        private static Vector3 GripPoint(Bounds bounds, int axis, float headSign)
        {
            Vector3 grip = bounds.center;
            float tail = headSign >= 0f ? bounds.min[axis] : bounds.max[axis];
            float head = headSign >= 0f ? bounds.max[axis] : bounds.min[axis];
            grip[axis] = Mathf.Lerp(tail, head, GripFromTail);

            return grip;
        }

        /// <summary>
        /// Selection-sorts the three axis indices by size, largest first. Equal sizes keep their
        /// original order, because only a strictly larger size swaps. Trace for size (0.2, 1.5,
        /// 0.4): {0,1,2} becomes {1,0,2}, then {1,2,0}.
        /// </summary>
        private static int[] AxesByExtent(Vector3 size)
        {
            int[] axes = { 0, 1, 2 };

            for (int outer = 0; outer < 2; outer++)
            {
                for (int inner = outer + 1; inner < 3; inner++)
                {
                    if (size[axes[inner]] > size[axes[outer]])
                    {
                        int swap = axes[outer];
                        axes[outer] = axes[inner];
                        axes[inner] = swap;
                    }
                }
            }

            return axes;
        }

        /// <summary>
        /// Maps 0 to X and 1 to Y. Every other index, not only 2, maps to Z.
        /// </summary>
        private static Vector3 Axis(int index)
        {
            switch (index)
            {
                case 0:
                    return Vector3.right;
                case 1:
                    return Vector3.up;
                default:
                    return Vector3.forward;
            }
        }

        /// <summary>
        /// A copy of the donor's material with the Mjolnir textures in its slots.
        /// Without a donor a stock Standard (or Diffuse) shader fills in.
        /// </summary>
        private static Material BuildMaterial(
            Material donor,
            MjolnirModelDefinition definition,
            LoadedAssets assets,
            ManualLogSource logger
        )
        {
            Material material;

            if (donor != null)
            {
                // Copying the donor keeps its shader and properties without altering the donor's
                // own material.
                material = new Material(donor);
            }
            else
            {
                Shader fallback = Shader.Find("Standard");

                // Falls back to Diffuse when the Standard shader cannot be found.
                material = fallback != null ? new Material(fallback) : new Material(Shader.Find("Diffuse"));
                logger.LogWarning(
                    "No donor material was available; the hammer falls back to a stock shader and will not fog or flash like a vanilla weapon."
                );
            }

            material.name = definition.MaterialName;

            // Each call tries both property names and reports whether any of them existed. A null
            // texture reports false and changes nothing.
            bool albedoSlot = SetTexture(material, assets.Albedo, "_MainTex", "_BaseMap");
            bool normalSlot = SetTexture(material, assets.Normal, "_BumpMap", "_NormalMap");

            // The normal-map keyword is enabled only when a normal texture was actually placed.
            if (normalSlot)
            {
                material.EnableKeyword("_NORMALMAP");

                if (material.HasProperty("_BumpScale"))
                {
                    material.SetFloat("_BumpScale", 1.15f);
                }
            }

            // The mask goes into the metallic-gloss slot, or into the alternative mask slot name.
            bool maskSlot = SetTexture(material, assets.Mask, "_MetallicGlossMap", "_MaskMap");

            if (maskSlot)
            {
                material.EnableKeyword("_METALLICGLOSSMAP");

                if (material.HasProperty("_GlossMapScale"))
                {
                    material.SetFloat("_GlossMapScale", 1.0f);
                }

                if (material.HasProperty("_SmoothnessTextureChannel"))
                {
                    // Channel 0, together with disabling the albedo-alpha keyword, makes
                    // smoothness come from the mask rather than from the albedo's alpha.
                    material.SetFloat("_SmoothnessTextureChannel", 0f);
                }

                material.DisableKeyword("_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A");
            }

            // Any emission inherited from the donor copy is cleared.
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", Color.black);
            }

            if (material.HasProperty("_EmissiveTex"))
            {
                material.SetTexture("_EmissiveTex", null);
            }

            material.DisableKeyword("_EMISSION");

            // The tint is reset to white so the albedo texture shows unmodified.
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", Color.white);
            }

            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", Color.white);
            }

            const float albedoReflectance = 1.0f;
            const float gloss = 1.0f;

            // Fixed at full value, whatever the donor material had.
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", albedoReflectance);
            }

            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", gloss);
            }

            if (material.HasProperty("_SpecularHighlights"))
            {
                material.SetFloat("_SpecularHighlights", 1f);
            }

            if (material.HasProperty("_GlossyReflections"))
            {
                material.SetFloat("_GlossyReflections", 1f);
            }

            // Disabling these keywords keeps specular highlights and reflections switched on.
            material.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
            material.DisableKeyword("_GLOSSYREFLECTIONS_OFF");
            // Undoes any transparency or alpha clipping inherited from the donor.
            MakeOpaque(material);

            // Warns when any slot stayed empty, whether the shader lacks the property or the
            // texture failed to load.
            if (!albedoSlot || !normalSlot || !maskSlot)
            {
                logger.LogWarning(
                    "Mjolnir material '" + (material.shader?.name ?? "<missing shader>") + "' did not expose every " +
                    $"expected texture slot (albedo={albedoSlot}, normal={normalSlot}, mask={maskSlot})."
                );
            }

            return material;
        }

        private static void MakeOpaque(Material material)
        {
            // Shaders differ in which of these properties they expose; only the
            // ones present are set.
            SetFloat(material, "_Mode", 0f);
            SetFloat(material, "_Surface", 0f);
            SetFloat(material, "_Blend", 0f);
            SetFloat(material, "_AlphaClip", 0f);
            // One/Zero blending writes the color as is, with no mixing with the background.
            SetFloat(material, "_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
            SetFloat(material, "_DstBlend", (float)UnityEngine.Rendering.BlendMode.Zero);
            SetFloat(material, "_ZWrite", 1f);
            material.SetOverrideTag("RenderType", "Opaque");
            material.DisableKeyword("_ALPHATEST_ON");
            material.DisableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Geometry is Unity's standard queue for opaque objects.
            material.renderQueue = (int)RenderQueue.Geometry;
        }

        private static void SetFloat(Material material, string property, float value)
        {
            if (material.HasProperty(property))
            {
                material.SetFloat(property, value);
            }
        }

        /// <summary>
        /// Assigns the texture to every listed property the material has, not just the first one.
        /// It resets scale and offset so donor tiling does not carry over.
        /// </summary>
        private static bool SetTexture(
            Material material,
            Texture2D texture,
            params string[] properties
        )
        {
            if (texture == null)
            {
                return false;
            }

            bool assigned = false;

            foreach (string property in properties)
            {
                if (!material.HasProperty(property))
                {
                    continue;
                }

                material.SetTexture(property, texture);
                material.SetTextureScale(property, Vector2.one);
                material.SetTextureOffset(property, Vector2.zero);
                assigned = true;
            }

            return assigned;
        }

        private static bool Load(
            MjolnirModelDefinition definition,
            ManualLogSource logger,
            out LoadedAssets assets
        )
        {
            // The cache entry is created before loading, so the outcome is recorded even on
            // failure.
            if (!Assets.TryGetValue(definition.Selection, out assets))
            {
                assets = new LoadedAssets();
                Assets.Add(definition.Selection, assets);
            }

            if (assets.LoadAttempted)
            {
                return !assets.LoadFailed;
            }

            // Marked before the try, so an exception still counts as an attempt and is not
            // repeated.
            assets.LoadAttempted = true;

            try
            {
                Assembly assembly = typeof(MjolnirModel).Assembly;

                string meshText = ReadText(assembly, definition.MeshResource);

                if (meshText == null)
                {
                    logger.LogWarning($"Embedded {definition.DisplayName} model {definition.MeshResource} is missing; the hammer keeps its held-pose donor visual.");
                    assets.LoadFailed = true;
                    return false;
                }

                // Build returns null for empty text or text with no faces.
                assets.SourceMesh = MjolnirObjMesh.Build(meshText, definition.MeshName);

                if (assets.SourceMesh == null)
                {
                    logger.LogWarning($"The embedded {definition.DisplayName} model parsed to no geometry; the hammer keeps its held-pose donor visual.");
                    assets.LoadFailed = true;
                    return false;
                }

                // Albedo stays as loaded. The normal and mask textures are converted to linear
                // data textures. Any of the three may be null without failing the load.
                assets.Albedo = ReadTexture(assembly, definition.AlbedoResource, false, false);
                assets.Normal = ReadTexture(assembly, definition.NormalResource, true, false);
                assets.Mask = ReadTexture(assembly, definition.MaskResource, true, false);

                logger.LogInfo(
                    $"Loaded the {definition.DisplayName} Mjolnir model from {definition.MeshResource}: " +
                    $"{assets.SourceMesh.vertexCount} vertices, " +
                    $"{assets.SourceMesh.triangles.Length / 3} triangles."
                );
                return true;
            }
            catch (Exception exception)
            {
                logger.LogWarning($"Could not build the {definition.DisplayName} Mjolnir model; the hammer keeps its held-pose donor visual: {exception.Message}");
                assets.LoadFailed = true;
                return false;
            }
        }

        /// <summary>
        /// Returns null when the embedded resource does not exist.
        /// </summary>
        private static string ReadText(Assembly assembly, string resource)
        {
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    return null;
                }

                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Loads an embedded image through Jotunn's AssetUtils. With linear set, the pixels are
        /// copied into a new linear RGBA32 texture with mipmaps. Returns null when the resource is
        /// absent or the image does not decode.
        /// </summary>
        private static Texture2D ReadTexture(
            Assembly assembly,
            string resource,
            bool linear,
            bool keepReadable
        )
        {
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    return null;
                }

                using (MemoryStream memory = new MemoryStream())
                {
                    stream.CopyTo(memory);

                    Texture2D texture = AssetUtils.LoadImage(memory.ToArray());

                    if (texture == null)
                    {
                        return null;
                    }

                    texture.name = resource;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    texture.anisoLevel = 4;

                    // Color textures are returned exactly as loaded.
                    if (!linear)
                    {
                        return texture;
                    }

                    Texture2D converted = new Texture2D(
                        texture.width,
                        texture.height,
                        TextureFormat.RGBA32,
                        true,
                        true
                    )
                    {
                        name = resource,
                        wrapMode = TextureWrapMode.Clamp,
                        anisoLevel = 4
                    };

                    converted.SetPixels32(texture.GetPixels32());
                    // Mipmaps are generated from the copied pixels. With keepReadable false, which
                    // every caller here passes, the CPU-side copy is released.
                    converted.Apply(updateMipmaps: true, makeNoLongerReadable: !keepReadable);
                    // The loaded texture is destroyed because only the converted copy is returned.
                    UnityEngine.Object.Destroy(texture);

                    return converted;
                }
            }
        }
    }
}
