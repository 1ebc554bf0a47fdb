namespace CaldeTo.Core.PhotoEdit;

/// <summary>
/// Análisis de imagen: histograma y adjustes automáticos.
/// </summary>
public static class PhotoAnalysis
{
    /// <summary>Histograma por canal muestreando cada uno de cada pocos píxeles.</summary>
    public static (int[] R, int[] G, int[] B) Histogram(PhotoPixels p, bool bgra)
    {
        // Counts only every stride-th pixel, so for large images each bin holds a sample count,
        // not a pixel count; compare bins by shape, not by absolute value.
        var r = new int[256];
        var g = new int[256];
        var b = new int[256];
        var px = p.Rgb;
        var bytes = bgra ? 4 : 3;
        var total = p.Width * p.Height;
        // Caps the sample near 400,000 pixels: a 24 MP image gives stride 60, while anything under
        // 800,000 pixels is read in full.
        var stride = Math.Max(1, total / 400_000);
        for (var i = 0; i < total; i += stride)
        {
            // The buffer must match bgra: 4 bytes per pixel in B,G,R,A order, otherwise 3 bytes in
            // R,G,B order.
            var o = i * bytes;
            if (bgra)
            {
                b[px[o]]++;
                g[px[o + 1]]++;
                r[px[o + 2]]++;
            }
            else
            {
                r[px[o]]++;
                g[px[o + 1]]++;
                b[px[o + 2]]++;
            }
        }
        return (r, g, b);
    }

    /// <summary>
    /// Adjustes automáticos basados en la luma del display: centrado hacia el gris
    /// medio y extensión de la distribución hasta los extremos aceptables.
    /// </summary>
    public static PhotoAdjustments Auto(PhotoPixels p, PhotoAdjustments current)
    {
        // Larger images are analysed on a copy whose long side is at most 640, so the sort below
        // stays cheap.
        var sample = p.Width * p.Height > 300_000 ? p.Downscale(640) : p;
        var pixels = sample.Rgb;
        var n = sample.Width * sample.Height;
        var luma = new float[n];
        var toLinear = ColorMath.ToLinear8;
        double rSum = 0, gSum = 0, bSum = 0;
        var neutralN = 0;
        for (var i = 0; i < n; i++)
        {
            var r = toLinear[pixels[i * 3]];
            var g = toLinear[pixels[i * 3 + 1]];
            var b = toLinear[pixels[i * 3 + 2]];
            var y = ColorMath.LumR * r + ColorMath.LumG * g + ColorMath.LumB * b;
            // Luma is summed in linear light and then converted back to sRGB, so the percentiles
            // and thresholds below are display values in 0..1.
            luma[i] = (float)ColorMath.LinearToSrgb(y);
            // Muestras de luz media y poca saturación (OkLab C² < 0.002025)
            if (y > 0.04f && y < 0.85f)
            {
                ColorMath.LinearToOkLab(r, g, b, out _, out var Ca, out var Cb);
                if (Ca * Ca + Cb * Cb < 0.002025f)
                {
                    rSum += r; gSum += g; bSum += b; neutralN++;
                }
            }
        }
        Array.Sort(luma);
        // Percentiles by index into the sorted luma; with n = 1000, P(0.10) reads luma[99]. An
        // empty image (n = 0) would make this index fail.
        float P(double f) => luma[Math.Clamp((int)(f * (n - 1)), 0, n - 1)];
        var p05 = P(0.005);
        var p5 = P(0.05);
        var p10 = P(0.10);
        var med = P(0.50);
        // The 5th and 95th percentiles together set the contrast spread.
        var p95 = P(0.95);
        var p995 = P(0.995);

        // Exposición → mediana al 18 % de gris. A media imagen oscura aclara de verdad
        // (hasta ~+1 EV); a media imagen ya clara se contiene para no reventar altas luces.
        var exposure = 0.0;
        var medRgb = ColorMath.SrgbToLinear(med);
        if (medRgb > 1e-4 && med < 0.36)
        {
            // Half of the stops needed to bring the median to 18 % grey, limited to +1 EV. A
            // median of 0.09 linear needs 1 EV, so this gives +0.5.
            exposure = Math.Clamp(Math.Log2(0.18 / medRgb) * 0.5, 0, 1.0);
        }
        else if (med > 0.75)
        {
            exposure = Math.Clamp(Math.Log2(0.18 / medRgb) * 0.25, -0.6, 0);
        }
        // Changes under 0.08 EV are dropped, so nearly correct images keep exposure at 0.
        if (Math.Abs(exposure) < 0.08) exposure = 0;
        // Nunca quemar altas luces por exposición automática: si ya hay blancos,
        // acotar el aclarado según cuánto falta por encima.
        if (exposure > 0 && p995 > 0.9) exposure = Math.Min(exposure, p995 > 0.97 ? 0.2 : 0.35);
        // Imagen muy oscura con altas luces: aclarar con moderación.
        var darkWithHighlights = med < 0.15 && p995 > 0.6;
        if (darkWithHighlights) exposure = Math.Min(exposure, 0.25);

        // Altas luces solo si recortan; sombras según el percentil 10, más contenidas
        // en la imagen muy oscura con altas luces.
        var highlights = p995 > 0.9 ? -Math.Clamp((p995 - 0.9) / 0.1 * 35 + (exposure > 0 ? 10 : 0), 0, 45) : 0;
        var shadows = p10 < 0.18 ? Math.Clamp((0.18 - p10) / 0.18 * 35, 0, darkWithHighlights ? 12 : 35) : 0;
        var whites = p995 < 0.90 ? Math.Clamp((0.94 - p995) * 120, 0, 30) : 0;
        var blacks = p05 > 0.05 ? -Math.Clamp((p05 - 0.02) * 180, 0, 25) : 0;

        // Contraste desde la dispersión entre los percentiles 5 y 95: una base fija
        // más lo que falte hasta el rango objetivo.
        var spread = p95 - p5;
        var targetSpread = 0.7;
        var contrast = spread < targetSpread ? Math.Clamp((targetSpread - spread) * 60, 0, 20) + 6 : 6;

        // Balance de blancos desde el promedio de píxeles neutros en lineal, aplicado
        // a la mitad y acotado.
        var temperature = current.Temperature;
        var tint = current.Tint;
        // White balance is only touched with more than 3 % neutral samples and a median above 0.2;
        // otherwise the current temperature and tint are kept.
        if (neutralN > n * 0.03 && med > 0.2)
        {
            var (temp, tin) = NeutralBalance(rSum / neutralN, gSum / neutralN, bSum / neutralN);
            temperature = Math.Round(Math.Clamp(temp * 0.5, -30, 30));
            tint = Math.Round(Math.Clamp(tin * 0.5, -25, 25));
            // Corrections under 3 snap to 0, so the value does not jitter on nearly neutral
            // images.
            if (Math.Abs(temperature) < 3) temperature = 0;
            if (Math.Abs(tint) < 3) tint = 0;
        }

        // Vibrance is only ever raised to 15, never lowered; all other adjustments not listed here
        // keep their current values.
        return current with
        {
            Exposure = Math.Round(exposure * 20) / 20,
            Contrast = Math.Round(contrast),
            Highlights = Math.Round(highlights),
            Shadows = Math.Round(shadows),
            Whites = Math.Round(whites),
            Blacks = Math.Round(blacks),
            Temperature = temperature,
            Tint = tint,
            Vibrance = Math.Max(current.Vibrance, 15),
        };
    }

