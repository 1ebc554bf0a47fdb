/*
 * Reads the capture time stored inside a photo or video file, for use when the file's write time
 * is not the right date. Read uses MetadataExtractor to load the file's directories once and sends
 * them to FromPhoto or FromVideo. Each of those takes the first usable value it finds. It returns
 * null when there is no usable date, so callers can fall back to another date.
 */
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.QuickTime;

namespace CaldeTo.Core.Sync;

/// <summary>Fecha real de captura (EXIF/QuickTime) leída de los metadatos del archivo.</summary>
public static class CaptureDate
{
    public static DateTimeOffset? Read(FileInfo file, bool isVideo)
    {
        // Files that FolderSyncEngine.IsCloudPlaceholder reports are never opened here.
        if (FolderSyncEngine.IsCloudPlaceholder(file.Attributes)) return null;
        try
        {
            // Any exception while reading or parsing ends in null, so a corrupt or locked file
            // just yields no date.
            IReadOnlyList<MetadataExtractor.Directory> dirs = ImageMetadataReader.ReadMetadata(file.FullName);
            return isVideo ? FromVideo(dirs) : FromPhoto(dirs);
        }
        catch { return null; }
    }

    /// <summary>EXIF: fecha original más el desfase horario si viene; si no, el desfase local.</summary>
    private static DateTimeOffset? FromPhoto(IReadOnlyList<MetadataExtractor.Directory> dirs)
    {
        // The first EXIF sub-IFD with a parseable DateTimeOriginal wins. Directories with an empty
        // or badly formed value are skipped.
        foreach (ExifSubIfdDirectory exif in dirs.OfType<ExifSubIfdDirectory>())
        {
            string? text = exif.GetString(ExifDirectoryBase.TagDateTimeOriginal);
            if (string.IsNullOrWhiteSpace(text)) continue;
            // The value is a wall-clock time with no zone, such as "2021:07:04 18:30:00". Trailing
            // NUL padding is removed before the exact parse.
            if (!DateTime.TryParseExact(text.Trim().TrimEnd('\0'), "yyyy:MM:dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime wall)) continue;
            // An offset tag such as "+02:00" gives 2021-07-04 18:30 +02:00.
            if (TryOffset(exif.GetString(ExifDirectoryBase.TagTimeZoneOriginal), out TimeSpan offset)) return new DateTimeOffset(wall, offset);
            // With no offset tag, the machine's zone offset for that date is used, so daylight
            // saving time follows the capture date and not today's date.
            return new DateTimeOffset(wall, TimeZoneInfo.Local.GetUtcOffset(wall));
        }
        return null;
    }

    /// <summary>QuickTime: metadatos de cabecera ('creationdate' con zona) > fecha de creación del 'mvhd' (UTC).</summary>
    private static DateTimeOffset? FromVideo(IReadOnlyList<MetadataExtractor.Directory> dirs)
    {
        foreach (QuickTimeMetadataHeaderDirectory meta in dirs.OfType<QuickTimeMetadataHeaderDirectory>())
        {
            // The header creation date can carry its own zone, so it is tried before the movie
            // header time.
            if (ParseIso(meta.GetString(QuickTimeMetadataHeaderDirectory.TagCreationDate)) is { } parsed) return parsed;
        }
        foreach (QuickTimeMovieHeaderDirectory movie in dirs.OfType<QuickTimeMovieHeaderDirectory>())
        {
            // Only years after 1970 are accepted. Earlier values fall through, and the method
            // returns null.
            if (movie.TryGetDateTime(QuickTimeMovieHeaderDirectory.TagCreated, out DateTime utc) && utc.Year > 1970)
                return new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc));
        }
        return null;
    }

    /// <summary>
    /// Parses an ISO-like timestamp. Text without an offset is taken as local time.
    /// </summary>
    private static DateTimeOffset? ParseIso(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        text = text.Trim();
        // Desfase compactado sin ':' ("+0200"): normalizar a "+02:00" para DateTimeOffset.TryParse.
        if (text.Length >= 5 && (text[^5] == '+' || text[^5] == '-') && text[^4..].All(char.IsDigit))
            text = text[..^2] + ":" + text[^2..];
        // For example, "2023-05-01T10:00:00+0200" has been rewritten to "...+02:00" and parses
        // with a +2h offset. Text that still fails to parse gives null.
        return DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal, out DateTimeOffset parsed) ? parsed : null;
    }

    /// <summary>
    /// Parses an offset of the form "+HH:MM" or "-HH:MM". Hours are read from characters 1–2 and
    /// minutes from characters 4–5.
    /// </summary>
    private static bool TryOffset(string? text, out TimeSpan offset)
    {
        offset = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = text.Trim().TrimEnd('\0');
        // A length of at least 6 keeps both two-digit reads inside the string.
        if (text.Length < 6 || (text[0] != '+' && text[0] != '-')) return false;
        if (!int.TryParse(text.AsSpan(1, 2), out int hours) || !int.TryParse(text.AsSpan(4, 2), out int minutes)) return false;
        offset = new TimeSpan(hours, minutes, 0);
        // The sign is applied after building the span so that hours and minutes share it: "-05:30"
        // gives hours 5 and minutes 30, which becomes -05:30.
        if (text[0] == '-') offset = -offset;
        return true;
    }
}
