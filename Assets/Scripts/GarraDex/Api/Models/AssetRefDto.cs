/*
 * Serializable asset reference whose nullable width, height and sizeBytes stay null, not zero,
 * when JSON omits them.
 */
using System;

namespace GarraDex.Api.Models
{
    [Serializable]
    public class AssetRefDto
    {
        public string id;
        public string name;
        public string mime;
        public string localUrl;
        public string remoteUrl;
        public string bytesBase64;
        public int? width;
        public int? height;
        public long? sizeBytes;
        public string hash;
    }
}
