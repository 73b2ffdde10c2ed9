// Stand-in for the Unity engine (renderers, materials, shaders, meshes, textures, sprites, lights, cameras),
// written from the add-on's calls. They keep the values set on them and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum IndexFormat { UInt16, UInt32 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LineAlignment { View, TransformZ, Local = 1 }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14, DXT1 = 10, DXT5 = 12 }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum SpriteMeshType { FullRect, Tight }

    public static class SystemInfo
    {
        /// <summary>A graphics device is present (the stand-in draws nothing, but the add-on's visuals run).</summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.OpenGLCore;
    }

    public static class ColorUtility
    {
        /// <summary>Parses #RGB, #RGBA, #RRGGBB and #RRGGBBAA.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.black;
            if (string.IsNullOrEmpty(htmlString)) return false;
            // Only strings that start with "#" parse here, so a colour name without "#" returns
            // false, unlike Unity, which also accepts names such as "red".
            if (!htmlString.StartsWith("#")) return false;
            var hex = htmlString.Substring(1);
            if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }

    /// <summary>A terrain component (the stand-in's ground is EngineLoop.Ground with a TerrainCollider).</summary>
    public sealed class Terrain : Behaviour { }

    public static class QualitySettings
    {
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// An unknown name gets a new, empty shader cached under that name, unlike Unity, which
        /// returns null when no shader has that name.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!s_shaders.TryGetValue(name, out var s) || s == null) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
        /// <summary>
        /// Always true here, unlike Unity, where the answer depends on the shader and the graphics
        /// device.
        /// </summary>
        public bool isSupported => true;
    }

    /// <summary>Named material properties (colours, floats, vectors, textures) as plain dictionaries.</summary>
    public class Material : Object
    {
        Dictionary<string, object> m_props = new Dictionary<string, object>();
        HashSet<string> m_keywords = new HashSet<string>();
        Dictionary<string, string> m_tags = new Dictionary<string, string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            CopyPropertiesFromMaterial(source);
        }
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => Get<Texture>("_MainTex", null); set => SetTexture("_MainTex", value); }

        T Get<T>(string name, T fallback) => m_props.TryGetValue(name, out var v) && v is T t ? t : fallback;
        /// <summary>
        /// Every name counts as present once a shader is set, unlike Unity, which checks the
        /// property list of the shader.
        /// </summary>
        public bool HasProperty(string name) => m_props.ContainsKey(name) || shader != null;
        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetFloat(string name, float value) => m_props[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetInt(string name, int value) => m_props[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInteger(string name, int value) => SetInt(name, value);
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public void SetTextureScale(string name, Vector2 value) => m_props[name + "_ST.scale"] = value;
        public void SetTextureOffset(string name, Vector2 value) => m_props[name + "_ST.offset"] = value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val) => m_tags[tag] = val;
        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_props = new Dictionary<string, object>(mat.m_props);
            m_keywords = new HashSet<string>(mat.m_keywords);
            m_tags = new Dictionary<string, string>(mat.m_tags);
        }
        internal override Object CloneAsset()
        {
            var copy = new Material(this);
            copy.name = name + "(Clone)";
            return copy;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> m_props = new Dictionary<string, object>();
        public void Clear() => m_props.Clear();
        public void SetColor(string name, Color value) => m_props[name] = value;
        public Color GetColor(string name) => m_props.TryGetValue(name, out var v) && v is Color c ? c : Color.clear;
        public void SetFloat(string name, float value) => m_props[name] = value;
        public float GetFloat(string name) => m_props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        internal void CopyTo(MaterialPropertyBlock other) { other.m_props.Clear(); foreach (var p in m_props) other.m_props[p.Key] = p.Value; }
    }

    /// <summary>Pixels held in memory (RGBA32).</summary>
    public class Texture : Object
    {
        internal Color32[] m_pixels = new Color32[0];
        internal int m_width, m_height;
        public virtual int width { get => m_width; set => Resize(value, m_height); }
        public virtual int height { get => m_height; set => Resize(m_width, value); }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        /// <summary>
        /// Always true here, unlike Unity, where a texture loaded without read access reports
        /// false.
        /// </summary>
        public bool isReadable => true;
        internal void Resize(int w, int h)
        {
            m_width = Math.Max(0, w); m_height = Math.Max(0, h);
            m_pixels = new Color32[m_width * m_height];
        }
        internal override Object CloneAsset()
        {
            var copy = (Texture)base.CloneAsset();
            copy.m_pixels = (Color32[])m_pixels.Clone();
            return copy;
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D s_white;
        public Texture2D(int width, int height) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { format = textureFormat; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;
        public static Texture2D whiteTexture => s_white ?? (s_white = Filled(new Color32(255, 255, 255, 255)));
        static Texture2D Filled(Color32 c)
        {
            var t = new Texture2D(4, 4);
            for (int i = 0; i < t.m_pixels.Length; i++) t.m_pixels[i] = c;
            return t;
        }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = color; }
        public void SetPixels(Color[] colors) { for (int i = 0; i < Math.Min(colors.Length, m_pixels.Length); i++) m_pixels[i] = colors[i]; }
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, m_pixels.Length); i++) m_pixels[i] = colors[i]; }
        public void LoadRawTextureData(byte[] data)
        {
            for (int i = 0; i < m_pixels.Length && i * 4 + 3 < data.Length; i++)
                m_pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        /// <summary>
        /// Both overloads do nothing, unlike Unity, which uploads the pixels to the GPU, so the
        /// pixel arrays here are the only copy of the image.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        /// <summary>Copies pixels from RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            if (src == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < src.m_width && sy < src.m_height && dx < m_width && dy < m_height)
                        m_pixels[dy * m_width + dx] = src.m_pixels[sy * src.m_width + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { Resize(width, height); }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Each call makes a new texture, unlike Unity, which reuses textures from a pool. Release,
        /// ReleaseTemporary and Create have empty bodies.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
        public void Release() { }
        public bool Create() => true;
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        /// <summary>
        /// The material is ignored and the pixels are only copied, unlike Unity, which runs the
        /// material's shader during the blit.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        /// <summary>Copies source into dest, sampling the source at uv * scale + offset (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (source == null || dest == null || source.m_width == 0 || source.m_height == 0) return;
            for (int y = 0; y < dest.m_height; y++)
                for (int x = 0; x < dest.m_width; x++)
                {
                    int sx = Mathf.Clamp(Mathf.FloorToInt(((x + 0.5f) / dest.m_width * scale.x + offset.x) * source.m_width), 0, source.m_width - 1);
                    int sy = Mathf.Clamp(Mathf.FloorToInt(((y + 0.5f) / dest.m_height * scale.y + offset.y) * source.m_height), 0, source.m_height - 1);
                    dest.m_pixels[y * dest.m_width + x] = source.m_pixels[sy * source.m_width + sx];
                }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Reads the image size from a PNG or JPEG header; the pixels stay blank (the stand-in decodes no images).</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            int BE(int at, int n) { int v = 0; for (int i = 0; i < n; i++) v = (v << 8) | data[at + i]; return v; }
            if (data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G') { tex.Resize(BE(16, 4), BE(20, 4)); return true; }
            if (data[0] == 0xFF && data[1] == 0xD8)
                for (int i = 2; i + 9 < data.Length;)
                {
                    if (data[i] != 0xFF) return false;
                    int marker = data[i + 1];
                    if (marker >= 0xC0 && marker <= 0xC3) { tex.Resize(BE(i + 7, 2), BE(i + 5, 2)); return true; }
                    i += 2 + BE(i + 2, 2);
                }
            return false;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        /// <summary>
        /// The box is always centred on the origin and the pivot is ignored, unlike Unity, whose
        /// sprite bounds are placed relative to the pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; private set; }
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames.FirstOrDefault() ?? "") { fontSize = size };
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font(fontname) { fontSize = size };
    }

    public class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        readonly List<int[]> m_triangles = new List<int[]> { new int[0] };
        public Mesh() { }
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get => m_triangles.SelectMany(t => t).ToArray(); set { m_triangles.Clear(); m_triangles.Add((int[])value.Clone()); } }
        public int vertexCount => m_vertices.Length;
        public int subMeshCount
        {
            get => m_triangles.Count;
            set { while (m_triangles.Count < value) m_triangles.Add(new int[0]); if (value >= 1 && m_triangles.Count > value) m_triangles.RemoveRange(value, m_triangles.Count - value); }
        }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        /// <summary>
        /// UVs for any channel other than 0 are dropped, unlike Unity, which keeps them in the
        /// extra UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }
        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            // An out-of-range submesh index grows the submesh count here, unlike Unity, which
            // reports an error and leaves the mesh unchanged.
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            m_triangles[submesh] = (int[])triangles.Clone();
        }
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh);
        public int[] GetTriangles(int submesh) => (int[])m_triangles[submesh].Clone();
        public void Clear() { m_vertices = new Vector3[0]; m_triangles.Clear(); m_triangles.Add(new int[0]); normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; bounds = default; }
        public void Clear(bool keepVertexLayout) => Clear();
        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var tris in m_triangles)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    var face = Vector3.Cross(m_vertices[tris[i + 1]] - m_vertices[tris[i]], m_vertices[tris[i + 2]] - m_vertices[tris[i]]);
                    n[tris[i]] += face; n[tris[i + 1]] += face; n[tris[i + 2]] += face;
                }
            normals = n.Select(v => v.normalized).ToArray();
        }
        /// <summary>
        /// Fills the array with zero vectors, unlike Unity, which computes tangents from the
        /// normals and the UVs.
        /// </summary>
        public void RecalculateTangents() => tangents = new Vector4[m_vertices.Length];
        internal override Object CloneAsset()
        {
            var copy = new Mesh { name = name + "(Clone)", normals = normals, uv = uv, colors = colors, tangents = tangents, indexFormat = indexFormat };
            copy.m_vertices = (Vector3[])m_vertices.Clone();
            copy.m_triangles.Clear();
            copy.m_triangles.AddRange(m_triangles.Select(t => (int[])t.Clone()));
            copy.bounds = bounds;
            return copy;
        }
    }

    public class MeshFilter : Component
    {
        Mesh m_mesh;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
        /// <summary>Like the engine, the first read makes the filter's own copy of a shared mesh.</summary>
        public Mesh mesh
        {
            get { if (m_mesh != null && !m_owned) { m_mesh = (Mesh)m_mesh.CloneAsset(); m_owned = true; } return m_mesh; }
            set { m_mesh = value; m_owned = true; }
        }
        bool m_owned;
    }

    public class Renderer : Component
    {
        Material[] m_materials = new Material[0];
        bool m_instanced;
        [NonSerialized] MaterialPropertyBlock m_block;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public float sortingFudge { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        /// <summary>World bounds: the mesh's bounds through the transform, or a point at the transform.</summary>
        public Bounds bounds
        {
            get
            {
                var local = GetComponent<MeshFilter>()?.sharedMesh?.bounds ?? (this as SkinnedMeshRenderer)?.sharedMesh?.bounds ?? default(Bounds);
                var b = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                var e = local.extents;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(local.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                return b;
            }
        }
        public Material sharedMaterial { get => m_materials.Length > 0 ? m_materials[0] : null; set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set { m_materials = (Material[])value.Clone(); m_instanced = false; } }
        /// <summary>Like the engine, the first read gives this renderer its own copies of the shared materials.</summary>
        public Material material { get => materials.FirstOrDefault(); set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                if (!m_instanced) { m_materials = m_materials.Select(m => m == null ? null : (Material)m.CloneAsset()).ToArray(); m_instanced = true; }
                return (Material[])m_materials.Clone();
            }
            set { sharedMaterials = value; m_instanced = true; }
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) m_block = null; else properties.CopyTo(m_block ??= new MaterialPropertyBlock()); }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { if (m_block != null) m_block.CopyTo(dest); else dest.Clear(); }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] m_positions = new Vector3[0];
        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        /// <summary>
        /// No points are recorded, so the count stays zero and Clear does nothing. Unity's trail
        /// records points as the object moves.
        /// </summary>
        public int positionCount => 0;
        public void Clear() { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public LightRenderMode renderMode { get; set; }
        public float bounceIntensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }

    /// <summary>A perspective camera over the Screen's pixels.</summary>
    public class Camera : Behaviour
    {
        public static Camera main => SceneObjects.s_objects.Where(g => !g.m_destroyed && g.activeInHierarchy && g.tag == "MainCamera")
            .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);
        /// <summary>
        /// Returns the main camera at all times, unlike Unity, where this is the camera that is
        /// rendering right now and null outside rendering.
        /// </summary>
        public static Camera current => main;
        public float fieldOfView { get; set; } = 60f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public Color backgroundColor { get; set; } = Color.black;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)pixelWidth / Mathf.Max(1, pixelHeight);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = transform.InverseTransformDirection(position - transform.position);
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(local.x / (z * tan * aspect) * 0.5f + 0.5f, local.y / (z * tan) * 0.5f + 0.5f, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        /// <summary>The view direction through a viewport point, in camera space, with z = 1.</summary>
        Vector3 ViewDirection(Vector3 position)
        {
            float tan = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3((position.x - 0.5f) * 2f * tan * aspect, (position.y - 0.5f) * 2f * tan, 1f);
        }
        /// <summary>
        /// The ray starts at the camera's position, unlike Unity, which starts it on the near clip
        /// plane. The camera has no orthographic mode and no clip planes.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 position) => new Ray(transform.position, transform.rotation * ViewDirection(position));
        public Vector3 ViewportToWorldPoint(Vector3 position) => transform.position + transform.rotation * (ViewDirection(position) * position.z);
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
    }
}
