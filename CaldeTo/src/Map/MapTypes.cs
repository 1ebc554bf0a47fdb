using System;
using System.Collections.Generic;
using System.Linq;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Albums;

namespace CaldeTo.Views.Map;

/// <summary>One location annotation: an item with coordinates.</summary>
internal sealed record MapAnno(DavItem Item, double Lat, double Lon);

/// <summary>One visible cluster: a representative tile plus every member (bulk actions
/// and the cluster-count badge operate on the members).</summary>
internal sealed record MapCluster(
    string Id, double Lat, double Lon, DavItem Representative, IReadOnlyList<DavItem> Members)
{
    public int Count => Members.Count;
}

/// <summary>
/// The map's visible region: a centre plus latitude / longitude spans.
/// </summary>
internal readonly record struct MapRegion(double Latitude, double Longitude, double SpanLat, double SpanLon)
{
    /// <summary>Default region.</summary>
    public static readonly MapRegion Default = new(41.8, 1.6, 3.5, 3.5);

    public MapBounds Bounds => new(Latitude - SpanLat / 2, Longitude - SpanLon / 2,
        Latitude + SpanLat / 2, Longitude + SpanLon / 2);
}

/// <summary>
/// An axis-aligned geographic rectangle, so the fit & clustering math is plain arithmetic.
/// </summary>
internal readonly record struct MapBounds(double South, double West, double North, double East);

/// <summary>
/// Mercator projection + padded rect fit.
/// </summary>
internal static class AlbumMapFit
{
    private const double EarthCircumference = 40075016.68557849;

    public static double X(double lon) => (lon + 180d) / 360d;
    public static double Y(double lat)
    {
        // The clamp is the Mercator latitude limit, where the projected square ends; beyond it the
        // log term grows toward infinity.
        double s = Math.Sin(Math.Clamp(lat, -85.0511287798, 85.0511287798) * Math.PI / 180d);
        return 0.5 - Math.Log((1d + s) / (1d - s)) / (4d * Math.PI);
    }
    public static double Lon(double x) => x * 360d - 180d;
    public static double Lat(double y) => Math.Atan(Math.Sinh(Math.PI * (1d - 2d * Math.Clamp(y, 0d, 1d)))) * 180d / Math.PI;

    /// <summary>1 m expressed in Mercator units at the given latitude (pad floor).</summary>
    private static double UnitsPerMeter(double lat) => 1d / (EarthCircumference * Math.Cos(lat * Math.PI / 180d));

    /// <summary>The set's bounding Mercator rect, padded by <paramref name="top"/> /
    /// <paramref name="sides"/> and floored at <paramref name="minMeters"/> so a
    /// single-location set keeps a sensible zoom instead of degenerating to a point.</summary>
    public static MapBounds Rect(IEnumerable<(double Lat, double Lon)> coords,
        double top = 0.2, double sides = 0.2, double minMeters = 2000)
    {
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var (lat, lon) in coords)
        {
            double x = X(lon), y = Y(lat);
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
        }
        // No coordinates leaves minX at infinity; the whole Mercator-clampable world is returned
        // instead.
        if (double.IsInfinity(minX)) return new MapBounds(-85, -180, 85, 180);

        // The metre floor is scaled at the latitude of minY, the northern edge, since Y grows
        // southward.
        double upm = minMeters * UnitsPerMeter(Lat(minY));
        double dx = maxX - minX, dy = maxY - minY;
        // A set narrower than the floor is widened symmetrically around its centre; with the
        // default 2000 m at the equator this is about 5e-5 Mercator units.
        if (dx < upm) { minX -= (upm - dx) / 2; dx = upm; }
        if (dy < upm) { minY -= (upm - dy) / 2; dy = upm; }
        double padLeft = minX - dx * sides, padTop = minY - dy * top;
        double padRight = padLeft + dx * (1 + 2 * sides);
        // The south edge adds top plus sides beneath the content, so the bottom pad uses the side
        // fraction; longitudes are clamped to ±180 without wrapping.
        return new MapBounds(
            Lat(padTop + dy * (1 + top + sides)), Math.Max(-180, Lon(padLeft)),
            Lat(padTop), Math.Min(180, Lon(padRight)));
    }

    /// <summary>Centred 1.4× span (clamped) region around the annotations, or null when
    /// there are none.</summary>
    public static MapRegion? FitRegion(IReadOnlyCollection<MapAnno> annos)
    {
        if (annos.Count == 0) return null;
        // Starting bounds are inverted extremes, so the first annotation always replaces them.
        double s = 90, n = -90, w = 180, e = -180;
        foreach (var a in annos)
        {
            s = Math.Min(s, a.Lat); n = Math.Max(n, a.Lat);
            w = Math.Min(w, a.Lon); e = Math.Max(e, a.Lon);
        }
        // Spans are 1.4 times the extent, at least 0.02 degrees for a single point, and at most
        // 120 by 300 degrees.
        double latSpan = Math.Min(Math.Max((n - s) * 1.4, 0.02), 120), lonSpan = Math.Min(Math.Max((e - w) * 1.4, 0.02), 300);
        return new MapRegion((s + n) / 2, (w + e) / 2, latSpan, lonSpan);
    }

}

