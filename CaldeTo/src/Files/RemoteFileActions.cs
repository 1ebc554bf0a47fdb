using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.WebDav;
using System.Runtime.InteropServices;
using WinRT.Interop;
namespace CaldeTo.Views.Files;

// Inside the namespace, so they win over the CaldeTo.Views namespaces of the same names.
using Account = CaldeTo.Core.Account;
using Albums = CaldeTo.Core.Albums;
using Net = CaldeTo.Core.Net;
using Photos = CaldeTo.Core.Photos;
using Search = CaldeTo.Core.Search;
using Sharing = CaldeTo.Core.Sharing;
using Transfers = CaldeTo.Core.Transfers;

/// <summary>
/// The actions that do not depend on the browsing list: downloading to
/// Downloads, the share sheet, copy a public link, remove from the
/// server, and the reveal handshake with the Files section.
///
/// They are statics because several views need them alike; the only
/// state they keep is the reserved download paths and the pending
/// photo library refresh.
/// </summary>
public static class RemoteFileActions
{
    /// <summary>Destination paths already promised to a transfer that has not written
    /// its file yet, so two copies of the same action cannot claim the same Downloads
    /// path between "ask" and "write"</summary>
    static readonly HashSet<string> Reserved =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The shell's Downloads folder. It moves when the user points it
    /// somewhere else, so it is asked for instead of assumed.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        ref Guid id, uint flags, nint token, out nint path);

