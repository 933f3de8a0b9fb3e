/*
 * Stores an uploaded scan image and an optional depth image as assets and records them as the
 * current scan. It then pushes them into the scene and the project state and writes the autosave.
 * Embeddings and auto masks are keyed by the current scan's hash, read from ScanStore, so those
 * commands work on whichever scan is recorded there. Helpers decode images into textures, check
 * PNG and JPEG signatures to choose a file extension and MIME type, and build a grayscale preview
 * of a depth image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarraDex.Api.Models;
using UnityEngine;

public sealed partial class GarraDexApi
{
    /// <summary>
    /// Resolved against the folder above Application.dataPath, which is the project root when
    /// running in the editor.
    /// </summary>
    private const string DefaultTexturesFolder = "Packages/com.garradex.effects/Editor/Resources/DefaultTextures";

    public CommandResult ScanUpload(byte[] scanBytes, byte[] depthBytes, byte[] embeddingBytes)
    {
        if (scanBytes == null || scanBytes.Length == 0)
        {
            return CommandResult.Fail("Missing scan bytes.");
        }

        // The scan is decoded before anything is saved, so a scan that cannot be decoded leaves
        // every store unchanged.
        Texture2D scanTexture = DecodeTexture(scanBytes);
        if (scanTexture == null)
        {
            return CommandResult.Fail("Scan image could not be decoded.");
        }

        // The asset name's extension comes from the file signature, with ".bin" used when neither
        // PNG nor JPEG matches.
        AssetInfo scanAsset = AssetStore.Instance.SaveAsset(scanBytes, "scan" + ImageExtension(scanBytes, ".bin"), ImageMime(scanBytes));
        // Depth bytes are saved as given, without a decode check; a null or empty array saves no
        // depth asset.
        AssetInfo depthAsset = depthBytes != null && depthBytes.Length > 0
            ? AssetStore.Instance.SaveAsset(depthBytes, "depth" + ImageExtension(depthBytes, ".bin"), ImageMime(depthBytes))
            : null;
        ScanStore.Instance.Save(scanAsset, depthAsset);

        // Embeddings and auto masks belong to the scan they were made for.
        EmbeddingStore.Instance.InvalidateAll();
        ScanAutoMaskStore.Instance.InvalidateAll();

        // Depth that is missing or can't be decoded (e.g. raw data) is replaced by a flat black one.
        Texture2D depthTexture = DecodeTexture(depthBytes) ?? ProjectApplier.CreateFlatDepth(scanTexture.width, scanTexture.height);
        // The scene manager call is null-conditional, so the scan is still stored and recorded
        // when no scene manager is returned.
        ProjectApplier.GetOrCreateSceneManager()?.UpdateScanData(scanTexture, depthTexture);

        // The project DTO is rebuilt, given the new scan reference and decoded size, and loaded
        // back so the state holds the new scan.
        ProjectDto project = _state.BuildProjectDto();
        project.scanImage = AssetRefOf(scanAsset);
        project.scanImage.width = scanTexture.width;
        project.scanImage.height = scanTexture.height;
        _state.Load(project);
        // The upload route calls this directly, outside the dispatcher's autosave.
        SaveProjectAutosave();

        EmbeddingPolicyConfig policy = EmbeddingPolicyConfig.Instance;
        if (embeddingBytes != null && embeddingBytes.Length > 0)
        {
            // The uploaded embedding is recorded against the new scan's hash, which is passed as
            // both the current and the stated hash. If this upload fails, the failure is returned
            // even though the scan, the stores and the autosave above have already been updated.
            EmbeddingStore.EmbeddingUploadResult upload = EmbeddingStore.Instance.Upload(scanAsset.hash, scanAsset.hash, policy.DefaultModelId, policy.DefaultModelVersion, embeddingBytes);
            if (!upload.ok)
            {
                return CommandResult.Fail(upload.error);
            }
        }
        else
        {
            // Without uploaded embedding bytes, the coordinator is told about the scan instead;
            // the null check covers calls made before EnsureInitialized has created it.
            _embeddingCoordinator?.OnScanUploaded(scanAsset, policy.DefaultModelId, policy.DefaultModelVersion);
        }

        return CommandResult.Success(new
        {
            scan = project.scanImage,
            depth = depthAsset != null ? AssetRefOf(depthAsset) : null,
            embedding = DefaultEmbeddingStatus()
        });
    }

    public CommandResult ScanLoadDefault()
    {
        string folder = Path.Combine(Application.dataPath, "..", DefaultTexturesFolder);
        string scanPath = Path.Combine(folder, "default_scan.jpg");
        string depthPath = Path.Combine(folder, "default_depth.jpg");
        if (!File.Exists(scanPath))
        {
            return CommandResult.Fail("Default scan texture not found.");
        }

        // The default depth image is optional. No embedding is supplied, so ScanUpload notifies
        // the coordinator.
        return ScanUpload(File.ReadAllBytes(scanPath), File.Exists(depthPath) ? File.ReadAllBytes(depthPath) : null, null);
    }

    public CommandResult ScanGetColor()
    {
        AssetRefDto scan = ScanStore.Instance.GetScanInfo().scan;
        return scan == null || string.IsNullOrWhiteSpace(scan.id) ? CommandResult.Fail("No scan uploaded.") : AssetGetFile(scan.id);
    }

    public CommandResult ScanGetDepth()
    {
        AssetRefDto depth = ScanStore.Instance.GetScanInfo().depth;
        return depth == null || string.IsNullOrWhiteSpace(depth.id) ? CommandResult.Fail("No scan depth uploaded.") : AssetGetFile(depth.id);
    }

    public CommandResult ScanAutoMasksUpload(List<ScanAutoMaskUploadItem> uploads)
    {
        string scanHash = CurrentScanHash();
        // A null upload list is passed on as null, and a null item yields a null name and null
        // bytes; validation is left to the store.
        ScanAutoMaskStore.UploadResult result = ScanAutoMaskStore.Instance.ReplaceForScan(scanHash, uploads?
            .Select(u => new ScanAutoMaskStore.UploadMaskInput { name = u?.name, bytes = u?.pngBytes })
            .ToList());
        if (!result.ok)
        {
            return CommandResult.Fail(result.error);
        }

        return CommandResult.Success(ScanAutoMaskStore.Instance.GetForScan(scanHash));
    }

    public CommandResult ScanAutoMasksList()
    {
        return CommandResult.Success(ScanAutoMaskStore.Instance.GetForScan(CurrentScanHash()));
    }

    public CommandResult EmbeddingStatus(string modelId, string modelVersion)
    {
        EmbeddingPolicyConfig policy = EmbeddingPolicyConfig.Instance;
        // A blank model id or version falls back to the policy default; EmbeddingUpload and
        // EmbeddingGet use the same rule.
        return CommandResult.Success(EmbeddingStore.Instance.GetStatus(
            CurrentScanHash(),
            string.IsNullOrWhiteSpace(modelId) ? policy.DefaultModelId : modelId,
            string.IsNullOrWhiteSpace(modelVersion) ? policy.DefaultModelVersion : modelVersion));
    }

    public CommandResult EmbeddingUpload(string scanHash, string modelId, string modelVersion, byte[] bytes)
    {
        EmbeddingPolicyConfig policy = EmbeddingPolicyConfig.Instance;
        EmbeddingStore.EmbeddingUploadResult result = EmbeddingStore.Instance.Upload(
            CurrentScanHash(),
            scanHash,
            string.IsNullOrWhiteSpace(modelId) ? policy.DefaultModelId : modelId,
            string.IsNullOrWhiteSpace(modelVersion) ? policy.DefaultModelVersion : modelVersion,
            bytes);
        if (!result.ok)
        {
            return CommandResult.Fail(result.error);
        }

        return CommandResult.Success(new { status = result.status, alreadyReady = result.alreadyReady });
    }

    public CommandResult EmbeddingGet(string modelId, string modelVersion)
    {
        EmbeddingPolicyConfig policy = EmbeddingPolicyConfig.Instance;
        EmbeddingStore.EmbeddingBytesResult result = EmbeddingStore.Instance.GetBytes(
            CurrentScanHash(),
            string.IsNullOrWhiteSpace(modelId) ? policy.DefaultModelId : modelId,
            string.IsNullOrWhiteSpace(modelVersion) ? policy.DefaultModelVersion : modelVersion);
        return result.ok ? CommandResult.Success(result.payload) : CommandResult.Fail(result.error);
    }

    public EmbeddingStore.EmbeddingStatus DefaultEmbeddingStatus()
    {
        EmbeddingPolicyConfig policy = EmbeddingPolicyConfig.Instance;
        return EmbeddingStore.Instance.GetStatus(CurrentScanHash(), policy.DefaultModelId, policy.DefaultModelVersion);
    }

    /// <summary>
    /// An 8-bit grayscale PNG of the stored depth image's first channel; false when the asset is
    /// missing or does not decode.
    /// </summary>
    public static bool TryGetDepthPreviewPng(string depthAssetId, out byte[] png)
    {
        png = null;
        string path = AssetStore.Instance.GetAssetPath(depthAssetId);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        Texture2D depth = DecodeTexture(File.ReadAllBytes(path));
        if (depth == null)
        {
            return false;
        }

        // Only the first channel is kept: a pixel (200, 10, 30, 128) becomes (200, 200, 200, 255).
        // The R8 texture is created as linear, so the value is stored without colour-space
        // conversion.
        Color32[] pixels = depth.GetPixels32();
        var gray = new Texture2D(depth.width, depth.height, TextureFormat.R8, false, true);
        gray.SetPixels32(pixels.Select(p => new Color32(p.r, p.r, p.r, 255)).ToArray());
        gray.Apply();
        png = gray.EncodeToPNG();
        // An empty encoding result also counts as failure.
        return png != null && png.Length > 0;
    }

    private static string CurrentScanHash()
    {
        // Returns null when no scan is recorded, and the stores then receive null as the hash.
        return ScanStore.Instance.GetScanInfo()?.scan?.hash;
    }

    private static Texture2D DecodeTexture(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return null;
        }

        // The texture takes on the decoded image's size; a failed decode returns null.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        return texture.LoadImage(bytes) ? texture : null;
    }

    private static bool IsPng(byte[] bytes)
    {
        // Matches the first four bytes of the PNG signature and requires at least five bytes.
        return bytes.Length > 4 && bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G';
    }

    private static bool IsJpeg(byte[] bytes)
    {
        // Matches the JPEG start-of-image marker followed by a marker byte, and requires at least
        // four bytes.
        return bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF;
    }

    private static string ImageExtension(byte[] bytes, string fallback)
    {
        return IsPng(bytes) ? ".png" : IsJpeg(bytes) ? ".jpg" : fallback;
    }

    private static string ImageMime(byte[] bytes)
    {
        // Unknown formats get the generic binary type, matching the ".bin" fallback that
        // ScanUpload uses with ImageExtension.
        return IsPng(bytes) ? "image/png" : IsJpeg(bytes) ? "image/jpeg" : "application/octet-stream";
    }
}
