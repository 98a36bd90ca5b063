// Stand-in for Unity's Texture, Texture2D, Sprite and ImageConversion: pixels kept on the CPU, PNG/JPG decoded by StbImageSharp.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// Row-major from the bottom-left pixel, as in Unity.
        Color32[] pixels;

        /// <summary>
        /// textureFormat and mipChain are ignored and pixels are always kept as Color32, whereas
        /// Unity allocates in the given format and builds a mip chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        void Resize(int w, int h)
        {
            base.width = w;
            base.height = h;
            pixels = new Color32[w * h];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            pixels = (Color32[])colors.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            pixels = Array.ConvertAll(colors, c => (Color32)c);
        }

        /// <summary>
        /// Empty body: pixels live only in the array, whereas Unity's Apply uploads changed pixels
        /// to the GPU.
        /// </summary>
        public void Apply() { }

        /// Used by ImageConversion.LoadImage: takes the decoded size and pixels.
        internal void Load(int w, int h, Color32[] decoded, bool readable)
        {
            Resize(w, h);
            pixels = decoded;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight);

        /// <summary>
        /// rect, pivot, pixelsPerUnit, extrude and meshType are ignored and only the texture is
        /// kept, whereas Unity's sprite keeps its rect and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new Sprite { texture = texture };
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// Decodes PNG/JPG bytes into the texture and resizes it to the image; false on bad data.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            int w = image.Width, h = image.Height;
            var decoded = new Color32[w * h];
            // stb gives rows from the top; Unity stores them from the bottom.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    decoded[y * w + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                }
            tex.Load(w, h, decoded, !markNonReadable);
            return true;
        }
    }
}
