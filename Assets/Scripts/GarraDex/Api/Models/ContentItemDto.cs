/*
 * Defines the abstract content item base, its media, text and effect subclasses, and the effect
 * reference and HSL records. The JsonConverter attribute hands ContentItemDto reads to
 * ContentItemDtoConverter, which builds the subclass named by kind.
 */
using System;

namespace GarraDex.Api.Models
{
    [Serializable]
    [Newtonsoft.Json.JsonConverter(typeof(ContentItemDtoConverter))]
    public abstract class ContentItemDto
    {
        /// <summary>
        /// On read, "media", "text" and "effect" pick the subclass; any other value becomes
        /// MediaItemDto.
        /// </summary>
        public string kind;
        public string id;
        public string name;
        public float? startSec;
        public float? endSec;
        /// <summary>
        /// Defaults to true, so JSON without visible yields a visible item.
        /// </summary>
        public bool visible = true;
        public TransformDto transform;
        public string blendMode;
        public HslDto hsl;
    }

    [Serializable]
    public class MediaItemDto : ContentItemDto
    {
        public AssetRefDto source;
        public string sampling;
        public AssetRefDto posterFrame;
        public string mediaType;
        public bool? loop;
        public float? speed;
        public float? timeSec;
        public float? durationSec;
        public bool? playing;
    }

    [Serializable]
    public class TextItemDto : ContentItemDto
    {
        public string text;
        public string fontFamily;
        public float fontSizePx;
        public bool bold;
        public bool italic;
        public string fill;
        public string stroke;
        public float? strokeWidth;
        public string alignText;
        public float? lineHeight;
    }

    [Serializable]
    public class EffectItemDto : ContentItemDto
    {
        public EffectRefDto effectRef;
        /// <summary>
        /// Bound to the JSON key "params", a C# keyword; with object values, nested JSON stays as
        /// Json.NET tokens.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("params")]
        public System.Collections.Generic.Dictionary<string, object> parameters;
    }

    [Serializable]
    public class EffectRefDto
    {
        public string type;
        public string id;
        public string version;
        public string category;
    }

    [Serializable]
    public class HslDto
    {
        public float? hueDeg;
        public float? sat;
        public float? light;
        public bool? colorize;
    }
}
