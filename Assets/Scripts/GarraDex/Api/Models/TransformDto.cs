/*
 * Placement record: position, optional pixel size, rotation, scale, flips, a UV rectangle and
 * opacity; scaleX, scaleY and opacity default to 1 when omitted.
 */
using System;

namespace GarraDex.Api.Models
{
    [Serializable]
    public class TransformDto
    {
        public float x;
        public float y;
        public float? widthPx;
        public float? heightPx;
        public float rotationDeg;
        public float scaleX = 1f;
        public float scaleY = 1f;
        public bool? flipX;
        public bool? flipY;
        public RectDto uvRect;
        public float opacity = 1f;
    }

    [Serializable]
    public class RectDto
    {
        public float x;
        public float y;
        public float w;
        public float h;
    }
}
