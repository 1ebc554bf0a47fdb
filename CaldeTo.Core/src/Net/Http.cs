using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using CaldeTo.Core.Localization;

namespace CaldeTo.Core.Net
{
    /// <summary>
    /// Factories centralizadas de HttpClient.
    /// Motivaciones:
    /// - PooledConnectionLifetime finito: deja de seguir las IPs residenciales de los túneles
    ///   (cambian cada pocos minutos) y, sobretodo, de reutilizar conexiones medio muertas que
    ///   se traducían en TaskCanceledException "por silencio".
    /// - 60 s por operación de red: el timeout de 2 min del cliente se ejecuta entero aunque la
    ///   descarga vaya avanzando; con el watchdog un fallo real se corta en 1 min y el progreso deja de avanzar antes.
    /// </summary>
    public static class Http
    {
        public static readonly TimeSpan InactivityTimeout = TimeSpan.FromSeconds(60);

        public static SocketsHttpHandler CreateHandler()
        {
            return new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                UseCookies = true,
                AutomaticDecompression = DecompressionMethods.All,
                MaxConnectionsPerServer = 6,
                UseProxy = true,          // respeta proxy del sistema
                AllowAutoRedirect = true
            };
        }

        public static HttpClient CreateClient(HttpMessageHandler? handler = null)
        {
            return new HttpClient(handler ?? CreateHandler(), disposeHandler: true)
            {
                Timeout = Timeout.InfiniteTimeSpan // acotado por operación
            };
        }

