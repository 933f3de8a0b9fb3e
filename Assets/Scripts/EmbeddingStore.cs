/*
 * Keeps binary embedding blobs on disk and tracks each one's lifecycle state in a JSON index file
 * under a single shared instance. Records are keyed by scan hash, model id and model version.
 * Upload writes a blob and marks its record ready, MarkState records other states, and GetStatus
 * and GetBytes read records back. Each public method that reads or changes the record dictionary
 * holds one lock and rewrites the whole index after any change, so the file mirrors memory.
 * Initialize must succeed before Instance is read, and a ready record stays ready until
 * InvalidateAll clears everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Newtonsoft.Json;

public sealed class EmbeddingStore
{
    /// <summary>
    /// Set once by a successful Initialize and never reset here, so the first usable root path is
    /// kept for the life of the process.
    /// </summary>
    private static EmbeddingStore _instance;
    /// <summary>
    /// Held around every use of _records and every blob or index file operation that follows from
    /// it, so these steps never interleave between threads.
    /// </summary>
    private readonly object _lock = new object();
    private readonly string _rootPath;
    private readonly string _indexPath;
    /// <summary>
    /// Maps BuildKey strings to records; LoadIndex replaces it wholesale, and the other methods
    /// change it in place.
    /// </summary>
    private Dictionary<string, EmbeddingRecord> _records = new Dictionary<string, EmbeddingRecord>();

    /// <summary>
    /// Throws instead of creating the store lazily, because only Initialize can supply the root
    /// path.
    /// </summary>
    public static EmbeddingStore Instance
    {
        get
        {
            if (_instance == null)
            {
                throw new InvalidOperationException("EmbeddingStore is not initialized. Call EmbeddingStore.Initialize first.");
            }

            return _instance;
        }
    }

    /// <summary>
    /// Later calls and blank paths are ignored without error; after a blank path the store stays
    /// uninitialized and Instance keeps throwing.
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

        _instance = new EmbeddingStore(rootPath);
    }

    /// <summary>
    /// Creates the EmbeddingStore folder under the given root if needed and loads the index
    /// synchronously, so construction does disk I/O.
    /// </summary>
    private EmbeddingStore(string rootPath)
    {
        _rootPath = Path.Combine(rootPath, "EmbeddingStore");
        Directory.CreateDirectory(_rootPath);
        _indexPath = Path.Combine(_rootPath, "embeddings.json");
        LoadIndex();
    }

    /// <summary>
    /// Deletes each record's blob, then empties the dictionary and saves, which leaves an empty
    /// JSON list in the index; records with no path or an already missing file are simply dropped.
    /// </summary>
    public void InvalidateAll()
    {
        lock (_lock)
        {
            foreach (var record in _records.Values)
            {
                if (!string.IsNullOrWhiteSpace(record.localPath) && File.Exists(record.localPath))
                {
                    File.Delete(record.localPath);
                }
            }

            _records.Clear();
            SaveIndex();
        }
    }

    public void MarkState(string scanHash, string modelId, string modelVersion, string state, string error = null)
    {
        if (string.IsNullOrWhiteSpace(scanHash))
        {
            return;
        }

        // The same defaults are applied in every public method, so a blank model id or version
        // always maps to the same key as the explicit default.
        modelId = string.IsNullOrWhiteSpace(modelId) ? "sam2.1-hiera-small" : modelId;
        modelVersion = string.IsNullOrWhiteSpace(modelVersion) ? "v1" : modelVersion;
        state = NormalizeState(state);

        // For example, scan "abc" with both defaults gives "abc|sam2.1-hiera-small|v1".
        var key = BuildKey(scanHash, modelId, modelVersion);

        lock (_lock)
        {
            EmbeddingRecord record;
            // A newly created record has a null state, so the ready guard below never blocks its
            // first update.
            if (!_records.TryGetValue(key, out record))
            {
                record = new EmbeddingRecord
                {
                    key = key,
                    scanHash = scanHash,
                    modelId = modelId,
                    modelVersion = modelVersion
                };
                _records[key] = record;
            }

            // A ready record is never downgraded here: asking for "computing" or "failed" returns
            // without touching the record or the index. Marking a non-ready record "ready" sets
            // only the state, with no blob path, so GetBytes then reports the file as missing.
            if (string.Equals(record.state, "ready", StringComparison.Ordinal) &&
                !string.Equals(state, "ready", StringComparison.Ordinal))
            {
                return;
            }

            record.state = state;
            // Round-trip "o" format gives an ISO 8601 UTC timestamp string.
            record.updatedAt = DateTime.UtcNow.ToString("o");
            record.error = string.IsNullOrWhiteSpace(error) ? null : error;

            // Every non-ready state drops the hash, size and blob file, so no stale bytes stay
            // attached to a computing, failed or missing record.
            if (!string.Equals(state, "ready", StringComparison.Ordinal))
            {
                record.embeddingHash = null;
                record.sizeBytes = 0;

                if (!string.IsNullOrWhiteSpace(record.localPath) && File.Exists(record.localPath))
                {
                    File.Delete(record.localPath);
                }

                record.localPath = null;
            }

            SaveIndex();
        }
    }

    /// <summary>
    /// Defaults are applied before the scan hash check, so even a "missing" answer reports the
    /// model id and version actually used.
    /// </summary>
    public EmbeddingStatus GetStatus(string scanHash, string modelId, string modelVersion)
    {
        modelId = string.IsNullOrWhiteSpace(modelId) ? "sam2.1-hiera-small" : modelId;
        modelVersion = string.IsNullOrWhiteSpace(modelVersion) ? "v1" : modelVersion;

        if (string.IsNullOrWhiteSpace(scanHash))
        {
            return new EmbeddingStatus
            {
                state = "missing",
                scanHash = null,
                modelId = modelId,
                modelVersion = modelVersion
            };
        }

        var key = BuildKey(scanHash, modelId, modelVersion);

        lock (_lock)
        {
            if (!_records.TryGetValue(key, out var record))
            {
                return new EmbeddingStatus
                {
                    state = "missing",
                    scanHash = scanHash,
                    modelId = modelId,
                    modelVersion = modelVersion
                };
            }

            // The stored state is matched case-insensitively, so a hand-edited "READY" in the
            // index still reads as ready.
            var state = NormalizeState(record.state);
            // Non-ready answers leave embeddingHash and sizeBytes null; sizeBytes is nullable so
            // "no size" differs from zero.
            if (!string.Equals(state, "ready", StringComparison.Ordinal))
            {
                return new EmbeddingStatus
                {
                    state = state,
                    scanHash = scanHash,
                    modelId = modelId,
                    modelVersion = modelVersion,
                    updatedAt = record.updatedAt,
                    error = record.error
                };
            }

            return new EmbeddingStatus
            {
                state = state,
                scanHash = scanHash,
                modelId = modelId,
                modelVersion = modelVersion,
                embeddingHash = record.embeddingHash,
                sizeBytes = record.sizeBytes,
                updatedAt = record.updatedAt,
                error = record.error
            };
        }
    }

    /// <summary>
    /// Only accepts bytes for the scan the caller treats as current: currentScanHash must be
    /// non-blank and equal scanHash by ordinal comparison before anything else is checked.
    /// </summary>
    public EmbeddingUploadResult Upload(string currentScanHash, string scanHash, string modelId, string modelVersion, byte[] bytes)
    {
        if (string.IsNullOrWhiteSpace(currentScanHash))
        {
            return EmbeddingUploadResult.Fail("No scan uploaded.");
        }

        if (string.IsNullOrWhiteSpace(scanHash))
        {
            return EmbeddingUploadResult.Fail("Missing scan hash.");
        }

        if (!string.Equals(currentScanHash, scanHash, StringComparison.Ordinal))
        {
            return EmbeddingUploadResult.Fail("Scan hash does not match current scan.");
        }

        if (bytes == null || bytes.Length == 0)
        {
            return EmbeddingUploadResult.Fail("Embedding bytes are empty.");
        }

        modelId = string.IsNullOrWhiteSpace(modelId) ? "sam2.1-hiera-small" : modelId;
        modelVersion = string.IsNullOrWhiteSpace(modelVersion) ? "v1" : modelVersion;

        var key = BuildKey(scanHash, modelId, modelVersion);

        lock (_lock)
        {
            // When the key is already ready, the new bytes are neither written nor compared; the
            // stored status comes back with alreadyReady set to true.
            if (_records.TryGetValue(key, out var existing) &&
                string.Equals(existing.state, "ready", StringComparison.Ordinal))
            {
                return EmbeddingUploadResult.Success(new EmbeddingStatus
                {
                    state = "ready",
                    scanHash = scanHash,
                    modelId = modelId,
                    modelVersion = modelVersion,
                    embeddingHash = existing.embeddingHash,
                    sizeBytes = existing.sizeBytes,
                    updatedAt = existing.updatedAt
                }, true);
            }

            // embeddingHash covers the content, while the file name comes from the key, so one key
            // always maps to one file that a later upload overwrites, and the key's "|" separators
            // never reach the file system.
            var embeddingHash = Sha256(bytes);
            var fileName = Sha256(Encoding.UTF8.GetBytes(key)) + ".bin";
            var filePath = Path.Combine(_rootPath, fileName);

            // The blob is written before the record and index change, so if the write throws,
            // memory and the index stay as they were.
            File.WriteAllBytes(filePath, bytes);

            // Replaces any computing or failed record for this key outright, which also clears its
            // error.
            var record = new EmbeddingRecord
            {
                key = key,
                state = "ready",
                scanHash = scanHash,
                modelId = modelId,
                modelVersion = modelVersion,
                embeddingHash = embeddingHash,
                sizeBytes = bytes.Length,
                updatedAt = DateTime.UtcNow.ToString("o"),
                localPath = filePath,
                error = null
            };

            _records[key] = record;
            SaveIndex();

            return EmbeddingUploadResult.Success(new EmbeddingStatus
            {
                state = "ready",
                scanHash = scanHash,
                modelId = modelId,
                modelVersion = modelVersion,
                embeddingHash = embeddingHash,
                sizeBytes = bytes.Length,
                updatedAt = record.updatedAt,
                error = null
            }, false);
        }
    }

    /// <summary>
    /// Reads the whole blob and returns it base64-encoded; sizeBytes in the payload is the length
    /// actually read, not the stored value.
    /// </summary>
    public EmbeddingBytesResult GetBytes(string scanHash, string modelId, string modelVersion)
    {
        modelId = string.IsNullOrWhiteSpace(modelId) ? "sam2.1-hiera-small" : modelId;
        modelVersion = string.IsNullOrWhiteSpace(modelVersion) ? "v1" : modelVersion;

        if (string.IsNullOrWhiteSpace(scanHash))
        {
            return EmbeddingBytesResult.Fail("No scan uploaded.");
        }

        var key = BuildKey(scanHash, modelId, modelVersion);

        lock (_lock)
        {
            if (!_records.TryGetValue(key, out var record))
            {
                return EmbeddingBytesResult.Fail("Embedding not found.");
            }

            if (!string.Equals(NormalizeState(record.state), "ready", StringComparison.Ordinal))
            {
                return EmbeddingBytesResult.Fail("Embedding is not ready.");
            }

            // Covers ready records whose file was removed outside this class, and records made
            // ready through MarkState without an upload.
            if (string.IsNullOrWhiteSpace(record.localPath) || !File.Exists(record.localPath))
            {
                return EmbeddingBytesResult.Fail("Embedding file is missing.");
            }

            var bytes = File.ReadAllBytes(record.localPath);
            return EmbeddingBytesResult.Success(new EmbeddingPayload
            {
                state = "ready",
                scanHash = scanHash,
                modelId = modelId,
                modelVersion = modelVersion,
                embeddingHash = record.embeddingHash,
                sizeBytes = bytes.Length,
                updatedAt = record.updatedAt,
                error = record.error,
                bytesBase64 = Convert.ToBase64String(bytes)
            });
        }
    }

    /// <summary>
    /// Parts are joined with "|" in a fixed order, which every lookup and the blob file name depend
    /// on.
    /// </summary>
    private string BuildKey(string scanHash, string modelId, string modelVersion)
    {
        return scanHash + "|" + modelId + "|" + modelVersion;
    }

    /// <summary>
    /// With no index file the dictionary stays empty. Any read or parse error, including duplicate
    /// keys in ToDictionary, resets it to empty instead of failing construction. Null entries and
    /// blank keys are skipped.
    /// </summary>
    private void LoadIndex()
    {
        if (!File.Exists(_indexPath))
        {
            return;
        }

        try
        {
            var text = File.ReadAllText(_indexPath);
            var list = JsonConvert.DeserializeObject<List<EmbeddingRecord>>(text) ?? new List<EmbeddingRecord>();
            _records = list.Where(r => r != null && !string.IsNullOrWhiteSpace(r.key)).ToDictionary(r => r.key, r => r);
        }
        catch
        {
            _records = new Dictionary<string, EmbeddingRecord>();
        }
    }

    /// <summary>
    /// Every caller holds _lock, so the snapshot taken by ToList cannot change while it is
    /// serialized; the file is rewritten in full each time.
    /// </summary>
    private void SaveIndex()
    {
        var list = _records.Values.ToList();
        var json = JsonConvert.SerializeObject(list, Formatting.Indented);
        File.WriteAllText(_indexPath, json);
    }

    /// <summary>
    /// BitConverter yields text such as "AB-CD-…", which becomes "abcd…": 64 lowercase hex
    /// characters for SHA-256.
    /// </summary>
    private static string Sha256(byte[] bytes)
    {
        using (var sha = SHA256.Create())
        {
            var hash = sha.ComputeHash(bytes);
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Maps a state case-insensitively to one of three known names; null or any other text,
    /// including "missing" itself, returns "missing".
    /// </summary>
    private static string NormalizeState(string state)
    {
        if (string.Equals(state, "ready", StringComparison.OrdinalIgnoreCase))
        {
            return "ready";
        }

        if (string.Equals(state, "computing", StringComparison.OrdinalIgnoreCase))
        {
            return "computing";
        }

        if (string.Equals(state, "failed", StringComparison.OrdinalIgnoreCase))
        {
            return "failed";
        }

        return "missing";
    }

    /// <summary>
    /// The persisted form of a record. localPath holds the blob location under the store folder,
    /// and sizeBytes is 0 whenever the record is not ready.
    /// </summary>
    [Serializable]
    private sealed class EmbeddingRecord
    {
        public string key;
        public string state;
        public string scanHash;
        public string modelId;
        public string modelVersion;
        public string embeddingHash;
        public long sizeBytes;
        public string updatedAt;
        public string localPath;
        public string error;
    }

    /// <summary>
    /// A snapshot handed to callers; it is built field by field from a record, so changing it never
    /// touches stored state.
    /// </summary>
    [Serializable]
    public class EmbeddingStatus
    {
        public string state;
        public string scanHash;
        public string modelId;
        public string modelVersion;
        public string embeddingHash;
        public long? sizeBytes;
        public string updatedAt;
        public string error;
    }

    /// <summary>
    /// On success, alreadyReady tells a skipped upload apart from a fresh write; on failure, only
    /// error is set and status stays null.
    /// </summary>
    public sealed class EmbeddingUploadResult
    {
        public bool ok;
        public string error;
        public EmbeddingStatus status;
        public bool alreadyReady;

        public static EmbeddingUploadResult Success(EmbeddingStatus status, bool alreadyReady)
        {
            return new EmbeddingUploadResult { ok = true, status = status, alreadyReady = alreadyReady };
        }

        public static EmbeddingUploadResult Fail(string error)
        {
            return new EmbeddingUploadResult { ok = false, error = error };
        }
    }

    /// <summary>
    /// Adds the blob as base64 text so it can travel inside JSON next to the status fields.
    /// </summary>
    public sealed class EmbeddingPayload : EmbeddingStatus
    {
        public string bytesBase64;
    }

    /// <summary>
    /// On failure only error is set and payload stays null.
    /// </summary>
    public sealed class EmbeddingBytesResult
    {
        public bool ok;
        public string error;
        public EmbeddingPayload payload;

        public static EmbeddingBytesResult Success(EmbeddingPayload payload)
        {
            return new EmbeddingBytesResult { ok = true, payload = payload };
        }

        public static EmbeddingBytesResult Fail(string error)
        {
            return new EmbeddingBytesResult { ok = false, error = error };
        }
    }
}
