// Stand-in for Unity's assets: Texture2D holding RGBA pixels (rows bottom-up, as in Unity) with
// PNG and JPG through SixLabors.ImageSharp, Sprite, Material and Shader keeping their properties,
// TextAsset, Resources loading from the build output's Resources/ folder, and the audio, camera
// and animator components keeping what is set on them. Nothing is rendered: ReadPixels reads a
// blank screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Formats.Jpeg;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D keeps every pixel in one byte array in R, G, B, A order whatever its format, and
    /// its pixel, loading and encoding methods read and write that array, flipping rows against
    /// ImageSharp's top-down order; Resources hands out one cached object per file and kind.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        internal int w;
        internal int h;
        public virtual int width { get { return w; } set { w = value; } }
        public virtual int height { get { return h; } set { h = value; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>RGBA, 4 bytes a pixel, the bottom row first.</summary>
        internal byte[] data;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipmap) : this(width, height, format, mipmap, false) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipmap, bool linear)
        {
            this.format = format;
            w = width;
            h = height;
            data = new byte[width * height * 4];
        }

        internal override Object CloneAsset()
        {
            Texture2D copy = (Texture2D)base.CloneAsset();
            copy.data = (byte[])data.Clone();
            return copy;
        }

        public bool Resize(int width, int height)
        {
            w = width;
            h = height;
            data = new byte[width * height * 4];
            return true;
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps) { }

        /// <summary>
        /// For an ARGB32 texture Unity lays raw bytes out A, R, G, B, but here they are read back
        /// as R, G, B, A.
        /// </summary>
        public void LoadRawTextureData(byte[] raw)
        {
            if (raw.Length < data.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            Buffer.BlockCopy(raw, 0, data, 0, data.Length);
        }

        public void LoadRawTextureData(IntPtr raw, int size)
        {
            if (size < data.Length) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            System.Runtime.InteropServices.Marshal.Copy(raw, data, 0, data.Length);
        }

        public Color32[] GetPixels32()
        {
            Color32[] px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
            return px;
        }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length && i < w * h; i++)
            {
                data[i * 4] = colors[i].r;
                data[i * 4 + 1] = colors[i].g;
                data[i * 4 + 2] = colors[i].b;
                data[i * 4 + 3] = colors[i].a;
            }
        }

        public void SetPixels(Color[] colors) { SetPixels32(Array.ConvertAll(colors, c => (Color32)c)); }

        public Color GetPixel(int x, int y)
        {
            // Coordinates always clamp here, GetPixelBilinear's edge samples too, whatever
            // wrapMode is; Unity clamps or repeats them by the wrap mode.
            x = Mathf.Clamp(x, 0, w - 1);
            y = Mathf.Clamp(y, 0, h - 1);
            int i = (y * w + x) * 4;
            return new Color32(data[i], data[i + 1], data[i + 2], data[i + 3]);
        }

        public void SetPixel(int x, int y, Color c)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            Color32 c32 = c;
            int i = (y * w + x) * 4;
            data[i] = c32.r; data[i + 1] = c32.g; data[i + 2] = c32.b; data[i + 3] = c32.a;
        }

        public Color GetPixelBilinear(float u, float v)
        {
            if (w == 0 || h == 0) return Color.clear;
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx);
            Color top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }

        /// <summary>Nothing is rendered here: the screen reads as opaque black.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, Color.black);
            }
        }

        public bool LoadImage(byte[] bytes) { return LoadImage(bytes, false); }

        public bool LoadImage(byte[] bytes, bool markNonReadable)
        {
            try
            {
                // ImageSharp decodes any format it knows, unlike Unity's LoadImage, which takes
                // only PNG and JPG; markNonReadable is ignored, so the texture stays readable.
                using (Image<Rgba32> img = Image.Load<Rgba32>(bytes))
                {
                    w = img.Width;
                    h = img.Height;
                    data = new byte[w * h * 4];
                    for (int y = 0; y < h; y++)
                    {
                        for (int x = 0; x < w; x++)
                        {
                            Rgba32 p = img[x, h - 1 - y];
                            int i = (y * w + x) * 4;
                            data[i] = p.R; data[i + 1] = p.G; data[i + 2] = p.B; data[i + 3] = p.A;
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                // Unity shows a red "?" texture for data it cannot read.
                Resize(8, 8);
                return false;
            }
        }

        internal Image<Rgba32> ToImage()
        {
            Image<Rgba32> img = new Image<Rgba32>(Math.Max(w, 1), Math.Max(h, 1));
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = (y * w + x) * 4;
                    img[x, h - 1 - y] = new Rgba32(data[i], data[i + 1], data[i + 2], data[i + 3]);
                }
            }
            return img;
        }

        public byte[] EncodeToPNG()
        {
            using (Image<Rgba32> img = ToImage())
            using (MemoryStream ms = new MemoryStream())
            {
                img.SaveAsPng(ms);
                return ms.ToArray();
            }
        }

        public byte[] EncodeToJPG() { return EncodeToJPG(75); }

        public byte[] EncodeToJPG(int quality)
        {
            using (Image<Rgba32> img = ToImage())
            using (MemoryStream ms = new MemoryStream())
            {
                img.SaveAsJpeg(ms, new JpegEncoder { Quality = Mathf.Clamp(quality, 1, 100) });
                return ms.ToArray();
            }
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture != null ? texture.name : "" };
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, unlike Unity, which returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    /// <summary>Keeps the colours, numbers and textures set on it.</summary>
    public class Material : Object
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Material(Material source)
        {
            shader = source.shader;
            props = new Dictionary<string, object>(source.props);
            name = source.name;
        }

        internal override Object CloneAsset()
        {
            Material copy = (Material)base.CloneAsset();
            copy.props = new Dictionary<string, object>(props);
            return copy;
        }

        T Get<T>(string n) { return props.TryGetValue(n, out object v) && v is T t ? t : default(T); }

        public Color GetColor(string n) { return props.TryGetValue(n, out object v) && v is Color c ? c : Color.white; }
        public void SetColor(string n, Color value) { props[n] = value; }
        public void SetFloat(string n, float value) { props[n] = value; }
        /// <summary>
        /// A value stored by SetFloat reads as 0 here, since Get matches the stored type; Unity
        /// keeps int and float properties as one number.
        /// </summary>
        public int GetInt(string n) { return Get<int>(n); }
        public void SetInt(string n, int value) { props[n] = value; }
        public Texture GetTexture(string n) { return Get<Texture>(n); }
        public void SetTexture(string n, Texture value) { props[n] = value; }
    }

    public class TextAsset : Object
    {
        public byte[] bytes { get; }
        public string text { get { return System.Text.Encoding.UTF8.GetString(bytes); } }

        public TextAsset(string text) : this(System.Text.Encoding.UTF8.GetBytes(text)) { }
        internal TextAsset(byte[] bytes) { this.bytes = bytes; }
        public override string ToString() { return text; }
    }

    /// <summary>Loads from Resources/ beside the program: text as TextAsset, PNG/JPG as Texture2D or Sprite.</summary>
    public static class Resources
    {
        static readonly string[] textExt = { ".txt", ".json", ".bytes", ".xml", ".csv" };
        static readonly string[] imageExt = { ".png", ".jpg", ".jpeg" };
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        static string Root { get { return Path.Combine(AppContext.BaseDirectory, "Resources"); } }

        public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }

        public static Object Load(string path, Type type)
        {
            foreach (string ext in typeof(TextAsset).IsAssignableFrom(type) ? textExt : type == typeof(Object) ? textExt.Concat(imageExt) : imageExt)
            {
                string file = Path.Combine(Root, path + ext);
                if (File.Exists(file)) return LoadFile(file, type);
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object { return LoadAll(path, typeof(T)).Cast<T>().ToArray(); }

        public static Object[] LoadAll(string path) { return LoadAll(path, typeof(Object)); }

        static Object[] LoadAll(string path, Type type)
        {
            string dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return new Object[0];
            return Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => LoadFile(f, type)).Where(o => o != null).ToArray();
        }

        static Object LoadFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            bool image = imageExt.Contains(ext);
            if (!image && !textExt.Contains(ext)) return null;
            if (image ? typeof(TextAsset).IsAssignableFrom(type) : !type.IsAssignableFrom(typeof(TextAsset))) return null;
            string key = file + "|" + (image && type == typeof(Sprite) ? "sprite" : "");
            lock (cache)
            {
                if (cache.TryGetValue(key, out Object found)) return found;
                string n = Path.GetFileNameWithoutExtension(file);
                Object asset;
                if (image)
                {
                    Texture2D tex = new Texture2D(2, 2) { name = n };
                    tex.LoadImage(File.ReadAllBytes(file));
                    asset = type == typeof(Sprite) ? (Object)Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f)) : tex;
                }
                else
                {
                    asset = new TextAsset(File.ReadAllBytes(file));
                }
                asset.name = n;
                cache[key] = asset;
                return asset;
            }
        }

        /// <summary>
        /// This unloads nothing: the cache keeps every loaded asset.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation { done = true }; }
    }

    public sealed class AudioClip : Object
    {
        public int samples { get; internal set; }
        public int frequency { get; internal set; } = 44100;
        public float length { get { return samples / (float)frequency; } }
    }

    public enum AudioType { MPEG = 13 }

    /// <summary>Plays nothing: a clip counts as playing from Play until Stop or until its length has passed.</summary>
    public sealed class AudioSource : Behaviour
    {
        float startedAt = -1f;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }

        public bool isPlaying
        {
            get
            {
                if (startedAt < 0f || clip == null) return false;
                return loop || clip.samples == 0 || Time.time - startedAt < clip.length;
            }
        }

        /// <summary>How many times Play was called; not Unity.</summary>
        public int PlayCount { get; private set; }

        public void Play() { Play(0UL); }

        /// <summary>
        /// delaySamples is ignored and playing starts at once, where Unity waits that many samples
        /// at 44.1 kHz.
        /// </summary>
        public void Play(ulong delaySamples)
        {
            startedAt = Time.time;
            PlayCount++;
        }

        public void Stop() { startedAt = -1f; }
    }

    public sealed class Camera : Behaviour
    {
        public float depth { get; set; }
    }

    /// <summary>Keeps the state played and the parameters set.</summary>
    public sealed class Animator : Behaviour
    {
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        public string CurrentState { get; private set; }

        public void Play(string stateName) { CurrentState = stateName; }
        public void SetBool(string n, bool value) { bools[n] = value; }
        public bool GetBool(string n) { return bools.TryGetValue(n, out bool v) && v; }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>Keeps the exposed parameters set on it.</summary>
    public sealed class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();

        /// <summary>
        /// Any name is stored and reported set; Unity returns false for a name that is not an
        /// exposed parameter.
        /// </summary>
        public bool SetFloat(string n, float value) { values[n] = value; return true; }
        public bool GetFloat(string n, out float value) { return values.TryGetValue(n, out value); }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>The host builds the named scene at the end of the frame.</summary>
        public static void LoadScene(string sceneName) { EngineHost.RequestScene(sceneName); }
    }
}

namespace UnityEngine.Analytics
{
    /// <summary>Unity's data privacy service: no user has opted out; the privacy page is a fixed local URL.</summary>
    public static class DataPrivacy
    {
        public static void Initialize() { }

        public static void FetchOptOutStatus(Action<bool> optOutAction = null) { optOutAction?.Invoke(false); }

        public static void FetchPrivacyUrl(Action<string> success, Action<string> failure = null)
        {
            success?.Invoke("https://unity3d.com/legal/privacy-policy");
        }
    }
}

namespace UnityEngine.Rendering
{
    internal static class RenderingNamespace { }
}

namespace UnityEngine.Assertions
{
    internal static class AssertionsNamespace { }
}
