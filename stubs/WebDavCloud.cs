// STAND-IN for the cloud (a Nextcloud-style WebDAV server), used by the tests only (see the README).
// A small working server on 127.0.0.1 that keeps one user's files in a temp folder and answers what
// the client sends, with Basic auth: PROPFIND (type, size, dates, content type, etag, file id, quota,
// GPS, cloud-id), PROPPATCH, MKCOL, PUT, GET with Range, DELETE, MOVE and COPY under
// /remote.php/dav/files/{user}/, the preview image (/index.php/core/preview.png) and the OCS
// public-share API (/ocs/v2.php/apps/files_sharing/api/v1/shares).
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using ImageMagick;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;

namespace CaldeTo.Stubs;

public sealed class WebDavCloud : IDisposable
{
    private const string DavPrefix = "/remote.php/dav/files/";
    private const string SharesPath = "/ocs/v2.php/apps/files_sharing/api/v1/shares";
    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, Dictionary<string, string>> _props = new(); // rel → dead properties
    private readonly Dictionary<string, long> _fileIds = new();
    private readonly List<JsonObject> _shares = new();
    private long _nextId = 1;

    public string User { get; }
    public string Password { get; set; }
    /// <summary>The user's quota in bytes; null is "unlimited", which the server reports as -3 available.</summary>
    public long? QuotaBytes { get; set; } = 10L << 30;
    /// <summary>The user's files on disk.</summary>
    public string Root { get; }
    public Uri BaseUrl { get; }

    public WebDavCloud(string user, string password)
    {
        User = user;
        Password = password;
        Root = System.IO.Directory.CreateTempSubdirectory("cloud-").FullName;
        BaseUrl = Listen(_listener);
        _ = Task.Run(LoopAsync);
    }

    public void Dispose()
    {
        _listener.Close();
        try { System.IO.Directory.Delete(Root, true); } catch { }
    }

