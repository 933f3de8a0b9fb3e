using System;
using UnityEngine;

/// <summary>
/// HSL adjustment whose equality is approximate: hue within 0.001° on the circle, saturation and
/// lightness within 0.001.
/// </summary>
[Serializable]
public struct ContentHslData : IEquatable<ContentHslData>
{
    /// <summary>
    /// Hue is never clamped; comparisons and hashing wrap it into 0..360.
    /// </summary>
    public float hueDeg;   // degrees, keep any range; we adjust via delta
    public float sat;      // 0..1
    public float light;    // -1..1 (lightness offset)
    public bool colorize;  // like Unity's _Colorize

    // --- Helpers ---

    public static ContentHslData Neutral()
        => new ContentHslData { hueDeg = 0f, sat = 1f, light = 0f, colorize = false };

    // Tolerance defaults: tweak to taste
    public const float EpsAngleDeg = 1e-3f;  
    public const float EpsScalar = 1e-3f;

    /// <summary>
    /// Tolerant equality is not transitive, so chained near-equal values may not all be equal to
    /// each other.
    /// </summary>
    public bool Equals(ContentHslData other) => NearlyEquals(this, other, EpsAngleDeg, EpsScalar);
    public override bool Equals(object obj) => obj is ContentHslData other && Equals(other);

    /// <summary>
    /// Hashing rounds to steps (0.1° hue, 0.001 scalars), so two values equal within tolerance can
    /// still fall on either side of a rounding step.
    /// </summary>
    public override int GetHashCode()
    {
        // Quantize so "near" values hash the same.
        int qh = Mathf.RoundToInt(WrapDeg(hueDeg) / 0.1f); // 0.1° steps
        int qs = Mathf.RoundToInt(sat / EpsScalar);
        int ql = Mathf.RoundToInt(light / EpsScalar);

        unchecked
        {
            int h = 17;
            h = h * 31 + qh;
            h = h * 31 + qs;
            h = h * 31 + ql;
            h = h * 31 + (colorize ? 1 : 0);
            return h;
        }
    }

    public static bool operator ==(ContentHslData a, ContentHslData b) => NearlyEquals(a, b, EpsAngleDeg, EpsScalar);
    public static bool operator !=(ContentHslData a, ContentHslData b) => !NearlyEquals(a, b, EpsAngleDeg, EpsScalar);

    /// <summary>
    /// Fuzzy equality with tolerance. Hue is compared on the circle.
    /// </summary>
    public static bool NearlyEquals(ContentHslData a, ContentHslData b, float epsAngleDeg, float epsScalar)
    {
        return AngleCloseDeg(a.hueDeg, b.hueDeg, epsAngleDeg)
            && Mathf.Abs(a.sat - b.sat) <= epsScalar
            && Mathf.Abs(a.light - b.light) <= epsScalar
            && a.colorize == b.colorize;
    }

    // --- Circular hue comparison (handles 359° vs 1° etc.) ---
    private static bool AngleCloseDeg(float a, float b, float epsDeg)
    {
        // Wrapping first makes 359° and 1° a 358° difference, which the next line turns into 2°.
        float d = Mathf.Abs(WrapDeg(a) - WrapDeg(b));
        d = Mathf.Min(d, 360f - d);
        return d <= epsDeg;
    }

    private static float WrapDeg(float d)
    {
        // C# % keeps the sign of the dividend, so -30 gives -30 and is shifted up to 330.
        float r = d % 360f;
        if (r < 0f) r += 360f;
        return r;
    }
}
