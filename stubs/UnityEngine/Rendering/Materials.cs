// Stand-in for the engine: shaders, materials, textures, sprites and meshes, kept as plain data (nothing is
// drawn or uploaded).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // A shader is its name; properties are numbered by name, once for the whole program.
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name yields a shader, made and cached on first request, whereas Unity
            // returns null for a shader it cannot find.
            if (!shaders.TryGetValue(name, out Shader s) || s == null)
                shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    // Property values kept by id; keywords and tags kept by name.
    public class Material : Object
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();
        readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        readonly Dictionary<int, Vector2> offsets = new Dictionary<int, Vector2>();
        readonly Dictionary<int, Vector2> scales = new Dictionary<int, Vector2>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        static readonly int ColorId = Shader.PropertyToID("_Color");

        public Shader shader { get; set; }
        /// <summary>
        /// Starts at 2000 for every shader, whereas Unity reports the shader's own queue until one
        /// is set.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in source.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in source.offsets) offsets[kv.Key] = kv.Value;
            foreach (var kv in source.scales) scales[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
            foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
        }

        public Color color
        {
            get => GetColor(ColorId);
            set => SetColor(ColorId, value);
        }

        // The stand-in's shaders declare no property list: every property exists.
        public bool HasProperty(string name) => true;
        public bool HasProperty(int nameID) => true;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : Color.white;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public void SetInt(string name, int value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float f) ? f : 0f;

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out Texture t) ? t : null;

        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureOffset(int nameID, Vector2 value) => offsets[nameID] = value;
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID) => offsets.TryGetValue(nameID, out Vector2 v) ? v : Vector2.zero;
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value) => scales[nameID] = value;
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) => scales.TryGetValue(nameID, out Vector2 v) ? v : Vector2.one;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string val) => tags[tag] = val;
    }

    // Per-renderer overrides, kept by property id.
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            foreach (var kv in other.values) values[kv.Key] = kv.Value;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    // Pixels kept in memory; Apply has nothing to upload.
    public class Texture2D : Texture
    {
        readonly Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The format and mip-chain arguments are ignored and only width by height colors are kept,
        /// all starting at the default all-zero color, unlike Unity, which uses the arguments to
        /// choose how the texture is stored and whether it has mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[Math.Max(0, width * height)];
        }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = Color.white;
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            // The pivot argument is ignored and border stays zero, whereas Unity keeps the pivot
            // on the sprite.
            return new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
        }
    }

    // Vertex streams and sub-mesh index lists.
    public class Mesh : Object
    {
        readonly List<Vector3> vertices = new List<Vector3>();
        readonly List<Vector3> normals = new List<Vector3>();
        readonly List<Color> colors = new List<Color>();
        readonly Dictionary<int, List<Vector4>> uvs = new Dictionary<int, List<Vector4>>();
        List<int>[] triangles = { new List<int>() };

        public Bounds bounds { get; set; }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public bool isReadable => true;
        public int vertexCount => vertices.Count;

        public int subMeshCount
        {
            get => triangles.Length;
            set
            {
                var next = new List<int>[Math.Max(1, value)];
                for (int i = 0; i < next.Length; i++) next[i] = i < triangles.Length ? triangles[i] : new List<int>();
                triangles = next;
            }
        }

        public void Clear()
        {
            vertices.Clear();
            normals.Clear();
            colors.Clear();
            uvs.Clear();
            foreach (List<int> t in triangles) t.Clear();
        }

        // Tells the engine the mesh changes often; nothing to do without a GPU.
        public void MarkDynamic() { }

        static void Copy<T>(List<T> into, IList<T> from, int start, int length)
        {
            into.Clear();
            for (int i = start; i < start + length; i++) into.Add(from[i]);
        }

        public void SetVertices(IList<Vector3> inVertices) => Copy(vertices, inVertices, 0, inVertices.Count);
        public void SetVertices(IList<Vector3> inVertices, int start, int length) => Copy(vertices, inVertices, start, length);
        public void SetNormals(IList<Vector3> inNormals) => Copy(normals, inNormals, 0, inNormals.Count);
        public void SetColors(IList<Color> inColors) => Copy(colors, inColors, 0, inColors.Count);
        public void SetColors(IList<Color32> inColors, int start, int length)
        {
            colors.Clear();
            for (int i = start; i < start + length; i++) colors.Add(inColors[i]);
        }

        public void SetUVs(int channel, IList<Vector2> inUVs) => SetUVs(channel, inUVs, 0, inUVs.Count);
        public void SetUVs(int channel, IList<Vector2> inUVs, int start, int length)
        {
            var list = new List<Vector4>();
            for (int i = start; i < start + length; i++) list.Add(inUVs[i]);
            uvs[channel] = list;
        }
        public void SetUVs(int channel, IList<Vector4> inUVs)
        {
            var list = new List<Vector4>();
            Copy(list, inUVs, 0, inUVs.Count);
            uvs[channel] = list;
        }

        public void SetTriangles(IList<int> inTriangles, int submesh, bool calculateBounds = true)
            => SetTriangles(inTriangles, 0, inTriangles.Count, submesh, calculateBounds);

        public void SetTriangles(IList<int> inTriangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true)
        {
            // A sub-mesh index past the end grows subMeshCount instead of failing, and indices are
            // not checked against the vertex count; Unity reports an error for either case instead
            // of storing the triangles.
            if (submesh >= triangles.Length) subMeshCount = submesh + 1;
            Copy(triangles[submesh], inTriangles, trianglesStart, trianglesLength);
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (vertices.Count == 0)
            {
                bounds = default;
                return;
            }
            Bounds b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var sum = new Vector3[vertices.Count];
            foreach (List<int> list in triangles)
                for (int i = 0; i + 2 < list.Count; i += 3)
                {
                    Vector3 a = vertices[list[i]], b = vertices[list[i + 1]], c = vertices[list[i + 2]];
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    sum[list[i]] += n;
                    sum[list[i + 1]] += n;
                    sum[list[i + 2]] += n;
                }
            normals.Clear();
            foreach (Vector3 n in sum) normals.Add(n.normalized);
        }

        // Meshes made here carry no skin: no bone influences.
        public Unity.Collections.NativeArray<byte> GetBonesPerVertex()
            => new Unity.Collections.NativeArray<byte>(vertices.Count, Unity.Collections.Allocator.Temp);
        public Unity.Collections.NativeArray<BoneWeight1> GetAllBoneWeights()
            => new Unity.Collections.NativeArray<BoneWeight1>(0, Unity.Collections.Allocator.Temp);

        public static MeshDataArray AcquireReadOnlyMeshData(Mesh mesh) => new MeshDataArray(new[] { new MeshData(mesh) });

        public struct MeshDataArray : IDisposable
        {
            readonly MeshData[] items;
            internal MeshDataArray(MeshData[] items) { this.items = items; }
            public int Length => items != null ? items.Length : 0;
            public MeshData this[int index] => items[index];
            public void Dispose() { }
        }

        public struct MeshData
        {
            readonly Mesh mesh;
            internal MeshData(Mesh mesh) { this.mesh = mesh; }
            public int vertexCount => mesh.vertices.Count;

            public bool HasVertexAttribute(VertexAttribute attr)
                => attr == VertexAttribute.Position ? mesh.vertices.Count > 0 : attr == VertexAttribute.Normal && mesh.normals.Count > 0;

            public void GetVertices(Unity.Collections.NativeArray<Vector3> outVertices)
            {
                for (int i = 0; i < mesh.vertices.Count && i < outVertices.Length; i++) outVertices[i] = mesh.vertices[i];
            }

            public void GetNormals(Unity.Collections.NativeArray<Vector3> outNormals)
            {
                for (int i = 0; i < mesh.normals.Count && i < outNormals.Length; i++) outNormals[i] = mesh.normals[i];
            }
        }
    }

    public struct BoneWeight1
    {
        public float weight { get; set; }
        public int boneIndex { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
}

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position = 0, Normal = 1 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}

namespace Unity.Collections
{
    public enum Allocator { Temp = 2 }
    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    // A managed array under the engine's native-array name.
    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] items;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            // The allocator and options are ignored and the array is always cleared, unlike Unity,
            // where UninitializedMemory leaves the contents undefined.
            items = new T[length];
        }

        public bool IsCreated => items != null;
        public int Length => items != null ? items.Length : 0;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public void CopyTo(T[] array) => Array.Copy(items, array, Length);
        public void Dispose() { items = null; }
    }
}
