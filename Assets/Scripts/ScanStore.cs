/*
 * Stores the current scan as asset references for the scan image, its depth map and an optional
 * depth preview, in ScanStore/scan_info.json under a root folder. Save overwrites the file with
 * whatever is passed, and GetScanInfo reads it back. Initialize creates the single instance once,
 * and Instance throws before that.
 */
using System;
using System.IO;
using GarraDex.Api.Models;
using Newtonsoft.Json;

public sealed class ScanStore
{
    public sealed class ScanInfo
    {
        public AssetRefDto scan;
        public AssetRefDto depth;
        public AssetRefDto depthPreview;
    }

    private static ScanStore _instance;

    public static ScanStore Instance
    {
        get
        {
            if (_instance == null)
            {
                throw new InvalidOperationException("ScanStore is not initialized. Call ScanStore.Initialize first.");
            }

            return _instance;
        }
    }

    public static void Initialize(string rootPath)
    {
        if (_instance != null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(rootPath))
        {
            return;
        }

        _instance = new ScanStore(rootPath);
    }

    private readonly string _rootPath;
    private readonly string _infoPath;

    private ScanStore(string rootPath)
    {
        _rootPath = Path.Combine(rootPath, "ScanStore");
        Directory.CreateDirectory(_rootPath);

        _infoPath = Path.Combine(_rootPath, "scan_info.json");
    }

    /// <summary>
    /// Each null argument is saved as null, so a call without depthPreview clears any preview saved
    /// earlier.
    /// </summary>
    public void Save(AssetInfo scan, AssetInfo depth, AssetInfo depthPreview = null)
    {
        ScanInfo info = new ScanInfo
        {
            scan = scan != null ? ToAssetRef(scan) : null,
            depth = depth != null ? ToAssetRef(depth) : null,
            depthPreview = depthPreview != null ? ToAssetRef(depthPreview) : null
        };

        string json = JsonConvert.SerializeObject(info, Formatting.Indented);
        File.WriteAllText(_infoPath, json);
    }

    /// <summary>
    /// A missing file or a JSON null gives an empty ScanInfo rather than null. Malformed JSON is
    /// not caught and throws.
    /// </summary>
    public ScanInfo GetScanInfo()
    {
        if (!File.Exists(_infoPath))
        {
            return new ScanInfo();
        }

        string json = File.ReadAllText(_infoPath);
        return JsonConvert.DeserializeObject<ScanInfo>(json) ?? new ScanInfo();
    }

    /// <summary>
    /// Builds the reference shape for use within the assembly, with localUrl pointing at the local
    /// API route for the asset's file.
    /// </summary>
    internal static AssetRefDto ToAssetRef(AssetInfo asset)
    {
        if (asset == null)
        {
            return null;
        }

        return new AssetRefDto
        {
            id = asset.id,
            name = asset.name,
            mime = asset.mime,
            sizeBytes = asset.sizeBytes,
            hash = asset.hash,
            localUrl = $"/api/v1/asset/{asset.id}/file"
        };
    }
}