    /// <summary>Starts <paramref name="listener"/> on a free port of 127.0.0.1 and returns its address.</summary>
    internal static Uri Listen(HttpListener listener)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        return new Uri($"http://127.0.0.1:{port}/");
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() =>
            {
                try { Handle(ctx.Request, ctx.Response); }
                catch { ctx.Response.StatusCode = 500; }
                finally { try { ctx.Response.Close(); } catch { } }
            });
        }
    }

    private void Handle(HttpListenerRequest req, HttpListenerResponse res)
    {
        var path = Uri.UnescapeDataString((req.RawUrl ?? "/").Split('?')[0]);
        var auth = req.Headers["Authorization"];
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));
        if (auth != expected)
        {
            res.AddHeader("WWW-Authenticate", "Basic realm=\"cloud\"");
            Reply(res, 401);
            return;
        }
        if (path == SharesPath) { lock (_gate) Shares(req, res); return; }
        if (path == "/index.php/core/preview.png") { Preview(req, res); return; }
        var rel = RelOf(path);
        if (rel is null) { Reply(res, 404); return; }
        lock (_gate) Dav(req, res, rel);
    }

    /// <summary>The user-relative path of a decoded DAV path; null when it is not under the user's root or climbs out of it.</summary>
    private string? RelOf(string path)
    {
        var userRoot = DavPrefix + User;
        if (path != userRoot && !path.StartsWith(userRoot + "/", StringComparison.Ordinal)) return null;
        return Inside(path[userRoot.Length..]);
    }

    /// <summary>A path relative to the user's root, without '/' at its ends; null when it climbs out.</summary>
    private static string? Inside(string path)
    {
        var rel = path.Trim('/');
        return rel.Split('/').Any(s => s is "." or "..") ? null : rel;
    }

    private string Local(string rel) => rel.Length == 0 ? Root : Path.Combine(Root, rel);

    private void Dav(HttpListenerRequest req, HttpListenerResponse res, string rel)
    {
        var local = Local(rel);
        bool isDir = System.IO.Directory.Exists(local), exists = isDir || File.Exists(local);
        bool parentIsDir = rel.Length == 0 || System.IO.Directory.Exists(Path.GetDirectoryName(local));
        switch (req.HttpMethod)
        {
            case "PROPFIND":
                if (!exists) { Reply(res, 404); return; }
                // The request body is never read, so every node gets this same fixed set of
                // properties. A WebDAV server returns only the properties that a prop request
                // names.
                var sb = new StringBuilder("<?xml version=\"1.0\"?>\n<d:multistatus xmlns:d=\"DAV:\" xmlns:oc=\"http://owncloud.org/ns\" xmlns:nc=\"http://nextcloud.org/ns\" xmlns:n=\"http://nubolink.app/ns\">");
                AppendResponse(sb, rel);
                // Any Depth except 0, including a missing header or infinity, lists just the node
                // and its direct children. RFC 4918 treats a missing Depth as infinity, which
                // reaches every level.
                if (isDir && req.Headers["Depth"] != "0")
                    foreach (var child in System.IO.Directory.EnumerateFileSystemEntries(local).Order(StringComparer.Ordinal))
                        AppendResponse(sb, Path.GetRelativePath(Root, child).Replace('\\', '/'));
                Reply(res, 207, Encoding.UTF8.GetBytes(sb.Append("</d:multistatus>").ToString()), "application/xml; charset=utf-8");
                return;
            case "PROPPATCH":
                if (!exists) { Reply(res, 404); return; }
                var doc = XDocument.Parse(ReadText(req));
                var props = _props.TryGetValue(rel, out var p) ? p : _props[rel] = new();
                // Properties are keyed by local name only, so the namespace is dropped. The reply
                // is a bare 200 that does not list each property, whereas RFC 4918 keys properties
                // by namespace and name and reports a status for each one.
                foreach (var op in doc.Root!.Elements())
                    foreach (var prop in op.Elements().Where(e => e.Name.LocalName == "prop").SelectMany(e => e.Elements()))
                        if (op.Name.LocalName == "set") props[prop.Name.LocalName] = prop.Value;
                        else props.Remove(prop.Name.LocalName);
                Reply(res, 207, Encoding.UTF8.GetBytes($"<?xml version=\"1.0\"?>\n<d:multistatus xmlns:d=\"DAV:\"><d:response><d:href>{Href(rel, isDir)}</d:href><d:propstat><d:status>HTTP/1.1 200 OK</d:status></d:propstat></d:response></d:multistatus>"), "application/xml; charset=utf-8");
                return;
            case "MKCOL":
                if (exists) { Reply(res, 405); return; }
                if (!parentIsDir) { Reply(res, 409); return; }
                System.IO.Directory.CreateDirectory(local);
                Reply(res, 201);
                return;
            case "PUT":
                if (isDir || !parentIsDir) { Reply(res, 409); return; }
                var tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                using (var file = File.Create(tmp)) req.InputStream.CopyTo(file);
                File.Move(tmp, local, overwrite: true);
                if (long.TryParse(req.Headers["X-OC-MTime"], out long mtime))
                {
                    File.SetLastWriteTimeUtc(local, DateTimeOffset.FromUnixTimeSeconds(mtime).UtcDateTime);
                    res.AddHeader("X-OC-MTime", "accepted");
                }
                res.AddHeader("ETag", ETag(local));
                Reply(res, exists ? 204 : 201);
                return;
            case "GET":
                if (!File.Exists(local)) { Reply(res, isDir ? 405 : 404); return; }
                var bytes = File.ReadAllBytes(local);
                res.AddHeader("ETag", ETag(local));
                var range = req.Headers["Range"];
                if (range is not null && range.StartsWith("bytes=", StringComparison.Ordinal) && bytes.Length > 0)
                {
                    var ends = range[6..].Split('-');
                    // Only the "from-to" and "from-" forms are parsed. A suffix range such as
                    // bytes=-500 makes long.Parse throw, which gives a 500. HTTP servers answer a
                    // suffix range with the last bytes of the file.
                    long from = long.Parse(ends[0]), to = ends[1].Length > 0 ? Math.Min(long.Parse(ends[1]), bytes.Length - 1) : bytes.Length - 1;
                    if (from > to) { Reply(res, 416); return; }
                    res.AddHeader("Content-Range", $"bytes {from}-{to}/{bytes.Length}");
                    Reply(res, 206, bytes[(int)from..(int)(to + 1)], ContentType(local));
                    return;
                }
                Reply(res, 200, bytes, ContentType(local));
                return;
            case "DELETE":
                if (!exists) { Reply(res, 404); return; }
                if (isDir) System.IO.Directory.Delete(local, true); else File.Delete(local);
                Rekey(rel, null);
                Reply(res, 204);
                return;
            case "MOVE":
            case "COPY":
                if (!exists) { Reply(res, 404); return; }
                var destUrl = req.Headers["Destination"];
                var destRel = destUrl is null ? null : RelOf(Uri.UnescapeDataString(new Uri(destUrl).AbsolutePath));
                if (destRel is null or "" || destRel == rel || destRel.StartsWith(rel + "/", StringComparison.Ordinal)) { Reply(res, 403); return; }
                var dest = Local(destRel);
                bool destExists = File.Exists(dest) || System.IO.Directory.Exists(dest);
                if (destExists && req.Headers["Overwrite"] == "F") { Reply(res, 412); return; }
                if (!System.IO.Directory.Exists(Path.GetDirectoryName(dest))) { Reply(res, 409); return; }
                if (destExists)
                {
                    if (System.IO.Directory.Exists(dest)) System.IO.Directory.Delete(dest, true); else File.Delete(dest);
                    Rekey(destRel, null);
                }
                if (req.HttpMethod == "MOVE")
                {
                    if (isDir) System.IO.Directory.Move(local, dest); else File.Move(local, dest);
                    Rekey(rel, destRel);
                }
                else if (isDir) CopyDir(local, dest);
                else File.Copy(local, dest);
                Reply(res, destExists ? 204 : 201);
                return;
            default:
                Reply(res, 405);
                return;
        }
    }

    /// <summary>One &lt;d:response&gt; of a PROPFIND: the properties the server knows for the node.</summary>
    private void AppendResponse(StringBuilder sb, string rel)
    {
        var local = Local(rel);
        bool isDir = System.IO.Directory.Exists(local);
        var info = isDir ? (FileSystemInfo)new DirectoryInfo(local) : new FileInfo(local);
        if (!_fileIds.TryGetValue(rel, out var id)) _fileIds[rel] = id = _nextId++;
        sb.Append("<d:response><d:href>").Append(Href(rel, isDir)).Append("</d:href><d:propstat><d:prop>")
          .Append("<d:getlastmodified>").Append(info.LastWriteTimeUtc.ToString("r")).Append("</d:getlastmodified>")
          .Append("<d:getetag>").Append(SecurityElement.Escape(ETag(local))).Append("</d:getetag>")
          .Append("<oc:fileid>").Append(id).Append("</oc:fileid>");
        if (isDir)
        {
            long used = FolderSize(local);
            long total = FolderSize(Root);
            sb.Append("<d:resourcetype><d:collection/></d:resourcetype>")
              .Append("<d:quota-used-bytes>").Append(used).Append("</d:quota-used-bytes>")
              .Append("<d:quota-available-bytes>").Append(QuotaBytes is { } q ? Math.Max(q - total, 0) : -3).Append("</d:quota-available-bytes>");
        }
        else
        {
            sb.Append("<d:resourcetype/><d:getcontentlength>").Append(((FileInfo)info).Length).Append("</d:getcontentlength>")
              .Append("<d:getcontenttype>").Append(ContentType(local)).Append("</d:getcontenttype>");
            if (Gps(local) is { } gps)
                sb.Append("<nc:metadata-photos-gps><latitude>").Append(gps.Latitude.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
                  .Append("</latitude><longitude>").Append(gps.Longitude.ToString("R", System.Globalization.CultureInfo.InvariantCulture))
                  .Append("</longitude></nc:metadata-photos-gps>");
        }
        // Of the dead properties set through PROPPATCH, only cloud-id comes back, and in a fixed
        // namespace. A WebDAV server returns any dead property it stored, under the property's own
        // namespace.
        if (_props.TryGetValue(rel, out var props) && props.TryGetValue("cloud-id", out var cloudId))
            sb.Append("<n:cloud-id>").Append(SecurityElement.Escape(cloudId)).Append("</n:cloud-id>");
        sb.Append("</d:prop><d:status>HTTP/1.1 200 OK</d:status></d:propstat></d:response>");
    }

    private string Href(string rel, bool isDir)
    {
        var segments = rel.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.EscapeDataString);
        var href = DavPrefix + Uri.EscapeDataString(User) + "/" + string.Join("/", segments);
        return isDir && rel.Length > 0 ? href + "/" : href;
    }

    private static string ETag(string local)
    {
        var info = new FileInfo(local);
        long size = info.Exists ? info.Length : 0;
        return $"\"{info.LastWriteTimeUtc.Ticks:x}{size:x}\"";
    }

    private static long FolderSize(string dir)
        => new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

    private static string ContentType(string local) => Path.GetExtension(local).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".heic" => "image/heic",
        ".mp4" => "video/mp4",
        ".mov" => "video/quicktime",
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        _ => "application/octet-stream",
    };

    /// <summary>The photo's EXIF position, as the server's metadata reader finds it.</summary>
    private static GeoLocation? Gps(string local)
    {
        if (!ContentType(local).StartsWith("image/", StringComparison.Ordinal)) return null;
        try { return ImageMetadataReader.ReadMetadata(local).OfType<GpsDirectory>().FirstOrDefault()?.GetGeoLocation(); }
        catch { return null; }
    }

    /// <summary>Moves (to a new path) or drops (null) the dead properties, file ids and shares of a node and everything under it.</summary>
    private void Rekey(string from, string? to)
    {
        static string? Map(string key, string from, string? to)
            => key == from ? to ?? "" : key.StartsWith(from + "/", StringComparison.Ordinal) ? (to is null ? "" : to + key[from.Length..]) : null;
        foreach (var key in _props.Keys.ToList())
            if (Map(key, from, to) is { } k) { var v = _props[key]; _props.Remove(key); if (k.Length > 0) _props[k] = v; }
        foreach (var key in _fileIds.Keys.ToList())
            if (Map(key, from, to) is { } k) { var v = _fileIds[key]; _fileIds.Remove(key); if (k.Length > 0) _fileIds[k] = v; }
        foreach (var share in _shares.ToList())
            if (Map(share["path"]!.GetValue<string>().TrimStart('/'), from, to) is { } k)
                if (k.Length > 0) share["path"] = "/" + k; else _shares.Remove(share);
    }

    private static void CopyDir(string from, string to)
    {
        System.IO.Directory.CreateDirectory(to);
        foreach (var f in System.IO.Directory.EnumerateFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in System.IO.Directory.EnumerateDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>GET preview.png?file=/path&amp;x=&amp;y=: the image scaled to fit x×y, as PNG.</summary>
    private void Preview(HttpListenerRequest req, HttpListenerResponse res)
    {
        var query = Form(req.Url!.Query.TrimStart('?'));
        var rel = Inside(query.GetValueOrDefault("file", ""));
        if (rel is null || !File.Exists(Local(rel))) { Reply(res, 404); return; }
        try
        {
            using var image = new MagickImage(Local(rel));
            image.Thumbnail(uint.Parse(query.GetValueOrDefault("x", "256")), uint.Parse(query.GetValueOrDefault("y", "256")));
            image.Format = MagickFormat.Png;
            Reply(res, 200, image.ToByteArray(), "image/png");
        }
        catch (MagickException) { Reply(res, 404); }
    }

    /// <summary>The OCS share API: GET lists the public links of a path, POST creates one (shareType 3).</summary>
    private void Shares(HttpListenerRequest req, HttpListenerResponse res)
    {
        if (req.Headers["OCS-APIRequest"] != "true") { Ocs(res, 400, new JsonArray()); return; }
        var query = Form(req.Url!.Query.TrimStart('?'));
        if (req.HttpMethod == "GET")
        {
            var path = query.GetValueOrDefault("path");
            if (path is not null && (Inside(path) is not { } r || !Exists(r))) { Ocs(res, 404, new JsonArray()); return; }
            Ocs(res, 200, new JsonArray(_shares.Where(s => path is null || s["path"]!.GetValue<string>() == path).Select(s => s.DeepClone()).ToArray()));
            return;
        }
        if (req.HttpMethod != "POST") { Reply(res, 405); return; }
        var form = Form(ReadText(req));
        var rel = Inside(form.GetValueOrDefault("path", ""));
        // Only public links (shareType 3) are accepted, and any other form field, such as a
        // password, expiry date or permissions, is ignored. The Nextcloud share API also creates
        // user and group shares and applies those fields.
        if (form.GetValueOrDefault("shareType") != "3") { Ocs(res, 400, new JsonArray()); return; }
        if (rel is null or "" || !Exists(rel)) { Ocs(res, 404, new JsonArray()); return; }
        var token = Convert.ToHexString(Guid.NewGuid().ToByteArray())[..15].ToLowerInvariant();
        var share = new JsonObject
        {
            ["id"] = _nextId++,
            ["share_type"] = 3,
            ["path"] = "/" + rel,
            ["item_type"] = System.IO.Directory.Exists(Local(rel)) ? "folder" : "file",
            ["token"] = token,
            ["url"] = new Uri(BaseUrl, "s/" + token).AbsoluteUri,
        };
        _shares.Add(share);
        Ocs(res, 200, share.DeepClone());
    }

    private bool Exists(string rel) => File.Exists(Local(rel)) || System.IO.Directory.Exists(Local(rel));

    private static void Ocs(HttpListenerResponse res, int code, JsonNode data)
    {
        var meta = new JsonObject { ["status"] = code == 200 ? "ok" : "failure", ["statuscode"] = code, ["message"] = code == 200 ? "OK" : "" };
        var body = new JsonObject { ["ocs"] = new JsonObject { ["meta"] = meta, ["data"] = data } };
        Reply(res, code, Encoding.UTF8.GetBytes(body.ToJsonString()), "application/json; charset=utf-8");
    }

    /// <summary>An application/x-www-form-urlencoded text (or a query) as a map.</summary>
    private static Dictionary<string, string> Form(string text)
        => text.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .GroupBy(kv => Uri.UnescapeDataString(kv[0].Replace('+', ' ')))
            .ToDictionary(g => g.Key, g => Uri.UnescapeDataString((g.First().ElementAtOrDefault(1) ?? "").Replace('+', ' ')));

    private static string ReadText(HttpListenerRequest req)
    {
        using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static void Reply(HttpListenerResponse res, int code, byte[]? body = null, string? type = null)
    {
        res.StatusCode = code;
        if (type is not null) res.ContentType = type;
        res.ContentLength64 = body?.Length ?? 0;
        if (body is { Length: > 0 }) res.OutputStream.Write(body);
    }
}
