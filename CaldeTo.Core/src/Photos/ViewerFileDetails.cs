/*
 * Pulls display metadata (pixel size, camera, lens, exposure settings and GPS position) out of an
 * image, either from a whole local file or from the first 128 KB of a WebDAV file fetched with a
 * ranged GET. Both paths hand a stream to Parse, which runs MetadataExtractor over it and fills
 * the private-set properties. A failed local read yields an empty instance, while a failed header
 * read yields null. FromOriginal records whether the parsed bytes were the whole file.
 */
using MetadataExtractor;
using MetadataExtractor.Formats.Bmp;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Gif;
using MetadataExtractor.Formats.Heif;
using MetadataExtractor.Formats.Jpeg;
using MetadataExtractor.Formats.Png;
using MetadataExtractor.Formats.WebP;
using CaldeTo.Core.Account;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Net;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Photos;

public sealed class ViewerFileDetails
{
    public int? Width { get; private set; }
    public int? Height { get; private set; }
    public string? Camera { get; private set; }
    public string? Lens { get; private set; }
    public string? Exposure { get; private set; }
    public double? Latitude { get; private set; }
    public double? Longitude { get; private set; }
    /// <summary>
    /// True after ReadAsync, and after ReadHeaderAsync only when the server answered 200 with the
    /// whole file; false when a 206 partial body was parsed.
    /// </summary>
    public bool FromOriginal { get; private set; }

    /// <summary>
    /// Parse sets Latitude and Longitude together, so this is null unless a GPS location was found.
    /// </summary>
    public (double Lat, double Lon)? Coordinate
        => Latitude is double lat && Longitude is double lon ? (lat, lon) : null;

    public string? Dimensions
    {
        get
        {
            if (Width is not int w || Height is not int h)
            {
                return null;
            }

            // The cast to double comes before the multiply so large sizes can't overflow int; 4032
            // × 3024 gives 12.192768, shown as "4032 × 3024  (12.2 MP)", while 800 × 600 gives
            // 0.48 and drops the megapixel part.
            var mp = (double)w * h / 1_000_000d;
            return mp >= 1d
                ? $"{w} × {h}  ({mp.ToString("F1", Loc.Culture)} MP)"
                : $"{w} × {h}";
        }
    }

    public static Task<ViewerFileDetails> ReadAsync(string path)
        => Task.Run(() =>
        {
            ViewerFileDetails details;
            try
            {
                using var stream = File.OpenRead(path);
                details = Parse(stream);
            }
            catch
            {
                // Unreadable EXIF just leaves the line blank.
                details = new ViewerFileDetails();
            }
            // Set after the catch as well, so an empty result from a failed local read is still
            // marked as coming from the full file.
            details.FromOriginal = true;
            return details;
        });

