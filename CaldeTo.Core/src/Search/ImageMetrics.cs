namespace CaldeTo.Core.Search;

/// <summary>Cheap measures of a picture for duplicates and keep advice: sharpness, a 64-bit
/// difference hash and a colour sketch.</summary>
public sealed class ImageMetrics
{
    /// <summary>Side of the colour sketch: a grid of mean colours, 3 bytes (R, G, B) a cell.</summary>
    private const int GridSide = 4;

    /// <summary>Variance of the 4-neighbour Laplacian of the luma: higher is sharper.</summary>
    public double LaplacianVariance { get; }
    /// <summary>Row-wise difference hash of a 9×8 luma thumbnail: bit y·8+x is set when pixel x
    /// is brighter than pixel x+1.</summary>
    public ulong DHash { get; }
    public byte[]? ColorGrid { get; }

    public ImageMetrics(PixelImage image)
    {
        int w = image.Width, h = image.Height;
        var gray = image.Gray8();
        var luma = Array.ConvertAll(gray, b => (float)b);

        double sum = 0, sumSq = 0;
        int n = 0;
        for (int y = 1; y < h - 1; y++)
            for (int x = 1; x < w - 1; x++)
            {
                int i = y * w + x;
                double lap = luma[i - 1] + luma[i + 1] + luma[i - w] + luma[i + w] - 4 * luma[i];
                sum += lap; sumSq += lap * lap; n++;
            }
        LaplacianVariance = n == 0 ? 0 : sumSq / n - (sum / n) * (sum / n);

        var small = PixelImage.Resample(luma, w, h, 9, 8);
        ulong hash = 0;
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++)
                if (small[y * 9 + x] > small[y * 9 + x + 1]) hash |= 1UL << (y * 8 + x);
        DHash = hash;

        var grid = new byte[GridSide * GridSide * 3];
        for (int c = 0; c < 3; c++)
        {
            var plane = new float[w * h];
            for (int i = 0; i < plane.Length; i++) plane[i] = image.Bgra[i * 4 + 2 - c];
            var cells = PixelImage.Resample(plane, w, h, GridSide, GridSide);
            for (int i = 0; i < cells.Length; i++) grid[i * 3 + c] = (byte)Math.Clamp(Math.Round(cells[i]), 0, 255);
        }
        ColorGrid = grid;
    }

    /// <summary>Mean distance between the cells of two colour sketches, in RGB levels (0–441);
    /// about 6 or less reads as the same colours. Null when either sketch is missing.</summary>
    public static float? ColorDistance(byte[]? a, byte[]? b)
    {
        if (a is null || b is null || a.Length != b.Length || a.Length % 3 != 0 || a.Length == 0) return null;
        double total = 0;
        for (int i = 0; i < a.Length; i += 3)
        {
            int dr = a[i] - b[i], dg = a[i + 1] - b[i + 1], db = a[i + 2] - b[i + 2];
            total += Math.Sqrt(dr * dr + dg * dg + db * db);
        }
        return (float)(total / (a.Length / 3));
    }
}
