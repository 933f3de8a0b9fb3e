/*
 * Rebuilds the runtime content scene from a ProjectDto. ApplyProject finds or creates the
 * ContentSceneManager and loads the scan image with a flat black depth texture. It then clears the
 * scene, adds each mask with its content items, and refreshes draw order once at the end. Scan and
 * mask rasters come from AssetStore by asset id, while media and fonts come from ContentLibrary,
 * and every raster is decoded from a file into an RGBA32 texture. A solid white fallback raster
 * stands in for the background mask when that mask has no usable raster of its own.
 */
using System;
using System.IO;
using System.Linq;
using GarraDex.Api.Models;
using TMPro;
using UnityEngine;

/// <summary>
/// Utility class for applying a ProjectDto to the runtime scene.
/// </summary>

public static class ProjectApplier
{
    /// <summary>
    /// This mask id is the only one that may take the solid fallback raster when its own raster is
    /// absent or fails to load. It is matched by exact ordinal comparison.
    /// </summary>
    private const string BackgroundMaskId = "__background_mask__";
    /// <summary>
    /// Side length in pixels for the fallback mask when neither the scan nor the project canvas
    /// gives a positive size.
    /// </summary>
    private const int DefaultMaskDimension = 1024;

    /// <summary>
    /// Applies a full project to the runtime scene.
    /// Clears existing masks and content, then recreates from the project DTO.
    /// </summary>
    public static void ApplyProject(ProjectDto project)
    {
        // A null project leaves the scene untouched, and nothing is cleared.
        if (project == null)
        {
            return;
        }

        ContentSceneManager sceneManager = GetOrCreateSceneManager();
        if (sceneManager == null)
        {
            return;
        }

        // The scan image is optional. When it is missing or fails to decode, the scan data already
        // held by the manager is not replaced, but the masks are still rebuilt.
        Texture2D scanTexture = LoadTextureFromAsset(project.scanImage?.id);
        if (scanTexture != null)
        {
            // The depth texture is made at scan size with every pixel opaque black, so the scan is
            // treated as flat.
            Texture2D depthTexture = CreateFlatDepth(scanTexture.width, scanTexture.height);
            sceneManager.UpdateScanData(scanTexture, depthTexture);
        }

        // The fallback is sized from the scan and is built before ClearAll. It is made even when
        // the project has no background mask.
        Texture2D backgroundFallbackTexture = CreateBackgroundFallbackMask(project, scanTexture);

        // Clear existing scene state
        sceneManager.ClearAll();

        // Masks are added in list order. A mask whose raster can't be found is skipped together
        // with all of its content items.
        foreach (MaskDto maskDto in project.masks)
        {
            Texture2D maskTexture = LoadMaskTexture(maskDto, backgroundFallbackTexture);
            if (maskTexture == null)
            {
                Debug.LogWarning($"[ProjectApplier] Mask '{maskDto.id}' missing raster mask, skipping.");
                continue;
            }

            Mask mask = sceneManager.AddMask(maskDto.id, maskTexture);
            // The mask keeps its own distance field, so a raster loaded for it is released.
            if (maskTexture != backgroundFallbackTexture) UnityEngine.Object.Destroy(maskTexture);
            // Settings are applied after AddMask, so the DTO's feather, expand and visibility win
            // over what the new component started with.
            ApplyMaskSettings(mask, maskDto);

            foreach (ContentItemDto contentDto in maskDto.contents)
            {
                // A content item of an unknown kind or with missing data comes back null and is
                // not created, while the mask's other items still load.
                CreateContent(sceneManager, mask, contentDto);
            }
        }

        // The shared fallback is released too, once every mask has made its distance field.
        UnityEngine.Object.Destroy(backgroundFallbackTexture);

        // Ordering is refreshed once after every content exists, rather than after each content
        // add.
        sceneManager.RefreshAllOrdering();
    }

