using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using Microsoft.Win32.SafeHandles;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Core.Protect;

/// <summary>
/// Cliente de la tubería del servicio. Cada operación abre una tubería nueva (el servicio admite
/// varias conexiones); la suscripción de estado mantiene una abierta.
/// </summary>
public sealed class VpnServiceClient : IDisposable
{
    private const uint GENERIC_READ = 0x80000000;
    private const uint FILE_WRITE_DATA = 0x00000002;
    private const uint FILE_WRITE_ATTRIBUTES = 0x00000100;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
    private const uint SECURITY_SQOS_PRESENT = 0x00100000;
    // SECURITY_IDENTIFICATION: el servidor puede leer nuestros SID para comprobarnos, pero no
    // personificarnos.
    private const uint SECURITY_IDENTIFICATION = 0x00010000;
    private const int ERROR_FILE_NOT_FOUND = 2;
    private const int ERROR_PATH_NOT_FOUND = 3;
    private const int ERROR_ACCESS_DENIED = 5;
    private const int ERROR_PIPE_BUSY = 231;

    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();
    private Task? _watcher;
    private TaskCompletionSource _nudge = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile bool _available;
    private int _nextId;

    /// <summary>
    /// Dice si el proceso que sirve la tubería es el servicio instalado.
    /// </summary>
    public Func<int, bool> VerifyServerProcess { get; set; } = VpnServiceControl.IsServiceProcess;

    public event Action<VpnStatus>? StatusChanged;
    public event Action<bool>? AvailabilityChanged;

    public bool IsAvailable => _available;

    public VpnServiceClient(string pipeName = "CaldeTo.Vpn") => _pipeName = pipeName;

    // ---- operaciones -------------------------------------------------------------------------

    public Task<VpnMessage> HelloAsync(CancellationToken ct = default) =>
        SendAsync("hello", null, TimeSpan.FromSeconds(5), ct);

    public Task<VpnMessage> StatusAsync(CancellationToken ct = default) =>
        SendAsync("status", null, TimeSpan.FromSeconds(5), ct);

    public Task<VpnMessage> StatsAsync(CancellationToken ct = default) =>
        SendAsync("stats", null, TimeSpan.FromSeconds(5), ct);

    public Task<VpnMessage> ConnectAsync(string? config, CancellationToken ct = default) =>
        SendAsync("connect", config, TimeSpan.FromSeconds(90), ct);

    public Task<VpnMessage> DisconnectAsync(CancellationToken ct = default) =>
        SendAsync("disconnect", null, TimeSpan.FromSeconds(30), ct);

    public Task<VpnMessage> RemoveAsync(CancellationToken ct = default) =>
        SendAsync("remove", null, TimeSpan.FromSeconds(30), ct);

