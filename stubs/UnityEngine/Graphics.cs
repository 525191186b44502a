// Stand-in for the Unity engine: textures with real pixels, rendering objects (nothing is drawn), lights and animation.
using System;
using System.Collections.Generic;
using System.Linq;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum LightType { Spot, Directional, Point, Area, Disc }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightShadows { None, Hard, Soft }

    // Pixels are Color32, row by row, first row first (the order StbImageSharp decodes in).
    public class Texture : Object
    {
        internal Color32[] pixels = new Color32[0];
        internal int w, h;
        public int width => w;
        public int height => h;
        internal void Resize(int width, int height)
        {
            w = width;
            h = height;
            pixels = new Color32[width * height];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) => Resize(width, height);
        /// <summary>
        /// Format and mip chain are ignored and pixels stay Color32, so an Alpha8 or RGB24 texture
        /// keeps all four channels, unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => colors.CopyTo(pixels, 0);
        public void Apply() { }

        // Copies the source rectangle of RenderTexture.active to (destX, destY) of this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < src.w && sy < src.h && dx < w && dy < h)
                        pixels[dy * w + dx] = src.pixels[sy * src.w + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) => Resize(width, height);
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Always makes a new texture and ReleaseTemporary keeps no pool, while Unity reuses
        /// released temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        // Copies the pixels, scaled to the destination size (nearest pixel).
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Samples the nearest pixel and leaves RenderTexture.active as it was, while Unity's
            // Blit renders through a shader and makes dest the active target.
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.pixels[y * dest.w + x] = source.pixels[y * source.h / dest.h * source.w + x * source.w / dest.w];
        }
    }

    public static class ImageConversion
    {
        // Decodes PNG or JPEG into the texture, resizing it to the image; false when the data is no image.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.Resize(image.Width, image.Height);
            // Row 0 here is the image's top row, while in Unity row 0 of GetPixels32 is the bottom
            // row.
            for (int i = 0; i < tex.pixels.Length; i++)
                tex.pixels[i] = new Color32(image.Data[i * 4], image.Data[i * 4 + 1], image.Data[i * 4 + 2], image.Data[i * 4 + 3]);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public Color backgroundColor { get; set; }

        /// <summary>
        /// Copies only these eight settings; Unity's CopyFrom also copies the other camera's
        /// transform, layer and settings such as clear flags.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            depth = other.depth;
            cullingMask = other.cullingMask;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            backgroundColor = other.backgroundColor;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// Any name gives a shader, made on first request and reused after; Unity returns null when
        /// no shader has that name.
        /// </summary>
        public static Shader Find(string name) =>
            shaders.TryGetValue(name, out var s) ? s : shaders[name] = new Shader { name = name };
    }

    // Keeps its properties by name; HasProperty answers whether the name was set.
    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; set; }

        T Get<T>(string key, T fallback) => props.TryGetValue(key, out var v) ? (T)v : fallback;
        /// <summary>
        /// Unity's HasProperty asks the shader instead, whether or not the property was set.
        /// </summary>
        public bool HasProperty(string name) => props.Keys.Any(k => k == name || k.StartsWith(name + "\n"));
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTexture(string name, Texture value) => props[name] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "\noffset", Vector2.zero);
        public void SetTextureOffset(string name, Vector2 value) => props[name + "\noffset"] = value;
        public Vector2 GetTextureScale(string name) => Get(name + "\nscale", Vector2.one);
        public void SetTextureScale(string name, Vector2 value) => props[name + "\nscale"] = value;
        public Color GetColor(string name) => Get(name, default(Color));
        public void SetColor(string name, Color value) => props[name] = value;
        public float GetFloat(string name) => Get(name, 0f);
        public void SetFloat(string name, float value) => props[name] = value;
    }

    public class Renderer : Component
    {
        public Material material { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1;
        public float bounceIntensity { get; set; } = 1;
        public float colorTemperature { get; set; } = 6570;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10;
        public int cullingMask { get; set; } = -1;
        public float range { get; set; } = 10;
        public float spotAngle { get; set; } = 30;
        public LightRenderMode renderMode { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public int shadowCustomResolution { get; set; } = -1;
        public Rendering.LightShadowResolution shadowResolution { get; set; } = Rendering.LightShadowResolution.FromQualitySettings;
    }

    public class AnimationCurve
    {
        readonly List<Keyframe> list = new List<Keyframe>();
        public Keyframe[] keys => list.ToArray();
        public int length => list.Count;
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }

        // Inserts in time order; -1 (and no key added) when a key already has this time.
        public int AddKey(Keyframe key)
        {
            if (list.Any(k => k.time == key.time))
                return -1;
            int i = list.Count(k => k.time < key.time);
            list.Insert(i, key);
            return i;
        }
    }

    public sealed class AnimationClip : Object
    {
        public bool legacy { get; set; }
        /// <summary>The curves given to SetCurve, in call order.</summary>
        public readonly List<(string path, Type type, string propertyName, AnimationCurve curve)> curves =
            new List<(string, Type, string, AnimationCurve)>();
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) =>
            curves.Add((relativePath, type, propertyName, curve));
    }

    public sealed class AnimationState
    {
        public string name { get; internal set; }
        public AnimationClip clip { get; internal set; }
        public float time { get; set; }
        public float speed { get; set; } = 1;
    }

    public sealed class Animation : Behaviour
    {
        readonly List<AnimationState> states = new List<AnimationState>();
        public void AddClip(AnimationClip clip, string newName)
        {
            states.RemoveAll(s => s.name == newName);
            states.Add(new AnimationState { name = newName, clip = clip });
        }
        public int GetClipCount() => states.Count;
        public AnimationState this[string name] => states.FirstOrDefault(s => s.name == name);
    }
}
