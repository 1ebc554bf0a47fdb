/*
 * Splits gallery items into dated sections, newest first. Items are first deduplicated by Id,
 * keeping the first occurrence. Each item is keyed by its local modification month, or by the day
 * when grouping is Day, and undated items share key 0. Buckets are then sorted by key descending,
 * and the items within each bucket by date descending, then by path. Each section is titled with a
 * localized month or long date, or "Sin fecha". Cancellation is checked every 1024 items and once
 * per section.
 */
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Gallery;

public static class GallerySectionBuilder
{
    public static List<GallerySection> Make(IReadOnlyList<DavItem> items, GalleryGrouping grouping, CancellationToken ct)
    {
        var culture = Loc.Culture;
        var es = Loc.Language == "es";

        var order = new List<int>();
        var buckets = new Dictionary<int, List<DavItem>>();
        var dates = new Dictionary<int, DateTime>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        int i = 0;
        foreach (var item in items)
        {
            // True when i is a multiple of 1024 (items 1024, 2048, …), so the token is polled
            // rarely.
            if ((++i & 1023) == 0) ct.ThrowIfCancellationRequested();
            if (!seen.Add(item.Id)) continue;

            int key = 0;
            if (item.Modified is { } d)
            {
                var local = d.ToLocalTime().DateTime;
                // For example, 15 April 2026 local gives 202604, and Day grouping gives 20260415.
                // Both are positive, so after the descending sort key 0 comes last.
                key = local.Year * 100 + local.Month;
                if (grouping == GalleryGrouping.Day) key = key * 100 + local.Day;
                // Keeps the first date seen for each key; that date only feeds the title, so any
                // date in the bucket yields the same month or day text.
                dates.TryAdd(key, local);
            }

            if (!buckets.TryGetValue(key, out var bucket))
            {
                bucket = new List<DavItem>();
                buckets[key] = bucket;
                order.Add(key);
            }
            bucket.Add(item);
        }

        // Secciones del más reciente al más antiguo y, dentro de cada una, por
        // fecha descendente y luego por ruta.
        order.Sort((a, b) => b.CompareTo(a));

        var sections = new List<GallerySection>(order.Count);
        foreach (var key in order)
        {
            ct.ThrowIfCancellationRequested();
            var bucket = buckets[key];
            bucket.Sort((x, y) =>
            {
                // Undated items become MinValue, so within a bucket they sort last and fall back
                // to ordinal path order.
                var xd = x.Modified ?? DateTimeOffset.MinValue;
                var yd = y.Modified ?? DateTimeOffset.MinValue;
                var byDate = yd.CompareTo(xd);
                return byDate != 0 ? byDate : string.CompareOrdinal(x.RelPath, y.RelPath);
            });

            var title = Loc.T("Sin fecha");
            if (key != 0 && dates.TryGetValue(key, out var date))
            {
                title = grouping == GalleryGrouping.Month
                    ? Format.MonthTitle(date)
                    : date.ToString(culture.DateTimeFormat.LongDatePattern, culture);
                // "abril de 2026" duplica la palabra al traducir.
                if (es && grouping == GalleryGrouping.Month) title = title.Replace(" de ", " ");
            }
            sections.Add(new GallerySection(key, title, bucket));
        }
        return sections;
    }
}
