using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Core.Search;

/// <summary>
/// Duplicados. Dos fotos se consideran casi iguales cuando la distancia
/// entre sus huellas visuales queda por debajo de un umbral configurable
/// por el usuario; para ser exactas además tienen que coincidir casi por
/// completo el hash perceptivo de diferencias (dHash), la relación de
/// aspecto y el color dominante. Por defecto: &lt;= 0,15 exacta y &lt;= 0,4
/// casi igual.
///
/// En lugar de recorrer los n² pares, los candidatos de cada foto se acotan
/// de dos maneras: (1) las fotos tomadas dentro de una ventana de tiempo con
/// una relación de aspecto compatible; (2) las que comparten alguna banda
/// del dHash y están a pocos bits de distancia. Solo se comparan las fotos
/// que aún no se han comprobado.
/// </summary>
public sealed class DuplicateDetector
{
    public const string ExactKey = "dup.exactThreshold", NearKey = "dup.nearThreshold";
    public const double DefaultExact = 0.15, DefaultNear = 0.4;
    /// <summary>
    /// Bits de dHash distintos que admite como mucho un par exacto.
    /// </summary>
    public const int ExactMaxHamming = 6;
    /// <summary>
    /// Diferencia relativa de relación de aspecto que admite como mucho un
    /// par exacto.
    /// </summary>
    public const double ExactAspectTolerance = 0.02;
    /// <summary>
    /// Distancia de color dominante que admite como mucho un par exacto.
    /// </summary>
    public const float ExactMaxColorDistance = 6f;
    /// <summary>
    /// Distancia visual máxima para guardar un par; por encima se descarta.
    /// </summary>
    public const float StoredLimit = 0.8f;
    /// <summary>Segundos máximos entre las dos capturas para ser candidatas por fecha.</summary>
    public const double TimeWindow = 120;
    /// <summary>Por encima de este cociente de aspecto ya no son compatibles como casi idénticas.</summary>
    public const double NearAspectRatio = 1.7;
    /// <summary>
    /// El filtro por bandas solo se usa con hashes que tengan entre este
    /// número de bits a uno y 60: los hashes casi vacíos o casi llenos
    /// (fondos planos) compartirían banda con demasiadas fotos.
    /// </summary>
    public const int MinHashBits = 4;

    /// <summary>
    /// Tope de candidatos por hash que pasan a comparar visualmente por cada
    /// foto (los que estén más cerca del dHash); también es el tamaño de cada
    /// tanda de fotos nuevas. El tope evita cuelgues con lotes patológicos.
    /// </summary>
    public const int MaxHashCandidates = 200;

    public static DuplicateDetector Shared { get; } = new();

    private readonly ContentIndexStore _store = ContentIndexStore.Shared;
    private readonly object _gate = new();
    private Task? _running;

    /// <summary>Los umbrales efectivos leídos de los ajustes (exacta, casi igual).</summary>
    public static (float Exact, float Near) Thresholds
    {
        get
        {
            var exact = AppSettings.GetDouble(ExactKey) ?? DefaultExact;
            var near = AppSettings.GetDouble(NearKey) ?? DefaultNear;
            // Near is raised to at least Exact, so a setting of near 0.1 with exact 0.15 yields
            // (0.15, 0.15) and the near level never holds fewer pairs than the exact one.
            return ((float)exact, (float)Math.Max(near, exact));
        }
    }

    /// <summary>
    /// Compara las fotos aún no comprobadas y guarda los pares encontrados,
    /// con una sola ejecución a la vez.
    /// </summary>
    public async Task UpdateAsync(CancellationToken ct = default)
    {
        var mine = false;
        Task task;
        // The check and the start happen under the same lock, so a second caller awaits the
        // running task instead of starting another pass; only the caller that started it clears
        // _running.
        lock (_gate) { if (_running != null) task = _running; else { task = _running = Task.Run(() => PerformUpdateAsync(ct)); mine = true; } }
        try { await task.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception e) { SearchLog.Info("❌ [Dup] " + e.Message); }
        finally { if (mine) lock (_gate) _running = null; }
    }

