using System.Net.Sockets;
using CaldeTo.Core.Protect;

namespace CaldeTo.VpnService.Service;

/// <summary>
/// El orquestador del túnel: el estado vivo (arriba o no, desde cuándo, último
/// error), quién quiere que esté arriba (persistido) y el reintento con espera
/// creciente. Es lo único que toca el backend, y todas sus operaciones van por una
/// puerta: no puede haber dos conexiones a la vez ni una desconexión metida entre
/// medias de una conexión.
/// </summary>
internal sealed class TunnelManager : IDisposable
{
    private readonly ConfigStore _store;
    private readonly ITunnelBackend _backend;
    /// <summary>
    /// The gate admits one operation at a time for connect, disconnect, shutdown and each retry
    /// attempt. `_statusLock` only protects the status fields and is never held across awaits.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _statusLock = new();

    private string _state = "disconnected";
    private DateTimeOffset? _connectedSince;
    private string? _lastError;
    private string? _lastErrorCode;
    private bool _up;
    private bool _wantedUp;
    private CancellationTokenSource? _retry;
    /// <summary>
    /// The values are seconds. Attempt n waits `RetryDelays[min(n,5)]`, so the waits are 0, 5, 10,
    /// 20, 40 and then 60 seconds from then on.
    /// </summary>
    private static readonly int[] RetryDelays = { 0, 5, 10, 20, 40, 60 };

    /// <summary>Se dispara en cada cambio de estado; el host lo retransmite a los clientes.</summary>
    public event Action<VpnStatus>? StatusChanged;

    public TunnelManager(ConfigStore store, ITunnelBackend backend)
    {
        _store = store;
        _backend = backend;
        // The wish to be connected is read from the store so that it survives a service restart.
        _wantedUp = store.WantedUp;
    }

    public void Start()
    {
        // Leftovers are cleaned before any retry starts, so a stale NRPT rule cannot block
        // resolution of the endpoint.
        _backend.CleanupLeftovers();
        if (_wantedUp && _store.HasConfig) StartRetry("arranque del servicio");
    }

    public VpnStatus GetStatus(bool withStats = false)
    {
        VpnStatus status;
        bool up;
        lock (_statusLock)
        {
            status = new VpnStatus
            {
                State = _state,
                Installed = _store.HasConfig,
                WantedUp = _wantedUp,
                ConnectedSince = _connectedSince,
                LastError = _lastError,
                LastErrorCode = _lastErrorCode
            };
            up = _up;
        }
        if (withStats && up)
        {
            var stats = _backend.ReadStats();
            if (stats is { } s)
            {
                status.RxBytes = s.RxBytes;
                status.TxBytes = s.TxBytes;
                status.LastHandshake = s.LastHandshake;
            }
        }
        return status;
    }

    public async Task<VpnStatus> ConnectAsync(string? configText, CancellationToken ct)
    {
        WireGuardConfig config;
        if (configText != null)
        {
            // The configuration is parsed before taking the gate, so invalid text fails without
            // cancelling the retry or touching the stored configuration.
            config = Parse(configText);
        }
        else
        {
            var stored = _store.LoadConfig() ?? throw new TunnelException("no_config", "No hay configuración guardada");
            config = Parse(stored);
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            CancelRetry();
            // The configuration is saved only once it has parsed, and before applying it, so it is
            // kept even if the connection fails.
            if (configText != null) _store.SaveConfig(config.ToText());
            SetWantedUp(true);
            // Sin config nueva y ya conectado: no se corta lo que hay.
            if (configText == null && _up && CurrentState == "connected")
                return GetStatus();
            await ApplyLockedAsync(config, ct).ConfigureAwait(false);
        }
        finally
        {
            // The parsed configuration is wiped on every path, including the early return.
            config.Wipe();
            _gate.Release();
        }
        return GetStatus();
    }

