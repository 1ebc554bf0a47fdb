using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CaldeTo.Core.PhotoEdit;

/// <summary>
/// Develops the image from the decoded preview: geometry (crop / rotate / flip /
/// straighten) into linear RGB, then white balance, dehaze, exposure, tone, colour in
/// OkLab, vignette and grain. The geometry stage is reused until the geometry changes,
/// so sliding a tone or colour slider only costs the develop pass. The guide layers
/// (local tone, clarity, texture, dehaze) are built lazily, only when one of their
/// sliders is non-neutral.
/// </summary>
public sealed class PhotoPipeline
{
    private readonly PhotoPixels _source;

    // The geometry the current stage was built with. A geometry change rebuilds the
    // stage (the resample works off the original pixels, so repeated crops do not
    // compound resampling loss).
    private PhotoGeometry? _stageGeometry;
    private Stage? _stage;
    private readonly object _lock = new();

    public PhotoPipeline(PhotoPixels source) => _source = source;

    /// <summary>The decoded, uncropped working image (display resolution).</summary>
    public PhotoPixels Source => _source;

    /// <summary>
    /// The developed preview: the cropped, adjusted, straightened working image.
    /// </summary>
    public PhotoPixels Render(PhotoAdjustments a, bool bgra = false,
        CancellationToken ct = default)
    {
        Stage stage;
        lock (_lock)
        {
            // The stage is rebuilt only when the geometry differs, so tone and colour changes
            // reuse it. _stage and _stageGeometry are assigned only after Resample returns, so a
            // cancelled resample leaves the previous stage still paired with its own geometry.
            if (_stage is null || _stageGeometry != a.Geometry)
            {
                _stage = Resample(_source, a.Geometry, ct);
                _stageGeometry = a.Geometry;
            }
            // The local copy lets Develop finish on this stage even if another render swaps in a
            // new one meanwhile.
            stage = _stage;
        }
        ct.ThrowIfCancellationRequested();
        return Develop(stage, a, bgra, ct);
    }

    /// <summary>Output dimensions for a geometry over a source size.</summary>
    public static (int Width, int Height) OutputSize(PhotoGeometry g, int w, int h)
    {
        // Max(1, …) means an empty or tiny crop still yields one pixel. A crop width of 0.5 over
        // 3000 oriented pixels gives 1500.
        var (ow, oh) = g.Oriented(w, h);
        return (Math.Max(1, (int)Math.Round(g.CropWidth * ow)),
                Math.Max(1, (int)Math.Round(g.CropHeight * oh)));
    }

    // ------------------------------------------------------------------
    // Stage construction
    // ------------------------------------------------------------------

    /// <summary>
    /// Crops / rotates / flips the source into linear RGB. Each output pixel is
    /// mapped back to a point in the oriented frame, then to the source grid; a
    /// zero-straighten geometry samples the nearest pixel, a straightened one bilinear.
    /// </summary>
    private static Stage Resample(PhotoPixels src, PhotoGeometry g, CancellationToken ct)
    {
        int w0 = src.Width, h0 = src.Height;
        var (ow, oh) = g.Oriented(w0, h0);
        var (w, h) = OutputSize(g, w0, h0);
        float[] lin = new float[w * h * 3];
        byte[] s = src.Rgb;
        float[] lut = ColorMath.ToLinear8;
        // Masking maps any turn count into 0–3, negatives included: -1 becomes 3.
        int q = g.QuarterTurns & 3;
        bool flip = g.FlipHorizontal;
        var po = new ParallelOptions { CancellationToken = ct };

        if (Math.Abs(g.Straighten) < 1e-6)
        {
            // Axis-aligned output: every source pixel is read at most once.
            int x0 = (int)Math.Round(g.CropX * ow);
            int y0 = (int)Math.Round(g.CropY * oh);
            // Clamping keeps the crop window inside the oriented frame after the origin is
            // rounded.
            x0 = Math.Clamp(x0, 0, ow - w);
            y0 = Math.Clamp(y0, 0, oh - h);
            Parallel.For(0, h, po, v =>
            {
                for (int x = 0; x < w; x++)
                {
                    // Sampling at pixel centres (+0.5) and truncating picks the source pixel that
                    // contains the point.
                    var (sx, sy) = PhotoGeometryMath.OrientedToSource(
                        x0 + x + 0.5, y0 + v + 0.5, q, flip, w0, h0);
                    int ix = Math.Clamp((int)sx, 0, w0 - 1);
                    int iy = Math.Clamp((int)sy, 0, h0 - 1);
                    int si = (iy * w0 + ix) * 3;
                    int di = (v * w + x) * 3;
                    lin[di] = lut[s[si]];
                    lin[di + 1] = lut[s[si + 1]];
                    lin[di + 2] = lut[s[si + 2]];
                }
            });
            return new Stage(lin, w, h);
        }
        else
        {
            // Rotated output: the crop rectangle is turned about the image centre by
            // the straighten angle.
            double cx = ow / 2.0, cy = oh / 2.0;
            double left = g.CropX * ow, top = g.CropY * oh;
            // This is oriented pixels per output pixel. It can differ slightly from the crop ratio
            // because OutputSize rounds.
            double stepX = g.CropWidth * ow / w, stepY = g.CropHeight * oh / h;
            double rad = g.Straighten * Math.PI / 180.0;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            Parallel.For(0, h, po, v =>
            {
                for (int x = 0; x < w; x++)
                {
                    double rx = left + (x + 0.5) * stepX - cx;
                    double ry = top + (v + 0.5) * stepY - cy;
                    double dx = cx + rx * cos + ry * sin;
                    double dy = cy - rx * sin + ry * cos;
                    var (sx, sy) = PhotoGeometryMath.OrientedToSource(dx, dy, q, flip, w0, h0);
                    // Subtracting 0.5 turns pixel-edge coordinates into pixel-centre ones for the
                    // bilinear weights. The clamp makes points outside the frame repeat the edge
                    // pixels.
                    double fx = Math.Clamp(sx - 0.5, 0, w0 - 1);
                    double fy = Math.Clamp(sy - 0.5, 0, h0 - 1);
                    int x0 = (int)fx, y0 = (int)fy;
                    int x1 = Math.Min(x0 + 1, w0 - 1), y1 = Math.Min(y0 + 1, h0 - 1);
                    float tx = (float)(fx - x0), ty = (float)(fy - y0);
                    int i00 = (y0 * w0 + x0) * 3, i10 = (y0 * w0 + x1) * 3;
                    int i01 = (y1 * w0 + x0) * 3, i11 = (y1 * w0 + x1) * 3;
                    int di = (v * w + x) * 3;
                    for (int c = 0; c < 3; c++)
                    {
                        // Blending happens on linearised values, not on the encoded bytes.
                        float upper = lut[s[i00 + c]] + (lut[s[i10 + c]] - lut[s[i00 + c]]) * tx;
                        float lower = lut[s[i01 + c]] + (lut[s[i11 + c]] - lut[s[i01 + c]]) * tx;
                        lin[di + c] = upper + (lower - upper) * ty;
                    }
                }
            });
            return new Stage(lin, w, h);
        }
    }

