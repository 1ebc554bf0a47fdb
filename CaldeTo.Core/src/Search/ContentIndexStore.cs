using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace CaldeTo.Core.Search;

/// <summary>
/// The content index catalogue. There is one table per resource: <c>photos</c>,
/// <c>labels</c>, <c>ocr</c> and <c>dup_pairs</c>. Every filter uses SQL's
/// query planner rather than being re-implemented.
///
/// WAL lets a reader and one writer share the file, so several processes can
/// use the store at the same time.
///
/// The feature print is a BLOB column on <c>photos</c>, and detected faces
/// are a JSON column. A partially analysed photo is one whose
/// analysis-version column is behind the current constant, which is what
/// makes a run resumable.
///
/// This class is storage only. A single instance owns the connection, and
/// every operation runs on a background thread behind one gate.
/// </summary>
public sealed class ContentIndexStore : IContentAlbumSource
{
    public static ContentIndexStore Shared { get; } = new();
    public static readonly DateTimeOffset DistantPast = DateTimeOffset.MinValue;

    private SqliteConnection? _db;
    private bool _opened;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private ContentIndexStore()
    {
    }

    private SqliteConnection? Open()
    {
        // Open is attempted only once per instance. After a failed open, _db stays null and every
        // later call returns null, so each operation yields its fallback instead of retrying.
        if (_opened)
        {
            return _db;
        }

        // This is set before the attempt, so an exception below cannot cause a second open on the
        // next call.
        _opened = true;
        var path = Path.Combine(SearchStorage.Directory, "content_index.sqlite");

        // One logical connection, one statement at a time, with no pooling.
        try
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
            }.ToString());
            connection.Open();
            _db = connection;
        }
        catch (Exception firstTry)
        {
            SearchLog.Info($"❌ [Index] No se pudo abrir {path}: {firstTry.Message}");
            return null;
        }

        try
        {
            // _db was assigned in the try above, because the catch returns. The schema is created
            // with IF NOT EXISTS, so it runs on every first open without touching existing data.
            using var pragma = _db.CreateCommand();
            // WAL lets concurrent reads and one writer share the file.
            pragma.CommandText =
                "PRAGMA journal_mode = WAL;" +
                "CREATE TABLE IF NOT EXISTS photos (" +
                    "path TEXT PRIMARY KEY, " +
                    "local_id TEXT, " +
                    "capture_date REAL, " +
                    // The revision of the analysis this row was saved with.
                    // A row behind the current constant is analysed again.
                    "version INTEGER NOT NULL, " +
                    "text_done INTEGER NOT NULL DEFAULT 0, " +
                    "width INTEGER, " +
                    "height INTEGER, " +
                    "aspect REAL, " +
                    // Every face found, not only the largest one. Each face is
                    // stored as normalised x/y/width/height in a JSON array in
                    // face_boxes.
                    "faces INTEGER NOT NULL DEFAULT 0, " +
                    "face_boxes TEXT, " +
                    "humans INTEGER NOT NULL DEFAULT 0, " +
                    "has_text INTEGER NOT NULL DEFAULT 0, " +
                    // NULL, not 0, when the assessment did not run.
                    "aesthetics REAL, " +
                    "utility INTEGER NOT NULL DEFAULT 0, " +
                    "sharpness REAL, " +
                    "dhash INTEGER, " +
                    "featureprint BLOB, " +
                    "indexed_at REAL" +
                ");" +
                "CREATE INDEX IF NOT EXISTS idx_photos_date ON photos(capture_date);" +
                "CREATE TABLE IF NOT EXISTS labels (" +
                    "path TEXT NOT NULL, " +
                    "label TEXT NOT NULL, " +
                    "confidence REAL NOT NULL, " +
                    "PRIMARY KEY (path, label)" +
                ");" +
                "CREATE INDEX IF NOT EXISTS idx_labels_label ON labels(label, confidence DESC);" +
                // unicode61 with diacritic removal, so an accented word still
                // matches its plain spelling. The snippet function is built
                // into SQLite.
                "CREATE VIRTUAL TABLE IF NOT EXISTS ocr USING fts5(" +
                    "path UNINDEXED, text, tokenize = 'unicode61 remove_diacritics 2');" +
                // Computed once per pair, not per query. A changed threshold
                // then costs a filter, not a rescan.
                "CREATE TABLE IF NOT EXISTS dup_pairs (" +
                    "a TEXT NOT NULL, b TEXT NOT NULL, distance REAL NOT NULL, " +
                    "hamming INTEGER NOT NULL, same_aspect INTEGER NOT NULL, " +
                    "PRIMARY KEY (a, b)" +
                ");" +
                "CREATE INDEX IF NOT EXISTS idx_dup_pairs_b ON dup_pairs(b);" +
                "CREATE INDEX IF NOT EXISTS idx_dup_pairs_distance ON dup_pairs(distance);";
            pragma.ExecuteNonQuery();
        }
        catch (Exception createTables)
        {
            SearchLog.Info($"❌ [Index] Esquema: {createTables.Message}");
        }

        // This runs even when the schema batch failed, so a store whose tables already exist still
        // gets its newer columns.
        AddMissingColumns(_db);
        return _db;
    }

    /// <summary>Adds the columns the schema has grown since a store was
    /// first created, without discarding what the store already holds.
    ///
    /// A plain probe of each new column is the whole rule, and it converges.
    /// A missing column is added, and an existing one is left untouched, so
    /// every later open finds nothing to do. A table created from scratch
    /// already has the columns, so the probe does nothing on a fresh store.
    /// </summary>
    private static void AddMissingColumns(SqliteConnection db)
    {
        AddMissingColumns(db, "photos", new[]
        {
            "dup_checked INTEGER NOT NULL DEFAULT 0",
            "orig_width INTEGER",
            "orig_height INTEGER",
            "file_size INTEGER",
            "file_type TEXT",
            "camera TEXT",
            // 0 until the metadata read has passed over the photo.
            "meta_done INTEGER NOT NULL DEFAULT 0",
            // The colour sketch behind the colour term of duplicate linking.
            // NULL where no colour sketch has been read.
            "color_grid BLOB",
        });
        AddMissingColumns(db, "dup_pairs", new[] { "color_distance REAL" });
    }

    /// <summary>Adds the named columns to <paramref name="table"/> where
    /// they are absent. Each entry is "name type constraints", so a NOT NULL
    /// column can carry its default.</summary>
    private static void AddMissingColumns(SqliteConnection db, string table, string[] added)
    {
        var existing = new HashSet<string>(StringComparer.Ordinal);
        // Column 1 of table_info is the column name.
        Query(db, $"PRAGMA table_info({table})", Array.Empty<object?>(),
            r => existing.Add(r.GetString(1)));

        foreach (var column in added)
        {
            // The first space-separated word of the definition is the column name. "meta_done
            // INTEGER NOT NULL DEFAULT 0" gives "meta_done".
            var name = column.Split(' ')[0];
            if (existing.Contains(name))
            {
                continue;
            }

            try
            {
                using var cmd = db.CreateCommand();
                // The table and column text cannot be bound as parameters, so they are
                // interpolated. Both come only from the constant lists above.
                cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column}";
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                SearchLog.Info($"❌ [Index] Migración: {e.Message}");
            }
        }
    }

    // =============================================================
    // Helpers
    // =============================================================

    /// <summary>Every operation funnels through here. Operations run one at
    /// a time behind the gate, on a background thread.</summary>
    private async Task<T> RunAsync<T>(Func<SqliteConnection, T> work, T fallback)
    {
        // The gate serialises all work on the single non-pooled connection. Two operations must
        // never interleave their statements or their BEGIN/COMMIT pairs.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Task.Run keeps the synchronous SQLite calls off the caller's thread. The gate is
            // held until the work returns, so it is released only after the whole operation.
            return await Task.Run(() =>
            {
                var db = Open();
                if (db is null)
                {
                    return fallback;
                }

                try
                {
                    // Exec and Query catch and log their own errors, so this catch only sees
                    // failures outside them, such as in row callbacks that run outside Query.
                    return work(db);
                }
                catch (Exception e)
                {
                    SearchLog.Info($"❌ [Index] {e.Message}");
                    return fallback;
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private Task RunAsync(Action<SqliteConnection> work) =>
        RunAsync(db =>
        {
            work(db);
            return true;
        }, false);

    // =============================================================
    // State, identity and existence
    // =============================================================

    public sealed record Label(string Identifier, float Confidence);

    /// <summary>A detected face, as a rectangle normalised to the frame.</summary>
    public readonly record struct FaceBox(double X, double Y, double Width, double Height);

    /// <summary>One photo's analysis result, as written by <see cref="UpsertAsync"/>.</summary>
    public sealed class Record
    {
        public required string Path { get; init; }
        public string? LocalIdentifier { get; init; }
        public DateTimeOffset CaptureDate { get; init; }
        public int AnalysisVersion { get; init; }
        public bool TextDone { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
        public int HumanCount { get; init; }
        public string? Text { get; init; }
        public byte[]? FeaturePrint { get; init; }
        public float? AestheticsScore { get; init; }
        public bool IsUtility { get; init; }
        public double Sharpness { get; init; }
        public ulong DHash { get; init; }
        public byte[]? ColorGrid { get; init; }
        public IReadOnlyList<Label> Labels { get; init; } = Array.Empty<Label>();
        public IReadOnlyList<FaceBox> FaceBoxes { get; init; } = Array.Empty<FaceBox>();
    }

    public readonly record struct State(int Version, bool TextDone, double CaptureDate);

    public async Task<Dictionary<string, State>> StatesAsync() =>
        await RunAsync(db =>
        {
            var output = new Dictionary<string, State>(StringComparer.Ordinal);
            Query(db, "SELECT path, version, text_done, capture_date FROM photos", Array.Empty<object?>(),
                r => output[Text(r, 0)] = new State((int)Int(r, 1), Int(r, 2) == 1, Real(r, 3)));
            return output;
        }, new Dictionary<string, State>()).ConfigureAwait(false);

    /// <summary>The per-photo facts the album filters read: aesthetics,
    /// utility, people, text and aspect.</summary>
    public Task<Dictionary<string, PhotoFacts>> FactsAsync() =>
        RunAsync(db =>
        {
            var output = new Dictionary<string, PhotoFacts>(StringComparer.Ordinal);
            Query(db, "SELECT path, aesthetics, utility, faces, humans, has_text, aspect FROM photos",
                Array.Empty<object?>(),
                r => output[Text(r, 0)] = new PhotoFacts(
                    r.IsDBNull(1) ? null : (float)r.GetDouble(1),
                    Int(r, 2) == 1L, Int(r, 3) > 0L || Int(r, 4) > 0L, Int(r, 5) == 1L, Real(r, 6)));
            return output;
        }, new Dictionary<string, PhotoFacts>());

    /// <summary>Every label row for the given identifiers at or above
    /// <paramref name="minConfidence"/>.</summary>
    public Task<List<LabelHit>> LabelHitsAsync(IReadOnlySet<string> identifiers, float minConfidence)
    {
        if (identifiers.Count == 0)
        {
            return Task.FromResult(new List<LabelHit>());
        }

        var ids = identifiers.ToArray();
        // Parameter $1 is taken by minConfidence, so the label placeholders start at $2. Three
        // identifiers give "$2,$3,$4", matching args[1..3].
        var placeholders = string.Join(",", ids.Select((_, i) => "$" + (i + 2)));
        var args = new object?[ids.Length + 1];
        args[0] = (double)minConfidence;
        for (var i = 0; i < ids.Length; i++)
        {
            args[i + 1] = ids[i];
        }

        return RunAsync(db =>
        {
            var output = new List<LabelHit>();
            Query(db, "SELECT label, path, confidence FROM labels WHERE confidence >= $1 AND label IN (" +
                      placeholders + ")", args,
                r => output.Add(new LabelHit(Text(r, 0), Text(r, 1), (float)Real(r, 2))));
            return output;
        }, new List<LabelHit>());
    }

    /// <summary>How many photos the store holds.</summary>
    public async Task<int> CountAsync() =>
        await RunAsync(db =>
        {
            var count = 0;
            Query(db, "SELECT COUNT(*) FROM photos", Array.Empty<object?>(),
                r => count = (int)Int(r, 0));
            return count;
        }, 0).ConfigureAwait(false);

    /// <summary>Writes one photo's analysis result. The whole row, its labels
    /// and its text are replaced, and its duplicate pairs are dropped.</summary>
    public Task UpsertAsync(Record r) => RunAsync(db =>
    {
        // The row, its labels, its text and its pairs change in one transaction.
        Exec(db, "BEGIN");
        Exec(db, "INSERT OR REPLACE INTO photos " +
            "(path, local_id, capture_date, version, text_done, width, height, aspect, faces, face_boxes, " +
            " humans, has_text, aesthetics, utility, sharpness, dhash, featureprint, indexed_at, color_grid) " +
            "VALUES ($1,$2,$3,$4,$5,$6,$7,$8,$9,$10,$11,$12,$13,$14,$15,$16,$17,$18,$19)",
            r.Path, r.LocalIdentifier, Unix(r.CaptureDate), (long)r.AnalysisVersion,
            r.TextDone ? 1L : 0L, (long)r.Width, (long)r.Height,
            r.Height > 0 ? (double)r.Width / r.Height : 0.0,
            // Every detected face, not just the largest one.
            (long)r.FaceBoxes.Count, EncodeBoxes(r.FaceBoxes),
            (long)r.HumanCount, string.IsNullOrEmpty(r.Text) ? 0L : 1L,
            r.AestheticsScore is { } a ? (double)a : null,
            r.IsUtility ? 1L : 0L, r.Sharpness, (long)r.DHash, r.FeaturePrint,
            Unix(DateTimeOffset.UtcNow), r.ColorGrid);

        // A re-analysis re-decides which pairs the new feature print and
        // hash form. This photo's pairs are dropped before the next linking
        // pass recomputes whatever is still near.
        Exec(db, "DELETE FROM dup_pairs WHERE a = $1 OR b = $2", r.Path, r.Path);

        Exec(db, "DELETE FROM labels WHERE path = $1", r.Path);
        foreach (var label in r.Labels)
        {
            Exec(db, "INSERT OR REPLACE INTO labels (path, label, confidence) VALUES ($1,$2,$3)",
                r.Path, label.Identifier, (double)label.Confidence);
        }

        ReplaceText(db, r.Path, r.Text);
        // Exec logs and swallows errors, so a failed statement inside the transaction does not
        // stop COMMIT from running.
        Exec(db, "COMMIT");
    });

    /// <summary>Removes the given photos from every table.</summary>
    public Task DeleteAsync(IReadOnlyCollection<string> paths)
    {
        if (paths.Count == 0)
        {
            return Task.CompletedTask;
        }

        return RunAsync(db =>
        {
            Exec(db, "BEGIN");
            foreach (var path in paths)
            {
                Exec(db, "DELETE FROM photos WHERE path = $1", path);
                Exec(db, "DELETE FROM labels WHERE path = $1", path);
                Exec(db, "DELETE FROM ocr WHERE path = $1", path);
                // Pairs are removed whether the path sits in column a or b, since a pair is stored
                // once in either order.
                Exec(db, "DELETE FROM dup_pairs WHERE a = $1 OR b = $2", path, path);
            }
            Exec(db, "COMMIT");
        });
    }

    public async Task<Dictionary<string, List<Label>>> LabelsAsync(IReadOnlyCollection<string> paths) =>
        await RunAsync(db =>
        {
            var output = new Dictionary<string, List<Label>>(StringComparer.Ordinal);
            foreach (var path in paths)
            {
                // This is one query per path, each ordered by confidence. A path with no labels is
                // absent from the result rather than mapped to an empty list.
                Query(db, "SELECT label, confidence FROM labels WHERE path = $1 ORDER BY confidence DESC",
                    new object?[] { path },
                    r =>
                    {
                        if (!output.TryGetValue(path, out var labels))
                        {
                            output[path] = labels = new List<Label>();
                        }
                        labels.Add(new Label(Text(r, 0), (float)Real(r, 1)));
                    });
            }
            return output;
        }, new Dictionary<string, List<Label>>()).ConfigureAwait(false);

    /// <summary>Sample recognised text from a handful of photos, for inspecting
    /// the OCR that ran. <c>Path</c> is the same key that search carries.</summary>
    public async Task<List<(string Path, string Text)>> TextSampleAsync(int limit = 30) =>
        await RunAsync(db =>
        {
            var rows = new List<(string Path, string Text)>();
            Query(db, "SELECT path, text FROM ocr LIMIT $1", new object?[] { (long)limit },
                r => rows.Add((Text(r, 0), Text(r, 1))));
            return rows;
        }, new List<(string Path, string Text)>()).ConfigureAwait(false);

    public async Task<Stats> StatsAsync() =>
        await RunAsync(db =>
        {
            var stats = new Stats();
            // COUNT(featureprint) counts non-NULL blobs, and COUNT(DISTINCT ...) shows how many
            // prints are byte-identical. SUM(has_text) is NULL on an empty table, and Int reads
            // that as 0.
            Query(db, "SELECT COUNT(*), COUNT(featureprint), COUNT(DISTINCT featureprint)," +
                " SUM(has_text), SUM(CASE WHEN faces > 0 THEN 1 ELSE 0 END) FROM photos", Array.Empty<object?>(),
                r =>
                {
                    stats.Photos = (int)Int(r, 0);
                    stats.WithFeaturePrint = (int)Int(r, 1);
                    stats.DistinctFeaturePrints = (int)Int(r, 2);
                    stats.WithText = (int)Int(r, 3);
                    stats.WithFaces = (int)Int(r, 4);
                });
            Query(db, "SELECT COUNT(*) FROM dup_pairs", Array.Empty<object?>(), r => stats.Pairs = (int)Int(r, 0));

            Query(db, "SELECT label, COUNT(*) AS n, AVG(confidence) FROM labels GROUP BY label ORDER BY n DESC LIMIT 25",
                Array.Empty<object?>(),
                r => stats.TopLabels.Add((Text(r, 0), (int)Int(r, 1), Real(r, 2))));
            return stats;
        }, new Stats()).ConfigureAwait(false);

    /// <summary>Drops the rows and keeps the file, so every photo is
    /// analysed again.</summary>
    public Task ResetAsync() => RunAsync(db =>
    {
        // ResetAsync runs all four deletes in one command text.
        Exec(db, "DELETE FROM photos; DELETE FROM labels; DELETE FROM ocr; DELETE FROM dup_pairs;");
        // The file does not shrink on its own.
        Exec(db, "VACUUM");
    });

    // =============================================================
    // Duplicates
    // =============================================================

    public sealed record DupRow(string Path, double Date, double Aspect, ulong DHash, bool Checked,
        byte[]? ColorGrid);

    public async Task<List<DupRow>> DupRowsAsync() =>
        await RunAsync(db =>
        {
            var rows = new List<DupRow>();
            // Only photos whose text pass is done and that carry a feature print take part in
            // duplicate linking. PendingDupCountAsync uses the same filter.
            Query(db, "SELECT path, capture_date, aspect, dhash, dup_checked, color_grid FROM photos" +
                " WHERE text_done = 1 AND featureprint IS NOT NULL",
                Array.Empty<object?>(),
                r => rows.Add(new DupRow(Text(r, 0), Real(r, 1), Real(r, 2), (ulong)Int(r, 3), Int(r, 4) == 1L,
                    Blob(r, 5))));
            return rows;
        }, new List<DupRow>());

    /// <summary>The feature print blobs for one candidate group. They are
    /// loaded on demand rather than held in memory for the whole
    /// catalogue.</summary>
    public async Task<Dictionary<string, byte[]>> FeaturePrintsAsync(IReadOnlyCollection<string> paths) =>
        await RunAsync(db =>
        {
            var output = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // One prepared statement, rebound for each path.
            using var command = db.CreateCommand();
            command.CommandText = "SELECT featureprint FROM photos WHERE path = $1";
            var parameter = command.Parameters.Add("$1", SqliteType.Text);
            // The statement is prepared once, and only the parameter value changes per path. Paths
            // with no row or a NULL print are left out of the result.
            command.Prepare();
            foreach (var path in paths)
            {
                parameter.Value = path;
                using var r = command.ExecuteReader();
                if (r.Read() && Blob(r, 0) is { } bytes)
                {
                    output[path] = bytes;
                }
            }
            return output;
        }, new Dictionary<string, byte[]>());

    /// <summary>A near-pair that one candidate group produced. A lower
    /// <c>Distance</c> is the more likely match. Distances are stored for
    /// the whole candidate range regardless of any display threshold, so a
    /// changed threshold is a query over stored pairs, not a rescan.</summary>
    public sealed record DupPair(string A, string B, float Distance, int Hamming, bool SameAspect,
        float? ColorDistance = null);

    /// <summary>Stores the given pairs and marks the compared paths as
    /// checked.</summary>
    public Task SavePairsAsync(IReadOnlyList<DupPair> pairs, IReadOnlyList<string> checkedPaths) =>
        RunAsync(db =>
        {
            // The pairs and the checked marks are written in one transaction.
            Exec(db, "BEGIN");
            foreach (var pair in pairs)
            {
                // The key (a, b) is ordered, so the same pair saved as (b, a) would be a second
                // row. Callers are expected to keep a consistent order.
                Exec(db, "INSERT OR REPLACE INTO dup_pairs (a, b, distance, hamming, same_aspect, color_distance)" +
                         " VALUES ($1,$2,$3,$4,$5,$6)",
                    pair.A, pair.B, (double)pair.Distance, (long)pair.Hamming, pair.SameAspect ? 1L : 0L,
                    pair.ColorDistance is { } c ? (double)c : null);
            }
            foreach (var path in checkedPaths)
            {
                // Paths with no photos row are silently unaffected.
                Exec(db, "UPDATE photos SET dup_checked = 1 WHERE path = $1", path);
            }
            Exec(db, "COMMIT");
        });

    /// <summary>Every stored pair within <paramref name="maxDistance"/>.</summary>
    public async Task<List<DupPair>> PairsAsync(float maxDistance)
    {
        return await RunAsync(db =>
        {
            var output = new List<DupPair>();
            Query(db, "SELECT a, b, distance, hamming, same_aspect, color_distance FROM dup_pairs" +
                " WHERE distance <= $1", new object?[] { (double)maxDistance },
                r => output.Add(new DupPair(Text(r, 0), Text(r, 1), (float)Real(r, 2), (int)Int(r, 3),
                    Int(r, 4) == 1L,
                    r.IsDBNull(5) ? null : (float)r.GetDouble(5))));
            return output;
        }, new List<DupPair>());
    }

    /// <summary>Photos that carry a feature print but have not yet been
    /// compared by the linking pass.</summary>
    public async Task<int> PendingDupCountAsync() =>
        await RunAsync(db =>
        {
            var count = 0;
            Query(db, "SELECT COUNT(*) FROM photos" +
                " WHERE text_done = 1 AND featureprint IS NOT NULL AND dup_checked = 0",
                Array.Empty<object?>(), r => count = (int)Int(r, 0));
            return count;
        }, 0).ConfigureAwait(false);

    public sealed record DupInfo(string Path, string? LocalIdentifier, DateTimeOffset CaptureDate,
        double Sharpness, float? Aesthetics, bool IsUtility, OriginalInfo? Original);

    /// <summary>What the metadata scan learned about the original file.</summary>
    public sealed record OriginalInfo
    {
        public int? Width { get; init; }
        public int? Height { get; init; }
        public long? FileSize { get; init; }
        public string? FileType { get; init; }
        public string? Camera { get; init; }
    }

    /// <summary>Everything the duplicate view shows for one photo. This is
    /// what its analysis recorded, plus what the metadata scan learned about
    /// the file itself. The file details are absent for photos the scan has
    /// not read yet.</summary>
    public async Task<Dictionary<string, DupInfo>> DupInfoAsync(IReadOnlyCollection<string> paths) =>
        await RunAsync(db =>
        {
            var output = new Dictionary<string, DupInfo>(StringComparer.Ordinal);
            foreach (var path in paths)
            {
                Query(db, "SELECT local_id, capture_date, sharpness, aesthetics, utility," +
                    "       meta_done, orig_width, orig_height, file_size, file_type, camera" +
                    " FROM photos WHERE path = $1",
                    new object?[] { path }, r =>
                    {
                        int? I(int i) => r.IsDBNull(i) ? null : (int)r.GetInt64(i);
                        string? S(int i) => r.IsDBNull(i) ? null : r.GetString(i);

                        // The file details are built only when meta_done is 1. Otherwise Original
                        // is null even if some orig_* columns hold values.
                        OriginalInfo? original = Int(r, 5) == 1L
                            ? new OriginalInfo
                            {
                                Width = I(6), Height = I(7),
                                FileSize = r.IsDBNull(8) ? null : r.GetInt64(8),
                                FileType = S(9), Camera = S(10),
                            } : null;
                        // A NULL capture_date reads as 0 and so maps to the Unix epoch. Only a
                        // value beyond DateTimeOffset's range falls back to DistantPast.
                        output[path] = new DupInfo(path, S(0), FromUnix(Real(r, 1)), Real(r, 2),
                            r.IsDBNull(3) ? null : (float)r.GetDouble(3),
                            Int(r, 4) == 1L, original);
                    });
            }
            return output;
        }, new Dictionary<string, DupInfo>());

    /// <summary>Records what the metadata scan read from one photo's original
    /// and marks the photo as read.</summary>
    public Task SaveOriginalAsync(string path, OriginalInfo o) => RunAsync(db =>
        Exec(db, "UPDATE photos SET meta_done = 1, orig_width = $1, orig_height = $2, file_size = $3," +
                 " file_type = $4, camera = $5 WHERE path = $6",
            o.Width is { } w ? (long)w : null, o.Height is { } h ? (long)h : null, o.FileSize,
            o.FileType, o.Camera, path));

    public sealed class Stats
    {
        public int Photos;
        public int WithFeaturePrint;
        public int DistinctFeaturePrints;
        public int WithText;
        public int WithFaces;
        public int Pairs;
        public List<(string Identifier, int Count, double AverageConfidence)> TopLabels { get; } = new();

        public override string ToString() =>
            $"fotos={Photos} featureprint={WithFeaturePrint} distintos={DistinctFeaturePrints} " +
            $"conTexto={WithText} conCaras={WithFaces} pares={Pairs} etiquetas: " +
            string.Join(" ", TopLabels.Select(l => $"{l.Identifier}×{l.Count.ToString(CultureInfo.InvariantCulture)}({l.AverageConfidence.ToString("0.00", CultureInfo.InvariantCulture)})"));
    }

    // =============================================================
    // SQL primitives
    // =============================================================

    private static void ReplaceText(SqliteConnection db, string path, string? text)
    {
        Exec(db, "DELETE FROM ocr WHERE path = $1", path);
        if (!string.IsNullOrEmpty(text))
        {
            Exec(db, "INSERT INTO ocr (path, text) VALUES ($1, $2)", path, text);
        }
    }

    private static void Exec(SqliteConnection db, string sql, params object?[] args)
    {
        try
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            Bind(cmd, args);
            cmd.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            Fail(e, sql);
        }
    }

    private static void Query(SqliteConnection db, string sql, object?[] args, Action<SqliteDataReader> row)
    {
        try
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            Bind(cmd, args);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                row(reader);
            }
        }
        catch (Exception e)
        {
            Fail(e, sql);
        }
    }

    private static void Bind(SqliteCommand cmd, object?[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            // Parameters are numbered from $1 in argument order. A null argument becomes DBNull so
            // that SQLite stores NULL.
            cmd.Parameters.AddWithValue("$" + (i + 1), args[i] ?? DBNull.Value);
        }
    }

    private static void Fail(Exception e, string sql)
    {
        var trimmed = sql.Trim();
        // Only the first 60 characters of the statement are logged, so long statements do not
        // flood the log.
        SearchLog.Info($"❌ [Index] {e.Message} — {(trimmed.Length > 60 ? trimmed[..60] : trimmed)}");
    }

    /// <summary>
    /// These readers map NULL to "", 0 or null. Callers that must tell NULL from zero check
    /// IsDBNull themselves.
    /// </summary>
    private static string Text(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetString(i);
    private static long Int(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : r.GetInt64(i);
    private static double Real(SqliteDataReader r, int i) => r.IsDBNull(i) ? 0 : r.GetDouble(i);
    private static byte[]? Blob(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : (byte[])r.GetValue(i);

    /// <summary>
    /// These are fractional seconds since the Unix epoch, and values before 1970 are negative.
    /// </summary>
    public static double Unix(DateTimeOffset d) => (d - DateTimeOffset.UnixEpoch).TotalSeconds;
    public static DateTimeOffset FromUnix(double seconds)
    {
        try
        {
            // AddSeconds throws for results outside DateTimeOffset's range or for NaN, and both
            // fall back to DistantPast.
            return DateTimeOffset.UnixEpoch.AddSeconds(seconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            return DistantPast;
        }
    }

    private static string? EncodeBoxes(IReadOnlyList<FaceBox> boxes) =>
        boxes.Count == 0
            ? null
            : JsonSerializer.Serialize(boxes.Select(b => new[] { b.X, b.Y, b.Width, b.Height }).ToArray());

    /// <summary>Every photo whose recognised text contains the tokens of
    /// <paramref name="phrase"/> as prefixes, best rank first, as (path,
    /// snippet). A phrase with no letters or digits has no tokens and
    /// matches nothing.</summary>
    public async Task<List<TextHit>> TextHitsAsync(string phrase, int limit = 200)
    {
        var tokens = SearchText.AlphanumericTokens(phrase);
        if (tokens.Count == 0)
        {
            return new List<TextHit>();
        }

        var match = string.Join(" ", tokens.Select(t => "\"" + t + "\"*"));
        return await RunAsync(db =>
        {
            var output = new List<TextHit>();
            // Column 1 is text. The snippet has empty highlight markers, an ellipsis where text is
            // cut, and at most 8 tokens. rank is the FTS5 relevance order, lowest first.
            Query(db, "SELECT path, snippet(ocr, 1, '', '', '…', 8) FROM ocr WHERE ocr MATCH $1" +
                      " ORDER BY rank LIMIT $2", new object?[] { match, (long)limit },
                r => output.Add(new TextHit(Text(r, 0),
                    Text(r, 1).Replace("\n", " ").Trim(' ', '\t'))));
            return output;
        }, new List<TextHit>());
    }

    /// <summary>Every label ever recorded, with duplicates removed.</summary>
    public async Task<List<string>> DistinctLabelsAsync() =>
        await RunAsync(db =>
        {
            var rows = new List<string>();
            Query(db, "SELECT DISTINCT label FROM labels", Array.Empty<object?>(),
                r => rows.Add(Text(r, 0)));
            return rows;
        }, new List<string>());

    public sealed record TextHit(string Path, string Snippet);
}
