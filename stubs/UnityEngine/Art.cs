/*
 * Stand-in for Unity's textures and sprites, which can't run here. PNG data is decoded for real
 * with StbImageSharp; nothing is uploaded or drawn.
 */
using System;
using StbImageSharp;

namespace UnityEngine
{
    // Values as the engine's, since they compile into the plugin.
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public sealed class Texture2D : Object
    {
        private Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        // Row 0 is the bottom row, as in Unity.
        public void SetPixel(int x, int y, Color color)
        {
            pixels[y * width + x] = color;
        }

        // There is no graphics card to upload to.
        public void Apply()
        {
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Takes the image's size and pixels; data that isn't an image gives false and leaves the
        /// texture as it was.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.Resize(img.Width, img.Height);
            for (int i = 0; i < img.Width * img.Height; i++)
            {
                // The image's rows run from the top down.
                int x = i % img.Width;
                int y = img.Height - 1 - i / img.Width;
                tex.SetPixel(x, y, new Color(img.Data[i * 4] / 255f, img.Data[i * 4 + 1] / 255f, img.Data[i * 4 + 2] / 255f, img.Data[i * 4 + 3] / 255f));
            }
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels from the rect's bottom left corner.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>
        /// The pivot is given relative to the rect, 0 to 1 on each axis.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            Sprite s = new Sprite();
            s.texture = texture;
            s.rect = rect;
            s.pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            s.pixelsPerUnit = pixelsPerUnit;
            return s;
        }
    }
}
