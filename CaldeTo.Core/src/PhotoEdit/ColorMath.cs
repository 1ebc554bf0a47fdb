/*
 * Converts colours between sRGB, linear RGB and OkLab, and builds linear-RGB white-balance
 * matrices from a temperature and tint setting. Two lookup tables are filled once in static
 * initialisation from the exact transfer functions. WhiteBalance turns the setting into a
 * chromaticity on or beside the Planckian locus (KelvinToXy, Planck, XyToUv). It then builds
 * Bradford adaptations with AdaptTo and XyToXyz, and chains them with the private 3×3 helpers Mul,
 * MulVec and Inverse.
 */
using System;

namespace CaldeTo.Core.PhotoEdit;

/// <summary>
/// The maths shared between preview, export and the chart. One implementation, so the numbers on
/// screen and the numbers in the file can never disagree.
/// </summary>
internal static class ColorMath
{
    /// <summary>Rec. 709 luma. Good enough for the Y axis of the chart.</summary>
    public const float LumR = 0.2126f, LumG = 0.7152f, LumB = 0.0722f;

    /// <summary>sRGB byte → linear, exact.</summary>
    public static readonly float[] ToLinear8 = BuildToLinear();

    /// <summary>Linear → sRGB. Table avoids a Math.Pow per pixel per channel.</summary>
    public static readonly float[] Encode = BuildEncode();

    /// <summary>
    /// Encode holds EncodeSize + 1 samples at i / 4096, so both ends, 0 and 1, have their own
    /// entry.
    /// </summary>
    public const int EncodeSize = 4096;

    static float[] BuildToLinear()
    {
        var t = new float[256];
        // Byte i is scaled to i / 255 before decoding, so 0 maps to 0 and 255 maps to 1.
        for (int i = 0; i < 256; i++) t[i] = (float)SrgbToLinear(i / 255.0);
        return t;
    }
    static float[] BuildEncode()
    {
        var t = new float[EncodeSize + 1];
        for (int i = 0; i <= EncodeSize; i++) t[i] = (float)LinearToSrgb(i / (double)EncodeSize);
        return t;
    }

    /// <summary>
    /// Both functions are piecewise: a linear segment near black and a 2.4 power curve above it.
    /// The thresholds meet, since 0.04045 / 12.92 ≈ 0.0031308.
    /// </summary>
    public static double SrgbToLinear(double v) => v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
    public static double LinearToSrgb(double v) => v <= 0.0031308 ? v * 12.92 : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;

