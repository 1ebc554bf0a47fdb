using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;

namespace CaldeTo.Core.Protect;

/// <summary>
/// La interfaz de Cloud Protect: el estado del túnel <em>en vivo</em> (Connecting / Connected / Reasserting
/// / Disconnecting / Invalid), el modo de protección y el avance del aprovisionado.
/// </summary>
/// <remarks>
/// El túnel lo levanta el servicio de Windows (<c>CaldeTo.Vpn</c>) con la configuración que da el panel.
/// </remarks>
public sealed partial class ProtectShield : ObservableObject, IShield
{
    [ObservableProperty]
    private ShieldStatus _status;

    [ObservableProperty]
    private bool _isWorking;

    [ObservableProperty]
    private ShieldTraffic _traffic;

    [ObservableProperty]
    private ShieldLevel _level;

    [ObservableProperty]
    private bool _userOff;

    [ObservableProperty]
    private ShieldTraffic? _activeTraffic;

    [ObservableProperty]
    private string? _exitName;

    [ObservableProperty]
    private string? _exitCountry;

    [ObservableProperty]
    private string? _notice;

    [ObservableProperty]
    private DateTimeOffset? _connectedSince;

    [ObservableProperty]
    private VpnServiceAvailability _serviceAvailability;

    [ObservableProperty]
    private bool _isInstallingService;

    private readonly VpnServiceClient? _client;
    private Task? _inflight;
    private volatile bool _isOnMirror;
    private volatile bool _userOffMirror;
    private DateTime _lastRepair = DateTime.MinValue;

    private const string BlockPage = "0.0.0.0";
    private const string SafeSearchAnswer = "216.239.38.120";

    /// <summary>El shield compartido por la ventana y el arranque — basta con uno: hay un túnel por PC.</summary>
    public static ProtectShield? Shared { get; private set; }

    /// <summary>
    /// Crea el shield (una sola vez) y lo registra como el de la nube.
    /// </summary>
    /// <returns>El shield de este proceso.</returns>
    public static ProtectShield Initialize()
    {
        // Repeat calls return the same instance and re-register it as current.
        Shared ??= new ProtectShield();
        Shield.Current = Shared;
        return Shared;
    }

    private ProtectShield()
    {
        // An unparsable or missing saved value falls back to the default mode and Moderate level.
        Traffic = ShieldTrafficExtensions.ParseTraffic(AppSettings.GetString(Keys.Traffic)) ?? default;
        Level = ShieldLevelExtensions.ParseLevel(AppSettings.GetString(Keys.Level)) ?? ShieldLevel.Moderate;
        UserOff = AppSettings.GetBool(Keys.UserOff) ?? false;
        ActiveTraffic = ShieldTrafficExtensions.ParseTraffic(AppSettings.GetString(Keys.Active));
        ExitName = AppSettings.GetString(Keys.ExitName);
        ExitCountry = AppSettings.GetString(Keys.ExitCountry);

        // Si cambia lo que la cuenta exige de la VPN, cambian el aviso y los textos.
        AppSettings.Changed += key =>
        {
            if (key == Keys.RequiresVpn) UiThread.Post(RaiseDerived);
        };

        // El túnel se maneja por el servicio del sistema.
        _client = new VpnServiceClient("CaldeTo.Vpn");
        // Service events arrive off the UI thread and are posted there before touching observable
        // properties.
        _client.StatusChanged += s => UiThread.Post(() => ApplyServiceStatus(s));
        _client.AvailabilityChanged += available => UiThread.Post(() => OnServiceAvailabilityChanged(available));
        _client.StartWatching();
        // Fire and forget: availability is filled in asynchronously after construction.
        _ = RefreshServiceAvailabilityAsync();
    }

    /// <summary>El túnel está levantado (el estado <em>vivo</em> de la interfaz).</summary>
    public bool IsOn => Status == ShieldStatus.Connected;

    /// <summary>El túnel está a medio camino (<c>connecting</c>/<c>reasserting</c>/<c>disconnecting</c>).</summary>
    public bool IsTransitioning => IsWorking || Status is ShieldStatus.Connecting
        or ShieldStatus.Reasserting or ShieldStatus.Disconnecting;

