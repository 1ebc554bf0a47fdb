using System.ServiceProcess;

namespace CaldeTo.VpnService.Service;

/// <summary>
/// El núcleo compartido del servicio, sin nada de Windows service: lo compone la
/// clase que hereda de ServiceBase.
/// </summary>
internal sealed class VpnHost : IAsyncDisposable
{
    private readonly TunnelManager _manager;
    private readonly PipeServer _server;
    private readonly CancellationTokenSource _stop = new();
    private Task? _serverTask;

    /// <param name="pipeName">Nombre del pipe.</param>
    public VpnHost(ConfigStore store, ITunnelBackend backend, string pipeName = "CaldeTo.Vpn")
    {
        _manager = new TunnelManager(store, backend);
        _server = new PipeServer(pipeName, _manager, null, true, null);
    }

    public void Start()
    {
        ServiceLog.Write($"servicio en marcha (versión {typeof(VpnHost).Assembly.GetName().Version})");
        _manager.Start();
        // The pipe server runs in the background with `_stop.Token` and is awaited for at most 3
        // seconds on dispose.
        _serverTask = Task.Run(() => _server.RunAsync(_stop.Token));
        // Un cambio de red puede haber tumbado el túnel: se reintenta si toca.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChanged;
    }

    /// <summary>Lo llama el manejador del SCM al volver del sueño.</summary>
    public void OnResume()
    {
        _manager.Nudge("el equipo ha despertado");
    }

    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        _manager.Nudge("la red ha cambiado");
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing comes first so a network change during shutdown cannot start a new retry.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        _stop.Cancel();
        // Shutdown tears down the tunnel but keeps the user's wish to be connected for the next
        // start.
        await _manager.ShutdownAsync().ConfigureAwait(false);
        if (_serverTask != null)
        {
            try { await _serverTask.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
            catch { }
        }
        _manager.Dispose();
        ServiceLog.Write("servicio parado");
    }
}

/// <summary>
/// La fachada del servicio de Windows: las órdenes del SCM a operaciones del host.
/// El apagado del equipo puede llegar como Shutdown y el de una parada manual como
/// Stop; las dos limpian el túnel.
/// </summary>
internal sealed class VpnWindowsService : ServiceBase
{
    private VpnHost? _host;

    public VpnWindowsService()
    {
        ServiceName = "CaldeToVpn";
        CanStop = true;
        CanShutdown = true;
        CanHandlePowerEvent = true;  // al volver del sueño se reintenta el túnel
        CanPauseAndContinue = false;
        AutoLog = false; // el servicio registra por su cuenta en ServiceLog
    }

    protected override void OnStart(string[] args)
    {
        var store = new ConfigStore(null, true);
        store.EnsureDirectory();
        ServiceLog.Directory = store.DirectoryPath;
        _host = new VpnHost(store, new WireGuardBackend());
        _host.Start();
    }

    protected override void OnStop()
    {
        StopHost();
    }

    protected override void OnShutdown()
    {
        StopHost();
    }

    protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
    {
        // Both resume kinds nudge, and a nudge does nothing unless the tunnel is wanted, down and
        // disconnected.
        if (powerStatus == PowerBroadcastStatus.ResumeAutomatic || powerStatus == PowerBroadcastStatus.ResumeSuspend)
            _host?.OnResume();
        return true;
    }

    private void StopHost()
    {
        // Exchange makes Stop and Shutdown idempotent, so whichever arrives second does nothing.
        var host = Interlocked.Exchange(ref _host, null);
        if (host == null) return;
        // El apagado desmonta adaptadores: que el SCM no lo dé por colgado.
        try { RequestAdditionalTime(15000); } catch (InvalidOperationException) { }
        // The 12-second wait stays inside the 15 seconds requested from the SCM. If it runs out,
        // the service stops with the teardown unfinished.
        host.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(12));
    }
}
