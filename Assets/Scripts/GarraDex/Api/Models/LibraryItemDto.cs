/*
 * Three serializable library entry records, for media, effects and fonts, each with id, name,
 * source and thumbnailUrl fields. sizeBytes is a plain long, so an absent value reads as zero.
 */
using System;

namespace GarraDex.Api.Models
{
    [Serializable]
    public class LibraryMediaItemDto
    {
        public string id;
        public string name;
        public string source;
        public string thumbnailUrl;
        public string mediaType;
        public string mime;
        public long sizeBytes;
    }

    [Serializable]
    public class LibraryEffectItemDto
    {
        public string id;
        public string name;
        public string source;
        public string thumbnailUrl;
        public string kind;
        public string category;
    }

    [Serializable]
    public class LibraryFontItemDto
    {
        public string id;
        public string name;
        public string source;
        public string thumbnailUrl;
        public string kind;
    }
}
