/*
 * Runs embedding computation for an uploaded scan on a thread-pool task and records failures in
 * the embedding store. OnScanUploaded checks the scan hash and the compute mode, marks the
 * hash/model/version entry as "computing", bumps a shared run counter and starts the background
 * work. The background run reads the image from disk and encodes it. It then stops if a newer run
 * has started or the current scan's hash no longer matches; otherwise it uploads the vector bytes.
 * The run counter is the only state shared between the caller and background runs, and it is
 * accessed through Interlocked and Volatile.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using GarraDex.Logging;
using Logger = GarraDex.Logging.LogManager;


/// <summary>
/// Computes embeddings asynchronously and uploads vector payloads.
/// Embedding output is never written into keypoints JSON.
/// </summary>
public sealed class EmbeddingComputeCoordinator
{
    private readonly EmbeddingStore _store;
    private readonly Func<EmbeddingComputeMode> _modeProvider;
    private readonly IEmbeddingEncoder _encoder;
    /// <summary>
    /// Counts started runs; each run keeps its own number, so any later call makes every earlier
    /// run stale.
    /// </summary>
    private int _operationVersion;

    public EmbeddingComputeCoordinator(
        EmbeddingStore store,
        Func<EmbeddingComputeMode> modeProvider,
        IEmbeddingEncoder encoder)
    {
        _store = store;
        _modeProvider = modeProvider;
        _encoder = encoder;
    }

    /// <summary>
    /// Called after a successful scan upload. Skips when server-side compute is not configured.
    /// </summary>
    public void OnScanUploaded(AssetInfo scanAsset, string modelId, string modelVersion)
    {
        if (scanAsset == null || string.IsNullOrWhiteSpace(scanAsset.hash))
            return;

        // A null provider yields the enum's default value, which skips compute unless that default
        // is Server.
        EmbeddingComputeMode mode = _modeProvider?.Invoke()
            ?? default(EmbeddingComputeMode);

        if (mode != EmbeddingComputeMode.Server)
            return;

        // The state is set before the task is queued, so the entry already reads "computing" while
        // the run waits for a thread.
        _store.MarkState(scanAsset.hash, modelId, modelVersion, "computing");

        // The atomic increment gives each run a distinct number: two quick calls get 1 and 2, and
        // run 1 later reads 2 and stops.
        int currentVersion = Interlocked.Increment(ref _operationVersion);
        Task.Run(() => ComputeOnBackgroundThread(currentVersion, scanAsset, modelId, modelVersion));
    }

    private void ComputeOnBackgroundThread(
        int operationVersion,
        AssetInfo scanAsset,
        string modelId,
        string modelVersion)
    {
        try
        {
            if (scanAsset == null || string.IsNullOrWhiteSpace(scanAsset.localPath) || !File.Exists(scanAsset.localPath))
                throw new InvalidOperationException("Scan image file was not found.");

            byte[] imageBytes = File.ReadAllBytes(scanAsset.localPath);
            byte[] embeddingBytes = _encoder.ComputeEmbedding(imageBytes, modelId, modelVersion);

            if (embeddingBytes == null || embeddingBytes.Length == 0)
                throw new InvalidOperationException("Embedding encoder returned empty output.");

            // This is checked after the costly encode, so a superseded run neither uploads nor
            // changes state; the newer run owns the entry.
            if (operationVersion != Volatile.Read(ref _operationVersion))
                return;

            // Missing scan info or scan gives a null hash, which never equals the non-empty asset
            // hash, so it counts as a changed scan.
            string currentScanHash = ScanStore.Instance.GetScanInfo()?.scan?.hash;
            if (!string.Equals(currentScanHash, scanAsset.hash, StringComparison.Ordinal))
            {
                // Nothing else will finish this scan's run, so it is not left computing.
                _store.MarkState(scanAsset.hash, modelId, modelVersion, "failed", "Scan changed before the embedding was computed.");
                return;
            }

            // Both hash arguments are equal here because the check above just matched them.
            var result = _store.Upload(
                currentScanHash,
                scanAsset.hash,
                modelId,
                modelVersion,
                embeddingBytes
            );

            // A successful upload sets no state here.
            if (!result.ok)
            {
                _store.MarkState(
                    scanAsset.hash,
                    modelId,
                    modelVersion,
                    "failed",
                    result.error ?? "Embedding upload failed."
                );
            }
        }
        catch (Exception ex)
        {
            string detail = BuildExceptionDetail(ex);
            Logger.Log(
                LogLevel.Error,
                $"[EmbeddingCompute] Failed for model={modelId}:{modelVersion} scan={scanAsset?.hash}. {detail}"
            );
            // A stale run leaves the state to the newer one.
            if (operationVersion != Volatile.Read(ref _operationVersion))
                return;
            _store.MarkState(
                scanAsset.hash,
                modelId,
                modelVersion,
                "failed",
                detail
            );
        }
    }

    /// <summary>
    /// Joins the exception chain as "Type: message" entries separated by " | ", outermost first,
    /// and caps it at eight levels; for example, a wrapper exception with one inner exception
    /// yields two entries.
    /// </summary>
    private static string BuildExceptionDetail(Exception ex)
    {
        if (ex == null)
            return "Unknown embedding error.";

        var parts = new System.Collections.Generic.List<string>();
        Exception current = ex;
        int depth = 0;
        while (current != null && depth < 8)
        {
            parts.Add($"{current.GetType().Name}: {current.Message}");
            current = current.InnerException;
            depth++;
        }

        return string.Join(" | ", parts);
    }
}
