using System.IO;
using ImageMagick;

namespace CaldeTo.Core.PhotoEdit;

/// <summary>
/// Píxeles decodificados: RGB de 8 bits con orientación EXIF ya aplicada.
/// Sin auto-contraste de Magick — los ajustes operan sobre la imagen cruda.
/// </summary>
public sealed class PhotoPixels
{
    public PhotoPixels(int width, int height, byte[] rgb)
    {
        Width = width; Height = height; Rgb = rgb;
    }

    /// <summary>
    /// Allocates a zeroed buffer of 3 bytes per pixel; Rgb is always tightly packed R,G,B with no
    /// row padding.
    /// </summary>
    public PhotoPixels(int width, int height) : this(width, height, new byte[width * height * 3])
    {
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Rgb { get; }

    /// <summary>Copia reducida para previsualizar, con la proporción original.</summary>
    public PhotoPixels Downscale(int maxSide)
    {
        var scale = (double)maxSide / Math.Max(Width, Height);
        // Never upscales: the same instance comes back, not a copy, so callers must not mutate it
        // thinking it is one.
        if (scale >= 1) return this;
        var w = Math.Max(1, (int)Math.Round(Width * scale));
        var h = Math.Max(1, (int)Math.Round(Height * scale));
        var dst = new byte[w * h * 3];
        var src = Rgb;
        var sw = Width; var sh = Height;
        var fx = (double)sw / w; var fy = (double)sh / h;
        Parallel.For(0, h, y =>
        {
            var y0 = (int)(y * fy);
            // Each output pixel averages a box of at least one source pixel. Scaling 4000→640 uses
            // boxes 6.25 pixels wide, whose edges alternate between 6 and 7 pixels.
            var y1 = Math.Min(sh, Math.Max(y0 + 1, (int)((y + 1) * fy)));
            for (var x = 0; x < w; x++)
            {
                var x0 = (int)(x * fx);
                var x1 = Math.Min(sw, Math.Max(x0 + 1, (int)((x + 1) * fx)));
                int sumR = 0, sumG = 0, sumB = 0, count = 0;
                for (var yy = y0; yy < y1; yy++)
                {
                    var p = (yy * sw + x0) * 3;
                    for (var xx = x0; xx < x1; xx++)
                    {
                        sumR += src[p]; sumG += src[p + 1]; sumB += src[p + 2];
                        count++; p += 3;
                    }
                }
                var o = (y * w + x) * 3;
                // Adding count/2 rounds the average to nearest instead of truncating it.
                dst[o] = (byte)((sumR + count / 2) / count);
                dst[o + 1] = (byte)((sumG + count / 2) / count);
                dst[o + 2] = (byte)((sumB + count / 2) / count);
            }
        });
        return new PhotoPixels(w, h, dst);
    }
}

/// <summary>
/// Decodificación y guardado con metadatos preservados. La imagen se abre SIN
/// pasar por las operaciones automáticas de Magick (auto-level/auto-gamma/
/// auto-white-balance), para no aplicarlas dos veces ni recalentar el color.
/// </summary>
public static class PhotoFile
{
    /// <summary>Extensiones editables de verdad (se guardan bit a bit desde el original).</summary>
    public static bool CanEdit(string name)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext is ".jpg" or ".jpe" or ".jpeg" or ".png" or ".tif" or ".tiff" or ".bmp"
            or ".heic" or ".heif" or ".webp" or ".avif";
    }

    public static PhotoPixels Load(string path)
    {
        using var img = Read(path);
        return Pixels(img);
    }

    /// <summary>Lee la primera capa, aplica orientación EXIF y aplana alfa sobre blanco.</summary>
    private static MagickImage Read(string path)
    {
        // Only the first frame is read, so multi-page TIFF or sequence HEIF files are edited as
        // one image.
        var img = new MagickImage(path, new MagickReadSettings { FrameIndex = 0, FrameCount = 1 });
        // HEIC suele no traer orientación en EXIF de ImageMagick: leerla a mano.
        if (img.Orientation == OrientationType.Undefined)
        {
            var exif = img.GetExifProfile();
            var value = exif?.GetValue<ushort>(ExifTag.Orientation)?.Value;
            if (value.HasValue && value >= 1 && value <= 8)
                img.Orientation = (OrientationType)value.Value;
        }
        // AutoOrient must run after the manual orientation fix above so that value is honoured;
        // after this, the pixels are upright.
        img.AutoOrient();
        if (img.HasAlpha)
        {
            img.BackgroundColor = MagickColors.White;
            // Transparent areas turn white, because the pixel buffer has no alpha channel.
            img.Alpha(AlphaOption.Remove);
        }
        return img;
    }

