using CaldeTo.Core.Localization;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Search;

// Busca curada sobre la biblioteca ya listada: nombre + visión on-device + texto
// del OCR. Sin IA remota: todo sale del catálogo local + los índices existentes.
public static class PhotoSearch
{
    // Por debajo de esto la etiqueta "probablemente X" es ruido.
    public const float MinConfidence = 0.40f;

    // Prioridad de la causa (la que se muestra y ordena): nombre > etiqueta > texto.
    public abstract record Reason
    {
        public sealed record Name : Reason;
        public sealed record Label(string Term, string Identifier, float Confidence) : Reason;
        public sealed record Text(string Snippet) : Reason;
    }

    public sealed record Hit(DavItem Item, Reason Reason)
    {
        public string Id => Item.RelPath;
    }

    /// <summary>
    /// Results are unique by RelPath and ordered by tier: every name match, then label matches,
    /// then text matches, cut to limit at the end. An empty or whitespace query returns an empty
    /// list before any index is read.
    /// </summary>
    public static async Task<List<Hit>> SearchAsync(string query, IReadOnlyList<DavItem> library, int limit = 60)
    {
        var q = query.Trim();
        if (q.Length == 0) return [];

        var byPath = new Dictionary<string, DavItem>(StringComparer.Ordinal);
        // TryAdd keeps the first item when the library repeats a RelPath; the later duplicate is
        // ignored.
        foreach (var d in library) byPath.TryAdd(d.RelPath, d);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var hits = new List<Hit>();
        void Add(string path, Reason reason)
        {
            // Index hits for paths not in this listing are dropped, so results only ever point at
            // items the caller passed in.
            if (!byPath.TryGetValue(path, out var item)) return;  // no está listada aquí
            // Earlier tiers run first, so a path keeps its first, highest-priority reason and
            // later matches never replace it.
            if (!seen.Add(path)) return;                           // ya encontrada por prioridad
            hits.Add(new Hit(item, reason));
        }

        // 1. Nombre de archivo.
        foreach (var d in library)
            if (d.Name.LocalizedStandardContains(q)) Add(d.RelPath, new Reason.Name());

        var store = ContentIndexStore.Shared;

        // 2. Qué contiene (visión): identificadores que encajan con la consulta,
        // la confianza más alta primero y, a igualdad, la foto más reciente.
        var labels = await store.DistinctLabelsAsync();
        var matches = LabelVocabulary.Identifiers(q, labels);
        if (matches.Count > 0)
        {
            var best = new Dictionary<string, LabelHit>(StringComparer.Ordinal);
            // Several identifiers can match the same photo; only the strongest per path is kept,
            // so one photo ranks once by its best label.
            foreach (var h in await store.LabelHitsAsync(matches.Keys.ToHashSet(StringComparer.Ordinal), MinConfidence))
                if ((best.TryGetValue(h.Path, out var e) ? e.Confidence : -1f) < h.Confidence)
                    best[h.Path] = h;

            var ranked = best.Values.ToList();
            // Order: confidence descending, then Modified newest first, then ordinal path so equal
            // entries always sort the same way.
            ranked.Sort((x, y) =>
                x.Confidence != y.Confidence ? y.Confidence.CompareTo(x.Confidence)
                : CapturedAt(y) != CapturedAt(x) ? CapturedAt(y).CompareTo(CapturedAt(x))
                : string.CompareOrdinal(x.Path, y.Path));
            foreach (var h in ranked)
                Add(h.Path, new Reason.Label(matches.GetValueOrDefault(h.Label) ?? h.Label, h.Label, h.Confidence));
        }

        // 3. Texto dentro de la foto (OCR: carteles, recibos, pizarras, capturas).
        foreach (var m in await store.TextHitsAsync(q, 200))
            Add(m.Path, new Reason.Text(m.Snippet));

        return hits.Take(limit).ToList();

        // Items without Modified sort as MinValue, that is after every dated photo with the same
        // confidence.
        DateTimeOffset CapturedAt(LabelHit h) =>
            byPath.TryGetValue(h.Path, out var it) && it.Modified is { } m ? m : DateTimeOffset.MinValue;
    }
}