    /// <summary>
    /// Una ida y vuelta. La respuesta es la primera línea con el mismo id (o un error sin id):
    /// las líneas con event se ignoran y nunca se toman por respuesta. Un error de transporte no
    /// es un error del servicio: viene como <see cref="VpnServiceUnavailableException"/>.
    /// </summary>
    public async Task<VpnMessage> SendAsync(string op, string? config, TimeSpan timeout, CancellationToken ct = default)
    {
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token, _stop.Token);
        var request = new VpnRequest
            {Id = Interlocked.Increment(ref _nextId), Op = op, Config = config};
        try
        {
            // The open gets its own 2 s limit, inside the overall timeout for the request.
            await using var pipe = await OpenAsync(TimeSpan.FromSeconds(2), linked.Token)
                .ConfigureAwait(false);
            await VpnJson.WriteLineAsync(pipe, request, linked.Token).ConfigureAwait(false);
            // Each call gets a new pipe and reader, so lines from one request never mix with
            // another's.
            var reader = new VpnLineReader(pipe, VpnPipe.MaxLineBytes);
            while (true)
            {
                var line = await reader.ReadLineAsync(linked.Token).ConfigureAwait(false)
                    ?? throw new VpnServiceUnavailableException("El servicio cerró la conexión");
                var message = VpnJson.Decode<VpnMessage>(line);
                if (message is null) continue;
                if (message.Event is not null) continue;          // va por la suscripción
                // A reply is taken only if its id matches this request, or if it is a failure with
                // no id, which covers errors the service sends before it could read the id.
                if (message.Id != request.Id && !(message.Id is null && !message.Ok)) continue;
                if (!message.Ok)
                    throw new VpnServiceException(message.ErrorCode ?? "internal",
                        message.Error ?? "");
                return message;
            }
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new VpnServiceException("timeout", "El servicio no respondió a tiempo");
        }
        catch (IOException ex)
        {
            throw new VpnServiceUnavailableException(ex.Message);
        }
        finally
        {
            // The configuration is dropped from the request once the call ends, whether it
            // succeeded or failed, so the request object no longer refers to it.
            request.Config = null;
        }
    }

    // ---- suscripción -------------------------------------------------------------------------

    /// <summary>
    /// Mantiene viva, sin invadir el arranque, la conexión de suscripción. Reintenta cada 4 s y
    /// se levanta al instante cuando se le avisa de que el servicio aparece. Las muertes de la
    /// conexión son normales (el servicio se apaga mientras nadie lo usa) y no se registran.
    /// </summary>
    public void StartWatching()
    {
        // Repeated calls start only one loop.
        _watcher ??= Task.Run(WatchLoopAsync);
    }

    /// <summary>Provoca un reintento de conexión inmediato, sin esperar los 4 s.</summary>
    public void Nudge() => _nudge.TrySetResult();

    private async Task WatchLoopAsync()
    {
        var ct = _stop.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await using var pipe = await OpenAsync(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
                await VpnJson.WriteLineAsync(pipe,
                    new VpnRequest { Id = 0, Op = "subscribe" }, ct).ConfigureAwait(false);
                var reader = new VpnLineReader(pipe, VpnPipe.MaxLineBytes);
                // Availability is reported only after the subscribe request has been written, not
                // when the pipe merely opens.
                SetAvailable(true);
                while (true)
                {
                    var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                    if (line is null) break;
                    var message = VpnJson.Decode<VpnMessage>(line);
                    if (message?.Status is null) continue;
                    // Status replies to the subscribe request carry id 0 and are treated like
                    // status events.
                    if (message.Event == "status" || message.Id == 0)
                        StatusChanged?.Invoke(message.Status);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex) when (ex is IOException or VpnServiceUnavailableException
                or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException
                or TimeoutException)
            {
                // el servicio no está o se ha ido: no es un error, se reintentará
            }
            // Reached after the connection closes or fails, so listeners see the service go away
            // before the retry wait.
            SetAvailable(false);
            // The current signal is read before waiting, so a Nudge that lands during the wait is
            // seen; it is replaced only once completed, so each nudge wakes the loop once.
            var nudge = _nudge;
            // Cancelling the stop token ends the delay as cancelled; WhenAny still returns, and
            // the loop condition then ends the loop.
            await Task.WhenAny(Task.Delay(TimeSpan.FromSeconds(4), ct), nudge.Task).ConfigureAwait(false);
            if (nudge.Task.IsCompleted)
                _nudge = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    private void SetAvailable(bool available)
    {
        // Only real changes are reported, so repeated failed retries do not raise
        // AvailabilityChanged again.
        if (_available == available) return;
        _available = available;
        AvailabilityChanged?.Invoke(available);
    }

    // ---- tubería -----------------------------------------------------------------------------

    /// <summary>
    /// Conecta con la tubería de Protect. No espera con <c>WaitNamedPipe</c>: se abre con
    /// CreateFile y, si la tubería está momentáneamente ocupada (ERROR_PIPE_BUSY), se reintenta
    /// cada 50 ms hasta agotar el plazo. Nada más conectar se comprueba que el proceso del otro
    /// extremo es el servicio.
    /// </summary>
    private async Task<Stream> OpenAsync(TimeSpan timeout, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Off Windows the pipe is a Unix socket, and there is no SCM to check the server against.
            var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await client.ConnectAsync(timeout, ct).ConfigureAwait(false);
                return client;
            }
            catch (TimeoutException)
            {
                await client.DisposeAsync().ConfigureAwait(false);
                throw new VpnServiceUnavailableException("No hay servicio");
            }
        }
        var path = @"\\.\pipe\" + _pipeName;
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Share mode 0 and OPEN_EXISTING: the pipe must already exist, and the impersonation
            // level comes from the flags.
            using var handle = CreateFile(path, GENERIC_READ | FILE_WRITE_DATA | FILE_WRITE_ATTRIBUTES,
                0, IntPtr.Zero, OPEN_EXISTING,
                FILE_FLAG_OVERLAPPED | SECURITY_SQOS_PRESENT | SECURITY_IDENTIFICATION, IntPtr.Zero);
            if (!handle.IsInvalid)
            {
                // The handle's ownership moves to the pipe handle; marking the original invalid
                // stops its using-dispose from closing the same handle a second time.
                var pipe = new SafePipeHandle(handle.DangerousGetHandle(), true);
                handle.SetHandleAsInvalid();
                // The server process is checked right after connecting and before anything is
                // written, so no request or configuration reaches a process that is not the
                // running service.
                if (GetNamedPipeServerProcessId(pipe, out var serverPid)
                    && VerifyServerProcess((int)serverPid))
                    return new NamedPipeClientStream(PipeDirection.InOut, true, true, pipe);
                pipe.Dispose();
                Log.Write("Protect", "la tubería de Protect no la sirve el servicio CaldeToVpn: se ignora");
                // Otro proceso con el pipe abierto: se trata igual que la falta de servicio.
                throw new VpnServiceUnavailableException("Servidor de la tubería no verificado");
            }
            // The error must be read before anything else runs a Win32 call.
            var error = Marshal.GetLastWin32Error();
            handle.Dispose();
            // A missing pipe fails at once, without waiting for the deadline; only ERROR_PIPE_BUSY
            // is retried.
            if (error is ERROR_FILE_NOT_FOUND or ERROR_PATH_NOT_FOUND)
                throw new VpnServiceUnavailableException("No hay servicio");
            if (error == ERROR_ACCESS_DENIED)
                throw new VpnServiceUnavailableException("Acceso denegado a la tubería");
            if (error != ERROR_PIPE_BUSY)
                throw new VpnServiceUnavailableException(new Win32Exception(error).Message);
            // With a 2 s timeout and 50 ms steps this makes about 40 attempts.
            if (DateTime.UtcNow >= deadline)
                throw new VpnServiceUnavailableException("Tubería ocupada");
            await Task.Delay(50, ct).ConfigureAwait(false);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
        IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    public void Dispose()
    {
        // This stops the watch loop and any request still in progress; it does not wait for the
        // watch loop to finish.
        _stop.Cancel();
        _stop.Dispose();
    }
}

