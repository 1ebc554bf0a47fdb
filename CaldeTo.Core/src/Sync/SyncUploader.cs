using System.Net.Http;
using CaldeTo.Core.Net;
using CaldeTo.Core.Transfers;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Sync;

/// <summary>
/// Subida continua automática de la carpeta sincronizada. Cola FIFO con tope de 3 en
/// paralelo; cada subida por <c>PUT</c> WebDAV con <see cref="IdleWatchdog"/> y reintentos
/// con backoff. Varias carpetas comparten la cola (<c>SourceId</c> por trabajo).
/// </summary>
public sealed partial class SyncUploader
{
    public const int MaxConcurrent = 3;
    private const int UserCancelled = 1;
    // 409/423 son transitorias (árbol recién creado, paso de Finder…). El resto de 4xx sí es definitivo.
    private static readonly int[] RetryDelays = [5, 20, 60, 180, 600];

    private readonly List<SyncJob> _queue = [];
    private readonly Dictionary<Guid, Running> _running = [];
    private readonly SleepGuard _sleep = new("CaldeTo está subiendo archivos a tu nube");
    // Cliente del usuario activo.
    private WebDavClient? _client;
    public WebDavClient? Client
    {
        get => _client;
        set
        {
            // Las carpetas confirmadas existen solo en el servidor del cliente previo:
            // conservarlas haría saltar el mkcol previo en la primera subida del nuevo.
            if (value?.Auth != _client?.Auth)
                lock (_foldersGate) _createdFolders.Clear();
            _client = value;
        }
    }
    private CancellationTokenSource? _wake;

    /// <summary>Carpetas ya creadas en el servidor, omite un «MKCOL» previo por archivo.
    /// La clave lleva la cuenta: rutas iguales de cuentas distintas no se confunden.</summary>
    private readonly object _foldersGate = new();
    private readonly HashSet<string> _createdFolders = [];
    // Una sola creación en vuelo por carpeta: las subidas concurrentes no lanzan N «mkcol»
    // redundantes a la vez para la misma.
    private readonly Dictionary<string, Task> _folderTasks = [];

    /// <summary>¿Hay trabajo pendiente o en curso? (para el icono de la bandeja)</summary>
    public bool IsBusy => _queue.Count > 0 || _running.Count > 0;
    /// <summary>Trabajos pendientes de una carpeta (cola + en curso).</summary>
    public int PendingCount(Guid source) =>
        _queue.Count(j => j.SourceId == source) +
        _running.Values.Count(r => r.Job.SourceId == source);
    /// <summary>Bytes pendientes de una carpeta (cola + en curso).</summary>
    public long PendingBytes(Guid source) =>
        _queue.Where(j => j.SourceId == source).Sum(j => j.Size) +
        _running.Values.Where(r => r.Job.SourceId == source).Sum(r => r.Job.Size);
    /// <summary>¿Ya está encolado/subiéndose?</summary>
    public bool IsQueued(Guid source, string remotePath) =>
        _queue.Any(j => j.SourceId == source && j.RemotePath == remotePath) ||
        _running.Values.Any(r => r.Job.SourceId == source && r.Job.RemotePath == remotePath);
    /// <summary>El elemento en curso de una carpeta (nombre y fracción).</summary>
    public (string name, double fraction)? Current(Guid source)
    {
        foreach (var r in _running.Values)
            if (r.Job.SourceId == source) return (r.Job.Name, r.Transfer.Fraction);
        return null;
    }
    /// <summary>Se ejecuta al encolar, cancelar o terminar un archivo.</summary>
    public Action OnChange { get; set; } = () => { };
    /// <summary>Se ejecuta cuando una subida es fatal y la cola queda parada hasta reintentar.</summary>
    public Action<SyncUploadException> OnFatal { get; set; } = _ => { };
    /// <summary>Barrera de acceso: mientras devuelva un motivo, la cola no arranca subidas.
    /// <see langword="null"/> = puede.</summary>
    public System.Func<string?> Gate { get; set; } = () => null;

    public void Enqueue(IReadOnlyList<SyncJob> jobs)
    {
        if (jobs.Count == 0) return;
        _queue.AddRange(jobs);
        OnChange();
        Pump();
    }