    private static readonly float[] BandCenters = BuildBandCenters();

    private static float[] BuildBandCenters()
    {
        // These hues are in HSV degrees. They are converted to OkLab angles and shifted into [0,
        // τ) to match hq.
        double[] hues = { 0, 30, 60, 120, 180, 225, 270, 315 };
        var centers = new float[hues.Length];
        for (int i = 0; i < centers.Length; i++)
        {
            float h = ColorMath.OkHueOfHsv(hues[i]);
            centers[i] = h < 0 ? h + MathF.Tau : h;
        }
        return centers;
    }

    /// <summary>
    /// The skin hue is compared through WrapAngle, so it may stay in a signed range.
    /// </summary>
    private static readonly float SkinHue = ColorMath.OkHueOfHsv(25);

    // ------------------------------------------------------------------
    // Develop
    // ------------------------------------------------------------------

    private PhotoPixels Develop(Stage st, PhotoAdjustments a, bool bgra, CancellationToken ct)
    {
        int w = st.Width, h = st.Height, n = w * h;
        float[] lin = st.Lin;
        byte[] outBytes = new byte[n * (bgra ? 4 : 3)];

        // --- Scalars ---
        float ev = (float)a.Exposure;
        float gain = MathF.Pow(2f, ev);
        float[] wb = ColorMath.WhiteBalance(a.Temperature, a.Tint);
        bool doWb = a.Temperature != 0 || a.Tint != 0;

        float sh = (float)a.Shadows / 100f, hl = (float)a.Highlights / 100f;
        float cl = (float)a.Clarity / 100f, tx = (float)a.Texture / 100f;
        // 1.5 / 150 is 1 / 100, so Sharpness 100 gives 1.0.
        float sharp = (float)a.Sharpness * 1.5f / 150f;
        float dz = (float)a.Dehaze / 100f;
        bool doLocal = sh != 0 || hl != 0 || cl != 0 || tx != 0 || sharp != 0;
        // Null when its sliders are neutral and exposure is not raised, which lets the tone block
        // be skipped.
        var tone = ToneCurve.For(a);

        float vib = (float)a.Vibrance / 100f, sat = (float)a.Saturation / 100f;
        var mix = a.Mix;
        bool doHsl = !mix.IsNeutral;
        bool mono = a.Monochrome;
        bool doColor = vib != 0 || sat != 0 || doHsl || mono;
        var mixHue = new float[HslMix.Bands];
        var mixSat = new float[HslMix.Bands];
        var mixLum = new float[HslMix.Bands];
        for (int i = 0; i < HslMix.Bands; i++)
        {
            mixHue[i] = (float)mix.Hue(i) / 100f;
            mixSat[i] = (float)mix.Saturation(i) / 100f;
            mixLum[i] = (float)mix.Luminance(i) / 100f;
        }

        float vig = (float)a.Vignette / 100f, grain = (float)a.Grain / 100f;
        // At a 4000 px long side a grain cell is about 5.3 px.
        float grainCell = 0.00132f * st.LongSide;   // grit size held across resolutions

        // Reading a layer property builds and caches that layer on the stage, so it is done only
        // when a slider needs it.
        float[]? baseP = doLocal ? st.Base.Data : null;
        float[]? clarP = cl != 0 ? st.Clar.Data : null;
        float[]? texP = tx != 0 || sharp != 0 ? st.Tex.Data : null;
        (float[] Dark, float Atmosphere) dark = default;
        float[]? darkP = null;
        float atm = 1f;
        if (dz != 0)
        {
            dark = st.Dark;
            darkP = dark.Dark;
            atm = dark.Atmosphere;
        }
        // enc is indexed 0 to 4096 below (linear value × 4096, rounded), so it must hold 4097
        // entries.
        float[] enc = ColorMath.Encode;

        // ---- The pass: one pixel at a time, luminance is the shared pivot ----
        Parallel.For(0, h, new ParallelOptions { CancellationToken = ct }, y =>
        {
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                float r = lin[i * 3], g = lin[i * 3 + 1], b = lin[i * 3 + 2];

                // 1. White balance
                if (doWb)
                {
                    float nr = wb[0] * r + wb[1] * g + wb[2] * b;
                    float ng = wb[3] * r + wb[4] * g + wb[5] * b;
                    float nb = wb[6] * r + wb[7] * g + wb[8] * b;
                    r = nr; g = ng; b = nb;
                }

                // 2. Dehaze (before exposure: haze is scene radiance, so the
                //    removal must not move with the exposure slider).
                if (darkP is not null)
                {
                    // The smoothed dark channel is capped by this pixel's own minimum, so the veil
                    // never exceeds what the pixel can lose.
                    float dk = MathF.Min(darkP[i], MathF.Min(r, MathF.Min(g, b)));
                    float veil = Math.Clamp(dk / atm, 0f, 1f);
                    if (dz > 0)
                    {
                        // The 0.12 floor caps the boost at 1 / 0.12 ≈ 8.3×. With dz = 1 and veil =
                        // 1 the formula alone would give 0.05, so the floor takes over.
                        float t = MathF.Max(1f - 0.95f * dz * veil, 0.12f);
                        float veilRgb = atm * (1f - t);
                        r = MathF.Max((r - veilRgb) / t, 0f);
                        g = MathF.Max((g - veilRgb) / t, 0f);
                        b = MathF.Max((b - veilRgb) / t, 0f);
                    }
                    else
                    {
                        // Negative dehaze adds atmosphere, weighted by distance,
                        // pulled toward the atmospheric light.
                        float w2 = -dz * 0.7f * (0.35f + 0.65f * veil);
                        float glow = atm * 0.9f;
                        r += (glow - r) * w2;
                        g += (glow - g) * w2;
                        b += (glow - b) * w2;
                    }
                }

                // 3. Exposure: a linear gain.
                r *= gain; g *= gain; b *= gain;

                // 4. Tone: shadows / highlights (local, base layer),
                //    clarity / texture (local, detail layers), one global S-curve
                //    on luminance, whites / blacks shaping the toe and shoulder.
                //    Applied as a gain ratio so hue is untouched.
                if (doLocal || tone is not null)
                {
                    // This luminance is measured after white balance, dehaze and exposure. The
                    // 1e-6 floor keeps Log2 finite on black pixels.
                    float logY = MathF.Log2(MathF.Max(ColorMath.LumR * r + ColorMath.LumG * g + ColorMath.LumB * b, 1e-6f) / 0.18f);
                    float dLog = 0f;
                    if (baseP is not null)
                    {
                        // The base layer was built from pre-exposure values, so adding ev puts it
                        // in the same post-exposure stops as logY.
                        float perceived = baseP[i] + ev;   // brightness the eye sees, in stops
                        // The shadows weight fades in from -8.5 to -5 stops and out by +0.3, so
                        // true black and midtones are left alone. darkness * sqrt(darkness) is
                        // darkness^1.5, which softens the fade-in.
                        float darkness = (1f - ColorMath.Smooth(-4.8f, 0.30f, perceived))
                                       * ColorMath.Smooth(-8.5f, -5.0f, perceived);
                        float bright = ColorMath.Smooth(-1.0f, 2.8f, perceived);
                        dLog += sh * 1.7f * darkness * MathF.Sqrt(darkness)
                                + hl * 1.7f * bright;

                        // The clarity and texture terms sit inside the base check. This holds
                        // because doLocal is true whenever cl, tx or sharp is non-zero, so baseP
                        // is loaded then too.
                        if (clarP is not null)
                        {
                            float mid = Math.Clamp(logY - (clarP[i] + ev), -2.5f, 2.5f);
                            float keep = perceived / 3.2f;
                            // Clarity is strongest near mid exposure: the weight is 1.0 at perceived = 0
                            // and 0.35 + 0.65 / e ≈ 0.59 at perceived = ±3.2.
                            dLog += cl * 0.85f * mid * (0.35f + 0.65f * MathF.Exp(-keep * keep));
                        }
                        if (texP is not null)
                        {
                            float detail = logY - (texP[i] + ev);
                            if (tx != 0)
                            {
                                // Large residuals read as edges rather than texture, so beyond 1.6
                                // stops the weight drops to 0.4.
                                dLog += tx * 1.1f * Math.Clamp(detail, -1f, 1f)
                                        * (1f - 0.6f * ColorMath.Smooth(0.4f, 1.6f, MathF.Abs(detail)));
                            }
                            if (sharp != 0)
                            {
                                dLog += sharp * 1.3f * Math.Clamp(detail, -0.8f, 0.8f);
                            }
                        }
                    }

                    float ratio = dLog != 0 ? MathF.Pow(2f, dLog) : 1f;
                    if (tone is not null)
                    {
                        // The curve is read at the locally adjusted luminance, so local and global
                        // tone compose instead of adding independently.
                        ratio *= tone.Ratio(logY + dLog);
                    }
                    r *= ratio; g *= ratio; b *= ratio;
                }

                // 5. Colour: OkLab chroma and hue; saturation last so the HSL mix
                //    reads the image's own hues.
                if (doColor)
                {
                    ColorMath.LinearToOkLab(MathF.Max(r, 0), MathF.Max(g, 0), MathF.Max(b, 0),
                        out float L, out float oa, out float ob);
                    float C = MathF.Sqrt(oa * oa + ob * ob);
                    float C0 = C;
                    float hue = 0f;
                    bool recolor = false;
                    // Hue is computed only when the mix or positive vibrance will read it.
                    if (doHsl || vib > 0)
                    {
                        hue = MathF.Atan2(ob, oa);
                    }

                    if (doHsl && C > 1e-5f)
                    {
                        // Eight bands around the hue wheel: the sliders of the two
                        // neighbouring bands are blended smoothly.
                        float hq = hue < 0 ? hue + MathF.Tau : hue;
                        // Taking the last centre at or below hq finds the band only while the
                        // centres rise with index. A hue below every centre falls back to band 7
                        // and blends toward band 0 across the 2π wrap.
                        int bi = 7;
                        for (int k = 0; k < HslMix.Bands; k++)
                        {
                            if (hq >= BandCenters[k])
                            {
                                bi = k;
                            }
                        }
                        int ni = (bi + 1) & 7;
                        float d0 = BandCenters[bi];
                        float d1 = BandCenters[ni];
                        // Only the band 7 to band 0 pair wraps. Adding τ keeps d1 above d0, so f
                        // stays in [0, 1].
                        if (d1 <= d0)
                        {
                            d1 += MathF.Tau;
                        }
                        if (hq < d0)
                        {
                            hq += MathF.Tau;
                        }
                        float f = (hq - d0) / (d1 - d0);
                        // These are raised-cosine weights. f = 0 gives all of band bi, f = 0.5 an
                        // even split and f = 1 all of band ni. The slope is zero at each centre,
                        // so no crease appears there.
                        float w1 = 0.5f * (1f + MathF.Cos(MathF.PI * f));
                        float w0 = 1f - w1;
                        float dHue = (w1 * mixHue[bi] + w0 * mixHue[ni]) * 0.5f;
                        float sScale = w1 * mixSat[bi] + w0 * mixSat[ni];
                        float dLum = (w1 * mixLum[bi] + w0 * mixLum[ni]) * 0.18f;
                        // Neutral pixels are engaged in proportion to chroma: at C = 0.06 the mix
                        // acts at half strength.
                        float engage = MathF.Min(C / 0.12f, 1f);   // neutrals carry no hue to mix
                        if (dHue != 0)
                        {
                            hue += dHue * engage;
                            recolor = true;
                        }
                        C *= MathF.Max(1f + sScale, 0f);
                        L += dLum * engage * MathF.Sqrt(MathF.Max(L, 0.05f));
                    }

                    if (vib != 0)
                    {
                        // Neutrals gain, saturated colours don't; skin hue (~25 degrees)
                        // holds most of its strength. Pivot C = 0.22 OkLab (~moderately
                        // saturated).
                        float headroom = 1f - Math.Clamp(C / 0.22f, 0f, 1f);
                        float vibScale = 1f;
                        if (vib > 0)
                        {
                            // Only positive vibrance spares skin. On the skin hue vibScale is 0.4,
                            // and the dip falls off over about 0.35 radians.
                            float dh = ColorMath.WrapAngle(hue - SkinHue) / 0.35f;
                            vibScale = 1f - 0.6f * MathF.Exp(-dh * dh);
                        }
                        C *= MathF.Max(1f + vib * headroom * headroom * vibScale * 1.2f, 0f);
                    }
                    if (sat != 0)
                    {
                        C *= MathF.Max(1f + sat, 0f);
                    }
                    if (mono)
                    {
                        C = 0f;
                    }

                    // Scaling a and b by C / C0 keeps the hue without trigonometry. A near-zero
                    // original chroma has no hue to keep, so a and b go to zero.
                    if (recolor)
                    {
                        // The hue moved: rebuild a / b from chroma and hue.
                        oa = C * MathF.Cos(hue);
                        ob = C * MathF.Sin(hue);
                    }
                    else if (C0 > 1e-7f)
                    {
                        float k = C / C0;
                        oa *= k;
                        ob *= k;
                    }
                    else
                    {
                        oa = 0; ob = 0;
                    }
                    ColorMath.OkLabToLinear(L, oa, ob, out r, out g, out b);
                }

                // 6. Gamut clip: colours outside [0, 1] are pulled toward their
                //    luminance instead of clipping one channel, which keeps the hue.
                float yOut = ColorMath.LumR * r + ColorMath.LumG * g + ColorMath.LumB * b;
                // Every channel moves toward yOut by the same k, and the luminance weights sum to
                // 1, so luminance is kept. For example, r = 1.2 and g = b = 0.5 give yOut ≈ 0.649
                // and k ≈ 0.637, which lands r on 1.0 and lifts g and b to about 0.55. When yOut
                // itself is at or beyond 1 or 0, no k fits, so the pixel becomes pure white or
                // black.
                if (yOut >= 1f)
                {
                    r = g = b = 1f;
                }
                else if (yOut <= 0f)
                {
                    r = g = b = 0f;
                }
                else
                {
                    float mx = MathF.Max(r, MathF.Max(g, b));
                    float mn = MathF.Min(r, MathF.Min(g, b));
                    if (mx > 1f || mn < 0f)
                    {
                        float k = 1f;
                        if (mx > 1f)
                        {
                            // This k lands the largest channel exactly on 1, and the one below
                            // lands the smallest on 0. Taking the minimum satisfies both.
                            k = MathF.Min(k, (1f - yOut) / (mx - yOut));
                        }

                        if (mn < 0f)
                        {
                            k = MathF.Min(k, yOut / (yOut - mn));
                        }

                        r = yOut + k * (r - yOut);
                        g = yOut + k * (g - yOut);
                        b = yOut + k * (b - yOut);
                    }
                }

                // 7. Vignette
                if (vig != 0)
                {
                    float nx2 = ((x + 0.5f) / w - 0.5f) * 2f;
                    float ny2 = ((y + 0.5f) / h - 0.5f) * 2f;
                    // The distance is 1 at the edge midpoints and √2 ≈ 1.41 at the corners. The
                    // effect ramps in from 0.625 and is full from 1.225.
                    float rr = ColorMath.Smooth(0.625f, 1.225f, MathF.Sqrt(nx2 * nx2 + ny2 * ny2));
                    if (vig < 0)
                    {
                        // Negative vignette darkens multiplicatively: at vig = -1, fully ramped
                        // pixels go to black. Positive vignette lifts toward white by at most 85%.
                        float f = 1f + vig * rr;
                        r *= f; g *= f; b *= f;
                    }
                    else
                    {
                        float lift = vig * rr * 0.85f;
                        r += (1f - r) * lift; g += (1f - g) * lift; b += (1f - b) * lift;
                    }
                }

                // 8. Display encode, quantize, grain.
                float er = enc[Math.Clamp((int)(Math.Clamp(r, 0f, 1f) * ColorMath.EncodeSize + 0.5f), 0, ColorMath.EncodeSize)];
                float eg = enc[Math.Clamp((int)(Math.Clamp(g, 0f, 1f) * ColorMath.EncodeSize + 0.5f), 0, ColorMath.EncodeSize)];
                float eb = enc[Math.Clamp((int)(Math.Clamp(b, 0f, 1f) * ColorMath.EncodeSize + 0.5f), 0, ColorMath.EncodeSize)];
                if (grain != 0)
                {
                    // Grain is added after encoding, so its strength is even in display values.
                    // The two octaves, weighted 0.7 and 0.3, keep the sum within ±1 before
                    // scaling.
                    float gr = ValueNoise(x / grainCell, y / grainCell, 17u) * 0.7f
                             + ValueNoise(x * 2f / grainCell, y * 2f / grainCell, 91u) * 0.3f;
                    float lum = ColorMath.LumR * er + ColorMath.LumG * eg + ColorMath.LumB * eb;
                    // Grain is strongest in the midtones: lum = 0.5 gives weight 1.0, while pure
                    // black or white gives 0.35. At grain = 1 the offset is at most ±0.13.
                    float amt = grain * 0.13f * gr * (0.35f + 2.6f * lum * (1f - lum));
                    er += amt; eg += amt; eb += amt;
                }

                if (!bgra)
                {
                    int c = i * 3;
                    outBytes[c] = ToByte(er);
                    outBytes[c + 1] = ToByte(eg);
                    outBytes[c + 2] = ToByte(eb);
                }
                else
                {
                    int c = i * 4;
                    // BGRA byte order with opaque alpha.
                    outBytes[c] = ToByte(eb);
                    outBytes[c + 1] = ToByte(eg);
                    outBytes[c + 2] = ToByte(er);
                    outBytes[c + 3] = 255;
                }
            }
        });

