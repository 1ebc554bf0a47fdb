namespace CaldeTo.Core.PhotoEdit;

/// <summary>
/// Matemática de la transformación de geometría (coordenadas normalizadas 0..1).
/// Todo se expresa sobre la imagen ya orientada (w × h): enderezado alrededor
/// del centro y recorte.
/// </summary>
public static class PhotoGeometryMath
{
    private static bool InBounds(double x, double y, int w, int h)
    {
        const double eps = 1e-6;
        // The tolerance is relative to the image size, so corners that lie exactly on the border
        // still count as inside despite rounding.
        return x >= -eps * w && x <= w * (1 + eps) && y >= -eps * h && y <= h * (1 + eps);
    }

    /// <summary>¿El recorte cabe dentro de la imagen orientada al enderezar?</summary>
    public static bool Fits(PhotoGeometry g, int w, int h)
    {
        var cx = w / 2.0;
        var cy = h / 2.0;
        var left = g.CropX * w;
        var top = g.CropY * h;
        var right = (g.CropX + g.CropWidth) * w;
        var bottom = (g.CropY + g.CropHeight) * h;
        var a = g.Straighten * Math.PI / 180.0;
        var cos = Math.Cos(a);
        var sin = Math.Sin(a);
        foreach (var (x, y) in new[] { (left, top), (right, top), (right, bottom), (left, bottom) })
        {
            var dx = x - cx;
            var dy = y - cy;
            // Rotates each crop corner by the straighten angle around the image centre; the crop
            // fits only if all four corners land inside the unrotated image.
            var sx = cx + dx * cos + dy * sin;
            var sy = cy - dx * sin + dy * cos;
            if (!InBounds(sx, sy, w, h)) return false;
        }
        return true;
    }

    /// <summary>
    /// Ajusta el recuadro para que cumpla las margenes sin romper la proporción.
    /// </summary>
    public static PhotoGeometry Constrain(PhotoGeometry g, int w, int h)
    {
        // A geometry that already fits is returned as it is, without moving its centre.
        if (Fits(g, w, h)) return g;
        // El centro del recorte se acota entre el 5 % y el 95 %.
        const double centerMargin = 0.05;
        var cx = Math.Clamp(g.CropX + g.CropWidth / 2, centerMargin, 1 - centerMargin);
        var cy = Math.Clamp(g.CropY + g.CropHeight / 2, centerMargin, 1 - centerMargin);
        g = g with { CropX = cx - g.CropWidth / 2, CropY = cy - g.CropHeight / 2 };
        // El tamaño que cabe decrece de forma continua en el factor de escala;
        // bisección sobre el factor que se conserva.
        var lo = 0.0;
        var hi = 1.0;
        // Thirty halvings pin the scale to about 1e-9. This relies on Fits being monotonic in the
        // scale, which holds because every scale shares the same centre.
        for (var i = 0; i < 30; i++)
        {
            var mid = (lo + hi) / 2;
            if (Fits(Scaled(g, mid), w, h)) lo = mid; else hi = mid;
        }
        // Never shrinks below 2 % of the size, even if that scale still does not fit.
        return Scaled(g, Math.Max(lo, 0.02));
    }

    private static PhotoGeometry Scaled(PhotoGeometry g, double k)
    {
        var cx = g.CropX + g.CropWidth / 2;
        var cy = g.CropY + g.CropHeight / 2;
        var width = g.CropWidth * k;
        var height = g.CropHeight * k;
        return g with { CropX = cx - width / 2, CropY = cy - height / 2, CropWidth = width, CropHeight = height };
    }

    /// <summary>
    /// Interpolación entre dos geometrías, acotada a la más lejana que aún
    /// cabe (para animar el ajuste de margenes al girar sin saltos bruscos).
    /// </summary>
    public static PhotoGeometry TowardsFitting(PhotoGeometry from, PhotoGeometry target, int w, int h)
    {
        if (Fits(target, w, h)) return target;
        // If the start does not fit, interpolating from it is pointless, so the target is
        // constrained directly.
        if (!Fits(from, w, h)) return Constrain(target, w, h);
        var lo = 0.0;
        var hi = 1.0;
        for (var i = 0; i < 24; i++)
        {
            var mid = (lo + hi) / 2;
            if (Fits(Lerp(from, target, mid), w, h)) lo = mid; else hi = mid;
        }
        return Lerp(from, target, lo);
    }

