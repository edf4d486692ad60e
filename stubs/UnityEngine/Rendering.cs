// Stand-in for the engine's rendering: meshes, materials, textures, renderers, lights, cameras and the draws of a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private Vector2[] _uv = new Vector2[0];
        private int[][] _submeshes = { new int[0] };

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = (Vector4[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get => _submeshes.Length;
            set { var s = new int[Math.Max(value, 1)][]; for (int i = 0; i < s.Length; i++) s[i] = i < _submeshes.Length ? _submeshes[i] : new int[0]; _submeshes = s; }
        }
        /// <summary>All submeshes' triangles; setting them makes one submesh.</summary>
        public int[] triangles { get => _submeshes.SelectMany(t => t).ToArray(); set => _submeshes = new[] { (int[])value.Clone() }; }
        public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();

        public void SetVertices(List<Vector3> inVertices) => _vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is kept in this stub and other channels are dropped, unlike Unity, which
        /// stores each UV channel it supports.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        public void SetTriangles(List<int> triangles, int submesh)
        {
            // An index past the submesh count grows the count in this stub, unlike Unity, which
            // reports an error and leaves the mesh unchanged unless subMeshCount was raised first.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            var s = (int[][])_submeshes.Clone();
            s[submesh] = triangles.ToArray();
            _submeshes = s;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Tangents along each triangle's u direction, summed per vertex, made orthogonal to the normal.</summary>
        public void RecalculateTangents()
        {
            int n = _vertices.Length;
            var sum = new Vector3[n];
            var bit = new Vector3[n];
            int[] tri = triangles;
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                if (a >= _uv.Length || b >= _uv.Length || c >= _uv.Length) continue;
                Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                Vector2 t1 = _uv[b] - _uv[a], t2 = _uv[c] - _uv[a];
                float d = t1.x * t2.y - t2.x * t1.y;
                if (Math.Abs(d) < 1e-12f) continue;
                Vector3 u = (e1 * t2.y - e2 * t1.y) / d, v = (e2 * t1.x - e1 * t2.x) / d;
                sum[a] += u; sum[b] += u; sum[c] += u;
                bit[a] += v; bit[b] += v; bit[c] += v;
            }
            var tangents = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 normal = i < _normals.Length ? _normals[i] : Vector3.up;
                Vector3 t = (sum[i] - normal * Vector3.Dot(normal, sum[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(normal, t), bit[i]) < 0f ? -1f : 1f;
                tangents[i] = new Vector4(t.x, t.y, t.z, w);
            }
            _tangents = tangents;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        /// <summary>The engine holds every shader: the first request for a name loads it.</summary>
        public static Shader Find(string name)
        {
            // Any name yields a shader in this stub, so Find never returns null, unlike Unity,
            // where Find returns null for a shader it cannot locate.
            if (!Loaded.TryGetValue(name, out Shader s) || s == null) Loaded[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        private Material() { }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            mainTexture = source.mainTexture;
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
            _colors = new Dictionary<string, Color>(source._colors);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
        /// <summary>
        /// Only names set through SetColor count in this stub, unlike Unity, which answers true for
        /// every property the material's shader declares.
        /// </summary>
        public bool HasProperty(string name) => _colors.ContainsKey(name);
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default;
        public void SetColor(string name, Color value) => _colors[name] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public bool isEmpty => _colors.Count == 0;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : default;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public void Clear() => _colors.Clear();
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored in this stub, unlike Unity, which gives the texture a full mipmap
        /// chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public TextureFormat format { get; internal set; }
        // No pixels are kept, so there is nothing to upload.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Sizes the texture to a PNG image, from the width and height in its header.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only a PNG header is read in this stub and no pixels are decoded, unlike Unity,
            // which also accepts JPG data and fills the texture with the decoded image.
            if (tex == null || data == null || data.Length < 24) return false;
            for (int i = 0; i < PngSignature.Length; i++) if (data[i] != PngSignature[i]) return false;
            if (Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            tex.format = TextureFormat.RGBA32;
            return true;
        }

        private static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        // Nothing is batched here: every renderer draws its own mesh.
        public bool isPartOfStaticBatch => false;
        public int subMeshStartIndex => 0;

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        /// <summary>
        /// This stub has only a setter, unlike Unity, where reading material returns the renderer's
        /// own copy of its first material.
        /// </summary>
        public Material material { set => sharedMaterial = value; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        internal virtual Bounds LocalBounds => default;
        internal virtual Matrix4x4 BoundsSpace => localToWorldMatrix;

        /// <summary>The world-axis box around the local bounds.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Matrix4x4 m = BoundsSpace;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
                return b;
            }
        }

        // No block is ever set on a renderer, so it has no values to hand over.
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.Clear();
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds { get { Mesh m = GetComponent<MeshFilter>()?.sharedMesh; return m != null ? m.bounds : default; } }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private Bounds? _localBounds;
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get => _localBounds ?? (sharedMesh != null ? sharedMesh.bounds : default); set => _localBounds = value; }
        internal override Bounds LocalBounds => localBounds;
        internal override Matrix4x4 BoundsSpace => rootBone != null ? rootBone.localToWorldMatrix : localToWorldMatrix;
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public float bounceIntensity { get; set; } = 1f;
    }

    public sealed class LightProbeProxyVolume : Behaviour { }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => Live.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));

        /// <summary>A frame's rendering: the last frame's draws are dropped and the main camera is about to cull.</summary>
        internal static void Render()
        {
            Graphics.Drawn.Clear();
            Camera cam = main;
            if (cam == null) return;
            try { onPreCull?.Invoke(cam); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    /// <summary>One mesh drawn by Graphics.DrawMesh during a frame.</summary>
    public sealed class MeshDraw
    {
        public Mesh Mesh;
        public Matrix4x4 Matrix;
        public Material Material;
        public int Layer;
        public Camera Camera;
        public int SubmeshIndex;
        public MaterialPropertyBlock Properties;
        public Vector3 Position => Matrix.MultiplyPoint3x4(Vector3.zero);
    }

    public static class Graphics
    {
        internal static readonly List<MeshDraw> Drawn = new List<MeshDraw>();

        /// <summary>The draws of the last frame's rendering, in order.</summary>
        public static IReadOnlyList<MeshDraw> Draws => Drawn;

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor)
            => DrawMesh(mesh, matrix, material, layer, camera, submeshIndex, properties, castShadows, receiveShadows, probeAnchor, LightProbeUsage.BlendProbes, null);

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor,
            LightProbeUsage lightProbeUsage, LightProbeProxyVolume lightProbeProxyVolume)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            Drawn.Add(new MeshDraw { Mesh = mesh, Matrix = matrix, Material = material, Layer = layer, Camera = camera, SubmeshIndex = submeshIndex, Properties = properties });
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided = 4 }
}
