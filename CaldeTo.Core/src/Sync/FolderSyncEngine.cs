/*
 * Keeps one local folder backed up to a WebDAV folder. A file watcher and public calls all feed a
 * trailing debounce that starts at most one scan at a time. Each scan checks that the folder is
 * readable and lists the files on disk. On a first run or a large batch of new files, it adopts
 * files already on the server. It then turns vanished files into server-side moves where it can,
 * deletes them in mirror mode, and hands the rest to the shared uploader. Upload results come back
 * through each job's Finish callback, which writes the index.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Net;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Sync;

/// <summary>One synced local folder. Watches it for changes and, after a short
/// quiet period, compares its local tree against the index and pushes what is
/// missing through the shared upload lane.</summary>
public sealed class FolderSyncEngine
{
    /// <summary>
    /// Shared coordinator: supplies the WebDAV client, the upload lane, the remote-changes hold
    /// flag and the status and log sinks.
    /// </summary>
    private readonly SyncCenter _center;
    /// <summary>
    /// Watcher handlers compare against this field by reference, so events that arrive late from a
    /// replaced or stopped watcher are ignored.
    /// </summary>
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// Non-null while a scan is running. ScanNow uses it to allow only one scan at a time, and Stop
    /// uses it to cancel the scan.
    /// </summary>
    private CancellationTokenSource? _scan;
    /// <summary>
    /// Set when a scan is asked for while one is already running. When the running scan ends, it
    /// schedules one more scan two seconds later instead of starting a second one at once.
    /// </summary>
    private bool _rescanRequested;
    /// <summary>
    /// Owned by ScheduleScan. Only the most recent token can still lead to a scan.
    /// </summary>
    private CancellationTokenSource? _debounce;

    /// <summary>
    /// These two flags are combined with Offline in IsCloudPlaceholder to skip files whose content
    /// is not stored locally.
    /// </summary>
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x0040_0000;
    private const FileAttributes RecallOnOpen = (FileAttributes)0x0004_0000;

    public SyncSource Source { get; private set; }
    public SyncStatus Status { get; set; } = new();

    public FolderSyncEngine(SyncSource source, SyncCenter center)
    {
        Source = source;
        _center = center;
    }

    public void Update(SyncSource newSource)
    {
        // Only a new path or a change to subfolder handling needs a new watcher. Other setting
        // changes just replace Source and take effect on the next scan.
        var sensitiveChange = newSource.IncludeSubfolders != Source.IncludeSubfolders
                              || newSource.LocalPath != Source.LocalPath;
        Source = newSource;
        if (sensitiveChange)
        {
            StopWatching();
            StartIfPossible();
        }
    }

    public void StartIfPossible()
    {
        if (!Source.Enabled) return;
        StartWatching();
        // Runs a first scan soon after startup without waiting for any file event.
        ScheduleScan(0.5);
    }

    /// <summary>
    /// Does not clear _scan. The running scan's Run continuation clears it once the cancelled work
    /// unwinds.
    /// </summary>
    public void Stop()
    {
        StopWatching();
        _scan?.Cancel();
        _debounce?.Cancel();
    }

    private void StartWatching()
    {
        // Safe to call repeatedly: ScanAsync calls it on every pass to re-arm the watcher after it
        // was stopped.
        if (_watcher != null) return;
        var path = Source.LocalPath;
        if (!Directory.Exists(path)) return;
        try
        {
            // Always watches subfolders, even when IncludeSubfolders is off. Events only trigger a
            // scan, and Enumerate decides what counts.
            var watcher = new FileSystemWatcher(path)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                               | NotifyFilters.Attributes | NotifyFilters.Size
                               | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                InternalBufferSize = 65_536,
            };
            // Every event just restarts the 3-second debounce. A burst of saves therefore leads to
            // a single scan 3 seconds after the last event.
            FileSystemEventHandler onEvent = (_, _) => UiThread.Post(() =>
            {
                if (_watcher == watcher) ScheduleScan(3);
            });
            watcher.Created += onEvent;
            watcher.Changed += onEvent;
            watcher.Deleted += onEvent;
            watcher.Renamed += (_, _) => UiThread.Post(() =>
            {
                if (_watcher == watcher) ScheduleScan(3);
            });
            watcher.Error += (_, _) => UiThread.Post(() =>
            {
                if (_watcher != watcher) return;
                // Buffer overflow: something changed and we missed it — always rescan.
                if (!Directory.Exists(path)) StopWatching();
                ScheduleScan(3);
            });
            watcher.EnableRaisingEvents = true;
            _watcher = watcher;
        }
        catch (Exception ex)
        {
            Log.Write("Sync", $"no se puede vigilar {path}: {ex.Message}");
        }
    }

    private void StopWatching()
    {
        var w = _watcher;
        if (w == null) return;
        _watcher = null;
        try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
    }

    /// <summary>Trailing debounce: run one scan after the quiet period elapses.</summary>
    public void ScheduleScan(double seconds)
    {
        // Cancelling the previous delay means only the last call wins. For example,
        // ScheduleScan(3) at t=0 and again at t=2 gives one scan at t=5.
        _debounce?.Cancel();
        var cts = _debounce = new CancellationTokenSource();
        _ = Delay(seconds, cts);

        async Task Delay(double delay, CancellationTokenSource c)
        {
            // A cancelled delay throws and ends here without scanning.
            try { await Task.Delay(TimeSpan.FromSeconds(delay), c.Token).ConfigureAwait(false); }
            catch { return; }
            UiThread.Post(() =>
            {
                // Checked again on the UI thread because the token may be cancelled after the
                // delay finished but before this posted callback runs.
                if (!c.IsCancellationRequested) ScanNow();
            });
        }
    }

    public void ScanNow()
    {
        if (!Source.Enabled) return;
        var client = _center.Client;
        // No scan runs without a client, or while the center is holding remote changes. The next
        // scheduled scan tries again.
        if (client == null || _center.HoldsRemoteChanges) return;
        if (_scan != null) { _rescanRequested = true; return; }
        var cts = _scan = new CancellationTokenSource();
        _ = Run(client, cts);  // long-running: keep it off the debounce chain

        async Task Run(WebDavClient c, CancellationTokenSource scan)
        {
            try { await ScanAsync(c, scan.Token); }
            catch (Exception ex) when (!scan.IsCancellationRequested)
            {
                Log.Write("Sync", $"repaso de {Source.Name}: {ex.Message}");
            }
            catch { }
            // Clears the guard only if it still points at this scan, so a newer scan's token is
            // never cleared by mistake.
            if (_scan == scan) _scan = null;
            if (_rescanRequested)
            {
                _rescanRequested = false;
                ScheduleScan(2);
            }
        }
    }

    private async Task ScanAsync(WebDavClient client, CancellationToken ct)
    {
        var src = Source;
        var root = src.LocalPath;
        // The read probe runs on a worker thread. An unreadable root stops the watcher, reports
        // NeedsAccess and ends the pass.
        if (!await Task.Run(() => IsReadableDirectory(root))) { StopWatching(); Status.Phase = SyncPhase.NeedsAccess; _center.EngineDidChange(); return; }
        StartWatching();
        Status.Phase = SyncPhase.Scanning;
        _center.EngineDidChange();

        var index = await SyncIndex.Shared.EntriesAsync(src.Id);
        // An empty index means nothing was recorded for this source yet, and this decides whether
        // the adoption step below runs.
        var firstRun = index.Count == 0;
        var (local, unstable) = await Task.Run(() => Enumerate(root, src.IncludeSubfolders));
        if (ct.IsCancellationRequested) return;
        // The threshold of more than 20 known files keeps small folders that were truly emptied on
        // the normal path.
        if (local.Count == 0 && index.Count > 20)
        {
            // The folder looks empty but we knew about many files — most likely
            // the volume is asleep or unreadable, not a real mass deletion.
            Status.Phase = SyncPhase.NeedsAccess; _center.EngineDidChange(); return;
        }

        var newFiles = local.Keys.Count(k => !index.ContainsKey(k));

        // Adopt files that already exist in the destination. On the first run
        // (or after a bursts of new files) ask the server once what lives under
        // our folder and match relative paths + size, so re-adding a folder you
        // had configured before doesn't re-upload everything.
        if (firstRun || newFiles > 50)
        {
            List<DavItem> remote;
            // A 404 means the remote folder does not exist yet, so nothing is adopted. Other
            // WebDAV errors stop the pass with no retry. Any other non-cancellation failure is
            // treated as lost connectivity and retried after 60 seconds.
            try { remote = await client.ListRecursiveAsync(src.RemoteFolder, 64, ct); }
            catch (WebDavException ex) when (ex.IsHttp(404)) { remote = new(); }
            catch (Exception) when (ct.IsCancellationRequested) { return; }
            catch (WebDavException)
            {
                Status.Phase = SyncPhase.Waiting(Loc.T("No se puede leer tu nube")); _center.EngineDidChange(); return;
            }
            catch (Exception)
            {
                Status.Phase = SyncPhase.Waiting(Loc.T("Sin conexión con tu nube")); _center.EngineDidChange();
                ScheduleScan(60); return;
            }
            // Only items under RemoteFolder + "/" are kept. They are keyed by their normalized
            // path relative to that folder, to match the local relative keys.
            var prefix = src.RemoteFolder + "/";
            var byRel = new Dictionary<string, DavItem>(StringComparer.Ordinal);
            foreach (var item in remote)
                if (item.RelPath.StartsWith(prefix, StringComparison.Ordinal))
                    byRel[DavPath.Normalize(item.RelPath[prefix.Length..])] = item;
            var adopted = new List<(string, SyncEntry)>();
            foreach (var (rel, file) in local)
            {
                // Adopts a file when the size matches exactly and the modification times differ by
                // 2 seconds or less. For example, local mtime 1000 and server 1002 is adopted;
                // 1003 is not.
                if (byRel.TryGetValue(rel, out var match) && match.Size == file.Size
                    && match.Modified is { } modified
                    && Math.Abs(modified.ToUnixTimeSeconds() - file.Mtime) <= 2)
                    adopted.Add((rel, new SyncEntry(file.Size, file.Mtime, match.RelPath, SyncEntryState.AlreadyThere)));
            }
            if (adopted.Count > 0)
            {
                await SyncIndex.Shared.UpsertManyAsync(src.Id, adopted);
                // The in-memory index is updated too, so adopted files are not queued for upload
                // in the next step.
                foreach (var (rel, entry) in adopted) index[rel] = entry;
                _center.Log(SyncActivityKind.Info, src.Id,
                    Loc.F("%lld archivos de %@ ya estaban en tu nube", adopted.Count, src.Name));
            }
        }

        // What needs uploading: not in the index, or changed since.
        var toUpload = new List<(string, LocalFile)>();
        foreach (var (rel, file) in local)
        {
            // A file is skipped only if its index entry has the same size and mtime and is
            // Uploaded, AlreadyThere or Skipped. Failed entries are retried on every scan.
            if (!(index.TryGetValue(rel, out var entry) && entry.Size == file.Size && entry.Mtime == file.Mtime
                  && entry.State is SyncEntryState.Uploaded or SyncEntryState.AlreadyThere or SyncEntryState.Skipped))
                toUpload.Add((rel, file));
        }

        // Files gone from disk. If the same bytes also appear under a *new*
        // name, it's a rename/move — carry it over with one server-side MOVE
        // instead of losing the link and re-uploading the whole file.
        var gone = index.Keys.Where(k => !local.ContainsKey(k) && !unstable.Contains(k)
            && !unstable.Any(p => p.EndsWith('/') && ("/" + k).StartsWith(p, StringComparison.Ordinal))).ToList();
        // Rename detection needs both vanished files and upload candidates. The signature is size
        // and mtime, and only paths the index does not know yet are candidates.
        if (gone.Count > 0 && toUpload.Count > 0)
        {
            var bySignature = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (var i = 0; i < toUpload.Count; i++)
            {
                if (index.ContainsKey(toUpload[i].Item1)) continue;
                var key = $"{toUpload[i].Item2.Size}|{toUpload[i].Item2.Mtime}";
                if (!bySignature.TryGetValue(key, out var list)) bySignature[key] = list = new();
                list.Add(i);
            }
            var movedNew = new HashSet<int>();
            var movedOld = new HashSet<string>(StringComparer.Ordinal);
            foreach (var old in gone)
            {
                if (ct.IsCancellationRequested) return;
                // Failed entries have nothing on the server to move. Empty files are skipped
                // because they match each other too easily.
                if (!index.TryGetValue(old, out var entry) || entry.State == SyncEntryState.Failed || entry.Size <= 0) continue;
                // Needs exactly one candidate with the same signature. If two new files match, the
                // pair is ambiguous and both are uploaded normally.
                if (!bySignature.TryGetValue($"{entry.Size}|{entry.Mtime}", out var candidates) || candidates.Count != 1) continue;
                var i = candidates[0];
                if (movedNew.Contains(i)) continue;
                var (newRel, _) = toUpload[i];
                var newRemote = RemotePath(newRel, src);
                try
                {
                    // Parent collections must exist before MOVE. The index is renamed only after
                    // the server move succeeds, so a failure leaves both lists unchanged.
                    await EnsureParentAsync(newRemote, client, ct);
                    await client.MoveAsync(entry.Remote, newRemote, ct);
                    await SyncIndex.Shared.RenameAsync(src.Id, old, newRel, newRemote);
                    movedNew.Add(i); movedOld.Add(old);
                    _center.Log(SyncActivityKind.Renamed, src.Id,
                        Loc.F("Renombrado en la nube: %@", newRel));
                }
                catch { /* fall back to upload + the normal mirror handling */ }
            }
            // Removes the moved files from both lists, so they are neither uploaded nor deleted.
            toUpload = toUpload.Where((_, i) => !movedNew.Contains(i)).ToList();
            gone.RemoveAll(movedOld.Contains);
        }

        // Files gone from disk.
        if (gone.Count > 0)
        {
            if (src.Mode == SyncMode.Mirror)
            {
                // Holds back when more than 50 files and over half the index vanish in one pass.
                // For example, with 80 indexed, 51 gone holds because 102 > 80. Held entries stay
                // in the index and are checked again on the next pass.
                if (gone.Count > 50 && gone.Count * 2 > index.Count)
                {
                    // A big batch vanishing in one pass usually means the
                    // volume got unmounted or asleep — never propagate that.
                    _center.Log(SyncActivityKind.Info, src.Id,
                        Loc.F("Han desaparecido %lld archivos de %@ de golpe; no se borran de la nube por seguridad", gone.Count, src.Name));
                }
                else
                {
                    var removed = new List<string>();
                    foreach (var rel in gone)
                    {
                        if (ct.IsCancellationRequested) break;
                        if (!index.TryGetValue(rel, out var entry)) continue;
                        // Only entries that exist on the server are deleted there. Any other entry
                        // is just dropped from the index.
                        if (entry.State is SyncEntryState.Uploaded or SyncEntryState.AlreadyThere)
                        {
                            try
                            {
                                await client.DeleteAsync(entry.Remote, ct);
                                _center.Log(SyncActivityKind.Deleted, src.Id, Loc.F("A la papelera de la nube: %@", rel));
                            }
                            catch { continue; }
                        }
                        removed.Add(rel);
                    }
                    await SyncIndex.Shared.RemoveAsync(src.Id, removed);
                }
            }
            else
            {
                // In non-mirror modes, vanished files are only forgotten locally and the server
                // copy is kept.
                await SyncIndex.Shared.RemoveAsync(src.Id, gone);
            }
        }

        if (ct.IsCancellationRequested) return;

        // Hand the missing files to the app-wide lane, smallest first.
        var uploader = _center.Uploader;
        var center = _center;
        var jobs = new List<SyncJob>();
        // Queues files smallest first and skips remote paths the uploader already holds for this
        // source, so repeated scans do not add duplicates.
        foreach (var (rel, file) in toUpload.OrderBy(t => t.Item2.Size))
        {
            var remotePath = RemotePath(rel, src);
            if (uploader.IsQueued(src.Id, remotePath)) continue;
            var path = file.FullPath;
            jobs.Add(new SyncJob
            {
                SourceId = src.Id,
                Name = Path.GetFileName(path),
                Size = file.Size,
                RemotePath = remotePath,
                Mtime = DateTimeOffset.FromUnixTimeSeconds(file.Mtime),
                Prepare = _ => Task.FromResult((path, false)),
                Finish = async outcome =>
                {
                    // Failures are recorded with the intended remote path and State Failed, which
                    // makes the next scan's upload check queue the file again.
                    if (outcome.Kind == SyncOutcomeKind.Failed)
                    {
                        await SyncIndex.Shared.UpsertAsync(src.Id, rel,
                            new SyncEntry(file.Size, file.Mtime, remotePath, SyncEntryState.Failed));
                        center.Log(SyncActivityKind.Failed, src.Id, rel + ": " + TransportErrors.Describe(outcome.Error));
                    }
                    else
                    {
                        // On success, the index stores the remote path reported in the outcome.
                        await SyncIndex.Shared.UpsertAsync(src.Id, rel,
                            new SyncEntry(file.Size, file.Mtime, outcome.Path!, SyncEntryState.Uploaded));
                        center.Log(SyncActivityKind.Uploaded, src.Id, rel);
                    }
                    center.RefreshCounts(src.Id);
                },
            });
        }

        // The total includes jobs already pending for this source, so progress covers the whole
        // queue and not just this pass.
        Status.TotalThisRun = jobs.Count + uploader.PendingCount(src.Id);
        Status.DoneThisRun = 0;
        Status.LastSync = DateTimeOffset.Now;
        Status.Phase = SyncPhase.Idle;
        uploader.Enqueue(jobs);
        _center.RefreshCounts(src.Id);
        _center.EngineDidChange();
        // Files skipped for being written too recently get a follow-up scan after 6 seconds.
        // Unread-folder prefixes (ending in '/') do not trigger one.
        if (unstable.Any(k => !k.EndsWith('/'))) ScheduleScan(6);
    }

    // MARK: - paths

    public static string RemotePath(string rel, SyncSource source)
        => source.RemoteFolder + "/" + DavPath.Normalize(rel);

    /// <summary>
    /// Creates each ancestor collection from the top down. For example, "a/b/c.txt" issues MKCOL
    /// for "a" and then for "a/b".
    /// </summary>
    private static async Task EnsureParentAsync(string remote, WebDavClient client, CancellationToken ct)
    {
        var path = "";
        foreach (var part in DavPath.ParentOf(remote).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            path = path.Length == 0 ? part : path + "/" + part;
            await client.MkcolAsync(path, ct);
        }
    }

    private static bool IsReadableDirectory(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return false;
            // Force a real read attempt; a denied folder only shows up here.
            using var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
            // The result of MoveNext is ignored. Any access error surfaces here, while an empty
            // folder still counts as readable.
            entries.MoveNext();
            return true;
        }
        catch { return false; }
    }

    // MARK: - local enumeration (snapshot + mtime, no hashing)

    private sealed record LocalFile(string FullPath, long Size, long Mtime);

    private sealed record Enumeration(Dictionary<string, LocalFile> Local, HashSet<string> Unstable);

    public static bool IsCloudPlaceholder(FileAttributes a) =>
        // Offline + RecallOnDataAccess + RecallOnOpen: content not present locally.
        (a & (FileAttributes.Offline | RecallOnDataAccess | RecallOnOpen)) != 0;

    /// <summary>
    /// Used for both files and folders, so Enumerate never follows links or reads linked content.
    /// </summary>
    public static bool IsLink(FileSystemInfo info)
    {
        if ((info.Attributes & FileAttributes.ReparsePoint) == 0) return false;
        // A reparse point counts as a link when it has a target; if that can't be read, assume it does.
        try { return info.LinkTarget != null; } catch { return true; }
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack. Inaccessible entries are not ignored, so
    /// read errors surface and can be recorded as unread prefixes.
    /// </summary>
    private static Enumeration Enumerate(string root, bool includeSubfolders)
    {
        var local = new Dictionary<string, LocalFile>(StringComparer.Ordinal);
        var unstable = new HashSet<string>(StringComparer.Ordinal);
        var now = DateTime.UtcNow;
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.None,   // keep Hidden-filtering manual
            RecurseSubdirectories = false,
        };
        // A folder that could not be read in full is recorded as a path prefix ending in '/', so
        // the files it held are not taken as gone in this pass.
        void MarkUnread(string d)
        {
            // The root maps to "/", which matches every relative key in ScanAsync's gone filter. A
            // root that cannot be read therefore protects every file.
            var r = Path.GetRelativePath(root, d).Replace('\\', '/').Trim('/').Normalize(NormalizationForm.FormC);
            unstable.Add(r == "." ? "/" : "/" + r + "/");
        }
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            IEnumerator<FileSystemInfo> entries;
            // A folder deleted between being pushed and popped is skipped without a prefix, so its
            // files can count as gone.
            try { entries = new DirectoryInfo(dir).EnumerateFileSystemInfos("*", options).GetEnumerator(); }
            catch (DirectoryNotFoundException) { continue; }
            catch { MarkUnread(dir); continue; }
            using var e = entries;
            while (true)
            {
                // A failure partway through keeps the entries already read and marks the folder
                // unread, so its unseen files are not treated as deleted.
                try { if (!e.MoveNext()) break; } catch { MarkUnread(dir); break; }
                var info = e.Current;
                FileAttributes attrs;
                try { attrs = info.Attributes; } catch { continue; }
                // Hidden folders are skipped too, along with everything under them.
                if ((attrs & FileAttributes.Hidden) != 0) continue;
                if (info is DirectoryInfo dirInfo)
                {
                    // Subfolders are followed only when enabled, and never through links or
                    // folders that SyncRules skips.
                    if (!includeSubfolders || IsLink(dirInfo) || SyncRules.SkipsDirectory(dirInfo.Name)) continue;
                    stack.Push(dirInfo.FullName);
                    continue;
                }
                if (info is not FileInfo file) continue;
                // Placeholders are skipped because reading them would require fetching their
                // content.
                if (IsCloudPlaceholder(attrs) || IsLink(file) || SyncRules.SkipsFileName(file.Name)) continue;
                DateTime lastWriteUtc;
                long length;
                try { lastWriteUtc = file.LastWriteTimeUtc; length = file.Length; }
                catch { continue; }
                // Normalize to NFC so relative paths match the server's canonical names.
                var rel = Path.GetRelativePath(root, file.FullName)
                    .Replace('\\', '/').Trim('/').Normalize(NormalizationForm.FormC);
                // Written in the last few seconds: give the writer a beat.
                if ((now - lastWriteUtc).TotalSeconds < 5) { unstable.Add(rel); continue; }
                // The mtime is stored in whole Unix seconds, matching the exact comparison against
                // index entries in ScanAsync.
                local[rel] = new LocalFile(file.FullName, length,
                    new DateTimeOffset(lastWriteUtc, TimeSpan.Zero).ToUnixTimeSeconds());
            }
        }
        return new Enumeration(local, unstable);
    }
}
