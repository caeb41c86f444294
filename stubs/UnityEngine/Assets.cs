// Stand-in for Unity's assets: textures, sprites, shaders, materials, meshes (with real normal and
// bounds math), fonts, and AssetBundle. The stand-in bundle is UTF-8 text, one asset a line:
// "<Type> <name>" at column 0; lines under a GameObject indented two spaces a level name its child
// objects; '#' lines are comments. After a GameObject's name, "x,y,z" is its local position,
// "rot=x,y,z" its local euler angles, and other words name blank components to add (a MeshFilter
// or MeshCollider gets an empty Mesh, a renderer a blank Material). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Textures, materials and meshes are kept only as in-memory data and never reach a GPU, and
    /// bundles are read from the text format described above instead of Unity's binary one. Where
    /// Unity would refuse an unknown shader or adjust an out-of-range pixel, this stub behaves
    /// differently, as noted below.
    /// </summary>
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] m_pixels = new Color[0];
        private Texture2D() { }

        /// <summary>
        /// The format and mip-chain arguments are ignored here, so every texture holds just width
        /// times height colours. Unity instead allocates the texture in the asked format and adds
        /// mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width; m_height = height;
            m_pixels = new Color[width * height];
        }

        /// <summary>
        /// A coordinate outside the texture is dropped silently in this stub, whereas Unity clamps
        /// or repeats it according to the texture's wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = color;
        }

        /// <summary>Would upload the pixels to the GPU; there is none.</summary>
        public void Apply() { }
    }

    public class Sprite : Object
    {
        private Texture2D m_texture;
        private Rect m_rect;
        private Vector2 m_pivot;
        private float m_pixelsPerUnit;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { m_texture = texture, m_rect = rect, m_pivot = pivot, m_pixelsPerUnit = pixelsPerUnit };
    }

    public class Font : Object { }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();
        /// <summary>A renderer that draws nothing supports every shader.</summary>
        public bool isSupported => true;

        /// <summary>The one shader of that name.</summary>
        public static Shader Find(string name)
        {
            // In this stub any name gives a shader, made once and then reused, whereas Unity's
            // Shader.Find returns null for a shader it cannot find.
            if (!s_found.TryGetValue(name, out Shader s)) s_found[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>Holds the colours, textures and keywords set on it; it has a property once one is set.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        private Material() { }
        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name; shader = source.shader; mainTextureOffset = source.mainTextureOffset;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get; set; }
        public bool HasProperty(string name) => m_colors.ContainsKey(name) || m_textures.ContainsKey(name);
        public Color GetColor(string name) => m_colors.TryGetValue(name, out Color c) ? c : default;
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) => m_textures[name] = value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    }

    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        private int[] m_triangles = new int[0];

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set { m_vertices = (Vector3[])value.Clone(); if (m_normals.Length != value.Length) m_normals = new Vector3[0]; }
        }

        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = (Vector3[])value.Clone(); }

        /// <summary>Setting the triangles recalculates the bounds, as in Unity.</summary>
        public int[] triangles { get => (int[])m_triangles.Clone(); set { m_triangles = (int[])value.Clone(); RecalculateBounds(); } }

        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Each vertex gets the normalized sum of the face normals of its triangles; a
        /// face (a, b, c) faces Cross(b - a, c - a), i.e. clockwise winding is the front.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                Vector3 f = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]).normalized;
                n[a] += f; n[b] += f; n[c] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }
    }

    public class AssetBundle : Object
    {
        private static readonly Dictionary<string, Type> s_types = new[]
        {
            typeof(GameObject), typeof(AudioClip), typeof(Material), typeof(Texture2D), typeof(Sprite), typeof(Shader),
            typeof(Mesh), typeof(AnimationClip), typeof(RuntimeAnimatorController),
        }.ToDictionary(t => t.Name);

        private readonly List<Object> m_assets = new List<Object>();
        private GameObject m_container;

        /// <summary>Reads the stand-in's text format (see the top of this file); null if the data is not such text.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            string text;
            try { text = new UTF8Encoding(false, true).GetString(binary); }
            catch (ArgumentException) { return null; }
            if (text.IndexOf('\0') >= 0) return null;
            var lines = new List<(int level, Type type, string name)>();
            int depth = -1;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd(), body = line.TrimStart(' ');
                if (body.Length == 0 || body.StartsWith("#")) continue;
                int indent = line.Length - body.Length, sp = body.IndexOf(' ');
                if (indent == 0)
                {
                    if (sp <= 0 || !s_types.TryGetValue(body.Substring(0, sp), out Type type) || body.Substring(sp + 1).Trim().Length == 0) return null;
                    lines.Add((0, type, body.Substring(sp + 1).Trim()));
                    depth = type == typeof(GameObject) ? 0 : -1;
                }
                else
                {
                    if (indent % 2 != 0 || depth < 0 || indent / 2 > depth + 1) return null;
                    lines.Add((indent / 2, null, body));
                    depth = indent / 2;
                }
            }
            if (lines.Count == 0) return null;

            var bundle = new AssetBundle { m_container = new GameObject("AssetBundle (hidden)") };
            bundle.m_container.SetActive(false);
            var stack = new List<Transform>();
            foreach (var (level, type, name) in lines)
            {
                if (type == null || type == typeof(GameObject))
                {
                    string[] words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var go = new GameObject(words[0]);
                    foreach (string word in words.Skip(1)) Describe(go, word);
                    Transform parent = type == null ? stack[level - 1] : bundle.m_container.transform;
                    go.transform.SetParent(parent, false);
                    stack.RemoveRange(level, stack.Count - level);
                    stack.Add(go.transform);
                    if (type != null) bundle.m_assets.Add(go);
                    continue;
                }
                var asset = (Object)Activator.CreateInstance(type, true);
                asset.name = name;
                bundle.m_assets.Add(asset);
            }
            return bundle;
        }

        private static void Describe(GameObject go, string word)
        {
            bool rot = word.StartsWith("rot=");
            float[] v = (rot ? word.Substring(4) : word).Split(',').Select(f => float.TryParse(f,
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x) ? x : float.NaN).ToArray();
            if (v.Length == 3 && !v.Any(float.IsNaN))
            {
                if (rot) go.transform.localRotation = Quaternion.Euler(v[0], v[1], v[2]);
                else go.transform.localPosition = new Vector3(v[0], v[1], v[2]);
                return;
            }
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(a == typeof(Object).Assembly ? "UnityEngine." + word : word))
                .FirstOrDefault(t => t != null && typeof(Component).IsAssignableFrom(t))
                ?? throw new FormatException("Unknown component in bundle: " + word);
            Component c = go.AddComponent(type);
            if (c is MeshFilter mf) mf.sharedMesh = new Mesh();
            if (c is MeshCollider mc) mc.sharedMesh = new Mesh();
            if (c is Renderer r) r.sharedMaterial = new Material(Shader.Find("Standard")) { name = go.name };
        }

        public T LoadAsset<T>(string name) where T : Object => m_assets.Find(a => a is T && a.name == name) as T;
        public T[] LoadAllAssets<T>() where T : Object => m_assets.OfType<T>().ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object a in m_assets) DestroyImmediate(a);
                DestroyImmediate(m_container);
            }
            m_assets.Clear();
        }
    }
}
