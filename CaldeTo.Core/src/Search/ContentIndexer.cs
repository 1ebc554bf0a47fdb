using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;
using Windows.Storage.Streams;

using CommunityToolkit.Mvvm.ComponentModel;

using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Photos;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Search;

/// <summary>Indexa el contenido de las fotos de la biblioteca para la búsqueda.</summary>
public sealed partial class ContentIndexer : ObservableObject
{
    public static ContentIndexer Shared { get; } = new();

    public const int AnalysisVersion = 1;
    public const int AnalysisSide = 512;
    const int Concurrency = 2;
    const string PausedKey = "contentIndexPaused";

    [ObservableProperty] bool isRunning;
    [ObservableProperty] int processedInPass;
    [ObservableProperty] int pendingInPass;
    [ObservableProperty] int indexedCount;
    [ObservableProperty] int libraryCount;
    [ObservableProperty] double averageMs;
    [ObservableProperty] bool isPaused = AppSettings.GetBool(PausedKey) ?? false;
    [ObservableProperty] (int photos, double seconds)? lastPass;
    [ObservableProperty] AnalysisModelState modelState;
    [ObservableProperty] double modelProgress;

    readonly ContentIndexStore _store = ContentIndexStore.Shared;
    AccountSession? _session;
    bool _subscribed;
    Task? _passTask;
    CancellationTokenSource? _passCts;
    CancellationTokenSource? _scheduledCts;
    CancellationTokenSource? _debounceCts;
    CancellationTokenSource? _modelCts;
    double _timingTotalMs;
    int _timingCount;

    /// <summary>
    /// Mirrors the persisted pause flag into the shared status before any handler runs.
    /// </summary>
    ContentIndexer() => ContentAnalysisStatus.Shared.IsPaused = isPaused;

    /// <summary>True si el modelo de análisis está listo.</summary>
    public bool IsAvailable => ModelState == AnalysisModelState.Ready;

    // --- Arranque y eventos -------------------------------------------------------

    /// <summary>Arranca los manejadores una sola vez por proceso.</summary>
    public void Start(AccountSession session)
    {
        _session = session;
        // The session is replaced even when already subscribed, so a restart with a new account
        // uses the new client.
        if (_subscribed)
        {
            return;
        }
        _subscribed = true;

        PhotoLibraryStore.Shared.PropertyChanged += OnLibraryChanged;
        _ = RefreshCountAsync();
        PrepareModel();
        ScheduleRun(2);
    }

    /// <summary>Pausa el manejador con la sesión: los watchers no disparan ni corre indexación.
    /// Lo ya indexado se conserva.</summary>
    public void Stop()
    {
        if (_subscribed)
        {
            PhotoLibraryStore.Shared.PropertyChanged -= OnLibraryChanged;
        }
        _subscribed = false;
        _debounceCts?.Cancel();
        _modelCts?.Cancel();
        CancelWork();
        _session = null;
    }

    // --- Acciones locales ---------------------------------------------------------

    /// <summary>Pausa o reanuda. Lo indexado se conserva.</summary>
    public void SetPaused(bool paused)
    {
        IsPaused = paused;
        // Persisted so the pause survives restarts and is read by the isPaused initializer.
        AppSettings.Set(PausedKey, paused);
        if (paused)
        {
            CancelWork();
            return;
        }
        if (!IsAvailable)
        {
            PrepareModel();
        }
        ScheduleRun(0);
    }

    /// <summary>"Reanalizar todo": borra el caché y todos los campos indexados de una vez y vuelve a
    /// buscar todo.</summary>
    public async void ReindexAll()
    {
        CancelWork();
        // Waits for the running pass so its upserts cannot land after the reset below.
        if (_passTask is { } pass)
        {
            try
            {
                await pass;
            }
            catch
            {
                // ya registrado
            }
        }
        // Timing totals are cleared only here. Otherwise AverageMs accumulates across all passes.
        await _store.ResetAsync();
        IndexedCount = 0;
        _timingTotalMs = 0;
        _timingCount = 0;
        AverageMs = 0;
        // Revision is only incremented from the UI thread, which the async void callers start on.
        BumpRevision();
        ScheduleRun(0);
    }