        return new PhotoPixels(w, h, outBytes);
    }

    /// <summary>Quantizes an encoded [0, 1] value to a byte.</summary>
    private static byte ToByte(float v) => (byte)Math.Clamp((int)(v * 255f + 0.5f), 0, 255);

    /// <summary>
    /// Grain noise: smoothed bilinear interpolation of hashed lattice values.
    /// </summary>
    private static float ValueNoise(float x, float y, uint seed)
    {
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float fx = x - x0, fy = y - y0;
        // The smoothstep fade gives zero slope at lattice points, which hides the grid.
        fx = fx * fx * (3f - 2f * fx);
        fy = fy * fy * (3f - 2f * fy);
        float a = Hash(x0, y0, seed), b = Hash(x0 + 1, y0, seed);
        float c = Hash(x0, y0 + 1, seed), d = Hash(x0 + 1, y0 + 1, seed);
        float top = a + (b - a) * fx, bot = c + (d - c) * fx;
        return top + (bot - top) * fy;
    }

    private static float Hash(int x, int y, uint seed)
    {
        // The unchecked cast is required because 0x85EBCA77 exceeds int.MaxValue as a constant.
        int h = x * 374761393 + y * 668265263 + (int)seed * unchecked((int)0x85EBCA77);
        // >>> is a logical shift, so the sign bit does not spread.
        h = (h ^ (h >>> 13)) * 1274126177;
        h = h ^ (h >>> 16);
        // 24 bits divided by 8388607.5 span [0, 2], so the result lies in [-1, 1]. The same
        // lattice point and seed always give the same value, so grain is stable between renders.
        return ((uint)h & 0xFFFFFF) / 8388607.5f - 1f;
    }

    // ------------------------------------------------------------------
    // Stage
    // ------------------------------------------------------------------

    /// <summary>
    /// The cropped, rotated working image in linear RGB, plus the guide layers the
    /// tone adjustments need -- all on the cropped stage. Each layer is computed once,
    /// on first use, under the stage's lock, so overlapping renders share it.
    /// </summary>
    private sealed class Stage
    {
        public readonly int Width, Height;
        public readonly float[] Lin;
        private Plane? _log, _base, _clar, _tex;
        private float[]? _dark;
        private float _atmosphere;
        private readonly object _lock = new();

        public Stage(float[] lin, int width, int height)
        { Lin = lin; Width = width; Height = height; }

        public float LongSide => Math.Max(Width, Height);

        /// <summary>Log2 luminance of the stage, relative to 18% grey.</summary>
        public Plane Log
        {
            get
            {
                lock (_lock)
                {
                    if (_log is not null)
                    {
                        return _log;
                    }
                    var l = new float[Width * Height];
                    float[] lin = Lin;
                    Parallel.For(0, Height, y =>
                    {
                        int x = 0, p = y * Width;
                        while (x < Width)
                        {
                            float lum = ColorMath.LumR * lin[p * 3] + ColorMath.LumG * lin[p * 3 + 1] + ColorMath.LumB * lin[p * 3 + 2];
                            // The 1e-5 floor is about -14 stops, matching the bottom of the
                            // tone-curve table.
                            l[p] = MathF.Log2(MathF.Max(lum, 1e-5f) / 0.18f);
                            x++; p++;
                        }
                    });
                    return _log = new Plane(Width, Height, l);
                }
            }
        }

        /// <summary>Large-scale tone layer (shadows/highlights pivot): guided.</summary>
        public Plane Base
        {
            get
            {
                Plane log = Log;
                lock (_lock)
                {
                    // Log is fetched before taking the lock, and it takes the same lock itself.
                    // The filter then runs under the lock, so overlapping renders build this layer
                    // once.
                    return _base ??= log.GuidedFast(0.015f * LongSide, 0.35f);
                }
            }
        }

        /// <summary>Mid-range layer whose residual is local contrast (clarity).</summary>
        public Plane Clar
        {
            get
            {
                Plane log = Log;
                lock (_lock)
                {
                    return _clar ??= log.GuidedFast(0.012f * LongSide, 0.8f);
                }
            }
        }

        /// <summary>Fine layer whose residual is texture.</summary>
        public Plane Tex
        {
            get
            {
                Plane log = Log;
                lock (_lock)
                {
                    // The 0.6 floor keeps sigma above the 0.3 cut-off in Gaussian, so the texture
                    // layer is always blurred rather than copied.
                    return _tex ??= log.Gaussian(MathF.Max(0.6f, 0.0018f * LongSide));
                }
            }
        }

        /// <summary>
        /// Dehaze inputs: the guided-smoothed dark channel (per-pixel minimum of the
        /// linear RGB) and the atmospheric-light estimate (99.5th percentile of every
        /// 7th sample).
        /// </summary>
        public (float[] Dark, float Atmosphere) Dark
        {
            get
            {
                lock (_lock)
                {
                    if (_dark is not null)
                    {
                        return (_dark, _atmosphere);
                    }
                    var dark = new float[Width * Height];
                    float[] lin = Lin;
                    for (int i = 0; i < dark.Length; i++)
                    {
                        dark[i] = MathF.Min(lin[i * 3], MathF.Min(lin[i * 3 + 1], lin[i * 3 + 2]));
                    }
                    _dark = new Plane(Width, Height, dark).GuidedFast(0.02f * LongSide, 0.01f).Data;
                    var samples = new List<float>(dark.Length / 7 + 1);
                    for (int i = 0; i < _dark.Length; i += 7)
                    {
                        samples.Add(_dark[i]);
                    }
                    samples.Sort();
                    // Count × 0.995 is always below count: 200 samples pick index 199. The 0.05
                    // floor bounds dk / atm in the dehaze step.
                    _atmosphere = MathF.Max(0.05f, samples.Count > 0
                        ? samples[(int)(samples.Count * 0.995)] : 1f);
                    return (_dark, _atmosphere);
                }
            }
        }
    }
}

