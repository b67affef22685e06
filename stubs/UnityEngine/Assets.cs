// Stand-in for Unity's assets and screen capture (Material, Shader, Texture2D, RenderTexture, ScreenCapture,
// AsyncGPUReadback, ImageConversion, JsonUtility). The renderer is not rebuilt: the screen is a blank buffer.
using System;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using StbImageWriteSharp;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Shader.Find returns null for a name it does not know, while this one makes a new
    /// Shader carrying that name.
    /// </summary>
    public sealed class Shader : Object
    {
        // The stand-in renderer has every shader asked for.
        public static Shader Find(string name) =>
            Array.Find(Resources.FindObjectsOfTypeAll<Shader>(), s => s.name == name) ?? new Shader { name = name };
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) { _pixels[y * width + x] = color; }

        // Uploads to the GPU in Unity; nothing to do here.
        public void Apply() { }
    }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public sealed class RenderTexture : Texture
    {
        internal byte[] Pixels;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public bool Create()
        {
            Pixels = new byte[width * height * 4];
            return true;
        }

        public void Release() { Pixels = null; }
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; mainTexture = source.mainTexture; }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
    }

    public static class ScreenCapture
    {
        // What the renderer drew: nothing, so an opaque black frame the size of the screen.
        private static byte[] Blank(int scale)
        {
            var px = new byte[Screen.width * scale * Screen.height * scale * 4];
            for (int i = 3; i < px.Length; i += 4) px[i] = 255;
            return px;
        }

        /// <summary>
        /// The PNG is written before this returns; Unity writes the file only after the frame has
        /// rendered, so it may not exist yet right after the call.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int w = Screen.width * superSize, h = Screen.height * superSize;
            File.WriteAllBytes(filename, ImageConversion.EncodeArrayToPNG(Blank(superSize), GraphicsFormat.R8G8B8A8_UNorm, (uint)w, (uint)h));
        }

        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
        {
            renderTexture.Pixels = Blank(1);
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeArrayToPNG(Array array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            using (var png = new MemoryStream())
            {
                new ImageWriter().WritePng((byte[])array, (int)width, (int)height, ColorComponents.RedGreenBlueAlpha, png);
                return png.ToArray();
            }
        }
    }

    /// <summary>Unity's JsonUtility writes and reads public fields only; the work is Newtonsoft.Json's.</summary>
    public static class JsonUtility
    {
        /// <summary>
        /// Unity's JsonUtility also writes private fields marked [SerializeField], which this
        /// resolver leaves out because it takes public instance fields only.
        /// </summary>
        private sealed class FieldsOnly : DefaultContractResolver
        {
            protected override System.Collections.Generic.List<System.Reflection.MemberInfo> GetSerializableMembers(Type type) =>
                new System.Collections.Generic.List<System.Reflection.MemberInfo>(type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance));
        }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { ContractResolver = new FieldsOnly() };

        public static string ToJson(object obj, bool prettyPrint) =>
            JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_UNorm = 8 }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal byte[] Data;

        public bool hasError => Data == null;

        public Unity.Collections.NativeArray<T> GetData<T>() where T : struct =>
            new Unity.Collections.NativeArray<T>(MemoryMarshal.Cast<byte, T>(Data).ToArray());
    }

    public static class AsyncGPUReadback
    {
        // The copy is ready at once: the stand-in has no GPU to wait for.
        public static void Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback)
        {
            byte[] pixels = (src as RenderTexture)?.Pixels;
            callback(new AsyncGPUReadbackRequest { Data = pixels == null ? null : (byte[])pixels.Clone() });
        }
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        private readonly T[] _items;

        internal NativeArray(T[] items) { _items = items; }

        public T[] ToArray() => (T[])_items.Clone();
    }
}