    /// <summary>Where the user downloads things to</summary>
    public static string DownloadsFolder
    {
        get
        {
            var id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            if (SHGetKnownFolderPath(ref id, 0, nint.Zero, out var path) == 0
                && path != nint.Zero)
            {
                // The shell allocates the string; the caller frees it
                try { return Marshal.PtrToStringUni(path)!; }
                finally { Marshal.FreeCoTaskMem(path); }
            }
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }

    /// <summary>
    /// A free path in Downloads for <paramref name="name"/>, suffixed the
    /// way a browser does when a file is saved twice; the suffix goes
    /// before the extension, not after it.
    ///
    /// The free path is claimed up front: downloads run three at a time
    /// and each one takes a while, so a copy that only looked at the disk
    /// would hand the same path to all three of them.
    /// </summary>
    public static string UniqueDownloadPath(string name)
    {
        var folder = DownloadsFolder;
        var local = FilesFormat.LocalName(name);
        var extension = RemotePath.Extension(local);
        // A name with no extension keeps the whole name as its stem. Otherwise the dot and the
        // extension are cut off, so "a.tar.gz" gives stem "a.tar" when the extension is "gz".
        var stem = extension.Length == 0
            ? local
            : local[..^(extension.Length + 1)];
        var path = Path.Combine(folder, local);
        // Each clash bumps the number and rebuilds the name from the stem, so "photo.jpg" becomes
        // "photo 2.jpg", then "photo 3.jpg", and never "photo.jpg 2". Reserved paths count as
        // taken even while nothing is on disk yet.
        for (var copy = 2;
             File.Exists(path) || Directory.Exists(path) || Reserved.Contains(path);
             copy++)
            path = Path.Combine(folder, extension.Length == 0
                ? $"{stem} {copy}"
                : $"{stem} {copy}.{extension}");
        // The reservation is held until the worker that owns this path finishes with it, whether
        // it succeeds, fails or is cancelled.
        Reserved.Add(path);
        return path;
    }

    /// <summary>Downloads the files in <paramref name="items"/> into Downloads, three at
    /// a time; folders are left out. <paramref name="onFinish"/> gets the number of files
    /// downloaded and the number that failed</summary>
    public static void DownloadToDownloads(
        IReadOnlyList<DavItem> items, WebDavClient client,
        Action<int, int>? onFinish = null)
    {
        var files = items.Where(i => !i.IsFolder).ToList();
        if (files.Count == 0) return;
        // Every destination is reserved and every transfer is shown in the queue before the first
        // byte moves. A batch of same-named files therefore gets distinct names up front.
        var pending = new Queue<(DavItem, Transfers.Transfer, string)>();
        foreach (var file in files)
        {
            // The destination is decided and reserved now, before any
            // transfer starts writing
            var destination = UniqueDownloadPath(file.Name);
            var transfer = new Transfers.Transfer(
                Transfers.TransferKind.Download, file.Name, "← /" + file.ParentPath);
            Transfers.TransferQueue.Shared.Track(transfer);
            pending.Enqueue((file, transfer, destination));
        }
        var ok = 0;
        var failed = 0;
        _ = RunAsync();

        async Task RunAsync()
        {
            // At most three workers run at once, and fewer when there are fewer files. They all
            // drain one shared queue, so a slow file does not hold up the rest.
            await Task.WhenAll(
                Enumerable.Range(0, Math.Min(Transfers.TransferQueue.MaxConcurrent, pending.Count))
                    .Select(_ => WorkAsync()).ToList());
            onFinish?.Invoke(ok, failed);
        }

        async Task WorkAsync()
        {
            // The queue and the counters are shared between workers without a lock. This only
            // holds while every continuation resumes on the same single-threaded context.
            while (pending.Count > 0)
            {
                var (item, transfer, destination) = pending.Dequeue();
                try
                {
                    // A transfer cancelled while it was still queued is counted as failed and
                    // never started.
                    if (transfer.State == Transfers.TransferState.Cancelled)
                    { failed++; continue; }
                    transfer.State = Transfers.TransferState.Running;
                    try
                    {
                        await FetchAsync(item, client, destination, transfer);
                        transfer.State = Transfers.TransferState.Done;
                        transfer.Fraction = 1;
                        transfer.LocalPath = destination;
                        ok++;
                    }
                    catch (Exception ex)
                    {
                        // A state that is already Cancelled is kept, so a cancel from the UI is
                        // not turned into Failed by the exception that follows it.
                        if (transfer.State != Transfers.TransferState.Cancelled)
                        {
                            if (Net.TransportErrors.IsCancellation(ex))
                                transfer.State = Transfers.TransferState.Cancelled;
                            else
                            {
                                transfer.ErrorMessage = Net.TransportErrors.Describe(ex);
                                transfer.State = Transfers.TransferState.Failed;
                            }
                        }
                        failed++;
                    }
                }
                finally { Reserved.Remove(destination); }
            }
        }
    }

    /// <summary>
    /// Streams the file to a temporary file first, so a broken transfer
    /// leaves nothing half written in Downloads and does not shadow a real
    /// file with the same name.
    /// </summary>
    private static async Task FetchAsync(DavItem item, WebDavClient client,
        string destination, Transfers.Transfer transfer)
    {
        using var cts = new CancellationTokenSource();
        // The transfer holds the token source so the UI can cancel it. The source is disposed when
        // this method returns.
        transfer.Attach(cts);
        await Account.NextcloudTunnel.WaitIfNeededAsync();
        // A cancel that arrives while waiting for the tunnel stops the download before it starts.
        cts.Token.ThrowIfCancellationRequested();
        var tmp = Path.Combine(AppPaths.Temp,
            Guid.NewGuid().ToString("N") + "-" + FilesFormat.LocalName(item.Name));
        var progress = Throttled(transfer);
        await Task.Run(() => client.DownloadAsync(item.RelPath, tmp, progress, cts.Token),
            cts.Token);
        await Task.Run(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The reserved name was free when it was chosen, but a file may have appeared there
            // since. It is replaced, because File.Move does not overwrite.
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(tmp, destination);
            // Copying the server's modification time is best effort. A failure there does not fail
            // a download that has already landed.
            if (item.Modified is { } modified)
                try { File.SetLastWriteTimeUtc(destination, modified.UtcDateTime); }
                catch { }
        });
    }