    /// <summary>
    /// Only the mask with the background id may fall back to the shared solid texture, both when no
    /// asset id is given and when its asset fails to load; any other mask gets null. Example: a
    /// mask 'm1' whose asset file is gone returns null and is skipped, while the background mask in
    /// the same state returns the white fallback.
    /// </summary>
    private static Texture2D LoadMaskTexture(MaskDto maskDto, Texture2D backgroundFallbackTexture)
    {
        if (maskDto == null)
        {
            return null;
        }

        // rasterMaskSAM is read only when rasterMask is null. A rasterMask with a blank id does
        // not fall through to it.
        AssetRefDto maskAsset = maskDto.rasterMask ?? maskDto.rasterMaskSAM;
        if (maskAsset == null || string.IsNullOrWhiteSpace(maskAsset.id))
        {
            if (!IsBackgroundMaskId(maskDto.id))
            {
                return null;
            }

            return backgroundFallbackTexture;
        }

        Texture2D maskTexture = LoadTextureFromAsset(maskAsset.id);
        if (maskTexture != null)
        {
            return maskTexture;
        }

        if (!IsBackgroundMaskId(maskDto.id))
        {
            return null;
        }

        return backgroundFallbackTexture;
    }

    /// <summary>
    /// Applies mask settings (feather, expand, visibility) to a Mask component.
    /// </summary>
    public static void ApplyMaskSettings(Mask mask, MaskDto maskDto)
    {
        if (mask == null || maskDto == null)
        {
            return;
        }

        // Feather and expand change only when the DTO carries a value, so absent fields keep the
        // component's current values. Visibility is always written from the DTO.
        if (maskDto.featherPx.HasValue)
        {
            mask.feather = maskDto.featherPx.Value;
        }

        if (maskDto.expandPx.HasValue)
        {
            mask.expand = maskDto.expandPx.Value;
        }

        // Apply mask-level visibility to renderer
        MeshRenderer maskRenderer = mask.GetComponent<MeshRenderer>();
        if (maskRenderer != null)
        {
            maskRenderer.enabled = maskDto.visible;
        }
    }

    /// <summary>
    /// Creates and configures a content item on a mask based on its DTO type.
    /// </summary>
    public static ContentBase CreateContent(ContentSceneManager sceneManager, Mask mask, ContentItemDto contentDto)
    {
        if (sceneManager == null || mask == null || contentDto == null)
        {
            return null;
        }

        ContentBase created = null;

        // kind picks the handler, and the DTO is cast with 'as'. If kind and the DTO's runtime
        // type disagree, the cast gives null and nothing is created. The match is case-sensitive,
        // so 'Media' creates nothing.
        switch (contentDto.kind)
        {
            case "media":
                created = ApplyMediaContent(sceneManager, mask, contentDto as MediaItemDto);
                break;
            case "text":
                created = ApplyTextContent(sceneManager, mask, contentDto as TextItemDto);
                break;
            case "effect":
                created = ApplyEffectContent(sceneManager, mask, contentDto as EffectItemDto);
                break;
        }

        if (created == null)
        {
            return null;
        }

        // Shared settings are applied only to items that were actually created.
        ApplyCommonContentSettings(created, contentDto);
        return created;
    }

