/*
 * Builds an in-memory snapshot of per-photo content facts and label hits, keyed by relative path,
 * so the album predicates below answer from memory alone. LoadAsync fills Facts first, then issues
 * one label query whose hits are sorted into screenshot paths, document paths and per-category
 * confidence maps. Any exception is logged and yields an empty index. AlbumResolver reads Beauty
 * for highlights and covers, and the other predicates for smart albums.
 */
using CaldeTo.Core.Search;

namespace CaldeTo.Views.Albums;

/// <summary>
/// Content facts for the album engine. Materialized once in memory: the engine
/// then resolves every "is it a screenshot / document" question without touching
/// SQLite again.
/// </summary>
internal sealed class AlbumIndex
{
    public static readonly AlbumIndex Empty = new();

    /// <summary>
    /// Highlights keeps photos whose Beauty is at least this value, best first, and at most
    /// HighlightLimit of them.
    /// </summary>
    public const float HighlightThreshold = 0.25f;
    public const int HighlightLimit = 120;

    public Dictionary<string, PhotoFacts> Facts { get; private set; } = new();
    public Dictionary<ContentCategory, Dictionary<string, float>> Categories { get; } = new();
    public HashSet<string> ScreenshotLabels { get; } = new(StringComparer.Ordinal);
    public HashSet<string> DocumentLabels { get; } = new(StringComparer.Ordinal);

    public bool IsEmpty => Facts.Count == 0;

    public static bool AnalysisAvailable => ContentAlbums.Source is not null && ContentAnalysisStatus.Shared.IsAvailable;

    /// <summary>Loads everything the albums need in two queries, off the caller.</summary>
    public static async Task<AlbumIndex> LoadAsync()
    {
        var index = new AlbumIndex();
        // Without analysis the caller gets an empty index, so every predicate returns false and
        // Beauty returns null.
        if (!AnalysisAvailable || ContentAlbums.Source is not { } source) return index;

        try
        {
            index.Facts = await source.FactsAsync().ConfigureAwait(false);
            // With no facts the label query is skipped entirely.
            if (index.Facts.Count == 0) return index;

            // One pass: screenshot, document and category labels come from a single query.
            var interest = ContentCategories.AllIdentifiers.ToHashSet(StringComparer.Ordinal);
            // A "screenshot" hit goes to ScreenshotLabels; the other three labels all go to
            // DocumentLabels.
            var extra = new HashSet<string>(StringComparer.Ordinal) { "screenshot", "document", "receipt", "handwriting" };
            interest.UnionWith(extra);

            foreach (var hit in await source.LabelHitsAsync(interest, ContentCategories.MinConfidence).ConfigureAwait(false))
            {
                if (hit.Label == "screenshot") index.ScreenshotLabels.Add(hit.Path);
                else if (extra.Contains(hit.Label)) index.DocumentLabels.Add(hit.Path);
                else if (ContentCategories.Category(hit.Label) is { } category)
                {
                    if (!index.Categories.TryGetValue(category, out var members))
                        index.Categories[category] = members = new Dictionary<string, float>();
                    // Several labels can map to one category, so the highest confidence is kept; a
                    // new path starts from 0, e.g. hits at 0.4 then 0.7 store 0.7.
                    members[hit.Path] = Math.Max(members.GetValueOrDefault(hit.Path), hit.Confidence);
                }
            }
        }
        catch (Exception ex)
        {
            Core.Infrastructure.Log.Write("Albums", "índice de contenido no disponible: " + ex.Message);
            // A fresh index is returned so half-filled collections from the failed load are
            // discarded.
            return new AlbumIndex();
        }

        return index;
    }

    public bool IsScreenshot(Core.WebDav.DavItem item) =>
        ScreenshotLabels.Contains(item.RelPath) ||
        (item.RelPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) &&
         Facts.TryGetValue(item.RelPath, out var f) && f.IsUtility);

    public bool IsDocument(Core.WebDav.DavItem item)
    {
        // A screenshot label or fact overrides a document label.
        if (DocumentLabels.Contains(item.RelPath)) return !IsScreenshot(item);
        return Facts.TryGetValue(item.RelPath, out var f) && f.HasText && f.IsUtility && !IsScreenshot(item);
    }

    public bool IsPanorama(Core.WebDav.DavItem item)
    {
        if (!Facts.TryGetValue(item.RelPath, out var f) || f.Aspect <= 0) return false;
        // A non-positive aspect is treated as unknown; otherwise 2.1:1 or wider counts, in either
        // orientation, e.g. 4000×1500 gives 2.67 and 1500×4000 gives 0.375, below 1/2.1 ≈ 0.476.
        return f.Aspect >= 2.1 || f.Aspect <= 1 / 2.1;
    }

    public bool HasPeople(Core.WebDav.DavItem item) => Facts.TryGetValue(item.RelPath, out var f) && f.HasPeople;

    /// <summary>Aesthetics score for a photo, or <see langword="null"/> when unscored.</summary>
    public float? Beauty(Core.WebDav.DavItem item) =>
        Facts.TryGetValue(item.RelPath, out var f) && !f.IsUtility ? f.Aesthetics : null;
}