    /// <summary>A <see cref="Progress{T}"/> would marshal every chunk through the SynchronizationContext;
    /// this posts at most one update every 100 ms, plus the final one</summary>
    public static Action<long, long> Throttled(Transfers.Transfer transfer)
    {
        var last = 0L;
        return (done, total) =>
        {
            // An unknown or zero total gives no fraction, so no update is posted.
            if (total <= 0) return;
            var tick = Environment.TickCount64;
            // The final callback (done == total) always gets through, so the bar can reach the end
            // even when the last chunk comes within 100 ms.
            if (done < total && tick - Interlocked.Read(ref last) < 100) return;
            Interlocked.Exchange(ref last, tick);
            var fraction = Math.Clamp((double)done / total, 0, 1);
            UiThread.Post(() =>
            {
                // The check is made on the UI thread, so a late tick cannot move the bar of a
                // transfer that has already finished, failed or been cancelled.
                if (transfer.State == Transfers.TransferState.Running)
                    transfer.Fraction = fraction;
            });
        };
    }

    /// <summary>The summary toast for a finished copy to Downloads</summary>
    public static string DownloadedMessage(IReadOnlyList<DavItem> items, int ok, int failed)
    {
        if (failed > 0)
            return Loc.F("%lld descargados, %lld con error", ok, failed);
        // For exactly one success the message names the first non-folder item. With more, or with
        // failures, it gives counts.
        if (ok == 1)
            foreach (var file in items)
                if (!file.IsFolder) return Loc.F("Descargado en Descargas: %@", file.Name);
        return Loc.F("%lld descargados en Descargas", ok);
    }

    /// <summary>
    /// Downloads the items into a fresh folder the OS share sheet can pick
    /// up and returns the local paths.
    ///
    /// Folders are left out, there is no file to offer for a directory. A
    /// file that fails is logged and skipped, so the rest can still be
    /// shared.
    /// </summary>
    public static async Task<List<string>> PrepareForSharingAsync(
        IReadOnlyList<DavItem> items, WebDavClient client,
        CancellationToken ct = default)
    {
        var files = items.Where(i => !i.IsFolder).ToList();
        var paths = new List<string>();
        if (files.Count == 0) return paths;
        // One folder per share, not per file, so a multi-select offers everything as
        // one set instead of the first file alone
        var folder = Path.Combine(AppPaths.ShareTemp, Guid.NewGuid().ToString("N"));
        await Account.NextcloudTunnel.WaitIfNeededAsync();
        foreach (var item in files)
        {
            // A cancel stops before the next file but keeps the paths already downloaded, so what
            // was fetched is returned.
            if (ct.IsCancellationRequested) break;
            try { paths.Add(await DownloadIntoAsync(item, client, folder, ct)); }
            catch (Exception ex) when (!Net.TransportErrors.IsCancellation(ex))
            {
                Log.Write("Archivos", $"compartir: {ex.Message}");
            }
        }
        return paths;
    }

    /// <summary>One share file lands in its own folder under its own name, so two files
    /// with the same name from different folders do not collide</summary>
    public static async Task<string> DownloadIntoAsync(
        DavItem item, WebDavClient client, string folder,
        CancellationToken ct = default)
    {
        // Each file gets a random subfolder, so "a/x.jpg" and "b/x.jpg" keep their real names side
        // by side in one share.
        var own = Path.Combine(folder, Guid.NewGuid().ToString("N"));
        var dest = Path.Combine(own, FilesFormat.LocalName(item.Name));
        await Task.Run(() => client.DownloadAsync(item.RelPath, dest, null, ct), ct);
        return dest;
    }

