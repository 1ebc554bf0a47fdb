using System.IO;
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Viewer;

/// <summary>
/// Session-scoped download cache for in-viewer heavy edits. One file per
/// rel_path, fetched once and reused by every op; the temp folder and
/// everything in it is deleted when the viewer session closes.
/// </summary>
public sealed class ViewerOriginals
{
    private readonly Dictionary<string, double> _progress
        = new(StringComparer.Ordinal);
    /// <summary>rel_path → local temp path.</summary>
    private readonly Dictionary<string, string> _files = new(StringComparer.Ordinal);
    /// <summary>rel_path → in-flight download.</summary>
    private readonly Dictionary<string, Task<string>> _running = new(StringComparer.Ordinal);

    private readonly CancellationTokenSource _cts = new();
    private readonly string _folder =
        Path.Combine(AppPaths.ViewerTemp, Guid.NewGuid().ToString().ToUpperInvariant());

    /// <summary>Fired after a GUI-thread change in progress; argument is the
    /// rel_path whose entry changed (or was removed).</summary>
    public event Action<string>? ProgressChanged;

    /// <summary>The cached original, or null when it was never downloaded.</summary>
    public string? Cached(DavItem item)
        => _files.GetValueOrDefault(item.RelPath);

    /// <summary>0–1 while that file's download runs, null once it's done,
    /// not started, or the file was withdrawn.</summary>
    public double? Progress(string relPath)
        => _progress.TryGetValue(relPath, out var value) ? value : null;

    /// <summary>
    /// The cached original, downloading it on first request. Concurrent
    /// requests for the same file share one download.
    /// </summary>
    public async Task<string> PathForAsync(DavItem item, WebDavClient client)
    {
        var key = item.RelPath;
        if (_files.TryGetValue(key, out var cached))
        {
            return cached;
        }
        if (_running.TryGetValue(key, out var working))
        {
            return await working;
        }

        // A fresh GUID subfolder per download keeps two items with the same Name from overwriting
        // each other.
        var dest = Path.Combine(_folder, Guid.NewGuid().ToString().ToUpperInvariant(), item.Name);
        var ct = _cts.Token;
        var task = DownloadAsync(client, key, dest, ct);
        // The task is registered before the first await, so a second call for the same key reaches
        // the shared-download branch instead of starting another.
        _running[key] = task;
        _progress[key] = 0;
        ProgressChanged?.Invoke(key); // show the indicator even while the tunnel warms up
        try
        {
            var path = await task;
            // Only a completed download is cached. A failure propagates with nothing stored, so
            // the next request downloads again.
            _files[key] = path;
            return path;
        }
        finally
        {
            // Runs on success and failure alike, clearing the in-flight entry and the indicator.
            _running.Remove(key);
            _progress.Remove(key);
            ProgressChanged?.Invoke(key);
        }
    }

    private async Task<string> DownloadAsync(WebDavClient client, string relPath, string dest, CancellationToken ct)
    {
        // The tunnel may be down — bring it up before the request.
        await NextcloudTunnel.WaitIfNeededAsync();
        ct.ThrowIfCancellationRequested();

        // Download progress, throttled so only percent changes reach the GUI.
        var lastPercent = 0;
        await client.DownloadAsync(relPath, dest, (received, total) =>
        {
            // With an unknown total size no updates are posted, and the indicator stays at 0 until
            // the download ends.
            if (total <= 0)
            {
                return;
            }
            var fraction = Math.Clamp((double)received / total, 0, 1);
            var percent = (int)(fraction * 100);
            // Exchange stores the new percent and returns the previous one. A repeat of, say, 42 →
            // 42 posts nothing to the GUI thread.
            if (percent == Interlocked.Exchange(ref lastPercent, percent))
            {
                return;
            }
            UiThread.Post(() =>
            {
                // A post can arrive after the finally block or Clear removed the entry. Writing
                // then would leave a stale progress value behind.
                if (!_running.ContainsKey(relPath))
                {
                    return; // the download already finished or was cleared
                }
                _progress[relPath] = fraction;
                ProgressChanged?.Invoke(relPath);
            });
        }, ct);
        return dest;
    }

    /// <summary>
    /// Drops one file's cached original (its metadata changed) while the
    /// session-wide temp folder stays.
    /// </summary>
    public void Forget(DavItem item)
        => _files.Remove(item.RelPath);

    /// <summary>Cancels in-flight downloads and deletes the temp folder.</summary>
    public void Clear()
    {
        try
        {
            _cts.Cancel();
        }
        catch
        {
        }
        // Cached paths are dropped before the folder deletion starts, so no caller is handed a
        // file being deleted.
        _running.Clear();
        _files.Clear();
        _progress.Clear();

        var folder = _folder;
        // An opened photo can hold the file for a while after navigation;
        // retry rather than leave large originals behind.
        _ = Task.Run(async () =>
        {
            // Up to five attempts one second apart, about four seconds of waiting in all. After
            // that the folder is left as it is.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, recursive: true);
                    }
                    return;
                }
                catch
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }
        });
    }
}
