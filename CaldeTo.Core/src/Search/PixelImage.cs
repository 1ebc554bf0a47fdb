using ImageMagick;

namespace CaldeTo.Core.Search;

/// <summary>A decoded preview in memory: packed BGRA, 4 bytes a pixel, rows without padding.</summary>
public sealed class PixelImage(int width, int height, byte[] bgra)
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public byte[] Bgra { get; } = bgra;

    /// <summary>Luma, one byte a pixel (BT.601 weights).</summary>
    public byte[] Gray8()
    {
        var gray = new byte[Width * Height];
        for (int i = 0; i < gray.Length; i++)
            gray[i] = (byte)((29 * Bgra[i * 4] + 150 * Bgra[i * 4 + 1] + 77 * Bgra[i * 4 + 2] + 128) >> 8);
        return gray;
    }

    /// <summary>The image in a server preview (PNG, JPEG…), upright, its long edge at most
    /// <paramref name="maxSide"/>; null when it can't be decoded.</summary>
    public static Task<PixelImage?> DecodeAsync(byte[] data, int maxSide) => Task.Run(() =>
    {
        try
        {
            using var image = new MagickImage(data);
            image.AutoOrient();
            if (image.Width > maxSide || image.Height > maxSide)
                image.Resize(new MagickGeometry((uint)maxSide, (uint)maxSide));
            using var pixels = image.GetPixels();
            var bgra = pixels.ToByteArray(PixelMapping.BGRA);
            return bgra is null ? null : new PixelImage((int)image.Width, (int)image.Height, bgra);
        }
        catch (Exception e) when (e is MagickException or ArgumentException)
        {
            return null;
        }
    });

    /// <summary>One channel resized to <paramref name="newW"/>×<paramref name="newH"/>: the mean of
    /// the source pixels each output pixel covers when shrinking, bilinear when enlarging.</summary>
    public static float[] Resample(float[] plane, int w, int h, int newW, int newH)
    {
        var result = new float[newW * newH];
        double sx = (double)w / newW, sy = (double)h / newH;
        for (int y = 0; y < newH; y++)
            for (int x = 0; x < newW; x++)
                result[y * newW + x] = sx > 1 || sy > 1
                    ? Area(plane, w, h, x * sx, y * sy, sx, sy)
                    : Bilinear(plane, w, h, (x + 0.5) * sx - 0.5, (y + 0.5) * sy - 0.5);
        return result;
    }

    private static float Area(float[] plane, int w, int h, double x0, double y0, double sx, double sy)
    {
        int left = (int)x0, top = (int)y0;
        int right = Math.Min(w, Math.Max(left + 1, (int)Math.Ceiling(x0 + sx)));
        int bottom = Math.Min(h, Math.Max(top + 1, (int)Math.Ceiling(y0 + sy)));
        double sum = 0;
        for (int y = top; y < bottom; y++)
            for (int x = left; x < right; x++) sum += plane[y * w + x];
        return (float)(sum / ((right - left) * (bottom - top)));
    }

    private static float Bilinear(float[] plane, int w, int h, double fx, double fy)
    {
        fx = Math.Clamp(fx, 0, w - 1);
        fy = Math.Clamp(fy, 0, h - 1);
        int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, w - 1), y1 = Math.Min(y0 + 1, h - 1);
        double tx = fx - x0, ty = fy - y0;
        double top = plane[y0 * w + x0] * (1 - tx) + plane[y0 * w + x1] * tx;
        double bottom = plane[y1 * w + x0] * (1 - tx) + plane[y1 * w + x1] * tx;
        return (float)(top * (1 - ty) + bottom * ty);
    }
}