    /// <summary>Opens the OS share sheet for the window and offers the downloaded files
    /// when the sheet asks for its data</summary>
    public static void ShowShareSheet(nint hwnd, IReadOnlyList<string> paths)
    {
        // Without a window or without files there is nothing to show, and no handler is attached.
        if (paths.Count == 0 || hwnd == nint.Zero) return;
        var manager = Windows.ApplicationModel.DataTransfer.DataTransferManagerInterop.GetForWindow(hwnd);
        manager.DataRequested += Handler;

        void Handler(Windows.ApplicationModel.DataTransfer.DataTransferManager sender,
            Windows.ApplicationModel.DataTransfer.DataRequestedEventArgs args)
        {
            // The handler removes itself on first use, so a later share on the same window does
            // not offer these paths again.
            sender.DataRequested -= Handler;
            // The deferral keeps the request open while the files are opened asynchronously. It is
            // always completed, even on failure.
            var deferral = args.Request.GetDeferral();
            _ = FillShareRequestAsync();

            async Task FillShareRequestAsync()
            {
                try
                {
                    var files = new List<Windows.Storage.IStorageItem>();
                    foreach (var path in paths)
                        files.Add(await Windows.Storage.StorageFile.GetFileFromPathAsync(path));
                    args.Request.Data.Properties.Title = paths.Count == 1
                        ? Path.GetFileName(paths[0])
                        : Loc.F("%lld elementos", paths.Count);
                    args.Request.Data.SetStorageItems(files);
                }
                catch (Exception ex)
                {
                    args.Request.FailWithDisplayText(Loc.T("No se pudo preparar el archivo"));
                    Log.Write("Archivos", $"hoja de compartir: {ex.Message}");
                }
                finally { deferral.Complete(); }
            }
        }

        Windows.ApplicationModel.DataTransfer.DataTransferManagerInterop.ShowShareUIForWindow(hwnd);
    }

    /// <summary>
    /// Puts the item's public share link on the clipboard, as text and,
    /// when it is a valid URI, as a web link.
    /// </summary>
    public static async Task CopyPublicLinkAsync(DavItem item, WebDavClient client)
    {
        await Account.NextcloudTunnel.WaitIfNeededAsync();
        var url = await Sharing.ShareLinkService.PublicLinkAsync(client, item.RelPath);
        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(url);
        // A URI as web link gives destinations that want one a proper URL
        // instead of text
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            package.SetWebLink(uri);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        // Leave the link on the clipboard after the app closes
        try { Windows.ApplicationModel.DataTransfer.Clipboard.Flush(); }
        catch { }
    }

    /// <summary>
    /// Removes from the server every item the server accepted the removal of; one the server
    /// refused is left in place and left out of the list, and counted as failed.
    ///
    /// The removed paths, and everything inside removed folders, are also taken out of the
    /// photo library and the albums before this returns, so a reload afterwards does not show
    /// them again.
    /// </summary>
    public static async Task<(List<DavItem> Deleted, int Failed)>
        DeleteFromServerAsync(IReadOnlyList<DavItem> items, WebDavClient client)
    {
        await Account.NextcloudTunnel.WaitIfNeededAsync();
        var deleted = new List<DavItem>();
        var failed = 0;
        foreach (var item in items)
        {
            try
            {
                // The server's refusal of one item does not stop the rest. It only raises the
                // failed count.
                await Task.Run(() => client.DeleteAsync(item.RelPath));
                deleted.Add(item);
            }
            catch { failed++; }
        }
        // Only paths the server actually removed are taken out of the local stores.
        var paths = deleted.Select(i => i.RelPath).ToHashSet();
        var library = Photos.PhotoLibraryStore.Shared;
        library.Remove(paths);
        // Deleting a folder deletes its contents too; the photo library is
        // cleaned above for the paths that came in, the contents of a
        // folder have to be found here
        var folders = deleted.Where(i => i.IsFolder).Select(i => i.RelPath).ToList();
        // Everything that went away, folders included, so an album that held a folder is
        // caught the same as one holding the folders' files
        var removed = new HashSet<string>(paths);
        if (folders.Count > 0)
        {
            // Folder contents are searched for in the library as it stands after the direct
            // removals, using IsInside against each removed folder.
            var inside = library.Items
                .Where(p => folders.Any(f => RemotePath.IsInside(p.RelPath, f)))
                .Select(p => p.RelPath).ToList();
            removed.UnionWith(inside);
            library.Remove(inside);
        }
        // Deleting a photo leaves it in every album it was in, a dead path in the grid
        // but still part of that album's list
        Albums.AlbumStore.Shared.PathsDeleted(removed);
        Search.DriveIndexService.Shared.Remove(removed);
        return (deleted, failed);
    }

