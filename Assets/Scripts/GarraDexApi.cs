using System;
using GarraDex.Managers;
using UnityEngine;

/// <summary>
/// The local API behind every command: a lazy singleton that owns the project state and the stores,
/// and runs on Unity's main thread. Each area of commands lives in its own partial file.
/// </summary>
public sealed partial class GarraDexApi
{
    private static GarraDexApi _instance;

    public static GarraDexApi Instance => _instance ?? (_instance = new GarraDexApi());

    private readonly GarraDexState _state = new GarraDexState();
    private EmbeddingComputeCoordinator _embeddingCoordinator;
    private bool _initialized;

    private GarraDexApi()
    {
        _state.Clear();
    }

    /// <summary>
    /// Safe to call before every command; only the first call does the work.
    /// </summary>
    public void EnsureInitialized()
    {
        if (_initialized) return;
        _initialized = true;

        string root = Application.persistentDataPath;
        AssetStore.Initialize(root);
        ScanStore.Initialize(root);
        ScanAutoMaskStore.Initialize(root);
        EmbeddingStore.Initialize(root);
        ProjectAutosaveStore.Initialize(root);
        ContentLibrary.Initialize(root);

        _embeddingCoordinator = new EmbeddingComputeCoordinator(
            EmbeddingStore.Instance,
            () => EmbeddingPolicyConfig.Instance.ResolveMode(),
            new OnnxSam21EmbeddingEncoder());
        RestoreProjectAutosave();
        ConfigureOscFromState();
    }

    public CommandResult SystemPing()
    {
        return CommandResult.Success(new { pong = true, time = DateTime.UtcNow.ToString("o") });
    }

    public CommandResult SystemInfo()
    {
        return CommandResult.Success(new
        {
            appVersion = Application.version,
            platform = Application.platform.ToString(),
            deviceName = UnityEngine.SystemInfo.deviceName,
            revision = RuntimeRevisionTracker.Current
        });
    }

    public CommandResult DebugEmbeddingPolicy()
    {
        var policy = EmbeddingPolicyConfig.Instance;
        return CommandResult.Success(new
        {
            defaultModelId = policy.DefaultModelId,
            defaultModelVersion = policy.DefaultModelVersion,
            allowServerComputeOnAndroid = policy.AllowServerComputeOnAndroid,
            sourcePath = policy.SourcePath,
            explicitComputeMode = policy.ExplicitComputeMode,
            explicitServerComputesEmbeddings = policy.ExplicitServerComputesEmbeddings,
            serverComputesEmbeddings = policy.ResolveServerComputesEmbeddings(),
            resolvedMode = policy.ResolveMode().ToString().ToLowerInvariant()
        });
    }
}
