/*
 * Talks to a WebDAV server over one HttpClient that carries Basic credentials on every request.
 * Each operation turns a path relative to the user's DAV root into an absolute URL through
 * FileUrl, sends one request, and maps the HTTP status to success or a WebDavException. PROPFIND
 * answers are read whole and handed to MultistatusParser, so ListAsync, ListRecursiveAsync and
 * StatAsync all build on PropfindAsync. CopyAsync and MoveCheckedAsync wait on the tunnel first
 * and turn 412 into a user-facing message. Downloads go through a «.part» file that only replaces
 * the destination once it is complete.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using CaldeTo.Core.Net;

namespace CaldeTo.Core.WebDav;

/// <summary>Cliente WebDAV: GET, PUT, PROPFIND, PROPPATCH, MKCOL, MOVE/COPY/DELETE, cuota y URL de preview.</summary>
public sealed class WebDavClient : IDisposable
{
    public DavAuth Auth { get; }
    public HttpClient HttpClient { get; }

    // Métodos no estándar que la BCL no define como propiedades
    private static readonly HttpMethod Propfind = new("PROPFIND");
    private static readonly HttpMethod Proppatch = new("PROPPATCH");
    private static readonly HttpMethod Mkcol = new("MKCOL");
    private static readonly HttpMethod Move = new("MOVE");
    private static readonly HttpMethod Copy = new("COPY");

    /// <summary>
    /// Properties asked for on every listed entry; MultistatusParser turns each response element
    /// into a DavItem from these values.
    /// </summary>
    private const string ListBody = """
<?xml version="1.0" encoding="utf-8" ?>
<d:propfind xmlns:d="DAV:" xmlns:nc="http://nextcloud.org/ns" xmlns:n="http://nubolink.app/ns">
  <d:prop>
    <d:resourcetype/>
    <d:getcontentlength/>
    <d:getlastmodified/>
    <d:getcontenttype/>
    <nc:metadata-photos-gps/>
    <n:cloud-id/>
  </d:prop>
</d:propfind>
""";

    /// <summary>HttpClient con autenticación Basic; el <paramref name="handler"/> es para tests.</summary>
    public WebDavClient(DavAuth auth, HttpMessageHandler? handler = null)
    {
        // The credentials are encoded once here and set as a default header, so every request from
        // this client sends them with no per-call work.
        Auth = auth;
        HttpClient = Net.Http.CreateClient(handler);
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(auth.User + ":" + auth.Pass));
        HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
    }

    public void Dispose() => HttpClient.Dispose();

    // MARK: - URL helpers

    public Uri FileUrl(string relPath)
    {
        // The user name is encoded as a single segment, while relPath keeps its '/' separators and
        // each of its segments is encoded.
        var path = $"remote.php/dav/files/{DavPath.EncodeSegment(Auth.User)}/{DavPath.EncodeSegments(relPath)}";
        while (path.Contains("//")) path = path.Replace("//", "/");
        // Resolved against Auth.Base; if no valid URL comes out, BadUrl is thrown instead of
        // sending a request.
        if (!Uri.TryCreate(Auth.Base, path, out var url)) throw WebDavException.BadUrl();
        return url;
    }

    /// <summary>URL de preview genérica (Nextcloud) del archivo dado.</summary>
    public Uri PreviewUrl(string relPath, int side)
    {
        // Accepts either a plain relative path or a full DAV path. The result always starts with
        // exactly one '/'.
        var pfp = PreviewFilePath(relPath);
        var file = "/" + pfp.TrimStart('/');
        var basePath = Auth.Base.AbsoluteUri.TrimEnd('/');
        // The query asks for a square preview of side × side; the base URL is trimmed so it joins
        // with a single '/'.
        return new Uri($"{basePath}/index.php/core/preview.png?file={DavPath.EncodePreviewFile(file)}&x={side}&y={side}&a=1&forceIcon=0");
    }

    /// <summary>Ruta del archivo relativa a la raíz DAV del usuario (lo que espera preview.png), tolerante
    /// a la percent-decodificación de la ruta (archivos con «#»/«?»).</summary>
    private string PreviewFilePath(string path)
    {
        const string marker = "remote.php/dav/files/";
        // A path without the DAV marker is taken to be relative already and is returned unchanged.
        var idx = path.IndexOf(marker, StringComparison.Ordinal);
        if (idx < 0) return path;
        var rest = path[(idx + marker.Length)..];
        // Decoding turns "%23" back into '#'. Example: with user "user1",
        // "…/remote.php/dav/files/user1/Fotos/a%23b.jpg" gives "user1/Fotos/a#b.jpg" and then
        // "Fotos/a#b.jpg". If decoding gives null, the raw text is used.
        var dec = DavPath.PercentDecode(rest) ?? rest;
        var userDec = DavPath.PercentDecode(Auth.User) ?? Auth.User;
        // A path that is just the user's root maps to the empty string.
        if (dec == userDec) return "";
        if (dec.StartsWith(userDec + "/", StringComparison.Ordinal)) return dec[(userDec.Length + 1)..];
        return dec;
    }

    /// <summary>URL base + path/query.</summary>
    public Uri AppendToBase(string pathAndQuery)
        => new Uri(Auth.Base.AbsoluteUri.TrimEnd('/') + "/" + pathAndQuery.TrimStart('/'));

    // MARK: - PROPFIND

    /// <summary>Hijos directos (excluye el propio nodo) para Depth 1.</summary>
    public async Task<List<DavItem>> ListAsync(string relPath, CancellationToken ct = default)
    {
        // Depth 1 returns the folder itself plus its children. Entries equal to the normalised
        // request path or with an empty path are dropped so only children remain.
        var items = await PropfindAsync(relPath, "1", ct).ConfigureAwait(false);
        var self = DavPath.Normalize(DavPath.Trim(relPath));
        items.RemoveAll(i => i.RelPath == self || i.RelPath.Length == 0);
        return items;
    }

    /// <summary>Archivos del árbol hasta <paramref name="maxDepth"/> niveles (PROPFIND Depth 1 recursivo).</summary>
    public async Task<List<DavItem>> ListRecursiveAsync(string relPath, int maxDepth = 6, CancellationToken ct = default)
    {
        // Breadth-first walk that returns only files; folders are never added to the result. A
        // folder found at depth d is listed only if d < maxDepth. Example: maxDepth 0 lists the
        // root alone, so only its direct files come back.
        var result = new List<DavItem>();
        var queue = new Queue<(string Path, int Depth)>();
        queue.Enqueue((relPath, 0));
        while (queue.Count > 0)
        {
            // Cancellation is checked before each folder's PROPFIND, so a long walk stops between
            // requests.
            ct.ThrowIfCancellationRequested();
            var (dir, depth) = queue.Dequeue();
            foreach (var item in await ListAsync(dir, ct).ConfigureAwait(false))
            {
                if (item.IsFolder) { if (depth < maxDepth) queue.Enqueue((item.RelPath, depth + 1)); }
                else result.Add(item);
            }
        }
        return result;
    }

    /// <summary>Stat de un nodo (PROPFIND Depth 0); null si no existe (404).</summary>
    public async Task<DavItem?> StatAsync(string relPath, CancellationToken ct = default)
    {
        try
        {
            // Returns null in two cases: the server answers 404, or no entry in the answer matches
            // the normalised path.
            var items = await PropfindAsync(relPath, "0", ct).ConfigureAwait(false);
            var self = DavPath.Normalize(DavPath.Trim(relPath));
            return items.FirstOrDefault(i => i.RelPath == self);
        }
        catch (WebDavException e) when (e.IsHttp(404)) { return null; }
    }

    /// <summary>
    /// Only 207 Multi-Status counts as success; any other code becomes an Http exception. The body
    /// is buffered fully in memory before parsing, and the user name is passed to the parser.
    /// </summary>
    private async Task<List<DavItem>> PropfindAsync(string relPath, string depth, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(Propfind, FileUrl(relPath));
        req.Headers.Add("Depth", depth);
        req.Content = new StringContent(ListBody, Encoding.UTF8);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
        using var resp = await Net.Http.SendAsync(HttpClient, req, ct: ct).ConfigureAwait(false);
        if (resp.StatusCode != HttpStatusCode.MultiStatus) throw WebDavException.Http((int)resp.StatusCode);
        var data = await Net.Http.ReadBodyAsync(resp, ct: ct).ConfigureAwait(false);
        using var stream = new MemoryStream(data);
        return MultistatusParser.Parse(stream, Auth.User);
    }

    // MARK: - Mutations

    private const string QuotaBody = """
<?xml version="1.0" encoding="utf-8" ?>
<d:propfind xmlns:d="DAV:">
  <d:prop><d:quota-used-bytes/><d:quota-available-bytes/></d:prop>
</d:propfind>
""";

    /// <summary>PROPPATCH cloud-id: etiqueta la carpeta indicada.</summary>
    public async Task SetCloudIdAsync(string cloudId, string relPath, CancellationToken ct = default)
    {
        // Escapes &, < and > so the id goes in as XML text. Example: "a<b" is sent as "a&lt;b".
        var esc = cloudId.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        var body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + "<d:propertyupdate xmlns:d=\"DAV:\" xmlns:n=\"http://nubolink.app/ns\">\n"
            + $"  <d:set><d:prop><n:cloud-id>{esc}</n:cloud-id></d:prop></d:set>\n</d:propertyupdate>";
        using var req = new HttpRequestMessage(Proppatch, FileUrl(relPath));
        req.Content = new StringContent(body, Encoding.UTF8);
        req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("text/xml; charset=utf-8");
        using var resp = await Net.Http.SendAsync(HttpClient, req, ct: ct).ConfigureAwait(false);
        int code = (int)resp.StatusCode;
        // Any 2xx, 207 included, is success.
        if (code != 207 && !(code >= 200 && code <= 299)) throw WebDavException.Http(code);
    }

    /// <summary>MKCOL idempotente: certifica la carpeta (201 creada; 405 ya existía).</summary>
    public async Task MkcolAsync(string relPath, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(Mkcol, FileUrl(relPath));
        using var resp = await Net.Http.SendAsync(HttpClient, req, ct: ct).ConfigureAwait(false);
        int code = (int)resp.StatusCode;
        // Both 201 (created) and 405 (already exists) count as success, so calling this twice does
        // no harm.
        if (code is 201 or 405) return;
        throw WebDavException.Http(code);
    }

    /// <summary>Borrado idempotente (404 se trata como éxito).</summary>
    public async Task DeleteAsync(string relPath, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Delete, FileUrl(relPath));
        using var resp = await Net.Http.SendAsync(HttpClient, req, ct: ct).ConfigureAwait(false);
        int code = (int)resp.StatusCode;
        // A missing resource (404) counts as already deleted.
        if (code != 404 && !(code >= 200 && code <= 299)) throw WebDavException.Http(code);
    }

    /// <summary>MOVE: renombrar o mover. From/to son rutas relativas a la raíz DAV.</summary>
    public async Task MoveAsync(string from, string to, CancellationToken ct = default)
    {
        // No tunnel wait here, and 412 is not turned into a message: every non-2xx becomes a plain
        // Http exception.
        var code = await MoveOrCopyAsync(Move, from, to, ct).ConfigureAwait(false);
        if (code < 200 || code > 299) throw WebDavException.Http(code);
    }

    /// <summary>COPY: duplicar; espera antes al tunnel si hace falta. 412 = ya existe en el destino.</summary>
    public async Task CopyAsync(string from, string to, CancellationToken ct = default)
    {
        // Waits for the tunnel before sending the request.
        await Account.NextcloudTunnel.WaitIfNeededAsync().ConfigureAwait(false);
        Check(await MoveOrCopyAsync(Copy, from, to, ct).ConfigureAwait(false), to);
    }

    /// <summary>MOVE (rename o move) con la misma espera y comprobación.</summary>
    public async Task MoveCheckedAsync(string from, string to, CancellationToken ct = default)
    {
        await Account.NextcloudTunnel.WaitIfNeededAsync().ConfigureAwait(false);
        Check(await MoveOrCopyAsync(Move, from, to, ct).ConfigureAwait(false), to);
    }

    /// <summary>
    /// Maps a MOVE/COPY status: 2xx returns, 412 becomes a localised message naming the destination
    /// item, and anything else becomes an Http exception.
    /// </summary>
    private static void Check(int code, string to)
    {
        if (code is >= 200 and <= 299) return;
        if (code == 412)
            throw new AlsalixMessageException(CaldeTo.Core.Localization.Loc.F("Ya existe «%@» en la carpeta de destino", DavPath.NameOf(to)));
        throw WebDavException.Http(code);
    }

    /// <summary>
    /// Returns the raw status so each caller chooses how to treat it.
    /// </summary>
    private async Task<int> MoveOrCopyAsync(HttpMethod method, string from, string to, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, FileUrl(from));
        // Destination must be an absolute URL, so it is built with FileUrl just like the source.
        req.Headers.Add("Destination", FileUrl(to).AbsoluteUri);
        // "F" asks the server not to overwrite; if the destination already exists, the request
        // fails, which is where Check's 412 comes from.
        req.Headers.Add("Overwrite", "F");
        using var resp = await Net.Http.SendAsync(HttpClient, req, ct: ct).ConfigureAwait(false);
        return (int)resp.StatusCode;
    }

    // MARK: - Quota

    /// <summary>PROPFIND Depth 0 sobre la raíz del usuario con quota-{used,available}-bytes →
    /// (usados, libres) en bytes; un available negativo (sin cuota) queda en 0.</summary>
    public async Task<(long Used, long Free)> QuotaAsync(TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // An empty relPath targets the user's root folder.
        using var req = new HttpRequestMessage(Propfind, FileUrl(""));
        req.Headers.Add("Depth", "0");
        req.Content = new StringContent(QuotaBody, Encoding.UTF8);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
        using var resp = await Net.Http.SendAsync(HttpClient, req, timeout, ct).ConfigureAwait(false);
        if (resp.StatusCode != HttpStatusCode.MultiStatus) throw WebDavException.Http((int)resp.StatusCode);
        var xml = Encoding.UTF8.GetString(await Net.Http.ReadBodyAsync(resp, timeout, ct).ConfigureAwait(false));
        // Used is taken as reported; free is clamped to at least 0. A missing or unreadable tag
        // reads as 0.
        long used = ReadLongProperty(xml, "quota-used-bytes"), free = Math.Max(ReadLongProperty(xml, "quota-available-bytes"), 0);
        return (used, free);
    }

    /// <summary>
    /// Plain substring search, not XML parsing. It matches only the "d:" prefix and returns 0 if a
    /// tag is missing, unclosed or not an integer. Example: "&lt;d:quota-used-bytes&gt; 2048
    /// &lt;/d:quota-used-bytes&gt;" gives 2048 after trimming.
    /// </summary>
    internal static long ReadLongProperty(string xml, string tag)
    {
        var open = "<d:" + tag + ">"; var close = "</d:" + tag + ">";
        int s = xml.IndexOf(open, StringComparison.Ordinal); if (s < 0) return 0;
        int e = xml.IndexOf(close, s + open.Length, StringComparison.Ordinal); if (e < 0) return 0;
        return long.TryParse(xml.AsSpan(s + open.Length, e - s - open.Length).Trim(),
            NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0;
    }

    // MARK: - GET / download

    /// <summary>Descarga a un «.part» junto al destino y lo mueve al terminar; progress recibe
    /// (bytes recibidos, total o -1).</summary>
    public async Task DownloadAsync(string relPath, string destination,
        Action<long, long>? progress, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, FileUrl(relPath));
        using var resp = await Net.Http.SendAsync(HttpClient, req, ct: ct).ConfigureAwait(false);
        int code = (int)resp.StatusCode;
        if (code < 200 || code > 299) throw WebDavException.Http(code);
        // -1 when the server sends no Content-Length, so progress callers must cope with an
        // unknown total.
        long total = resp.Content.Headers.ContentLength ?? -1;

        // Creates the destination's folder if needed before the temporary file is opened.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var tmp = destination + ".part";
        try
        {
            // FileMode.Create truncates any stale «.part» file. Both streams close when this block
            // ends, before File.Move runs.
            await using (var file = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            await using (var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                await Net.Http.CopyWithInactivityAsync(stream, file, n => progress?.Invoke(n, total), ct: ct).ConfigureAwait(false);
            // The destination is replaced only after every byte has arrived.
            File.Move(tmp, destination, overwrite: true);
        }
        catch
        {
            // On any failure, cancellation included, the partial file is removed and the original
            // exception is rethrown.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    /// <summary>Bytes completos del recurso (opcionalmente un rango Range: a,b).</summary>
    public async Task<byte[]> GetBytesAsync(string relPath, (long From, long To)? range = null,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, FileUrl(relPath));
        // Range bounds are inclusive. Any 2xx is accepted, so 206 Partial Content passes.
        if (range is (long from, long to)) req.Headers.Range = new RangeHeaderValue(from, to);
        using var resp = await Net.Http.SendAsync(HttpClient, req, timeout, ct).ConfigureAwait(false);
        int code = (int)resp.StatusCode;
        if (code < 200 || code > 299) throw WebDavException.Http(code);
        return await Net.Http.ReadBodyAsync(resp, timeout, ct).ConfigureAwait(false);
    }

    /// <summary>GET de una URL absoluta con las credenciales del cliente; Data es null si el código no es 200.</summary>
    public async Task<(int Code, byte[]? Data)> GetUrlAsync(Uri url, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        using var resp = await Net.Http.SendAsync(HttpClient, req, ct: ct).ConfigureAwait(false);
        int code = (int)resp.StatusCode;
        // Any code other than 200 (206 included) is returned with null data instead of throwing.
        if (code != 200) return (code, null);
        return (code, await Net.Http.ReadBodyAsync(resp, ct: ct).ConfigureAwait(false));
    }

    // MARK: - PUT

    /// <summary>PUT del archivo local leído desde disco, con progreso.</summary>
    public async Task UploadAsync(string localPath, string destRel,
        Action<long, long>? progress, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Put, FileUrl(destRel));
        // The body is read from disk as it is sent and reports progress through the callback.
        req.Content = new ProgressFileContent(localPath, progress, ct);
        // Conserva la fecha de modificación original del archivo.
        try
        {
            // The local modification time is sent as Unix seconds. If reading it fails, the upload
            // still goes ahead without this header.
            var mtime = new DateTimeOffset(File.GetLastWriteTimeUtc(localPath)).ToUnixTimeSeconds();
            req.Headers.Add("X-OC-MTime", mtime.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch { }
        using var resp = await Net.Http.SendAsync(HttpClient, req, ct: ct).ConfigureAwait(false);
        int code = (int)resp.StatusCode;
        if (code < 200 || code > 299) throw WebDavException.Http(code);
    }
}
