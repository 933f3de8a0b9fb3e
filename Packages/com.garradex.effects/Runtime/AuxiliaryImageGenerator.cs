using UnityEngine;

namespace Garradex.Effects
{
    /// <summary>
    /// Derives the helper images effects sample from a scan and its depth image, on the CPU from
    /// their pixels.
    /// </summary>
    public class AuxiliaryImageGenerator
    {
        public class AuxiliaryImages
        {
            public Texture2D RGB_CARTOONIZED;
            public Texture2D EDGE_TRACE;
            public Texture2D EDGE_DISTANCE;
            public Texture2D NORMALS;
        }

        /// <summary>
        /// With 4 levels, each channel snaps to 0, 85, 170 or 255.
        /// </summary>
        private const int ColorLevels = 4;
        // Sobel magnitude at or above this fraction of a full black/white step counts as an edge.
        private const float EdgeThreshold = 0.25f;

        private readonly bool _linear;

        public AuxiliaryImageGenerator(bool linear)
        {
            _linear = linear;
        }

        /// <summary>
        /// The scan's pixel array is taken as w*h row-major. Every output except NORMALS has the
        /// scan's size, while NORMALS takes the depth's size.
        /// </summary>
        public AuxiliaryImages Generate(Texture2D scan, Texture2D depth)
        {
            int w = scan.width, h = scan.height;
            Color32[] scanPixels = scan.GetPixels32();

            var cartoon = new Color32[w * h];
            var luma = new float[w * h];
            for (int i = 0; i < scanPixels.Length; i++)
            {
                Color32 c = scanPixels[i];
                // Alpha is always 255, so scan transparency is dropped.
                cartoon[i] = new Color32(Quantize(c.r), Quantize(c.g), Quantize(c.b), 255);
                // Rec. 601 luma in the range 0..1. For example, pure red gives 0.299.
                luma[i] = (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f;
            }

            // Sobel on luminance, scaled so a full black/white step gives 1.
            var edge = new float[w * h];
            var edgePixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float gx = Sample(luma, w, h, x + 1, y - 1) + 2f * Sample(luma, w, h, x + 1, y) + Sample(luma, w, h, x + 1, y + 1)
                             - Sample(luma, w, h, x - 1, y - 1) - 2f * Sample(luma, w, h, x - 1, y) - Sample(luma, w, h, x - 1, y + 1);
                    float gy = Sample(luma, w, h, x - 1, y + 1) + 2f * Sample(luma, w, h, x, y + 1) + Sample(luma, w, h, x + 1, y + 1)
                             - Sample(luma, w, h, x - 1, y - 1) - 2f * Sample(luma, w, h, x, y - 1) - Sample(luma, w, h, x + 1, y - 1);
                    // Dividing by 4 maps a full vertical or horizontal black/white step to 1,
                    // since gx = 1 + 2 + 1. Diagonal and corner cases can exceed 4 and are
                    // clamped.
                    float m = Mathf.Clamp01(Mathf.Sqrt(gx * gx + gy * gy) / 4f);
                    edge[y * w + x] = m;
                    byte v = (byte)Mathf.RoundToInt(m * 255f);
                    edgePixels[y * w + x] = new Color32(v, v, v, 255);
                }
            }

            return new AuxiliaryImages
            {
                RGB_CARTOONIZED = MakeTexture(w, h, cartoon),
                EDGE_TRACE = MakeTexture(w, h, edgePixels),
                EDGE_DISTANCE = MakeTexture(w, h, EdgeDistance(edge, w, h)),
                NORMALS = depth != null ? Normals(depth) : MakeTexture(w, h, Fill(w * h, new Color32(128, 128, 255, 255)))
            };
        }

        private static byte Quantize(byte value)
        {
            int level = Mathf.RoundToInt(value / 255f * (ColorLevels - 1));
            return (byte)(level * 255 / (ColorLevels - 1));
        }

