using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Search;

/// <summary>
/// Index of the whole drive, refreshed on explicit triggers only, and cached on
/// disk per account. Cache file: Support\Search\drive_index-{urlenc account}.json.
/// </summary>
public sealed partial class DriveIndexService : ObservableObject
{
    public static DriveIndexService Shared { get; } = new();

    /// <summary>
    /// Number of folders listed concurrently per crawl batch; each one is a separate PROPFIND in
    /// flight against the server.
    /// </summary>
    private const int CrawlParallelism = 6;

    /// <summary>Every indexed file and folder of the current account.</summary>
    [ObservableProperty]
    private IReadOnlyList<IndexedFile> _files = Array.Empty<IndexedFile>();

    /// <summary>Sorted recents derived from <see cref="Files"/>.</summary>
    [ObservableProperty]
    private IReadOnlyList<IndexedFile> _recents = Array.Empty<IndexedFile>();

    [ObservableProperty] private bool _isRefreshing;
    private DateTimeOffset? _lastRefresh;
    private string? _indexedAccount;
    // Bumped by Clear(): an in-flight crawl that outlives its account must not
    // write the index back.
    private int _generation;
    private CancellationTokenSource? _refresh;

    /// <summary>
    /// Server base URI plus user name, so the same user on two servers or two users on one server
    /// get separate indexes and cache files.
    /// </summary>
    private static string AccountKey(WebDavClient c) => c.Auth.Base.AbsoluteUri + "|" + c.Auth.User;

    /// <summary>
    /// Refreshes only if the last refresh is older than <paramref name="maxAge"/>
    /// (default 5 minutes) or the index came from a different account. Crawling
    /// is not free: every folder costs a PROPFIND.
    /// </summary>
    public void RefreshIfStale(AccountSession session, TimeSpan? maxAge = null)
    {
        WebDavClient? client = session.Client;
        if (client is null) return;
        string key = AccountKey(client);
        // Switching accounts loads that account's cached index first, so search has results while
        // the crawl runs; on a cache miss the old index stays visible.
        if (key != _indexedAccount) LoadFromDisk(key);
        if (key == _indexedAccount && _lastRefresh is { } last &&
            DateTimeOffset.UtcNow - last <= (maxAge ?? TimeSpan.FromSeconds(300)))
            return;
        Refresh(session);
    }

