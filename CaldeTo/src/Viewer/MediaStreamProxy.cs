using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Net;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Viewer;

/// <summary>
/// Servidor HTTP de una sola app y solo en loopback (127.0.0.1, puerto efímero) que
/// el visor usa como fuente del reproductor. Reenvía Range, cabeceras y estado desde
/// Nextcloud WebDAV. Token aleatorio por arranque; cada recurso se sirve solo bajo
/// su GUID (un solo fichero ⇒ una sola URL).
/// </summary>
public sealed class MediaStreamProxy
{
    public static MediaStreamProxy Shared { get; } = new();

    private readonly object _gate = new();
    /// <summary>
    /// The token is 16 random bytes as 32 lowercase hex chars, new per process; without it in the
    /// path any local process could request routes on the port.
    /// </summary>
    private readonly string _token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    /// <summary>
    /// Routes map a GUID to a client and relative path, so a URL only ever reaches the one file it
    /// was issued for.
    /// </summary>
    private readonly ConcurrentDictionary<string, (WebDavClient Client, string Rel)> _routes = new();
    private readonly ConcurrentQueue<string> _order = new();
    private TcpListener? _listener;
    private int _port;

    public Uri UriFor(WebDavClient client, DavItem item)
    {
        EnsureStarted();
        var id = Guid.NewGuid().ToString("N");
        _routes[id] = (client, item.RelPath);
        _order.Enqueue(id);
        // Caps live routes at 256 by dropping the oldest ids first; an old URL still held by the
        // player then answers 404.
        while (_order.Count > 256 && _order.TryDequeue(out var victim))
            _routes.TryRemove(victim, out _);
        // An empty name falls back to "video"; the escaped name only decorates the URL and is not
        // used for routing.
        var name = Uri.EscapeDataString(string.IsNullOrEmpty(item.Name) ? "video" : item.Name);
        return new Uri($"http://127.0.0.1:{_port}/{_token}/{id}/{name}");
    }

    /// <summary>
    /// Drops every issued URL; connections already streaming keep their route because it was copied
    /// out at lookup.
    /// </summary>
    public void ForgetAll()
    {
        _routes.Clear();
        while (_order.TryDequeue(out _)) { }
    }

    // ---------------------------------------------------------------- TCP

