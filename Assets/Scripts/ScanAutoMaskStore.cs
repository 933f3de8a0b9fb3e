/*
 * Remembers, per scan hash, the automatic mask images uploaded for that scan. ReplaceForScan saves
 * each image through AssetStore and records its asset id. GetForScan turns the records back into
 * asset references and drops those whose asset is gone. Every change rewrites an index JSON file
 * that the constructor reads back, and the in-memory dictionary is shared state guarded by one
 * lock. Initialize creates the single instance once, and Instance throws before that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarraDex.Api.Models;
using Newtonsoft.Json;

public sealed class ScanAutoMaskStore
{
    /// <summary>
    /// One row of the on-disk index: a scan hash and its mask records.
    /// </summary>
    [Serializable]
    private sealed class AutoMaskScanEntry
    {
        public string scanHash;
        public List<AutoMaskRecord> masks;
    }

    /// <summary>
    /// Stored form of one mask. It points at an image in AssetStore by asset id, and createdAt is a
    /// round-trip UTC timestamp.
    /// </summary>
    [Serializable]
    private sealed class AutoMaskRecord
    {
        public string id;
        public string name;
        public string assetId;
        public string createdAt;
    }

    public sealed class UploadMaskInput
    {
        public string name;
        public byte[] bytes;
    }

    /// <summary>
    /// Form returned by GetForScan, with the asset id expanded to a full asset reference.
    /// </summary>
    [Serializable]
    public sealed class AutoMaskEntry
    {
        public string id;
        public string name;
        public AssetRefDto rasterMask;
    }

    [Serializable]
    public sealed class AutoMaskList
    {
        public string scanHash;
        public List<AutoMaskEntry> masks = new List<AutoMaskEntry>();
    }

    /// <summary>
    /// count is the number of masks actually stored, which can be lower than the number uploaded.
    /// </summary>
    public sealed class UploadResult
    {
        public bool ok;
        public string error;
        public int count;

        public static UploadResult Success(int count)
        {
            return new UploadResult
            {
                ok = true,
                count = count
            };
        }

        public static UploadResult Fail(string error)
        {
            return new UploadResult
            {
                ok = false,
                error = error
            };
        }
    }

    private static ScanAutoMaskStore _instance;

    public static ScanAutoMaskStore Instance
    {
        get
        {
            if (_instance == null)
            {
                throw new InvalidOperationException("ScanAutoMaskStore is not initialized. Call ScanAutoMaskStore.Initialize first.");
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

        _instance = new ScanAutoMaskStore(rootPath);
    }

    private readonly string _rootPath;
    private readonly string _indexPath;
    private readonly object _lock = new object();
    /// <summary>
    /// Keyed by scan hash with ordinal, case-sensitive matching.
    /// </summary>
    private readonly Dictionary<string, List<AutoMaskRecord>> _recordsByScanHash =
        new Dictionary<string, List<AutoMaskRecord>>(StringComparer.Ordinal);

    private ScanAutoMaskStore(string rootPath)
    {
        _rootPath = Path.Combine(rootPath, "ScanAutoMaskStore");
        Directory.CreateDirectory(_rootPath);
        _indexPath = Path.Combine(_rootPath, "auto_masks.json");
        // The index is read once here. An unreadable index leaves the store empty.
        LoadIndex();
    }

    /// <summary>
    /// Drops the records for all scans and rewrites the index as an empty list. The mask images
    /// themselves stay in AssetStore.
    /// </summary>
    public void InvalidateAll()
    {
        lock (_lock)
        {
            _recordsByScanHash.Clear();
            SaveIndex();
        }
    }

    /// <summary>
    /// The new list is built outside the lock and then swapped in whole, so the scan's previous
    /// masks are dropped even if none of the new ones saved. Entries with no bytes or a failed save
    /// are skipped but keep their position number. Example: inputs [empty, 'Sky'] store one record
    /// named 'Sky' with suffix -2 and return count 1.
    /// </summary>
    public UploadResult ReplaceForScan(string scanHash, List<UploadMaskInput> masks)
    {
        if (string.IsNullOrWhiteSpace(scanHash))
        {
            return UploadResult.Fail("No scan uploaded.");
        }

        if (masks == null || masks.Count == 0)
        {
            return UploadResult.Fail("No auto masks uploaded.");
        }

        List<AutoMaskRecord> next = new List<AutoMaskRecord>();
        for (int i = 0; i < masks.Count; i++)
        {
            UploadMaskInput input = masks[i];
            if (input == null || input.bytes == null || input.bytes.Length == 0)
            {
                continue;
            }

            // The file name gets a .png ending when it lacks one, so 'sky' is saved as 'sky.png'
            // while the display name stays 'sky'.
            string fallbackName = $"scan-auto-mask-{i + 1}.png";
            string name = string.IsNullOrWhiteSpace(input.name) ? fallbackName : input.name.Trim();
            if (!name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                name += ".png";
            }

            AssetInfo asset = AssetStore.Instance.SaveAsset(input.bytes, name, "image/png");
            if (asset == null)
            {
                continue;
            }

            // The id joins the first 12 characters of the asset hash, or of a new GUID when the
            // hash is null, with the 1-based position.
            next.Add(new AutoMaskRecord
            {
                id = $"scan-auto-mask-{(asset.hash ?? Guid.NewGuid().ToString("N")).Substring(0, 12)}-{i + 1}",
                name = string.IsNullOrWhiteSpace(input.name) ? $"Auto Mask {i + 1}" : input.name.Trim(),
                assetId = asset.id,
                createdAt = DateTime.UtcNow.ToString("o")
            });
        }

        lock (_lock)
        {
            _recordsByScanHash[scanHash] = next;
            SaveIndex();
        }

        return UploadResult.Success(next.Count);
    }

    /// <summary>
    /// Never returns null. A blank hash gives an empty list with a null scanHash, and an unknown
    /// hash gives an empty list carrying that hash.
    /// </summary>
    public AutoMaskList GetForScan(string scanHash)
    {
        if (string.IsNullOrWhiteSpace(scanHash))
        {
            return new AutoMaskList
            {
                scanHash = null,
                masks = new List<AutoMaskEntry>()
            };
        }

        lock (_lock)
        {
            if (!_recordsByScanHash.TryGetValue(scanHash, out List<AutoMaskRecord> records) || records == null || records.Count == 0)
            {
                return new AutoMaskList
                {
                    scanHash = scanHash,
                    masks = new List<AutoMaskEntry>()
                };
            }

            List<AutoMaskEntry> entries = new List<AutoMaskEntry>();
            foreach (AutoMaskRecord record in records)
            {
                // Records with no asset id, or whose asset AssetStore no longer knows, are left
                // out of the result but stay in the index.
                if (record == null || string.IsNullOrWhiteSpace(record.assetId))
                {
                    continue;
                }

                AssetInfo info = AssetStore.Instance.GetAsset(record.assetId);
                if (info == null)
                {
                    continue;
                }

                entries.Add(new AutoMaskEntry
                {
                    id = record.id,
                    name = record.name,
                    rasterMask = ToAssetRef(info)
                });
            }

            return new AutoMaskList
            {
                scanHash = scanHash,
                masks = entries
            };
        }
    }

    /// <summary>
    /// A later entry with the same scan hash replaces an earlier one, and entries with a blank hash
    /// are dropped.
    /// </summary>
    private void LoadIndex()
    {
        if (!File.Exists(_indexPath))
        {
            return;
        }

        try
        {
            string raw = File.ReadAllText(_indexPath);
            List<AutoMaskScanEntry> entries = JsonConvert.DeserializeObject<List<AutoMaskScanEntry>>(raw);
            if (entries == null)
            {
                return;
            }

            foreach (AutoMaskScanEntry entry in entries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.scanHash))
                {
                    continue;
                }

                _recordsByScanHash[entry.scanHash] = entry.masks ?? new List<AutoMaskRecord>();
            }
        }
        catch
        {
            _recordsByScanHash.Clear();
        }
    }

    /// <summary>
    /// Writes every scan's records as one indented JSON list, replacing the file. Both callers hold
    /// the lock, and write errors are not caught here.
    /// </summary>
    private void SaveIndex()
    {
        List<AutoMaskScanEntry> entries = _recordsByScanHash.Select(kvp => new AutoMaskScanEntry
        {
            scanHash = kvp.Key,
            masks = kvp.Value ?? new List<AutoMaskRecord>()
        }).ToList();

        string raw = JsonConvert.SerializeObject(entries, Formatting.Indented);
        File.WriteAllText(_indexPath, raw);
    }

    /// <summary>
    /// localUrl is the local API path that serves the asset's file by id.
    /// </summary>
    private static AssetRefDto ToAssetRef(AssetInfo asset)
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
