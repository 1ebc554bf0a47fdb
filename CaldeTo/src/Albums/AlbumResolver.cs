using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Albums;

/// <summary>
/// Pure album engine: derives albums, covers and memories from a catalogue plus
/// favourites and the content index. No WinUI, no IO — testable in isolation.
/// </summary>
internal static class AlbumResolver
{
    /// <summary>Newest first, ties broken by path so order never flickers between renders.</summary>
    public static int ByDate(DavItem a, DavItem b)
    {
        // Arguments are swapped to sort newest first; the ordinal path comparison gives a stable
        // total order.
        var byDate = b.AlbumDate().CompareTo(a.AlbumDate());
        return byDate != 0 ? byDate : string.CompareOrdinal(a.RelPath, b.RelPath);
    }

    public static List<DavItem> SortedByDate(IEnumerable<DavItem> items)
    {
        var list = items.ToList();
        list.Sort(ByDate);
        return list;
    }

    public static List<DavItem> Items(SmartAlbum kind, IReadOnlyList<DavItem> all, IReadOnlySet<string> favorites, AlbumIndex index, DateTimeOffset now) => kind.Kind switch
    {
        SmartKind.Favorites => SortedByDate(all.Where(i => favorites.Contains(i.RelPath))),
        SmartKind.Recents => SortedByDate(all.Where(i => i.AlbumDate() >= new DateTimeOffset(now.LocalDateTime.AddDays(-30)))),
        SmartKind.Videos => SortedByDate(all.Where(static i => i.IsVideo)),
        SmartKind.Year => SortedByDate(all.Where(i => i.AlbumDate().LocalYear() == kind.Year)),
        SmartKind.Highlights => Highlights(all, index),
        SmartKind.People => SortedByDate(all.Where(i => !i.IsVideo && index.HasPeople(i))),
        SmartKind.Screenshots => SortedByDate(all.Where(i => !i.IsVideo && index.IsScreenshot(i))),
        SmartKind.Documents => SortedByDate(all.Where(i => !i.IsVideo && index.IsDocument(i))),
        SmartKind.Panoramas => SortedByDate(all.Where(i => !i.IsVideo && index.IsPanorama(i))),
        SmartKind.Content => Content(kind, all, index),
        _ => SortedByDate(all.Where(i => i.AlbumDate() >= kind.Memory.Start && i.AlbumDate() <= kind.Memory.End)),
    };

    /// <summary>
    /// The clearly nicest photographs: scored at least the highlight threshold,
    /// best first and capped.
    /// </summary>
    public static List<DavItem> Highlights(IReadOnlyList<DavItem> all, AlbumIndex index) =>
        all.Select(i => (item: i, beauty: i.IsVideo ? null : index.Beauty(i)))
            .Where(x => x.beauty >= AlbumIndex.HighlightThreshold)
            .OrderByDescending(x => x.beauty)
            .Take(AlbumIndex.HighlightLimit)
            .Select(x => x.item)
            .ToList();

    private static List<DavItem> Content(SmartAlbum kind, IReadOnlyList<DavItem> all, AlbumIndex index)
    {
        // An unknown category yields an empty album instead of throwing.
        var members = index.Categories.GetValueOrDefault(kind.Category) ?? new Dictionary<string, float>();
        return SortedByDate(all.Where(i => members.ContainsKey(i.RelPath)));
    }

    /// <summary>
    /// Cover that reads as a photo: highest aesthetic score available, falling
    /// back to the newest item. <paramref name="used"/> lets the caller avoid
    /// repeating a cover already taken by another album in the same section.
    /// </summary>
    public static DavItem? Cover(IReadOnlyList<DavItem> items, AlbumIndex index, IReadOnlySet<string>? used = null)
    {
        bool Free(DavItem i) => used is null || !used.Contains(i.RelPath);

        // Cover prefers the most beautiful unused photograph,
        // and falls back to the best photograph even if it is already used.
        DavItem? anyBest = null;
        DavItem? freeBest = null;
        var anyScore = float.NegativeInfinity;
        var freeScore = float.NegativeInfinity;

        foreach (var item in items)
        {
            if (item.IsVideo) continue;
            if (index.Beauty(item) is not { } score) continue;

            // The best score is tracked regardless of use, giving a fallback when every scored
            // photo is taken.
            if (score > anyScore) { anyBest = item; anyScore = score; }
            if (Free(item) && score > freeScore)
            {
                freeBest = item;
                freeScore = score;
            }
        }

        // A free scored photo wins; otherwise a used one is reused before falling back to dates.
        if ((freeBest ?? anyBest) is { } found) return found;

        // Without scores: newest unused photo, then newest photo, then anything.
        var ordered = items.OrderByDescending(static i => i.AlbumDate()).ToList();
        return ordered.FirstOrDefault(i => !i.IsVideo && Free(i))
               ?? ordered.FirstOrDefault(i => !i.IsVideo)
               ?? ordered.FirstOrDefault();
    }