    private async Task PerformUpdateAsync(CancellationToken ct)
    {
        var rows = await _store.DupRowsAsync().ConfigureAwait(false);
        var unchecked_ = Enumerable.Range(0, rows.Count).Where(i => !rows[i].Checked).ToList();
        if (unchecked_.Count == 0) return;

        var start = Stopwatch.StartNew();
        // Los índices de las fotos ordenados por fecha, con sus fechas en un
        // arreglo aparte para la búsqueda binaria de la ventana de tiempo.
        var byDate = Enumerable.Range(0, rows.Count).OrderBy(i => rows[i].Date).ToArray();
        var dates = byDate.Select(i => rows[i].Date).ToArray();

        // Filtro de candidatos por bandas: el dHash de 64 bits se divide en 8
        // bandas de 8 bits. Si dos hashes difieren en 7 bits o menos, al
        // menos una de las bandas coincide entera, así que agrupar por banda
        // encuentra todos los pares que podrían ser exactos.
        var bands = new Dictionary<byte, List<int>>[8];
        for (var b = 0; b < 8; b++) bands[b] = [];
        for (var i = 0; i < rows.Count; i++)
        {
            var popHash = BitOperations.PopCount(rows[i].DHash);
            // Hashes with fewer than MinHashBits or more than 60 set bits are left out of every
            // band, and Candidates skips the band search for them too, so such photos are reached
            // only through the date window.
            if (popHash < MinHashBits || popHash > 60) continue;
            for (var b = 0; b < 8; b++)
            {
                var key = Byte(rows[i].DHash, b);
                if (!bands[b].TryGetValue(key, out var list)) bands[b][key] = list = [];
                list.Add(i);
            }
        }

        var cache = new Dictionary<string, float[]?>(StringComparer.Ordinal);
        var comparisons = 0;
        var saved = 0;
        for (var from = 0; from < unchecked_.Count; from += MaxHashCandidates)
        {
            if (ct.IsCancellationRequested) return;
            var chunk = unchecked_.GetRange(from, Math.Min(MaxHashCandidates, unchecked_.Count - from));

            // Primero se reúnen los pares candidatos sin repetir...
            var candidatePairs = new List<(int A, int B)>();
            var seen = new HashSet<long>();
            foreach (var u in chunk)
            {
                foreach (var v in Candidates(u, rows, byDate, dates, bands))
                {
                    // The pair key puts the smaller index in the high 32 bits, so (u, v) and (v,
                    // u) give the same key and a pair reached from both of its photos is compared
                    // only once.
                    var key = ((long)Math.Min(u, v) << 32) | (uint)Math.Max(u, v);
                    if (seen.Add(key)) candidatePairs.Add((u, v));
                }
            }

            // ...y solo se cargan las huellas visuales de los que aún no
            // están en memoria.
            if (cache.Count > 4000) cache.Clear();
            var missing = candidatePairs
                .SelectMany(p => new[] { rows[p.A].Path, rows[p.B].Path })
                .Where(p => !cache.ContainsKey(p)).ToHashSet(StringComparer.Ordinal);
            foreach (var (path, print) in await _store.FeaturePrintsAsync(missing).ConfigureAwait(false))
                cache[path] = FeaturePrint.Decode(print);

            var pairs = new List<ContentIndexStore.DupPair>();
            foreach (var (u, v) in candidatePairs)
            {
                var a = rows[u]; var b = rows[v];
                var (printA, printB) = (cache.GetValueOrDefault(a.Path), cache.GetValueOrDefault(b.Path));
                // A photo without a stored feature print cannot be measured, so the pair is
                // dropped without counting as a comparison.
                if (printA is null || printB is null) continue;
                var d = FeaturePrint.Distance(printA, printB);
                comparisons++;
                if (d > StoredLimit) continue;
                // Paths are stored in ordinal order so the same pair is always saved with the same
                // A and B, whichever photo it was found from.
                var aFirst = string.CompareOrdinal(a.Path, b.Path) < 0;
                pairs.Add(new(aFirst ? a.Path : b.Path, aFirst ? b.Path : a.Path, d,
                    BitOperations.PopCount(a.DHash ^ b.DHash), SameAspect(a.Aspect, b.Aspect),
                    ImageMetrics.ColorDistance(a.ColorGrid, b.ColorGrid)));
            }
            saved += pairs.Count;
            // Pairs and the chunk's paths are saved together, so a cancelled run leaves later
            // chunks unchecked for the next pass.
            await _store.SavePairsAsync(pairs, chunk.Select(i => rows[i].Path).ToList()).ConfigureAwait(false);
        }
        SearchLog.Info(string.Format(CultureInfo.InvariantCulture,
            "[Dup] {0} fotos nuevas · {1} comparaciones · {2} pares guardados · {3:0.0} s",
            unchecked_.Count, comparisons, saved, start.Elapsed.TotalSeconds));
    }

