using System.Net;
using System.Net.Sockets;
using CaldeTo.Core.Protect;
using CaldeTo.VpnService.Native;

namespace CaldeTo.VpnService.Service;

/// <summary>
/// Implementación del <see cref="ITunnelBackend"/> sobre WireGuardNT: crea el
/// adaptador (o lo reaprovecha), aplica la configuración, le pone las direcciones y
/// rutas, el DNS y, si aplica, la regla NRPT, y deshace todo al cerrar.
/// </summary>
internal sealed class WireGuardBackend : ITunnelBackend
{
    public const string AdapterName = "CaldeTo";

    // Guid estable del adaptador.
    public static readonly Guid AdapterGuid = new("6e7b9d2a-3c41-4f0b-9b1e-5a2d7c8e4f10");

    private readonly bool _requireSignedDll;
    private WireGuardNt? _wg;
    private IntPtr _adapter;
    private bool _nrptActive;

    public WireGuardBackend(bool requireSignedDll = true)
    {
        _requireSignedDll = requireSignedDll;
    }

    public async Task ApplyAsync(WireGuardConfig config, VpnRoutePlan plan, CancellationToken ct)
    {
        var endpoints = new List<IPEndPoint?>();
        // Endpoints are resolved before the driver is loaded or the adapter is touched, so a name
        // that does not resolve leaves the machine unchanged. The list keeps one entry per peer,
        // in peer order, with null where a peer has no Endpoint.
        foreach (var p in config.Peers) endpoints.Add(p.Endpoint is { } e ? await ResolveAsync(e, ct).ConfigureAwait(false) : null);
        // At least one peer must have a resolvable endpoint. Peers without one are still passed to
        // the buffer builder as null entries.
        if (endpoints.All(e => e == null)) throw new TunnelException("endpoint", "Ningún peer tiene Endpoint");

        var wg = LoadDriver();

        // The adapter handle is kept across calls, so a reconnect reuses the existing adapter and
        // only sends it a new configuration.
        if (_adapter == IntPtr.Zero)
        {
            try
            {
                _adapter = wg.CreateAdapter(AdapterName, AdapterName, AdapterGuid);
            }
            catch (Exception e)
            {
                throw new TunnelException("driver", "No se pudo crear el adaptador: " + e.Message, e);
            }
            wg.SetAdapterLogging(_adapter);
            ServiceLog.Write($"adaptador «{AdapterName}» creado (WireGuardNT {wg.RunningDriverVersion() ?? "?"})");
        }

        // The buffer holds the configuration in plain form and is cleared in the finally block
        // whether or not the driver accepts it.
        var buffer = WireGuardConfigBuffer.Build(config, endpoints);
        try
        {
            wg.SetConfiguration(_adapter, buffer);
            // The state is set only after the configuration has been applied, so the adapter never
            // comes up with an old or empty peer set.
            wg.SetAdapterState(_adapter, WireGuardNt.AdapterStateUp);
        }
        catch (Exception e)
        {
            throw new TunnelException("driver", "No se pudo configurar WireGuard: " + e.Message, e);
        }
        finally
        {
            Array.Clear(buffer);
        }

        // The LUID is read after the adapter is up because every IP Helper call below takes it as
        // the key.
        var luid = wg.GetAdapterLuid(_adapter);
        try
        {
            await ConfigureInterfaceAsync(luid, plan, ct).ConfigureAwait(false);
        }
        catch (TunnelException)
        {
            // TunnelExceptions from the interface step already carry a specific code, so they are
            // rethrown as they are and not wrapped as "network".
            throw;
        }
        catch (Exception e)
        {
            throw new TunnelException("network", "No se pudo configurar la red del túnel: " + e.Message, e);
        }

        try
        {
            IpHelper.SetDns(luid, plan.DnsServers);
            // The NRPT rule is added or removed to match the current plan. The `_nrptActive` flag
            // records what this instance has put in place so that Teardown and ResolveAsync know
            // to undo it.
            if (plan.UseNrptCatchAll)
            {
                Nrpt.Add(plan.NrptServers);
                _nrptActive = true;
            }
            else if (_nrptActive)
            {
                Nrpt.Remove();
                _nrptActive = false;
            }
            // The cache is flushed last so that answers cached before the DNS and NRPT change are
            // not reused.
            IpHelper.FlushDnsCache();
        }
        catch (Exception e)
        {
            throw new TunnelException("dns", "No se pudo configurar el DNS del túnel: " + e.Message, e);
        }
    }

    /// <summary>
    /// La pila de IP de Windows necesita un momento para ver la IPv4 del adaptador:
    /// reintenta unas cuantas veces.
    /// </summary>
    private static async Task ConfigureInterfaceAsync(ulong luid, VpnRoutePlan plan, CancellationToken ct)
    {
        const ushort AF_INET = 2, AF_INET6 = 23;

        // The loop polls up to 40 times with a 50 ms delay, about 2 seconds in total, before
        // giving up. Cancelling `ct` ends the wait early with OperationCanceledException.
        for (var attempt = 0; IpHelper.GetInterface(luid, AF_INET) == null; attempt++)
        {
            if (attempt >= 40) throw new TunnelException("network", "El adaptador no tiene IPv4");
            await Task.Delay(50, ct).ConfigureAwait(false);
        }

        var ipv6 = IpHelper.GetInterface(luid, AF_INET6) != null;

        // Métrica 0 en ambas familias.
        IpHelper.SetMetricAndMtu(luid, AF_INET, VpnRoutePlan.InterfaceMetric, (uint)plan.Mtu);
        // IPv6 requires an MTU of at least 1280, so a plan MTU of 1200 still becomes 1280 on the
        // IPv6 interface while IPv4 keeps 1200.
        if (ipv6) IpHelper.SetMetricAndMtu(luid, AF_INET6, VpnRoutePlan.InterfaceMetric, (uint)Math.Max(plan.Mtu, 1280));

        // Direcciones y rutas: las IPv6 solo si el adaptador tiene IPv6.
        IpHelper.SetAddresses(luid, plan.Addresses.Where(a => a.IsIPv4 || ipv6));
        IpHelper.SetRoutes(luid, plan.Routes, ipv6);
        if (!ipv6 && plan.FullTunnelV6) ServiceLog.Write("IPv6 desactivado en el adaptador: las rutas ::/1 y 8000::/1 no se ponen");
    }