    private static ContentBase ApplyMediaContent(ContentSceneManager sceneManager, Mask mask, MediaItemDto media)
    {
        if (media == null || media.source == null || string.IsNullOrWhiteSpace(media.source.id))
        {
            return null;
        }

        // ContentLibrary is initialized with the persistent data path before its Instance is read.
        ContentLibrary.Initialize(Application.persistentDataPath);
        string mediaPath = ContentLibrary.Instance.GetMediaPath(media.source.id);
        GarraDex.Logging.LogManager.Log(GarraDex.Logging.LogLevel.Info, "[ProjectApplier] ApplyMediaContent id=" + media.id + " sourceId=" + media.source.id + " path=" + (mediaPath ?? "null") + " type=" + media.mediaType);
        // The media file must exist on disk. If it is missing, a warning is logged and the item is
        // skipped.
        if (string.IsNullOrWhiteSpace(mediaPath) || !File.Exists(mediaPath))
        {
            Debug.LogWarning($"[ProjectApplier] Media asset missing for content '{media.id}'. id='{media.source.id}' path='{mediaPath ?? "null"}'");
            return null;
        }

        // Video is handed to the manager as a file path, and any other media is decoded here as a
        // still image.
        if (IsVideoMedia(media))
        {
            return sceneManager.AddContentVideoFromUrl(media.id, mask.id, mediaPath);
        }

        Texture2D texture = LoadTextureFromFile(mediaPath);
        if (texture == null)
        {
            return null;
        }

        // Only the 'nearest' sampling value, in any letter case, switches to point filtering. Any
        // other value keeps the texture's default filter.
        if (string.Equals(media.sampling, "nearest", StringComparison.OrdinalIgnoreCase))
        {
            texture.filterMode = FilterMode.Point;
        }

        return sceneManager.AddContentImage(media.id, mask.id, texture);
    }

    /// <summary>
    /// An explicit mediaType wins: 'video' in any case means video, and any other non-blank value
    /// means image even if the MIME type says video. Only a blank mediaType lets the MIME prefix
    /// decide, so 'video/mp4' gives true and 'image/png' gives false.
    /// </summary>
    private static bool IsVideoMedia(MediaItemDto media)
    {
        if (media == null)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(media.mediaType))
        {
            return media.mediaType.Equals("video", StringComparison.OrdinalIgnoreCase);
        }