/// <summary>
/// The user's global contrast curve, tabulated once per render.
/// </summary>
internal sealed class ToneCurve
{
    private const float LMin = -14f, LMax = 6f;   // 20 stops around the 18% fixed point
    private const int Size = 4096;

    /// <summary>
    /// Null when contrast, whites and blacks are neutral and exposure is not raised:
    /// the curve is identity.
    /// </summary>
    public static ToneCurve? For(PhotoAdjustments a)
    {
        // Raised exposure alone still builds a curve, for the shoulder.
        if (a.Contrast == 0 && a.Whites == 0 && a.Blacks == 0 && a.Exposure <= 0)
        {
            return null;
        }
        return new ToneCurve(
            (float)a.Contrast / 100f, (float)a.Whites / 100f,
            (float)a.Blacks / 100f, (float)a.Exposure);
    }

    private readonly float[] _ratio = new float[Size];

    private ToneCurve(float contrast, float whites, float blacks, float ev)
    {
        // Sigmoid S about 18% grey. Contrast scales the display-encoded deviation
        // from 18% grey. Exposure above zero lowers the start of a soft shoulder.
        float toe = MathF.Pow(0.18f, 1f / 2.2f);
        // ev = 1 starts the shoulder at 0.7 linear and ev = 0.5 at 0.85. At ev ≤ 0, evCap is 1 and
        // no shoulder applies.
        float evCap = 1f - 0.3f * Math.Clamp(ev, 0f, 1f);
        for (int i = 0; i < Size; i++)
        {
            float logY = LMin + (LMax - LMin) * i / (Size - 1);
            float y = 0.18f * MathF.Pow(2f, logY);
            float d = MathF.Pow(y, 1f / 2.2f);
            // u spans -1 to 1 across the display range. 1 - u² vanishes at both ends, so contrast
            // leaves black and white fixed and acts most at 0.5.
            float u = 2f * d - 1f;
            d += contrast * 0.35f * (d - toe) * MathF.Max(0f, 1f - u * u);
            // whites: lifts the bright end of the image, which need not be the
            // curve's upper endpoint.
            d += whites * 0.12f * ColorMath.Smooth(0.45f, 1f, d) * (1f - d * 0.5f);
            d += blacks * 0.07f * (1f - ColorMath.Smooth(0f, 0.45f, d)) * MathF.Min(d * 2f, 1f);
            float o = MathF.Pow(MathF.Max(d, 0), 2.2f);
            // Mild shoulder above nominal exposure: tames blown highlights only.
            if (evCap < 1f && o > evCap)
            {
                // The shoulder meets the straight line at evCap with slope 1 and approaches 1
                // without passing it.
                o = evCap + (1f - evCap) * (1f - MathF.Exp(-(o - evCap) / (1f - evCap)));
            }
            // The curve is stored as output over input, so it applies as one gain to all three
            // channels.
            _ratio[i] = o / y;
        }
    }