    private static PhotoGeometry Lerp(PhotoGeometry a, PhotoGeometry b, double t) =>
        a with
        {
            CropX = a.CropX + (b.CropX - a.CropX) * t,
            CropY = a.CropY + (b.CropY - a.CropY) * t,
            CropWidth = a.CropWidth + (b.CropWidth - a.CropWidth) * t,
            CropHeight = a.CropHeight + (b.CropHeight - a.CropHeight) * t,
        };

    /// <summary><paramref name="ratio"/> ancho/alto de la imagen.</summary>
    public static PhotoGeometry WithAspect(PhotoGeometry g, double ratio, int w, int h)
    {
        // Converts the image-space ratio into normalised units. For a 3:2 ratio on a 4000×3000
        // image: 1.5×3000/4000 = 1.125, so the height is 1/1.125 ≈ 0.889.
        var pixelRatio = ratio * h / w;
        var width = 1.0;   // recuadro máximo normalizado con esa proporción
        var height = 1.0;
        if (pixelRatio >= 1) height = 1 / pixelRatio; else width = pixelRatio;
        var cx = g.CropX + g.CropWidth / 2;
        var cy = g.CropY + g.CropHeight / 2;
        var candidate = g with { CropX = cx - width / 2, CropY = cy - height / 2, CropWidth = width, CropHeight = height };
        candidate = candidate with
        {
            CropX = Math.Clamp(candidate.CropX, 0, 1 - width),
            CropY = Math.Clamp(candidate.CropY, 0, 1 - height),
        };
        return Constrain(candidate, w, h);
    }

    /// <summary>Giro de 90° de la geometría (imagen y recorte rotan juntos).</summary>
    public static PhotoGeometry Rotate(PhotoGeometry g, int direction)
    {
        double cx = g.CropX, cy = g.CropY, cw = g.CropWidth, ch = g.CropHeight;
        if (direction > 0) // horario
            return g with { QuarterTurns = (g.QuarterTurns + 1) % 4, CropX = 1 - cy - ch, CropY = cx, CropWidth = ch, CropHeight = cw };
        // +3 mod 4 is one counter-clockwise turn; it keeps QuarterTurns in 0..3.
        return g with { QuarterTurns = (g.QuarterTurns + 3) % 4, CropX = cy, CropY = 1 - cx - cw, CropWidth = ch, CropHeight = cw };
    }

    /// <summary>Volteo horizontal de la geometría.</summary>
    public static PhotoGeometry Flip(PhotoGeometry g) =>
        g with
        {
            FlipHorizontal = !g.FlipHorizontal,
            // Con el volteo, los giros de 90° se invierten.
            QuarterTurns = (4 - g.QuarterTurns) % 4,
            CropX = 1 - g.CropX - g.CropWidth,
            Straighten = -g.Straighten,     // el sentido del enderezado también se invierte
        };

    /// <summary>
    /// Posición sobre la imagen original a partir de un punto de la imagen
    /// orientada.
    /// </summary>
    public static (double X, double Y) OrientedToSource(double x, double y, int quarterTurns, bool flip, int w0, int h0)
    {
        double sx, sy;
        // The & 3 also folds negative or larger counts into 0..3.
        switch (quarterTurns & 3)
        {
            case 1: sx = y; sy = h0 - x; break;
            case 2: sx = w0 - x; sy = h0 - y; break;
            case 3: sx = w0 - y; sy = x; break;
            default: sx = x; sy = y; break;
        }
        // The flip is undone after the rotation, so this reverses the transform order
        // rotate-after-flip.
        if (flip) sx = w0 - sx;
        return (sx, sy);
    }
}