    /// <summary>
    /// Refreshes the photo library shortly after a change on the server, once it has
    /// finished any load in progress. A newer call cancels the one still waiting.
    /// </summary>
    public static void RefreshPhotoLibrary(WebDavClient client)
    {
        // The earlier token is cancelled but not disposed. The waiting task sees the cancel at its
        // next delay and exits quietly.
        _libraryRefresh?.Cancel();
        var cts = _libraryRefresh = new CancellationTokenSource();
        _ = RefreshLaterAsync();

        async Task RefreshLaterAsync()
        {
            try
            {
                // Give the server a moment to settle before asking
                await Task.Delay(1200, cts.Token);
                // Polling waits for the load in progress to end instead of starting a second load
                // over it.
                while (Photos.PhotoLibraryStore.Shared.Loading)
                    await Task.Delay(300, cts.Token);
                await Photos.PhotoLibraryStore.Shared.RefreshAsync(client);
            }
            catch (OperationCanceledException) { }
        }
    }
    static System.Threading.CancellationTokenSource? _libraryRefresh;

    /// <summary>Point the albums at a new path after a move. Covers the item itself
    /// and anything below it, and the album cover too, which has to follow the file.
    /// Favourites under the old path move along.</summary>
    public static void RemapAlbumPaths(string oldPath, string newPath)
    {
        static string? Map(string path, string from, string to)
        {
            // Only an exact match or a match on a "/" boundary is remapped. Moving "a/b" touches
            // "a/b/c" but not "a/bc".
            if (path == from) return to;
            if (path.StartsWith(from + "/", StringComparison.Ordinal))
                return to + path[from.Length..];
            return null;
        }
        var store = Albums.AlbumStore.Shared;
        foreach (var album in store.Albums.ToList())
        {
            var changes = album.Members
                .Select(p => (Old: p, New: Map(p, oldPath, newPath)))
                .Where(m => m.New != null).ToList();
            if (changes.Count == 0) continue;
            // Via the store, so the listeners hear about it
            store.Remove(changes.Select(m => m.Old), album.Id);
            store.Add(changes.Select(m => m.New!), album.Id);
            if (album.CoverPath is { } cover &&
                Map(cover, oldPath, newPath) is { } moved)
                store.SetCover(album.Id, moved);
        }
        // Favourites hold paths too; a favourite keyed by the old path would stay
        // behind when the item moves
        foreach (var (old, moved) in store.Favorites
            .Select(p => (Old: p, New: Map(p, oldPath, newPath)))
            .Where(m => m.New != null).ToList())
        {
            // Toggling the old path unfavours it. The new path is only toggled if it is not
            // already a favourite, so a favourite that was already at the destination stays set.
            store.ToggleFavorite(old!);
            if (!store.IsFavorite(moved!)) store.ToggleFavorite(moved!);
        }
    }

    /// <summary>Select the item's parent folder in the Files section and put its row on screen</summary>
    public static void RevealInFiles(DavItem item)
        => RevealInFiles(item.RelPath);

    /// <summary>
    /// Selects the folder holding the given item, in the Files section, for
    /// callers that have a path rather than a DavItem.
    /// </summary>
    public static void RevealInFiles(string relPath)
    {
        // The path is set before navigation, so the Files section can pick it up when the parent
        // folder opens.
        FilesRevealRequest.Pending = relPath;
        Account.AppNavigator.Shared.OpenFiles(DavPath.ParentOf(relPath));
        // Bring the main window forward
        App.Current.ShowMainWindow();
    }
}
