using System;
using UnityEngine;
using System.Runtime.CompilerServices;

namespace HolidayHat.Utilities;

/// <summary>
/// Allows converting between various color spaces, specifically: Linear sRGB, Oklab
/// </summary>
public static class Oklab
{
    /// <summary>
    /// Lightness/Luminance Chromaticity Hue
    /// <br/><br/>
    /// Shorthand for cylindrical coordinates of Oklab. The Hue property has a range of [0:360).
    /// Use <see cref="Oklab.ToOklab(Oklab.LCH)"/> to turn this into the more functional <see cref="Oklab.Lab"/> struct.
    /// </summary>
    public struct LCH
    {
        public float L, C, h;
    }

    /// <summary>
    /// Lightness/Luminance a/b
    /// </summary>
    public struct Lab
    {
        public float L, a, b;
    }

    /// <summary>
    /// Convert a linear sRGB color to Oklab
    /// </summary>
    public static Lab ToOklab(this Color color)
    {
        var R = color.r;
        var G = color.g;
        var B = color.b;

        var l = 0.41222146f * R + 0.53633255f * G + 0.051445995f * B;
        var m = 0.2119035f * R + 0.6806995f * G + 0.10739696f * B;
        var s = 0.08830246f * R + 0.28171885f * G + 0.6299787f * B;

        // Math.Cbrt keeps the sign, so negative out-of-gamut inputs still round-trip.
        var l_ = (float)Math.Cbrt(l);
        var m_ = (float)Math.Cbrt(m);
        var s_ = (float)Math.Cbrt(s);

        return new Lab
        {
            L = 0.21045426f * l_ + 0.7936178f * m_ - 0.004072047f * s_,
            a = 1.9779985f * l_ - 2.4285922f * m_ + 0.4505937f * s_,
            b = 0.025904037f * l_ + 0.78277177f * m_ - 0.80867577f * s_,
        };
    }

    /// <summary>
    /// Convert a linear sRGB color to Oklch
    /// </summary>
    public static LCH ToOklch(this Color color)
    {
        var lab = ToOklab(color);
        var hue = float.NaN;
        var chrom = Mathf.Sqrt(lab.a * lab.a + lab.b * lab.b);

        // A grey input has zero chroma, and its hue is left as NaN to mark it achromatic.
        if (chrom * 100 > 0) {
            hue = Mathf.Rad2Deg * Mathf.Atan2(lab.b, lab.a);
        }

        return new LCH
        {
            L = lab.L,
            C = chrom,
            h = hue,
        };
    }

    /// <summary>
    /// Convert a Oklch color to Oklab
    /// </summary>
    public static Lab ToOklab(this LCH oklch)
    {
        // With zero chroma the hue is ignored, so a NaN hue from a grey input gives a=b=0 instead
        // of NaN.
        var representationIsValid = oklch.C * 100 > 0;
        return new Lab
        {
            L = oklch.L,
            a = representationIsValid ? oklch.C * Mathf.Cos(Mathf.Deg2Rad * oklch.h) : 0,
            b = representationIsValid ? oklch.C * Mathf.Sin(Mathf.Deg2Rad * oklch.h) : 0,
        };
    }

    /// <summary>
    /// Convert an Oklab color to linear sRGB
    /// </summary>
    public static Color ToColor(this Lab c)
    {
        var l_ = c.L + 0.39633778f * c.a + 0.21580376f * c.b;
        var m_ = c.L - 0.105561346f * c.a - 0.06385417f * c.b;
        var s_ = c.L - 0.08948418f * c.a - 1.2914855f * c.b;

        var l = l_ * l_ * l_;
        var m = m_ * m_ * m_;
        var s = s_ * s_ * s_;

        var r = 4.0767417f * l - 3.3077116f * m + 0.23096994f * s;
        var g = -1.268438f * l + 2.6097574f * m - 0.34131938f * s;
        var b = -0.0041960864f * l - 0.7034186f * m + 1.7076147f * s;
        // The result is not clamped. Out-of-gamut Oklab values give channels outside [0,1].
        return new Color(r, g, b);
    }

    /// <summary>
    /// Convert an Oklch color to linear sRGB
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Color ToColor(this LCH c)
    {
        return ToColor(ToOklab(c));
    }

    /// <summary>
    /// Lerp between two Oklab colors.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Lab Lerp(Lab a, Lab b, float f)
    {
        return new Lab
        {
            L = Mathf.Lerp(a.L, b.L, f),
            a = Mathf.Lerp(a.a, b.a, f),
            b = Mathf.Lerp(a.b, b.b, f),
        };
    }

