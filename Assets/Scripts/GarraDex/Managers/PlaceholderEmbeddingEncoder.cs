/*
 * Returns UTF-8 text of the model id, version, image byte count and current UTC time; the image
 * content itself is never read, and null input counts as zero bytes.
 */
using System;

namespace GarraDex.Managers
{
    public sealed class PlaceholderEmbeddingEncoder : IEmbeddingEncoder
    {
        public byte[] ComputeEmbedding(byte[] scanImageBytes, string modelId, string modelVersion)
        {
            var payload = $"embedding:{modelId}:{modelVersion}:{scanImageBytes?.Length ?? 0}:{DateTime.UtcNow:O}";
            return System.Text.Encoding.UTF8.GetBytes(payload);
        }
    }
}
