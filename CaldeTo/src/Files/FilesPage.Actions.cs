using CommunityToolkit.Mvvm.Messaging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Transfers;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Albums;
using CaldeTo.Views.Pdf;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace CaldeTo.Views.Files;

/// <summary>Mutations: rename, delete, moving/copying selections and PDF editing; plus busy/toast feedback,
/// drag &amp; drop, keyboard shortcuts and the column header. (ES: mutaciones del explorador.)</summary>
public sealed partial class FilesPage
{
    private async void ShowRenameDialog(DavItem target)
    {
        if (IsSyncProtected(target)) return;
        var name = await FilesDialogs.AskNameAsync(XamlRoot, Loc.F("Renombrar \"%@\"", target.Name),
                                                   Loc.T("Nuevo nombre"), target.Name, 280, Loc.T("Guardar"));
        if (name is null) return;
        var newName = DavPath.Normalize(name.Trim());
        // Empty or invalid names, an unchanged name, or no connected client end the rename
        // silently without a server call.
        if (!FilesDialogs.IsValidName(newName) || newName == target.Name || Client is not { } client) return;

        var parent = DavPath.ParentOf(target.RelPath);
        var destination = DavPath.Join(parent, newName);

        try
        {
            await Task.Run(() => client.MoveCheckedAsync(target.RelPath, destination));
            RemoteFileActions.RemapAlbumPaths(target.RelPath, destination);
            // A pin is keyed by path, so it is toggled off at the old path and on at the new one;
            // toggling the new path alone would leave a stale pin behind.
            if (CaldeTo.Core.Search.PinStore.Shared.IsPinned(target.RelPath)) // pin follows the rename
            {
                CaldeTo.Core.Search.PinStore.Shared.Toggle(target.RelPath, target.IsFolder);
                CaldeTo.Core.Search.PinStore.Shared.Toggle(destination, target.IsFolder);
            }
            Invalidate([parent], [target.RelPath]);
            // Selection is set after the reload so the renamed entry exists in the list; it is
            // only selected when the user is still in the folder that held it.
            await LoadAsync();                                            // reload first to select the renamed entry
            if (parent == CurrentRel) SetSelection([destination]);
        }
        catch (Exception ex)
        {
            await FilesDialogs.ShowErrorAsync(XamlRoot, Core.Net.TransportErrors.Describe(ex));
        }
    }

    /// <summary>Ask first, then delete.</summary>
    private async void RequestDelete(List<DavItem> items)
    {
        if (items.Count == 0) return;
        var message = items.Count == 1
            ? Loc.F("¿Eliminar \"%@\" del servidor?", items[0].Name)
            : Loc.F("¿Eliminar %lld elementos del servidor?", items.Count);

        if (await FilesDialogs.ConfirmDestructiveAsync(XamlRoot, message, Loc.T("Eliminar")))
            PerformDelete(items);
    }

    private async void PerformDelete(List<DavItem> doomed)
    {
        if (Client is not { } client) return;
        SetBusy(Loc.T("Eliminando…"));
        var (deletedItems, failed) = await RemoteFileActions.DeleteFromServerAsync(doomed, client);
        SetBusy(null);

        foreach (var deleted in deletedItems)
        {
            _selection.Remove(deleted.RelPath);
            if (CaldeTo.Core.Search.PinStore.Shared.IsPinned(deleted.RelPath)) // nothing left to reveal
                CaldeTo.Core.Search.PinStore.Shared.Toggle(deleted.RelPath, deleted.IsFolder);
        }
        // Only deleted folders are invalidated as subtrees; the current folder is always
        // invalidated so the reload drops the removed rows.
        Invalidate([CurrentRel], deletedItems.Where(i => i.IsFolder).Select(i => i.RelPath));
        await LoadAsync();
        // A partial failure still reloads and clears what was deleted; the toast then reports only
        // the count that failed.
        ShowToast(failed == 0 ? Loc.T("Eliminado") : Loc.F("%lld elementos no se pudieron eliminar", failed));
    }

    private async void PickDestination(FileTransferAction action, List<DavItem> items)
    {
        if (items.Count == 0) return;
        var request = new DestinationRequest(action, items);
        var folder = await DestinationPicker.PickAsync(XamlRoot, request, CurrentRel);
        if (folder is not null)
            PerformTransfer(action, items, folder);
    }