        /// <summary>
        /// SendAsync con watchdog de inactividad: aborta si no llega nada en
        /// <see cref="InactivityTimeout"/> sin leer el body entero (peticiones JSON).
        /// Las descargas usan <see cref="CopyWithInactivityAsync"/>.
        /// </summary>
        public static async Task<HttpResponseMessage> SendAsync(
            HttpClient client,
            HttpRequestMessage request,
            TimeSpan? totalTimeout = null,
            CancellationToken ct = default,
            HttpCompletionOption completion = HttpCompletionOption.ResponseHeadersRead)
        {
            // When a total timeout is given it replaces the idle interval, and the watchdog is
            // then never kicked, so it acts as a fixed deadline for the whole send.
            using var watchdog = new IdleWatchdog(totalTimeout ?? InactivityTimeout);
            // Only without a total timeout does an upload body kick the watchdog on each chunk
            // written, so a slow but moving upload is not cut off after 60 s.
            if (totalTimeout is null && request.Content is ProgressFileContent pfc)
                pfc.Watchdog = watchdog;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, watchdog.Token);
            try
            {
                return await client.SendAsync(request, completion, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (watchdog.Token.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                throw new NetworkTimeoutException();
            }
        }

        /// <summary>
        /// Lee el body completo de una respuesta con watchdog de inactividad
        /// (sustituye a response.Content.ReadAsByteArrayAsync() que no tiene timeout).
        /// Las descargas reales usan <see cref="CopyWithInactivityAsync"/>.
        /// </summary>
        public static async Task<byte[]> ReadBodyAsync(HttpResponseMessage response, TimeSpan? totalTimeout = null, CancellationToken ct = default)
        {
            using var ms = new MemoryStream();
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await CopyWithInactivityAsync(stream, ms, progress: null, totalTimeout, ct).ConfigureAwait(false);
            return ms.ToArray();
        }

        /// <summary>
        /// Copia stream→destination entregando progreso acumulado, con watchdog de inactividad
        /// por lectura (si una lectura no devuelve nada en <see cref="InactivityTimeout"/> se aborta).
        /// </summary>
        public static async Task CopyWithInactivityAsync(
            Stream source,
            Stream destination,
            Action<long>? progress = null,
            TimeSpan? totalTimeout = null,
            CancellationToken ct = default)
        {
            var buffer = new byte[81920];
            long total = 0;
            // The overall deadline is created once, outside the loop, so it bounds the whole copy,
            // while the idle timer below restarts for every read.
            using var overall = totalTimeout is { } t ? new CancellationTokenSource(t) : null;
            while (true)
            {
                // A new idle timer per read means each ReadAsync gets the full 60 s; one chunk
                // arriving resets the allowance.
                using var idle = new CancellationTokenSource(InactivityTimeout);
                using var linked = overall is null
                    ? CancellationTokenSource.CreateLinkedTokenSource(ct, idle.Token)
                    : CancellationTokenSource.CreateLinkedTokenSource(ct, idle.Token, overall.Token);
                int read;
                try
                {
                    read = await source.ReadAsync(buffer, linked.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new NetworkTimeoutException();
                }
                // A zero-byte read is end of stream; progress reports the running total, not the
                // chunk size.
                if (read == 0) break;
                await destination.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                total += read;
                progress?.Invoke(total);
            }
        }
    }

    /// <summary>Token que se cancela si pasa un tiempo sin Kick().</summary>
    public sealed class IdleWatchdog : IDisposable
    {
        private readonly CancellationTokenSource _cts;
        private readonly TimeSpan _interval;
        public IdleWatchdog(TimeSpan interval)
        {
            _interval = interval;
            _cts = new CancellationTokenSource(interval);
        }
        public CancellationToken Token => _cts.Token;
        public void Kick()
        {
            // CancelAfter restarts the countdown from now; once it has fired, the token stays
            // cancelled and Kick does nothing.
            try { if (!_cts.IsCancellationRequested) _cts.CancelAfter(_interval); }
            catch (ObjectDisposedException) { }
        }
        public void Dispose() => _cts.Dispose();
    }

    /// <summary>
    /// Contenido de subida desde FileStream con progreso (sustituye File.OpenRead +
    /// StreamContent, que tenía lector compartido y 80 MB de heap por request).
    /// </summary>
    public sealed class ProgressFileContent : HttpContent
    {
        private readonly string _path;
        private readonly long _length;
        private readonly Action<long, long>? _progress;   // (sent, total)
        private readonly CancellationToken _ct;
        internal IdleWatchdog? Watchdog { get; set; }

        public ProgressFileContent(string path, Action<long, long>? progress, CancellationToken ct)
        {
            _path = path;
            // Length is read once here and sent as Content-Length; if the file grows or shrinks
            // before the upload, the bytes sent no longer match this header.
            _length = new FileInfo(path).Length;
            _progress = progress;
            _ct = ct;
            Headers.ContentLength = _length;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            await using var file = new FileStream(_path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 81920, useAsync: true);
            var buffer = new byte[81920];
            long sent = 0;
            int read;
            while ((read = await file.ReadAsync(buffer, _ct).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), _ct).ConfigureAwait(false);
                sent += read;
                Watchdog?.Kick();
                // Progress is reported as (sent, total) after each chunk, e.g. a 200 000-byte file
                // gives 81920, 163840, 200000.
                _progress?.Invoke(sent, _length);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _length;
            return true;
        }
    }

    public sealed class NetworkTimeoutException : TimeoutException
    {
        public NetworkTimeoutException() : base(Loc.T("Se agotó el tiempo de espera")) { }
    }

    /// <summary>Clasifica errores de capa de transporte: la petición no llegó a mostrar
    /// que el servidor maneje el formato, así que no hay nada que corregir.</summary>
    public static class TransportErrors
    {
        public static bool IsTransport(Exception e)
        {
            var ex = e;
            // Walks the whole InnerException chain, so a transport failure wrapped in other
            // exceptions still counts.
            while (ex != null)
            {
                if (ex is NetworkTimeoutException ||
                    (ex is HttpRequestException hre && hre.HttpRequestError is
                        HttpRequestError.NameResolutionError or
                        HttpRequestError.ConnectionError or
                        HttpRequestError.SecureConnectionError or
                        HttpRequestError.ProxyTunnelError or
                        HttpRequestError.ResponseEnded) ||
                    (ex is SocketException se && se.SocketErrorCode is
                        SocketError.NetworkDown or
                        SocketError.NetworkUnreachable or
                        SocketError.ConnectionAborted or
                        SocketError.ConnectionReset or
                        SocketError.TimedOut or
                        SocketError.ConnectionRefused or
                        SocketError.HostUnreachable or
                        SocketError.HostNotFound or
                        SocketError.TryAgain or
                        SocketError.NoData) ||
                    ex is AuthenticationException ||   // handshake TLS: la conexión sigue, retry sobre nueva
                    (ex is IOException && ex.InnerException is SocketException))
                    return true;
                ex = ex.InnerException;
            }
            return false;
        }

        /// <summary>
        /// NetworkTimeoutException derives from TimeoutException, not OperationCanceledException,
        /// so this exclusion never changes the result; it only states the intent.
        /// </summary>
        public static bool IsCancellation(Exception e) => e is OperationCanceledException && e is not NetworkTimeoutException;

        /// <summary>Mensaje legible: el de la capa de red sustituye a los nombres técnicos
        /// de .NET (SocketException, HttpRequestException…).</summary>
        public static string Describe(Exception e)
        {
            // Timeouts keep their own localized text instead of the generic connection message.
            if (e is NetworkTimeoutException) return e.Message;
            return IsTransport(e) ? Loc.T("No se pudo conectar con el servidor") : e.Message;
        }
    }
}