    private static PhotoPixels Pixels(MagickImage image)
    {
        var w = (int)image.Width;
        var h = (int)image.Height;
        using var collection = image.GetPixelsUnsafe();
        // RGB mapping yields 3 bytes per pixel, which matches PhotoPixels' layout.
        var rgb = collection.ToByteArray(PixelMapping.RGB) ?? throw new InvalidOperationException("sin píxeles");
        return new PhotoPixels(w, h, rgb);
    }

    /// <summary>
    /// Guarda como JPEG: perfil ICC y metadatos EXIF/XMP/IPTC del original.
    /// La orientación EXIF y XMP pasan a 1 porque los píxeles ya vienen
    /// orientados — si no, doble rotación en todo visor EXIF-aware.
    /// </summary>
    public static void SaveJpeg(string originalPath, PhotoPixels edited, string output, int quality = 95)
    {
        using var meta = new MagickImage();
        // Ping does not decode the pixels, so reading the original again for its metadata stays
        // cheap.
        meta.Ping(originalPath); // solo cabecera: perfiles y EXIF, sin decodificar
        using var result = new MagickImage();
        result.ReadPixels(edited.Rgb, new PixelReadSettings((uint)edited.Width, (uint)edited.Height,
            StorageType.Char, PixelMapping.RGB));
        var profile = meta.GetColorProfile();
        if (profile is not null) result.SetProfile(profile);
        var exif = meta.GetExifProfile();
        if (exif is not null)
        {
            exif.SetValue(ExifTag.Orientation, (ushort)1);
            // The stored dimensions must follow the edited pixels, because crop and rotation
            // change them.
            exif.SetValue(ExifTag.PixelXDimension, new Number((uint)edited.Width));
            exif.SetValue(ExifTag.PixelYDimension, new Number((uint)edited.Height));
            // Es un re-guardado: se acredita el software y el thumbnail de la
            // cámara ya no corresponde.
            exif.SetValue(ExifTag.Software, "CaldeTo");
            // The old thumbnail would still show the unedited, unrotated image.
            exif.RemoveThumbnail();
            result.SetProfile(exif);
        }
        var xmp = meta.GetXmpProfile();
        if (xmp is not null) result.SetProfile(WithoutOrientation(xmp));
        var iptc = meta.GetIptcProfile();
        if (iptc is not null) result.SetProfile(iptc);
        // Set as well as the EXIF tag, so the written file declares no rotation through either
        // path.
        result.Orientation = OrientationType.TopLeft;
        result.Quality = (uint)quality;
        // 4:4:4: la chroma-subsampling 4:2:0 que Magick usa por defecto difumina el
        // color en bordes azul-cielo/copa en cada re-guardado. El archivo es algo
        // mayor, pero la nitidez del color se conserva.
        result.Settings.SetDefine(MagickFormat.Jpeg, "sampling-factor", "1x1");
        result.Format = MagickFormat.Jpeg;
        // The output directory is created if missing; the file is overwritten without checking
        // whether it exists.
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        result.Write(output);
    }

    private static IXmpProfile WithoutOrientation(IXmpProfile xmp)
    {
        var bytes = xmp.ToByteArray();
        if (bytes is null) return xmp;
        var text = System.Text.Encoding.UTF8.GetString(bytes);
        var fixedText = System.Text.RegularExpressions.Regex.Replace(
            text, "(tiff:Orientation\\s*=\\s*[\"'])\\d([\"'])", "${1}1$2");
        fixedText = System.Text.RegularExpressions.Regex.Replace(
            fixedText, "(<tiff:Orientation>)\\d(</tiff:Orientation>)", "${1}1$2");
        // The original profile is returned unchanged when nothing matched.
        return fixedText == text ? xmp : new XmpProfile(System.Text.Encoding.UTF8.GetBytes(fixedText));
    }

    /// <summary>Nombre de salida sin colisiones: "Foto (Editada).jpg", luego " 2"…</summary>
    public static string EditedName(string originalName, string suffix, IReadOnlyCollection<string> existing)
    {
        // Names are compared without case, as Windows file names are, so "foto (Editada).jpg" also
        // counts as taken.
        var set = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
        var baseName = Path.GetFileNameWithoutExtension(originalName);
        for (var n = 1; ; n++)
        {
            // Suffix numbers start at 2: "Foto (Editada).jpg", then "Foto (Editada 2).jpg". The
            // extension is always .jpg, whatever the original was.
            var candidate = n == 1 ? $"{baseName} ({suffix}).jpg" : $"{baseName} ({suffix} {n}).jpg";
            if (!set.Contains(candidate)) return candidate;
        }
    }
}
