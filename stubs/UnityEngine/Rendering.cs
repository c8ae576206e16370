// Stands in for part of Unity's UnityEngine assembly: renderers, meshes, materials, shaders, textures, cameras, lights.
// Nothing is rendered: each keeps what is set on it; textures hold real pixels.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Renderers find their mesh either through a MeshFilter on the same object or directly, and
    /// turn its local box into a world box. Meshes keep copies of their vertex and index arrays and
    /// build one shared cube or sphere per kind on demand. Materials keep set values in
    /// dictionaries, and each float, colour or texture set on one is added to its shader's property
    /// list. Textures hold Color32 pixels, which LoadImage, SetPixel, SetPixels32, ReadPixels and
    /// Blit fill.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum CullMode { Off, Front, Back }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, AnyEmissive = 3, EmissiveIsBlack = 4 }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }

        // The world box around the mesh's own bounds; a point at the object without a mesh.
        public Bounds bounds
        {
            get
            {
                var mesh = MeshShown;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var m = transform.localToWorldMatrix;
                Bounds local = mesh.bounds, world = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
                for (int k = 1; k < 8; k++)
                    world.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1))));
                return world;
            }
        }

        internal virtual Mesh MeshShown => null;
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh MeshShown => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        internal override Mesh MeshShown => sharedMesh;
    }

    public sealed class MeshFilter : Component
    {
        private bool _ownMesh;

        public Mesh sharedMesh { get; set; }

        // As in Unity: the first read makes this filter its own copy of the shared mesh.
        public Mesh mesh
        {
            get
            {
                if (!_ownMesh && sharedMesh != null) { sharedMesh = Instantiate(sharedMesh); _ownMesh = true; }
                return sharedMesh;
            }
            set { sharedMesh = value; _ownMesh = true; }
        }
    }

    public sealed class Mesh : Object
    {
        private static readonly Dictionary<PrimitiveType, Mesh> Primitives = new Dictionary<PrimitiveType, Mesh>();
        private Vector3[] _vertices = new Vector3[0];
        private int[] _triangles = new int[0];

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];

        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set
            {
                // Unity logs an error for out-of-range indices and does not throw; this stub
                // throws an ArgumentException.
                if (value.Any(i => i < 0 || i >= _vertices.Length)) throw new ArgumentException("Mesh.triangles: some indices are referencing out of bounds vertices.");
                _triangles = (int[])value.Clone();
            }
        }

        // Hints for uploading to a GPU, which there is none of.
        public void MarkDynamic() { }
        /// <summary>
        /// The flag is ignored here, so the mesh stays readable; in Unity, passing true frees the
        /// CPU copy of the mesh data.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex gets the area-weighted mean of the normals of the triangles it belongs to.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int t = 0; t + 2 < _triangles.Length; t += 3)
            {
                int a = _triangles[t], b = _triangles[t + 1], c = _triangles[t + 2];
                var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        // Unity's built-in cube (1 m) and sphere (1 m across), shared by every primitive of the kind.
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (Primitives.TryGetValue(type, out var found) && found != null) return found;
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            if (type == PrimitiveType.Cube)
            {
                foreach (var f in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                {
                    var u = Mathf.Abs(f.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, f);
                    var v = Vector3.Cross(f, u);
                    int s = verts.Count;
                    for (int k = 0; k < 4; k++)
                    {
                        float a = k == 1 || k == 2 ? 1f : -1f, b = k >= 2 ? 1f : -1f;
                        verts.Add((f + u * a + v * b) * 0.5f);
                        uvs.Add(new Vector2((a + 1f) / 2f, (b + 1f) / 2f));
                    }
                    tris.AddRange(new[] { s, s + 1, s + 2, s, s + 2, s + 3 });
                }
            }
            else if (type == PrimitiveType.Sphere)
            {
                const int rings = 12, segments = 24;
                for (int r = 0; r <= rings; r++)
                    for (int s = 0; s <= segments; s++)
                    {
                        float th = Mathf.PI * r / rings, ph = 2f * Mathf.PI * s / segments;
                        verts.Add(new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * 0.5f);
                        uvs.Add(new Vector2((float)s / segments, 1f - (float)r / rings));
                        if (r < rings && s < segments)
                        {
                            int a = r * (segments + 1) + s, b = a + segments + 1;
                            tris.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                        }
                    }
            }
            else throw new NotSupportedException($"The stand-in makes only cube and sphere primitives, not {type}.");
            var mesh = new Mesh { name = type.ToString(), vertices = verts.ToArray(), triangles = tris.ToArray(), uv = uvs.ToArray() };
            mesh.RecalculateNormals();
            return Primitives[type] = mesh;
        }
    }

    /// <summary>Without shader sources every shader takes every property: HasProperty is true, an unset colour reads
    /// white, an unset float zero and an unset texture null. What is set on a material is also what its shader lists.</summary>
    public class Material : Object
    {
        private static Material _default;
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private int _renderQueue = -1;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _renderQueue = source._renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
            foreach (var kv in source._colors) _colors[kv.Key] = kv.Value;
            foreach (var kv in source._textures) _textures[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
        }

        // What CreatePrimitive's renderers get, as Unity's Default-Material.
        internal static Material Default => _default == null ? _default = new Material(Shader.Find("Standard")) { name = "Default-Material" } : _default;

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        // -1 means the shader's own queue: geometry, 2000.
        public int renderQueue { get => _renderQueue >= 0 ? _renderQueue : 2000; set => _renderQueue = value; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string name) => true;

        public void SetFloat(string name, float value) { _floats[name] = value; shader?.Learn(name, ShaderPropertyType.Float); }
        public void SetColor(string name, Color value) { _colors[name] = value; shader?.Learn(name, ShaderPropertyType.Color); }
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public Color GetColor(string name) => _colors.TryGetValue(name, out var v) ? v : Color.white;
        public Color GetColor(int nameID) => GetColor(Shader.NameOf(nameID));
        public void SetTexture(string name, Texture value) { _textures[name] = value; shader?.Learn(name, ShaderPropertyType.Texture); }
        public Texture GetTexture(string name) => _textures.TryGetValue(name, out var v) ? v : null;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<string> IdNames = new List<string>();
        private readonly List<(string Name, ShaderPropertyType Type)> _properties = new List<(string, ShaderPropertyType)>();

        private Shader() { }

        // Any name is found: there are no shader files here to miss.
        public static Shader Find(string name)
        {
            if (!Found.TryGetValue(name, out var s) || s == null) Found[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) { Ids[name] = id = IdNames.Count; IdNames.Add(name); }
            return id;
        }

        internal static string NameOf(int id) => IdNames[id];

        /// <summary>
        /// This stub always reports true, unlike Unity, where the answer depends on the shader and
        /// the graphics hardware.
        /// </summary>
        public bool isSupported => true;
        public int GetPropertyCount() => _properties.Count;
        public string GetPropertyName(int index) => _properties[index].Name;
        public int GetPropertyNameId(int index) => PropertyToID(_properties[index].Name);
        public ShaderPropertyType GetPropertyType(int index) => _properties[index].Type;

        internal void Learn(string name, ShaderPropertyType type)
        {
            if (!_properties.Exists(p => p.Name == name)) _properties.Add((name, type));
        }
    }

    /// <summary>Pixels are kept bottom row first, as in Unity.</summary>
    public class Texture : Object
    {
        internal Color32[] _pixels = new Color32[0];
        private int _width, _height;

        public int width => _width;
        public int height => _height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h)
        {
            _width = w;
            _height = h;
            _pixels = new Color32[w * h];
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The format, mip-chain and linear arguments are ignored: pixels are always stored as
        /// Color32, with no mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Resize(width, height); }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4) { name = "UnityWhite" };
                Array.Fill(_white._pixels, new Color32(255, 255, 255, 255));
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are dropped in this stub; Unity clamps or repeats
            // them according to the wrap mode.
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length < _pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        /// <summary>Copies from the active render texture (nothing when there is none: the screen has no pixels here).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            if (from == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        _pixels[dy * width + dx] = from._pixels[sy * from.width + sx];
                }
        }

        // Uploads to the GPU; there is none, and the pixels stay readable.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Decodes PNG (or JPG) bytes and takes the image's size.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            int w = img.Width, h = img.Height;
            Resize(w, h);
            var d = img.Data;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    _pixels[y * w + x] = new Color32(d[s], d[s + 1], d[s + 2], d[s + 3]);
                }
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { Resize(width, height); }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture and ignores the format and read/write arguments, unlike
        /// Unity, which reuses pooled temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the target, scaled to its size (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // With a null target, Unity draws to the screen; this stub does nothing.
            if (dest == null || source.width == 0 || source.height == 0) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest._pixels[y * dest.width + x] = source._pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main => Alive<Camera>(false).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        public static Camera[] allCameras => Alive<Camera>(false).Where(c => c.enabled).ToArray();

        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    public sealed class Font : Object
    {
        public Font() { }

        /// <summary>
        /// The size is ignored and no system font is looked up; the font only carries the name.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }

    public static class RenderSettings
    {
        public static float fogDensity { get; set; } = 0.01f;
        public static Color fogColor { get; set; } = Color.gray;
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
    }
}
