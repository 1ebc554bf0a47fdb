/*
 * Backs up a photo library to a WebDAV folder. A scan lists the provider's assets and skips those
 * the sync index already records as uploaded or present. It lists the remote folder and turns
 * every asset with no matching remote file into an upload job for the center's uploader. Every
 * trigger goes through the ScheduleScan timer: settings updates, access grants and library change
 * notifications. A burst of triggers therefore ends in one ScanNow call on the UI thread. Only one
 * scan runs at a time, and a request made during a scan causes another scan five seconds after it
 * ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Net;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Sync;

/// <summary>
/// Backs up the photo library to the cloud. Changes in the library trigger a new scan
/// shortly afterwards.
/// </summary>
public sealed class PhotosSyncEngine
{
    /// <summary>
    /// Replaced by Update; a running scan keeps the value it read when it started.
    /// </summary>
    public SyncSource Source { get; private set; }
    public SyncStatus Status { get; set; } = new();

    private readonly SyncCenter _center;
    private readonly IPhotoAssetProvider _provider;

    /// <summary>
    /// Non-null while a scan runs; it doubles as the busy flag checked by ScanNow.
    /// </summary>
    private CancellationTokenSource? _scan;
    /// <summary>
    /// Set when ScanNow is called during a running scan, and consumed when that scan ends.
    /// </summary>
    private bool _rescanRequested;
    /// <summary>
    /// Token of the pending timer; each ScheduleScan cancels the previous one, so only the latest
    /// delay can start a scan.
    /// </summary>
    private CancellationTokenSource? _debounce;
    /// <summary>
    /// Keeps ObserveChanges from registering a second callback on repeated StartIfPossible calls;
    /// Stop leaves it set.
    /// </summary>
    private bool _observing;

    public PhotosSyncEngine(SyncSource source, SyncCenter center, IPhotoAssetProvider provider)
    {
        Source = source;
        _center = center;
        _provider = provider;
    }

    public void Update(SyncSource newSource)
    {
        // Null folder lists compare as empty, so null and [] count as unchanged.
        bool needsScan = newSource.IncludeVideos != Source.IncludeVideos || !(newSource.PhotoFolders ?? []).SequenceEqual(Source.PhotoFolders ?? []);
        bool foldersChanged = !(newSource.PhotoFolders ?? []).SequenceEqual(Source.PhotoFolders ?? []);
        Source = newSource;
        // A folder change refreshes the watchers when the provider is a PicturesPhotoProvider. It
        // also clears a NeedsAccess phase so StartIfPossible can check access again, which
        // schedules a scan one second out.
        if (foldersChanged)
        {
            (_provider as PicturesPhotoProvider)?.RefreshWatchers();
            if (Status.Phase.Kind == SyncPhaseKind.NeedsAccess) Status.Phase = SyncPhase.Idle;
            StartIfPossible();
            _center.EngineDidChange();
            return;
        }
        // Only the video setting changed, so a shorter half-second scan delay is used.
        if (needsScan) ScheduleScan(0.5);
    }

    public PhotoAuthorization Authorization => _provider.Authorization;

    /// <summary>
    /// Limited authorization is treated as full access.
    /// </summary>
    private bool HasAccess => _provider.Authorization is PhotoAuthorization.Authorized or PhotoAuthorization.Limited;

    public async Task RequestAccessAsync()
    {
        await _provider.RequestAccessAsync();
        // If access is still denied, StartIfPossible sets the NeedsAccess phase instead of
        // scanning.
        StartIfPossible();
        _center.EngineDidChange();
    }

    public void StartIfPossible()
    {
        if (!Source.Enabled) return;
        if (!HasAccess)
        {
            Status.Phase = SyncPhase.NeedsAccess;
            _center.EngineDidChange();
            return;
        }
        if (!_observing)
        {
            // Library changes are marshalled to the UI thread and debounced by 15 seconds, so a
            // run of edits yields one scan after the last of them.
            _provider.ObserveChanges(() => UiThread.Post(() => ScheduleScan(15)));
            _observing = true;
        }
        ScheduleScan(1);
    }

    public void Stop()
    {
        // Cancels both the running scan and the pending timer; the change observer stays
        // registered.
        _scan?.Cancel();
        _debounce?.Cancel();
    }

    public void ScheduleScan(double seconds)
    {
        _debounce?.Cancel();
        // The closure keeps its own token, so it still sees its cancellation after _debounce
        // points to a newer one.
        var cts = _debounce = new CancellationTokenSource();
        _ = DebounceAsync();

        async Task DebounceAsync()
        {
            try
            {
                // Cancellation makes Delay throw, and the catch below then drops this timer
                // silently.
                await Task.Delay(TimeSpan.FromSeconds(seconds), cts.Token).ConfigureAwait(false);
            }
            catch { return; }
            // Checked again on the UI thread because Stop or a newer ScheduleScan may cancel after
            // the delay finished but before this posted action runs.
            UiThread.Post(() => { if (!cts.IsCancellationRequested) ScanNow(); });
        }
    }

    public void ScanNow()
    {
        // Without a client or while the center holds remote changes, the request is dropped
        // without a status change.
        if (!Source.Enabled || _center.Client is not { } client) return;
        if (!HasAccess) { Status.Phase = SyncPhase.NeedsAccess; _center.EngineDidChange(); return; }
        if (_center.HoldsRemoteChanges) return;
        if (_scan != null) { _rescanRequested = true; return; }
        var cts = _scan = new CancellationTokenSource();
        _ = RunScanAsync();

        async Task RunScanAsync()
        {
            try
            {
                // Failures are logged unless the scan was cancelled; failures after cancellation
                // are swallowed.
                await ScanAsync(client, cts.Token);
            }
            catch (Exception ex) when (!cts.IsCancellationRequested)
            {
                Log.Write("Sync", $"repaso de las fotos: {ex.Message}");
            }
            catch { }
            // Cleared only if no other scan has replaced the token.
            if (_scan == cts) _scan = null;
            if (_rescanRequested) { _rescanRequested = false; ScheduleScan(5); }
        }
    }

    private async Task ScanAsync(WebDavClient client, CancellationToken ct)
    {
        // Snapshot of the settings so an Update during the scan cannot mix old and new values.
        var src = Source;
        Status.Phase = SyncPhase.Scanning;
        _center.EngineDidChange();

        var provider = _provider;
        var stubs = await Task.Run(() => provider.AssetList(src.IncludeVideos));
        if (ct.IsCancellationRequested) return;
        Status.LibraryTotal = stubs.Count;

        var index = await SyncIndex.Shared.EntriesAsync(src.Id);
        // An asset needs work if it has no index entry or its entry is Failed, so failed uploads
        // are retried on every scan.
        var pendingStubs = stubs.Where(s => !index.TryGetValue(s.Id, out var e) || e.State == SyncEntryState.Failed).ToList();
        Status.FromOtherDevices = index.Values.Count(e => e.State == SyncEntryState.AlreadyThere);

        // Even with nothing pending, FinishScan still resets the run counters, stamps LastSync and
        // returns the phase to Idle.
        if (pendingStubs.Count == 0)
        {
            FinishScan(src, []);
            return;
        }

        // Details come back ordered newest first, so jobs are built and enqueued in that order.
        var candidates = await Task.Run(() => provider.Details(pendingStubs).OrderByDescending(a => a.CreationDate).ToList());
        if (ct.IsCancellationRequested) return;

        List<DavItem> remote;
        try
        {
            remote = await client.ListRecursiveAsync(src.RemoteFolder, 6, ct);
        }
        catch (WebDavException ex) when (ex.IsHttp(404))
        {
            remote = [];
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            return;
        }
        catch (WebDavException)
        {
            Status.Phase = SyncPhase.Waiting(Loc.T("No se puede leer tu nube"));
            _center.EngineDidChange();
            return;
        }
        catch
        {
            Status.Phase = SyncPhase.Waiting(Loc.T("Sin conexión con tu nube"));
            _center.EngineDidChange();
            return;
        }

        // Remote files are indexed two ways: by cloud identifier, where a later duplicate
        // overwrites an earlier one, and by parent directory for name probing.
        var byCloudId = new Dictionary<string, DavItem>(StringComparer.Ordinal);
        var byDir = new Dictionary<string, List<DavItem>>(StringComparer.Ordinal);
        foreach (var item in remote)
        {
            if (item.IsFolder) continue;
            if (item.CloudId is { } id) byCloudId[id] = item;
            var dir = DavPath.ParentOf(item.RelPath);
            if (!byDir.TryGetValue(dir, out var bucket)) byDir[dir] = bucket = [];
            bucket.Add(item);
        }

        var cloudIds = await Task.Run(() => provider.CloudIdentifiers(candidates.Select(a => a.Id).ToList()));
        // When the setting is absent, HEIC and HEIF photos are converted to JPEG.
        bool keepOriginalHeic = AppSettings.GetBool("keepOriginalHEIC") ?? false;
        var resolved = new List<(string Id, SyncEntry Entry)>();
        var toTag = new List<(string Id, string CloudId)>();
        var jobs = new List<SyncJob>();
        var uploader = _center.Uploader;

        foreach (var asset in candidates)
        {
            cloudIds.TryGetValue(asset.Id, out var cid);
            var mtime = asset.CreationDate.ToUnixTimeSeconds();

            // A cloud-identifier hit anywhere in the remote tree counts as present, whatever its
            // name or folder.
            if (cid != null && byCloudId.TryGetValue(cid, out var hit))
            {
                resolved.Add((asset.Id, new SyncEntry(hit.Size, mtime, hit.RelPath, SyncEntryState.AlreadyThere, cid)));
                continue;
            }
            var plan = Plan(asset, src.RemoteFolder, keepOriginalHeic);
            var existing = FirstMatch(plan.ProbeDirs.SelectMany(d => byDir.TryGetValue(d, out var l) ? l : []).ToList(), asset, plan.Stem, cid);
            if (existing != null)
            {
                resolved.Add((asset.Id, new SyncEntry(existing.Size, mtime, existing.RelPath, SyncEntryState.AlreadyThere, cid)));
                // A name match lacking an identifier is queued for tagging with this asset's
                // identifier, keyed by its remote path.
                if (cid != null && existing.CloudId == null) toTag.Add((existing.RelPath, cid));
                continue;
            }
            // Already queued assets get no index entry, so later scans consider them again until
            // their job finishes.
            if (uploader.IsQueued(src.Id, plan.RemotePath)) continue;
            jobs.Add(MakeJob(asset, plan, cid, src, client));
        }

        if (resolved.Count > 0)
        {
            await SyncIndex.Shared.UpsertManyAsync(src.Id, resolved);
            Status.FromOtherDevices += resolved.Count;
            _center.Log(SyncActivityKind.Info, src.Id, Loc.F("%lld fotos y vídeos ya estaban en tu nube", resolved.Count));
        }
        if (toTag.Count > 0)
            _ = Task.Run(async () =>
             {
                 // At most 500 files are tagged per scan, in the background; errors are ignored.
                 foreach (var (path, cid) in toTag.Take(500))
                 {
                     try { await client.SetCloudIdAsync(cid, path).ConfigureAwait(false); } catch { }
                 }
             });
        // Entries resolved above stay saved even when the scan is cancelled here.
        if (ct.IsCancellationRequested) return;
        FinishScan(src, jobs);
    }

    private void FinishScan(SyncSource src, List<SyncJob> jobs)
    {
        var uploader = _center.Uploader;
        // The uploader's pending count is read before Enqueue, so the new jobs are not counted
        // twice.
        Status.TotalThisRun = jobs.Count + uploader.PendingCount(src.Id);
        Status.DoneThisRun = 0;
        Status.LastSync = DateTimeOffset.Now;
        Status.Phase = SyncPhase.Idle;
        uploader.Enqueue(jobs);
        _center.RefreshCounts(src.Id);
        _center.EngineDidChange();
    }

    /// <summary>
    /// The returned job carries callbacks that the uploader invokes. Size is left at zero, and
    /// index entries written by Finish also record size zero.
    /// </summary>
    private SyncJob MakeJob(LibraryAsset asset, UploadPlan plan, string? cloudId, SyncSource src, WebDavClient client)
    {
        var key = asset.Id;
        var mtime = asset.CreationDate.ToUnixTimeSeconds();
        var provider = _provider;
        var center = _center;
        return new SyncJob
        {
            SourceId = src.Id,
            Name = plan.RemoteName,
            Size = 0,
            RemotePath = plan.RemotePath,
            Mtime = asset.CreationDate,
            Prepare = async ct =>
            {
                var (file, temporary) = await provider.ExportOriginalAsync(asset, ct).ConfigureAwait(false);
                // When converting, the JPEG is always reported as temporary, and the exported
                // original is deleted afterwards if it was temporary itself.
                if (!plan.ConvertToJpeg) return (file, temporary);
                try { return (await PhotoExporter.JpegAsync(file, ct).ConfigureAwait(false), true); }
                finally { if (temporary) try { File.Delete(file); } catch { } }
            },
            Precheck = async ct =>
            {
                // Fresh listings of the probe folders; a folder that fails to list is skipped, and
                // null means no match was found.
                var items = new List<DavItem>();
                foreach (var dir in plan.ProbeDirs)
                {
                    try { items.AddRange(await client.ListAsync(dir, ct).ConfigureAwait(false)); }
                    catch { }
                }
                return FirstMatch(items, asset, plan.Stem, cloudId)?.RelPath;
            },
            Finish = async outcome =>
            {
                switch (outcome.Kind)
                {
                    case SyncOutcomeKind.Uploaded:
                        await SyncIndex.Shared.UpsertAsync(src.Id, key, new SyncEntry(0, mtime, outcome.Path, SyncEntryState.Uploaded, cloudId));
                        if (cloudId != null) _ = TagAsync(client, cloudId, outcome.Path);
                        center.Log(SyncActivityKind.Uploaded, src.Id, plan.RemoteName);
                        center.PhotosUploaded();
                        break;
                    case SyncOutcomeKind.AlreadyThere:
                        await SyncIndex.Shared.UpsertAsync(src.Id, key, new SyncEntry(0, mtime, outcome.Path, SyncEntryState.AlreadyThere, cloudId));
                        if (cloudId != null) _ = TagAsync(client, cloudId, outcome.Path);
                        break;
                    // Any other outcome is recorded as Failed at the planned path, which makes the
                    // next scan retry the asset.
                    default:
                        await SyncIndex.Shared.UpsertAsync(src.Id, key, new SyncEntry(0, mtime, plan.RemotePath, SyncEntryState.Failed, cloudId));
                        center.Log(SyncActivityKind.Failed, src.Id, asset.Filename + ": " + TransportErrors.Describe(outcome.Error));
                        break;
                }
                center.RefreshCounts(src.Id);
            }
        };
    }

    private static async Task TagAsync(WebDavClient client, string cloudId, string path)
    {
        try { await client.SetCloudIdAsync(cloudId, path).ConfigureAwait(false); } catch { }
    }

    /// <summary>
    /// Conversion applies unless the asset is a video, is already .jpg or .jpeg, or is HEIC or HEIF
    /// with keepHeic set. "IMG_7.HEIC" with keepHeic false becomes "IMG_7.jpg" in its local-time
    /// month folder. Probe folders shift the creation time by 0, −14 and +14 hours, so an asset
    /// near a month boundary probes both months. Duplicate folders are dropped, leaving one or two
    /// probe folders. Only RemotePath is normalized to form C.
    /// </summary>
    public static UploadPlan Plan(LibraryAsset asset, string baseFolder, bool keepHeic)
    {
        var lower = asset.Filename.ToLowerInvariant();
        bool convert = !asset.IsVideo
            && !lower.EndsWith(".jpg", StringComparison.Ordinal)
            && !lower.EndsWith(".jpeg", StringComparison.Ordinal)
            && !((lower.EndsWith(".heic", StringComparison.Ordinal) || lower.EndsWith(".heif", StringComparison.Ordinal)) && keepHeic);
        var stem = Stem(asset.Filename);
        var remoteName = convert ? stem + ".jpg" : asset.Filename;
        var primary = MonthDir(baseFolder, asset.CreationDate);
        var dirs = new List<string>();
        foreach (var shift in new[] { 0, -14, 14 })
        {
            var d = MonthDir(baseFolder, asset.CreationDate.AddHours(shift));
            if (!dirs.Contains(d)) dirs.Add(d);
        }
        return new UploadPlan(primary + "/" + remoteName.Normalize(NormalizationForm.FormC), remoteName, stem, convert, dirs);
    }

    private static string Stem(string filename)
    {
        int i = filename.LastIndexOf('.');
        // A leading dot is not treated as an extension: ".profile" stays whole, and "a.b.jpg"
        // becomes "a.b".
        return i > 0 ? filename[..i] : filename;
    }

    public static string MonthDir(string baseFolder, DateTimeOffset date)
    {
        // The month folder follows the machine's local time zone, with a four-digit year and a
        // two-digit month.
        var local = date.ToLocalTime();
        return $"{baseFolder}/{local.Year:D4}/{local.Month:D2}";
    }

    /// <summary>
    /// List order decides which match wins. An equal cloud identifier matches at once, regardless
    /// of name. Otherwise the lowercased stem must match and the extension must be of the asset's
    /// kind. A file with another identifier is skipped. The file matches if its modified time is
    /// within 2 seconds of creation, or if its full name matches ignoring case. "img_7.jpg"
    /// modified one second after "IMG_7.HEIC" was created therefore matches.
    /// </summary>
    public static DavItem? FirstMatch(IReadOnlyList<DavItem> items, LibraryAsset asset, string stem, string? cloudId)
    {
        var kinds = asset.IsVideo ? PhotoTypes.VideoExtensions : PhotoTypes.PhotoExtensions;
        var stemLower = stem.ToLowerInvariant();
        var nameLower = asset.Filename.ToLowerInvariant();
        long ts = asset.CreationDate.ToUnixTimeSeconds();
        foreach (var item in items)
        {
            if (item.IsFolder) continue;
            if (cloudId != null && item.CloudId == cloudId) return item;
            var n = item.Name.ToLowerInvariant();
            if (Stem(n) != stemLower) continue;
            if (!kinds.Contains(SyncRules.Extension(n))) continue;
            // A file with a different cloud identifier is someone else's backup.
            if (item.CloudId is { } id && cloudId != null && id != cloudId) continue;
            if (item.Modified is { } at && Math.Abs(at.ToUnixTimeSeconds() - ts) <= 2) return item;
            if (n == nameLower) return item;
        }
        return null;
    }

    /// <summary>
    /// ProbeDirs holds the remote month folders searched for an existing copy.
    /// </summary>
    public sealed record UploadPlan(string RemotePath, string RemoteName, string Stem, bool ConvertToJpeg, IReadOnlyList<string> ProbeDirs);
}