    /// <summary>
    /// Convert an Oklab color to a Vector2 (xy => ab)
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 ToVec(this Lab a)
    {
        return new Vector2
        {
            x = a.a,
            y = a.b,
        };
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Color OklabLerp(Color a, Color b, float f)
    {
        return ToColor(Lerp(ToOklab(a), ToOklab(b), f));
    }

    /// <summary>
    /// Perform an Oklch Lerp which preserves hue from start to end.
    /// </summary>
    public static Color OklchLerp(Color a, Color b, float f)
    {
        var startOklch = ToOklch(a);
        var endOklch = ToOklch(b);
        var startOklab = ToOklab(a);
        var endOklab = ToOklab(b);
        var straightMix = Mathf.Abs(Vector2.Dot(ToVec(startOklab), ToVec(endOklab)));

        var directMixed = OklabLerp(a, b, f);
        var mixedOklch = ToOklch(directMixed);

        // Chroma is set before the conversion below so the RGB round trip uses the interpolated
        // chroma.
        mixedOklch.C = Mathf.Lerp(startOklch.C, endOklch.C, f);

        // This averages the chroma-corrected Oklab lerp with a plain RGB lerp, in linear RGB.
        mixedOklch = ToOklch(Color.Lerp(
            ToColor(mixedOklch),
            Color.Lerp(a, b, f),
            0.5f
        ));

        float hue;
        // A grey endpoint has no hue, so the other endpoint's hue is used. If both are grey, the
        // NaN hue stays and ToOklab gives a=b=0 when chroma is zero.
        if (float.IsNaN(startOklch.h) && float.IsNaN(endOklch.h)) {
            hue = float.NaN; // Achromatic
        }
        else if (float.IsNaN(startOklch.h)) {
            hue = endOklch.h; // Start is achromatic
        }
        else if (float.IsNaN(endOklch.h)) {
            hue = startOklch.h; // End is achromatic
        }
        else {
            // Do hue lerp via Cartesian coordinates
            var startCos = Mathf.Cos(Mathf.Deg2Rad * startOklch.h);
            var startSin = Mathf.Sin(Mathf.Deg2Rad * startOklch.h);
            var endCos = Mathf.Cos(Mathf.Deg2Rad * endOklch.h);
            var endSin = Mathf.Sin(Mathf.Deg2Rad * endOklch.h);
            var cosResult = Mathf.Lerp(startCos, endCos, f);
            var sinResult = Mathf.Lerp(startSin, endSin, f);
            // Lerping unit vectors takes the shorter arc. For 350° and 10° at f=0.5 this gives 0°,
            // not 180°. Atan2 returns (-180,180], which NormalizeHue then maps.
            hue = Mathf.Rad2Deg * Mathf.Atan2(sinResult, cosResult);
        }

        var intermediateMixColor = Color.Lerp(a, b, f);

        var intermediateMix = ToOklab(new LCH
        {
            L = Mathf.Lerp(startOklch.L, endOklch.L, f),
            C = Mathf.Lerp(startOklch.C, endOklch.C, f),
            h = NormalizeHue(hue),
        });

        // The weight is the absolute dot product of the two a/b vectors. Nearly grey endpoints
        // push it toward 0, which favours the hue-preserving mix. A NaN falls back to an even 0.5
        // split.
        var mixedResult = Lerp(intermediateMix, ToOklab(mixedOklch), float.IsNaN(straightMix) ? 0.5f : straightMix);

        // The result is 7/8 the Oklab form of the plain RGB lerp and 1/8 the perceptual mix.
        mixedResult = Lerp(ToOklab(intermediateMixColor), mixedResult, 0.125f);

        return ToColor(mixedResult);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float NormalizeHue(float hue)
    {
        if (float.IsNaN(hue)) return hue;
        // Maps any finite hue into [0,360): -30 becomes 330 and 725 becomes 5. A NaN is returned
        // unchanged.
        if ((hue %= 360) < 0) return hue + 360;
        return hue;
    }

    public static Color EvaluateOklab(this Gradient g, float time)
    {
        // Crossing fingers the time is normalized
        // Find the current color segment
        int k = 0;
        // Advance k to the last colour key whose time is at or below time. Keys are assumed to be
        // in ascending time order. A time before the first key stays on segment 0.
        for (; (k < g.colorKeys.Length - 1) && (time >= g.colorKeys[k + 1].time); k++) { }

        Color color;
        // Past the final key, or with only one key, the last key's colour is used unchanged.
        if (k >= g.colorKeys.Length - 1) {
            color = g.colorKeys[^1].color;
        }
        else {
            // Interpolate between current color segment
            float localT = (time - g.colorKeys[k].time) / (g.colorKeys[k + 1].time - g.colorKeys[k].time);
            // Mathf.Lerp clamps localT to [0,1], so a time before the first key gives exactly the
            // first key's colour.
            color = OklabLerp(g.colorKeys[k].color, g.colorKeys[k + 1].color, localT);
        }

        // Find the current alpha segment
        k = 0;
        // Alpha keys are searched on their own, because their times need not match the colour
        // keys.
        for (; (k < g.alphaKeys.Length - 1) && (time >= g.alphaKeys[k + 1].time); k++) { }

        if (k >= g.alphaKeys.Length - 1) {
            color.a = g.alphaKeys[^1].alpha;
        }
        else {
            // Interpolate between current alpha segment
            float localT = (time - g.alphaKeys[k].time) / (g.alphaKeys[k + 1].time - g.alphaKeys[k].time);
            color.a = Mathf.Lerp(g.alphaKeys[k].alpha, g.alphaKeys[k + 1].alpha, localT);
        }

        return color;
    }
}