        private static float Sample(float[] values, int w, int h, int x, int y)
        {
            // Coordinates are clamped, so border pixels repeat outward and an image edge by itself
            // produces no gradient.
            return values[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        }

        /// <summary>
        /// Euclidean distance in pixels to the nearest edge pixel (two-pass chamfer), clamped at
        /// 255; 255 everywhere when the scan has no edges.
        /// </summary>
        private static Color32[] EdgeDistance(float[] edge, int w, int h)
        {
            // Step costs are 1 across and about 1.414 diagonally. One forward pass and one
            // backward pass are both needed to reach every direction.
            const float diagonal = 1.41421356f;
            var dist = new float[w * h];
            for (int i = 0; i < dist.Length; i++)
            {
                // float.MaxValue plus a step cost rounds back to float.MaxValue, so no infinity
                // appears and the output clamps to 255.
                dist[i] = edge[i] >= EdgeThreshold ? 0f : float.MaxValue;
            }

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float d = dist[y * w + x];
                    if (x > 0) d = Mathf.Min(d, dist[y * w + x - 1] + 1f);
                    if (y > 0) d = Mathf.Min(d, dist[(y - 1) * w + x] + 1f);
                    if (x > 0 && y > 0) d = Mathf.Min(d, dist[(y - 1) * w + x - 1] + diagonal);
                    if (x < w - 1 && y > 0) d = Mathf.Min(d, dist[(y - 1) * w + x + 1] + diagonal);
                    dist[y * w + x] = d;
                }
            }

            for (int y = h - 1; y >= 0; y--)
            {
                for (int x = w - 1; x >= 0; x--)
                {
                    float d = dist[y * w + x];
                    if (x < w - 1) d = Mathf.Min(d, dist[y * w + x + 1] + 1f);
                    if (y < h - 1) d = Mathf.Min(d, dist[(y + 1) * w + x] + 1f);
                    if (x < w - 1 && y < h - 1) d = Mathf.Min(d, dist[(y + 1) * w + x + 1] + diagonal);
                    if (x > 0 && y < h - 1) d = Mathf.Min(d, dist[(y + 1) * w + x - 1] + diagonal);
                    dist[y * w + x] = d;
                }
            }

            var pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++)
            {
                // For example, a distance of 3.6 becomes 4, and anything from 255 upward becomes
                // 255.
                byte v = (byte)Mathf.Min(255f, Mathf.Round(dist[i]));
                pixels[i] = new Color32(v, v, v, 255);
            }

            return pixels;
        }

        /// <summary>
        /// Surface normals from the depth's central differences, with the depth range (0..1)
        /// spanning the image's longer side; packed as n * 0.5 + 0.5.
        /// </summary>
        private Texture2D Normals(Texture2D depth)
        {
            int w = depth.width, h = depth.height;
            Color32[] depthPixels = depth.GetPixels32();
            var z = new float[w * h];
            for (int i = 0; i < z.Length; i++)
            {
                // Only the red channel is read as depth.
                z[i] = depthPixels[i].r / 255f;
            }

            // Example: a 512x256 depth that rises 1/255 per pixel gives dx = (2/255) * 0.5 * 512,
            // about 2.0, for a strongly tilted normal.
            float scale = Mathf.Max(w, h);
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float dx = (Sample(z, w, h, x + 1, y) - Sample(z, w, h, x - 1, y)) * 0.5f * scale;
                    float dy = (Sample(z, w, h, x, y + 1) - Sample(z, w, h, x, y - 1)) * 0.5f * scale;
                    Vector3 n = new Vector3(-dx, -dy, 1f).normalized;
                    pixels[y * w + x] = new Color32(Pack(n.x), Pack(n.y), Pack(n.z), 255);
                }
            }

            return MakeTexture(w, h, pixels);
        }

        private static byte Pack(float value)
        {
            // -1 maps to 0, 0 maps to 128 (127.5 rounds to even) and 1 maps to 255. The flat fill
            // (128, 128, 255) therefore equals Pack of (0, 0, 1).
            return (byte)Mathf.RoundToInt((value * 0.5f + 0.5f) * 255f);
        }

        private static Color32[] Fill(int count, Color32 color)
        {
            var pixels = new Color32[count];
            for (int i = 0; i < count; i++) pixels[i] = color;
            return pixels;
        }

        private Texture2D MakeTexture(int w, int h, Color32[] pixels)
        {
            // SceneData passes linear = true, which makes these textures linear rather than sRGB.
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false, _linear);
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }
    }
}
