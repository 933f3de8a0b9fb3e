/*
 * Plain data shapes with public fields and no behaviour, one for each command payload: a command
 * name with its data, masks and their segmentation prompts, media, text and effect content,
 * content moves, scene parameters and OSC test input. Nullable value fields let a payload leave a
 * setting out, which differs from sending false or zero. Loosely typed members (JObject, object,
 * object dictionaries) take any JSON shape, so nothing here limits what they hold.
 */
using System.Collections.Generic;
using GarraDex.Api.Models;
using Newtonsoft.Json.Linq;

/// <summary>
/// Pairs a command name and its data with the time of the change, kept as a string rather than a
/// DateTime.
/// </summary>
internal sealed class OscRuntimeValueChangedEvent
{
    public string command;
    public JObject data;
    public string atUtc;
}

/// <summary>
/// Command name plus its untyped data object: the same two fields as the value change event,
/// without the time.
/// </summary>
public sealed class CommandEnvelope
{
    public string command;
    public JObject data;
}

public sealed class MaskCreateRequest
{
    public string id;
    public string name;
    public AssetRefDto rasterMask;
}

public sealed class ScanAutoMaskUploadItem
{
    public string name;
    public byte[] pngBytes;
}

public sealed class MaskUpdateRequest
{
    public string id;
    public AssetRefDto rasterMask;
}

public sealed class MaskSegmentRequest
{
    public string maskId;
    public string imageSource;
    public bool? enableRefinement;
    public int? imageWidth;
    public int? imageHeight;
    /// <summary>
    /// Points, boxes and strokes are separate lists, and any of them can stay null when a request
    /// uses only some prompt kinds.
    /// </summary>
    public List<MaskSegmentPointRequest> points;
    public List<MaskSegmentBoxRequest> boxes;
    public List<MaskSegmentStrokeRequest> strokes;
}

public sealed class MaskSegmentPointRequest
{
    public float x;
    public float y;
    public int? label;
    public float? radiusPx;
}

public sealed class MaskSegmentBoxRequest
{
    public float x;
    public float y;
    public float width;
    public float height;
    public int? label;
}

public sealed class MaskSegmentStrokeRequest
{
    public List<PointDto> points;
    public int? label;
    public float? radiusPx;
}

public sealed class ContentCreateMediaRequest
{
    public string id;
    public string maskId;
    public string name;
    public bool? visible;
    public string sourceId;
    public AssetRefDto source;
    public string mediaType;
    public string sampling;
    public AssetRefDto posterFrame;
}

public sealed class ContentCreateTextRequest
{
    public string id;
    public string maskId;
    public string name;
    public bool? visible;
    public string text;
    public string fontFamily;
    public float? fontSizePx;
    public bool? bold;
    public bool? italic;
    public string fill;
    public string stroke;
    public float? strokeWidth;
    public string alignText;
    public float? lineHeight;
}

public sealed class ContentCreateEffectRequest
{
    public string id;
    public string maskId;
    public string name;
    public bool? visible;
    public string effectId;
    public EffectRefDto effectRef;
    /// <summary>
    /// Parameter values are untyped objects, so numbers, strings or nested data all fit.
    /// </summary>
    public Dictionary<string, object> parameters;
}

public sealed class ContentMoveRequest
{
    public string id;
    public string maskId;
    /// <summary>
    /// Null index means no position was requested. GarraDexState.MoveContentToMask inserts at the
    /// front in that case and clamps any given value.
    /// </summary>
    public int? siblingIndex;
}

public sealed class ContentReorderRequest
{
    public string id;
    /// <summary>
    /// Not nullable, unlike ContentMoveRequest.siblingIndex, so a missing value reads as 0;
    /// GarraDexState.ReorderContent clamps it to the mask's last index and does nothing if it
    /// equals the current one.
    /// </summary>
    public int siblingIndex;
}

public sealed class MediaSetSourceRequest
{
    public string id;
    public string sourceId;
    public AssetRefDto source;
}

public sealed class MediaSetSamplingRequest
{
    public string id;
    public string sampling;
}

public sealed class TextStyleRequest
{
    public string id;
    public string fontFamily;
    public float? fontSizePx;
    public string fill;
    public string alignText;
    public bool? bold;
    public bool? italic;
    public float? lineHeight;
    public string stroke;
    public float? strokeWidth;
}

public sealed class EffectSetRequest
{
    public string id;
    public string effectId;
    public EffectRefDto effectRef;
}

public sealed class EffectSetParamRequest
{
    public string id;
    public string key;
    public object value;
}

public sealed class EffectSetParamsRequest
{
    public string id;
    public Dictionary<string, object> parameters;
}

public sealed class SceneGlobalParamRequest
{
    public string key;
    public object value;
}

public sealed class OscTestInjectRequest
{
    public string path;
    public List<object> values;
}
