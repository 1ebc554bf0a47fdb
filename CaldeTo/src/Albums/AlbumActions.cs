/*
 * Gathers the actions shared by the photo views: it downloads items into the system download
 * folder, copies a public share link to the clipboard, deletes items from the server and updates
 * the local stores, and shows confirmation and naming dialogs. Each download goes on the shared
 * TransferQueue, and the code watches that transfer's State until it ends. At that point the
 * reserved file name is released and a shared countdown decides the single summary toast. Every
 * dialog goes through ShowDialogAsync, which lets only one dialog open at a time. AlbumNameSheet
 * uses the same gate to ask for an album name, which CreateAsync and RenameAsync then pass to
 * AlbumStore.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Account;
using CaldeTo.Core.Albums;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Transfers;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Albums;

/// <summary>
/// Operaciones comunes a las vistas de fotos: descargar a Descargas, enlace público,
/// borrar del servidor y los diálogos de confirmación.
/// </summary>
internal static class AlbumActions
{
    /// <summary>Descarga los elementos que no sean carpeta a la carpeta Descargas del sistema.</summary>
    public static void Download(IReadOnlyList<DavItem> items, Action<string> toast)
    {
        // Without a session client nothing happens, and no toast is shown.
        var client = AccountSession.Shared?.Client;
        if (client == null) return;
        // Folders are dropped; if the selection held only folders, the method returns before the
        // first toast.
        var files = items.Where(i => !i.IsFolder).ToList();
        if (files.Count == 0) return;

        string folder = DownloadsFolder();
        toast(Loc.T("Descargando en Descargas…"));

        // pending counts down once per finished transfer, and only the last one shows the summary;
        // for example, 3 files with 2 Done and 1 Failed give "2 descargados, 1 con error".
        int ok = 0, failed = 0, pending = files.Count;
        string? lastName = null;

        void done(bool success, string name)
        {
            if (success) { ok++; lastName = name; } else failed++;
            // Every transfer except the last returns here without a toast.
            if (--pending > 0) return;

            // Any failure shows both counts; otherwise exactly one success shows its file name,
            // and more show only the count.
            if (failed > 0) toast(Loc.F("%lld descargados, %lld con error", ok, failed));
            else if (ok == 1) toast(Loc.F("Descargado en Descargas: %@", lastName ?? ""));
            else toast(Loc.F("%lld descargados en Descargas", ok));
        }

        foreach (var item in files)
        {
            // The name is reserved before enqueuing, so two selected files with the same name get
            // different destinations.
            string destination = ReserveName(folder, item.Name);
            // settled stops a transfer from being counted twice if State changes are raised again
            // after it ended.
            bool settled = false;
            Transfer? transfer = null;
            transfer = TransferQueue.Shared.EnqueueDownload(
                client, item, destination,
                // Deja el fichero con la fecha de modificación del servidor, si la hay.
                path =>
                {
                    // Any exception from setting the timestamp is swallowed inside the callback.
                    try { if (item.Modified is { } stamp) File.SetLastWriteTime(path, stamp.LocalDateTime); }
                    catch { }
                });
            // Declared before it is assigned so the handler can unsubscribe itself.
            PropertyChangedEventHandler? onChanged = null;
            onChanged = (_, e) =>
            {
                if (e.PropertyName != nameof(Transfer.State) || settled) return;
                // Only Done, Failed and Cancelled end a transfer; Cancelled is counted as a
                // failure through done(false).
                if (transfer.State is not (TransferState.Done or TransferState.Failed or TransferState.Cancelled)) return;
                settled = true;
                transfer.PropertyChanged -= onChanged;
                // The name leaves Reserved once the transfer has ended.
                lock (Reserved) Reserved.Remove(destination);
                // The reported name is the reserved one, which can differ from the server name,
                // e.g. "foto 2.jpg".
                done(transfer.State == TransferState.Done, Path.GetFileName(destination));
            };
            transfer.PropertyChanged += onChanged;
        }
    }

    /// <summary>Nombres reservados en esta sesión para que dos descargas a la vez no elijan el mismo.</summary>
    static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Tries the original name first, then "base 2.ext", "base 3.ext" and so on; if "foto.jpg"
    /// exists, the result is "foto 2.jpg". The lock makes the check and the add one step for
    /// concurrent callers.
    /// </summary>
    static string ReserveName(string folder, string name)
    {
        string baseName = Path.GetFileNameWithoutExtension(name);
        string extension = Path.GetExtension(name);
        lock (Reserved)
        {
            for (int n = 1; ; n++)
            {
                string candidate = Path.Combine(folder, n == 1 ? name : $"{baseName} {n}{extension}");
                // A candidate is skipped if a file or folder already has that path, or if another
                // download in this session reserved it.
                if (File.Exists(candidate) || Directory.Exists(candidate) || Reserved.Contains(candidate)) continue;
                Reserved.Add(candidate);
                return candidate;
            }
        }
    }

    /// <summary>La carpeta Descargas del sistema.</summary>
    public static string DownloadsFolder()
    {
        try
        {
            // A return value of 0 means success; flags 0 and a null token ask for the current
            // user's folder.
            if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out var pointer) == 0)
            {
                string? path = Marshal.PtrToStringUni(pointer);
                // The shell allocates the string buffer, so it is freed with CoTaskMemFree after
                // being copied into a managed string.
                Marshal.FreeCoTaskMem(pointer);
                if (!string.IsNullOrEmpty(path)) return path;
            }
        }
        catch { }
        // If the call throws, fails or returns an empty path, the result is UserProfile plus
        // "Downloads".
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    [DllImport("shell32.dll")]
    static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

    /// <summary>Crea un enlace público del fichero y lo copia al portapapeles.</summary>
    public static async void CopyPublicLink(DavItem item, Action<string> toast)
    {
        var client = AccountSession.Shared?.Client;
        if (client == null) return;
        try
        {
            // Waits for the tunnel before the share request goes over the network.
            await NextcloudTunnel.WaitIfNeededAsync();
            string link = await CaldeTo.Core.Sharing.ShareLinkService.PublicLinkAsync(client, item.RelPath);
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(link);
            // The link is always set as text, and also as a web link when it parses as an absolute
            // URI.
            if (Uri.TryCreate(link, UriKind.Absolute, out var uri)) package.SetWebLink(uri);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            // Flush keeps the content on the clipboard after the app exits.
            Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
            toast(Loc.T("Enlace copiado al portapapeles"));
        }
        catch (Exception ex) { toast(Loc.F("No se pudo crear el enlace: %@", CaldeTo.Core.Net.TransportErrors.Describe(ex))); }
    }

    /// <summary>
    /// Borra los elementos del servidor y los quita de la fototeca y de los álbumes.
    /// Devuelve cuántos se borraron y cuántos fallaron.
    /// </summary>
    public static async Task<(int ok, int failed)> DeleteFromServerAsync(IReadOnlyList<DavItem> items)
    {
        var client = AccountSession.Shared?.Client;
        // Without a client every item counts as failed, and no store is touched.
        if (client == null) return (0, items.Count);
        await NextcloudTunnel.WaitIfNeededAsync();
        int ok = 0, failed = 0;
        // gone collects only paths that were deleted successfully.
        var gone = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            try
            {
                // Deletions run one at a time, and one failure does not stop the rest.
                await client.DeleteAsync(item.RelPath);
                gone.Add(item.RelPath);
                ok++;
            }
            catch (Exception ex)
            {
                CaldeTo.Core.Infrastructure.Log.Write("Albums", "no se pudo borrar " + item.RelPath + ": " + ex.Message);
                failed++;
            }
        }
        // The three stores are updated once, after the loop, with the deleted paths only; items
        // that failed stay listed.
        CaldeTo.Core.Photos.PhotoLibraryStore.Shared.Remove(gone);
        CaldeTo.Core.Albums.AlbumStore.Shared.PathsDeleted(gone);
        CaldeTo.Core.Search.DriveIndexService.Shared.Remove(gone);
        return (ok, failed);
    }

    public static async Task<bool> ConfirmDeleteFromServerAsync(XamlRoot root, IReadOnlyList<DavItem> items)
    {
        // An empty selection returns false without showing a dialog.
        if (items.Count == 0) return false;
        string title = items.Count == 1
            ? Loc.F("¿Eliminar \"%@\" del servidor?", items[0].Name)
            : Loc.F("¿Eliminar %lld elementos del servidor?", items.Count);
        return await ConfirmAsync(root, title,
            Loc.T("Se borrará del servidor, de tus álbumes y de favoritos."),
            Loc.T("Eliminar del servidor"));
    }

    /// <summary>
    /// The album dialog has no body text.
    /// </summary>
    public static Task<bool> ConfirmDeleteAlbumAsync(XamlRoot root, string name) =>
        ConfirmAsync(root, Loc.F("¿Eliminar el álbum \"%@\"? Las fotos no se borran del servidor.", name), null, Loc.T("Eliminar álbum"));

    public static async Task<bool> ConfirmAsync(XamlRoot root, string title, string? message, string destructive)
    {
        // DefaultButton is Close, so pressing Enter cancels rather than deletes.
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, FontSize = 17, FontWeight = FontWeights.SemiBold },
            Content = message == null ? null : new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = destructive,
            CloseButtonText = Loc.T("Cancelar"),
            DefaultButton = ContentDialogButton.Close,
            PrimaryButtonStyle = DestructiveButtonStyle(),
            RequestedTheme = (root.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
        };
        // Only the primary button gives true; closing the dialog, or a show that failed and
        // returned None, gives false.
        return await ShowDialogAsync(dialog) == ContentDialogResult.Primary;
    }

    static Style? _destructive;
    public static Style DestructiveButtonStyle()
    {
        // The style is built on the first call and reused after that.
        if (_destructive != null) return _destructive;
        var style = new Style(typeof(Microsoft.UI.Xaml.Controls.Button));
        // It inherits AccentButtonStyle when the app resources define it; otherwise only the two
        // setters apply.
        if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out var value) && value is Style accentStyle)
            style.BasedOn = accentStyle;
        style.Setters.Add(new Setter(Microsoft.UI.Xaml.Controls.Control.BackgroundProperty, AlbumsPalette.Resource("SystemFillColorCriticalBrush")));
        style.Setters.Add(new Setter(Microsoft.UI.Xaml.Controls.Control.ForegroundProperty, new SolidColorBrush(Colors.White)));
        return _destructive = style;
    }

    // Un único diálogo a la vez: WinUI 3 no permite mostrar un segundo ContentDialog
    // mientras el primero sigue abierto.
    static readonly SemaphoreSlim DialogGate = new(1, 1);

    /// <summary>Muestra el diálogo esperando a que no haya otro abierto.</summary>
    public static async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        // Waits until any earlier dialog has closed; the finally block releases the gate even if
        // showing fails.
        await DialogGate.WaitAsync();
        try { return await dialog.ShowAsync(); }
        catch (Exception ex)
        {
            CaldeTo.Core.Infrastructure.Log.Write("Albums", "diálogo: " + ex.Message);
            // Exceptions are logged and reported as None, so callers treat them as a cancel.
            return ContentDialogResult.None;
        }
        finally { DialogGate.Release(); }
    }
}

/// <summary>
/// Hoja para poner nombre o renombrar un álbum.
/// </summary>
internal static class AlbumNameSheet
{
    /// <summary>
    /// Hoja con una caja de texto. Devuelve el nombre sin espacios a los lados, o null si se
    /// cancela o queda vacío.
    /// </summary>
    public static async Task<string?> ShowAsync(XamlRoot root, string title, string initialName, string actionTitle, string? note = null)
    {
        // The text box starts with initialName, and its trimmed text is the result.
        var box = new TextBox
        {
            Text = initialName,
            PlaceholderText = Loc.T("Nombre del álbum"),
            Width = 300,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var content = new StackPanel { Spacing = 14 };
        content.Children.Add(box);
        if (note != null) content.Children.Add(Ui.Text(note, 12, null, Ui.Secondary));

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold },
            Content = content,
            PrimaryButtonText = actionTitle,
            CloseButtonText = Loc.T("Cancelar"),
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = initialName.Trim().Length > 0,
            RequestedTheme = (root.Content as FrameworkElement)?.ActualTheme ?? ElementTheme.Default,
        };
        box.TextChanged += (_, _) => { dialog.IsPrimaryButtonEnabled = box.Text.Trim().Length > 0; };
        box.KeyDown += (_, e) =>
        {
            // Enter on blank text is ignored and the dialog stays open.
            if (e.Key != Windows.System.VirtualKey.Enter || box.Text.Trim().Length == 0) return;
            // Equivale a pulsar el primario: el código lee Tag como botón pulsado.
            e.Handled = true;
            // Hide makes ShowAsync return None, so Tag marks the dialog as accepted; the check
            // below reads it.
            dialog.Tag = "ok";
            dialog.Hide();
        };
        // Once loaded, the box takes focus and selects all its text, so typing replaces the
        // initial name.
        box.Loaded += (_, _) => { box.Focus(FocusState.Programmatic); box.SelectAll(); };

        // The name counts as accepted if the primary button was pressed or Enter set Tag to "ok".
        if (await AlbumActions.ShowDialogAsync(dialog) != ContentDialogResult.Primary && dialog.Tag as string != "ok") return null;
        string name = box.Text.Trim();
        // Whitespace alone gives null.
        return name.Length == 0 ? null : name;
    }

    public static async Task<(UserAlbum Album, int Added)?> CreateAsync(XamlRoot root, IReadOnlyList<string> paths)
    {
        string? name = await ShowAsync(root, Loc.T("Crear álbum"), "", Loc.T("Crear"));
        if (name == null) return null;
        // Added is read from album.Members.Count, not from paths.Count.
        var album = CaldeTo.Core.Albums.AlbumStore.Shared.CreateAlbum(name, paths);
        return (album, album.Members.Count);
    }

    public static async Task RenameAsync(XamlRoot root, CaldeTo.Core.Albums.UserAlbum album)
    {
        string? name = await ShowAsync(root, Loc.T("Renombrar"), album.Name, Loc.T("Guardar"));
        // A cancel or blank name leaves the album unchanged.
        if (name != null) CaldeTo.Core.Albums.AlbumStore.Shared.RenameAlbum(album.Id, name);
    }
}
