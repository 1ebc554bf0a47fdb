/*
 * Hosts the map page in a WebView2 control and bridges it to the app. Start runs once: it reuses
 * one environment for the whole process, registers request filters for two local hosts, locks down
 * the browser settings and navigates to mapa.html with mode, language, theme and initial bounds in
 * the query. Requests to the content host are served from the web folder next to the app, and
 * requests to the other host return photo thumbnails. Messages posted before the page sends
 * "ready" are queued and flushed then, and incoming messages are routed by their type field.
 */
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;

namespace CaldeTo.Views.Map;

/// <summary>
/// La ventana WebView2 del mapa. Todo o nada: si WebView2 no está o falla al arrancar, el código llamante
/// cae a otro mapa. La web habla al puente con mensajes JSON {type, ...}; desde aquí se sirven los
/// ficheros locales y las miniaturas de las fotos.
/// </summary>
internal sealed class MapWebView : Grid
{
    private const string ContentHost = "mapa.caldeto.local";
    private const string ThumbHost = "fotos.caldeto.local";
    private static readonly string WebFolder =
        System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, "Views", "Map", "Content", "web"));

    /// <summary>
    /// Shared by every instance and created on first Start, so all maps await the same task and
    /// share its outcome, success or failure.
    /// </summary>
    private static Task<CoreWebView2Environment>? _environment;

    private readonly WebView2 _web = new() { DefaultBackgroundColor = Microsoft.UI.Colors.Transparent };
    /// <summary>
    /// JSON strings posted before the page said "ready", replayed in order once it does.
    /// </summary>
    private readonly List<string> _pending = new();
    private readonly string _mode;
    private bool _ready;
    private bool _started;
    private bool _closed;

    /// <summary>Cada mensaje de la web distinto de "ready", "log" y "error", ya con el JSON estructurado.</summary>
    public event Action<System.Text.Json.JsonElement>? Message;
    /// <summary>Falla de arranque: el código llamante cierra esto y sigue con el mapa de fallback.</summary>
    public event Action<string>? Failed;
    public event Action? Ready;

    /// <summary>
    /// The mode reaches the page as the modo query parameter.
    /// </summary>
    public MapWebView(string mode)
    {
        _mode = mode;
        Children.Add(_web);
        // El cambio de tema se avisa a la web como "theme", sin recargarla
        ActualThemeChanged += (_, _) => Post(new { type = "theme", oscuro = ActualTheme == ElementTheme.Dark });
    }

    public bool IsReady => _ready;

    /// <summary>
    /// The relative path travels escaped in the r parameter, which OnResourceRequested reads back
    /// for the thumbnail.
    /// </summary>
    public static string ThumbUrl(string relPath) => $"https://{ThumbHost}/m?r=" + Uri.EscapeDataString(relPath);

    public async void Start(MapBounds initial)
    {
        // One-shot: a second call returns even if the first one failed.
        if (_started) return;
        _started = true;
        try
        {
            _environment ??= CoreWebView2Environment.CreateWithOptionsAsync(
                null,
                AppPaths.Ensure(System.IO.Path.Combine(AppPaths.Caches, "WebView2")),
                new CoreWebView2EnvironmentOptions()).AsTask();
            var environment = await _environment;
            await _web.EnsureCoreWebView2Async(environment);
            // Close may have run during the awaits, so setup stops here for a view that is already
            // closed.
            if (_closed) return;
            var core = _web.CoreWebView2;
            // El mapa y las fotos salen de rutas falsas servidas en local.
            core.AddWebResourceRequestedFilter($"https://{ContentHost}/*", CoreWebView2WebResourceContext.All);
            core.AddWebResourceRequestedFilter($"https://{ThumbHost}/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnResourceRequested;
            core.WebMessageReceived += OnMessage;
            // Pop-up links open in the default browser instead of a new WebView window; launch
            // errors are ignored.
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri) { UseShellExecute = true }); }
                catch { }
            };
            var settings = core.Settings;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPinchZoomEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            settings.AreDevToolsEnabled = false;
            var invariant = CultureInfo.InvariantCulture;
            // Bounds use the invariant culture so a Spanish culture can't write 40,4 instead of
            // 40.4 and break the query.
            var url = $"https://{ContentHost}/mapa.html?modo={_mode}&idioma={Loc.Language}"
                + $"&tema={(ActualTheme == ElementTheme.Dark ? "oscuro" : "claro")}"
                + $"&s={initial.South.ToString(invariant)}&w={initial.West.ToString(invariant)}"
                + $"&n={initial.North.ToString(invariant)}&e={initial.East.ToString(invariant)}";
            _web.Source = new Uri(url);
        }
        catch (Exception ex)
        {
            Log.Write("Mapa", $"WebView2 no disponible: {ex.Message}");
            Failed?.Invoke(ex.Message);
        }
    }

    public void Post(object message)
    {
        var json = System.Text.Json.JsonSerializer.Serialize(message);
        // Until the page is ready, messages are only queued; OnMessage sends them when "ready"
        // arrives.
        if (!_ready) { _pending.Add(json); return; }
        try { _web.CoreWebView2?.PostWebMessageAsJson(json); } catch { /* ventana cerrándose */ }
    }

    /// <summary>
    /// The flag is set first so a Start still awaiting WebView2 returns without wiring events.
    /// </summary>
    public void Close()
    {
        _closed = true;
        try { _web.Close(); } catch { }
    }

    private void OnMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        System.Text.Json.JsonElement root;
        // Clone gives an element independent of the parsed document; malformed JSON is dropped
        // silently.
        try { root = System.Text.Json.JsonDocument.Parse(args.WebMessageAsJson).RootElement.Clone(); }
        catch { return; }
        var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
        if (type == "ready")
        {
            _ready = true;
            // A failed replay is skipped so the rest of the queue still goes out.
            foreach (var json in _pending) { try { _web.CoreWebView2?.PostWebMessageAsJson(json); } catch { } }
            _pending.Clear();
            Ready?.Invoke();
            return;
        }
        if (type == "log")
        { Log.Write("Mapa", root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : ""); return; }
        // An error reported by the page raises Failed, like a startup failure, so the caller falls
        // back to the other map.
        if (type == "error") { Failed?.Invoke(root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : ""); return; }
        // Any other type, or a message without one, goes to Message subscribers.
        Message?.Invoke(root);
    }

    private async void OnResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        // The deferral keeps the request open across the awaits; the finally completes it on every
        // path, including errors.
        var deferral = args.GetDeferral();
        try
        {
            var uri = new Uri(args.Request.Uri);
            // Only the two hosts are filtered, so anything that is not the content host is a
            // thumbnail request.
            if (uri.Host != ContentHost)
            {
                var name = System.Web.HttpUtility.ParseQueryString(uri.Query)["r"];
                // A missing r parameter or a thumbnail lookup returning null both end in a 404.
                var bytes = name is null ? null : await Albums.ThumbBytes.GetAsync(name, 256, square: true);
                if (bytes is null) args.Response = sender.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
                else
                {
                    var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                    await stream.WriteAsync(bytes.AsBuffer());
                    stream.Seek(0);
                    // Bytes starting 0x89 0x50 are served as PNG, anything else as JPEG.
                    var mime = bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 0x50 ? "image/png" : "image/jpeg";
                    args.Response = sender.Environment.CreateWebResourceResponse(stream, 200, "OK",
                        $"Content-Type: {mime}\nCache-Control: max-age=600");
                }
                return;
            }
            args.Response = await ContentResponseAsync(sender.Environment, uri);
        }
        catch
        {
            try { args.Response = sender.Environment.CreateWebResourceResponse(null, 404, "Not Found", ""); }
            catch { }
        }
        finally { deferral.Complete(); }
    }

    private static async Task<CoreWebView2WebResourceResponse> ContentResponseAsync(CoreWebView2Environment env, Uri uri)
    {
        var relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Replace('/', System.IO.Path.DirectorySeparatorChar);
        var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(WebFolder, relative));
        // The resolved path must start with the web folder plus a separator, so paths that climb
        // out with .. give 404, as do missing files.
        if (!full.StartsWith(WebFolder + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !System.IO.File.Exists(full))
            return env.CreateWebResourceResponse(null, 404, "Not Found", "");
        var bytes = await System.IO.File.ReadAllBytesAsync(full);
        var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        stream.Seek(0);
        // Unknown extensions fall back to plain text.
        var mime = System.IO.Path.GetExtension(full).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" or ".mjs" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".json" => "application/json",
            ".png" => "image/png",
            ".svg" => "image/svg+xml",
            _ => "text/plain; charset=utf-8",
        };
        // Header lines are separated by \n; the CORS header lets the page fetch these files from
        // any origin.
        return env.CreateWebResourceResponse(stream, 200, "OK", $"Content-Type: {mime}\nAccess-Control-Allow-Origin: *");
    }
}
