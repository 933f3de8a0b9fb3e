/*
 * Loads the embedding-compute policy lazily, once, from the first JSON file among several
 * candidate locations, and decides whether the server or the client computes embeddings. Load
 * walks the candidate paths in order, and the first file that exists and parses to a non-null
 * object wins. Keys that are absent from that file keep the built-in defaults. Read or parse
 * errors are logged and the next path is tried. If no file succeeds, the defaults stand and
 * SourcePath stays null. When the mode is resolved, an explicit boolean takes precedence over the
 * mode string, and server compute is the default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

using GarraDex.Logging;
using Logger = GarraDex.Logging.LogManager;


/// <summary>
/// Client-side policy for embedding compute.
/// Set GARRADEX_EMBEDDING_CONFIG or project_root/embedding_config.json to override.
/// </summary>
public sealed class EmbeddingPolicyConfig
{
    private const string FallbackModelId = "sam2.1-hiera-small";
    private const string FallbackModelVersion = "v1";

    public string DefaultModelId { get; private set; } = FallbackModelId;

    public string DefaultModelVersion { get; private set; } = FallbackModelVersion;

    public bool AllowServerComputeOnAndroid { get; private set; }

    public string SourcePath { get; private set; }

    public string ExplicitComputeMode { get; private set; }

    public bool? ExplicitServerComputesEmbeddings { get; private set; }

    private static EmbeddingPolicyConfig _instance;

    /// <summary>
    /// There is no locking; the first access performs the file reads.
    /// </summary>
    public static EmbeddingPolicyConfig Instance =>
        _instance ?? (_instance = Load());

    /// <summary>
    /// Only Client or Server is produced, following the boolean resolution below.
    /// </summary>
    public EmbeddingComputeMode ResolveMode()
    {
        if (!ResolveServerComputesEmbeddings())
            return EmbeddingComputeMode.Client;

        return EmbeddingComputeMode.Server;
    }

    /// <summary>
    /// True when the server should compute embeddings.
    /// </summary>
    public bool ResolveServerComputesEmbeddings()
    {
        // The boolean wins over the mode string: serverComputesEmbeddings false with computeMode
        // "server" gives Client.
        if (ExplicitServerComputesEmbeddings.HasValue)
            return ExplicitServerComputesEmbeddings.Value;

        // Load stores the mode trimmed and lower-cased. Any other value, such as "hybrid", falls
        // through to the server default.
        if (string.Equals(ExplicitComputeMode, "server", StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(ExplicitComputeMode, "client", StringComparison.OrdinalIgnoreCase))
            return false;

        // Default: the server computes embeddings.
        return true;
    }

    private static EmbeddingPolicyConfig Load()
    {
        var instance = new EmbeddingPolicyConfig();

        foreach (string path in CandidatePaths())
        {
            try
            {
                if (!File.Exists(path))
                    continue;

                string json = File.ReadAllText(path);
                // A file whose whole content is the JSON literal null deserializes to null and is
                // skipped like a missing file.
                var raw = JsonConvert.DeserializeObject<RawPolicy>(json);
                if (raw == null)
                    continue;

                if (!string.IsNullOrWhiteSpace(raw.defaultModelId))
                    instance.DefaultModelId = raw.defaultModelId.Trim();
                if (!string.IsNullOrWhiteSpace(raw.defaultModelVersion))
                    instance.DefaultModelVersion = raw.defaultModelVersion.Trim();
                if (raw.allow_server_compute_on_android.HasValue)
                    instance.AllowServerComputeOnAndroid = raw.allow_server_compute_on_android.Value;
                // If both spellings are present, the camelCase key takes precedence over the
                // snake_case one.
                if (raw.serverComputesEmbeddings.HasValue)
                    instance.ExplicitServerComputesEmbeddings = raw.serverComputesEmbeddings.Value;
                else if (raw.server_computes_embeddings.HasValue)
                    instance.ExplicitServerComputesEmbeddings = raw.server_computes_embeddings.Value;

                if (!string.IsNullOrWhiteSpace(raw.computeMode))
                    instance.ExplicitComputeMode = raw.computeMode.Trim().ToLowerInvariant();

                // Returning here stops the search, even when this file set no values at all.
                instance.SourcePath = path;
                return instance;
            }
            catch (Exception e)
            {
                Logger.Log(LogLevel.Warn, $"Failed to load embedding policy from '{path}': {e.Message}");
            }
        }

        return instance;
    }

    private static IEnumerable<string> CandidatePaths()
    {
        // A path from the environment variable is tried before every fixed location.
        string fromEnv = Environment.GetEnvironmentVariable("GARRADEX_EMBEDDING_CONFIG");
        if (!string.IsNullOrWhiteSpace(fromEnv))
            yield return fromEnv;

        // This is the parent folder of the Assets data folder.
        string projectRoot = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
        yield return Path.Combine(projectRoot, "embedding_config.json");
        // This looks in a sibling folder beside the project root.
        yield return Path.Combine(projectRoot, "..", "python-mock-server", "embedding_config.json");
        yield return Path.Combine(Application.persistentDataPath, "embedding_config.json");
    }

    /// <summary>
    /// Field names match the JSON keys exactly; the server-compute flag is accepted in both
    /// camelCase and snake_case spellings.
    /// </summary>
    [Serializable]
    private sealed class RawPolicy
    {
        public string defaultModelId;
        public string defaultModelVersion;
        public bool? allow_server_compute_on_android;
        public bool? serverComputesEmbeddings;
        public bool? server_computes_embeddings;
        public string computeMode;
    }
}