    /// <summary>
    /// Resuelve el host a una IP y devuelve siempre un endpoint numérico. Si no se
    /// resuelve con la regla NRPT puesta, la quita y reintenta una vez.
    /// </summary>
    private async Task<IPEndPoint> ResolveAsync(WireGuardEndpoint endpoint, CancellationToken ct)
    {
        // A literal IP is used as is and never goes through DNS, so NRPT cannot affect it.
        if (IPAddress.TryParse(endpoint.Host, out var literal)) return new IPEndPoint(literal, endpoint.Port);

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each attempt gets its own 10-second limit linked to `ct`. A timeout surfaces as
                // OperationCanceledException while `ct` itself is not cancelled, which the filter
                // below treats as a failed lookup.
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                var addresses = await Dns.GetHostAddressesAsync(endpoint.Host, timeout.Token).ConfigureAwait(false);
                // IPv4 primero; si no hay, IPv6.
                var best = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                    ?? addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6)
                    ?? throw new SocketException(11001);
                return new IPEndPoint(best, endpoint.Port);
            }
            catch (Exception e) when ((e is SocketException || e is OperationCanceledException) && !ct.IsCancellationRequested)
            {
                // La regla NRPT puede impedir resolver el endpoint: se quita y se reintenta.
                if (attempt == 0 && _nrptActive)
                {
                    Nrpt.Remove();
                    _nrptActive = false;
                    continue;
                }
                throw new TunnelException("endpoint", $"No se encuentra {endpoint.Host}: {e.Message}", e);
            }
        }
    }

    private WireGuardNt LoadDriver()
    {
        // The loaded driver library is cached for the lifetime of the backend and loaded only
        // once.
        if (_wg != null) return _wg;
        try
        {
            _wg = WireGuardNt.Load(null, _requireSignedDll);
            _wg.EnableLogging();
            return _wg;
        }
        catch (Exception e)
        {
            throw new TunnelException("driver", "No se pudo cargar wireguard.dll: " + e.Message, e);
        }
    }

    public void Teardown()
    {
        // `Nrpt.IsPresent` is also checked so that a rule left by a failed run or another instance
        // is removed even when the flag is false.
        if (_nrptActive || Nrpt.IsPresent)
        {
            try { Nrpt.Remove(); } catch (Exception e) { ServiceLog.Write("no se pudo quitar la regla NRPT: " + e.Message); }
            _nrptActive = false;
        }
        // No se quitan las direcciones ni las rutas: desaparecen con el adaptador
        // al cerrarlo.
        if (_adapter != IntPtr.Zero && _wg != null)
        {
            // Failure to bring the adapter down is ignored so the adapter still gets closed and
            // the handle cleared.
            try { _wg.SetAdapterState(_adapter, WireGuardNt.AdapterStateDown); } catch { }
            _wg.CloseAdapter(_adapter);
            _adapter = IntPtr.Zero;
        }
        // The flush runs even when there was no adapter, so resolver answers from the tunnel do
        // not outlive it.
        IpHelper.FlushDnsCache();
    }

    public TunnelStats? ReadStats()
    {
        // With no adapter there are no statistics, and the result is null, not zeros.
        if (_adapter == IntPtr.Zero || _wg == null) return null;
        byte[]? buffer = null;
        try
        {
            buffer = _wg.GetConfiguration(_adapter);
            return WireGuardConfigBuffer.ReadStats(buffer);
        }
        catch (Exception e)
        {
            ServiceLog.Write("no se pudieron leer las estadísticas: " + e.Message);
            return null;
        }
        finally
        {
            // The configuration buffer is cleared even when parsing the statistics fails.
            if (buffer != null) Array.Clear(buffer);
        }
    }

    /// <summary>
    /// Quita una regla NRPT de una ejecución anterior que no llegó a limpiar.
    /// </summary>
    public void CleanupLeftovers()
    {
        try
        {
            if (Nrpt.IsPresent) { ServiceLog.Write("quitando la regla NRPT de una ejecución anterior"); Nrpt.Remove(); }
        }
        catch (Exception e) { ServiceLog.Write("no se pudo limpiar la regla NRPT: " + e.Message); }
    }

    /// <summary>
    /// Carga temporal del controlador para desinstalarlo.
    /// </summary>
    public static void DeleteDriverIfUnused()
    {
        try
        {
            // This always loads with signature checking on, regardless of `_requireSignedDll`.
            // Errors are only logged.
            var wg = WireGuardNt.Load(null, true);
            if (wg.DeleteDriver()) ServiceLog.Write("controlador de WireGuardNT eliminado");
        }
        catch (Exception e) { ServiceLog.Write("controlador de WireGuardNT no eliminado: " + e.Message); }
    }
}
