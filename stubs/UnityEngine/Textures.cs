// Stand-in for the Unity engine (textures): Texture2D holds RGBA32 or R8 pixels in memory, rows bottom-up as in Unity;
// a RenderTexture keeps what was last written into it; image decode/encode via StbImageSharp / StbImageWriteSharp.
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        // All pixels as RGBA32, rows bottom-up.
        internal virtual Color32[] ReadAll32() => new Color32[m_width * m_height];
    }

    public class Texture2D : Texture
    {
        byte[] m_data;
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored and only the base level is stored, unlike Unity, which
        /// allocates the mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) => Reinitialize(width, height, textureFormat, mipChain);

        int Bpp => format == TextureFormat.R8 ? 1 : 4;

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, false);
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D size must be positive: " + width + "x" + height);
            // Only RGBA32 and R8 are accepted here; Unity supports many more formats.
            if (!Enum.IsDefined(typeof(TextureFormat), format)) throw new ArgumentException("Unsupported texture format " + format);
            m_width = width; m_height = height; this.format = format;
            m_data = new byte[width * height * Bpp];
            isReadable = true;
            return true;
        }

        // R8 reads as (r, 0, 0, 1), as a shader samples it.
        Color32 Get(int i) => format == TextureFormat.R8 ? new Color32(m_data[i], 0, 0, 255) : new Color32(m_data[i * 4], m_data[i * 4 + 1], m_data[i * 4 + 2], m_data[i * 4 + 3]);
        void Set(int i, Color32 c)
        {
            if (format == TextureFormat.R8) { m_data[i] = c.r; return; }
            m_data[i * 4] = c.r; m_data[i * 4 + 1] = c.g; m_data[i * 4 + 2] = c.b; m_data[i * 4 + 3] = c.a;
        }

        /// <summary>
        /// Mirror and MirrorOnce fall through to clamping here, where Unity mirrors the
        /// coordinates.
        /// </summary>
        int Wrap(int v, int n) => wrapMode == TextureWrapMode.Repeat ? ((v % n) + n) % n : Math.Clamp(v, 0, n - 1);
        public Color GetPixel(int x, int y) => Get(Wrap(y, m_height) * m_width + Wrap(x, m_width));
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_width && y < m_height) Set(y * m_width + x, color); }
        public Color32[] GetPixels32()
        {
            var r = new Color32[m_width * m_height];
            for (int i = 0; i < r.Length; i++) r[i] = Get(i);
            return r;
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < m_width * m_height) throw new ArgumentException("SetPixels32: array size does not match the texture.");
            for (int i = 0; i < m_width * m_height; i++) Set(i, colors[i]);
        }
        /// <summary>
        /// Only the readable flag changes; pixel reads keep working after makeNoLongerReadable
        /// here, while Unity rejects them on a non-readable texture.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }

        public void LoadRawTextureData(byte[] data)
        {
            if (data == null || data.Length < m_data.Length) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            Buffer.BlockCopy(data, 0, m_data, 0, m_data.Length);
        }

        // Copies from RenderTexture.active; the source rect is in pixels with y from the bottom.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            // With no active render texture nothing is copied, whereas Unity then reads from the
            // screen.
            if (rt == null) return;
            var src = rt.ReadAll32();
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                    if (sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height && dx >= 0 && dy >= 0 && dx < m_width && dy < m_height)
                        Set(dy * m_width + dx, src[sy * rt.width + sx]);
                }
        }

        internal override Color32[] ReadAll32() => GetPixels32();

        // R8 as one grey byte per pixel, RGBA32 as RGBA or RGB; rows top-down as image files have them.
        internal byte[] TopDownBytes(bool keepAlpha, out int channels)
        {
            channels = format == TextureFormat.R8 ? 1 : keepAlpha ? 4 : 3;
            var outp = new byte[m_width * m_height * channels];
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                {
                    int si = (y * m_width + x) * Bpp, o = ((m_height - 1 - y) * m_width + x) * channels;
                    for (int c = 0; c < channels; c++) outp[o + c] = m_data[si + c];
                }
            return outp;
        }

        internal void LoadTopDownRgba(byte[] rgba, int w, int h)
        {
            Reinitialize(w, h, TextureFormat.RGBA32, false);
            for (int y = 0; y < h; y++) Buffer.BlockCopy(rgba, (h - 1 - y) * w * 4, m_data, y * w * 4, w * 4);
        }
    }

    public class RenderTexture : Texture
    {
        Color32[] m_pixels;
        bool m_created;
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { m_width = width; m_height = height; this.format = format; }
        /// <summary>
        /// Each call makes a new texture, and ReleaseTemporary does nothing, unlike Unity, which
        /// pools temporary render textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) { }

        public bool Create() { m_created = true; return true; }
        public void Release() { m_created = false; m_pixels = null; }
        public bool IsCreated() => m_created;

        internal Color32[] Pixels => m_pixels != null && m_pixels.Length == m_width * m_height ? m_pixels : (m_pixels = new Color32[Math.Max(0, m_width * m_height)]);
        internal override Color32[] ReadAll32() => (Color32[])Pixels.Clone();
    }

    public static class Graphics
    {
        // Copies (rescaling bilinearly) the source's pixels into dest, which becomes RenderTexture.active; the material is ignored.
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
            RenderTexture.active = dest;
            // A null dest sets RenderTexture.active to null and draws nothing, whereas Unity then
            // draws to the screen.
            if (source == null || dest == null || dest.width <= 0 || dest.height <= 0) return;
            int sw = source.width, sh = source.height, dw = dest.width, dh = dest.height;
            Color32[] src = source.ReadAll32(), dst = dest.Pixels;
            if (sw <= 0 || sh <= 0) return;
            for (int y = 0; y < dh; y++)
            {
                float fy = Math.Clamp((y + 0.5f) * sh / dh - 0.5f, 0, sh - 1);
                int y0 = (int)fy, y1 = Math.Min(y0 + 1, sh - 1); float ty = fy - y0;
                for (int x = 0; x < dw; x++)
                {
                    float fx = Math.Clamp((x + 0.5f) * sw / dw - 0.5f, 0, sw - 1);
                    int x0 = (int)fx, x1 = Math.Min(x0 + 1, sw - 1); float tx = fx - x0;
                    Color32 a = src[y0 * sw + x0], b = src[y0 * sw + x1], c = src[y1 * sw + x0], d = src[y1 * sw + x1];
                    byte L(byte p, byte q, byte r, byte s) => (byte)Math.Round((p + (q - p) * tx) * (1 - ty) + (r + (s - r) * tx) * ty);
                    dst[y * dw + x] = new Color32(L(a.r, b.r, c.r, d.r), L(a.g, b.g, c.g, d.g), L(a.b, b.b, c.b, d.b), L(a.a, b.a, c.a, d.a));
                }
            }
        }
    }

    public static class ImageConversion
    {
        // Decodes PNG/JPEG (and other formats stb reads) into RGBA32; false, texture unchanged, on bytes it can't decode.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // markNonReadable is ignored here, unlike Unity, which makes the texture non-readable
            // when it is true.
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img?.Data == null || img.Width <= 0 || img.Height <= 0) return false;
            tex.LoadTopDownRgba(img.Data, img.Width, img.Height);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex) => Encode(tex, true, 0);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75) => Encode(tex, false, Math.Clamp(quality, 1, 100));

        static byte[] Encode(Texture2D tex, bool png, int quality)
        {
            var bytes = tex.TopDownBytes(png, out int ch);
            var comp = ch == 1 ? StbImageWriteSharp.ColorComponents.Grey : ch == 3 ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha;
            using var ms = new MemoryStream();
            var writer = new StbImageWriteSharp.ImageWriter();
            if (png) writer.WritePng(bytes, tex.width, tex.height, comp, ms);
            else writer.WriteJpg(bytes, tex.width, tex.height, comp, ms, quality);
            return ms.ToArray();
        }
    }
}