    /// <summary>
    /// Details for a cloud file without downloading it: the first 128 KB
    /// normally carry the EXIF block. Null when the header can't be taken
    /// or parsed — the caller keeps the full read.
    /// </summary>
    public static async Task<ViewerFileDetails?> ReadHeaderAsync(
        WebDavClient client, string relPath, CancellationToken ct)
    {
        byte[] data;
        bool complete;
        await NextcloudTunnel.WaitIfNeededAsync();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, client.FileUrl(relPath));
            // Bytes 0 through 131,071 inclusive, which is 131,072 bytes (128 KB).
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(0, 131_071);
            using var resp = await Http.SendAsync(
                client.HttpClient, req, ct: ct,
                completion: HttpCompletionOption.ResponseHeadersRead);
            var code = (int)resp.StatusCode;
            if (code < 200 || code > 299)
            {
                // 416 on an empty file, errors on anything else — full read decides.
                return null;
            }
            // 206 answers the ranged request; a plain 200 means the whole file came.
            complete = code == 200;
            data = await Http.ReadBodyAsync(resp, ct: ct);
        }
        catch
        {
            return null;
        }

        // Parsing runs off the calling thread; the token only stops the work from starting, not a
        // parse already under way.
        return await Task.Run(() =>
        {
            try
            {
                using var ms = new MemoryStream(data);
                var details = Parse(ms);
                details.FromOriginal = complete;
                return details;
            }
            catch
            {
                return null;
            }
        }, ct);
    }

    private static ViewerFileDetails Parse(Stream stream)
    {
        var details = new ViewerFileDetails();
        IReadOnlyList<MetadataExtractor.Directory> directories;
        try
        {
            directories = ImageMetadataReader.ReadMetadata(stream);
        }
        catch
        {
            // Unrecognised format or a corrupt EXIF block: leave it blank.
            return details;
        }

        // IFD0 supplies make, model and orientation; the sub-IFD supplies lens, exposure values
        // and the EXIF pixel size fallback.
        var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
        var sub = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();

        // ----- Dimensions: container header first, EXIF pixel size last.
        (int W, int H)? dims = null;
        // Container headers are tried in a fixed order (JPEG, PNG, HEIC, WebP, GIF, BMP) and then
        // the EXIF sub-IFD; the first directory holding both width and height wins.
        if (directories.OfType<JpegDirectory>().FirstOrDefault() is { } jpeg
            && jpeg.TryGetInt32(JpegDirectory.TagImageWidth, out var jw)
            && jpeg.TryGetInt32(JpegDirectory.TagImageHeight, out var jh))
        {
            dims = (jw, jh);
        }
        else if (directories.OfType<PngDirectory>().FirstOrDefault() is { } png
                 && png.TryGetInt32(PngDirectory.TagImageWidth, out var pw)
                 && png.TryGetInt32(PngDirectory.TagImageHeight, out var ph))
        {
            dims = (pw, ph);
        }
        else if (directories.OfType<HeicImagePropertiesDirectory>()
                     .Select(h => h.TryGetInt32(HeicImagePropertiesDirectory.TagImageWidth, out var w)
                         && h.TryGetInt32(HeicImagePropertiesDirectory.TagImageHeight, out var hh)
                         ? (W: w, H: hh)
                         : (W: 0, H: 0))
                     .OrderByDescending(t => (long)t.W * t.H)
                     .FirstOrDefault() is { W: > 0 } h)
        {
            dims = h;
        }
        else if (directories.OfType<WebPDirectory>().FirstOrDefault() is { } webp
                 && webp.TryGetInt32(WebPDirectory.TagImageWidth, out var ww)
                 && webp.TryGetInt32(WebPDirectory.TagImageHeight, out var wh))
        {
            dims = (ww, wh);
        }
        else if (directories.OfType<GifHeaderDirectory>().FirstOrDefault() is { } gif
                 && gif.TryGetInt32(GifHeaderDirectory.TagImageWidth, out var gw)
                 && gif.TryGetInt32(GifHeaderDirectory.TagImageHeight, out var gh))
        {
            dims = (gw, gh);
        }
        else if (directories.OfType<BmpHeaderDirectory>().FirstOrDefault() is { } bmp
                 && bmp.TryGetInt32(BmpHeaderDirectory.TagImageWidth, out var bw)
                 && bmp.TryGetInt32(BmpHeaderDirectory.TagImageHeight, out var bh))
        {
            // A negative BMP height marks a top-down bitmap, so only its magnitude is kept.
            dims = (bw, Math.Abs(bh));
        }
        else if (sub is not null
                 && sub.TryGetInt32(ExifDirectoryBase.TagExifImageWidth, out var ew)
                 && sub.TryGetInt32(ExifDirectoryBase.TagExifImageHeight, out var eh))
        {
            dims = (ew, eh);
        }

        // Zero or negative sizes are discarded, leaving Width and Height null.
        if (dims is (int dw, int dh) && dw > 0 && dh > 0)
        {
            // EXIF orientations 5 to 8 include a quarter turn, so the stored size is swapped; 4032
            // × 3024 with orientation 6 is reported as 3024 wide, 4032 high.
            var rotated = ifd0 is not null
                          && ifd0.TryGetInt32(ExifDirectoryBase.TagOrientation, out var o) && o >= 5;
            details.Width = rotated ? dh : dw;
            details.Height = rotated ? dw : dh;
        }

        // ----- Camera: make and model, unless the model already names the make.
        var make = ifd0?.GetString(ExifDirectoryBase.TagMake)?.Trim() ?? "";
        var model = ifd0?.GetString(ExifDirectoryBase.TagModel)?.Trim() ?? "";
        if (model.Length > 0)
        {
            // The case-insensitive prefix check avoids doubling the make: "Canon" with "Canon EOS
            // R5" gives "Canon EOS R5", but "SONY" with "ILCE-7M3" gives "SONY ILCE-7M3".
            details.Camera = make.Length == 0 || model.StartsWith(make, StringComparison.OrdinalIgnoreCase)
                ? model
                : make + " " + model;
        }
        else if (make.Length > 0)
        {
            details.Camera = make;
        }

        var lens = sub?.GetString(ExifDirectoryBase.TagLensModel)?.Trim();
        if (!string.IsNullOrEmpty(lens))
        {
            details.Lens = lens;
        }

        // ----- Exposure line
        var parts = new List<string>();
        // The exposure line uses invariant formatting, so it always shows a period as the decimal
        // point, unlike Dimensions, which uses Loc.Culture.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (sub is not null && TryDouble(sub, ExifDirectoryBase.TagFNumber, out var f))
        {
            parts.Add("ƒ/" + f.ToString("0.0", inv));
        }
        if (sub is not null && TryDouble(sub, ExifDirectoryBase.TagExposureTime, out var s) && s > 0)
        {
            // Times under a second become a rounded reciprocal: 0.004 s gives "1/250 s" and 0.0166
            // s gives 1/60.24, shown as "1/60 s"; 2.5 s stays "2.5 s".
            parts.Add(s >= 1
                ? s.ToString("0.0", inv) + " s"
                : "1/" + ((long)Math.Round(1 / s)).ToString(inv) + " s");
        }
        // The ISO tag can be stored as an array, so FirstInt takes its first element.
        if (sub is not null && FirstInt(sub, ExifDirectoryBase.TagIsoEquivalent) is int iso)
        {
            parts.Add("ISO " + iso.ToString(inv));
        }
        if (sub is not null && TryDouble(sub, ExifDirectoryBase.TagFocalLength, out var fl))
        {
            parts.Add(Math.Round(fl).ToString("0", inv) + " mm");
        }
        if (parts.Count > 0)
        {
            // For example "ƒ/1.8  ·  1/120 s  ·  ISO 100  ·  26 mm"; with no parts the property
            // stays null.
            details.Exposure = string.Join("  ·  ", parts);
        }

        // ----- GPS
        var gps = directories.OfType<GpsDirectory>().FirstOrDefault();
        // Null when the GPS directory is absent or its tags don't form a location, which leaves
        // both coordinates null.
        var location = gps?.GetGeoLocation();
        if (location is not null)
        {
            details.Latitude = location.Latitude;
            details.Longitude = location.Longitude;
        }

        return details;
    }

    private static bool TryDouble(MetadataExtractor.Directory dir, int tag, out double value)
    {
        value = 0;
        // A rational is preferred; a zero denominator is rejected so 0/0 can't become NaN or
        // infinity, and the plain double read is the fallback.
        if (dir.TryGetRational(tag, out var rational) && rational.Denominator != 0)
        {
            value = rational.ToDouble();
            return true;
        }
        return dir.TryGetDouble(tag, out value);
    }

    private static int? FirstInt(MetadataExtractor.Directory dir, int tag)
    {
        var raw = dir.GetObject(tag);
        if (raw is Array { Length: > 0 } arr)
        {
            return Convert.ToInt32(arr.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
        }
        // A scalar value is converted directly, and a failed conversion, such as a non-numeric
        // string, falls through to null.
        if (raw is IConvertible c)
        {
            try { return c.ToInt32(System.Globalization.CultureInfo.InvariantCulture); }
            catch { }
        }
        return null;
    }
}
