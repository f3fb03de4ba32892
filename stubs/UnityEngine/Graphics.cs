// Stand-in for the Unity engine's assets and renderers (UnityEngine): meshes, shaders, materials,
// textures (decoded by StbImageSharp), sprites and the renderer components. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] positions = new Vector3[0], normalArray = new Vector3[0], tangentArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        Color32[] colorArray = new Color32[0];
        BoneWeight[] weightArray = new BoneWeight[0];
        Matrix4x4[] poseArray = new Matrix4x4[0];
        int[] indexArray = new int[0];
        internal bool dynamic;
        public bool isReadable { get; private set; } = true;
        /// <summary>
        /// The mesh this one was instantiated from, if any (the stand-in keeps it for the host).
        /// </summary>
        public Mesh copiedFrom { get; private set; }
        /// <summary>
        /// Unlike Unity, which also logs an error when a non-readable mesh's data is read, this
        /// stub returns an empty array without any message.
        /// </summary>
        T[] Read<T>(T[] data) => isReadable ? (T[])data.Clone() : new T[0];
        /// <summary>
        /// With 16-bit indices a mesh holds at most 65535 vertices; a longer vertex array is
        /// refused with an error and the mesh keeps its old vertices.
        /// </summary>
        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get => Read(positions); set { if (indexFormat == Rendering.IndexFormat.UInt16 && value.Length > 65535) Debug.LogError("Mesh " + name + ": " + value.Length + " vertices need 32-bit indices."); else positions = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get => Read(normalArray); set => normalArray = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => Read(uvArray); set => uvArray = (Vector2[])value.Clone(); }
        public Color32[] colors32 { get => Read(colorArray); set => colorArray = (Color32[])value.Clone(); }
        public BoneWeight[] boneWeights { get => Read(weightArray); set => weightArray = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])poseArray.Clone(); set => poseArray = (Matrix4x4[])value.Clone(); }
        public int[] triangles { get => Read(indexArray); set => indexArray = (int[])value.Clone(); }
        public int vertexCount => positions.Length;
        public Bounds bounds { get; set; }
        public void SetVertices(List<Vector3> list) => vertices = list.ToArray();
        /// <summary>
        /// The submesh argument is ignored and the list replaces all triangles of the mesh, whereas
        /// Unity sets only the given submesh's triangles.
        /// </summary>
        public void SetTriangles(List<int> list, int submesh) => triangles = list.ToArray();
        public void MarkDynamic() => dynamic = true;
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        internal Mesh Copy()
        {
            var copy = (Mesh)MemberwiseClone();
            copy.name = name + "(Clone)"; copy.copiedFrom = this; copy.dynamic = false;
            return copy;
        }
        public void RecalculateBounds()
        {
            if (positions.Length == 0) { bounds = default; return; }
            var b = new Bounds(positions[0], Vector3.zero);
            foreach (var p in positions) b.Encapsulate(p);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var sum = new Vector3[positions.Length];
            ForTriangles((a, b, c, face, _) => { sum[a] += face; sum[b] += face; sum[c] += face; });
            normalArray = sum.Select(n => n.normalized).ToArray();
        }
        /// <summary>
        /// Tangents follow the direction in which the first UV coordinate grows on each face.
        /// </summary>
        public void RecalculateTangents()
        {
            var sum = new Vector3[positions.Length];
            if (uvArray.Length == positions.Length)
                ForTriangles((a, b, c, _, e) =>
                {
                    float du1 = uvArray[b].x - uvArray[a].x, du2 = uvArray[c].x - uvArray[a].x, dv1 = uvArray[b].y - uvArray[a].y, dv2 = uvArray[c].y - uvArray[a].y, d = du1 * dv2 - du2 * dv1;
                    if (Math.Abs(d) < 1e-12f) return;
                    var t = (e.Item1 * dv2 - e.Item2 * dv1) / d;
                    sum[a] += t; sum[b] += t; sum[c] += t;
                });
            tangentArray = sum.Select((t, i) => (i < normalArray.Length ? t - normalArray[i] * Vector3.Dot(normalArray[i], t) : t).normalized).ToArray();
        }
        void ForTriangles(Action<int, int, int, Vector3, (Vector3, Vector3)> face)
        {
            for (int i = 0; i + 2 < indexArray.Length; i += 3)
            {
                int a = indexArray[i], b = indexArray[i + 1], c = indexArray[i + 2];
                Vector3 e1 = positions[b] - positions[a], e2 = positions[c] - positions[a];
                face(a, b, c, Vector3.Cross(e1, e2), (e1, e2));
            }
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        internal readonly HashSet<string> properties;
        static Shader() { new Shader("Sprites/Default", "_MainTex", "_Color"); }
        /// <summary>
        /// A shader with the named properties, found by Shader.Find from then on.
        /// </summary>
        public Shader(string name, params string[] properties)
        {
            // Unity's Shader has no public constructor; in this stub a shader exists for Find only
            // once it is built here, and a later one with the same name replaces it.
            this.name = name; this.properties = new HashSet<string>(properties);
            shaders[name] = this;
        }
        public static Shader Find(string name) => shaders.TryGetValue(name, out var shader) ? shader : null;
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> values;
        readonly HashSet<string> keywords;
        readonly Dictionary<string, string> tags;
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public Vector2 mainTextureOffset { get; set; }
        public Material(Shader shader)
        {
            this.shader = shader;
            values = new Dictionary<string, object>(); keywords = new HashSet<string>(); tags = new Dictionary<string, string>();
        }
        public Material(Material source)
        {
            name = source.name; shader = source.shader; renderQueue = source.renderQueue;
            mainTextureScale = source.mainTextureScale; mainTextureOffset = source.mainTextureOffset;
            values = new Dictionary<string, object>(source.values); keywords = new HashSet<string>(source.keywords); tags = new Dictionary<string, string>(source.tags);
        }
        public Texture2D mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string property) => shader && shader.properties.Contains(property);
        public void SetTexture(string property, Texture2D texture) => values[property] = texture;
        public Texture2D GetTexture(string property) => values.TryGetValue(property, out var v) ? v as Texture2D : null;
        public void SetColor(string property, Color color) => values[property] = color;
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : default;
        public void SetFloat(string property, float value) => values[property] = value;
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Texture2D : Object
    {
        Color32[] pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public bool isReadable { get; private set; } = true;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        /// <summary>
        /// Pixels are stored RGBA32, row 0 at the bottom, whatever format is asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; pixels = new Color32[width * height];
        }
        public static Texture2D blackTexture { get; } = Solid("UnityBlack", new Color32(0, 0, 0, 0));
        public static Texture2D whiteTexture { get; } = Solid("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D normalTexture { get; } = Solid("UnityNormalMap", new Color32(128, 128, 255, 128));
        static Texture2D Solid(string name, Color32 color)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            t.SetPixels32(Enumerable.Repeat(color, 16).ToArray());
            return t;
        }
        internal bool Decode(byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            width = image.Width; height = image.Height; pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int o = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color32(image.Data[o], image.Data[o + 1], image.Data[o + 2], image.Data[o + 3]);
                }
            return true;
        }
        Color Pixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color GetPixelBilinear(float u, float v)
        {
            // Unity throws UnityException for a non-readable texture, not
            // InvalidOperationException.
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            float x = u * width - .5f, y = v * height - .5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color Mix(Color a, Color b, float t) => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
            // Neighbouring texels are always clamped at the edges, while Unity wraps or clamps
            // them according to the texture's wrapMode, which this stub lacks.
            return Mix(Mix(Pixel(x0, y0), Pixel(x0 + 1, y0), fx), Mix(Pixel(x0, y0 + 1), Pixel(x0 + 1, y0 + 1), fx), fy);
        }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// There is no length or readability check: an array whose length differs from width times
        /// height is taken as is, where Unity rejects it.
        /// </summary>
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes PNG or JPEG data into the texture, which takes the image's size; false if it does not decode.
        /// </summary>
        public static bool LoadImage(this Texture2D texture, byte[] data) => texture.Decode(data);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100) =>
            new Sprite { name = texture.name, texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class Renderer : Behaviour
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public virtual Bounds localBounds { get; set; }
    }

    /// <summary>
    /// Setting localBounds on a MeshRenderer stores a value that the getter never returns, since it
    /// always reads the mesh's bounds; in Unity a set value overrides them.
    /// </summary>
    public sealed class MeshRenderer : Renderer
    {
        /// <summary>
        /// The bounds of the mesh in this object's MeshFilter.
        /// </summary>
        public override Bounds localBounds { get { var filter = GetComponent<MeshFilter>(); return filter && filter.sharedMesh ? filter.sharedMesh.bounds : default; } }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneArray = new Transform[0];
        public Transform[] bones { get => (Transform[])boneArray.Clone(); set => boneArray = (Transform[])value.Clone(); }
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// An empty body: Unity's LODGroup has LOD levels and methods such as SetLODs, none of which
    /// exist here.
    /// </summary>
    public sealed class LODGroup : Component
    {
    }

    public static class Debug
    {
        /// <summary>
        /// All three levels write the same plain line to the console, while Unity tags each message
        /// with its log type.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum RenderQueue { Geometry = 2000 }
    public enum BlendMode { Zero = 0, One = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