    /// <summary>Gain ratio at a log luminance (log2 stops).</summary>
    public float Ratio(float l)
    {
        float t = (l - LMin) / (LMax - LMin) * (Size - 1);
        // Below LMin (about 1.1e-5 linear) the edge gain is held, so darker values scale linearly.
        // LMax is 0.18 × 64 ≈ 11.5 linear.
        if (t <= 0)
        {
            return _ratio[0];
        }
        if (t >= Size - 1)
        {
            return _ratio[Size - 1] * MathF.Pow(2f, -(l - LMax));   // hold the output level beyond the table
        }
        int i = (int)t;
        float frac = t - i;
        return _ratio[i] + (_ratio[i + 1] - _ratio[i]) * frac;
    }
}

/// <summary>
/// A float field with box, Gaussian and guided filters. The box filters use running
/// sums and replicate the edge samples beyond the borders.
/// </summary>
internal sealed class Plane
{
    public Plane(int width, int height, float[] data)
    {
        Width = width;
        Height = height;
        Data = data;
    }

    public int Width { get; }
    public int Height { get; }
    public float[] Data { get; }

    public Plane(int width, int height)
        : this(width, height, new float[width * height])
    { }

    /// <summary>
    /// Box-averaged downsample by an integer step (each output is the mean of its
    /// input rectangle) -- the guides' resolution reduction before smoothing.
    /// </summary>
    public Plane Reduce(int step)
    {
        if (step <= 1)
        {
            return this;
        }

        // Ceiling division leaves a partial last row or column of blocks. Each is averaged over
        // its real sample count.
        int w = (Width + step - 1) / step, h = (Height + step - 1) / step;
        var dst = new float[w * h];
        float[] src = Data;
        int sw = Width, sh = Height;
        Parallel.For(0, h, y =>
        {
            int y0 = y * step, y1 = Math.Min(sh, y0 + step);
            for (int x = 0; x < w; x++)
            {
                int x0 = x * step, x1 = Math.Min(sw, x0 + step);
                float sum = 0;
                for (int yy = y0; yy < y1; yy++)
                {
                    int row = yy * sw;
                    for (int xx = x0; xx < x1; xx++)
                    {
                        sum += src[row + xx];
                    }
                }

                dst[y * w + x] = sum / ((y1 - y0) * (x1 - x0));
            }
        });
        return new Plane(w, h, dst);
    }

