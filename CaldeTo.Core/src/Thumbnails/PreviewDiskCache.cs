using System.Security.Cryptography;
using System.Text;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Core.Thumbnails;

/// <summary>
/// Persistent preview bytes under the app cache, pruned to a 1 GiB budget (pruned on a
/// background task at most once a minute, oldest modified first).
/// </summary>
public sealed class PreviewDiskCache
{
    private const long MaxBytes = 1 << 30;   // 1 GiB
    private readonly object _gate = new();
    private DateTime _lastPrune = DateTime.MinValue;
    private bool _pruning;

    public PreviewDiskCache() => SchedulePrune();

    private static string Dir => AppPaths.Previews;

    /// <summary>Server URL and user are part of the key, so previews from one account or origin never serve another.</summary>
    public static string Key(Uri baseUrl, string user, string relPath, int side, bool square)
    {
        // The square flag and side are part of the hashed input, so each size has its own file.
        string raw = $"{baseUrl.AbsoluteUri}|{user}|{relPath}|{side}|{(square ? "1" : "0")}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }

    public byte[]? Read(string key)
    {
        var path = Path.Combine(Dir, key);
        try
        {
            if (!File.Exists(path)) return null;
            var data = File.ReadAllBytes(path);
            // Touching the write time on read makes pruning remove the least recently used files,
            // not the oldest written.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);    // recency drives pruning
            return data;
        }
        catch { return null; }
    }

    public void Write(byte[] bytes, string key)
    {
        var path = Path.Combine(Dir, key);
        try
        {
            // Remove the old file first; if the write fails, make sure the
            // directory exists and try once more.
            try { File.Delete(path); } catch { }
            try { AppPaths.WriteAtomic(path, bytes); }
            catch { AppPaths.Ensure(Dir); AppPaths.WriteAtomic(path, bytes); }
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
        }
        catch { }
        SchedulePrune();
    }

    public void Remove(string key)
    {
        try { File.Delete(Path.Combine(Dir, key)); } catch { }
    }

    public void RemoveAll()
    {
        try { Directory.Delete(Dir, true); } catch { }
        AppPaths.Ensure(Dir);
    }

    private void SchedulePrune()
    {
        lock (_gate)
        {
            // At most one prune runs at a time and at most once a minute, however often writes
            // happen.
            if (_pruning || DateTime.UtcNow - _lastPrune < TimeSpan.FromMinutes(1)) return;
            _pruning = true;
            _lastPrune = DateTime.UtcNow;
        }
        Task.Run(() =>
        {
            try { Prune(); }
            catch { }
            finally { lock (_gate) _pruning = false; }
        });
    }

    private static void Prune()
    {
        var files = new DirectoryInfo(Dir).EnumerateFiles().ToList();
        long total = files.Sum(f => f.Length);
        if (total <= MaxBytes) return;
        foreach (var file in files.OrderBy(f => f.LastWriteTimeUtc))
        {
            if (total <= MaxBytes) break;
            // A file that cannot be deleted is skipped and its size stays counted in the total.
            try { long len = file.Length; file.Delete(); total -= len; } catch { }
        }
    }
}