/// <summary>
/// Grid clustering of the location set into map tiles (at most 120 per call), and the
/// lookup of a region's annotations via <see cref="InRegion"/>.
/// </summary>
internal static class MapClustering
{
    public static List<MapCluster> Compute(IReadOnlyList<MapAnno> annos, MapRegion region, double columns)
    {
        if (annos.Count == 0) return new List<MapCluster>();
        // Cells are span divided by columns, floored at 1e-6 degrees so a zero span or huge column
        // count cannot divide into infinite indices.
        double cellLon = Math.Max(region.SpanLon / columns, 1e-6);
        double cellLat = Math.Max(region.SpanLat / columns, 1e-6);

        // Unlike InRegion, this test allows a full span from the centre on each axis, not half, so
        // the window is twice the visible size.
        bool InView(double lat, double lon)
        {
            double d = Math.Abs(lon - region.Longitude);
            // Longitude differences over 180 are measured the short way across the antimeridian,
            // e.g. 179 and -179 are 2 degrees apart.
            if (d > 180) d = 360 - d; // antimeridian wrap
            return Math.Abs(lat - region.Latitude) <= region.SpanLat && d <= region.SpanLon;
        }

        var buckets = new Dictionary<long, List<MapAnno>>();
        var order = new List<long>();
        foreach (var a in annos)
        {
            long cellX = (long)((a.Lon + 180d) / cellLon), cellY = (long)((a.Lat + 90d) / cellLat);
            // Cell indices are packed into one key with cellX shifted 24 bits; cellY stays below
            // 2^24 as long as 180 degrees divided by cellLat does, so distinct cells map to
            // distinct keys at that precision.
            long key = (cellX << 24) ^ cellY;
            if (!buckets.TryGetValue(key, out var list)) { buckets[key] = list = new List<MapAnno>(); order.Add(key); }
            list.Add(a);
        }

        var cells = new List<(long Cell, double Lat, double Lon, List<MapAnno> Members)>();
        foreach (long key in order)
        {
            var members = buckets[key];
            double latSum = 0, lonSum = 0;
            foreach (var m in members) { latSum += m.Lat; lonSum += m.Lon; }
            latSum /= members.Count; lonSum /= members.Count;
            // Keep cells whose centroid lies within one full span of the region centre,
            // so clusters just outside the visible window still show.
            if (InView(latSum, lonSum)) cells.Add((key, latSum, lonSum, members));
        }
        // Largest cells are merged first, so each small neighbour folds into the biggest nearby
        // host rather than forming its own tile.
        cells = cells.OrderByDescending(c => c.Members.Count).ToList();

        var merged = new List<(long Cell, double Lat, double Lon, List<MapAnno> Members)>();
        foreach (var cell in cells)
        {
            // A cell joins the first merged entry whose centroid is within 0.6 of a cell size on
            // both axes; the host's centroid then becomes the count-weighted mean of both.
            int at = merged.FindIndex(m =>
                Math.Abs(m.Lat - cell.Lat) < cellLat * 0.6 && Math.Abs(m.Lon - cell.Lon) < cellLon * 0.6);
            if (at >= 0)
            {
                var host = merged[at];
                int hostCount = host.Members.Count, cellCount = cell.Members.Count;
                var members = new List<MapAnno>(host.Members.Count + cell.Members.Count);
                members.AddRange(host.Members); members.AddRange(cell.Members);
                merged[at] = (host.Cell,
                    (host.Lat * hostCount + cell.Lat * cellCount) / (hostCount + cellCount),
                    (host.Lon * hostCount + cell.Lon * cellCount) / (hostCount + cellCount),
                    members);
            }
            else merged.Add(cell);
        }

        // Only the 120 largest merged entries survive because of the descending sort; smaller
        // clusters beyond that are dropped entirely, not folded in.
        var clusters = merged.Take(120).Select(cell =>
        {
            // Representative = member with the latest album date.
            var representative = cell.Members[0].Item;
            foreach (var m in cell.Members)
                if (m.Item.AlbumDate() > representative.AlbumDate()) representative = m.Item;
            // The id combines the host cell key with the member count, so a tile whose membership
            // size changes gets a new id.
            return new MapCluster($"{cell.Cell}|{cell.Members.Count}",
                cell.Lat, cell.Lon, representative, cell.Members.Select(m => m.Item).ToList());
        }).ToList();
        // Clusters are returned north to south, which decides draw order when tiles overlap.
        clusters.Sort((a, b) => b.Lat.CompareTo(a.Lat));
        return clusters;
    }

    /// <summary>
    /// Every annotation whose coordinates fall in the region's lat ±SpanLat/2 /
    /// lon ±SpanLon/2 window, sorted by date. Backs tap-a-cluster.
    /// </summary>
    public static List<DavItem> InRegion(IReadOnlyList<MapAnno> annos, MapRegion region)
    {
        // Half spans make this match exactly the visible window given by Bounds.
        double halfLat = region.SpanLat / 2, halfLon = region.SpanLon / 2;
        var inRegion = annos
            .Where(a =>
            {
                double d = Math.Abs(a.Lon - region.Longitude);
                if (d > 180) d = 360 - d; // antimeridian wrap
                return Math.Abs(a.Lat - region.Latitude) <= halfLat && d <= halfLon;
            })
            .Select(a => a.Item);
        return AlbumResolver.SortedByDate(inRegion);
    }
}
