/*
 * Builds the menus for remote WebDAV items and routes each action (open, preview, share, download,
 * public link, pin, rename, move, copy, duplicate, delete, upload, new folder) to shared helpers
 * such as TransferQueue, RemoteFileActions and FilesDialogs. Both menus are rebuilt from the
 * current selection each time they are shown, and every entry runs an Action closure on click.
 * Uploads expand folders into one job per file. Each finished job invalidates FolderListingCache
 * and reloads only if the user is still viewing the target folder. The _busy field holds the
 * blocking overlay text and stops a second share from starting while one is being prepared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using CaldeTo.Core;
using CaldeTo.Core.Account;
using CaldeTo.Core.Files;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Net;
using CaldeTo.Core.Search;
using CaldeTo.Core.Transfers;
using CaldeTo.Core.WebDav;
using WinRT.Interop;

namespace CaldeTo.Views.Files;

/// <summary>Archivos remotos vía WebDAV (NCPage.swift): búsqueda, vista lista/iconos, ordenar por, acciones del grupo, permisos, menú contextual, estados y drop zone.</summary>
public sealed partial class FilesPage : Page
{
    /// <summary>
    /// A non-null value means the overlay is shown; Share returns early while it is set, and
    /// SetBusy(null) clears it.
    /// </summary>
    private string _busy;                 // overlay bloqueante: "Eliminando…", "Preparando para compartir…"
    private DispatcherQueueTimer _toastTimer;
    private const double RowHeight = 24;      // VirtualListView.rowHeight (ver Swift)
    private const double ListTopInset = 4;   // inset del contenido visible
    private bool _updatingRows;              // guarda anti-reentrada (ObservableCollection + UpdateLayout)
    private bool _syncingSelection;

    // Estado del root (Browser.swift)
    private string _iconsAnchor;
    private string _loadedPath;       // carpeta de la última carga (detecta "se borró la carpeta")
    private string _loadError;        // "Forbidden" (403) | "NotFound" (404) | null
    private FilesViewMode _viewMode;
    private System.Threading.CancellationTokenSource _loadCts;
    private bool _viewerOpenedHere; // visor abierto desde aquí → Atrás vuelve a la lista

    /// <summary>
    /// BuildContextMenu returns this menu when nothing is selected, so right-clicking empty space
    /// only offers folder-level actions.
    /// </summary>
    private MenuFlyout BuildBackgroundMenu() => new()
    {
        Items =
        {
            Item("Nueva carpeta…", "\uE8F4", ShowNewFolderDialog),
            Item("Subir archivos…", "\uE898", PickUploadAsync),
            new MenuFlyoutSeparator(),
            Item("Actualizar", "\uE72C", Reload),
        },
    };

    /// <summary>
    /// Entries for one item (open, PDF edit, public link, pin, rename) appear only when exactly one
    /// item is selected. Share and download count only non-folder items. With several folders
    /// selected, the first section is empty and the menu opens with a separator.
    /// </summary>
    private MenuFlyout BuildContextMenu(List<DavItem> selected)
    {
        if (selected.Count == 0) return BuildBackgroundMenu();
        var menu = new MenuFlyout();
        // Folders are left out of share and download: selecting two folders and one file gives
        // files.Count == 1, so the label is the singular "Descargar".
        var files = selected.Where(i => !i.IsFolder).ToList();
        var single = selected.Count == 1 ? selected[0] : null;

        if (single is not null)
        {
            // Abrir / vista previa
            menu.Items.Add(single.IsFolder
                ? Item("Abrir", "\uE8E5", () => Open(single))
                : Item("Vista previa", "\uE890", () => Open(single)));
            if (!single.IsFolder && FileKind.IsPdf(single))
                menu.Items.Add(Item("Editar PDF…", "\uE70F", () => EditPdf(single)));
            menu.Items.Add(new MenuFlyoutSeparator());
        }

        // Compartir + descargar (aplican a los archivos o al elemento suelto)
        if (files.Count > 0)
        {
            menu.Items.Add(Item("Compartir…", "\uE72D", () => Share(files)));
            // ItemText is used instead of Item because the plural label needs the count formatted
            // into already-localized text.
            menu.Items.Add(ItemText(files.Count == 1 ? Loc.T("Descargar") : Loc.F("Descargar %lld elementos", files.Count),
                "\uE896", () => Download(files)));
        }

        // Enlace público (por elemento)
        if (single is not null)
        {
            menu.Items.Add(Item("Copiar enlace público", "\uE71B", () => CopyLink(single)));
            // The pin state is read when the menu is built, so the label and glyph reflect the
            // state at open time and Toggle flips it.
            var pinned = PinStore.Shared.IsPinned(single.RelPath);
            menu.Items.Add(Item(pinned ? "Quitar de Inicio" : "Fijar en Inicio",
                pinned ? "\uE77A" : "\uE718",
                () => PinStore.Shared.Toggle(single.RelPath, single.IsFolder)));
        }

        menu.Items.Add(new MenuFlyoutSeparator());

        // Gestionar
        if (single is not null)
        {
            var item = Item("Renombrar…", "\uE8AC", () => ShowRenameDialog(single));
            // Sync-protected items still show Rename but disabled.
            item.IsEnabled = !IsSyncProtected(single);
            menu.Items.Add(item);
        }
        var move = Item("Mover a…", "\uE8DE", () => PickDestination(FileTransferAction.Move, selected));
        // Move is disabled if any selected item is protected, while Copy and Duplicate stay
        // enabled because they leave the sources in place.
        move.IsEnabled = !selected.Any(IsSyncProtected);
        menu.Items.Add(move);
        menu.Items.Add(Item("Copiar a…", "\uE8C8", () => PickDestination(FileTransferAction.Copy, selected)));
        // Duplicate is a copy whose destination is the folder currently shown.
        menu.Items.Add(Item("Duplicar", "\uF413", () => PerformTransfer(FileTransferAction.Copy, selected, CurrentRel)));

        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Destructive(Item("Eliminar", "\uE74D", () => RequestDelete(selected))));
        return menu;
    }

    /// <summary>
    /// Rebuilt on every opening. Unlike the context menu, all entries are always listed and
    /// disabled when they don't apply to the selection.
    /// </summary>
    private void OnActionsMenuOpening(object sender, object e)
    {
        ActionsMenu.Items.Clear();
        var selected = SelectedItems;
        var files = selected.Where(i => !i.IsFolder).ToList();
        void Add(MenuFlyoutItem item, bool enabled = true) { item.IsEnabled = enabled; ActionsMenu.Items.Add(item); }

        Add(Item("Compartir…", "\uE72D", () => Share(files)), files.Count > 0);
        Add(Item("Descargar", "\uE896", () => Download(files)), files.Count > 0);
        // The entry is enabled only when exactly one item is selected, so selected[0] exists when
        // it is clicked; Rename below follows the same rule.
        Add(Item("Copiar enlace público", "\uE71B", () => CopyLink(selected[0])), selected.Count == 1);
        ActionsMenu.Items.Add(new MenuFlyoutSeparator());

        Add(Item("Renombrar…", "\uE8AC", () => ShowRenameDialog(selected[0])), selected.Count == 1 && !selected.Any(IsSyncProtected));
        Add(Item("Mover a…", "\uE8DE", () => PickDestination(FileTransferAction.Move, selected)), selected.Count > 0 && !selected.Any(IsSyncProtected));
        Add(Item("Copiar a…", "\uE8C8", () => PickDestination(FileTransferAction.Copy, selected)), selected.Count > 0);
        Add(Item("Duplicar", "\uF413", () => PerformTransfer(FileTransferAction.Copy, selected, CurrentRel)), selected.Count > 0);

        ActionsMenu.Items.Add(new MenuFlyoutSeparator());
        Add(Destructive(Item("Eliminar", "\uE74D", () => RequestDelete(selected))), selected.Count > 0);
    }

    // ---------- Acciones ----------

    private static MenuFlyoutItem Item(string key, string glyph, Action action)
        => ItemText(Loc.T(key), glyph, action);

    /// <summary>
    /// Item localizes a key first, while this takes final text; the click handler ignores sender
    /// and args and runs the action.
    /// </summary>
    private static MenuFlyoutItem ItemText(string text, string glyph, Action action)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
        item.Click += (_, _) => action();
        return item;
    }

    private static MenuFlyoutItem Destructive(MenuFlyoutItem item)   // AppColors.destructive (rojo de sistema)
    {
        // Reads the theme's critical brush and copies it to the icon so the glyph matches the red
        // text.
        item.Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SystemFillColorCriticalBrush"];
        if (item.Icon is FontIcon f) f.Foreground = item.Foreground;
        return item;
    }

    /// <summary>Abrir: carpeta → navega dentro; multimedia → visor; PDF → editor de anotaciones;
    /// resto → vista previa local con el handler del sistema (onQuickLook).</summary>
    private void Open(DavItem item)
    {
        if (item.IsFolder)
        {
            Navigate(RemotePath.Segments(item.RelPath).ToList());
        }
        else if (item.IsMedia)
        {
            // The viewer gets only the media files of the current rows, in display order. If the
            // clicked item isn't found, FindIndex gives -1 and Math.Max starts at 0.
            var items = _rows.Select(r => r.Item).Where(i => !i.IsFolder && i.IsMedia).ToList();
            _viewerOpenedHere = true;   // Atrás en el visor vuelve a la lista
            Viewer.MediaViewer.Open(items, Math.Max(0, items.FindIndex(i => i.RelPath == item.RelPath)));
        }
        else if (FileKind.IsPdf(item))
        {
            EditPdf(item);
        }
        else
        {
            QuickLook(item);
        }
    }

    private void QuickLook(DavItem item)
    {
        if (Client is not { } client) return;
        // The file is first downloaded to a temp path derived from its remote path, and the system
        // preview opens only from the completion callback.
        var dest = FilesFormat.LocalPath(FilesTemp.Preview, item.RelPath);
        TransferQueue.Shared.EnqueueDownload(client, item, dest,
            localPath => Common.QuickPreview.Show(localPath));
    }
    /// <summary>Abre el primer elemento de la selección.</summary>
    private bool OpenSelection()
    {
        // Returning false tells the caller that nothing was selected and nothing opened.
        if (SelectedItems.FirstOrDefault() is not { } item) return false;
        Open(item);
        return true;
    }
    /// <summary>Un único archivo seleccionado: multimedia se abre; el resto, vista rápida. Las carpetas no.</summary>
    private bool QuickLookSelection()
    {
        var sel = SelectedItems;
        // Folders and multiple selections return false; one media file opens in the viewer, and
        // any other file gets the quick preview.
        if (sel.Count != 1 || sel[0].IsFolder) return false;
        if (sel[0].IsMedia) Open(sel[0]); else QuickLook(sel[0]);
        return true;
    }

    private void Download(List<DavItem> files)
    {
        if (Client is not { } client || files.Count == 0) return;
        // The "downloading" toast shows at once, and the completion toast reports the ok and
        // failed counts later.
        RemoteFileActions.DownloadToDownloads(files, client,
            (ok, failed) => ShowToast(RemoteFileActions.DownloadedMessage(files, ok, failed)));
        ShowToast(Loc.T("Descargando en Descargas…"));
    }

    private async void Share(List<DavItem> files)
    {
        if (Client is not { } client || files.Count == 0 || _busy is not null) return;
        SetBusy(Loc.T("Preparando para compartir…"));
        // The overlay is cleared before the result is checked, and an empty URL list counts as
        // failure.
        var urls = await RemoteFileActions.PrepareForSharingAsync(files, client);
        SetBusy(null);
        if (urls.Count == 0)
        {
            await FilesDialogs.ShowErrorAsync(XamlRoot, Loc.T("No se pudo preparar el archivo"));
            return;
        }
        // The share sheet is tied to the main window's handle; without a window nothing is shown.
        if (App.Current.MainWindow is { } win) RemoteFileActions.ShowShareSheet(win.Hwnd, urls);
    }

    private async void CopyLink(DavItem item)
    {
        if (Client is not { } client) return;
        try
        {
            await RemoteFileActions.CopyPublicLinkAsync(item, client);
            ShowToast(Loc.T("Enlace copiado al portapapeles"));
        }
        catch (Exception e)
        {
            await FilesDialogs.ShowErrorAsync(XamlRoot, Loc.F("No se pudo crear el enlace: %@", TransportErrors.Describe(e)));
        }
    }

    /// <summary>Sube archivos/carpetas a `folder` (Subida → TransferQueue); recarga la
    /// carpeta visible al terminar.</summary>
    private void Upload(IReadOnlyList<string> paths, string folder)
    {
        if (Client is not { } client) return;
        // Paths that FileDragExport.IsOwnExport recognizes are dropped before folders are
        // expanded.
        var jobs = UploadJobs(paths.Where(p => !FileDragExport.IsOwnExport(p)), folder);
        if (jobs.Count == 0) return;
        foreach (var (path, remoteFolder) in jobs)
        {
            // Each job invalidates both its own remote folder and the target folder, because
            // nested files land in subfolders of the target.
            TransferQueue.Shared.EnqueueUpload(client, path, remoteFolder, null, () =>
            {
                FolderListingCache.Invalidate(remoteFolder);
                FolderListingCache.Invalidate(folder);
                if (folder == CurrentRel) Reload();
                if (RemotePath.IsInside(remoteFolder, "Photos")) RemoteFileActions.RefreshPhotoLibrary(client);
            });
        }
        // Item1 is the local path; a single job shows its file name, several show a count.
        ShowToast(jobs.Count == 1 ? Loc.F("Subiendo %@…", System.IO.Path.GetFileName(jobs[0].Item1))
                                  : Loc.F("Subiendo %lld archivos…", jobs.Count));
    }

    /// <summary>Una subida por archivo: las carpetas conservan su estructura y cada archivo
    /// se sube a la carpeta remota de su padre. Se omiten ocultos, de sistema y enlaces.</summary>
    public static List<(string, string)> UploadJobs(IEnumerable<string> paths, string folder)
    {
        var jobs = new List<(string, string)>();

        void Walk(DirectoryInfo dir, string remote)
        {
            List<FileSystemInfo> entries;
            // A folder that can't be listed is skipped silently, and jobs already collected are
            // kept.
            try { entries = dir.EnumerateFileSystemInfos().ToList(); } catch { return; }
            foreach (var entry in entries)
            {
                if (IsHidden(entry)) continue;                       // ocultos/sistema: fuera
                if (entry is DirectoryInfo d)
                {
                    // Junctions and symlinked folders are not descended into; files are not
                    // checked for reparse points.
                    if (d.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;   // symlink/junction: fuera
                    Walk(d, DavPath.Join(remote, DavPath.Normalize(d.Name)));
                }
                else jobs.Add((entry.FullName, remote));
            }
        }

        foreach (var p in paths)
        {
            // Top-level paths are not filtered by IsHidden, and paths that are neither a folder
            // nor a file are ignored.
            if (!Directory.Exists(p))
            {
                if (File.Exists(p)) jobs.Add((p, folder));
                continue;
            }
            var dir = new DirectoryInfo(p);
            var relFolder = DavPath.Join(folder, DavPath.Normalize(dir.Name));
            Walk(dir, relFolder);
        }
        return jobs;
    }

    /// <summary>
    /// A leading dot counts as hidden even without the Hidden attribute.
    /// </summary>
    private static bool IsHidden(FileSystemInfo entry)
        => entry.Name.StartsWith('.') || entry.Attributes.HasFlag(FileAttributes.Hidden)
            || entry.Attributes.HasFlag(FileAttributes.System);

    /// <summary>Sube `path` a `folder` con el nombre elegido.</summary>
    private void UploadRenamed(string path, string finalName, string folder)
    {
        if (Client is not { } client) return;
        // The uploaded name is normalized, while the toast shows finalName as typed.
        TransferQueue.Shared.EnqueueUpload(client, path, folder, DavPath.Normalize(finalName), () =>
        {
            FolderListingCache.Invalidate(folder);
            if (folder == CurrentRel) Reload();
            if (RemotePath.IsInside(folder, "Photos")) RemoteFileActions.RefreshPhotoLibrary(client);
        });
        ShowToast(Loc.F("Subiendo %@…", finalName));
    }

    // ---------- Nueva carpeta (Browser.swift) ----------

    private async void ShowNewFolderDialog()
    {
        // The folder is captured before the dialog awaits, so the new folder goes where the user
        // was when the dialog opened.
        string folder = CurrentRel;
        var name = await FilesDialogs.AskNameAsync(XamlRoot, Loc.F("Nueva carpeta en /%@", folder),
            Loc.T("Nombre"), "", 260, Loc.T("Crear"));
        if (name is null) return;
        // Cancelling, or a name that is invalid after trimming and normalizing, returns without
        // any message.
        var finalName = DavPath.Normalize(name.Trim());
        if (!FilesDialogs.IsValidName(finalName) || Client is not { } client) return;
        var rel = DavPath.Join(folder, finalName);
        // Waits for the tunnel, runs MKCOL on the thread pool, invalidates the parent listing and
        // reloads. The new folder is selected only if the user is still in that folder; any
        // failure is shown as an error dialog.
        try { await NextcloudTunnel.WaitIfNeededAsync(); await System.Threading.Tasks.Task.Run(() => client.MkcolAsync(rel)); FolderListingCache.Invalidate(folder); await LoadAsync(); if (folder == CurrentRel) SetSelection([rel]); }
        catch (Exception e) { await FilesDialogs.ShowErrorAsync(XamlRoot, TransportErrors.Describe(e)); }
    }
}