    /// <summary>
    /// Bilinear upsample of a reduced field to full resolution, with `step`-spaced
    /// sample points.
    /// </summary>
    public static float[] Expand(Plane small, int step, int width, int height)
    {
        if (step <= 1 && small.Width == width && small.Height == height)
        {
            return small.Data;
        }

        var dst = new float[width * height];
        float[] s = small.Data;
        int w = small.Width, h = small.Height;
        Parallel.For(0, height, y =>
        {
            // Each reduced sample sits at the centre of its step-wide block. Clamping repeats the
            // border samples.
            float fy = Math.Clamp((y + 0.5f) / step - 0.5f, 0, h - 1);
            int y0 = (int)fy, y1 = Math.Min(h - 1, y0 + 1);
            float tyf = fy - y0;
            for (int x = 0; x < width; x++)
            {
                float fx = Math.Clamp((x + 0.5f) / step - 0.5f, 0, w - 1);
                int x0 = (int)fx, x1 = Math.Min(w - 1, x0 + 1);
                float tx = fx - x0;
                float top = s[y0 * w + x0] + (s[y0 * w + x1] - s[y0 * w + x0]) * tx;
                float bot = s[y1 * w + x0] + (s[y1 * w + x1] - s[y1 * w + x0]) * tx;
                dst[y * width + x] = top + (bot - top) * tyf;
            }
        });
        return dst;
    }