    /// <summary>Move or copy; on an item-by-item basis so one conflict doesn't cancel the rest.</summary>
    private async void PerformTransfer(FileTransferAction action, List<DavItem> items, string folder)
    {
        if (Client is not { } client || items.Count == 0) return;

        SetBusy(FileTransferActionText.BusyText(action));
        var failures = new List<string>();
        var done = 0;

        foreach (var item in items)
        {
            try
            {
                // A folder can't be moved or copied into itself or a descendant; throwing here
                // lands in the per-item catch, so only this item is reported and the loop goes on.
                if (item.IsFolder && RemotePath.IsInside(folder, item.RelPath))
                    throw new CaldeTo.Core.WebDav.AlsalixMessageException(Loc.F(action == FileTransferAction.Move
                        ? "No se puede mover «%@» dentro de sí misma"
                        : "No se puede copiar «%@» dentro de sí misma", item.Name));

                if (action == FileTransferAction.Move)
                {
                    // Moving into the current parent is skipped before the server call and is not
                    // counted in done, so a drop in place shows no toast.
                    if (item.ParentPath == folder) continue;                    // dropping where it already is
                    var destination = DavPath.Join(folder, item.Name);
                    await Task.Run(() => client.MoveCheckedAsync(item.RelPath, destination));
                    RemoteFileActions.RemapAlbumPaths(item.RelPath, destination);
                    if (CaldeTo.Core.Search.PinStore.Shared.IsPinned(item.RelPath)) // follows what's moved
                    {
                        CaldeTo.Core.Search.PinStore.Shared.Toggle(item.RelPath, item.IsFolder);
                        CaldeTo.Core.Search.PinStore.Shared.Toggle(destination, item.IsFolder);
                    }
                }
                else if (action == FileTransferAction.Copy)
                {
                    await CopyAvoidingConflictsAsync(item, folder, client);
                }
                else
                    continue;

                done++;
            }
            catch (Exception ex)
            {
                failures.Add($"{item.Name}: {Core.Net.TransportErrors.Describe(ex)}");
            }
        }

        SetBusy(null);
        // Every source parent plus the destination is invalidated, and the moved or copied paths
        // too, so cached listings of moved folders are dropped.
        var affected = items.Select(i => i.ParentPath).Distinct().ToList();
        Invalidate(affected.Append(folder), items.Select(i => i.RelPath));
        await LoadAsync();

        // Errors win over the toast: if any item failed, only the joined list of failures is
        // shown, even when others succeeded.
        if (failures.Count > 0)
            await FilesDialogs.ShowErrorAsync(XamlRoot, string.Join("\n", failures));
        else if (done > 0)
            ShowToast(Loc.F(action == FileTransferAction.Move ? "Movido a /%@" : "Copiado a /%@", folder));
    }

    /// <summary>Copy under the original name, then under numbered copy names, until it doesn't clash.</summary>
    private static async Task CopyAvoidingConflictsAsync(DavItem item, string folder, WebDavClient client)
    {
        // When the target folder is the item's own parent, attempt 0 (the original name) is
        // skipped, since copying onto itself would always clash; numbered names start at 1. Any
        // AlsalixMessageException counts as a clash, and after attempt 30 the copy gives up with a
        // "already exists" message.
        var first = item.ParentPath == DavPath.Trim(folder) ? 1 : 0;
        for (var attempt = first; attempt <= 30; attempt++)
        {
            var name = attempt == 0 ? item.Name : RemotePath.CopyName(item.Name, attempt);
            try
            {
                await Task.Run(() => client.CopyAsync(item.RelPath, DavPath.Join(folder, name)));
                return;
            }
            catch (CaldeTo.Core.WebDav.AlsalixMessageException) { /* already exists → next attempt */ }
        }
        throw new CaldeTo.Core.WebDav.AlsalixMessageException(Loc.F("Ya existe «%@» en la carpeta de destino", item.Name));
    }

    private void EditPdf(DavItem item)
    {
        if (Client is not { } client) return;
        // Download → editor → re-upload on save.
        var tmp = FilesFormat.LocalPath(FilesTemp.PdfEdit, item.RelPath);
        // The editor opens only after the download completes, and the upload back to the same
        // parent and name runs only when the editor reports a save.
        TransferQueue.Shared.EnqueueDownload(client, item, tmp, local =>
        {
            PdfEditorWindow.Open(local, item.Name, edited => UploadEditedPdf(edited, item));
        });
    }

