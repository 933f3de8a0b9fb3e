using UnityEngine;

/// <summary>
/// Interface for encoding scan images into embeddings
/// </summary>
public interface IEmbeddingEncoder
{
    /// <summary>
    /// Returns the embedding as raw bytes; callers compare results from matching model identifier
    /// and version.
    /// </summary>
    byte[] ComputeEmbedding(byte[] scanImageBytes, string modelId, string modelVersion);
}