    private static HashSet<int> Candidates(int u, List<ContentIndexStore.DupRow> rows, int[] byDate,
                                           double[] dates, Dictionary<byte, List<int>>[] bands)
    {
        // Por fecha con búsqueda binaria.
        var a = rows[u];
        var set = new HashSet<int>();
        int lo = 0, hi = dates.Length;
        // Lower bound search: lo ends at the first date not earlier than Date - TimeWindow, so the
        // loop below walks only the photos within 120 s on either side.
        while (lo < hi) { var m = (lo + hi) / 2; if (dates[m] < a.Date - TimeWindow) lo = m + 1; else hi = m; }
        for (var i = lo; i < dates.Length && dates[i] <= a.Date + TimeWindow; i++)
        {
            var v = byDate[i];
            if (v != u && CompatibleAspect(a.Aspect, rows[v].Aspect)) set.Add(v);
        }

        // Por hash: los que comparten al menos una de las 8 bandas, ordenados
        // por distancia real de hash para quedarse con los mejores si son
        // demasiados.
        var popHash = BitOperations.PopCount(a.DHash);
        if (popHash >= MinHashBits && popHash <= 60)
        {
            var ranked = new List<(int Index, int Distance)>();
            var done = new HashSet<int>();
            for (var b = 0; b < 8; b++)
            {
                if (!bands[b].TryGetValue(Byte(a.DHash, b), out var list)) continue;
                foreach (var v in list)
                {
                    // Photos already found by date are skipped here so they stay in the set even
                    // when the hash list is cut to MaxHashCandidates; done stops a photo that
                    // shares several bands from being ranked twice.
                    if (v == u || set.Contains(v) || !done.Add(v)) continue;
                    var dist = BitOperations.PopCount(a.DHash ^ rows[v].DHash);
                    // The band match only says one byte is equal; the full Hamming distance and
                    // the aspect check decide whether the photo could still be an exact pair.
                    if (dist > ExactMaxHamming || !SameAspect(a.Aspect, rows[v].Aspect)) continue;
                    ranked.Add((v, dist));
                }
            }
            // Only the hash candidates are capped: with a 200 limit, 350 ranked photos keep the
            // 200 with the fewest differing bits. Date candidates are never capped.
            if (ranked.Count > MaxHashCandidates)
            {
                ranked.Sort((x, y) => x.Distance.CompareTo(y.Distance));
                ranked.RemoveRange(MaxHashCandidates, ranked.Count - MaxHashCandidates);
            }
            foreach (var (v, _) in ranked) set.Add(v);
        }
        return set;
    }

    private static byte Byte(ulong hash, int band) => (byte)(hash >> (band * 8));

    public static bool SameAspect(double a, double b)
        => a > 0 && b > 0 && Math.Abs(a - b) / Math.Max(a, b) <= ExactAspectTolerance;

    private static bool CompatibleAspect(double a, double b)
        => a <= 0 || b <= 0 || Math.Max(a, b) / Math.Min(a, b) <= NearAspectRatio;