    /// <summary>Cancela los archivos de una carpeta (cola y en curso) sin deshacer lo ya subido.</summary>
    public void Cancel(Guid source)
    {
        _queue.RemoveAll(j => j.SourceId == source);
        foreach (var (id, r) in _running.Where(p => p.Value.Job.SourceId == source).ToList())
        {
            // The job is removed from _running before the token is cancelled. This way
            // CompletedAsync sees the job as already cancelled.
            _running.Remove(id);
            try { r.Cts.Cancel(); } catch { }   // aborta la subida en vuelo del HttpClient
            r.Transfer.Cancel();
            TransferQueue.Shared.Untrack(r.Transfer);
        }
        UpdateActivity();
        OnChange();
    }

    /// <summary>Cancela toda la cola (p. ej., por error de red).</summary>
    public void CancelAll()
    {
        _queue.Clear();
        foreach (var r in _running.Values)
        {
            try { r.Cts.Cancel(); } catch { }   // aborta las subidas en vuelo del HttpClient
            TransferQueue.Shared.Untrack(r.Transfer);
        }
        _running.Clear();
        UpdateActivity();
        OnChange();
    }

    /// <summary>Lanza subidas mientras haya huecos, jobs elegibles y cliente disponible.
    /// Time-gate (no preemption): no arranca un job con «NotBefore» futuro;
    /// se despierta cuando vence el backoff.</summary>
    public void Pump()
    {
        try
        {
            var client = _client;
            // With no client, or while Gate returns a reason, nothing starts and no wake is
            // scheduled. Another Pump call is needed to resume.
            if (client is null || Gate() is not null) return;   // acceso bloqueado: la cola espera
            var now = DateTimeOffset.Now;
            while (_running.Count < MaxConcurrent)
            {
                // The first job whose NotBefore has passed is started. Jobs still in backoff are
                // skipped without blocking the jobs behind them.
                int i = _queue.FindIndex(j => j.NotBefore <= now);
                if (i < 0) break;
                var job = _queue[i];
                _queue.RemoveAt(i);
                Start(job, client);
            }
            ScheduleWakeForBackoff();
        }
        finally { UpdateActivity(); }
    }

    private void Start(SyncJob job, WebDavClient client)
    {
        var transfer = new Transfer(TransferKind.Upload, job.Name,
            "→ /" + DavPath.ParentOf(job.RemotePath), null) { State = TransferState.Running };
        TransferQueue.Shared.Track(transfer);
        var cts = new CancellationTokenSource();
        transfer.Attach(cts);
        _running[job.Id] = new Running(job, cts, transfer);
        // The task is not awaited here. Every result comes back through CompletedAsync, which
        // refers to the job by its Id.
        _ = RunAsync(job, client, transfer, cts.Token);
        OnChange();
    }

    private async Task RunAsync(SyncJob job, WebDavClient client, Transfer transfer, CancellationToken ct)
    {
        // The upload runs on the thread pool. After the await, CompletedAsync continues on the
        // caller's context, which is where the queue is changed.
        var outcome = await Task.Run(() => PerformAsync(job, client, transfer, ct));
        await CompletedAsync(job, transfer, outcome);
    }

    private async Task CompletedAsync(SyncJob job, Transfer transfer, SyncOutcome outcome)
    {
        // Cancel and CancelAll remove the entry from _running before the upload task finishes. A
        // result that arrives afterwards is dropped here, so a cancelled job is never
        // acknowledged, retried or requeued.
        if (!_running.ContainsKey(job.Id)) return;   // ya cancelado
        TransferQueue.Shared.Untrack(transfer);

        if (outcome.Kind == SyncOutcomeKind.Failed)
        {
            var err = outcome.Error!;
            // A failed job leaves _running before it is requeued or acknowledged. It must not be
            // counted both in the queue and as running.
            _running.Remove(job.Id);
            if (err is SyncUploadException s && s.IsFatal)
            {
                // Putting the job at the front and leaving it out of _running means it is the next
                // job Pump starts once the cause is dealt with. Its NotBefore is unchanged, so it
                // is eligible immediately.
                _queue.Insert(0, job);          // reencola al frente para reanudar tras reintentar
                OnFatal(s);
            }
            else if (IsRetryable(err) && job.Attempts < 5)
            {
                // Attempts picks the wait, capped at the last entry. Attempts 0 waits 5 s, 1 waits
                // 20 s and 4 waits 600 s. Since the check above requires Attempts below 5, a job
                // gets at most five delayed retries.
                int delay = RetryDelays[Math.Min(job.Attempts, RetryDelays.Length - 1)];
                _queue.Add(job.Retry(DateTimeOffset.Now.AddSeconds(delay)));
            }
            else
                await FinishSafely(job, outcome); // terminal: acusa y sigue
        }
        else
        {
            // On success the job stays in _running until the acknowledgement completes. IsQueued
            // and the pending counts keep reporting it during that time, so the same path is not
            // queued again.
            await FinishSafely(job, outcome);   // subido u omitido → acuse
            _running.Remove(job.Id);
        }

        OnChange();
        Pump();                                  // libera hueco y recorre la cola/reintentos
    }

