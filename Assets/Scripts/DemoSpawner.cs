/*
 * Builds a demo scene on Start. It finds a ContentSceneManager, initializes the content library,
 * loads a default scan when its file exists, then creates six masks drawn in code and fills most
 * of them with library images, videos, effects or text. Each AddMask takes priority 0, so the
 * masks added A to F end with F topmost and A bottommost. Media is picked by type from the
 * preloaded list, optionally followed by user uploads, and each lookup falls back or is skipped
 * when nothing fits. Mask textures and the fallback depth map are generated in memory, while
 * images are read from disk by path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarraDex.Api.Models;
using TMPro;
using UnityEngine;

public class DemoSpawner : MonoBehaviour
{
    public ContentSceneManager mgr;
    /// <summary>
    /// Width and height in pixels of every generated mask. All shape thresholds below are fractions
    /// of it.
    /// </summary>
    public int maskSize = 512;
    /// <summary>
    /// User media is appended after the preloaded items, so the first-match picks below still
    /// prefer preloaded media.
    /// </summary>
    public bool includeUploadedMedia = false;

    void Start()
    {
        if (!mgr) mgr = FindFirstObjectByType<ContentSceneManager>();
        if (!mgr)
        {
            Debug.LogError("[DemoSpawner] ContentSceneManager not found.");
            return;
        }

        // Initialize runs before any ContentLibrary.Instance access below.
        ContentLibrary.Initialize(Application.persistentDataPath);
        TryLoadDefaultScan();

        var mediaItems = ContentLibrary.Instance.GetPreloadedMedia().ToList();
        if (includeUploadedMedia)
        {
            mediaItems.AddRange(ContentLibrary.Instance.GetUserMedia());
        }

        var effectItems = ContentLibrary.Instance.GetPreloadedEffects().ToList();

        // Falls back to the first item of any type, which can be a video. AddMediaContent then
        // routes it to AddVideoContent.
        var imageA = mediaItems.FirstOrDefault(m => string.Equals(m.mediaType, "image", System.StringComparison.OrdinalIgnoreCase))
                     ?? mediaItems.FirstOrDefault();
        // Skip(1) skips the first list item, not the first image, so imageC2 can equal imageA.
        var imageC2 = mediaItems.Skip(1).FirstOrDefault(m => string.Equals(m.mediaType, "image", System.StringComparison.OrdinalIgnoreCase))
                      ?? imageA;
        var videoB = mediaItems.FirstOrDefault(m => string.Equals(m.mediaType, "video", System.StringComparison.OrdinalIgnoreCase));
        // This is the next video after videoB. With a single video it falls back to videoB, so the
        // same file is added twice. When videoB is null, SkipWhile passes over every item and the
        // result stays null.
        var videoExtra = mediaItems.SkipWhile(m => m != videoB).Skip(1).FirstOrDefault(m => string.Equals(m.mediaType, "video", System.StringComparison.OrdinalIgnoreCase))
                         ?? videoB;
        var effectLeft = effectItems.FirstOrDefault();
        // With only one effect, both masks use the same effect.
        var effectRight = effectItems.Skip(1).FirstOrDefault() ?? effectLeft;

        var font = TMP_Settings.defaultFontAsset;

        // Mask A: rectangle with image + text
        var mA = CreateMaskTexture(maskSize, maskSize, (x, y) => x < maskSize * 0.55f && y > maskSize * 0.2f && y < maskSize * 0.85f);
        // Example at 512: the mask is on where x < 281.6 and 102.4 < y < 435.2.
        mgr.AddMask("mask_a", mA);
        if (imageA != null)
        {
            AddMediaContent("content_img_a", "mask_a", imageA);
        }
        mgr.AddContentText("content_txt_a", "mask_a", "Mask A: image + text", font, Color.white, 56);

        // Mask B: circle with video
        var mB = CreateMaskTexture(maskSize, maskSize, (x, y) =>
        {
            // Squared distance is compared to the squared radius, so no square root is needed. At
            // 512, the center is (281.6, 281.6) and the radius is 143.36.
            float cx = maskSize * 0.55f, cy = maskSize * 0.55f;
            float dx = x - cx, dy = y - cy;
            return dx * dx + dy * dy < (maskSize * 0.28f) * (maskSize * 0.28f);
        });
        mgr.AddMask("mask_b", mB);
        if (videoB != null)
        {
            AddVideoContent("content_vid_b", "mask_b", videoB);
        }
        if (effectLeft != null)
        {
            // The effect's library id is passed as the effect directory name.
            mgr.AddContentEffect("content_eff_b", "mask_b", effectLeft.id);
        }

        // Mask C (middle): thin diagonal slat
        var mC = CreateMaskTexture(maskSize, maskSize, (x, y) => Mathf.Abs(x - y) < maskSize * 0.08f);
        // Pixels within 0.08 * maskSize of the diagonal x = y are on, which gives a band of about
        // 41 pixels each side at 512.
        mgr.AddMask("mask_c", mC);
        if (imageA != null)
        {
            // imageA and imageC2 can be the same item. That file is then loaded twice under two
            // content ids.
            AddMediaContent("content_img_c1", "mask_c", imageA);
        }
        if (imageC2 != null)
        {
            AddMediaContent("content_img_c2", "mask_c", imageC2);
        }

        // Mask D: corner rect
        var mD = CreateMaskTexture(maskSize, maskSize, (x, y) => x > maskSize * 0.7f && y > maskSize * 0.7f && x < maskSize * 0.95f && y < maskSize * 0.95f);
        mgr.AddMask("mask_d", mD);
        if (effectRight != null)
        {
            mgr.AddContentEffect("content_eff_d", "mask_d", effectRight.id);
        }

        // Mask E: tiny square, no content
        var mE = CreateMaskTexture(maskSize, maskSize, (x, y) => x > maskSize * 0.10f && y > maskSize * 0.10f && x < maskSize * 0.25f && y < maskSize * 0.25f);
        // Even without content, this mask takes a priority slot and pushes A through D one level
        // deeper.
        mgr.AddMask("mask_e", mE);

        // Mask F: thin horizontal stripe with text (highest priority)
        var mF = CreateMaskTexture(maskSize, maskSize, (x, y) => y < maskSize * 0.18f && x > maskSize * 0.2f && x < maskSize * 0.9f);
        // Added last, so F holds priority 0 and is topmost.
        mgr.AddMask("mask_f", mF);
        mgr.AddContentText("content_txt_f", "mask_f", "Mask F: text only", font, new Color(0.9f, 0.9f, 0.2f), 72);

        // Optional: add a second video somewhere to see order changes
        if (videoExtra != null)
        {
            // Joins the image and text already under mask_a, entering as that mask's first child.
            AddVideoContent("content_vid_extra", "mask_a", videoExtra); // shares Mask A
        }

        // Restamps every mask and its content from the final order.
        mgr.RefreshAllOrdering(); // ensure consistent indices/queues
    }

    private void TryLoadDefaultScan()
    {
        // These are relative paths, so File.Exists resolves them against the process working
        // directory.
        var scanPath = "Packages/com.garradex.effects/Editor/Resources/DefaultTextures/default_scan.jpg";
        var depthPath = "Packages/com.garradex.effects/Editor/Resources/DefaultTextures/default_depth.jpg";

        // Without the scan file, no scan data is applied at all.
        if (!File.Exists(scanPath)) return;

        Texture2D scanTex = LoadTextureFromFile(scanPath);
        if (scanTex == null) return;
        // A missing depth file is replaced by a black texture the same size as the scan.
        Texture2D depthTex = File.Exists(depthPath)
            ? LoadTextureFromFile(depthPath)
            : CreateSolidTexture(scanTex.width, scanTex.height, Color.black);

        // depthTex is still null when the depth file exists but fails to decode, and then nothing
        // is applied.
        if (scanTex != null && depthTex != null)
            mgr.UpdateScanData(scanTex, depthTex);
    }

    private void AddMediaContent(string id, string maskId, LibraryMediaItem item)
    {
        if (item == null) return;
        var path = ContentLibrary.Instance.GetMediaPath(item.id);
        if (string.IsNullOrWhiteSpace(path))
        {
            Debug.LogWarning($"[DemoSpawner] Media path missing for {item.id}");
            return;
        }

        // Video items are sent to AddVideoContent, which adds them by path instead of loading a
        // texture.
        if (string.Equals(item.mediaType, "video", System.StringComparison.OrdinalIgnoreCase))
        {
            AddVideoContent(id, maskId, item);
            return;
        }

        var tex = LoadTextureFromFile(path);
        if (tex == null)
        {
            Debug.LogWarning($"[DemoSpawner] Failed to load image texture for {item.id}");
            return;
        }

        var content = mgr.AddContentImage(id, maskId, tex);
        content.sourceId = item.id;
        // Zero offset, unit scale and no rotation.
        content.SetTransform(new ContentTransformData
        {
            x = 0f,
            y = 0f,
            scaleX = 1f,
            scaleY = 1f,
            rotationDeg = 0f
        }, false);
    }

    private void AddVideoContent(string id, string maskId, LibraryMediaItem item)
    {
        if (item == null) return;
        var path = ContentLibrary.Instance.GetMediaPath(item.id);
        if (string.IsNullOrWhiteSpace(path))
        {
            Debug.LogWarning($"[DemoSpawner] Video path missing for {item.id}");
            return;
        }

        // The library path is passed to the URL variant, which initializes the video through
        // InitFromUrl.
        var content = mgr.AddContentVideoFromUrl(id, maskId, path);
        content.sourceId = item.id;
        content.SetTransform(new ContentTransformData
        {
            x = 0f,
            y = 0f,
            scaleX = 1f,
            scaleY = 1f,
            rotationDeg = 0f
        }, false);
    }

    private static Texture2D CreateMaskTexture(int w, int h, System.Func<int, int, bool> isOn)
    {
        // The final true makes the texture linear, so mask values are stored without sRGB
        // conversion. There is no mip chain.
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
        var pix = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                bool on = isOn(x, y);
                byte v = on ? (byte)255 : (byte)0;
                // Pixels are stored row by row, so x=3, y=2 at width 512 lands at 1027. Unity's
                // SetPixels32 starts at the bottom-left, so y grows upward. On pixels are white,
                // off pixels black, and alpha is always 255.
                pix[y * w + x] = new Color32(v, v, v, 255);
            }
        }
        tex.SetPixels32(pix);
        tex.Apply();
        return tex;
    }

    private static Texture2D LoadTextureFromFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        var bytes = File.ReadAllBytes(path);
        // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
        // decoded image.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        // A failed decode returns null instead of the placeholder texture.
        if (!tex.LoadImage(bytes)) return null;
        return tex;
    }

    private static Texture2D CreateSolidTexture(int w, int h, Color color)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        var pix = new Color32[w * h];
        // The color is converted once, outside the fill loop.
        var c = (Color32)color;
        for (int i = 0; i < pix.Length; i++) pix[i] = c;
        tex.SetPixels32(pix);
        tex.Apply();
        return tex;
    }
}