    public async Task<VpnStatus> DisconnectAsync(bool forget)
    {
        // This waits without a token, so a disconnect always waits for an ongoing connect to
        // finish and cannot be abandoned.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            CancelRetry();
            SetWantedUp(false);
            if (_up || CurrentState != "disconnected")
            {
                SetState("disconnecting");
                SafeTeardown();
            }
            if (forget) _store.DeleteConfig();
            lock (_statusLock)
            {
                _up = false;
                _connectedSince = null;
                // The last error is cleared because a disconnect the user asked for is not an
                // error state.
                _lastError = _lastErrorCode = null;
            }
            ServiceLog.Write($"stopTunnel reason={(forget ? "remove" : "user")}");
            // force: tras "no querer" hay que avisar aunque ya esté desconectada.
            SetState("disconnected", force: true);
        }
        finally
        {
            _gate.Release();
        }
        return GetStatus();
    }

    /// <summary>Bajada por el apagado del servicio: no toca la voluntad.</summary>
    public async Task ShutdownAsync()
    {
        // The retry is cancelled before taking the gate so that a retry loop waiting on the gate
        // gives up rather than running before shutdown.
        CancelRetry();
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_up || CurrentState != "disconnected")
            {
                SafeTeardown();
                ServiceLog.Write("stopTunnel reason=service");
            }
            lock (_statusLock) { _up = false; _connectedSince = null; }
            // Unlike DisconnectAsync, this does not change `_wantedUp` or the stored wish, so the
            // tunnel comes back on the next start.
            SetState("disconnected");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>La red o el sueño han interrumpido el túnel: reintenta si toca.</summary>
    public void Nudge(string reason)
    {
        // These checks run without the gate. StartRetry re-checks under the gate before applying
        // anything.
        if (_wantedUp && !_up && CurrentState == "disconnected" && _store.HasConfig)
            StartRetry(reason);
    }

    private async Task ApplyLockedAsync(WireGuardConfig config, CancellationToken ct)
    {
        var plan = VpnRoutePlan.From(config);
        var wasUp = _up;
        // Al renegociar con el túnel ya arriba se dice "reconfigurando": así en los
        // logs se distingue de una conexión de cero, y la IU no parpadea a
        // "conectando" de más.
        SetState(wasUp ? "reasserting" : "connecting");
        ServiceLog.Write("startTunnel " + config.Describe()); ServiceLog.Write("plan: " + plan.Describe());
        try
        {
            await _backend.ApplyAsync(config, plan, ct).ConfigureAwait(false);
            // All connected fields are set in one lock so GetStatus never sees `_up` true without
            // a start time.
            lock (_statusLock) { _up = true; _connectedSince = DateTimeOffset.Now; _lastError = _lastErrorCode = null; }
            ServiceLog.Write("adapter OK, túnel arriba");
            SetState("connected");
        }
        catch (Exception e)
        {
            // Lo que se haya montado no puede quedarse medio hecho.
            ServiceLog.Write("adapter FAILED: " + e.Message);
            SafeTeardown();
            var code = e is TunnelException te ? te.Code : "internal";
            lock (_statusLock)
            {
                _up = false;
                _connectedSince = null;
                _lastError = e.Message;
                _lastErrorCode = code;
            }
            SetState("disconnected", force: true);
            // Callers always receive a TunnelException, and other errors take the code "internal".
            if (e is TunnelException) throw;
            throw new TunnelException(code, e.Message, e);
        }
    }

    /// <summary>
    /// Una config guardada que el servicio no entiende deja el túnel en reposo —no
    /// se reintenta en bucle— pero no se borra.
    /// </summary>
    private static WireGuardConfig Parse(string text)
    {
        try { return WireGuardConfig.Parse(text); }
        catch (WireGuardConfigException e) { throw new TunnelException("invalid_config", e.Message, e); }
    }

    private void SafeTeardown()
    {
        try { _backend.Teardown(); }
        catch (Exception e) { ServiceLog.Write("error al bajar el túnel: " + e.Message); }
    }

    private void StartRetry(string reason)
    {
        CancelRetry();
        // Un ciclo POR arranque (token propio): un retry anterior que siguiera
        // vivo ya no puede reaplicar encima del túnel recién montado por una
        // conexión manual.
        var cts = new CancellationTokenSource();
        // Only the newest loop's source is kept in `_retry`. CancelRetry cancels it but never
        // disposes it.
        _retry = cts;
        ServiceLog.Write($"levantando el túnel guardado ({reason})");
        _ = Task.Run(async () =>
        {
            for (var attempt = 0; !cts.IsCancellationRequested; attempt++)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(RetryDelays[Math.Min(attempt, RetryDelays.Length - 1)]), cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                try { await _gate.WaitAsync(cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                try
                {
                    // This re-check under the gate lets a manual disconnect or connect that got in
                    // first end this loop.
                    if (!_wantedUp || _up) return;
                    var stored = _store.LoadConfig();
                    if (stored == null) return;  // la config desapareció: no hay nada que hacer
                    var config = Parse(stored);
                    try
                    {
                        await ApplyLockedAsync(config, cts.Token).ConfigureAwait(false);
                        return;
                    }
                    finally { config.Wipe(); }
                }
                catch (TunnelException e) when (e.Code == "invalid_config")
                {
                    // En reposo (ver Parse): se reintentará al despertar o al
                    // reconectar a mano.
                    return;
                }
                catch (Exception e)
                {
                    // Any other failure is logged, and the loop continues with the next, longer
                    // delay.
                    ServiceLog.Write($"reintento {attempt + 1} sin éxito: {e.Message}");
                }
                finally { _gate.Release(); }
            }
        });
    }

    private void CancelRetry()
    {
        // Exchange ensures each source is cancelled at most once, even if two callers race.
        var r = Interlocked.Exchange(ref _retry, null);
        if (r == null) return;
        r.Cancel();
    }

    private string CurrentState { get { lock (_statusLock) return _state; } }

    /// <summary>
    /// La voluntad se persiste en cada cambio y no solo al cerrar: si el servicio
    /// se reinicia, al volver recuerda si el usuario dejó el túnel arriba.
    /// </summary>
    private void SetWantedUp(bool value)
    {
        _wantedUp = value;
        _store.WantedUp = value;
    }

    private void SetState(string state, bool force = false)
    {
        lock (_statusLock)
        {
            // Repeating the same state sends no event unless `force` is set. The event is raised
            // outside the lock because handlers call GetStatus.
            if (_state == state && !force) return;
            _state = state;
        }
        try { StatusChanged?.Invoke(GetStatus()); }
        catch (Exception e) { ServiceLog.Write("aviso de estado fallido: " + e.Message); }
    }

    public void Dispose()
    {
        CancelRetry();
        _gate.Dispose();
    }
}