        return !string.IsNullOrWhiteSpace(media.source?.mime) && media.source.mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase);
    }

    private static ContentBase ApplyTextContent(ContentSceneManager sceneManager, Mask mask, TextItemDto text)
    {
        if (text == null)
        {
            return null;
        }

        // An unknown font and a missing or unparsable fill fall back to a default font and white.
        // Alignment defaults to center.
        TMP_FontAsset fontAsset = ResolveFont(text.fontFamily);
        Color fillColor = ResolveColor(text.fill, Color.white);
        TextAlignmentOptions alignment = ResolveAlignment(text.alignText);

        // Null text becomes empty. Font size is rounded by Mathf.RoundToInt with half-to-even, so
        // 23.5 becomes 24 and 22.5 becomes 22.
        return sceneManager.AddContentText(
            text.id,
            mask.id,
            text.text ?? string.Empty,
            fontAsset,
            fillColor,
            Mathf.RoundToInt(text.fontSizePx),
            alignment);
    }

    private static ContentBase ApplyEffectContent(ContentSceneManager sceneManager, Mask mask, EffectItemDto effect)
    {
        if (effect == null || effect.effectRef == null || string.IsNullOrWhiteSpace(effect.effectRef.id))
        {
            return null;
        }

        // The effect is created from its reference id. A category is set only when the manager
        // returned an effect and the DTO names one.
        ContentEffect contentEffect = sceneManager.AddContentEffect(
            effect.id,
            mask.id,
            effect.effectRef.id);

        if (contentEffect != null)
        {
            if (!string.IsNullOrWhiteSpace(effect.effectRef.category))
            {
                contentEffect.SetEffectCategory(effect.effectRef.category);
            }
        }

        return contentEffect;
    }

    /// <summary>
    /// Applies common settings (transform, blend mode, opacity, visibility) 
    /// to any content item created from a DTO.
    /// </summary>
    public static void ApplyCommonContentSettings(ContentBase content, ContentItemDto dto)
    {
        if (content == null || dto == null)
        {
            return;
        }

        // Apply visibility from DTO
        content.SetVisible(dto.visible, saveToModel: true);

        // Transform and opacity are set only when a transform is present, so an item without one
        // keeps what the manager gave it on creation. Opacity is read from the transform DTO.
        if (dto.transform != null)
        {
            // Absent width and height become 0 and absent flips become false. x, y, scale and
            // rotation are copied as given.
            ContentTransformData transform = new ContentTransformData
            {
                x = dto.transform.x,
                y = dto.transform.y,
                widthPx = dto.transform.widthPx ?? 0,
                heightPx = dto.transform.heightPx ?? 0,
                scaleX = dto.transform.scaleX,
                scaleY = dto.transform.scaleY,
                rotationDeg = dto.transform.rotationDeg,
                flipX = dto.transform.flipX ?? false,
                flipY = dto.transform.flipY ?? false
            };

            content.SetTransform(transform, saveToModel: true);
            content.SetOpacity(dto.transform.opacity, saveToModel: true);
        }

        // Blend mode names match enum members case-insensitively. A name that doesn't parse is
        // ignored, and the current blend mode stays.
        if (!string.IsNullOrWhiteSpace(dto.blendMode))
        {
            if (Enum.TryParse(dto.blendMode, true, out BlendMode parsedBlendMode))
            {
                content.SetBlendMode(parsedBlendMode, saveToModel: true);
            }
        }

        if (dto.hsl != null)
        {
            // Each missing HSL field takes a neutral value: hue 0, saturation 1, lightness 0,
            // colorize off.
            ContentHslData hsl = ContentHslData.Neutral();
            hsl.hueDeg = dto.hsl.hueDeg ?? 0f;
            hsl.sat = dto.hsl.sat ?? 1f;
            hsl.light = dto.hsl.light ?? 0f;
            hsl.colorize = dto.hsl.colorize ?? false;
            content.SetHslData(hsl, saveToModel: true);
        }
    }

    /// <summary>
    /// Resolves an asset id to a file path through AssetStore. A blank id, an unknown path or a
    /// missing file gives null without logging.
    /// </summary>
    private static Texture2D LoadTextureFromAsset(string assetId)
    {
        if (string.IsNullOrWhiteSpace(assetId))
        {
            return null;
        }

        string assetPath = AssetStore.Instance.GetAssetPath(assetId);
        if (string.IsNullOrWhiteSpace(assetPath) || !File.Exists(assetPath))
        {
            return null;
        }

        return LoadTextureFromFile(assetPath);
    }

    /// <summary>
    /// LoadImage replaces the 2x2 size with the decoded image's own size, and the texture has no
    /// mipmaps. A read error from File.ReadAllBytes reaches the caller. A decode failure logs a
    /// warning, destroys the texture and returns null.
    /// </summary>
    private static Texture2D LoadTextureFromFile(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!texture.LoadImage(bytes))
        {
            Debug.LogWarning($"[ProjectApplier] Failed to load texture from {path}.");
            UnityEngine.Object.Destroy(texture);
            return null;
        }

        return texture;
    }

    /// <summary>
    /// Any ContentSceneManager already in the loaded scenes is used first. Failing that, a
    /// GameObject named 'ContentScene' is reused or created, and the component is added to it with
    /// a warning logged.
    /// </summary>
    public static ContentSceneManager GetOrCreateSceneManager()
    {
        ContentSceneManager manager = UnityEngine.Object.FindFirstObjectByType<ContentSceneManager>();
        if (manager != null)
        {
            return manager;
        }

        GameObject sceneRoot = GameObject.Find("ContentScene");
        if (sceneRoot == null)
        {
            sceneRoot = new GameObject("ContentScene");
        }

        manager = sceneRoot.GetComponent<ContentSceneManager>();
        if (manager == null)
        {
            manager = sceneRoot.AddComponent<ContentSceneManager>();
            Debug.LogWarning("[ProjectApplier] ContentSceneManager was missing; created one at runtime.");
        }

        return manager;
    }

    /// <summary>
    /// Fills every pixel with opaque black and uploads the pixels with Apply. The texture has no
    /// mipmaps.
    /// </summary>
    internal static Texture2D CreateFlatDepth(int width, int height)
    {
        Texture2D depth = new Texture2D(width, height, TextureFormat.RGBA32, false);
        Color32[] pixels = new Color32[width * height];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = new Color32(0, 0, 0, 255);
        }

        depth.SetPixels32(pixels);
        depth.Apply();
        return depth;
    }

    /// <summary>
    /// Size comes from the scan first, then the project canvas, then the default, with each side
    /// falling back on its own. Example: no scan and a canvas of 1920 by 0 gives 1920 by 1024. The
    /// Max with 1 keeps both sides at least one pixel.
    /// </summary>
    private static Texture2D CreateBackgroundFallbackMask(ProjectDto project, Texture2D scanTexture)
    {
        int width = scanTexture != null ? scanTexture.width : 0;
        int height = scanTexture != null ? scanTexture.height : 0;

        if (width <= 0 || height <= 0)
        {
            width = project?.settings?.canvasPxWidth ?? 0;
            height = project?.settings?.canvasPxHeight ?? 0;
        }

        width = Mathf.Max(1, width > 0 ? width : DefaultMaskDimension);
        height = Mathf.Max(1, height > 0 ? height : DefaultMaskDimension);

        return CreateSolidMaskTexture(width, height, 255);
    }

    /// <summary>
    /// Writes the same value to red, green and blue with full alpha, so 255 gives solid white.
    /// </summary>
    private static Texture2D CreateSolidMaskTexture(int width, int height, byte value)
    {
        Texture2D mask = new Texture2D(width, height, TextureFormat.RGBA32, false);
        Color32[] pixels = new Color32[width * height];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = new Color32(value, value, value, 255);
        }

        mask.SetPixels32(pixels);
        mask.Apply();
        return mask;
    }

    private static bool IsBackgroundMaskId(string id)
    {
        return string.Equals(id, BackgroundMaskId, StringComparison.Ordinal);
    }


    /// <summary>
    /// Tries the content library by family name, then a Resources asset at that path, then TMP's
    /// default font, and last a LiberationSans asset from Resources. A blank name skips the first
    /// two steps, and the result is still null if none of these exist.
    /// </summary>
    private static TMP_FontAsset ResolveFont(string fontFamily)
    {
        if (!string.IsNullOrWhiteSpace(fontFamily))
        {
            ContentLibrary.Initialize(Application.persistentDataPath);
            TMP_FontAsset fontAsset = ContentLibrary.Instance.ResolveFont(fontFamily);
            if (fontAsset != null)
            {
                return fontAsset;
            }

            TMP_FontAsset resourcesFont = Resources.Load<TMP_FontAsset>(fontFamily);
            if (resourcesFont != null)
            {
                return resourcesFont;
            }
        }

        if (TMP_Settings.defaultFontAsset != null)
        {
            return TMP_Settings.defaultFontAsset;
        }

        return Resources.Load<TMP_FontAsset>("Fonts & Materials/LiberationSans SDF");
    }

    /// <summary>
    /// Accepts any string that ColorUtility.TryParseHtmlString parses, such as '#FF8800' or 'red'.
    /// Anything else returns the fallback.
    /// </summary>
    private static Color ResolveColor(string colorString, Color fallback)
    {
        if (!string.IsNullOrWhiteSpace(colorString) && ColorUtility.TryParseHtmlString(colorString, out Color parsed))
        {
            return parsed;
        }

        return fallback;
    }

    /// <summary>
    /// Matches 'left' and 'right' in any letter case. Blank input and every other value, such as
    /// 'Justify', give center.
    /// </summary>
    internal static TextAlignmentOptions ResolveAlignment(string alignText)
    {
        if (string.IsNullOrWhiteSpace(alignText))
        {
            return TextAlignmentOptions.Center;
        }

        switch (alignText.ToLowerInvariant())
        {
            case "left": return TextAlignmentOptions.Left;
            case "right": return TextAlignmentOptions.Right;
            default: return TextAlignmentOptions.Center;
        }
    }
}
