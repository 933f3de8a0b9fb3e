/*
 * Holds a content item's placement in pixels (x, y, widthPx, heightPx), along with scale, rotation
 * in degrees and flips, as a mutable reference type. Equality is value-based: ==, != and Equals
 * compare every float with Mathf.Approximately and the bools exactly. GetHashCode rounds each
 * float to thousandths. The copy constructor and Clone copy all nine fields, and a null source
 * yields the same values as the default constructor.
 */
using UnityEngine;

/// <summary>
/// Content transform data for positioning and scaling content within a mask
/// </summary>
public class ContentTransformData
{
    public float x;
    public float y;
    public float widthPx;
    public float heightPx;
    public float scaleX;
    public float scaleY;
    public float rotationDeg;
    public bool flipX;
    public bool flipY;

    /// <summary>
    /// Default constructor with sensible defaults
    /// </summary>
    public ContentTransformData()
    {
        x = 0f;
        y = 0f;
        // A zero width and height mark the content as unsized; ContentText fills in a default size
        // in that case.
        widthPx = 0f;
        heightPx = 0f;
        scaleX = 1f;
        scaleY = 1f;
        rotationDeg = 0f;
        flipX = false;
        flipY = false;
    }

    /// <summary>
    /// Constructor from another ContentTransformData (copy constructor)
    /// </summary>
    public ContentTransformData(ContentTransformData other)
    {
        if (other != null)
        {
            this.x = other.x;
            this.y = other.y;
            this.widthPx = other.widthPx;
            this.heightPx = other.heightPx;
            this.scaleX = other.scaleX;
            this.scaleY = other.scaleY;
            this.rotationDeg = other.rotationDeg;
            this.flipX = other.flipX;
            this.flipY = other.flipY;
        }
        else
        {
            // Default values if null is passed
            this.x = 0f;
            this.y = 0f;
            this.widthPx = 0f;
            this.heightPx = 0f;
            this.scaleX = 1f;
            this.scaleY = 1f;
            this.rotationDeg = 0f;
            this.flipX = false;
            this.flipY = false;
        }
    }

    /// <summary>
    /// Create a deep copy of this ContentTransformData
    /// </summary>
    public ContentTransformData Clone()
    {
        // Built through the copy constructor, so the result shares nothing with this instance.
        return new ContentTransformData(this);
    }

    private static bool NearlyEquals(ContentTransformData a, ContentTransformData b)
    {
        // The same reference, including both null, is equal; exactly one null is not.
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null) return false;
        return
            Mathf.Approximately(a.x, b.x) &&
            Mathf.Approximately(a.y, b.y) &&
            Mathf.Approximately(a.widthPx, b.widthPx) &&
            Mathf.Approximately(a.heightPx, b.heightPx) &&
            Mathf.Approximately(a.scaleX, b.scaleX) &&
            Mathf.Approximately(a.scaleY, b.scaleY) &&
            Mathf.Approximately(a.rotationDeg, b.rotationDeg) &&
            a.flipX == b.flipX &&
            a.flipY == b.flipY;
    }

    /// <summary>
    /// Because == is overloaded, comparisons against null also run through NearlyEquals.
    /// </summary>
    public static bool operator ==(ContentTransformData a, ContentTransformData b) => NearlyEquals(a, b);
    public static bool operator !=(ContentTransformData a, ContentTransformData b) => !NearlyEquals(a, b);
    public override bool Equals(object obj) => obj is ContentTransformData other && this == other;

    public override int GetHashCode()
    {
        unchecked
        {
            int h = 17;
            // Each float is scaled by 1000 and rounded; for example, x = 1.2344 adds 1234.
            // unchecked lets the multiply-add wrap on overflow.
            h = h * 31 + Mathf.RoundToInt(x * 1000f);
            h = h * 31 + Mathf.RoundToInt(y * 1000f);
            h = h * 31 + Mathf.RoundToInt(widthPx * 1000f);
            h = h * 31 + Mathf.RoundToInt(heightPx * 1000f);
            h = h * 31 + Mathf.RoundToInt(scaleX * 1000f);
            h = h * 31 + Mathf.RoundToInt(scaleY * 1000f);
            h = h * 31 + Mathf.RoundToInt(rotationDeg * 1000f);
            h = h * 31 + (flipX ? 1 : 0);
            h = h * 31 + (flipY ? 1 : 0);
            return h;
        }
    }
}