    /// <summary>
    /// El modo de protección <em>realmente</em> en vigor: en cada estado que no sea <em>conectado</em> es
    /// el elegido (aún no hay nada que contar), y mientras lo está pasa a <see cref="ActiveTraffic"/> — el
    /// que de verdad aplicó la configuración, que puede ser más prudente que el elegido si el servidor no
    /// admitió el modo pedido.
    /// </summary>
    public ShieldTraffic DisplayTraffic => IsOn ? (ActiveTraffic ?? Traffic) : Traffic;

    /// <summary>
    /// Solo sin el Shield y desconectado: la nube exige la VPN y no hay túnel.
    /// </summary>
    public bool CloudCutOff => !IsOn && !IsTransitioning && AccountSession.StoredRequiresVpn == true;

    /// <summary>El servicio del túnel responde. Sin servicio no hay Protect que poner en marcha.</summary>
    public bool IsServiceAvailable => ServiceAvailability == VpnServiceAvailability.Available;

    /// <summary>El título de la ventana.</summary>
    public string Headline
    {
        get
        {
            // Checked before IsTransitioning so changes to a live tunnel read as applying, not
            // connecting.
            if (IsWorking && IsOn) return Loc.T("Aplicando cambios…");
            if (IsTransitioning) return Loc.T("Conectando…");
            if (!IsOn) return Loc.T("Protect desactivado");
            return DisplayTraffic switch
            {
                ShieldTraffic.DnsOnly => Loc.T("Navegación segura"),
                ShieldTraffic.FullTraffic => Loc.T("Protegido"),
                _ => Loc.T("Tu nube, protegida"),
            };
        }
    }

    /// <summary>La línea de detalle bajo el título.</summary>
    public string Subline
    {
        get
        {
            if (IsTransitioning) return Loc.T("Preparando una conexión cifrada…");
            if (!IsOn)
                return CloudCutOff
                    ? Loc.T("Tu nube solo acepta conexiones a través de Protect: actívalo para ver tus fotos y archivos.")
                    : Loc.T("Actívalo para proteger tu conexión.");
            return DisplayTraffic switch
            {
                ShieldTraffic.DnsOnly => Loc.T("Tu nube va cifrada y las webs peligrosas se bloquean en todo el PC."),
                ShieldTraffic.FullTraffic => Loc.T("Todo tu tráfico va cifrado y tu IP queda oculta."),
                _ => Loc.T("Tus fotos y archivos viajan cifrados. Lo demás, como siempre."),
            };
        }
    }

    private void RaiseDerived()
    {
        OnPropertyChanged(nameof(IsOn));
        OnPropertyChanged(nameof(IsTransitioning));
        OnPropertyChanged(nameof(DisplayTraffic));
        OnPropertyChanged(nameof(CloudCutOff));
        OnPropertyChanged(nameof(Headline));
        OnPropertyChanged(nameof(Subline));
    }

    partial void OnStatusChanged(ShieldStatus value)
    {
        // Keeps the IShield.IsOn mirror in step on the UI thread before derived properties are
        // raised.
        _isOnMirror = value == ShieldStatus.Connected;
        RaiseDerived();
    }

    partial void OnIsWorkingChanged(bool value) => RaiseDerived();

    partial void OnTrafficChanged(ShieldTraffic value) => RaiseDerived();

    /// <summary>
    /// UserOff raises no derived texts; only the cross-thread mirror follows it.
    /// </summary>
    partial void OnUserOffChanged(bool value) => _userOffMirror = value;

    partial void OnActiveTrafficChanged(ShieldTraffic? value) => RaiseDerived();

    // El puente de la nube: estos miembros se leen también desde el hilo de la petición, así que el
    // espejo se actualiza en el setter, no se lee de las propiedades observables.
    bool IShield.IsOn => _isOnMirror;

    bool IShield.UserOff => _userOffMirror;

    Task<bool> IShield.EnsureUpForCloudAsync(TimeSpan? timeout) =>
        OnUi(() => EnsureUpForCloudAsync(timeout ?? TimeSpan.FromSeconds(25)));

    void IShield.Repair() => OnUi(async () => { await RepairAsync(); return true; });

    Task IShield.SignOutAsync() => OnUi(async () => { await SignOutAsync(); return true; });

    /// <summary>
    /// Lleva la operación al hilo de la UI si hace falta: el puente llega desde el hilo de la petición,
    /// y la interfaz escucha los cambios de estas propiedades.
    /// </summary>
    private static Task<T> OnUi<T>(Func<Task<T>> work) =>
        UiThread.HasAccess ? work() : UiThread.RunAsync(work).Unwrap();

