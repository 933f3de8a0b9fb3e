/*
 * Stores uploaded byte arrays as files named by a fresh random id plus the original extension, and
 * keeps their AssetInfo records in memory and in one JSON index file beside them. A single
 * instance is created by Initialize and reached through Instance; the constructor creates the
 * folder and loads any existing index. Each save writes the file first, then adds the record and
 * rewrites the whole index under a lock. Reads of the in-memory map take the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;

/// <summary>
/// Keeps uploaded files under an "AssetStore" folder, with their records in one JSON index.
/// Instance throws until Initialize runs.
/// </summary>
public sealed class AssetStore
{
    private static AssetStore _instance;

    public static AssetStore Instance
    {
        get
        {
            if (_instance == null)
            {
                throw new InvalidOperationException("AssetStore is not initialized. Call AssetStore.Initialize first.");
            }

            return _instance;
        }
    }

    /// <summary>
    /// Only the first call with a non-blank root creates the store. Later calls, and calls with a
    /// blank root, do nothing, so Instance keeps throwing until a usable root is given.
    /// </summary>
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

        _instance = new AssetStore(rootPath);
    }

    private readonly string _rootPath;
    private readonly string _indexPath;
    private readonly object _lock = new object();
    private readonly Dictionary<string, AssetInfo> _assets = new Dictionary<string, AssetInfo>(StringComparer.Ordinal);

    private AssetStore(string rootPath)
    {
        _rootPath = Path.Combine(rootPath, "AssetStore");
        Directory.CreateDirectory(_rootPath);
        _indexPath = Path.Combine(_rootPath, "assets.json");
        LoadIndex();
    }

    public AssetInfo SaveAsset(byte[] bytes, string name, string mime)
    {
        if (bytes == null)
        {
            return null;
        }

        string id = Guid.NewGuid().ToString("N");
        // Path.GetFileName drops any directory part, so "../a/b.png" is stored as "b.png"; a blank
        // name becomes "asset.bin".
        name = string.IsNullOrWhiteSpace(name) ? "asset.bin" : Path.GetFileName(name.Trim());
        // The file keeps the name's extension so it opens with the right program.
        string path = Path.Combine(_rootPath, id + Path.GetExtension(name));
        // The file is written before the lock is taken; the record only shows up in lookups once
        // the map and index are updated below.
        File.WriteAllBytes(path, bytes);

        // The hash is the lowercase hex of SHA-256 over the bytes, so its 32 bytes become 64 hex
        // characters.
        var info = new AssetInfo
        {
            id = id,
            name = name,
            mime = string.IsNullOrWhiteSpace(mime) ? "application/octet-stream" : mime,
            sizeBytes = bytes.Length,
            hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            localPath = path
        };

        // The map update and the index rewrite happen together under the lock, so SaveIndex never
        // serializes the map while another save is changing it.
        lock (_lock)
        {
            _assets[id] = info;
            SaveIndex();
        }

        return info;
    }

    public AssetInfo GetAsset(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        lock (_lock)
        {
            return _assets.TryGetValue(id, out AssetInfo info) ? info : null;
        }
    }

    public string GetAssetPath(string id)
    {
        // Null for a blank or unknown id, since GetAsset returns null then.
        return GetAsset(id)?.localPath;
    }

    public List<AssetInfo> ListAssets()
    {
        lock (_lock)
        {
            // Returns a new list, so callers can enumerate it after the lock is released.
            return _assets.Values.ToList();
        }
    }

    private void LoadIndex()
    {
        if (!File.Exists(_indexPath))
        {
            return;
        }

        try
        {
            // Records that are null or have no id are skipped; a later record with the same id
            // overwrites an earlier one.
            List<AssetInfo> list = JsonConvert.DeserializeObject<List<AssetInfo>>(File.ReadAllText(_indexPath));
            foreach (AssetInfo info in list ?? new List<AssetInfo>())
            {
                if (info != null && !string.IsNullOrWhiteSpace(info.id))
                {
                    _assets[info.id] = info;
                }
            }
        }
        catch
        {
            // Any read or parse failure leaves the store empty rather than half loaded; the index
            // file is overwritten on the next save.
            _assets.Clear();
        }
    }

    private void SaveIndex()
    {
        // Rewrites the entire index from the map each time; its only caller, SaveAsset, holds
        // _lock.
        File.WriteAllText(_indexPath, JsonConvert.SerializeObject(_assets.Values.ToList(), Formatting.Indented));
    }
}