/// <summary>Gestión del servicio instalado: consulta, arranque e instalación elevada.</summary>
public static class VpnServiceControl
{
    private const uint SC_MANAGER_CONNECT = 0x0001;
    private const uint SERVICE_QUERY_STATUS = 0x0004;
    private const uint SERVICE_START = 0x0010;
    private const int SC_STATUS_PROCESS_INFO = 0;
    private const uint SERVICE_STOPPED = 1;
    private const uint SERVICE_START_PENDING = 2;
    private const uint SERVICE_STOP_PENDING = 3;
    private const uint SERVICE_RUNNING = 4;
    private const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
    private const int ERROR_SERVICE_ALREADY_RUNNING = 1056;
    private const int ERROR_CANCELLED = 1223;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenService(IntPtr scm, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(IntPtr service, int level,
        ref SERVICE_STATUS_PROCESS buffer, int size, out int needed);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool StartService(IntPtr service, int argc, IntPtr argv);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

#pragma warning disable CS0649, CS0169
    private struct SERVICE_STATUS_PROCESS
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
        public uint dwProcessId;
        public uint dwServiceFlags;
    }
#pragma warning restore CS0649, CS0169

    /// <summary>Estado del servicio en el SCM. No abre la tubería.</summary>
    public static VpnServiceState QueryState() => QueryStatus(out _);