    private void UploadEditedPdf(string editedPath, DavItem item)
    {
        if (Client is not { } client) return;
        var folder = item.ParentPath;
        TransferQueue.Shared.EnqueueUpload(client, editedPath, folder, item.Name, () =>
        {
            // The parent listing cache is cleared before reloading so the new size and date of the
            // re-uploaded PDF are shown.
            FolderListingCache.Invalidate(folder);
            Reload();
            ShowToast(Loc.F("PDF actualizado: %@", item.Name));
        });
    }

    private void SetBusy(string? text)
    {
        _busy = text;
        BusyText.Text = text ?? "";
        BusyOverlay.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        // The ThemeShadow needs elevation, so we raise the overlay on the Z-axis and let the shadow project under it.
        BusyOverlay.Shadow ??= new ThemeShadow();
        // Elevation is set every time, even when hiding, so the shadow stays in place the next
        // time the overlay appears.
        BusyOverlay.Translation = new System.Numerics.Vector3(0, 0, 16);
    }

    /// <summary>Brief transient message at the bottom of the screen, then it fades with a small slide.</summary>
    private void ShowToast(string message)
    {
        ToastText.Text = message;
        // Only a hidden toast animates in; a new message while one is showing just swaps the text
        // and restarts the 2.5 s timer.
        var wasVisible = ToastView.Visibility == Visibility.Visible;
        ToastView.Visibility = Visibility.Visible;
        if (!wasVisible) Animate(ToastView, show: true); // visibility transition (one animation)

        _toastTimer ??= DispatcherQueue.CreateTimer();   // one timer reused across toasts
        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromSeconds(2.5);
        _toastTimer.IsRepeating = false;
        // Removing the handler before adding it keeps exactly one subscription on the reused
        // timer, so a single tick fires a single fade-out.
        _toastTimer.Tick -= OnToastTimer;
        _toastTimer.Tick += OnToastTimer;
        _toastTimer.Start();
    }

