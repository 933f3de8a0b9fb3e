/*
 * Describes a mask with its resolution, raster mask assets, seeds, polygons, brush strokes and
 * content items, with points as plain x/y floats. Each list field starts empty, so a new instance
 * needs no null checks, though JSON with an explicit null still sets it to null.
 */
using System;
using System.Collections.Generic;

namespace GarraDex.Api.Models
{
    [Serializable]
    public class MaskDto
    {
        public string id;
        public string name;
        public ResolutionDto resolution;
        public AssetRefDto rasterMask;
        public AssetRefDto rasterMaskSAM;
        public float? featherPx;
        public float? expandPx;
        /// <summary>
        /// visible defaults to true and opacity to 1 when JSON omits them.
        /// </summary>
        public bool visible = true;
        public float opacity = 1.0f;
        public List<MaskSeedDto> seeds = new List<MaskSeedDto>();
        public List<MaskPolygonDto> polygons = new List<MaskPolygonDto>();
        public List<MaskBrushStrokeDto> brushStrokes = new List<MaskBrushStrokeDto>();
        /// <summary>
        /// Each element reads through ContentItemDtoConverter and becomes the subclass its kind
        /// names.
        /// </summary>
        public List<ContentItemDto> contents = new List<ContentItemDto>();
    }

    [Serializable]
    public class ResolutionDto
    {
        public int width;
        public int height;
    }

    [Serializable]
    public class MaskSeedDto
    {
        public string id;
        public string mode;
        public PointDto point;
    }

    [Serializable]
    public class MaskPolygonDto
    {
        public string id;
        public string mode;
        public List<PointDto> points = new List<PointDto>();
    }

    [Serializable]
    public class MaskBrushStrokeDto
    {
        public string id;
        public string mode;
        public float sizePx;
        public float? spacing;
        public List<PointDto> points = new List<PointDto>();
    }

    [Serializable]
    public class PointDto
    {
        public float x;
        public float y;
    }
}
