/*
 * Builds all the data behind an albums home screen from the full item list in one pass: a path
 * index, counts, memories, map places, and the collection, explore, year and media-type album
 * rows. BuildPlaces supplies the map clusters and the located count. A single set of used cover
 * paths is passed to every cover choice and grows as covers are picked, in the order memories,
 * collections, explore, years, types, so that order decides which covers each row can get. The
 * result can be kept in the static LastBuilt.
 */
using System.Linq;
using CaldeTo.Core.Photos;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Albums;

/// <summary>The precomputed albums home state — pure, no UI types.</summary>
internal sealed class AlbumsHomeData
{
    public sealed record Entry(SmartAlbum Kind, int Count, DavItem? Cover);
    public sealed record YearEntry(int Year, int Count, DavItem Cover);
    public sealed record Place(int Id, double Latitude, double Longitude, int Count);

    /// <summary>Path → item lookup over all items.</summary>
    public System.Collections.Generic.Dictionary<string, DavItem> Index { get; private init; } = new();
    public int LocatedCount { get; private set; }
    public int Analyzed { get; private set; }
    public int PhotoCount { get; private set; }
    public System.Collections.Generic.List<Place> Places { get; private set; } = new();
    public System.Collections.Generic.List<AlbumMemory> Memories { get; private set; } = new();
    public System.Collections.Generic.List<Entry> Collections { get; } = new();  // Favorites, Highlights, Recents, People
    public System.Collections.Generic.List<Entry> Explore { get; private set; } = new();
    public System.Collections.Generic.List<YearEntry> Years { get; private set; } = new();
    public System.Collections.Generic.List<Entry> Types { get; private set; } = new();

    public static AlbumsHomeData Build(System.Collections.Generic.IReadOnlyList<DavItem> all,
        System.Collections.Generic.IReadOnlySet<string> favorites, AlbumIndex index,
        System.Collections.Generic.IReadOnlyDictionary<string, GeoPoint> coords, System.DateTimeOffset now)
    {
        var idx = new System.Collections.Generic.Dictionary<string, DavItem>(System.StringComparer.Ordinal);
        foreach (var i in all)
        {
            // TryAdd keeps the first item for a repeated RelPath and ignores later duplicates
            // instead of throwing.
            idx.TryAdd(i.RelPath, i);
        }
        var h = new AlbumsHomeData
        {
            Index = idx,
            PhotoCount = all.Count(i => !i.IsVideo),
            Analyzed = index.Facts.Count,
            Memories = AlbumResolver.Memories(all, index, now)
        };
        (h.Places, h.LocatedCount) = BuildPlaces(all, coords);
        // Starts from the memory covers; every cover picked below is added, so later rows see all
        // earlier picks.
        var used = h.Memories.Select(m => m.CoverPath).ToHashSet(System.StringComparer.Ordinal);

        System.Collections.Generic.List<DavItem> M(SmartAlbum kind) => AlbumResolver.Items(kind, all, favorites, index, now);
        Entry E(SmartAlbum kind, System.Collections.Generic.List<DavItem>? members = null)
        {
            members ??= M(kind);
            // Highlights takes its first member whose path is not yet used, else its first member
            // even if that path is already used; other kinds leave the choice to
            // AlbumResolver.Cover with the used set. With no members the cover is null but the
            // Entry is still returned, with Count 0.
            var c = kind.Kind == SmartKind.Highlights
                ? (members.FirstOrDefault(m => !used.Contains(m.RelPath)) ?? members.FirstOrDefault())
                : AlbumResolver.Cover(members, index, used);
            if (c is not null)
            {
                used.Add(c.RelPath);
            }
            return new Entry(kind, members.Count, c);
        }

        // With an empty index, Highlights and People become empty lists without being resolved, so
        // both rows are skipped below.
        var highlightsItems = index.IsEmpty ? new System.Collections.Generic.List<DavItem>() : M(SmartAlbum.Highlights);
        var peopleItems = index.IsEmpty ? new System.Collections.Generic.List<DavItem>() : M(SmartAlbum.People);

        h.Collections.Add(E(SmartAlbum.Favorites));
        // Highlights needs at least five items, People at least one; Favorites and Recents are
        // always added, even when empty.
        if (highlightsItems.Count >= 5)
        {
            h.Collections.Add(E(SmartAlbum.Highlights, highlightsItems));
        }
        h.Collections.Add(E(SmartAlbum.Recents));
        if (peopleItems.Count > 0)
        {
            h.Collections.Add(E(SmartAlbum.People, peopleItems));
        }

        if (!index.IsEmpty)
        {
            // Keeps only content categories with at least three items, largest first; covers are
            // picked in that order, so bigger categories get first choice.
            h.Explore = ContentCategories.All
                .Select(c => (Cat: SmartAlbum.ForContent(c), M: M(SmartAlbum.ForContent(c))))
                .Where(x => x.M.Count >= 3)
                .OrderByDescending(x => x.M.Count)
                .Select(x => E(x.Cat, x.M))
                .ToList();
        }

        var byYear = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<DavItem>>();
        foreach (var it in all)
        {
            // Items without Modified are left out of the year rows, though the year itself comes
            // from AlbumDate.
            if (it.Modified is not null)
            {
                var y = it.AlbumDate().LocalYear();
                if (!byYear.TryGetValue(y, out var list))
                {
                    byYear[y] = list = new System.Collections.Generic.List<DavItem>();
                }
                list.Add(it);
            }
        }
        foreach (var y in byYear.Keys.OrderByDescending(y => y))
        {
            var ys = byYear[y];
            // A year is dropped entirely when no cover is found for it.
            var c = AlbumResolver.Cover(ys, index, used);
            if (c is not null)
            {
                used.Add(c.RelPath);
                h.Years.Add(new YearEntry(y, ys.Count, c));
            }
        }

        h.Types = new() { E(SmartAlbum.Videos) };
        if (!index.IsEmpty)
        {
            h.Types.AddRange(new[] { E(SmartAlbum.Screenshots), E(SmartAlbum.Documents), E(SmartAlbum.Panoramas) });
        }
        // Empty types are removed only after their covers were attempted; an empty list yields no
        // cover, so nothing was added to used.
        h.Types.RemoveAll(e => e.Count == 0);
        return h;
    }