    private void EnsureStarted()
    {
        // The lock keeps two first callers from starting two listeners with different ports.
        lock (_gate)
        {
            if (_listener is not null) return;
            // Port 0 asks the OS for a free ephemeral port, read back just below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _listener = listener;
            _ = Task.Run(() => AcceptLoopAsync(listener));
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception ex)
            {
                Log.Write("Visor", "proxy de vídeo detenido: " + ex.Message);
                // Clearing the listener lets the next UriFor start a new one on a new port; URLs
                // issued earlier stop working.
                lock (_gate) { _listener = null; }
                return;
            }
            _ = Task.Run(() => HandleAsync(tcp));
        }
    }

    // ---------------------------------------------------------------- HTTP

    private async Task HandleAsync(TcpClient tcp)
    {
        // Each connection serves one request and then closes, matching the Connection: close
        // header sent back.
        using var _ = tcp;
        tcp.NoDelay = true;
        var stream = tcp.GetStream();
        try
        {
            var head = await ReadHeadAsync(stream).ConfigureAwait(false);
            if (head is null) return;
            var lines = head.Split("\r\n");
            var request = lines[0].Split(' ');
            if (request.Length < 2)
            {
                await WriteStatusAsync(stream, 400, "Bad Request").ConfigureAwait(false);
                return;
            }
            var method = request[0].ToUpperInvariant();
            // Empty entries are dropped, so "/token/id/name" gives token at index 0 and id at
            // index 1; the trailing name is ignored.
            var parts = request[1].Split('/', StringSplitOptions.RemoveEmptyEntries);
            if ((method != "GET" && method != "HEAD") || parts.Length < 2 || parts[0] != _token ||
                !_routes.TryGetValue(parts[1], out var route))
            {
                // El token no acierta además sella esta medida: el puerto es
                // legible por todos los procesos locales y cualquiera puede
                // preguntar por recursos arbitrarios.
                await WriteStatusAsync(stream, 404, "Not Found").ConfigureAwait(false);
                return;
            }
            string? range = null;
            // Only Range is forwarded upstream; other request headers from the player are
            // discarded.
            foreach (var line in lines.Skip(1))
            {
                var colon = line.IndexOf(':');
                if (colon > 0 && line[..colon].Trim().Equals("Range", StringComparison.OrdinalIgnoreCase))
                    range = line[(colon + 1)..].Trim();
            }

            await NextcloudTunnel.WaitIfNeededAsync().ConfigureAwait(false);

            using var req = new HttpRequestMessage(method == "HEAD" ? HttpMethod.Head : HttpMethod.Get, route.Client.FileUrl(route.Rel));
            if (range is not null) req.Headers.TryAddWithoutValidation("Range", range);
            // Reading headers only lets the body be piped as it arrives instead of being buffered
            // whole.
            using var resp = await Http.SendAsync(route.Client.HttpClient, req, completion: HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);

            // Conservar código (200/206) y cabeceras relevantes de la respuesta.
            var resHead = new StringBuilder();
            // The upstream status, such as 206 for a range, is passed through unchanged so the
            // player can seek.
            resHead.Append("HTTP/1.1 ").Append((int)resp.StatusCode).Append(' ')
                   .Append(resp.ReasonPhrase ?? "OK").Append("\r\n");
            var hdrs = resp.Content.Headers;
            resHead.Append("Content-Type: ").Append(hdrs.ContentType?.ToString() ?? "application/octet-stream").Append("\r\n");
            if (hdrs.ContentLength is { } len) resHead.Append("Content-Length: ").Append(len).Append("\r\n");
            if (hdrs.ContentRange is not null) resHead.Append("Content-Range: ").Append(hdrs.ContentRange).Append("\r\n");
            resHead.Append("Accept-Ranges: bytes\r\n");
            if (hdrs.LastModified is { } lm) resHead.Append("Last-Modified: ").Append(lm.ToString("R")).Append("\r\n");
            resHead.Append("Connection: close\r\n\r\n");
            // ASCII is enough for these header values; a non-ASCII value would be replaced rather
            // than fail.
            var headBytes = Encoding.ASCII.GetBytes(resHead.ToString());
            await stream.WriteAsync(headBytes).ConfigureAwait(false);

            if (method == "GET")
            {
                await using var body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                // El visor reproduce por streaming (seek por Range), así que
                // un copy cancelable sobra: lo que importa es soltar la
                // conexión si el peer se queda mudo a mitad (red caída), sin
                // límite de tamaño (proyectar la peli puede durar horas).
                await Http.CopyWithInactivityAsync(body, stream).ConfigureAwait(false);
            }
            // A HEAD request only gets the headers, then flush.
            await stream.FlushAsync().ConfigureAwait(false);
        }
        catch (IOException) { }                                      // peer cerró (cierre del visor / seek)
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex)
        {
            Log.Write("Visor", "proxy de vídeo: " + TransportErrors.Describe(ex));
            try
            {
                // Best effort: if headers were already sent this 502 lands inside the body, and a
                // closed socket makes it throw, which is swallowed.
                await WriteStatusAsync(stream, 502, "Bad Gateway").ConfigureAwait(false);
            }
            catch { }
        }
    }

    private static async Task<string?> ReadHeadAsync(NetworkStream stream)
    {
        // Request heads over 16 KB without a blank line make this return null and the connection
        // closes with no reply.
        var buffer = new byte[16 * 1024];
        var total = 0;
        // Cabecera colgada: sin tope, un cliente local abre conexión y calla
        // y su handler (con respuesta + copy) se queda vivo para siempre.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (total < buffer.Length)
        {
            // The 30 second limit covers the whole head, not each read; on expiry the cancellation
            // exception reaches the 502 path.
            var read = await stream.ReadAsync(buffer.AsMemory(total), timeout.Token).ConfigureAwait(false);
            if (read == 0) return null;
            total += read;
            // Decodes the whole buffer on every read so a CRLFCRLF split across two reads is still
            // found.
            var text = Encoding.ASCII.GetString(buffer, 0, total);
            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end >= 0) return text[..end];
        }
        return null;
    }

    private static async Task WriteStatusAsync(NetworkStream stream, int code, string reason)
    {
        var bytes = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {code} {reason}\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(bytes).ConfigureAwait(false);
    }
}