    /// <summary>
    /// "On this day" memories for each past year, newest year first, taken from
    /// three days before to four days after the anniversary, followed by recent trips.
    /// </summary>
    public static List<AlbumMemory> Memories(IReadOnlyList<DavItem> all, AlbumIndex index, DateTimeOffset now)
    {
        // LowerBound needs this ascending order; items without a modification time are left out.
        var photos = all.Where(i => i.Modified is not null).OrderBy(i => i.AlbumDate()).ToList();
        // Fewer than three photos can never meet the three-photo minimum of any memory.
        if (photos.Count < 3) return new List<AlbumMemory>();

        var memories = new List<AlbumMemory>();
        var today = now.LocalDateTime;
        var firstYear = photos[0].AlbumDate().LocalYear();
        var currentYear = today.Year;

        if (currentYear > firstYear)
        {
            for (var back = 1; back <= currentYear - firstYear; back++)
            {
                DateTime anniversary;
                // Skipping a year whose anniversary cannot be computed keeps the other years.
                try { anniversary = today.AddYears(-back); }
                catch { continue; }

                // The window runs three days before to four days after the anniversary date,
                // counted from local midnight.
                var lo = new DateTimeOffset(anniversary.Date.AddDays(-3));
                var hi = new DateTimeOffset(anniversary.Date.AddDays(4));
                var from = LowerBound(photos, lo);
                // Adding a millisecond makes the upper bound inclusive of photos dated exactly at
                // the window end.
                var to = LowerBound(photos, hi.AddMilliseconds(1));
                if (to - from >= 3 && Create(true, back, 0, from, to, photos, index) is { } m)
                    memories.Add(m);
            }
        }

        // Trips: runs of photos without a gap over 30 hours, at least twelve
        // photos, at least three per day, within the last four years, and not
        // overlapping an "on this day" memory already present.
        var cutoff = new DateTimeOffset(today.AddYears(-4)); // don't surface old clutter
        var trips = new List<AlbumMemory>();
        var start = 0;
        for (var i = 1; i <= photos.Count; i++)
        {
            // The final index always closes the last run, so a trip ending at the newest photo is
            // still considered.
            var breaks = i == photos.Count || (photos[i].AlbumDate() - photos[i - 1].AlbumDate()).TotalSeconds > 30 * 3600;
            if (!breaks) continue;

            var count = i - start;
            if (count >= 12)
            {
                var first = photos[start].AlbumDate();
                var last = photos[i - 1].AlbumDate();
                if (last >= cutoff)
                {
                    // Counts calendar days inclusively: a run from Friday to Sunday is 3 days, so
                    // 12 photos need at least 4 a day.
                    var days = ((last.LocalDateTime.Date - first.LocalDateTime.Date).Days) + 1;
                    if ((double)count / days >= 3 &&
                        !memories.Any(m => first <= m.End && last >= m.Start))
                    {
                        if (Create(false, 0, days, start, i, photos, index) is { } m) trips.Add(m);
                    }
                }
            }

            start = i;
        }

        // Newest six trips follow the anniversaries, and the overall list is cut to eight, so many
        // anniversary years can crowd trips out.
        memories.AddRange(trips.OrderByDescending(static e => e.End).Take(6));
        return memories.Take(8).ToList();
    }

    /// <summary>First index whose date is not before <paramref name="date"/>.</summary>
    private static int LowerBound(List<DavItem> items, DateTimeOffset date)
    {
        var lo = 0;
        var hi = items.Count;
        while (lo < hi)
        {
            var mid = (lo + hi) / 2;
            if (items[mid].AlbumDate() < date) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    private static AlbumMemory? Create(bool onThisDay, int years, int days, int lo, int hi, List<DavItem> photos, AlbumIndex index)
    {
        var range = photos.GetRange(lo, hi - lo);
        // A range whose cover lookup fails yields no memory.
        if (range.Count == 0 || Cover(range, index) is not { } cover) return null;
        return new AlbumMemory(onThisDay, years, days, range[0].AlbumDate(), range[^1].AlbumDate(), range.Count, cover.RelPath, cover.IsVideo);
    }
}
