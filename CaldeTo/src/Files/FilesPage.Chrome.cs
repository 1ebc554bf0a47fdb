/*
 * Draws the list view's alternating row stripes, keeps them aligned while scrolling, and routes
 * pointer, keyboard, context-menu and drag-and-drop input from both the details list and the icon
 * grid into one shared selection. The `_selection` set of row ids is the source of truth: handlers
 * change it, then `SyncSelectionToViews` pushes it to each row's `IsSelected` and to the list's
 * `SelectedItems`. A flag stops the list's own change event from feeding that sync back into the
 * set. Containers and tiles are recycled, so event handlers are attached only once per element,
 * while per-row data is refreshed each time an element is prepared.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CaldeTo.Core.Infrastructure;
using static CaldeTo.Core.Localization.Loc;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;

namespace CaldeTo.Views.Files;

public sealed partial class FilesPage
{
    private void UpdateStripes()
    {
        // Rebuilt from scratch on each call, so repeated resizes or theme changes never stack up
        // duplicate rectangles.
        StripeCanvas.Children.Clear();
        var width = ListArea.ActualWidth - 16;
        var height = ListArea.ActualHeight;
        // Before layout, or when the area collapses, there is nothing to draw.
        if (width <= 0 || height <= 0) return;
        var brush = (Brush)Resources["FilesStripeBrush"];
        // Stripes repeat every 48 pixels, starting at -20 and running one period past the bottom,
        // so the canvas can shift by up to one period without leaving a gap.
        for (double top = -20; top < height + 48; top += 48)
        {
            var stripe = new Rectangle
            {
                Width = width,
                Height = RowHeight,
                RadiusX = 5,
                RadiusY = 5,
                Fill = brush
            };
            Canvas.SetLeft(stripe, 8);
            Canvas.SetTop(stripe, top);
            StripeCanvas.Children.Add(stripe);
        }
    }

    private void AttachStripeScroll()
    {
        // The `ScrollViewer` lives inside the `ListView` template, so it can only be found once
        // the template is applied; without it the stripes simply stay static.
        if (FindDescendant<ScrollViewer>(FileList) is not { } scroller) return;
        var scroll = ElementCompositionPreview.GetScrollViewerManipulationPropertySet(scroller);
        ElementCompositionPreview.SetIsTranslationEnabled(StripeCanvas, true);
        var visual = ElementCompositionPreview.GetElementVisual(StripeCanvas);
        float period = 48f;
        // Offsets the canvas by the scroll position modulo the stripe period, so the stripes
        // follow the scroll on the compositor thread while staying near their origin. For example,
        // a scroll of -130 gives -130 - (-3 × 48) = 14.
        var expression = visual.Compositor.CreateExpressionAnimation(
            $"scroll.Translation.Y - Floor(scroll.Translation.Y / {period}) * {period}");
        expression.SetReferenceParameter("scroll", scroll);
        visual.StartAnimation("Translation.Y", expression);
    }

    /// <summary>
    /// Depth-first, pre-order search that returns the first descendant of type `T`, or null if
    /// there is none.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T match) return match;
            if (FindDescendant<T>(child) is { } nested) return nested;
        }
        return null;
    }

    private void SyncSelectionToViews()
    {
        // Row flags are updated first, so both views show the selection even while the `ListView`
        // reconciliation below is suppressed from feeding back.
        foreach (var row in _rows) row.IsSelected = _selection.Contains(row.Id);
        // Makes `OnListSelectionChanged` ignore the changes raised while `SelectedItems` is edited
        // here; `finally` guarantees the flag is reset.
        _syncingSelection = true;
        try
        {
            var current = FileList.SelectedItems.OfType<FileRow>().ToHashSet();
            // Removes entries that are no longer selected or whose row has left `_rows`. The list
            // is copied before removing because `SelectedItems` would otherwise change during
            // enumeration.
            foreach (var row in current.Where(r => !_selection.Contains(r.Id) || !_rows.Contains(r)).ToList())
                FileList.SelectedItems.Remove(row);
            // Adds only rows that are missing, so items already selected raise no extra events.
            foreach (var row in _rows.Where(r => _selection.Contains(r.Id) && !current.Contains(r)))
                FileList.SelectedItems.Add(row);
        }
        finally
        {
            _syncingSelection = false;
        }
        UpdateStatus();
    }

    private void SetSelection(IEnumerable<string> ids)
    {
        // Replaces the selection rather than merging it; an empty sequence clears it.
        _selection.Clear();
        _selection.UnionWith(ids);
        SyncSelectionToViews();
    }

    private void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes made during a sync or a row rebuild come from code, not the user, and must not
        // rewrite `_selection`.
        if (_syncingSelection || _updatingRows) return;
        foreach (var row in e.RemovedItems.OfType<FileRow>())
        {
            _selection.Remove(row.Id);
            row.IsSelected = false;
        }
        foreach (var row in e.AddedItems.OfType<FileRow>())
        {
            _selection.Add(row.Id);
            row.IsSelected = true;
        }
        UpdateStatus();
    }

    private void ScrollIntoView(FileRow row)
    {
        if (_viewMode == FilesViewMode.Details)
        {
            FileList.ScrollIntoView(row);
            return;
        }
        // The icon grid has no `ScrollIntoView`, so the element at that index is realized and
        // asked to bring itself into view. Rows not in `_rows` are ignored.
        var index = _rows.IndexOf(row);
        if (index >= 0 && IconsRepeater.GetOrCreateElement(index) is FrameworkElement element)
            element.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
    }

    /// <summary>
    /// Falls back to 1.0 before the page is attached to a `XamlRoot`.
    /// </summary>
    private double RasterScale => XamlRoot?.RasterizationScale ?? 1.0;

    private void OnListContainerContentChanging(ListViewBase sender,
                                                ContainerContentChangingEventArgs args)
    {
        // Containers going into the recycle queue carry no item to prepare.
        if (args.InRecycleQueue) return;
        if (args.Item is FileRow row)
        {
            row.EnsureIcon(RasterScale);
            row.RequestThumbnail(Client);
        }
        // The "files" tag marks a container whose drag handlers are already attached, so a
        // recycled container is never hooked twice.
        if (args.ItemContainer is ListViewItem container &&
            container.Tag as string != "files")
        {
            container.Tag = "files";
            container.DragOver += OnRowDragOver;
            container.DragLeave += OnRowDragLeave;
            container.Drop += OnRowDrop;
        }
    }

    private static FileRow? RowFrom(object source)
        => (source as FrameworkElement)?.DataContext as FileRow;

    private void OnListDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (RowFrom(e.OriginalSource) is null) return;
        e.Handled = true;
        OpenSelection();
    }

    private void OnListContextRequested(UIElement sender, ContextRequestedEventArgs args)
    {
        args.Handled = true;
        var row = RowFrom(args.OriginalSource);
        // When the menu is raised on the container itself, such as from the keyboard, the row
        // comes from its content instead of its data context.
        if (args.OriginalSource is ListViewItem container &&
            container.Content is FileRow containerRow) row = containerRow;
        // No row under the pointer gives the background menu. A row inside the selection acts on
        // the whole selection; a row outside it acts on that row alone, without changing the
        // selection.
        var menu = row is null ? BuildBackgroundMenu()
                   : BuildContextMenu(Resolve(_selection.Contains(row.Id)
                                                  ? _selection
                                                  : new() { row.Id }));
        // Without a pointer position the menu is anchored to the sender, or to the list if the
        // sender is not a `FrameworkElement`.
        if (args.TryGetPosition(FileList, out var point))
            menu.ShowAt(FileList, point);
        else
            menu.ShowAt((sender as FrameworkElement) ?? FileList);
    }

    private void OnListPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Ctrl combinations are left to other handlers.
        if (IsCtrlDown()) return;
        switch (e.Key)
        {
            case VirtualKey.Space:
                // Space and Enter count as handled only when something was actually previewed or
                // opened, so otherwise the key keeps its normal behaviour.
                e.Handled = QuickLookSelection();
                break;
            case VirtualKey.Enter:
                e.Handled = OpenSelection();
                break;
            case VirtualKey.Delete:
                e.Handled = true;
                RequestDelete(SelectedItems);
                break;
        }
    }

    private void OnListDragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        var items = e.Items.OfType<FileRow>().Select(r => r.Item).ToList();
        // Cancels the drag when the export package cannot be filled.
        if (!FileDragExport.Fill(e.Data, items, Client)) e.Cancel = true;
    }

    private void OnRowDragOver(object sender, DragEventArgs e)
    {
        // Only folder rows accept drops; anything else falls through to other drop handlers.
        if (sender is not ListViewItem { Content: FileRow { IsFolder: true } row }) return;
        if (!FilesDrop.Accepts(e.DataView)) return;
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = F("Suelta para subir a /%@", row.Id);
        ((Control)sender).Background = new SolidColorBrush(Color.FromArgb(64, 29, 109, 232));
        DropOverlay.Visibility = Visibility.Collapsed;
        e.Handled = true;
    }

    private void OnRowDragLeave(object sender, DragEventArgs e)
    {
        if (sender is ListViewItem item) item.ClearValue(Control.BackgroundProperty);
    }

    private async void OnRowDrop(object sender, DragEventArgs e)
    {
        // `DragLeave` may not fire on a drop, so the highlight is cleared here as well.
        if (sender is not ListViewItem { Content: FileRow { IsFolder: true } row }) return;
        ((ListViewItem)sender).ClearValue(Control.BackgroundProperty);
        e.Handled = true;
        HideDropOverlay();
        var paths = await FilesDrop.PathsAsync(e);
        // The folder row's id is the upload destination; an empty drop uploads nothing.
        if (paths.Count > 0) Upload(paths, row.Id);
    }

    // ─── Vista iconos ───────────────────────────────────────────────

    private readonly HashSet<FrameworkElement> _hookedTiles = [];

    /// <summary>
    /// Runs every time the repeater prepares an element, including recycled ones, so row-specific
    /// properties and the `Tag` are refreshed on each call. Folders accept drops and files can be
    /// dragged.
    /// </summary>
    private void OnTilePrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is not FrameworkElement element) return;
        var row = _rows.ElementAtOrDefault(args.Index);
        if (row is not null)
        {
            row.EnsureLargeIcon(RasterScale);
            row.RequestThumbnail(Client);
            element.CanDrag = !row.IsFolder;
            element.AllowDrop = row.IsFolder;
            element.Tag = row;
        }
        // `HashSet.Add` returns false for an element already seen, so handlers are attached once
        // per element for its lifetime.
        if (!_hookedTiles.Add(element)) return;
        element.Tapped += OnTileTapped;
        element.DoubleTapped += OnTileDoubleTapped;
        element.ContextRequested += OnTileContextRequested;
        element.DragStarting += OnTileDragStarting;
        element.DragOver += OnTileDragOver;
        element.DragLeave += OnTileDragLeave;
        element.Drop += OnTileDrop;
    }

    private void OnTileClearing(ItemsRepeater sender, ItemsRepeaterElementClearingEventArgs args)
    {
        // Detaching the row keeps a recycled element from acting on its old row until it is
        // prepared again.
        if (args.Element is FrameworkElement element) element.Tag = null;
    }

    private static FileRow? TileRow(object sender) => (sender as FrameworkElement)?.Tag as FileRow;

    private static bool IsCtrlDown()
    {
        return InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
                                  .HasFlag(CoreVirtualKeyStates.Down);
    }

    private static bool IsShiftDown() =>
        InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                           .HasFlag(CoreVirtualKeyStates.Down);

    private void OnTileTapped(object sender, TappedRoutedEventArgs e)
    {
        if (TileRow(sender) is not { } row) return;
        e.Handled = true;
        IconsHost.Focus(FocusState.Programmatic);
        if (IsCtrlDown())
        {
            // Ctrl-tap toggles the row and makes it the new range anchor.
            if (!_selection.Remove(row.Id)) _selection.Add(row.Id);
            _iconsAnchor = row.Id;
        }
        else
        {
            // Shift-tap selects the inclusive range between the anchor and the tapped row, in
            // either direction, and leaves the anchor unchanged. For example, anchor 5 and target
            // 2 select indexes 2 through 5. If the anchor row is gone, this falls through to a
            // plain single selection.
            if (IsShiftDown() && _iconsAnchor is not null)
            {
                var anchor = _rows.ToList().FindIndex(r => r.Id == _iconsAnchor);
                if (anchor >= 0)
                {
                    var target = _rows.IndexOf(row);
                    _selection.Clear();
                    for (int i = Math.Min(anchor, target); i <= Math.Max(anchor, target); i++)
                        _selection.Add(_rows[i].Id);
                    SyncSelectionToViews();
                    return;
                }
            }
            _selection.Clear();
            _selection.Add(row.Id);
            _iconsAnchor = row.Id;
        }
        SyncSelectionToViews();
    }

    private void OnTileDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (TileRow(sender) is not { } row) return;
        e.Handled = true;
        // Double-tap narrows the selection to that tile before opening its item.
        SetSelection([row.Id]);
        Open(row.Item);
    }

    private void OnTileContextRequested(UIElement sender, ContextRequestedEventArgs args)
    {
        if (TileRow(sender) is not { } row) return;
        args.Handled = true;
        var menu = BuildContextMenu(Resolve(_selection.Contains(row.Id)
                                                 ? _selection : new() { row.Id }));
        if (args.TryGetPosition(sender, out var point)) menu.ShowAt(sender, point);
        else menu.ShowAt((sender as FrameworkElement)!);
    }

    private void OnIconsBackgroundTapped(object sender, TappedRoutedEventArgs e)
    {
        IconsHost.Focus(FocusState.Programmatic);
        // Skips the sync when nothing is selected.
        if (_selection.Count == 0) return;
        _selection.Clear();
        SyncSelectionToViews();
    }

    private void OnIconsKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (IsCtrlDown()) return;
        switch (e.Key)
        {
            case VirtualKey.Space:
                e.Handled = QuickLookSelection();
                break;
            case VirtualKey.Enter:
                e.Handled = OpenSelection();
                break;
            case VirtualKey.Delete:
                e.Handled = true;
                RequestDelete(SelectedItems);
                break;
        }
    }

    private void OnTileDragStarting(UIElement sender, DragStartingEventArgs args)
    {
        // Only the tile's own row is exported, not the rest of the selection; folder tiles are
        // never dragged because `CanDrag` is false for them.
        if (TileRow(sender) is not { } row ||
            !FileDragExport.Fill(args.Data, [row.Item], Client))
            args.Cancel = true;
    }

    private void OnTileDragOver(object sender, DragEventArgs e)
    {
        if (TileRow(sender) is not { IsFolder: true } row) return;
        if (!FilesDrop.Accepts(e.DataView)) return;
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = F("Suelta para subir a /%@", row.Id);
        // `IsSelected` doubles as the drop highlight here; leave and drop restore it from
        // `_selection`.
        row.IsSelected = true;
        DropOverlay.Visibility = Visibility.Collapsed;
        e.Handled = true;
    }

    private void OnTileDragLeave(object sender, DragEventArgs e)
    {
        if (TileRow(sender) is not { IsFolder: true } row) return;
        row.IsSelected = _selection.Contains(row.Id);
    }

    private async void OnTileDrop(object sender, DragEventArgs e)
    {
        if (TileRow(sender) is not { IsFolder: true } row) return;
        row.IsSelected = _selection.Contains(row.Id);
        e.Handled = true;
        HideDropOverlay();
        var paths = await FilesDrop.PathsAsync(e);
        if (paths.Count > 0) Upload(paths, row.Id);
    }
}