    public static (System.Collections.Generic.List<Place> Places, int Located) BuildPlaces(
        System.Collections.Generic.IReadOnlyList<DavItem> all, System.Collections.Generic.IReadOnlyDictionary<string, GeoPoint> coords)
    {
        const double cellDegrees = 0.25;   // grid cell ≈ 27 km
        var buckets = new System.Collections.Generic.Dictionary<long, (double Lat, double Lon, int N)>();
        int located = 0;
        foreach (var itm in all)
        {
            if (!coords.TryGetValue(itm.RelPath, out var gp))
            {
                continue;
            }
            located++;
            // Latitude cell goes in the high 32 bits and longitude cell in the low bits. Example:
            // 48.85, 2.35 gives (138.85/0.25)=555 and (182.35/0.25)=729, so the key is
            // (555<<32)|729.
            var k = ((long)((gp.Latitude + 90) / cellDegrees) << 32) | (long)((gp.Longitude + 180) / cellDegrees);
            var b = buckets.GetValueOrDefault(k);
            // A new cell starts from the default (0, 0, 0); the sums are divided by N below to
            // give each cell's centroid.
            buckets[k] = (b.Lat + gp.Latitude, b.Lon + gp.Longitude, b.N + 1);
        }
        // Keeps the 40 busiest cells, breaking ties by ascending key, and numbers them 0 to 39 in
        // that order.
        var places = buckets.OrderByDescending(kv => kv.Value.N).ThenBy(kv => kv.Key).Take(40)
            .Select((kv, i) => new Place(i, kv.Value.Lat / kv.Value.N, kv.Value.Lon / kv.Value.N, kv.Value.N)).ToList();
        // The located count includes items whose cells fell outside the top 40.
        return (places, located);
    }

    /// <summary>Last computed data.</summary>
    public static AlbumsHomeData LastBuilt { get; set; } = new();
}
