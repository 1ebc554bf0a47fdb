using CaldeTo.Core.Files;

namespace CaldeTo.Core.WebDav;

/// <summary>
/// One file or folder of the cloud, as a PROPFIND answer describes it. <see cref="RelPath"/> is
/// relative to the user's DAV root, NFC, without leading or trailing '/'.
/// </summary>
public sealed record DavItem
{
    public string RelPath { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsFolder { get; init; }
    public long Size { get; init; }
    public DateTimeOffset? Modified { get; init; }
    public string? ContentType { get; init; }
    /// <summary>The id the photo sync stamps on an upload (n:cloud-id).</summary>
    public string? CloudId { get; init; }
    /// <summary>The server's GPS of a photo (nc:metadata-photos-gps).</summary>
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }

    /// <summary>The key of selections and favourites: the path itself.</summary>
    public string Id => RelPath;

    public string ParentPath => DavPath.ParentOf(RelPath);

    public bool IsImage => !IsFolder && (FileKind.Of(Name) == FileCategory.Image
        || ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true);

    public bool IsVideo => !IsFolder && (FileKind.Of(Name) == FileCategory.Video
        || ContentType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true);

    public bool IsMedia => IsImage || IsVideo;

    public bool HasServerLocation => Latitude is not null && Longitude is not null;

    /// <summary>Finite, in range, and not the 0,0 that cameras write without a fix.</summary>
    public static bool IsValidCoordinate(double lat, double lon)
        => double.IsFinite(lat) && double.IsFinite(lon)
           && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180
           && !(lat == 0 && lon == 0);
}