    private static async Task FinishSafely(SyncJob job, SyncOutcome outcome)
    {
        try { await job.Finish(outcome); }
        catch (Exception e) { Infrastructure.Log.Write("Sync", "finish: " + e.Message); }
    }

    internal static bool IsRetryable(Exception error)
    {
        if (error is SyncUploadException u)
            return u.Kind == SyncUploadErrorKind.Rejected
                ? u.Code >= 500 || u.Code is 409 or 423   // transitoria; el resto de 4xx es definitivo
                : u.Kind == SyncUploadErrorKind.Cancelled && u.Code != UserCancelled;

        if (error is WebDavException dav)
            return dav.Kind == WebDavErrorKind.Http && (dav.StatusCode >= 500 || dav.StatusCode == 423);
        // Local file errors are checked before the transport tests. A local IOException is
        // therefore never treated as a network drop.
        if (IsLocalFileError(error)) return false;
        if (TransportErrors.IsTransport(error)) return true;

        if (error is HttpRequestException || error is System.Net.Sockets.SocketException ||
            error is TimeoutException)
            return true;
        // Un corte de red a mitad de subida llega al caller como «IOException»: el
        // «HttpClient» revienta el «Stream» del cuerpo con «IOException» («The request was
        // aborted») en lugar del «HttpRequestException» esperado. No reintentarlo hacía que
        // el primer corte de red fuera ya fatal y dejara la sincronización rota hasta
        // reiniciar.
        return error is System.IO.IOException && error.InnerException is
            System.Net.Sockets.SocketException or HttpRequestException;
    }

    /// <summary>El archivo local ya no existe, no es accesible o está bloqueado: reintentarlo
    /// no cambia nada, así que no se trata como transitorio.</summary>
    private static bool IsLocalFileError(Exception error)
    {
        // The whole InnerException chain is checked, because a local file error can arrive wrapped
        // in another exception.
        for (Exception? e = error; e is not null; e = e.InnerException)
        {
            if (e is FileNotFoundException or DirectoryNotFoundException
                    or UnauthorizedAccessException or PathTooLongException)
                return true;

            if (e is IOException && (e.HResult & 0xFFFF) is 32 or 33)   // compartido / bloqueado
                return true;
        }
        return false;
    }

    /// <summary>Programa un wake para cuando venza el próximo backoff (si los huecos están libres).</summary>
    private void ScheduleWakeForBackoff()
    {
        // Only one wake timer is kept at a time. Each Pump cancels the previous timer before
        // deciding whether a new one is needed.
        _wake?.Cancel();
        _wake = null;
        // When every slot is busy, no timer is needed. The next completion calls Pump, which
        // reschedules the wake.
        if (_running.Count >= MaxConcurrent) return;   // se re-bombea al terminar una
        var now = DateTimeOffset.Now;
        var times = _queue.Where(j => j.NotBefore > now).Select(j => j.NotBefore).ToList();
        if (times.Count == 0) return;
        var delay = times.Min() - now;
        // The wait is at least one second, so a NotBefore that is due almost immediately does not
        // cause a burst of wake-ups.
        if (delay < TimeSpan.FromSeconds(1)) delay = TimeSpan.FromSeconds(1);
        var cts = _wake = new CancellationTokenSource();
        _ = WakeAsync(delay, cts.Token);
    }

    private async Task WakeAsync(TimeSpan d, CancellationToken token)
    {
        try { await Task.Delay(d, token).ConfigureAwait(false); } catch { return; }
        // Pump runs on the UI thread, because the queue and running collections are used without
        // locks. The token is checked again in case a newer schedule replaced this one while the
        // post was pending.
        CaldeTo.Core.Infrastructure.UiThread.Post(() => { if (!token.IsCancellationRequested) Pump(); });
    }

    private void UpdateActivity() => _sleep.Set(_running.Count > 0);

    private void ForgetFolder(string key)
    {
        lock (_foldersGate) _createdFolders.Remove(key);
    }