    /// <summary>
    /// Gaussian blur, three box passes (integer radii whose superposition
    /// approximates sigma; edge-replicated borders): ~4 ops per sample per pass
    /// regardless of radius.
    /// </summary>
    public Plane Gaussian(float sigma)
    {
        if (sigma < 0.3f)
        {
            // The result is a copy rather than this plane's array, so callers can write to it
            // without touching the source.
            return new Plane(Width, Height, (float[])Data.Clone());
        }

        int[] radii = BoxRadii(sigma);
        float[] a = (float[])Data.Clone(), b = new float[a.Length];
        // The passes ping-pong: horizontal into b, then vertical back into a, so the data is in a
        // after each radius.
        foreach (int r in radii)
        {
            BoxHorizontal(a, b, Width, Height, r);
            BoxVertical(b, a, Width, Height, r);
        }

        return new Plane(Width, Height, a);
    }

    /// <summary>
    /// Radii of three box filters whose superposition approximates a Gaussian of
    /// the given sigma (the standard integer-sigma construction).
    /// </summary>
    private static int[] BoxRadii(float sigma)
    {
        // For example, sigma = 2 gives wl = 3, wu = 5, m = 2 and radii {1, 1, 2}.
        int wl = (int)Math.Floor(Math.Sqrt(12f * sigma * sigma / 3f + 1f));
        if (wl % 2 == 0)
        {
            wl--;
        }

        int wu = wl + 2;
        int m = (int)Math.Round((12f * sigma * sigma - 3 * wl * wl - 12 * wl - 9f) / (-4 * wl - 4));
        var radii = new int[3];
        for (int i = 0; i < 3; i++)
        {
            radii[i] = ((i < m ? wl : wu) - 1) / 2;
        }

        return radii;
    }

    /// <summary>
    /// Horizontal box mean of radius r with edge-replicated borders: running sum,
    /// one add and one subtract per output sample.
    /// </summary>
    private static void BoxHorizontal(float[] src, float[] dst, int w, int h, int r)
    {
        if (r <= 0)
        {
            Array.Copy(src, dst, src.Length);
            return;
        }

        float inv = 1f / (2 * r + 1);
        Parallel.For(0, h, y =>
        {
            int row = y * w;
            float left = src[row], right = src[row + w - 1];
            // The window starts as r copies of the left edge plus samples 0 to r - 1. The first
            // loop step adds sample r, completing 2r + 1 terms. Math.Min repeats the last sample
            // when r ≥ w.
            float sum = left * r;
            for (int i = 0; i < r; i++)
            {
                sum += src[row + Math.Min(i, w - 1)];
            }

            for (int x = 0; x < w; x++)
            {
                sum += x + r < w ? src[row + x + r] : right;
                dst[row + x] = sum * inv;
                sum -= x - r >= 0 ? src[row + x - r] : left;
            }
        });
    }