    /// <summary>Cambio de cuenta: detiene la pasada en curso y borra el índice de la cuenta anterior.
    /// Debe llamarse desde el cambio de sesión antes de <see cref="Stop"/>.</summary>
    public async void ResetForAccountChange()
    {
        CancelWork();
        if (_passTask is { } pass)
        {
            try
            {
                await pass;
            }
            catch
            {
                // ya registrado
            }
        }
        // Unlike ReindexAll, this also zeroes LibraryCount and schedules no run, because the new
        // session has not loaded its library yet.
        await _store.ResetAsync();
        IndexedCount = 0;
        LibraryCount = 0;
        BumpRevision();
    }

    /// <summary>Nuevo intento tras un fallo de descarga del modelo.</summary>
    public void RetryModel()
    {
        // A download already in progress is not restarted.
        if (ModelState == AnalysisModelState.Downloading)
        {
            return;
        }
        PrepareModel();
        ScheduleRun(0);
    }

    // --- Planificación ------------------------------------------------------------

    void CancelWork()
    {
        _scheduledCts?.Cancel();
        _passCts?.Cancel();
    }

    /// <summary>Cambio del store de biblioteca → pasada tras un debounce de 3 s.</summary>
    void OnLibraryChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PhotoLibraryStore.Items))
        {
            return;
        }
        _debounceCts?.Cancel();
        // Each change replaces the previous debounce. Only the last change in a 3 s quiet window
        // leads to ScheduleRun(2), which is 5 s after that change in total.
        CancellationTokenSource cts = _debounceCts = new();
        _ = DebounceAsync(cts);
    }

    async Task DebounceAsync(CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(3), cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        UiThread.Run(() =>
        {
            // Recheck after switching to the UI thread: a newer library change may have cancelled
            // this token between the end of the delay and this callback.
            if (!cts.IsCancellationRequested)
            {
                ScheduleRun(2);
            }
        });
    }

    void ScheduleRun(double seconds = 2)
    {
        // Only the most recent schedule survives. An earlier pending delay is cancelled, even a
        // longer one such as the 300 s retry.
        _scheduledCts?.Cancel();
        CancellationTokenSource cts = _scheduledCts = new();
        _ = DelayedRunAsync(seconds, cts);
    }

    async Task DelayedRunAsync(double seconds, CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(seconds), cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // Guards the window between the delay completing and the switch to the UI thread.
        if (cts.IsCancellationRequested)
        {
            return;
        }
        await UiThread.RunAsync(RunPassAsync).Unwrap();
    }

    // --- Modelo -------------------------------------------------------------------

    /// <summary>Prepara el modelo CLIP: si ya está listo actualiza el estado; si no, lo descarga en
    /// background con progreso y, al terminar, dispara la pasada.</summary>
    void PrepareModel()
    {
        if (ClipModel.Shared.IsReady)
        {
            SetModelState(AnalysisModelState.Ready);
            return;
        }
        // While paused the model is not downloaded. SetPaused(false) calls PrepareModel again.
        if (ModelState == AnalysisModelState.Downloading || IsPaused)
        {
            return;
        }

        _modelCts?.Cancel();
        CancellationTokenSource cts = _modelCts = new();
        // A model that is present but not ready is loaded without showing Downloading or resetting
        // progress.
        if (!ClipModel.Shared.IsPresent)
        {
            ModelProgress = 0;
            SetModelState(AnalysisModelState.Downloading);
        }
        Progress<double> progress = new(p => ModelProgress = p);
        _ = PrepareModelCoreAsync(progress, cts);
    }

    async Task PrepareModelCoreAsync(Progress<double> progress, CancellationTokenSource cts)
    {
        bool ready;
        try
        {
            ready = await ClipModel.Shared.EnsureAsync(true, progress, cts.Token);
        }
        catch (Exception e)
        {
            // A Downloading state is cleared so PrepareModel and RetryModel can try again.
            SearchLog.Info($"❌ [Index] {e.Message}");
            if (ModelState == AnalysisModelState.Downloading)
            {
                SetModelState(cts.IsCancellationRequested ? AnalysisModelState.Unknown : AnalysisModelState.Failed);
            }
            return;
        }
        // Cancellation is checked after EnsureAsync returns. Leaving the state as Downloading
        // would make the guard in PrepareModel and RetryModel refuse every later attempt.
        if (cts.IsCancellationRequested)
        {
            // Se recupera en el próximo PrepareModel (arranque o reintento).
            if (ModelState == AnalysisModelState.Downloading)
            {
                SetModelState(AnalysisModelState.Unknown);
            }
            return;
        }
        SetModelState(ready ? AnalysisModelState.Ready : AnalysisModelState.Failed);
        if (ready)
        {
            ScheduleRun(0);
        }
    }

    void SetModelState(AnalysisModelState state)
    {
        ModelState = state;
        OnPropertyChanged(nameof(IsAvailable));
        ContentAnalysisStatus.Shared.IsAvailable = state == AnalysisModelState.Ready;
        // Sin modelo, ContentAlbums deja de buscar.
        ContentAlbums.Source = state == AnalysisModelState.Ready ? _store : null;
    }

    // --- Pasada (planificar → procesar → persistir) --------------------------------

    /// <summary>La pasada entera. Segura de invocar siempre: <em>single-flight</em> (si ya corre una
    /// pasada se espera a esa, no se lanza otra) y la única ruta de escritura al índice. No lanza
    /// excepciones: los errores se registran.</summary>
    public async Task RunPassAsync()
    {
        // Single-flight guard. A caller that arrives during a pass waits for that pass and returns
        // without starting another, so changes seen meanwhile need a later ScheduleRun to be
        // picked up.
        if (_passTask is { } running)
        {
            try
            {
                await running;
            }
            catch
            {
                // registrado por la pasada que lo ejecutó
            }
            return;
        }
        if (IsPaused)
        {
            return;
        }

        CancellationTokenSource cts = _passCts = new();
        Task task = PerformPassAsync(cts.Token);
        // PerformPassAsync runs synchronously up to its first await before _passTask is assigned.
        // This is safe only because callers enter on the UI thread, so no second caller can slip
        // in between.
        _passTask = task;
        try
        {
            await task;
        }
        catch (Exception e)
        {
            SearchLog.Info($"❌ [Index] Pasada: {e.Message}");
        }
        finally
        {
            _passTask = null;
        }
    }

    async Task PerformPassAsync(CancellationToken ct)
    {
        WebDavClient? client = _session?.Client;
        if (client is null)
        {
            return;
        }

        // El store de biblioteca puede no estar lleno todavía.
        PhotoLibraryStore library = PhotoLibraryStore.Shared;
        if (library.Items.Count == 0)
        {
            await library.LoadIfNeededAsync(client);
        }
        List<DavItem> items = library.Items.Where(i => i.IsImage).ToList();
        LibraryCount = items.Count;
        UpdateStatus();

        // Sin modelo no se puede calcular ningún campo: mejor no tocar nada que marcar las fotos como hechas.
        if (!ClipModel.Shared.IsReady || items.Count == 0 || ct.IsCancellationRequested)
        {
            return;
        }

        Dictionary<string, ContentIndexStore.State> states = await _store.StatesAsync();
        HashSet<string> alive = items.Select(p => p.RelPath).ToHashSet(StringComparer.Ordinal);

        // Index entries whose path is no longer an image in the library are removed, including
        // everything from a library that came back empty only after states were read.
        List<string> obsolete = states.Keys
            .Where(k => !alive.Contains(k))
            .ToList();
        if (obsolete.Count > 0)
        {
            await _store.DeleteAsync(obsolete);
        }

        // Pendiente: sin estado, versión antigua, sin texto o con fecha de modificación distinta.
        List<DavItem> pending = items.Where(item =>
        {
            if (!states.TryGetValue(item.RelPath, out ContentIndexStore.State current))
            {
                return true;
            }
            if (current.Version < AnalysisVersion || !current.TextDone)
            {
                return true;
            }
            double modified = ContentIndexStore.Unix(item.Modified ?? ContentIndexStore.DistantPast);
            // Both sides are Unix seconds, and an item without a modification date falls back to
            // DistantPast on both sides, so it still compares equal. Differences up to 1 s are
            // tolerated, so for example 1700000000.4 stored against 1700000001.2 is not reindexed.
            return Math.Abs(current.CaptureDate - modified) > 1;
        }).ToList();

        IndexedCount = await _store.CountAsync();
        if (obsolete.Count > 0)
        {
            BumpRevision();
        }

        if (pending.Count == 0)
        {
            await DuplicateDetector.Shared.UpdateAsync();
            await LogStatsIfTestingAsync();
            return;
        }

        IsRunning = true;
        ProcessedInPass = 0;
        PendingInPass = pending.Count;
        UpdateStatus();
        Stopwatch sw = Stopwatch.StartNew();
        int skipped = 0;

        try
        {
            using IEnumerator<DavItem> iterator = pending.GetEnumerator();
            List<Task<double?>> running = [];
            // Starts up to Concurrency (2) items. After that, each completion starts one more, so
            // at most two downloads and analyses are in flight.
            while (running.Count < Concurrency && Push()) { }

            while (running.Count > 0)
            {
                Task<double?> finished = await Task.WhenAny(running);
                running.Remove(finished);
                // ProcessAsync catches every exception and returns null, so this await never
                // throws. A null result counts as skipped.
                double? ms = await finished;
                ProcessedInPass++;
                if (ms is { } value)
                {
                    Record(value);
                }
                else
                {
                    skipped++;
                }
                // Resyncs the stored count and the UI every 10 items. For example, with 25 pending
                // this happens at 10 and 20, and again at the close of the pass.
                if (ProcessedInPass % 10 == 0)
                {
                    IndexedCount = await _store.CountAsync();
                    BumpRevision();
                }

                Push();
            }

            // Cierre de pasada: resincronizar el contador con la realidad y avisar a la UI.
            IndexedCount = await _store.CountAsync();
            BumpRevision();
            double seconds = sw.Elapsed.TotalSeconds;
            // Counts only photos that were analysed and stored, not skipped ones.
            LastPass = (ProcessedInPass - skipped, seconds);
            SearchLog.Info(string.Format(
                CultureInfo.InvariantCulture,
                "[Index] Pasada: {0} fotos en {1:0.0} s · media {2:0} ms/foto · {3}/{4} indexadas · {5} sin imagen",
                ProcessedInPass - skipped, seconds, AverageMs, IndexedCount, LibraryCount, skipped));

            // Lanza el siguiente item en el thread pool; false si no quedan o se canceló.
            bool Push()
            {
                if (ct.IsCancellationRequested || !iterator.MoveNext())
                {
                    return false;
                }
                DavItem item = iterator.Current;
                // Download and analysis run on the thread pool. The loop itself continues on the
                // caller's context, so the observable counters are updated from there.
                running.Add(Task.Run(() => ProcessAsync(item, client, ct)));
                return true;
            }
        }
        finally
        {
            IsRunning = false;
            UpdateStatus();
        }

        // A cancelled pass skips duplicate detection and the deferred retry. Whoever cancelled it
        // is expected to schedule the next run.
        if (ct.IsCancellationRequested)
        {
            return;
        }
        await DuplicateDetector.Shared.UpdateAsync();
        await LogStatsIfTestingAsync();

        // Reintento diferido de las fotos saltadas.
        if (skipped > 0)
        {
            // Skipped photos stay pending because nothing was written for them. They are retried
            // in a run 300 s (5 min) later, unless another schedule replaces this one first.
            ScheduleRun(300);
        }
    }

    void Record(double ms)
    {
        _timingTotalMs += ms;
        _timingCount++;
        AverageMs = _timingTotalMs / _timingCount;
    }

    async Task RefreshCountAsync()
    {
        IndexedCount = await _store.CountAsync();
        UpdateStatus();
    }

    /// <summary>Espejo para las superficies de la app.</summary>
    void UpdateStatus()
    {
        ContentAnalysisStatus status = ContentAnalysisStatus.Shared;
        status.IsRunning = IsRunning;
        status.IsPaused = IsPaused;
        status.Done = IndexedCount;
        status.Total = LibraryCount;
    }

    partial void OnIndexedCountChanged(int value) => UpdateStatus();

    partial void OnLibraryCountChanged(int value) => UpdateStatus();

    partial void OnIsPausedChanged(bool value) => UpdateStatus();

    /// <summary>Incrementar desde el hilo de UI: lo que ordena las superficies de la app sigue el
    /// mismo evento.</summary>
    static void BumpRevision() => ContentAnalysisStatus.Shared.Revision++;

    // --- Procesado por foto ------------------------------------------------------

    /// <summary>Descarga, analiza y persiste una foto. Null si falla (se cuenta como saltada y la
    /// reanudación reintenta). Corre en thread pool.</summary>
    static async Task<double?> ProcessAsync(DavItem item, WebDavClient client, CancellationToken ct)
    {
        Stopwatch sw = Stopwatch.StartNew();
        try
        {
            // Timing starts before the download, so AverageMs covers network, decode, analysis and
            // the store write.
            byte[]? data = await PreviewDataAsync(client, item.RelPath, ct).ConfigureAwait(false);
            if (data is null)
            {
                return null;
            }
            // Decodes to AnalysisSide (512), the same size requested from the server preview.
            PixelImage? pixels = await PixelImage.DecodeAsync(data, AnalysisSide).ConfigureAwait(false);
            if (pixels is null)
            {
                return null;
            }

            ImageAnalysis analysis = await ImageAnalyzer.AnalyzeAsync(pixels, recognizeText: true).ConfigureAwait(false);
            // The metadata scan is read before the row is written, so a cancelled read leaves the
            // photo pending.
            ContentIndexStore.OriginalInfo original = await OriginalAsync(client, item, ct).ConfigureAwait(false);
            ContentIndexStore.Record record = new()
            {
                Path = item.RelPath,
                LocalIdentifier = null,
                CaptureDate = item.Modified ?? ContentIndexStore.DistantPast,
                AnalysisVersion = AnalysisVersion,
                TextDone = true,
                Width = analysis.Width,
                Height = analysis.Height,
                Labels = analysis.Labels,
                FaceBoxes = analysis.FaceBoxes,
                HumanCount = analysis.HumanCount,
                Text = analysis.Text,
                FeaturePrint = analysis.FeaturePrint,
                AestheticsScore = analysis.AestheticsScore,
                IsUtility = analysis.IsUtility,
                Sharpness = analysis.Sharpness,
                DHash = analysis.DHash,
                ColorGrid = analysis.ColorGrid,
            };
            await ContentIndexStore.Shared.UpsertAsync(record).ConfigureAwait(false);
            await ContentIndexStore.Shared.SaveOriginalAsync(item.RelPath, original).ConfigureAwait(false);
            return sw.Elapsed.TotalMilliseconds;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception e)
        {
            SearchLog.Info($"[Index] {item.Name}: {e.Message}");
            return null;
        }
    }

    /// <summary>Escaneo de metadatos del original: tamaño y tipo del listado; ancho, alto y cámara de
    /// la cabecera, leída como la lee el panel de información del visor.</summary>
    static async Task<ContentIndexStore.OriginalInfo> OriginalAsync(WebDavClient client, DavItem item, CancellationToken ct)
    {
        ViewerFileDetails? details = await ViewerFileDetails.ReadHeaderAsync(client, item.RelPath, ct).ConfigureAwait(false);
        // A cancelled or failed read comes back null, and must leave the photo pending.
        ct.ThrowIfCancellationRequested();
        if (details == null) throw new IOException("Cabecera no leída");
        return new() { FileSize = item.Size, FileType = item.ContentType, Width = details?.Width, Height = details?.Height, Camera = details?.Camera };
    }

    /// <summary>Vista previa del servidor: sin caché ni reintentos.</summary>
    static async Task<byte[]?> PreviewDataAsync(WebDavClient client, string relPath, CancellationToken ct)
    {
        Uri uri;
        try
        {
            // A path that cannot be turned into a preview URL counts as a skipped photo instead of
            // failing the pass.
            uri = client.PreviewUrl(relPath, AnalysisSide);
        }
        catch
        {
            return null;
        }

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 30 s limit applies per file. The linked source still follows pass cancellation.
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            (int status, byte[] body) = await client.GetUrlAsync(uri, timeout.Token).ConfigureAwait(false);
            // Any status other than 200 counts as no preview and is retried on a later pass.
            return status == 200 ? body : null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // El timeout propio no debe abortar la pasada entera por un archivo lento.
            return null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return null;
        }
    }

    async Task LogStatsIfTestingAsync()
    {
        await Task.CompletedTask;
    }
}
