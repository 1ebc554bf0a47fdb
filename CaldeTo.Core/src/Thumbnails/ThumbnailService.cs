using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Thumbnails;

/// <summary>
/// A decoded image ready for display.
/// </summary>
public sealed record DecodedImage(object Image, int Width, int Height);

/// <summary>
/// Preview pipeline: memory cache, then disk cache, then a server preview request.
/// Requests for the same preview are shared, and files the server will not preview are
/// suppressed for a while. The zoom viewer has its own memory cache.
/// </summary>
public sealed class ThumbnailService
{
    /// <summary>Side of the square grid preview.</summary>
    public const int PreviewSize = 256;
    /// <summary>Max edge for the zoomable viewer.</summary>
    public const int ViewerSide = 2048;

    public static ThumbnailService Shared { get; } = new();

    /// <summary>
    /// Image decoder bridge, wired once at startup. Until then decoding returns null and the
    /// service still functions for download, invalidation and the disk cache.
    /// </summary>
    public static Func<byte[], CancellationToken, Task<DecodedImage?>> Decoder { get; set; } =
        (_, _) => Task.FromResult<DecodedImage?>(null);

    /// <summary>
    /// 128L &lt;&lt; 20 is 128 MiB; the viewer cache allows 160 MiB but only 12 images.
    /// </summary>
    private readonly MemoryCache<DecodedImage> _memory = new(countLimit: 800, costLimit: 128L << 20);
    private readonly MemoryCache<DecodedImage> _viewer = new(countLimit: 12, costLimit: 160L << 20);
    private readonly PreviewDiskCache _disk = new();
    private readonly RequestLimiter _limiter = new(6);
    private readonly Coordinator _coordinator = new();

    /// <summary>
    /// Square and non-square previews of the same side get distinct keys, so they never overwrite
    /// each other.
    /// </summary>
    private static string MemoryKey(string relPath, int side, bool square) => $"{relPath}|{side}|{(square ? "a0" : "a1")}";

    /// <summary>Square cells always use PreviewSize; other previews use the requested side.</summary>
    private static int Side(int size, bool square)
        => square ? PreviewSize : size;

    /// <summary>Warm path: the preview for this size if it is already in memory.</summary>
    public DecodedImage? CachedInMemory(string relPath, int size = PreviewSize, bool square = true)
        => _memory.Get(MemoryKey(relPath, Side(size, square), square));

    /// <summary>Large view already decoded and held in memory.</summary>
    public DecodedImage? CachedViewerPreview(string relPath)
        => _viewer.Get($"{relPath}|viewer|{ViewerSide}");