    /// <summary>
    /// Vertical box mean of radius r with edge-replicated borders, in column blocks
    /// of 16 (one cache line of floats), same running sum.
    /// </summary>
    private static void BoxVertical(float[] src, float[] dst, int w, int h, int r)
    {
        if (r <= 0)
        {
            Array.Copy(src, dst, src.Length);
            return;
        }

        float inv = 1f / (2 * r + 1);
        const int blockWidth = 16;
        int blocks = (w + blockWidth - 1) / blockWidth;
        Parallel.For(0, blocks, bi =>
        {
            int c0 = bi * blockWidth, c1 = Math.Min(w, c0 + blockWidth), cn = c1 - c0;
            // There is one running sum per column in the block; the last block may fill fewer than
            // 16 (cn).
            Span<float> sum = stackalloc float[blockWidth];
            for (int i = 0; i < cn; i++)
            {
                float s0 = src[c0 + i] * r;
                for (int j = 0; j < r; j++)
                {
                    s0 += src[Math.Min(j, h - 1) * w + c0 + i];
                }

                sum[i] = s0;
            }

            for (int y = 0; y < h; y++)
            {
                int bottom = Math.Min(y + r, h - 1) * w;
                int top = Math.Max(y - r, 0) * w;
                int row = y * w;
                bool edge = y - r < 0;
                for (int i = 0; i < cn; i++)
                {
                    int x = c0 + i;
                    ref float s = ref sum[i];
                    s += src[bottom + x];
                    dst[row + x] = s * inv;
                    // Above the top, the window drops a replicated copy of row 0.
                    s -= edge ? src[x] : src[top + x];
                }
            }
        });
    }

    /// <summary>
    /// Fast self-guided filter: the local means and variance are taken on a
    /// subsampled copy with the radius shrunk by the step, then the coefficient
    /// planes are smoothed and upsampled bilinearly.
    /// </summary>
    public Plane GuidedFast(float sigma, float eps)
    {
        // At a 4000 px long side the Base layer has sigma 60, which gives step 16 and sigmaSmall
        // 3.75.
        int step = Math.Clamp((int)(sigma / 3f), 1, 16);
        Plane small = Reduce(step), guide2 = new Plane(Width, Height, Square(Data)).Reduce(step);
        float sigmaSmall = sigma / step;

        float[] meanG = small.Gaussian(sigmaSmall).Data;
        float[] meanG2 = guide2.Gaussian(sigmaSmall).Data;
        int n = meanG.Length;
        var al = new float[n];
        var bl = new float[n];
        for (int i = 0; i < n; i++)
        {
            float mu = meanG[i];
            float variance = Math.Max(0f, meanG2[i] - mu * mu);
            // Where local variance is far below eps, a → 0 and the output is the local mean. Where
            // it is far above, a → 1 and the input passes through, keeping edges. eps is in
            // squared input units: log stops for Base and Clar, linear values for the dark
            // channel.
            float a = variance / (variance + eps);
            al[i] = a;
            bl[i] = mu - a * mu;   // a * (img - mu) + mu
        }

        float[] meanA = new Plane(small.Width, small.Height, al).Gaussian(sigmaSmall).Data;
        float[] meanB = new Plane(small.Width, small.Height, bl).Gaussian(sigmaSmall).Data;
        var result = new float[Data.Length];
        float[] src = Data;
        int width = Width, sw = small.Width, sh = small.Height;
        Parallel.For(0, Height, y =>
        {
            float fy = Math.Clamp((y + 0.5f) / step - 0.5f, 0, sh - 1);
            int y0 = (int)fy, y1 = Math.Min(sh - 1, y0 + 1);
            float tyf = fy - y0;
            int row = y * width;
            for (int x = 0; x < width; x++)
            {
                float fx = Math.Clamp((x + 0.5f) / step - 0.5f, 0, sw - 1);
                int x0 = (int)fx, x1 = Math.Min(sw - 1, x0 + 1);
                float txf = fx - x0;
                int i00 = y0 * sw + x0, i01 = y0 * sw + x1;
                int i10 = y1 * sw + x0, i11 = y1 * sw + x1;
                float a = meanA[i00] + (meanA[i01] - meanA[i00]) * txf;
                float a1 = meanA[i10] + (meanA[i11] - meanA[i10]) * txf;
                float b = meanB[i00] + (meanB[i01] - meanB[i00]) * txf;
                float b1 = meanB[i10] + (meanB[i11] - meanB[i10]) * txf;
                // Only the coefficients are upsampled. Applying them to the full-resolution input
                // keeps edges sharp.
                result[row + x] = (a + (a1 - a) * tyf) * src[row + x]
                                + b + (b1 - b) * tyf;
            }
        });
        return new Plane(Width, Height, result);
    }

    private static float[] Square(float[] v)
    {
        var s = new float[v.Length];
        for (int i = 0; i < v.Length; i++)
        {
            s[i] = v[i] * v[i];
        }

        return s;
    }

    /// <summary>Gaussian blur via downsample, blur, upsample (scale-space split).</summary>
    public float[] GaussianLarge(float sigma)
    {
        int step = Math.Clamp((int)(sigma / 3f), 1, 16);
        return Expand(Reduce(step).Gaussian(sigma / step), step, Width, Height);
    }
}