    public void Refresh(AccountSession session)
    {
        // A refresh already running wins; the call is dropped rather than queued, so two crawls
        // never overlap.
        if (_refresh is not null) return;      // isRefreshing
        if (session.Client is not { } client) return;
        var account = AccountKey(client);
        // Captured before the crawl starts; a Clear() in between bumps _generation, and the stale
        // crawl then neither commits nor resets the refresh flag.
        int gen = _generation;
        var cts = new CancellationTokenSource();
        _refresh = cts;
        IsRefreshing = true;

        _ = RunAsync();

        async Task RunAsync()
        {
            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Checked before every batch, so a logout or cancel stops the crawl between
                // batches instead of after the whole drive.
                var indexed = await Task.Run(() => CrawlAsync(client, () => gen == _generation && !cts.IsCancellationRequested));
                // A null means the crawl was cancelled or failed at the root:
                // committing it would overwrite a good index cached from disk
                // with an empty one. A genuinely empty but reachable vault
                // returns an empty list, not null.
                if (gen == _generation && !cts.IsCancellationRequested && indexed is not null)
                {
                    Commit(indexed, account);
                    Log.Write("DriveIndex", $"{indexed.Count} elementos en {sw.Elapsed.TotalSeconds:0.0} s");
                }
            }
            catch { /* best-effort */ }
            finally
            {
                // The flag is only reset while _refresh still belongs to this run; otherwise a
                // newer Refresh started after Clear() would lose its guard.
                if (gen == _generation)            // a Clear() reset the flag already; that refresh owns it now
                {
                    _refresh = null;
                    IsRefreshing = false;
                }
            }
        }
    }

    /// <summary>
    /// Breadth-first, listing up to six folders at a time: a failure on one
    /// folder must not abort the whole crawl. Returns null when the root listing
    /// failed or the request went stale.
    /// </summary>
    private static async Task<List<IndexedFile>?> CrawlAsync(
        WebDavClient client, Func<bool> stillValid)
    {
        var queue = new Queue<string>();
        queue.Enqueue("");
        var visited = new HashSet<string>();
        var result = new List<IndexedFile>();
        bool rootFailed = false;

        while (queue.Count > 0)
        {
            // A stale request returns null, which the caller treats like a root failure and does
            // not commit.
            if (!stillValid()) return null;
            var batch = new List<string>();
            while (batch.Count < CrawlParallelism && queue.Count > 0)
                batch.Add(queue.Dequeue());
            // The root failing means there is nothing to index; a subfolder
            // failing only makes the index slightly stale. null marks the failure.
            var tasks = batch.Select(async rel =>
            {
                try { return (rel, items: (List<DavItem>?)await client.ListAsync(rel)); }
                catch { return (rel, items: (List<DavItem>?)null); }
            }).ToList();
            while (tasks.Count > 0)
            {
                // Results are taken in completion order, so the order of the finished list follows
                // server response times, not batch order.
                var done = await Task.WhenAny(tasks);
                tasks.Remove(done);
                var (rel, items) = await done;
                // Only the root ("") failing fails the whole crawl; a failed subfolder just leaves
                // its subtree out of the index.
                if (items is null) { if (rel.Length == 0) rootFailed = true; continue; }
                foreach (var item in items)
                {
                    // Dedup by path stops a folder from being queued twice if the server lists it
                    // more than once, and keeps the result free of repeats.
                    if (Convert(item) is not { } f || !visited.Add(f.RelPath)) continue;
                    result.Add(f);
                    if (f.IsFolder) queue.Enqueue(f.RelPath);
                }
            }
        }
        return rootFailed ? null : result;
    }

    /// <summary>Drops the empty vault-relative path, the staging dir "thumb"
    /// and every ".part" upload leftover.</summary>
    private static IndexedFile? Convert(DavItem i)
    {
        // Anything under "thumb" is also never enqueued, so that subtree is not crawled at all.
        if (i.RelPath.Length == 0 || i.RelPath == "thumb"
            || i.RelPath.StartsWith("thumb/", StringComparison.Ordinal)
            || i.RelPath.EndsWith(".part", StringComparison.Ordinal))
            return null;
        return new IndexedFile
        {
            RelPath = i.RelPath,
            Name = i.Name,
            IsFolder = i.IsFolder,
            Size = i.IsFolder ? null : i.Size,
            Modified = i.Modified,
            ContentType = i.ContentType,
        };
    }

    private void Commit(List<IndexedFile> indexed, string account)
    {
        Files = indexed;
        Recents = ComputeRecents(indexed);
        _lastRefresh = DateTimeOffset.UtcNow;
        _indexedAccount = account;
        // Saves under the account captured when the crawl started, not the current one, so a crawl
        // is never written to another account's file.
        SaveToDisk(account);
    }

    /// <summary>
    /// Files only, sorted by mtime DESC, at most 20.
    /// </summary>
    private static List<IndexedFile> ComputeRecents(IEnumerable<IndexedFile> files)
        => files.Where(f => !f.IsFolder)
            .OrderByDescending(f => f.Modified ?? DateTimeOffset.MinValue)
            .Take(20)
            .ToList();

    /// <summary>Up to <paramref name="limit"/> recently modified files.</summary>
    public IReadOnlyList<IndexedFile> RecentFiles(int limit = 10)
        => Recents.Take(limit).ToList();

    /// <summary>Logout: drop the index and its disk cache.</summary>
    public void Clear()
    {
        // IsRefreshing = false is set synchronously: a crawl still in flight on
        // the background thread must not leave the spinner running after logout.
        _generation++;
        _refresh?.Cancel();
        _refresh = null;
        IsRefreshing = false;
        string? account = _indexedAccount;
        Files = Array.Empty<IndexedFile>();
        Recents = Array.Empty<IndexedFile>();
        _lastRefresh = null;
        _indexedAccount = null;
        if (account is not null)
        {
            // Deletes only the cache of the account that was indexed; a file for a key that never
            // loaded is left behind.
            try { File.Delete(CachePath(account)); } catch { /* best-effort */ }
        }
    }

    /// <summary>
    /// Drops the elements whose path is in <paramref name="paths"/> from the index.
    /// </summary>
    public void Remove(IReadOnlySet<string> paths)
    {
        // Exact path match only: removing a folder does not remove the entries beneath it.
        Files = Files.Where(f => !paths.Contains(f.RelPath)).ToList();
        Recents = ComputeRecents(Files);
    }

    /// <summary>
    /// Name match ignoring case, diacritics and width, ranked folders first,
    /// then names starting with the query, then alphabetical.
    /// </summary>
    public List<IndexedFile> Search(string query)
    {
        string q = query.Trim(' ', '\t');
        if (q.Length == 0) return new();
        var compare = CultureInfo.CurrentCulture.CompareInfo;
        var opts = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreWidth;
        // Matching is culture-aware and ignores accents, but the prefix ranking below uses an
        // invariant lowercase with ordinal comparison, so "é" matches "e" but does not rank as a
        // prefix.
        var matched = Files.Where(f => compare.IndexOf(f.Name, q, opts) >= 0).ToList();
        string lower = q.ToLowerInvariant();
        matched.Sort((a, b) =>
        {
            // Folders before files, then names starting with the query, then culture order
            // ignoring case; for "rep", folder "Reports" beats file "rep.txt", which beats file
            // "my rep.doc".
            if (a.IsFolder != b.IsFolder) return a.IsFolder ? -1 : 1;
            bool aPrefix = a.Name.ToLowerInvariant().StartsWith(lower, StringComparison.Ordinal);
            bool bPrefix = b.Name.ToLowerInvariant().StartsWith(lower, StringComparison.Ordinal);
            if (aPrefix != bPrefix) return aPrefix ? -1 : 1;
            return string.Compare(a.Name, b.Name, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
        });
        return matched;
    }

    // --- disk cache ---

    private static string CachePath(string account)
    {
        var safe = new StringBuilder();
        foreach (byte b in Encoding.UTF8.GetBytes(account))
        {
            char ch = (char)b;
            if (b < 128 && char.IsAsciiLetterOrDigit(ch)) safe.Append(ch);
            else safe.Append('%').Append(b.ToString("X2"));
        }
        return Path.Combine(SearchStorage.Directory, $"drive_index-{safe}.json");
    }

    /// <summary>
    /// Wire shape: {lastRefresh, files, account}, with explicit property names.
    /// </summary>
    private sealed class Payload
    {
        [JsonPropertyName("lastRefresh")] public DateTimeOffset? LastRefresh { get; set; }
        [JsonPropertyName("files")] public List<IndexedFile> Files { get; set; } = new();
        [JsonPropertyName("account")] public string Account { get; set; } = "";
    }

    private void SaveToDisk(string account)
    {
        // The list is copied on the calling thread so the background write serializes a fixed
        // snapshot even if Files is replaced meanwhile.
        var payload = new Payload { Files = Files.ToList(), LastRefresh = _lastRefresh, Account = account };
        // Fire and forget after every commit.
        _ = Task.Run(() =>
        {
            try { AppPaths.WriteAtomic(CachePath(account), JsonSerializer.SerializeToUtf8Bytes(payload)); }
            catch { /* cache is best-effort */ }
        });
    }

    private void LoadFromDisk(string key)
    {
        // Never resets _indexedAccount on a miss: that would defeat
        // RefreshIfStale's account-changed check.
        try
        {
            string path = CachePath(key);
            if (!File.Exists(path)) return;
            var payload = JsonSerializer.Deserialize<Payload>(File.ReadAllBytes(path));
            // A file whose stored account differs from the requested key is ignored, so two keys
            // that escape to the same name cannot cross-load.
            if (payload is null || payload.Account != key) return;   // defensive
            Files = payload.Files;
            Recents = ComputeRecents(payload.Files);
            _lastRefresh = payload.LastRefresh;
            _indexedAccount = key;
        }
        catch { /* best-effort */ }
    }
}