    /// <param name="size">requested side; square previews always use PreviewSize.</param>
    public async Task<DecodedImage?> ThumbnailAsync(
        WebDavClient client, string relPath, int size = PreviewSize, bool square = true, CancellationToken ct = default)
    {
        int side = Side(size, square);
        string key = MemoryKey(relPath, side, square);
        if (_memory.Get(key) is { } cached) return cached;

        // Coalescing is keyed by path and size, not by client. Caller cancellation only
        // detaches from the join; the shared work goes on while others still wait.
        if (_coordinator.IsNegative(relPath) || ct.IsCancellationRequested) return null;
        return await _coordinator.JoinAsync(key, async token =>
        {
            // The disk key hashes server and user, unlike the memory key, so the disk cache is
            // separated by account.
            var diskKey = PreviewDiskCache.Key(client.Auth.Base, client.Auth.User, relPath, side, square);
            // A disk hit that fails to decode falls through to a fresh server request.
            if (_disk.Read(diskKey) is { } bytes
                && await Decoder(bytes, token).ConfigureAwait(false) is { } hit)
            {
                _memory.Set(key, hit, Cost(hit, bytes.Length));
                return hit;
            }
            if (token.IsCancellationRequested) return null;

            Uri url;
            try { url = client.PreviewUrl(relPath, side); }
            catch { return null; }
            // At most six server preview requests run at once; a false result means the wait was
            // cancelled.
            if (!await _limiter.AcquireAsync(token).ConfigureAwait(false)) return null;
            try
            {
                if (token.IsCancellationRequested) return null;
                var (status, body) = await client.GetUrlAsync(url, token).ConfigureAwait(false);
                if (status == 200 && body is not null)
                {
                    if (await Decoder(body, token).ConfigureAwait(false) is { } image)
                    {
                        // Only bytes that decoded successfully are written to disk, so undecodable
                        // bodies are never cached.
                        _disk.Write(body, diskKey);
                        _memory.Set(key, image, Cost(image, body.Length));
                        return image;
                    }
                    // A 200 body that cannot be decoded is suppressed like a refusal, so it is not
                    // fetched again on every scroll.
                    _coordinator.MarkNegative(relPath);
                }
                else
                {
                    // 400/403/404/415 mean "this server will not preview this file", not
                    // a transient network problem.
                    if (status == 400 || status == 403 || status == 404 || status == 415)
                        _coordinator.MarkNegative(relPath);
                }
                return null;
            }
            catch
            {
                return null;
            }
            finally { _limiter.Release(); }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Decoded large preview for the zoom viewer, ViewerSide pixels on the long edge.
    /// Bounded by its own cache.
    /// </summary>
    public async Task<DecodedImage?> ViewerPreviewAsync(
        WebDavClient client, string relPath, CancellationToken ct = default)
    {
        string key = $"{relPath}|viewer|{ViewerSide}";
        if (_viewer.Get(key) is { } img) return img;
        if (_coordinator.IsNegative(relPath) || ct.IsCancellationRequested) return null;
        // The underlying task is shared; one caller's cancellation must never
        // cancel work another caller is awaiting.
        return await _coordinator.JoinAsync(key, async token =>
        {
            // The viewer path waits here before requesting; the grid path does not.
            await CaldeTo.Core.Account.NextcloudTunnel.WaitIfNeededAsync().ConfigureAwait(false);
            if (token.IsCancellationRequested) return null;
            try
            {
                var (status, body) = await client.GetUrlAsync(client.PreviewUrl(relPath, ViewerSide), token)
                    .ConfigureAwait(false);
                if (status == 200 && body is not null
                    && await Decoder(body, token).ConfigureAwait(false) is { } image)
                {
                    // Cost is four bytes per pixel, for example 2048 × 1536 × 4 = 12,582,912
                    // bytes.
                    _viewer.Set(key, image, (long)image.Width * image.Height * 4);
                    return image;
                }
            }
            catch { }
            return null;
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Drops every cached representation for the file: memory, viewer cache, and the disk
    /// entries for the square preview and the common non-square sides.
    /// </summary>
    public void Invalidate(WebDavClient client, string relPath)
    {
        string prefix = relPath + "|";
        _memory.RemoveWhere(k => k.StartsWith(prefix, StringComparison.Ordinal));
        _viewer.RemoveWhere(k => k.StartsWith(prefix, StringComparison.Ordinal));
        _disk.Remove(PreviewDiskCache.Key(client.Auth.Base, client.Auth.User, relPath, PreviewSize, true));
        // Only these non-square sides are removed from disk; previews cached at other sides stay
        // until pruned.
        foreach (int wanted in new[] { PreviewSize, 512, 1024, ViewerSide })
            _disk.Remove(PreviewDiskCache.Key(client.Auth.Base, client.Auth.User, relPath, wanted, false));
    }

    public void ClearAll()
    {
        _memory.Clear();
        _viewer.Clear();
        _disk.RemoveAll();
        _coordinator.ClearNegative();
    }

    /// <summary>
    /// Cost is the larger of decoded pixel bytes and encoded size, for example 256 × 256 × 4 =
    /// 262,144 unless the body is bigger.
    /// </summary>
    private static long Cost(DecodedImage image, int bytes) =>
        Math.Max((long)image.Width * image.Height * 4, bytes);

    /// <summary>
    /// One fetch per key, shared by every waiter. The underlying work is detached from
    /// each individual caller and is only cancelled once the final waiter is gone before it
    /// completes, so cancelled rows never leave a request racing ahead.
    /// </summary>
    private sealed class Coordinator
    {
        private sealed class Entry
        {
            public required Task<DecodedImage?> Task;
            public required CancellationTokenSource Cts;
            public int Waiters;
        }

        private readonly object _gate = new();
        private readonly Dictionary<string, Entry> _entries = new();
        private readonly Dictionary<string, DateTime> _negative = new();

        /// <summary>
        /// Registers the caller as a waiter and returns the shared result.
        /// </summary>
        public async Task<DecodedImage?> JoinAsync(
            string key, Func<CancellationToken, Task<DecodedImage?>> work, CancellationToken ct)
        {
            Entry entry;
            lock (_gate)
            {
                if (!_entries.TryGetValue(key, out entry!))
                {
                    var cts = new CancellationTokenSource();
                    var created = new Entry { Task = null!, Cts = cts };
                    // The work runs under the entry's own token, not any caller's, so one caller
                    // cancelling never cancels others.
                    created.Task = Task.Run(async () =>
                    {
                        try { return await work(cts.Token).ConfigureAwait(false); }
                        catch { return null; }
                        finally
                        {
                            // Removal checks identity, so a finished entry never deletes a newer
                            // entry registered under the same key.
                            lock (_gate) { if (_entries.TryGetValue(key, out var cur) && ReferenceEquals(cur, created)) _entries.Remove(key); }
                        }
                    });
                    _entries[key] = entry = created;
                }
                entry.Waiters++;
            }
            try
            {
                // WaitAsync lets this caller stop waiting on its own token while the shared task
                // keeps running.
                return await entry.Task.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return null; }
            finally
            {
                lock (_gate)
                {
                    entry.Waiters--;
                    // Only the last waiter leaving before completion cancels the work and drops
                    // the entry, so the next request starts fresh.
                    if (entry.Waiters == 0 && !entry.Task.IsCompleted)
                    {
                        entry.Cts.Cancel();                      // nobody wants this image
                        if (_entries.TryGetValue(key, out var cur) && ReferenceEquals(cur, entry)) _entries.Remove(key);
                    }
                }
            }
        }

        /// <summary>True while retries for this file are suppressed after a failed preview.</summary>
        public bool IsNegative(string relPath)
        {
            lock (_gate)
            {
                if (!_negative.TryGetValue(relPath, out var until)) return false;
                if (DateTime.UtcNow < until) return true;   // suppressed
                // Expired entries are removed lazily on lookup.
                _negative.Remove(relPath);                  // window expired: retry allowed
                return false;
            }
        }

        /// <summary>5 minutes: long enough for a table scroll, short enough that a later
        /// server capability or file change is rediscovered.</summary>
        public void MarkNegative(string relPath)
        {
            lock (_gate) _negative[relPath] = DateTime.UtcNow.AddSeconds(300);
        }

        public void ClearNegative() { lock (_gate) _negative.Clear(); }
    }
}
