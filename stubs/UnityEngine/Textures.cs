// Stand-in for UnityEngine's textures, render textures, Graphics.Blit and sprites: pixels kept in arrays so copies and flips really happen.
using System;

namespace UnityEngine
{
    public enum FilterMode
    {
        Bilinear = 1,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    /// <summary>Pixel grid, row 0 at the bottom as in Unity.</summary>
    public class Texture : Object
    {
        internal Color[] _pixels = new Color[0];

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        internal void Allocate(int width, int height)
        {
            this.width = Math.Max(0, width);
            this.height = Math.Max(0, height);
            _pixels = new Color[this.width * this.height];
        }

        /// <summary>Nearest pixel at a texture coordinate, wrapped per wrapMode (Repeat or clamp).</summary>
        internal Color Sample(float u, float v)
        {
            if (_pixels.Length == 0)
            {
                return default;
            }
            // Always returns the single nearest texel whatever filterMode says; in Unity, a
            // Bilinear texture sampled by Blit blends neighbouring texels.
            return _pixels[Wrap((int)Math.Floor(v * height), height) * width + Wrap((int)Math.Floor(u * width), width)];
        }

        private int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? (i % n + n) % n : Math.Max(0, Math.Min(n - 1, i));
    }

    public class Texture2D : Texture
    {
        private static Texture2D s_white;

        public Texture2D(int width, int height)
        {
            Allocate(width, height);
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Allocate(width, height);
        }

        /// <summary>Unity's built-in 4x4 white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (!IsAlive(s_white))
                {
                    s_white = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < s_white._pixels.Length; i++)
                    {
                        s_white._pixels[i] = Color.white;
                    }
                }
                return s_white;
            }
        }

        /// <summary>
        /// Coordinates are not checked here, so an out-of-range x or y throws or reads from another
        /// row; Unity's GetPixel instead clamps or repeats them by wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[y * width + x];

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        /// <summary>Uploads to the GPU in Unity; the pixel array already is the truth here.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        /// <summary>Copies a block of RenderTexture.active into this texture at destX/destY.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture active = RenderTexture.active;
            if (!IsAlive(active))
            {
                return;
            }
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int ax = sx + x, ay = sy + y, dx = destX + x, dy = destY + y;
                    if (ax >= 0 && ay >= 0 && ax < active.width && ay < active.height && dx >= 0 && dy >= 0 && dx < width && dy < height)
                    {
                        _pixels[dy * width + dx] = active._pixels[ay * active.width + ax];
                    }
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            Allocate(width, height);
        }

        /// <summary>The target that Texture2D.ReadPixels reads from.</summary>
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => EngineLoop.DestroyNow(temp);
    }

    public static class Graphics
    {
        /// <summary>Each destination pixel samples the source at uv * scale + offset (negative scale flips).</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest is null)
            {
                return;
            }
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x;
                    float v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    dest._pixels[y * dest.width + x] = source.Sample(u, v);
                }
            }
        }
    }

    /// <summary>A rectangle of a texture, as data.</summary>
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }

        /// <summary>
        /// The pivot argument is dropped in this stub, whereas Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit };
    }
}