    /// <summary>
    /// Unión de los pares que cumplen la condición, limitados a las fotos
    /// indicadas. En el nivel exacto cada par tiene que cumplir además las
    /// condiciones de exactitud (hash, misma relación de aspecto y mismo
    /// color dominante).
    /// </summary>
    public async Task<List<Group>> GroupsAsync(Level level, IReadOnlySet<string> alive)
    {
        var t = Thresholds;
        var pairs = (await _store.PairsAsync(level == Level.Exact ? t.Exact : t.Near).ConfigureAwait(false))
            .Where(p => alive.Contains(p.A) && alive.Contains(p.B))
            .Where(p => level == Level.Near || IsExact(p, t.Exact))
            .ToList();

        // Unión por componentes.
        var parent = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var p in pairs)
        {
            parent.TryAdd(p.A, p.A); parent.TryAdd(p.B, p.B);
            var (ra, rb) = (Find(p.A), Find(p.B));
            // The root with the ordinally smaller path becomes the parent, so each group's Id is
            // its smallest path whatever order the pairs arrive in.
            if (ra != rb) { var keep = string.CompareOrdinal(ra, rb) < 0; parent[keep ? rb : ra] = keep ? ra : rb; }
        }
        var buckets = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var p in parent.Keys.ToList())
        {
            var root = Find(p);
            if (!buckets.TryGetValue(root, out var list)) buckets[root] = list = [];
            list.Add(p);
        }
        string Find(string x)
        {
            var r = x;
            while (parent.TryGetValue(r, out var up) && up != r) r = up;
            // Second pass compresses the path: every node walked on the way points straight at the
            // root, which keeps later lookups short.
            while (parent.TryGetValue(x, out var up) && up != r) { parent[x] = r; x = up; }
            return r;
        }
        var maxDistance = new Dictionary<string, float>(StringComparer.Ordinal);
        foreach (var p in pairs)
        {
            var root = Find(p.A);
            // GetValueOrDefault starts at 0, so MaxDistance is the largest pair distance inside
            // the component.
            maxDistance[root] = Math.Max(maxDistance.GetValueOrDefault(root), p.Distance);
        }
        return buckets
            .Where(m => m.Value.Count > 1)
            .Select(m => new Group(m.Key, m.Value.OrderBy(x => x, StringComparer.Ordinal).ToList(),
                                   maxDistance.GetValueOrDefault(m.Key)))
            .ToList();
    }

    /// <summary>Un par es exacto cuando casa por todos los lados a la vez.</summary>
    public static bool IsExact(ContentIndexStore.DupPair p, float threshold)
        => p.Distance <= threshold && p.Hamming <= ExactMaxHamming
           && p.SameAspect && SameColors(p);

    /// <summary>Sin distancia de color medida, el color no descarta el par.</summary>
    public static bool SameColors(ContentIndexStore.DupPair p)
        => (p.ColorDistance ?? 0f) <= ExactMaxColorDistance;

    /// <summary>
    /// Muestra para el panel de calibración: pares ya medidos repartidos por
    /// todo el rango de distancia, con varios ejemplos al azar por franja.
    /// </summary>
    public async Task<List<ContentIndexStore.DupPair>> SamplePairsAsync(IReadOnlySet<string> alive, int perBin = 3)
        => (await _store.PairsAsync(StoredLimit).ConfigureAwait(false))
            .Where(p => alive.Contains(p.A) && alive.Contains(p.B))
            .GroupBy(p => (int)(p.Distance / 0.04f))
            .OrderBy(g => g.Key)
            .SelectMany(g => g.OrderBy(_ => Random.Shared.Next()).Take(perBin))
            .OrderBy(p => p.Distance)
            .ToList();

    public Task<int> PendingCountAsync() => _store.PendingDupCountAsync();


    public enum Level { Exact, Near }


    /// <summary>
    /// Un conjunto de duplicados. Se calcula de forma efímera justo al
    /// entrar.
    /// </summary>
    public sealed record Group(string Id, IReadOnlyList<string> Paths, float MaxDistance);
}

/// <summary>
/// Una foto de un grupo: el archivo remoto y lo ya sabido.
/// </summary>
public sealed record DuplicateMember(CaldeTo.Core.WebDav.DavItem Item, ContentIndexStore.DupInfo? Info,
                                     ContentIndexStore.OriginalInfo? Original)
{
    public string Id => Item.RelPath;
    public string Path => Item.RelPath;
    /// <summary>
    /// The file's modification time comes first; the capture date is used only when the remote item
    /// has none.
    /// </summary>
    public DateTimeOffset Date => Item.Modified ?? Info?.CaptureDate ?? ContentIndexStore.DistantPast;
    public string Folder => CaldeTo.Core.WebDav.DavPath.ParentOf(Item.RelPath);

    /// <summary>Resolución pura, sin mirar la orientación (son la misma foto).</summary>
    public long? Pixels => Original?.Width is > 0 and var w && Original.Height is > 0 and var h ? (long)w * h : null;

    /// <summary>
    /// Bytes por píxel. Un archivo más pesado con la misma resolución ha
    /// sufrido menos compresión; el HEIC comprime mejor, así que su valor se
    /// multiplica por 1,8 para compararlo con JPEG.
    /// </summary>
    public double? BytesPerPixel
    {
        get
        {
            if (Original?.FileSize is null || Pixels is not > 0) return null;
            var heic = Original.FileType?.Contains("heic") == true || Original.FileType?.Contains("heif") == true;
            // Example: a 3 000 000 byte HEIC at 12 000 000 pixels gives 0.25 × 1.8 = 0.45 bytes
            // per pixel, compared against JPEG values directly.
            return (double)Original.FileSize.Value / Pixels.Value * (heic ? 1.8 : 1.0);
        }
    }
}

public static class KeepReasonText
{
    public static string Title(this KeepReason r) => r switch
    {
        KeepReason.Resolution     => Localization.Loc.T("Mayor resolución"),
        KeepReason.Sharpness      => Localization.Loc.T("Más nítida"),
        KeepReason.LessCompressed => Localization.Loc.T("Menos comprimida"),
        KeepReason.CameraData     => Localization.Loc.T("Con datos de la cámara"),
        _                         => Localization.Loc.T("La original"),
    };
}
