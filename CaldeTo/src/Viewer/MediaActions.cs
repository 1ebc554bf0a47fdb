using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using CaldeTo.Core.Account;
using CaldeTo.Core.Albums;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Photos;
using CaldeTo.Core.Search;
using CaldeTo.Core.Sharing;
using CaldeTo.Core.Transfers;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Viewer;

/// Operaciones compartidas del visor y de la galería sobre los ficheros seleccionados en remoto: bajarlos a Descargas, prepararlos
/// y abrir el menú Compartir de Windows, copiar el enlace público, borrarlos del servidor o mostrarlos en Ficheros. Las
/// paginas las usan igual que el visor, de modo que cada elemento responde del mismo modo en todas partes donde aparece.
public static class MediaActions
{
    /// Rutas que otra descarga de este mismo lote ya ha elegido y que el disco todavía no tiene: mientras se prepara cada nombre
    /// lo mira antes de reservarlo. Vive del bajar hasta soltar el control, así que dura lo que dure el lote.
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase);

    /// Carpeta Descargas del usuario en propio windows. Cuando no se la puede averiguar, caemos a la carpeta de usuario.
    private static readonly Guid DownloadsFolderId = new("374DE290-123F-4565-9164-39C4925E467B");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, nint token, out nint path);

    /// Ruta de la carpeta Descargas, o null si no se puede saber.
    public static string? DownloadsFolder()
    {
        try
        {
            if (SHGetKnownFolderPath(DownloadsFolderId, 0, nint.Zero, out var p) == 0)
            {
                // The string returned by the shell is owned by the caller and must be freed with
                // FreeCoTaskMem once it has been copied.
                try { return Marshal.PtrToStringUni(p); }
                finally { Marshal.FreeCoTaskMem(p); }
            }
        }
        catch { }
        // Reached when the shell call fails or throws. Returns null when even this folder is
        // missing, so the caller has nowhere to save.
        var fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        return Directory.Exists(fallback) ? fallback : null;
    }

    /// Ruta libre para un nombre en Descargas: si ya está cogido, agrega " 2", " 3"… antes de la extensión, igual que hace el Explorador de windows.
    /// La devuelve ya reservada frente a los elementos del propio lote: se libera cuando termina su descarga.
    public static string? UniqueDownloadPath(string name)
    {
        var folder = DownloadsFolder();
        if (folder == null) return null;
        var leaf = LeafName(name);
        if (leaf == null) return null;
        name = leaf;
        var ext  = Path.GetExtension(name);
        var stem = ext.Length > 0 ? name[..^ext.Length] : name;
        var dest = Path.Combine(folder, name);
        int n = 2;
        // The existence check and the reservation happen under one lock, so two items of the same
        // batch with the same name can never both be handed the same path before either file
        // exists on disk.
        lock (Reserved)
        {
            // Existing folders count as taken too, and reserved paths count even though nothing is
            // on disk yet. Example: with "a.jpg" present and "a 2.jpg" reserved, the next "a.jpg"
            // gets "a 3.jpg".
            while (File.Exists(dest) || Directory.Exists(dest) || Reserved.Contains(dest))
                dest = Path.Combine(folder, $"{stem} {n++}{ext}");
            Reserved.Add(dest);
        }
        return dest;
    }

    /// Suelta la ruta reservada por UniqueDownloadPath. Hay que llamarlo cuando el fichero ya esta bajado o la descarga se ha parado,
    /// para que otra actuacion mas tarde que eligio el mismo nombre pueda quedarselo.
    public static void ReleaseDownloadName(string path)
    {
        lock (Reserved) Reserved.Remove(path);
    }

    /// Nombre del elemento sin componentes de carpeta, o null si no queda un nombre de fichero utilizable.
    private static string? LeafName(string name)
    {
        var leaf = Path.GetFileName(name);
        // Names reduced to ".", ".." or blank would resolve to a folder rather than a file, so
        // they are rejected.
        return string.IsNullOrWhiteSpace(leaf) || leaf == "." || leaf == ".." ? null : leaf;
    }

    /// Baja cada fichero a Descargas y avisa al acabar con cuantos han ido bien y cuantos no. Cada uno entra como una transferencia
    /// en marcha en el popup, con su progreso, su velocidad y la posibilidad de pararlo.
    public static async void DownloadToDownloads(IReadOnlyList<DavItem> items, WebDavClient client, Action<int, int>? onFinish = null)
    {
        var files = items.Where(i => !i.IsFolder).ToList();
        if (files.Count == 0) return;
        await NextcloudTunnel.WaitIfNeededAsync();
        int ok = 0, failed = 0, pending = 0;
        var planned = new List<(DavItem Item, string Dest)>();
        foreach (var item in files)
        {
            var dest = UniqueDownloadPath(item.Name);
            if (dest != null) planned.Add((item, dest));
        }
        // Names that LeafName rejects are left out of the count, so onFinish reports only the
        // transfers that were actually started.
        pending = planned.Count;
        // When every name was rejected, onFinish still runs with (0, 0), so the caller always
        // hears back once.
        if (pending == 0) { onFinish?.Invoke(0, 0); return; }
        foreach (var (item, dest) in planned)
        {
            var modified = item.Modified;
            var transfer = TransferQueue.Shared.EnqueueDownload(client, item, dest,
                path =>
                {
                    if (modified.HasValue) try { File.SetLastWriteTimeUtc(path, modified.Value.UtcDateTime); } catch { }
                });
            var counted = false;
            System.ComponentModel.PropertyChangedEventHandler? onChanged = null;
            onChanged = (_, e) =>
            {
                // Only the first change to a non-active state is counted; the flag and the
                // unsubscribe keep a later State change from counting the same transfer twice or
                // dropping pending below zero.
                if (e.PropertyName != "State" || transfer.IsActive || counted) return;
                counted = true;
                transfer.PropertyChanged -= onChanged;
                if (transfer.State == TransferState.Done) ok++; else failed++;
                // Released on both success and failure, so a later download with the same name
                // checks the disk again instead of skipping a name that is now free.
                ReleaseDownloadName(dest);          // ya esta o no arrancara: la proxima descarga con el mismo nombre vuelve a mirar de verdad
                if (--pending == 0) onFinish?.Invoke(ok, failed);
            };
            transfer.PropertyChanged += onChanged;
            // A transfer can already be finished or refused when it is enqueued, and then no State
            // change would ever arrive; calling the handler directly keeps pending from getting
            // stuck.
            if (!transfer.IsActive)
                onChanged(transfer, new System.ComponentModel.PropertyChangedEventArgs("State"));
        }
    }

    /// Texto que lee el aviso de tras descargar, según cuántos han ido bien y cuántos no.
    public static string DownloadedMessage(IReadOnlyList<DavItem> items, int ok, int failed)
    {
        if (failed > 0) return Loc.F("%lld descargados, %lld con error", ok, failed);
        if (ok == 1 && items.FirstOrDefault(i => !i.IsFolder) is { } one) return Loc.F("Descargado en Descargas: %@", one.Name);
        return Loc.F("%lld descargados en Descargas", ok);
    }

    /// Baja los ficheros del servidor a una carpeta temporal para que otros programas de windows puedan usarlos, y devuelve las rutas.
    /// El progreso es el del conjunto, de 0 a 1. Lo que no se puede preparar se salta: con que alguno falle siguen compartiendose los demas.
    public static async Task<List<string>> PrepareForSharingAsync(IReadOnlyList<DavItem> items,
        WebDavClient client, Action<double> progress, CancellationToken ct = default)
    {
        var files = items.Where(i => !i.IsFolder).ToList();
        var paths = new List<string>();
        if (files.Count == 0) return paths;
        var folder = Path.Combine(AppPaths.ShareTemp, Guid.NewGuid().ToString().ToUpperInvariant());
        // Each file weighs at least 1 byte, so empty files still move the bar and total is never
        // zero. Example: sizes 0 and 99 give total 100, and finishing the first file shows 0.01.
        var total  = Math.Max(files.Sum(i => Math.Max(i.Size, 1L)), 1L);
        long done  = 0;
        await NextcloudTunnel.WaitIfNeededAsync();
        foreach (var item in files)
        {
            if (ct.IsCancellationRequested) break;
            var size = Math.Max(item.Size, 1L);
            var leaf = LeafName(item.Name);
            if (leaf == null)
            {
                Log.Write("Galería", "no se pudo preparar " + item.Name);
                done += size;
                progress((double)done / total);
                continue;
            }
            // Each file goes into its own GUID subfolder, so two items with the same leaf name do
            // not overwrite each other and each keeps its original name for the target app.
            var dest = Path.Combine(folder, Guid.NewGuid().ToString().ToUpperInvariant(), leaf);
            int lastPercent = -1;
            try
            {
                await client.DownloadAsync(item.RelPath, dest,
                    (received, _) =>
                    {
                        // received is capped at the size that was counted, so a file that turns
                        // out larger than listed cannot push the overall figure into the next
                        // file's share.
                        double overall = (double)(done + Math.Min(received, size)) / total;
                        // El hilo que baja corre mucho mas rapido que el de la interfaz: solo se publica cuando cambia el porcentaje.
                        var percent = (int)(overall * 100);
                        if (percent == lastPercent) return;
                        lastPercent = percent;
                        UiThread.Post(() => progress(overall));
                    }, ct);
                paths.Add(dest);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { Log.Write("Galería", "no se pudo preparar " + item.Name + ": " + ex.Message); }
            // Failed files also count as done, so progress still reaches 1 at the end.
            done += size;
            progress((double)done / total);
        }
        return paths;
    }

    /// Lanza el menú Compartir de windows con las rutas preparadas. Cada manejador se descuelga en cuanto salta, para no irse quedando
    /// metido cada vez que el usuario comparte.
    public static void ShowShareUI(nint hwnd, IReadOnlyList<string> paths, Action? onTargetChosen = null)
    {
        if (paths.Count == 0) return;
        var manager = DataTransferManagerInterop.GetForWindow(hwnd);
        TypedEventHandler<DataTransferManager, DataRequestedEventArgs>? requested = null;
        TypedEventHandler<DataTransferManager, TargetApplicationChosenEventArgs>? chosen = null;
        requested = async (sender, args) =>
        {
            // Unsubscribed first, because the manager belongs to the window and outlives this
            // call; otherwise every earlier share would answer the next request as well.
            sender.DataRequested -= requested!;
            // The deferral keeps the request open while the files are opened asynchronously;
            // finally completes it even when opening a file fails.
            var deferral = args.Request.GetDeferral();
            try
            {
                var storageItems = new List<IStorageItem>();
                foreach (var path in paths)
                    storageItems.Add(await StorageFile.GetFileFromPathAsync(path));
                args.Request.Data.Properties.Title = paths.Count == 1
                    ? Path.GetFileName(paths[0]) : Loc.F("%lld elementos", paths.Count);
                args.Request.Data.SetStorageItems(storageItems, readOnly: true);
            }
            catch (Exception ex) { args.Request.FailWithDisplayText(ex.Message); }
            finally { deferral.Complete(); }
        };
        chosen = (sender, _) =>
        {
            sender.TargetApplicationChosen -= chosen!;
            if (onTargetChosen != null) UiThread.Post(onTargetChosen);
        };
        manager.DataRequested             += requested!;
        manager.TargetApplicationChosen   += chosen!;
        DataTransferManagerInterop.ShowShareUIForWindow(hwnd);
    }

    /// Copia al portapapeles un enlace público del fichero.
    public static async Task CopyPublicLinkAsync(DavItem item, WebDavClient client)
    {
        await NextcloudTunnel.WaitIfNeededAsync();
        var link = await ShareLinkService.PublicLinkAsync(client, item.RelPath, CancellationToken.None);
        var package = new DataPackage();
        package.SetText(link);
        if (Uri.TryCreate(link, UriKind.Absolute, out var uri)) package.SetWebLink(uri);
        Clipboard.SetContent(package);
        // Flush keeps the link on the clipboard after the app closes; a failure here is ignored
        // because the content has already been set.
        try { Clipboard.Flush(); } catch { }
    }

    /// Borra del servidor los elementos y quita de la fototeca y de los álbumes las fotos de esas rutas. De una carpeta borrada se
    /// quitan también las fotos que había bajo su ruta.
    public static async Task<(List<DavItem> Deleted, int Failed)> DeleteFromServerAsync(
        IReadOnlyList<DavItem> items, WebDavClient client)
    {
        await NextcloudTunnel.WaitIfNeededAsync();
        var deleted = new List<DavItem>();
        int failed = 0;
        foreach (var item in items)
        {
            // Each item is deleted on its own, so one failure does not stop the rest; only items
            // the server confirmed are removed from the local stores.
            try { await client.DeleteAsync(item.RelPath); deleted.Add(item); }
            catch { failed++; }
        }
        // Ordinal comparison, because server paths are case-sensitive.
        var paths = new HashSet<string>(deleted.Select(i => i.RelPath), StringComparer.Ordinal);
        var folders = deleted.Where(i => i.IsFolder).Select(i => i.RelPath).ToList();
        if (folders.Count > 0)
            foreach (var photo in PhotoLibraryStore.Shared.Items)
                if (folders.Any(f => photo.RelPath == f || photo.RelPath.StartsWith(f + "/", StringComparison.Ordinal)))
                    paths.Add(photo.RelPath);
        if (paths.Count > 0)
        {
            PhotoLibraryStore.Shared.Remove(paths);
            AlbumStore.Shared.PathsDeleted(paths);
            DriveIndexService.Shared.Remove(paths);
        }
        return (deleted, failed);
    }

    /// Texto que confirma añadir al álbum: cuántas se han añadido, o que ya estaban todas.
    public static string AddedMessage(int added) => added > 0
        ? Loc.F("%lld añadidas al álbum", added)
        : Loc.T("Ya estaban en el álbum");

    /// Abre Ficheros y enfoca el elemento dentro de su carpeta, y lleva la ventana principal al frente: si el visor está abierto encima no se vería nada.
    public static void RevealInFiles(DavItem item)
    {
        Views.Files.RemoteFileActions.RevealInFiles(item.RelPath);
        // The main window is brought forward after the reveal, so Ficheros is not hidden behind
        // the viewer.
        App.Current.ShowMainWindow();
    }
}
