/*
 * Returns preview bytes for a photo path, size and square flag by trying an in-memory LRU cache,
 * then the shared disk cache, then the thumbnail service followed by a second disk read, and last
 * a direct preview request. Map, Order, _total and _account are all guarded by Gate, and Remember
 * is the only place that adds entries. The memory cache is emptied whenever GetAsync sees a
 * different server URL or user.
 */
using CaldeTo.Core.Account;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Albums;

/// <summary>Preview bytes of each photo, shared by the grid and the viewer. Memory first,
/// then the shared disk cache, then the thumbnail service, and only after that a direct
/// preview request, at most four at a time.</summary>
internal static class ThumbBytes
{
    static readonly PreviewDiskCache Disk = new();
    /// <summary>
    /// Limits direct preview requests to four running at once.
    /// </summary>
    static readonly SemaphoreSlim Direct = new(4, 4);
    static readonly object Gate = new();
    /// <summary>
    /// Map gives constant-time lookup into Order, whose head is the most recently used entry and
    /// whose tail is evicted first.
    /// </summary>
    static readonly Dictionary<string, LinkedListNode<(string Key, byte[] Bytes)>> Map = new();
    static readonly LinkedList<(string Key, byte[] Bytes)> Order = new();
    const long MaxBytes = 48 * 1024 * 1024;
    static long _total;
    static string _account = "";

    /// <summary>
    /// Example: "a/b.jpg", 256, true gives "a/b.jpg|256|1".
    /// </summary>
    static string MemoryKey(string relPath, int side, bool square) =>
        $"{relPath}|{side}|{(square ? 1 : 0)}";

    /// <summary>The bytes only if a previous decode already brought them in.</summary>
    public static byte[]? Cached(string relPath, int side, bool square)
    {
        lock (Gate)
        {
            if (Map.TryGetValue(MemoryKey(relPath, side, square), out var n))
            {
                Order.Remove(n);
                Order.AddFirst(n);
                return n.Value.Bytes;
            }
        }
        return null;
    }

    public static async Task<byte[]?> GetAsync(
        string relPath, int side, bool square = true, CancellationToken ct = default)
    {
        var client = AccountSession.Shared?.Client;
        if (client is null) return null;
        relPath = DavPath.Normalize(relPath);
        // Square previews always use side 256, so a request for 512 square shares the key
        // "…|256|1".
        if (square) side = 256;
        var account = client.Auth.Base.AbsoluteUri + "|" + client.Auth.User;
        lock (Gate)
            if (account != _account)
            { Map.Clear(); Order.Clear(); _total = 0; _account = account; }

        var hit = Cached(relPath, side, square);
        if (hit is not null) return hit;
        var key = PreviewDiskCache.Key(client.Auth.Base, client.Auth.User, relPath, side, square);
        var disk = await Task.Run(() => Disk.Read(key), ct).ConfigureAwait(false);
        if (disk is not null) return Remember(relPath, side, square, disk);
        // The thumbnail service stores the preview on disk; read it back from there.
        var shared = await ThumbnailService.Shared.ThumbnailAsync(
            client, relPath, side, square, ct).ConfigureAwait(false);
        if (shared is null) return null;
        // The service's own result is not returned; the bytes are read back from the disk cache
        // under the same key, and a null service result ends the lookup before this.
        var sharedDisk = await Task.Run(() => Disk.Read(key), ct).ConfigureAwait(false);
        if (sharedDisk is not null) return Remember(relPath, side, square, sharedDisk);
        // The wait sits outside the try, so cancellation while waiting throws instead of returning
        // null, and Release runs only for a slot actually taken.
        await Direct.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await NextcloudTunnel.WaitIfNeededAsync().ConfigureAwait(false);
            var (status, bytes) = await client.GetUrlAsync(client.PreviewUrl(relPath, side), ct)
                .ConfigureAwait(false);
            return status == 200 && bytes is not null ? Remember(relPath, side, square, bytes) : null;
        }
        catch
        {
            // Any failure, cancellation included, yields null.
            return null;
        }
        finally
        {
            Direct.Release();
        }
    }

    static byte[] Remember(string relPath, int side, bool square, byte[] bytes)
    {
        lock (Gate)
        {
            var key = MemoryKey(relPath, side, square);
            if (Map.TryGetValue(key, out var old))
            {
                Order.Remove(old); _total -= old.Value.Bytes.Length;
            }
            var node = Order.AddFirst((key, bytes));
            Map[key] = node;
            _total += bytes.Length;
            // Evicts from the tail until the total fits; an entry over 48 MiB on its own is
            // dropped at once, though its bytes are still returned.
            while (_total > MaxBytes && Order.Last is { } last)
            {
                Order.RemoveLast(); Map.Remove(last.Value.Key);
                _total -= last.Value.Bytes.Length;
            }
        }
        return bytes;
    }
}