    /// <summary>Temperatura y tinte que dejan más cerca de neutro un píxel promedio (lineal).</summary>
    /// <remarks>Dos pasadas: rejilla gruesa de paso 5 en ±100 y luego refinado de paso 1
    /// en ±6 alrededor del mejor punto.</remarks>
    private static (double Temp, double Tint) NeutralBalance(double r, double g, double b)
    {
        var best = double.MaxValue;
        double bestT = 0, bestN = 0;
        for (var pass = 0; pass < 2; pass++)
        {
            // The refine pass searches ±6 in steps of 1 around the coarse best, which covers the
            // ±2.5 gap between coarse grid points.
            var span = pass == 0 ? 100 : 6;
            var step = pass == 0 ? 5 : 1;
            var t0 = bestT; var n0 = bestN;
            for (var t = t0 - span; t <= t0 + span; t += step)
            {
                // Points outside ±100 are skipped, so the result always stays in that range.
                if (t < -100 || t > 100) continue;
                for (var n = n0 - span; n <= n0 + span; n += step)
                {
                    if (n < -100 || n > 100) continue;
                    var m = ColorMath.WhiteBalance(t, n);
                    var rr = (float)(m[0] * r + m[1] * g + m[2] * b);
                    var gg = (float)(m[3] * r + m[4] * g + m[5] * b);
                    var bb = (float)(m[6] * r + m[7] * g + m[8] * b);
                    ColorMath.LinearToOkLab(rr, gg, bb, out _, out var Ca, out var Cb);
                    var d = Ca * Ca + Cb * Cb;
                    // Strict less-than keeps the first minimum found when values tie.
                    if (d < best) { best = d; bestT = t; bestN = n; }
                }
            }
        }
        return (bestT, bestN);
    }
}