    /// <summary>Hermite smoothstep, clamped.</summary>
    public static float Smooth(float e0, float e1, float x)
    {
        // t is x's position between the edges, clamped to [0, 1]. For example, e0 = 0, e1 = 1 and
        // x = 0.5 give t = 0.5 and a result of 0.25 × 2 = 0.5.
        float t = Math.Clamp((x - e0) / (e1 - e0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    #region OkLab

    /// <summary>Linear RGB → OkLab.</summary>
    public static void LinearToOkLab(float r, float g, float b, out float L, out float a, out float bb)
    {
        // Each line is a cone-response mix of linear RGB. MathF.Cbrt keeps the sign of negative
        // inputs, so out-of-gamut colours still map.
        float l = MathF.Cbrt(0.4122214708f * r + 0.5363325363f * g + 0.0514459929f * b);
        float m = MathF.Cbrt(0.2119034982f * r + 0.6806995451f * g + 0.1073969566f * b);
        float s = MathF.Cbrt(0.0883024619f * r + 0.2817188376f * g + 0.6299787005f * b);
        L  = 0.2104542553f * l + 0.7936177850f * m - 0.0040720468f * s;
        a  = 1.9779984951f * l - 2.4285922050f * m + 0.4505937099f * s;
        bb = 0.0259040371f * l + 0.7827717662f * m - 0.8086757660f * s;
    }

    /// <summary>OkLab → linear RGB, unclamped (the display-range mask needs headroom).</summary>
    public static void OkLabToLinear(float L, float a, float b, out float r, out float g, out float bl)
    {
        // These steps undo the forward transform: they rebuild the cube-rooted responses from L, a
        // and b, then cube them.
        float l = L + 0.3963377774f * a + 0.2158037573f * b; l = l * l * l;
        float m = L - 0.1055613458f * a - 0.0638541728f * b; m = m * m * m;
        float s = L - 0.0894841775f * a - 1.2914855480f * b; s = s * s * s;
        r  =  4.0767416621f * l - 3.3077115913f * m + 0.2309699292f * s;
        g  = -1.2684380046f * l + 2.6097574011f * m - 0.3413193965f * s;
        bl = -0.0041960863f * l - 0.7034186147f * m + 1.7076147010f * s;
    }

    #endregion

    /// <summary>
    /// The OkLab hue of a colour at the given HSV hue, taken at saturation 0.75 and value 0.85.
    /// </summary>
    public static float OkHueOfHsv(double hsvHue)
    {
        // This is standard HSV-to-RGB with chroma c = 0.6375 and offset m = 0.2125. At hue 0, h =
        // 0 gives r = 0.85 and g = b = 0.2125. At hue 360, h = 6 falls to the default arm with x =
        // 0, which is red again.
        double h = hsvHue / 60.0, S = 0.75, max = 0.85, c = max * S;
        double x = c * (1 - Math.Abs(h % 2 - 1)), m = max - c;
        var (r, g, b) = ((int)h) switch
        {
            0 => (c, x, 0.0), 1 => (x, c, 0.0), 2 => (0.0, c, x),
            3 => (0.0, x, c), 4 => (x, 0.0, c), _ => (c, 0.0, x),
        };
        // The HSV result is taken as sRGB-encoded, so it is decoded to linear before OkLab. Atan2
        // of b over a gives the hue in radians.
        LinearToOkLab((float)SrgbToLinear(r + m), (float)SrgbToLinear(g + m), (float)SrgbToLinear(b + m), out _, out var a, out var bb);
        return MathF.Atan2(bb, a);
    }

    /// <summary>(-π, π].</summary>
    public static float WrapAngle(float a)
    {
        while (a > MathF.PI) a -= MathF.PI * 2;
        while (a <= -MathF.PI) a += MathF.PI * 2;
        return a;
    }

    #region White balance

    /// <summary>
    /// These are the sRGB primaries with a D65 white. The middle row matches LumR, LumG and LumB to
    /// four digits.
    /// </summary>
    static readonly double[,] RgbToXyz =
    {
        { 0.4124564, 0.3575761, 0.1804375 },
        { 0.2126729, 0.7151522, 0.0721750 },
        { 0.0193339, 0.1191920, 0.9503041 },
    };

    static readonly double[,] Bradford =
    {
        {  0.8951000,  0.2664000, -0.1614000 },
        { -0.7502000,  1.7135000,  0.0367000 },
        {  0.0389000, -0.0685000,  1.0296000 },
    };

    /// <summary>
    /// This is the D65 white point as CIE xy chromaticity.
    /// </summary>
    static readonly (double X, double Y) D65 = (0.31271, 0.32902);

    /// <summary>
    /// Linear-RGB matrix for a temperature and tint setting. The Bradford adaptation of the setting's
    /// white point to D65 is combined with the inverse adaptation of 6500 K to D65, so 0/0 is the
    /// identity. The matrix is normalised to unit luma, so it changes the colour and keeps the
    /// brightness.
    /// </summary>
    public static float[] WhiteBalance(double temperature, double tint)
    {
        // A zero setting returns the exact identity, without the round-off of the full matrix
        // chain.
        if (temperature == 0 && tint == 0) return new float[]
        {
            1, 0, 0,
            0, 1, 0,
            0, 0, 1,
        };

        // The setting moves linearly in mireds: 153.846 mired is 6500 K, and each unit lowers it
        // by 0.8. Temperature 50 gives 1e6 / 113.846 ≈ 8784 K.
        double t = 1e6 / (153.84615384615384 - 0.8 * temperature);
        // Tint 100 becomes an offset of 0.05 from the locus in uv.
        double shift = tint * 1.5 / 3000.0;

        var from = KelvinToXy(t, shift);
        var to = KelvinToXy(6500, 0);

        var d = Mul(AdaptTo(from, D65), Inverse(AdaptTo(to, D65)));
        // The adaptation works in XYZ, so it is wrapped as RGB→XYZ, then adapt, then XYZ→RGB, to
        // act on linear RGB.
        var m = Mul(Mul(Inverse(RgbToXyz), d), RgbToXyz);

        // Each row sum is that channel's output for white (1, 1, 1). Dividing every entry by the
        // luma of those sums keeps white's luma at 1.
        double rowA = m[0, 0] + m[0, 1] + m[0, 2];
        double rowB = m[1, 0] + m[1, 1] + m[1, 2];
        double rowC = m[2, 0] + m[2, 1] + m[2, 2];
        double luma = LumR * rowA + LumG * rowB + LumB * rowC;

        var outMat = new float[9];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                outMat[i * 3 + j] = (float)(m[i, j] / luma);
        return outMat;
    }

    static double[,] AdaptTo((double X, double Y) from, (double X, double Y) to)
    {
        var src = MulVec(Bradford, XyToXyz(from));
        var dst = MulVec(Bradford, XyToXyz(to));
        var scale = new double[3, 3];
        // Each cone channel is scaled by destination over source, giving a diagonal von Kries
        // scale.
        for (int i = 0; i < 3; i++) scale[i, i] = dst[i] / src[i];
        return Mul(Mul(Inverse(Bradford), scale), Bradford);
    }

    /// <summary>
    /// The chromaticity is lifted to XYZ with Y fixed at 1.
    /// </summary>
    static double[] XyToXyz((double X, double Y) xy) => new double[] { xy.X / xy.Y, 1, (1 - xy.X - xy.Y) / xy.Y };

    #endregion

    #region Kelvin

    public static (double X, double Y) KelvinToXy(double kelvin, double duv)
    {
        var p = Planck(kelvin);
        if (duv == 0) return p;
        var (u0, v0) = XyToUv(p);
        // The locus tangent is approximated by sampling a point 0.1 % hotter. Its normal, (-dv,
        // du) over the length, is the offset direction.
        var (u1, v1) = XyToUv(Planck(kelvin * 1.001));
        double du = u1 - u0, dv = v1 - v0, len = Math.Sqrt(du * du + dv * dv), nu = -dv / len, nv = du / len;
        // The normal is flipped to point toward positive v, so a given sign of duv always pushes
        // the same way.
        if (nv < 0) { nu = -nu; nv = -nv; }
        u0 += duv * nu; v0 += duv * nv;
        // This converts CIE 1960 uv back to xy: x = 3u / (2u − 8v + 4) and y = 2v / (2u − 8v + 4).
        double x = 2 * u0 - 8 * v0 + 4;
        return (3 * u0 / x, 2 * v0 / x);
    }

    static (double X, double Y) Planck(double t)
    {
        // Temperatures are clamped to 1667–25000 K, the range the cubic fits cover.
        t = Math.Clamp(t, 1667, 25000);
        double t2 = t * t, t3 = t2 * t;
        // Piecewise cubic fit of the Planckian locus; it yields CIE x and y.
        double x = t <= 4000 ? -2.661239e8 / t3 - 234358.9 / t2 + 877.6956 / t + 0.17991
                             : -3.0258469e9 / t3 + 2.1070379e6 / t2 + 222.6347 / t + 0.24039;
        double x2 = x * x, x3 = x2 * x;
        double y = t <= 2222 ? -1.1063814 * x3 - 1.3481102 * x2 + 2.18555832 * x - 0.20219683
                 : t <= 4000 ? -0.9549476 * x3 - 1.37418593 * x2 + 2.09137015 * x - 0.16748867
                             : 3.0817580 * x3 - 5.87338670 * x2 + 3.75112997 * x - 0.37001483;
        return (x, y);
    }

    static (double U, double V) XyToUv((double X, double Y) p)
    {
        // This computes CIE 1960 UCS coordinates: u = 4x / d and v = 6y / d.
        double d = -2 * p.X + 12 * p.Y + 3;
        return (4 * p.X / d, 6 * p.Y / d);
    }

    #endregion

    #region 3×3 algebra

    static double[,] Mul(double[,] a, double[,] b)
    {
        var o = new double[3, 3];
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                for (int k = 0; k < 3; k++)
                    o[i, j] += a[i, k] * b[k, j];
        return o;
    }

    static double[] MulVec(double[,] a, double[] v) => new double[]
    {
        a[0, 0] * v[0] + a[0, 1] * v[1] + a[0, 2] * v[2],
        a[1, 0] * v[0] + a[1, 1] * v[1] + a[1, 2] * v[2],
        a[2, 0] * v[0] + a[2, 1] * v[1] + a[2, 2] * v[2],
    };

    static double[,] Inverse(double[,] m)
    {
        double a = m[0, 0], b = m[0, 1], c = m[0, 2];
        double d = m[1, 0], e = m[1, 1], f = m[1, 2];
        double g = m[2, 0], h = m[2, 1], i = m[2, 2];
        // A, B and C are cofactors of the first row, so det is the first-row expansion. Each entry
        // is the adjugate divided by det.
        double A = e * i - f * h, B = -(d * i - f * g), C = d * h - e * g;
        double det = a * A + b * B + c * C;
        return new double[,]
        {
            { A / det, -(b * i - c * h) / det,  (b * f - c * e) / det },
            { B / det,  (a * i - c * g) / det, -(a * f - c * d) / det },
            { C / det, -(a * h - b * g) / det,  (a * e - b * d) / det },
        };
    }

    #endregion
}
