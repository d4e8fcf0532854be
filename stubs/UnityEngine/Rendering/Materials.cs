// Stand-in for UnityEngine's Shader, Material, MaterialPropertyBlock, Texture, Texture2D and Sprite:
// plain holders, nothing is drawn; every property written can be read back.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        // Stand-in: names listed here are not found, so a test can take the missing-shader path.
        public static readonly HashSet<string> Unavailable = new HashSet<string>();

        /// <summary>
        /// Any non-empty name not in Unavailable gives a shader, made on first request and then
        /// reused; Unity's Shader.Find returns null for a shader that is not in the project or
        /// build.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name) || Unavailable.Contains(name))
                return null;
            if (!Found.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name };
                Found[name] = shader;
            }
            return shader;
        }

        /// <summary>
        /// Ids count up from 1 in the order names are first asked for, with null taken as the empty
        /// name. Unity's ids are other numbers, but they too stay the same for a name.
        /// </summary>
        public static int PropertyToID(string name)
        {
            name ??= "";
            if (!Ids.TryGetValue(name, out int id))
            {
                id = Ids.Count + 1;
                Ids[name] = id;
            }
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private int _renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var p in source._colors) _colors[p.Key] = p.Value;
            foreach (var p in source._floats) _floats[p.Key] = p.Value;
            foreach (var p in source._ints) _ints[p.Key] = p.Value;
            foreach (var p in source._textures) _textures[p.Key] = p.Value;
            foreach (var p in source._tags) _tags[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
            _renderQueue = source._renderQueue;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        // -1 means the shader's own queue, which is Geometry (2000) for every stand-in shader.
        public int renderQueue
        {
            get => _renderQueue >= 0 ? _renderQueue : 2000;
            set => _renderQueue = value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        /// <summary>
        /// Only properties already set on this material count here; Unity answers from the
        /// properties the shader declares, whether or not they were set.
        /// </summary>
        public bool HasProperty(int nameID) =>
            _colors.ContainsKey(nameID) || _floats.ContainsKey(nameID) || _ints.ContainsKey(nameID) || _textures.ContainsKey(nameID);

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float f) ? f : _ints.TryGetValue(nameID, out int i) ? i : 0f;

        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => _ints[nameID] = value;
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));
        public int GetInt(int nameID) => _ints.TryGetValue(nameID, out int i) ? i : _floats.TryGetValue(nameID, out float f) ? (int)f : 0;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture t) ? t : null;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) _tags.Remove(tag);
            else _tags[tag] = val;
        }
    }

    // Per-renderer overrides: a renderer keeps its own copy, so what is set is what is read back.
    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// Only colors and floats are kept; Unity's block also holds textures, vectors, matrices
        /// and more.
        /// </summary>
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();

        public void Clear()
        {
            _colors.Clear();
            _floats.Clear();
        }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color c) ? c : new Color(0f, 0f, 0f, 0f);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float f) ? f : 0f;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            if (other == null) return;
            foreach (var p in other._colors) _colors[p.Key] = p.Value;
            foreach (var p in other._floats) _floats[p.Key] = p.Value;
        }
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;

        // A blank asset (e.g. from a bundle) is a 4x4 white texture.
        public Texture2D() : this(4, 4)
        {
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Color.white;
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored and no mip levels are made, unlike Unity, which allocates them when
        /// it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = height;
            format = textureFormat;
            _pixels = new Color[System.Math.Max(0, width * height)];
        }

        public TextureFormat format { get; }

        // Stand-in: how many times Apply uploaded the pixels.
        public int appliedCount { get; private set; }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            _pixels[y * width + x] = color;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < _pixels.Length)
                throw new System.ArgumentException("Texture2D.SetPixels32: array is too small");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = colors[i];
        }

        /// <summary>
        /// Only the counter changes; Unity uploads the pixels to the GPU here.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => appliedCount++;
    }

    public sealed class Sprite : Object
    {
    }
}