    private async Task EnsureFolderOnceAsync(string key, string relPath, WebDavClient client)
    {
        Task work;
        lock (_foldersGate)
        {
            // ya confirmada; si otro trabajo la está creando, se espera a esa misma tarea
            if (_createdFolders.Contains(key)) return;
            if (!_folderTasks.TryGetValue(key, out var inFlight))
                _folderTasks[key] = inFlight = client.MkcolAsync(relPath);
            work = inFlight;
        }
        try
        {
            await work.ConfigureAwait(false);           // 2xx confirma la carpeta
            // The folder is recorded only after a successful await. If MKCOL throws, the key stays
            // unconfirmed and a later upload tries again.
            lock (_foldersGate) _createdFolders.Add(key);
        }
        finally
        {
            // The entry is removed only if it is still the same task. Every waiter clears its own
            // task, including after a failed MKCOL, so the next attempt sends a new request.
            lock (_foldersGate)
                if (_folderTasks.TryGetValue(key, out var current) && ReferenceEquals(current, work))
                    _folderTasks.Remove(key);
        }
    }

    private async Task EnsureFolderAsync(string folder, WebDavClient client)
    {
        string p = "";
        foreach (var seg in folder.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            // Every ancestor is ensured from the root down. For example, "a/b/c" ensures "a", then
            // "a/b", then "a/b/c", because the server needs each parent to exist before its child.
            p = p.Length == 0 ? seg : p + "/" + seg;
            // Clave por cuenta: cuentas distintas del mismo host con la misma ruta son claves propias.
            await EnsureFolderOnceAsync(client.Auth.User + "|" + p, p, client).ConfigureAwait(false);
        }
    }

    private async Task<SyncOutcome> PerformAsync(SyncJob job, WebDavClient client, Transfer transfer, CancellationToken ct)
    {
        await CaldeTo.Core.Account.NextcloudTunnel.WaitIfNeededAsync().ConfigureAwait(false);

        // Comprobación previa: si el archivo ya está en el servidor, no se sube.
        if (job.Precheck is not null)
        {
            string? existing = null;
            try { existing = await job.Precheck(ct).ConfigureAwait(false); } catch { }
            // If the check fails, the exception is discarded and the job uploads as usual. Only a
            // non-null result skips the upload.
            if (existing is not null) return SyncOutcome.AlreadyThere(existing);
        }

        (string File, bool Temp)? prepared = null;

        try
        {
            string? file;
            bool isTemporary;
            // El prepare es del job (puede dejar un temporal, que este finally borra).
            try
            {
                (file, isTemporary) = await job.Prepare(ct).ConfigureAwait(false);
                // The result of Prepare is stored before anything else can throw. The finally
                // block can then still delete the temporary file when a later step fails or is
                // cancelled.
                prepared = (file, isTemporary);
                // Cancellation requested during Prepare stops the job here, before any folder is
                // created or any PUT is sent.
                ct.ThrowIfCancellationRequested();

                // Crear la carpeta antes del PUT: sin el padre, el PUT da 409.
                string folder = DavPath.ParentOf(job.RemotePath);
                await EnsureFolderAsync(folder, client).ConfigureAwait(false);

                try { await PutAsync(file, job.RemotePath, job.Mtime, client, transfer, ct).ConfigureAwait(false); }
                catch (SyncUploadException ex) when (ex.Kind == SyncUploadErrorKind.Rejected && ex.Code == 409)
                {
                    // 409 con la carpeta en caché: la borraron mientras tanto. Se olvida,
                    // se recrea y se repite el PUT una vez.
                    ForgetFolder(client.Auth.User + "|" + folder);
                    await EnsureFolderAsync(folder, client).ConfigureAwait(false);
                    await PutAsync(file, job.RemotePath, job.Mtime, client, transfer, ct).ConfigureAwait(false);
                }
                return SyncOutcome.Uploaded(job.RemotePath);
            }
            catch (Exception ex) when (TransportErrors.IsCancellation(ex) && ct.IsCancellationRequested)
            {
                // Cancelado por el usuario.
                return SyncOutcome.Failed(new SyncUploadException(SyncUploadErrorKind.Cancelled,
                    UserCancelled));
            }
        }
        catch (Exception ex)
        {
            return SyncOutcome.Failed(ex);
        }
        finally
        {
            if (prepared is { Temp: true })
                try { System.IO.File.Delete(prepared.Value.File); } catch { }
        }
    }

    private sealed record Running(SyncJob Job, CancellationTokenSource Cts, Transfer Transfer);
}
