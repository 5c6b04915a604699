// Stand-in for Unity's assets, statics and audio (UnityEngine): textures keep their pixels, sprites
// their rect, compute shaders, buffers and render textures hold data but draw nothing, audio
// sources only track their state. Time, Input and PlayerPrefs hold values that the host sets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1 }
    public enum ComputeBufferType { Default = 0, Structured = 1 }
    public enum CopyTextureSupport { None = 0, Basic = 1 }
    public enum KeyCode { None = 0, Escape = 27, LeftShift = 304, Mouse0 = 323, Mouse1 = 324 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color32[] GetPixels32() => Array.ConvertAll(pixels, c => (Color32)c);
        /// <summary>
        /// Coordinates outside the texture are always clamped here, whatever wrapMode says, where
        /// Unity repeats them when the wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void SetPixels32(Color32[] colors) => pixels = Array.ConvertAll(colors, c => (Color)c);
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Decodes a PNG into bottom-up rows, as Unity keeps them.</summary>
        public bool LoadImage(byte[] data)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            width = image.Width;
            height = image.Height;
            pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            return true;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public bool enableRandomWrite { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            this.width = width;
            this.height = height;
        }
        public bool IsCreated() => created;
        private bool created;
        public bool Create() { created = true; return true; }
        public void Release() => created = false;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>Pivot in pixels from the rect's corner, as Unity reports it.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(
            new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite
        {
            texture = texture,
            rect = rect,
            pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            pixelsPerUnit = pixelsPerUnit
        };
    }

    public sealed class Shader : Object
    {
        public bool isSupported { get; internal set; } = true;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; properties = new Dictionary<string, object>(source.properties); }
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public void SetFloat(string property, float value) => properties[property] = value;
        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetVector(string property, Vector4 value) => properties[property] = value;
        public float GetFloat(string property) => properties.TryGetValue(property, out object v) && v is float f ? f : 0f;
    }

    /// <summary>Holds its kernels and bound data; no kernel ever runs.</summary>
    public sealed class ComputeShader : Object
    {
        private readonly List<string> kernels = new List<string>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public int FindKernel(string name)
        {
            // An unknown name is added and given the next index, where Unity's FindKernel throws
            // an ArgumentException for a kernel the shader lacks.
            if (!kernels.Contains(name)) kernels.Add(name);
            return kernels.IndexOf(name);
        }
        public void SetBuffer(int kernel, string name, ComputeBuffer buffer) => values[kernel + name] = buffer;
        public void SetTexture(int kernel, string name, Texture texture) => values[kernel + name] = texture;
        public void SetInt(string name, int value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void Dispatch(int kernel, int x, int y, int z) { }
    }

    public sealed class ComputeBuffer : IDisposable
    {
        private Array data;
        public int count { get; }
        public int stride { get; }
        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }
        public ComputeBuffer(int count, int stride, ComputeBufferType type) { this.count = count; this.stride = stride; }
        /// <summary>
        /// Stays true after Release whenever count is above zero, where a released buffer in Unity
        /// reports false.
        /// </summary>
        public bool IsValid() => data != null || count > 0;
        public void SetData(Array values) => data = (Array)values.Clone();
        public void SetData<T>(List<T> values) => data = values.ToArray();
        /// <summary>
        /// The range arguments are ignored and the whole array replaces the data, where Unity
        /// copies only the given length into the given offset.
        /// </summary>
        public void SetData(Array values, int managedStart, int bufferStart, int length) => SetData(values);
        public void SetData<T>(List<T> values, int managedStart, int bufferStart, int length) => SetData(values);
        public void Release() => data = null;
        public void Dispose() => Release();
    }

    public static class Graphics
    {
        /// <summary>Copies a region's pixels where both are Texture2D; a render texture keeps none.</summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            if (!(src is Texture2D from) || !(dst is Texture2D to)) return;
            for (int y = 0; y < srcHeight; y++)
                for (int x = 0; x < srcWidth; x++)
                    to.SetPixel(dstX + x, dstY + y, from.GetPixel(srcX + x, srcY + y));
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// These answers are fixed, whatever the machine: no compute shaders, no texture copies and
        /// no random-write render textures, where Unity reports the real device's support.
        /// </summary>
        public static bool supportsComputeShaders => false;
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.None;
        public static bool SupportsRandomWriteOnRenderTextureFormat(RenderTextureFormat format) => false;
    }

    public static class Application
    {
        public static string unityVersion => "stand-in";
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    /// <summary>Frame time, advanced by the host one frame at a time.</summary>
    public static class Time
    {
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        /// <summary>
        /// Follows the host's frame steps, where Unity's value is wall-clock time since start-up.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; set; }
        public static void Step(float seconds)
        {
            // Both deltas get the same value, because there is no timeScale to scale deltaTime by
            // as Unity does.
            deltaTime = unscaledDeltaTime = seconds;
            time += seconds;
            unscaledTime += seconds;
            frameCount++;
            Object.DestroyDue();
            Input.EndFrame();
        }
    }

    /// <summary>Pointer and keys as the host sets them; "down" and "up" last one frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> released = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static void Press(KeyCode key) { if (held.Add(key)) pressed.Add(key); }
        public static void Release(KeyCode key) { if (held.Remove(key)) released.Add(key); }
        internal static void EndFrame() { pressed.Clear(); released.Clear(); }
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static bool GetKeyUp(KeyCode key) => released.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in memory for this run, where Unity writes PlayerPrefs to lasting
        /// storage.
        /// </summary>
        private static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public static int GetInt(string key, int defaultValue) => values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue) => values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static void SetInt(string key, int value) => values[key] = value;
        public static void SetFloat(string key, float value) => values[key] = value;
    }

    public struct LayerMask
    {
        private static readonly List<string> layers = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int NameToLayer(string name) => layers.IndexOf(name);
    }

    public sealed class SpriteRenderer : Behaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; } = 1f;
    }

    /// <summary>Tracks what it was asked to play; no sound is made.</summary>
    public sealed class AudioSource : Behaviour
    {
        private float startedAt = float.NaN;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool isPlaying => clip != null && !float.IsNaN(startedAt) && (loop || Time.unscaledTime - startedAt < clip.length / Math.Max(pitch, 0.01f));
        public int playCount { get; private set; }
        public void Play() { startedAt = Time.unscaledTime; playCount++; }
        public float lastOneShotVolume { get; private set; }
        /// <summary>
        /// Replaces the source's clip and restarts it, where Unity's PlayOneShot leaves clip
        /// unchanged and plays the one-shot alongside whatever is already playing.
        /// </summary>
        public void PlayOneShot(AudioClip oneShot, float volumeScale) { lastOneShotVolume = volumeScale; clip = oneShot; Play(); }
        public void Stop() => startedAt = float.NaN;
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    /// <summary>
    /// Reads the placeholder bundle format: text lines "Type AssetName". Each named asset is made
    /// on request as a plain object of that type.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, string> assets = new Dictionary<string, string>(StringComparer.Ordinal);
        public static AssetBundle LoadFromMemory(byte[] bytes)
        {
            AssetBundle bundle = new AssetBundle();
            foreach (string line in Encoding.UTF8.GetString(bytes).Split('\n'))
            {
                string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2) return null;
                bundle.assets[parts[1]] = parts[0];
            }
            return bundle.assets.Count > 0 ? bundle : null;
        }
        public string[] GetAllAssetNames() => assets.Keys.ToArray();
        public T LoadAsset<T>(string name) where T : Object
        {
            // The stored type name must equal T's name exactly, so a request for a base type gives
            // null, where Unity also returns assets of derived types.
            if (!this || !assets.TryGetValue(name, out string type) || type != typeof(T).Name) return null;
            Object asset = typeof(T) == typeof(Material) ? new Material(new Shader { name = name + "Shader" })
                : (Object)Activator.CreateInstance(typeof(T), true);
            asset.name = name;
            return (T)asset;
        }
        /// <summary>
        /// The flag is ignored and only the bundle is destroyed, where true in Unity also destroys
        /// the assets already loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => Destroy(this);
    }
}
