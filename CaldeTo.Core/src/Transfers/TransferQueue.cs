/*
 * Runs uploads and downloads through a first-in, first-out pending queue, starting at most
 * MaxConcurrent at once, while every transfer is listed newest-first in an observable collection
 * for the UI. Add, through UiThread.Run, watches the transfer, inserts it, enqueues it and calls
 * Pump. Each RunAsync frees its slot when it ends and pumps again, so a finishing transfer pulls
 * in the next waiting one. Both collection changes and transfer state changes recompute
 * ActiveCount. Uploads first create their remote folder chain through EnsureFolderAsync, which
 * remembers the folders it has created for each user.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Transfers;

/// <summary>
/// Ordered upload and download operations. At most three run concurrently.
/// </summary>
public sealed partial class TransferQueue : ObservableObject
{
    public ObservableCollection<Transfer> Transfers { get; } = [];

    [ObservableProperty]
    private int _runningCount;

    /// <summary>Running + waiting (not terminal). For the navigation badge.</summary>
    [ObservableProperty]
    private int _activeCount;

    public const int MaxConcurrent = 3;
    private readonly Queue<Transfer> _pending = new();
    /// <summary>
    /// Entries are "user|path", so each account tracks its own created folders. The set is locked
    /// on itself because EnsureFolderAsync runs inside work started with Task.Run.
    /// </summary>
    private readonly HashSet<string> _createdFolders = [];

    public static TransferQueue Shared { get; } = new();

    private TransferQueue()
    {
        Transfers.CollectionChanged += (_, _) => RecountActive();
    }

    private void Watch(Transfer t) =>
        t.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Transfer.State)) RecountActive(); };

    /// <summary>
    /// Counts every transfer whose IsActive is true, including tracked transfers that Pump never
    /// started.
    /// </summary>
    private void RecountActive() => ActiveCount = Transfers.Count(t => t.IsActive);

    public Transfer EnqueueUpload(
        WebDavClient client, string localPath, string remoteFolder, string? name = null, Action? onDone = null)
    {
        var fileName = name ?? Path.GetFileName(localPath);
        var folder = DavPath.Trim(remoteFolder);
        var destRel = DavPath.Join(folder, fileName);
        var t = new Transfer(TransferKind.Upload, fileName, "→ /" + folder, localPath)
        {
            Work = async (t, ct) =>
            {
                // An empty folder is the root, so there is nothing to create.
                if (folder.Length > 0) await EnsureFolderAsync(client, folder, ct);
                await client.UploadAsync(localPath, destRel, t.ReportProgress, ct);
                if (onDone is not null) UiThread.Post(onDone);
            },
        };
        Add(t);
        return t;
    }

    public Transfer EnqueueDownload(
        WebDavClient client, DavItem item, string destination, Action<string>? onDone = null)
    {
        var t = new Transfer(TransferKind.Download, item.Name, "← /" + item.ParentPath, null)
        {
            Work = async (t, ct) =>
            {
                // Stream to a temporary file, then move. Never deliver a half-written file.
                var tmp = Path.Combine(AppPaths.Temp, Guid.NewGuid() + "-" + item.Name);
                // The temporary name starts with a fresh Guid, so two downloads with the same item
                // name never share a file.
                await client.DownloadAsync(item.RelPath, tmp, t.ReportProgress, ct);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // File.Move without an overwrite flag throws when the destination exists, so the
                // old file is deleted first.
                if (File.Exists(destination)) File.Delete(destination);
                File.Move(tmp, destination);
                UiThread.Post(() => { t.LocalPath = destination; onDone?.Invoke(destination); });
            },
        };
        Add(t);
        return t;
    }

    /// <summary>Track a transfer that is already being executed (e.g. a download). Lets the queue window show it.</summary>
    public void Track(Transfer t) => UiThread.Run(() => { Watch(t); Transfers.Insert(0, t); });

    public void Untrack(Transfer t) => UiThread.Run(() => Transfers.Remove(t));

    public void ClearFinished()
    {
        // ToList takes a snapshot first, because removing items from the collection while
        // enumerating it would throw.
        foreach (var t in Transfers.Where(t => !t.IsActive).ToList()) Transfers.Remove(t);
    }

    private void Add(Transfer t) => UiThread.Run(() =>
    {
        Watch(t);
        Transfers.Insert(0, t);
        _pending.Enqueue(t);
        Pump();
    });

    /// <summary>
    /// Starts as many operations as the limit allows. Work begins only when capacity exists.
    /// </summary>
    private void Pump()
    {
        while (RunningCount < MaxConcurrent && _pending.Count > 0)
        {
            var t = _pending.Dequeue();
            // A transfer cancelled while it was waiting is dropped here without taking a slot.
            if (t.State == TransferState.Cancelled) continue;
            RunningCount++;
            t.State = TransferState.Running;
            // This call is not awaited. RunAsync catches its own exceptions and releases its slot,
            // so the loop can go on starting transfers.
            RunAsync(t);
        }
    }

    private async Task RunAsync(Transfer t)
    {
        try
        {
            await Task.Run(() => t.Work!(t, t.Cts.Token));
            // Record success only if the work function did not already record Cancelled or Failed.
            if (t.State == TransferState.Running) { t.Fraction = 1; t.State = TransferState.Done; }
        }
        catch (Exception e) when (Net.TransportErrors.IsCancellation(e) || t.Cts.IsCancellationRequested)
        {
            t.State = TransferState.Cancelled;
        }
        catch (Exception e)
        {
            // A transfer already marked Cancelled keeps that state instead of being reported as
            // Failed.
            if (t.State != TransferState.Cancelled)
            { t.ErrorMessage = Net.TransportErrors.Describe(e); t.State = TransferState.Failed; }
        }
        finally
        {
            // This runs on every outcome, so a failed or cancelled transfer still frees its slot
            // and lets Pump start the next pending one.
            RunningCount--;
            Pump();
        }
    }

    /// <summary>
    /// Creates the folder hierarchy, parent before child. Folders already created are
    /// remembered so they are not requested again.
    /// </summary>
    public async Task EnsureFolderAsync(WebDavClient client, string folder, CancellationToken ct = default)
    {
        var parts = DavPath.Trim(folder).Split('/', StringSplitOptions.RemoveEmptyEntries);
        var prefix = "";
        foreach (var p in parts)
        {
            // For example, "a/b/c" yields the prefixes "a", "a/b" and "a/b/c", so each parent is
            // requested before its child.
            prefix = prefix.Length == 0 ? p : prefix + "/" + p;
            var created = $"{client.Auth.User}|{prefix}";
            lock (_createdFolders) { if (_createdFolders.Contains(created)) continue; }
            await client.MkcolAsync(prefix, ct);
            // A folder is recorded only after MkcolAsync returns without throwing, so a failed
            // creation is tried again on the next call.
            lock (_createdFolders) _createdFolders.Add(created);
        }
    }
}