    private void OnToastTimer(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
    {
        Animate(ToastView, show: false, then: () => ToastView.Visibility = Visibility.Collapsed);
    }

    /// <summary>Fade + 24px slide on top of <see cref="TranslateTransform"/>; reversed (0 → 24) when
    /// <paramref name="show"/> is false. After it, <paramref name="then"/>.</summary>
    private static void Animate(UIElement element, bool show, Action? then = null)
    {
        // The existing TranslateTransform is reused so a hide starts from the offset the show left
        // behind, instead of a new transform at 0.
        var slide = element.RenderTransform as TranslateTransform ?? new TranslateTransform();
        element.RenderTransform = slide;
        var duration = new Duration(TimeSpan.FromMilliseconds(250));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

        var fade = new DoubleAnimation { From = show ? 0 : 1, To = show ? 1 : 0, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(fade, element);
        Storyboard.SetTargetProperty(fade, "Opacity");

        var slideY = new DoubleAnimation { From = show ? 24 : 0, To = show ? 0 : 24, Duration = duration, EasingFunction = ease };
        Storyboard.SetTarget(slideY, slide);
        Storyboard.SetTargetProperty(slideY, "Y");

        var board = new Storyboard();
        board.Children.Add(fade);
        board.Children.Add(slideY);
        // Collapsing happens only after the fade finishes; collapsing at once would cut the
        // animation short.
        if (then is not null) board.Completed += (_, _) => then();
        board.Begin();
    }

    // MARK: Drag & drop from Explorer

    /// <summary>OS drag-and-drop into this folder: an overlay while something hovers over the area, then upload.</summary>
    private void SetupDragAndDrop()
    {
        Root.AllowDrop = true;

        Root.DragOver += (_, e) =>
        {
            if (!FilesDrop.Accepts(e.DataView)) return;
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.Caption = Loc.F("Suelta para subir a /%@", CurrentRel);
            DropOverlayText.Text = Loc.F("Suelta para subir a /%@", CurrentRel);
            DropOverlay.Visibility = Visibility.Visible;
        };

        Root.DragLeave += (_, _) => HideDropOverlay();

        Root.Drop += async (_, e) =>
        {
            HideDropOverlay();
            if (!FilesDrop.Accepts(e.DataView)) return;

            // Captured now: `CurrentRel` might change while the upload runs.
            var folder = CurrentRel;
            foreach (var path in await FilesDrop.PathsAsync(e))
                Upload([path], folder);
        };
    }

    private void HideDropOverlay() => DropOverlay.Visibility = Visibility.Collapsed;

    // MARK: Keyboard

    private void SetupKeyboard()
    {
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden; // invisible, but active on the page

        AddShortcut(Windows.System.VirtualKey.Left,   Windows.System.VirtualKeyModifiers.Menu, GoBack);
        AddShortcut(Windows.System.VirtualKey.Right,  Windows.System.VirtualKeyModifiers.Menu, GoForward);
        AddShortcut((Windows.System.VirtualKey)219,   Windows.System.VirtualKeyModifiers.Control, GoBack);     // Ctrl+[
        AddShortcut((Windows.System.VirtualKey)221,   Windows.System.VirtualKeyModifiers.Control, GoForward);  // Ctrl+]
        AddShortcut(Windows.System.VirtualKey.Up,     Windows.System.VirtualKeyModifiers.Menu, GoUp);
        AddShortcut(Windows.System.VirtualKey.Down,   Windows.System.VirtualKeyModifiers.Control, () => OpenSelection());
        AddShortcut(Windows.System.VirtualKey.N,      Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift, ShowNewFolderDialog);
        AddShortcut(Windows.System.VirtualKey.D,      Windows.System.VirtualKeyModifiers.Control, () =>
        {
            var items = SelectedItems;
            // Ctrl+D copies into the current folder, which is the items' own parent, so the copy
            // takes a numbered name instead of clashing.
            if (items.Count > 0) PerformTransfer(FileTransferAction.Copy, items, CurrentRel);
        });
        AddShortcut(Windows.System.VirtualKey.F5,     Windows.System.VirtualKeyModifiers.None, Reload);
        AddShortcut(Windows.System.VirtualKey.R,      Windows.System.VirtualKeyModifiers.Control, Reload);
        // F2 renames only a single selection and skips sync-protected items here too, before the
        // dialog opens.
        AddShortcut(Windows.System.VirtualKey.F2,     Windows.System.VirtualKeyModifiers.None, () => { var i = SelectedItems; if (i.Count == 1 && !IsSyncProtected(i[0])) ShowRenameDialog(i[0]); });

        // Ctrl+F: global search. We focus the bar that's already in the toolbar, even while typing.
        AddShortcut(Windows.System.VirtualKey.F, Windows.System.VirtualKeyModifiers.Control,
            () => SearchBox.Focus(FocusState.Keyboard), evenWhileTyping: true);
    }

    /// <summary>True while the user is typing (don't hijack the shortcut). TextBox, or search bar in-place (its editor is an internal TextBox) or its dropdown.</summary>
    private bool IsTyping()
    {
        var focused = FocusManager.GetFocusedElement(XamlRoot);
        return focused is TextBox or AutoSuggestBox or PasswordBox or RichEditBox;
    }

    /// <summary>True while one of the page's ContentDialogs (rename, new folder) is on screen — any other XamlRoot child is standing UI (popups/flyouts) and doesn't count.</summary>
    private bool FilesDialogsOpen() => XamlRoot != null
        && VisualTreeHelper.GetOpenPopupsForXamlRoot(XamlRoot).Any(p => p.Child is ContentDialog);

    // MARK: Column header (clickable sorting)

    private void SetupHeader()
    {
        // Columns + a grip at the right edge of the Name column (over the separator line) to resize it.
        HeaderRow.ColumnDefinitions.Add(new() { Width = _columns.Name });
        HeaderRow.ColumnDefinitions.Add(new() { Width = new GridLength(FilesColumns.SizeWidth) });
        HeaderRow.ColumnDefinitions.Add(new() { Width = new GridLength(FilesColumns.ModifiedWidth) });
        HeaderRow.ColumnDefinitions.Add(new() { Width = _columns.Kind });

        _columns.PropertyChanged += (_, e) => // persist the width the grip changed (not on the initial load)
        {
            int col;
            double width;
            switch (e.PropertyName)
            {
                case nameof(FilesColumns.Name): col = 0; width = _columns.Name.Value; break;
                case nameof(FilesColumns.Kind): col = 3; width = _columns.Kind.Value; break;
                default: return;
            }
            // Only a width change: grabbing the grip and letting go (no movement) isn't a change.
            if (Math.Abs(HeaderRow.ColumnDefinitions[col].ActualWidth - width) >= 0.5) PersistColumns();
        };

        AddHeaderCell(0, FileSortKey.Name, "Nombre", separator: true);
        AddHeaderCell(1, FileSortKey.Size, "Tamaño", separator: true);
        AddHeaderCell(2, FileSortKey.Date, "Modificado", separator: true);
        AddHeaderCell(3, FileSortKey.Type, "Tipo", separator: false); // last column, nothing after it

        var grip = new ResizeGrip { Width = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, -4, 0) };
        var startWidth = 0d;
        var startX = 0d;
        // The drag is measured against HeaderRow, not the grip, because the grip moves with the
        // column edge while dragging.
        grip.PointerPressed += (_, e) => { startWidth = _columns.Name.Value; startX = e.GetCurrentPoint(HeaderRow).Position.X; };
        grip.PointerMoved += (_, e) =>
        {
            if (e.Pointer.IsInContact)
                _columns.Name = new GridLength(Math.Max(50, startWidth + e.GetCurrentPoint(HeaderRow).Position.X - startX));
        };
        // Marking the release handled keeps the Name cell beneath the grip from treating the end
        // of a resize as a sort click.
        grip.PointerReleased += (_, e) => e.Handled = true; // the release doesn't reach the Name cell under the grip
        HeaderRow.Children.Add(grip);

        // One row = list + footer; the side preview sits over the two, full height.
        ListArea.SizeChanged += (_, _) => ApplyColumnLayout(); // availability may change with the width
        FileList.Loaded += (_, _) => ApplyColumnLayout();       // the list's ScrollViewer only exists after loading

        UpdateHeader();
    }

    /// <summary>A header click: the sorted column flips its direction, another one sorts ascending.</summary>
    private void SortBy(FileSortKey key) =>
        SetSort(key == _sort.Key ? _sort with { Ascending = !_sort.Ascending } : new FileSort(key, true));

    /// <summary>Keeps the Name width the grip left, for this layout and the next visits.</summary>
    private void PersistColumns()
    {
        if (_fitting) return; // widths set by a fit to the list are not the user's
        _columns.UserNameWidth = _columns.Name.Value;
        AppSettings.Set("files.nameWidth", _columns.Name.Value);
        ApplyColumnLayout();
    }

    private bool _fitting;

    /// <summary>Fits the columns to the list's width, gives the header the same widths and lays the stripes.</summary>
    private void ApplyColumnLayout()
    {
        _fitting = true;
        try { _columns.Layout(ListArea.ActualWidth); }
        finally { _fitting = false; }
        HeaderRow.ColumnDefinitions[0].Width = _columns.Name;
        HeaderRow.ColumnDefinitions[3].Width = _columns.Kind;
        AttachStripeScroll();
        UpdateStripes();
    }

    private void AddHeaderCell(int column, FileSortKey key, string titleKey, bool separator)
    {
        var title = new TextBlock
        {
            Text = Loc.T(titleKey),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var arrow = new FontIcon
        {
            FontSize = 8,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
            VerticalAlignment = VerticalAlignment.Center,
        };

        var content = new Grid { Padding = new Thickness(6, 0, 6, 0), ColumnSpacing = 4 };
        content.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.Children.Add(title);
        Grid.SetColumn(arrow, 1);
        content.Children.Add(arrow);

        // A transparent background, not null, makes the whole cell hit-testable, so a tap anywhere
        // on it sorts, not only on the text.
        var cell = new Grid { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        cell.Children.Add(content);
        if (separator)
            cell.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = 1,
                Margin = new Thickness(0, 6, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Right,
                Fill = (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"],
            });

        cell.Tapped += (_, e) => { SortBy(key); e.Handled = true; };
        cell.DoubleTapped += (_, e) => e.Handled = true; // double click = no-op (nothing is "opened" from the header, but the event must not bubble)
        Grid.SetColumn(cell, column);
        HeaderRow.Children.Add(cell);

        _headerCells[key] = (title, arrow);
    }

    private void UpdateHeader()
    {
        foreach (var (key, (_, arrow)) in _headerCells)
        {
            var active = key == _sort.Key;
            // Only the active sort column shows an arrow; the rest get an empty glyph, which keeps
            // their auto column at zero width.
            arrow.Glyph = active ? (_sort.Ascending ? "\uE70E" : "\uE70D") : "";
        }
    }
}