    /// <summary>
    /// ¿El proceso indicado es el del servicio instalado? Se compara con el pid que conoce el SCM.
    /// </summary>
    public static bool IsServiceProcess(int pid)
    {
        var state = QueryStatus(out var servicePid);
        // A pid of 0 means the service has no process, so it never matches.
        return state == VpnServiceState.Running && servicePid != 0 && servicePid == pid;
    }

    private static VpnServiceState QueryStatus(out int pid)
    {
        pid = 0;
        var scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero) return VpnServiceState.Unknown;
        try
        {
            var service = OpenService(scm, "CaldeToVpn", SERVICE_QUERY_STATUS);
            if (service == IntPtr.Zero)
                return Marshal.GetLastWin32Error() == ERROR_SERVICE_DOES_NOT_EXIST
                    ? VpnServiceState.NotInstalled
                    : VpnServiceState.Unknown;
            try
            {
                var status = new SERVICE_STATUS_PROCESS();
                if (!QueryServiceStatusEx(service, SC_STATUS_PROCESS_INFO, ref status,
                        Marshal.SizeOf<SERVICE_STATUS_PROCESS>(), out _))
                    return VpnServiceState.Unknown;
                // dwProcessId is only meaningful while the service is running; IsServiceProcess
                // also requires Running.
                pid = (int)status.dwProcessId;
                return status.dwCurrentState switch
                {
                    SERVICE_STOPPED => VpnServiceState.Stopped,
                    SERVICE_START_PENDING => VpnServiceState.StartPending,
                    SERVICE_RUNNING => VpnServiceState.Running,
                    SERVICE_STOP_PENDING => VpnServiceState.StopPending,
                    _ => VpnServiceState.Unknown,
                };
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }

    /// <summary>
    /// Arranque del servicio ya instalado, sin invadir (por demanda). Un arranque ya en marcha
    /// cuenta como éxito.
    /// </summary>
    public static bool TryStart()
    {
        var scm = OpenSCManager(null, null, SC_MANAGER_CONNECT);
        if (scm == IntPtr.Zero) return false;
        try
        {
            var service = OpenService(scm, "CaldeToVpn", SERVICE_START | SERVICE_QUERY_STATUS);
            if (service == IntPtr.Zero) return false;
            try
            {
                if (StartService(service, 0, IntPtr.Zero)) return true;
                // A start that fails because the service is already running still counts as
                // success.
                return Marshal.GetLastWin32Error() == ERROR_SERVICE_ALREADY_RUNNING;
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
        finally
        {
            CloseServiceHandle(scm);
        }
    }

    /// <summary>
    /// Ejecutable del servicio: junto a CaldeTo o en su subcarpeta VpnService.
    /// </summary>
    public static string? FindServiceExecutable() => new[]
    {
        Path.Combine(AppContext.BaseDirectory, "CaldeTo.VpnService.exe"),
        Path.Combine(AppContext.BaseDirectory, "VpnService", "CaldeTo.VpnService.exe"),
    }.FirstOrDefault(File.Exists);

    /// <summary>
    /// Instala el servicio con elevación y espera a que el instalador termine. Devuelve null si
    /// instaló bien, "missing" si no está el ejecutable, "start" si el proceso no arrancó, el
    /// código de salida del instalador o el mensaje del error.
    /// </summary>
    public static async Task<string?> InstallElevatedAsync()
    {
        var executable = FindServiceExecutable();
        if (executable is null) return "missing";
        const string arguments = "install";
        try
        {
            var info = new ProcessStartInfo(executable, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(info);
            if (process is null) return "start";
            await process.WaitForExitAsync().ConfigureAwait(false);
            Log.Write("Protect", $"instalación del servicio: código {process.ExitCode}");
            // Exit code 0 means success (null); any other code is returned as invariant-culture
            // text.
            return process.ExitCode == 0 ? null : process.ExitCode.ToString(CultureInfo.InvariantCulture);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
        {
            return VpnProtocol.Codes.Uac;
        }
        catch (Exception ex)
        {
            Log.Write("Protect", "no se pudo instalar el servicio: " + ex.Message);
            return ex.Message;
        }
    }
}