    // --- La vida de Protect: el interruptor ---

    /// <summary>
    /// Activa el Protect: retira el «lo he apagado yo» y levanta la interfaz del túnel con la
    /// configuración del panel.
    /// </summary>
    public async Task TurnOnAsync()
    {
        // Clearing the user's off flag first lets EnsureUpForCloudAsync bring the tunnel up again
        // later.
        SetUserOff(false);
        Notice = null;
        await BringUpAsync();
    }

    /// <summary>
    /// Desactiva el Protect: apaga la interfaz del túnel y deja constancia de que ha sido el usuario
    /// (<see cref="UserOff"/>).
    /// </summary>
    public async Task TurnOffAsync()
    {
        // The flag is saved before stopping, so the cloud bridge will not reconnect even if
        // stopping fails.
        SetUserOff(true);
        await StopTunnelAsync();
    }

    /// <summary>
    /// Aplica un modo y un filtro elegidos. Si el Protect está encendido lo aplica enseguida; si no, lo
    /// deja elegido para el próximo encendido (<see cref="BringUpAsync"/> pide la configuración con ese
    /// modo). Un cambio idéntico al vigor no hace nada — la interfaz solo escribe cuando algo cambia.
    /// </summary>
    /// <param name="traffic">Modo de protección (los parámetros omitidos se quedan como están).</param>
    /// <param name="level">Nivel del filtro.</param>
    public async Task ChooseAsync(ShieldTraffic? traffic = null, ShieldLevel? level = null)
    {
        var previousTraffic = Traffic;
        var previousLevel = Level;

        if (traffic is { } t)
        {
            Traffic = t;
            AppSettings.Set(Keys.Traffic, t.RawValue());
        }

        if (level is { } l)
        {
            Level = l;
            AppSettings.Set(Keys.Level, l.RawValue());
        }

        // Level only matters for modes that filter. For example, with a non-filtering mode,
        // changing only the level counts as unchanged and no reprovisioning happens.
        var unchanged = previousTraffic == Traffic
            && (!ShieldTrafficExtensions.Filters(Traffic) || previousLevel == Level);

        // Solo se reaplica si el Protect está encendido o levantándose; apagado, la elección queda
        // para el próximo encendido.
        if (unchanged || !(IsOn || Status is ShieldStatus.Connecting or ShieldStatus.Reasserting)) return;

        Notice = null;
        await BringUpAsync(force: true);
    }

    /// <summary>
    /// El puente de la nube: si el Protect no está configurado o lo ha apagado el usuario, <b>no</b> lo
    /// levanta. Si no, levanta la interfaz y espera a que quede conectada.
    /// </summary>
    /// <param name="timeout">Lo que espera a que suba.</param>
    /// <returns>El túnel está arriba al volver.</returns>
    public async Task<bool> EnsureUpForCloudAsync(TimeSpan timeout)
    {
        // Not configured or switched off by the user: the current state is reported without
        // bringing the tunnel up.
        if (!Shield.IsConfigured || UserOff) return IsOn;
        if (IsOn) return true;

        if (!await BringUpAsync()) return false;
        return await WaitUntilConnectedAsync(timeout);
    }

    /// <summary>«La nube no contesta por el túnel»: pide otra configuración, como mucho una vez cada cinco minutos.</summary>
    public async Task RepairAsync()
    {
        // Throttle: one repair per 300 seconds, and only while connected and not switched off by
        // the user. _lastRepair starts at MinValue, so the first repair always passes.
        if (!IsOn || UserOff || (DateTime.UtcNow - _lastRepair).TotalSeconds <= 300) return;
        _lastRepair = DateTime.UtcNow;
        Log.Write("Protect", "La nube no contesta por el túnel: se pide otra configuración");

        await BringUpAsync(force: true);
    }

    /// <summary>Espera a que el Protect esté en vigor, por si lo está terminando de levantar.</summary>
    public async Task<bool> WaitUntilConnectedAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Polls every 400 ms. For example, a 25 s timeout allows about 62 checks, and the state is
        // checked once more after the deadline.
        while (DateTime.UtcNow < deadline)
        {
            if (IsOn) return true;
            await Task.Delay(400);
        }

