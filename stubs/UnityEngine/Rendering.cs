// Stand-in for UnityEngine's rendering objects. Nothing is drawn: meshes, textures, renderers and
// a material's textures keep their data so it can be inspected; other material settings are
// dropped. Shaders exist only when the host creates them (new Shader(name)), so Shader.Find can
// fail as in a game without that shader.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = [], _normals = [];
        Vector2[] _uv = [];
        readonly List<int[]> _submeshes = [[]];
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])(value ?? []).Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])(value ?? []).Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])(value ?? []).Clone(); }
        public int vertexCount => _vertices.Length;
        /// <summary>
        /// Always 0 here; in Unity this counts the blend shapes the mesh holds.
        /// </summary>
        public int blendShapeCount => 0;
        public int subMeshCount
        {
            get => _submeshes.Count;
            set { while (_submeshes.Count > Math.Max(value, 0)) _submeshes.RemoveAt(_submeshes.Count - 1); while (_submeshes.Count < value) _submeshes.Add([]); }
        }
        // All submeshes in order; setting replaces them with one and recalculates bounds, as Unity does.
        public int[] triangles
        {
            get => _submeshes.SelectMany(s => s).ToArray();
            set { var t = Checked(value ?? [], 0, (value ?? []).Length, 0); subMeshCount = 1; _submeshes[0] = t; RecalculateBounds(); }
        }
        public int[] GetTriangles(int submesh) => (int[])_submeshes[submesh].Clone();
        public void SetTriangles(Il2CppStructArray<int> triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            if (submesh < 0 || submesh >= _submeshes.Count) throw new ArgumentException($"Mesh.SetTriangles: submesh {submesh} is out of bounds ({_submeshes.Count}).");
            var all = new int[trianglesLength];
            for (var i = 0; i < trianglesLength; i++) all[i] = triangles[trianglesStart + i];
            _submeshes[submesh] = Checked(all, 0, all.Length, baseVertex);
            if (calculateBounds) RecalculateBounds();
        }
        // Unity refuses index data that is not whole triangles or points past the vertices.
        int[] Checked(int[] source, int start, int length, int baseVertex)
        {
            if (length % 3 != 0) throw new ArgumentException("Mesh triangles: index count must be a multiple of 3.");
            var result = new int[length];
            for (var i = 0; i < length; i++)
            {
                var v = source[start + i] + baseVertex;
                if (v < 0 || v >= _vertices.Length) throw new ArgumentException($"Mesh triangles: index {v} is out of bounds ({_vertices.Length} vertices).");
                result[i] = v;
            }
            return result;
        }
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        // Area-weighted vertex normals from every submesh's triangles.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var s in _submeshes)
                for (var i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(_vertices[s[i + 1]] - _vertices[s[i]], _vertices[s[i + 2]] - _vertices[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (var i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }
        /// <summary>
        /// Does nothing here, so no tangents are produced; Unity computes tangents from the mesh's
        /// normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public sealed class Shader : Object
    {
        // Host-facing: the level makes a shader available by creating it.
        public Shader(string name) => this.name = name;
        /// <summary>
        /// Always true here; Unity reports whether the shader can run on the current graphics
        /// hardware.
        /// </summary>
        public bool isSupported => true;
        public static Shader Find(string name) => Live.Values.OfType<Shader>().FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        readonly Dictionary<string, Texture> _textures = new();
        /// <summary>
        /// The shader argument is not kept, so nothing about the material depends on it; in Unity
        /// it becomes the material's shader and supplies its properties.
        /// </summary>
        public Material(Shader shader) { }
        /// <summary>
        /// Starts at 2000 whatever the shader; in Unity the default comes from the shader's render
        /// queue.
        /// </summary>
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// True for any name here; Unity returns true only for properties that the material's
        /// shader declares.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetOverrideTag(string tag, string value) { }
        public void SetFloat(string name, float value) { }
        public void SetColor(string name, Color value) { }
        public void SetTexture(string name, Texture value) => _textures[name] = value;
        public Texture GetTexture(string name) => _textures.GetValueOrDefault(name);
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }
        public void SetShaderPassEnabled(string pass, bool enabled) { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp = 1 }
    public enum FilterMode { Bilinear = 1, Trilinear }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] _pixels;
        bool _readable = true;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be positive.");
            _pixels = new Color32[width * height];
        }
        public void SetPixels32(Color32[] colors)
        {
            if (!_readable) throw new InvalidOperationException("Texture2D is not readable.");
            if (colors == null || colors.Length != _pixels.Length) throw new ArgumentException($"Texture2D.SetPixels32: array size {colors?.Length} does not match {_pixels.Length}.");
            _pixels = (Color32[])colors.Clone();
        }
        public Color32[] GetPixels32()
        {
            if (!_readable) throw new InvalidOperationException("Texture2D is not readable.");
            return (Color32[])_pixels.Clone();
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) _readable = false; }
    }

    public sealed class MaterialPropertyBlock
    {
        public void SetColor(string name, Color value) { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] _materials = [];
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? []).Clone(); }
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; } }
        /// <summary>
        /// The block is dropped, and MaterialPropertyBlock.SetColor stores nothing either; in Unity
        /// the block's values stay on the renderer and override its materials' values when it is
        /// drawn.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        // World AABB of a local box under this renderer's transform.
        internal Bounds WorldBounds(Bounds local)
        {
            var m = transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (var i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
            return b;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds bounds { get { var f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? WorldBounds(f.sharedMesh.bounds) : base.bounds; } }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get; set; } = new(0);
        public Transform rootBone { get; set; }
        /// <summary>
        /// Always 0 here; Unity returns the weight last set for that blend shape.
        /// </summary>
        public float GetBlendShapeWeight(int index) => 0;
        public override Bounds bounds => sharedMesh ? WorldBounds(sharedMesh.bounds) : base.bounds;
        // No skinning here: the baked mesh is a copy of the shared mesh in renderer space.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            // useScale is never read here; in Unity it decides whether the renderer's transform
            // scale is applied to the baked vertices.
            var src = sharedMesh;
            mesh.vertices = src.vertices; mesh.normals = src.normals; mesh.uv = src.uv;
            mesh.subMeshCount = src.subMeshCount;
            for (var i = 0; i < src.subMeshCount; i++) mesh.SetTriangles(src.GetTriangles(i), 0, src.GetTriangles(i).Length, i, false);
            mesh.RecalculateBounds();
        }
    }
}
