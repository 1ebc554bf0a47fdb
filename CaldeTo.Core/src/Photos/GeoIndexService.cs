using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Photos;

/// <summary>
/// Where each photo was taken. The server only knows this for photos that carry EXIF
/// (<see cref="DavItem.Latitude"/>); for the rest we read the GPS block out of the first 128 KB
/// of the file, which is where JPEG/TIFF/HEIC keep it. The result is remembered per file so a
/// library is indexed once, not on every visit, and the map has no holes.
/// </summary>
public sealed partial class GeoIndexService : ObservableObject
{
    public static GeoIndexService Shared { get; } = new();

    private Dictionary<string, double[]> _coords;
    // Photos whose read failed in this session. They are not stored, so a later session reads them
    // again, and not retried now, so the rebuild that follows a pass does not start another at once.
    private readonly HashSet<string> _unread = new();
    private static string FilePath => Path.Combine(AppPaths.Caches, "geoindex.json");

    private GeoIndexService()
    {
        try
        {
            // A missing, empty or unreadable cache file starts an empty index rather than failing
            // construction.
            _coords = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, double[]>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch { _coords = new(); }
    }

    [ObservableProperty] private bool _indexing;
    [ObservableProperty] private int _progressDone;
    [ObservableProperty] private int _progressTotal;

    /// <summary>Bumps every time a coordinate is learned, so the map virtualises the newcomers.</summary>
    [ObservableProperty] private int _revision;

    public GeoPoint? Coordinate(DavItem item)
    {
        // Server-supplied EXIF position wins over anything learned from the file bytes.
        if (item.Latitude is { } a && item.Longitude is { } o) return new(a, o);
        return _coords.TryGetValue(item.RelPath, out var c) && c.Length == 2 ? new GeoPoint(c[0], c[1]) : null;
    }

    public List<(DavItem Item, double Lat, double Lon)> Located(IEnumerable<DavItem> items)
    {
        var outList = new List<(DavItem, double, double)>();
        foreach (var i in items)
            if (Coordinate(i) is { } p) outList.Add((i, p.Latitude, p.Longitude));
        return outList;
    }

    public Dictionary<string, GeoPoint> Snapshot(IEnumerable<DavItem> items)
    {
        var outDict = new Dictionary<string, GeoPoint>();
        foreach (var i in items)
            if (Coordinate(i) is { } p) outDict[i.RelPath] = p;
        return outDict;
    }

    /// <summary>Reads GPS for everything not yet known. Four at a time — enough to keep the pipe full.</summary>
    public async Task EnsureIndexedAsync(WebDavClient client, IReadOnlyList<DavItem> items)
    {
        // One pass at a time; a second call while indexing returns at once without queuing its
        // items.
        if (Indexing) return;
        var todo = items.Where(i => i.IsImage && !i.HasServerLocation && !_coords.ContainsKey(i.RelPath) && !_unread.Contains(i.RelPath)).ToList();
        if (todo.Count == 0) return;

        var pass = new CancellationTokenSource();
        _pass = pass;
        Indexing = true; ProgressDone = 0; ProgressTotal = todo.Count;
        try
        {
            foreach (var batch in todo.Chunk(4))
            {
                if (pass.IsCancellationRequested) break;
                var got = await Task.WhenAll(batch.Select(i => TryFetchGpsAsync(client, i.RelPath, pass.Token)));
                // Checked again after the await so a ClearAll during the fetch cannot write old
                // coordinates into the freshly emptied map.
                if (pass.IsCancellationRequested) break;
                for (int i = 0; i < batch.Length; i++) { if (got[i].Ok) _coords[batch[i].RelPath] = got[i].Point is { } p ? [p.Latitude, p.Longitude] : []; else _unread.Add(batch[i].RelPath); ProgressDone++; }
                Revision++;
                Persist();
            }
        }
        finally { Indexing = false; if (ReferenceEquals(_pass, pass)) _pass = null; }
    }

    private static async Task<GeoPoint?> FetchGpsAsync(WebDavClient client, string relPath, CancellationToken ct)
    {
        try
        {
            // The range end is inclusive, so this asks for exactly 131 072 bytes.
            var bytes = await client.GetBytesAsync(relPath, (0, 128 * 1024 - 1), null, ct).ConfigureAwait(false);
            return ReadGps(bytes);
        }
        catch when (ct.IsCancellationRequested) { return null; }
    }

    private static async Task<(bool Ok, GeoPoint? Point)> TryFetchGpsAsync(WebDavClient client, string relPath, CancellationToken ct)
    {
        try { return (true, await FetchGpsAsync(client, relPath, ct).ConfigureAwait(false)); }
        catch { return (false, null); }
    }

    public static GeoPoint? ReadGps(byte[] bytes)
    {
        try
        {
            using var ms = new MemoryStream(bytes);
            var gps = ImageMetadataReader.ReadMetadata(ms).OfType<GpsDirectory>().FirstOrDefault();
            GeoLocation? loc = gps?.GetGeoLocation();
            return loc is not null ? new GeoPoint(loc.Latitude, loc.Longitude) : null;
        }
        catch { return null; }
    }

    private void Persist()
    {
        // Serialised on the calling thread so the background write gets a stable copy while
        // _coords keeps changing.
        var json = JsonSerializer.SerializeToUtf8Bytes(_coords);
        // Fire-and-forget; write failures are swallowed and the in-memory map stays the source of
        // truth.
        _ = Task.Run(() => { try { AppPaths.WriteAtomic(FilePath, json); } catch { } });
    }

    /// <summary>Forgets every coordinate (map settings "reset").</summary>
    public void ClearAll()
    {
        _pass?.Cancel();
        _coords = new();
        _unread.Clear();
        Revision++;
        try { File.Delete(FilePath); } catch { }
    }

    private CancellationTokenSource? _pass;
}