        return IsOn;
    }

    // --- Cerrar la sesión ---

    /// <summary>
    /// Cerrar la sesión apaga la conexión y borra la configuración guardada, para que una cuenta nueva en
    /// el mismo PC no herede el Protect de la anterior. Cada paso por su lado: si uno falla, el resto sigue.
    /// </summary>
    public async Task SignOutAsync()
    {
        // Stopping waits for any in-flight bring-up first, so the service config is not removed
        // under a running connect.
        await StopTunnelAsync();

        // La configuración del túnel la borra el servicio.
        if (_client != null && await EnsureServiceAsync())
        {
            try
            {
                var reply = await _client.RemoveAsync();
                ApplyServiceStatus(reply.Status);
            }
            catch (Exception e)
            {
                Log.Write("Protect", "no se pudo borrar la configuración del túnel: " + e.Message);
            }
        }

        // Each step runs even if an earlier one failed. The local record is cleared so a later
        // account on this PC starts unprovisioned. Traffic and Level are kept.
        foreach (var key in new[] { Keys.Installed, Keys.Active, Keys.ExitName, Keys.ExitCountry, Keys.UserOff })
            AppSettings.Remove(key);
        UserOff = false;

        ActiveTraffic = null;
        ExitName = ExitCountry = null;
        Notice = null;
        RaiseDerived();
    }

    // --- El filtro de la ficha del Protect ---

    /// <summary>
    /// Comprueba que el filtro está funcionando de verdad: pide por el DNS del sistema un nombre inventado
    /// <em>en cada petición</em> (con un nombre repetido contestaría la caché) y mira lo que contesta:
    /// <c>0.0.0.0</c> significa que el filtro bloquea. En el nivel estricto mira además que la búsqueda
    /// segura de Google esté forzada.
    /// </summary>
    /// <returns><c>null</c> sin Protect o con el filtro apagado; si no, el resultado de la prueba.</returns>
    public async Task<FilterCheck?> CheckFilterAsync()
    {
        // Returns null when not on, when the effective mode does not filter, or when the level is
        // None. The mode applied by the server takes precedence over the chosen one.
        if (!IsOn || !(ActiveTraffic ?? Traffic).Filters() || Level == ShieldLevel.None) return null;

        // Un nombre nuevo en cada prueba: la caché no puede contestar por el filtro.
        var nonce = "alsalix" + RandomNonce();
        Task<List<string>> resolveProbe(string suffix) => ResolveAsync(nonce + suffix);

        switch (Level)
        {
            case ShieldLevel.Basic:
            {
                // At this level the probe counts as blocked only when the answer contains
                // BlockPage. An empty answer counts as not working.
                var answer = await resolveProbe(".malware.testcategory.com");
                return answer.Contains(BlockPage) ? FilterCheck.Working : FilterCheck.NotWorking;
            }
            case ShieldLevel.Moderate:
            {
                var answer = await resolveProbe(".doubleclick.net");
                return answer.Contains(BlockPage) ? FilterCheck.Working : FilterCheck.NotWorking;
            }
            case ShieldLevel.Strict:
            {
                // En paralelo: son dos comprobaciones independientes y el timeout se paga una sola vez.
                var ads = resolveProbe(".doubleclick.net");
                var google = ResolveAsync("www.google.com");
                await Task.WhenAll(ads, google);
                var adBlocked = ads.Result.Contains(BlockPage);
                var searchRedirected = google.Result.Contains(SafeSearchAnswer);
                return (adBlocked, searchRedirected) switch
                {
                    (true, true) => FilterCheck.Working,
                    (true, false) => FilterCheck.PartiallyWorking,
                    _ => FilterCheck.NotWorking,
                };
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Un número aleatorio distinto de cero para el nombre de la prueba.
    /// </summary>
    private static uint RandomNonce()
    {
        Span<byte> bytes = stackalloc byte[4];
        uint value;
        // Zero is redrawn. Four random bytes give a uint from 1 to 4294967295.
        do
        {
            RandomNumberGenerator.Fill(bytes);
            value = BitConverter.ToUInt32(bytes);
        } while (value == 0);
        return value;
    }

    /// <summary>Las direcciones que contesta <paramref name="host"/> por el DNS del sistema, vacío si no contesta nadie.</summary>
    private static Task<List<string>> ResolveAsync(string host) => SystemDnsResolver.ResolveIPv4Async(host);

    // --- El servicio del túnel ---

    /// <summary>Comprueba que el servicio del túnel responde y deja su disponibilidad a la vista.</summary>
    private async Task RefreshServiceAvailabilityAsync()
    {
        if (_client == null) return;
        var state = await Task.Run(VpnServiceControl.QueryState);

        // The client already sees the service, so the SCM state is not needed.
        if (_client.IsAvailable)
        {
            ServiceAvailability = VpnServiceAvailability.Available;
            return;
        }

        // Si el sistema dice que corre, se le saluda antes de darlo por perdido.
        if (state == VpnServiceState.Running && await HelloAsync()) return;

        ServiceAvailability = state switch
        {
            VpnServiceState.NotInstalled => VpnServiceAvailability.NotInstalled,
            VpnServiceState.Stopped or VpnServiceState.StopPending => VpnServiceAvailability.Stopped,
            VpnServiceState.StartPending => VpnServiceAvailability.Unknown,
            _ => VpnServiceAvailability.Unreachable,
        };
    }

    // El servicio se fue: hasta que vuelva no hay túnel que dar por conectado.
    private void OnServiceAvailabilityChanged(bool available)
    {
        if (available)
        {
            ServiceAvailability = VpnServiceAvailability.Available;
            return;
        }

        // Without a service the tunnel state is unknown, so the shown status drops to Invalid
        // until the next report.
        Status = ShieldStatus.Invalid;
        ConnectedSince = null;
        _ = RefreshServiceAvailabilityAsync();
    }

    /// <summary>
    /// El servicio responde al saludo. Si está parado, intenta arrancarlo y lo vuelve a saludar un rato.
    /// </summary>
    private async Task<bool> EnsureServiceAsync()
    {
        if (_client == null) return false;
        if (_client.IsAvailable) return true;

        if (await HelloAsync()) return true;

        // No responde: o está arrancando o parado. Se pregunta al SCM antes de insistir.
        var state = await Task.Run(VpnServiceControl.QueryState);
        // Only a stopped service is started here. A running service gets 3 retries, and a starting
        // one gets 20.
        if (state == VpnServiceState.Stopped)
        {
            Log.Write("Protect", "el servicio de Protect está parado: se arranca");
            if (await Task.Run(VpnServiceControl.TryStart))
                // El arranque da un par de pasos antes de tener pipe: se espera en tramos cortos.
                state = VpnServiceState.StartPending;
        }

        // Retries are 500 ms apart. For example, 20 attempts wait about 10 s, 3 about 1.5 s, and
        // any other state gives up at once.
        var attempts = state switch
        {
            // Al arrancar, el servicio tarda en abrir el pipe: se le da más margen.
            VpnServiceState.StartPending => 20,
            VpnServiceState.Running => 3,
            _ => 0,
        };
        for (var i = 0; i < attempts; i++)
        {
            await Task.Delay(500);
            if (await HelloAsync()) return true;
        }

        await RefreshServiceAvailabilityAsync();
        return false;
    }

    private async Task<bool> HelloAsync()
    {
        if (_client == null) return false;
        try
        {
            var hello = await _client.HelloAsync();
            ServiceAvailability = VpnServiceAvailability.Available;
            if (hello.Status != null) ApplyServiceStatus(hello.Status);

            // A successful hello also pokes the watcher so status events resume.
            _client.Nudge();
            return true;
        }
        catch (Exception e) when (e is VpnServiceUnavailableException or VpnServiceException)
        {
            return false;
        }
    }

    /// <summary>
    /// Instala y arranca el servicio del túnel a petición del usuario.
    /// </summary>
    /// <returns><c>true</c> si el servicio ha quedado disponible.</returns>
    public async Task<bool> InstallServiceAsync()
    {
        // Reentry guard: a second install while one runs returns false at once.
        if (_client == null || IsInstallingService) return false;

        IsInstallingService = true;
        try
        {
            // Si ya está instalado y parado, basta con arrancarlo y esperar a que responda.
            if (await Task.Run(VpnServiceControl.QueryState) == VpnServiceState.Stopped &&
                await EnsureServiceAsync())
            {
                Notice = null;
                return true;
            }

            var error = await VpnServiceControl.InstallElevatedAsync();
            if (error == "") return false;     // el usuario canceló el cuadro de Windows

            if (error == "missing")
            {
                Notice = Loc.T("El servicio de Protect no está disponible en este PC. Reinstala CaldeTo.");
                return false;
            }

            if (error != null)
            {
                Notice = Loc.F("No se pudo instalar el servicio de Protect (%@).", error);
                return false;
            }

            _client.Nudge();
            // Up to 30 hellos 500 ms apart, about 15 s, before reporting that the service does not
            // answer.
            for (var i = 0; i < 30; i++)
            {
                // El servicio tarda un poco en responder tras arrancar: se insiste durante un rato.
                if (await HelloAsync())
                {
                    Notice = null;
                    return true;
                }

                await Task.Delay(500);
            }

            await RefreshServiceAvailabilityAsync();
            Notice = Loc.T("El servicio de Protect no responde.");
            return false;
        }
        finally
        {
            // The flag is cleared on every path, including exceptions, so installing can be
            // retried.
            IsInstallingService = false;
        }
    }

    /// <summary>Aplica un estado reportado por el servicio del túnel al estado visible.</summary>
    private void ApplyServiceStatus(VpnStatus? s)
    {
        // A null status leaves everything unchanged. Any status at all proves the service is
        // answering.
        if (s == null) return;
        ServiceAvailability = VpnServiceAvailability.Available;
        Status = s.State switch
        {
            "connecting" => ShieldStatus.Connecting,
            "connected" => ShieldStatus.Connected,
            "reasserting" => ShieldStatus.Reasserting,
            "disconnecting" => ShieldStatus.Disconnecting,
            _ => s.Installed ? ShieldStatus.Disconnected : ShieldStatus.Invalid,
        };

        // El marcador de la fecha sigue al estado: solo con el túnel arriba. Al apagarse, fuera.
        ConnectedSince = Status is ShieldStatus.Connected or ShieldStatus.Reasserting
            ? s.ConnectedSince : null;
    }

    /// <summary>
    /// Levanta el túnel. Si el servicio ya tiene instalada la configuración elegida, solo se le ordena
    /// conectar; si no, se pide la configuración al panel y se aplica.
    /// </summary>
    /// <remarks>
    /// <paramref name="force"/> salta ese atajo y pide siempre una configuración nueva: lo usan el
    /// «Arreglar» del puente de la nube (<see cref="RepairAsync"/>) y los cambios de modo.
    /// </remarks>
    /// <returns><c>true</c> si el servicio contestó; <c>false</c> si no hay servicio o el aprovisionado falló.</returns>
    private async Task<bool> BringUpAsync(bool force = false)
    {
        if (!await EnsureServiceAsync())
        {
            // These three availability states are already shown by the service UI, so no extra
            // notice is set for them.
            if (ServiceAvailability is not (VpnServiceAvailability.NotInstalled
                or VpnServiceAvailability.Stopped or VpnServiceAvailability.Unreachable))
            {
                Notice = Loc.T("El servicio de Protect no está disponible en este PC. Reinstala CaldeTo.");
            }
            return false;
        }

        // Y se espera el intento si lo hubiera: sin esto un arranque corría encima de otro.
        if (_inflight is { } previous)
        {
            bool shared;
            try
            {
                await previous;
                shared = true;
            }
            catch
            {
                shared = false;
            }

            if (!force) return shared;
        }

        // En vuelo desde el primer instante: quien pregunte durante el aprovisionado ha de encontrar el intento.
        var task = PerformBringUpAsync(force);
        _inflight = task;
        var ok = true;
        try { await task; }
        catch (Exception e)
        {
            ok = false;
            var detail = Describe(e);
            Notice = Loc.F("No se pudo activar Protect: %@", detail);
            Log.Write("Protect", "No se pudo encender: " + e.Message);
        }

        // The field is cleared only if it still holds this task. A forced attempt that started
        // meanwhile keeps its own entry.
        if (ReferenceEquals(_inflight, task)) _inflight = null;
        return ok;
    }

    /// <summary>El trabajo de <see cref="BringUpAsync"/>, ya con el servicio arriba.</summary>
    private async Task PerformBringUpAsync(bool force)
    {
        var client = _client!;
        IsWorking = true;
        try
        {
            // Si el servicio ya tiene instalada la configuración elegida, basta con ordenarle conectar.
            if (!force &&
                AppSettings.GetString(Keys.Installed) == InstalledKey &&
                (await client.StatusAsync()).Status?.Installed == true)
            {
                var resultado = await client.ConnectAsync(null);
                ApplyServiceStatus(resultado.Status);
                return;
            }

            var provision = await VpnProvisionService.ProvisionAsync(Traffic, Level);

            // Vale cuando el servidor trae el dato, exigida o no.
            if (provision.RequiresVpn is { } exigida) AppSettings.Set(Keys.RequiresVpn, exigida);

            // If the server's mode is missing or unparsable, the default traffic mode is used. A
            // result differing from Traffic raises the notice below, and DisplayTraffic shows this
            // applied mode while connected.
            var applied = ShieldTrafficExtensions.ParseTraffic(provision.Mode) ?? default;
            ActiveTraffic = applied;
            AppSettings.Set(Keys.Active, applied.RawValue());

            if (applied != Traffic)
                Notice = Loc.T("Tu servidor todavía no admite este modo: de momento solo se protege tu nube.");

            ExitName = provision.RouterName;
            ExitCountry = provision.RouterCountry;
            AppSettings.Set(Keys.ExitName, ExitName);
            AppSettings.Set(Keys.ExitCountry, ExitCountry);

            Log.Write("Protect", $"aplicando la configuración del panel ({InstalledKey}, salida {provision.RouterEndpoint})");
            var reply = await client.ConnectAsync(provision.WireguardConfig);
            ApplyServiceStatus(reply.Status);
            // The key is written only after ConnectAsync returns. If provisioning or connecting
            // throws, the next non-forced bring-up provisions again instead of reusing a config
            // that may not have been applied.
            AppSettings.Set(Keys.Installed, InstalledKey);
        }
        finally
        {
            IsWorking = false;
        }
    }

    /// <summary>
    /// La clave de la configuración instalada: el modo y, si el modo filtra, el nivel del filtro.
    /// </summary>
    private string InstalledKey =>
        Traffic.RawValue() + "|" + (Traffic.Filters() ? Level.RawValue() : "none");

    private async Task StopTunnelAsync()
    {
        if (_inflight is { } pending)
        {
            // Errors from the pending attempt are already reported by BringUpAsync and are ignored
            // here.
            try { await pending; } catch { }
        }

        // Without an answering service there is nothing to disconnect. This may still try to start
        // the service.
        if (_client == null || !await EnsureServiceAsync()) return;
        try
        {
            var reply = await _client.DisconnectAsync();
            ApplyServiceStatus(reply.Status);
        }
        catch (Exception e)
        {
            Log.Write("Protect", "no se pudo parar el túnel: " + e.Message);
        }
    }

    // Lo apagado por el usuario se guarda para el próximo arranque.
    private void SetUserOff(bool off)
    {
        UserOff = off;
        AppSettings.Set(Keys.UserOff, off);
    }

    /// <summary>
    /// El mensaje para una excepción del túnel.
    /// </summary>
    public static string Describe(Exception e) => e switch
    {
        VpnServiceUnavailableException => Loc.T("El servicio de Protect no está disponible en este PC. Reinstala CaldeTo."),
        VpnServiceException ve => ve.Code switch
        {
            "invalid_config" => Loc.T("La configuración de la VPN no es válida."),
            "no_config" => Loc.T("La configuración de la VPN no es válida."),
            "endpoint" => Loc.T("No se encuentra el servidor de la VPN."),
            "driver" => Loc.T("No se pudo crear el adaptador de red de Protect."),
            "network" or "dns" => Loc.T("No se pudo configurar la red de Protect."),
            "unauthorized" => Loc.T("El servicio de Protect no acepta esta app."),
            "timeout" => Loc.T("El servicio de Protect no responde."),
            _ => ve.Message,
        },

        CaldeTo.Core.WebDav.AlsalixMessageException => e.Message,

        _ when CaldeTo.Core.Net.TransportErrors.IsTransport(e) => CaldeTo.Core.Net.TransportErrors.Describe(e),
        _ => e.Message,
    };

    private static class Keys
    {
        public const string Traffic = "shield_traffic";
        public const string Level = "shield_level";
        public const string UserOff = "shield_user_off";
        public const string Installed = "shield_installed";
        public const string Active = "shield_active_traffic";
        public const string ExitName = "shield_exit_name";
        public const string ExitCountry = "shield_exit_country";
        public const string RequiresVpn = "requires_vpn";
    }
}
