/*
 * Shows a modal sheet where the user picks library photos that are not yet in a given album, and
 * returns their relative paths in candidate order, or null if the sheet closes without a commit.
 * Candidates are grouped into month buckets, and Relayout flattens these into header and photo
 * rows with precomputed Top offsets. An ItemsRepeater virtualizes those rows through recycled
 * RowView instances. All selection lives in one ordinal set of relative paths: taps, shift-ranges
 * and month toggles change it, and Refresh then repaints the counter button, every realized row
 * and the pinned header. The pinned header overlays the scroll view and follows the row under the
 * top edge by a binary search over the row offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Photos;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Common;

namespace CaldeTo.Views.Albums;

// Grid of the library's photos the user hasn't placed in this album yet.
internal sealed class AlbumPhotoPicker
{
    /// <summary>
    /// Layout constants in view units: HeaderHeight sizes every header row, Gap separates cells and
    /// follows non-final photo rows, SectionGap follows a month's last photo row, and Pad pads both
    /// the scroll content and the title bar.
    /// </summary>
    private const double HeaderHeight = 36, Gap = 4, SectionGap = 16, Pad = 14;
    /// <summary>
    /// The column count is chosen so that no cell falls below MinCell, and MaxCell then caps the
    /// width each cell gets.
    /// </summary>
    private const double MinCell = 110, MaxCell = 160;
    private readonly List<CaldeTo.Core.WebDav.DavItem> _candidates;
    private readonly List<Month> _months;
    private readonly HashSet<string> _selection = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each candidate's relative path to its position in _candidates, so a shift-range can
    /// cross month boundaries; if two candidates share a path, the later index wins.
    /// </summary>
    private readonly Dictionary<string, int> _order;   // rel path → candidate index (shift-range)
    private readonly ItemsRepeater _repeater = new()
    {
        Layout = new StackLayout { Spacing = 0 },
    };
    private readonly ScrollViewer _scroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    private readonly Button _add = new() { Style = (Style)global::Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"], IsEnabled = false };
    private readonly TextBlock _pinnedTitle = Ui.Text("", 14, Microsoft.UI.Text.FontWeights.SemiBold);
    private readonly HyperlinkButton _pinnedToggle = new() { Style = Ui.LinkButton };
    private readonly FrameworkElement _pinned;
    /// <summary>
    /// Rows the repeater currently has realized; Refresh walks only these, and ElementClearing
    /// drops the recycled ones.
    /// </summary>
    private readonly HashSet<RowView> _realized = new();
    /// <summary>
    /// Flat row list rebuilt by Relayout; its Top values rise monotonically, which the binary
    /// search in UpdatePinned relies on.
    /// </summary>
    private List<Row> _rows = new();
    private double _width;
    private double _cell;
    private int _columns = 1;
    /// <summary>
    /// Relative path of the last tapped cell, which is the fixed end of the next shift-range.
    /// </summary>
    private string? _anchor;
    private Month? _pinnedMonth;
    private Sheet? _sheet;
    /// <summary>
    /// Stays null unless Commit runs, so Cancel or any other close completes the task with null.
    /// </summary>
    private List<string>? _result;

    /// <summary>
    /// A fresh picker is built for each call, and the returned task completes when its sheet
    /// closes.
    /// </summary>
    public static Task<List<string>?> ShowAsync(XamlRoot root, string albumName,
        IReadOnlySet<string> existing) =>
        new AlbumPhotoPicker(existing).Run(root, albumName);

    private AlbumPhotoPicker(IReadOnlySet<string> existing)
    {
        // Skip anything already in the album.
        _candidates = AlbumResolver.SortedByDate(PhotoLibraryStore.Shared.Items
            .Where(i => !existing.Contains(i.RelPath)));
        _order = new(StringComparer.Ordinal);
        for (int i = 0; i < _candidates.Count; i++) _order[_candidates[i].RelPath] = i;
        _months = Group(_candidates);
        // The pinned overlay reuses MonthHeader with its own title and toggle, and its toggle acts
        // on whichever month UpdatePinned last set.
        _pinned = MonthHeader(_pinnedTitle, _pinnedToggle);
        _pinnedToggle.Click += (_, _) => { if (_pinnedMonth != null) ToggleMonth(_pinnedMonth); };
    }

    private Task<List<string>?> Run(XamlRoot root, string albumName)
    {
        var tcs = new TaskCompletionSource<List<string>?>();
        var header = new Grid { Padding = new Thickness(Pad), ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = Ui.Text(Loc.F("Añadir a \"%@\"", albumName), 14, Microsoft.UI.Text.FontWeights.SemiBold);
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        var cancel = new Button { Content = Loc.T("Cancelar") };
        cancel.Click += (_, _) => _sheet?.Close();
        Grid.SetColumn(cancel, 1);
        header.Children.Add(cancel);
        _add.Click += (_, _) => Commit();
        Grid.SetColumn(_add, 2);
        header.Children.Add(_add);
        var sheetContent = new Grid();
        sheetContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sheetContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        sheetContent.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        sheetContent.Children.Add(header);
        var divider = new Border { Height = 1, Background = AlbumsPalette.Resource("DividerStrokeColorDefaultBrush") };
        Grid.SetRow(divider, 1);
        sheetContent.Children.Add(divider);
        // With no candidates, an empty-state view fills the body row and the repeater, scroll view
        // and overlay are never wired up; Refresh still runs and labels the disabled button with a
        // count of zero.
        if (_candidates.Count == 0)
        {
            var empty = new EmptyState
            {
                Glyph = "\uE8B9",
                TitleKey = "No hay fotos nuevas que añadir",
            };
            Grid.SetRow(empty, 2);
            sheetContent.Children.Add(empty);
        }
        else
        {
            _repeater.ItemTemplate = new CellFactory(() => new RowView(this));
            // Binds each prepared RowView to its row by index and records it as realized, so that
            // later selection changes reach it.
            _repeater.ElementPrepared += (_, e) =>
            {
                if (e.Element is RowView view && e.Index < _rows.Count)
                {
                    view.Bind(_rows[e.Index]);
                    _realized.Add(view);
                }
            };
            _repeater.ElementClearing += (_, e) =>
            {
                if (e.Element is RowView view) _realized.Remove(view);
            };
            _scroll.Content = new Border
            {
                Child = _repeater,
                Padding = new Thickness(Pad),
            };
            _scroll.ViewChanged += (_, _) => UpdatePinned();
            // Subtracts both horizontal paddings (2 × Pad = 28), so Relayout gets the width
            // actually available to cells.
            _scroll.SizeChanged += (_, e) => Relayout(e.NewSize.Width - 28);
            _pinned.Margin = new Thickness(Pad, 0, Pad, 0);
            _pinned.VerticalAlignment = VerticalAlignment.Top;
            _pinned.Visibility = Visibility.Collapsed;
            var bodyGrid = new Grid();
            bodyGrid.Children.Add(_scroll);
            // Added after the scroll view, so the overlay draws above it in the same grid cell,
            // held at the top edge.
            bodyGrid.Children.Add(_pinned);
            Grid.SetRow(bodyGrid, 2);
            sheetContent.Children.Add(bodyGrid);
        }
        // Enter commits the selection.
        sheetContent.KeyDown += (_, e) =>
        {
            // Enter is ignored when nothing is selected, which leaves the event unhandled.
            if (e.Key != global::Windows.System.VirtualKey.Enter || _selection.Count == 0) return;
            e.Handled = true;
            Commit();
        };
        Refresh();
        _sheet = new Sheet(root, sheetContent, 880, 640, 720, 480);
        // TrySetResult tolerates a repeated Closed notification; the task carries _result, which
        // is null unless Commit set it.
        _sheet.Closed += () => tcs.TrySetResult(_result);
        _sheet.Show();
        return tcs.Task;
    }

    private void Commit()
    {
        if (_selection.Count == 0) return;
        // Filtering _candidates instead of copying _selection returns the paths in candidate
        // order, whatever order they were tapped in.
        _result = _candidates.Where(i => _selection.Contains(i.RelPath)).Select(i => i.RelPath).ToList();
        _sheet?.Close();
    }

    private sealed record Month(string Title, List<DavItem> Items);
    /// <summary>
    /// A Row is either a month header (Start and Count zero) or a slice of Count photos from
    /// Month.Items beginning at Start; Top is its offset within the content, and Height includes
    /// the gap below it.
    /// </summary>
    private sealed record Row(Month Month, bool IsHeader, int Start, int Count, double Top, double Height);

    private void Relayout(double width)
    {
        // Skips non-positive widths and changes under half a unit, so repeated SizeChanged events
        // at the same width don't rebuild the rows.
        if (width <= 0 || Math.Abs(width - _width) < 0.5) return;
        _width = width;
        // Example: width 500 gives floor(504 / 114) = 4 columns and a cell of min(160, floor((500
        // − 12) / 4)) = 122; width 200 gives 1 column and a cell of min(160, 200) = 160. Any width
        // below 110 still yields one column.
        _columns = Math.Max(1, (int)Math.Floor((width + Gap) / (MinCell + Gap)));
        _cell = Math.Min(MaxCell, Math.Floor((width - Gap * (_columns - 1)) / _columns));
        var rows = new List<Row>();
        double y = 0;
        foreach (var month in _months)
        {
            rows.Add(new Row(month, true, 0, 0, y, HeaderHeight));
            y += HeaderHeight;
            for (int col = 0; col < month.Items.Count; col += _columns)
            {
                int count = Math.Min(_columns, month.Items.Count - col);
                // A month's final slice gets SectionGap below it instead of Gap, to separate it
                // from the next header; a month of 9 photos at 4 columns yields slices of 4, 4 and
                // 1, and the last is taller by 12.
                bool lastRow = col + count >= month.Items.Count;
                double height = _cell + (lastRow ? SectionGap : Gap);
                rows.Add(new Row(month, false, col, count, y, height));
                y += height;
            }
        }
        _rows = rows;
        // Assigning a new list replaces the repeater's rows, and the pinned header is then
        // re-evaluated against the new offsets.
        _repeater.ItemsSource = rows;
        UpdatePinned();
    }

    private void UpdatePinned()
    {
        if (_rows.Count == 0) return;
        // Offsets are measured from the Border's content, which begins Pad below the scroll
        // origin.
        double offset = _scroll.VerticalOffset - Pad;
        Month? current = null;
        // While the top of the content is still visible (offset ≤ 0), no month is pinned and the
        // overlay collapses, because the first real header is on screen.
        if (offset > 0)
        {
            int lo = 0, hi = _rows.Count - 1;
            // Binary search for the last row whose Top is at most offset; mid rounds up, so
            // setting lo = mid always makes progress. With Tops 0, 36 and 162 and an offset of
            // 100, it settles on index 1.
            while (lo < hi)
            {
                int mid = (lo + hi + 1) / 2;
                if (_rows[mid].Top <= offset) lo = mid; else hi = mid - 1;
            }
            current = _rows[lo].Month;
        }
        _pinnedMonth = current;
        _pinned.Visibility = current is null ? Visibility.Collapsed : Visibility.Visible;
        if (current is null) return;
        _pinnedTitle.Text = current.Title;
        _pinnedToggle.Content = ToggleText(current);
    }

    // The toggle flips: "Quitar selección" once every photo in the month is
    // selected, "Seleccionar mes" otherwise.
    private string ToggleText(Month m) =>
        Loc.T(m.Items.All(i => _selection.Contains(i.RelPath))
            ? "Quitar selección" : "Seleccionar mes");

    private void ToggleMonth(Month m)
    {
        // A fully selected month is cleared; otherwise its missing photos are added, so one click
        // leaves the month either all on or all off.
        if (m.Items.All(i => _selection.Contains(i.RelPath)))
            _selection.ExceptWith(m.Items.Select(i => i.RelPath));
        else
            _selection.UnionWith(m.Items.Select(i => i.RelPath));
        Refresh();
    }

    private void Tap(DavItem item)
    {
        string rel = item.RelPath;
        // With Shift held and a known anchor, every candidate between the anchor and this item is
        // selected, inclusive and across months; a range only adds and never deselects.
        if (PhotoRepeater.ShiftDown && _anchor != null
            && _order.TryGetValue(_anchor, out int from) && _order.TryGetValue(rel, out int to))
        {
            for (int i = Math.Min(from, to); i <= Math.Max(from, to); i++)
                _selection.Add(_candidates[i].RelPath);
        }
        else if (!_selection.Remove(rel)) _selection.Add(rel);
        // The anchor moves on every tap, range taps included, so consecutive shift-taps extend
        // from the latest one.
        _anchor = rel;
        Refresh();
    }

    private void Refresh()
    {
        _add.Content = Loc.F("Añadir (%lld)", _selection.Count);
        _add.IsEnabled = _selection.Count > 0;
        // Only realized rows are repainted here; rows realized later pick up the selection when
        // Bind calls their Refresh.
        foreach (var view in _realized) view.Refresh();
        UpdatePinned();
    }

    /// <summary>
    /// Builds the header strip shared by the inline header rows and the pinned overlay; the solid
    /// background keeps photos from showing through the overlay.
    /// </summary>
    private static FrameworkElement MonthHeader(TextBlock title, HyperlinkButton toggle)
    {
        var grid = new Grid
        {
            Height = HeaderHeight,
            Padding = new Thickness(0, 6, 0, 6),
            Background = AlbumsPalette.Resource("SolidBackgroundFillColorBaseBrush"),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        title.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(title);
        toggle.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(toggle, 1);
        grid.Children.Add(toggle);
        return grid;
    }

    private static List<Month> Group(List<DavItem> items)
    {
        var order = new List<int>();
        var buckets = new Dictionary<int, List<DavItem>>();
        foreach (var item in items)
        {
            // Months are keyed as year × 100 + month, so k / 100 and k % 100 recover them below;
            // items with no Modified value get key 0 and land in the "Sin fecha" group.
            int key = item.Modified is { } d
                ? d.ToLocalTime() is { } local ? local.Year * 100 + local.Month : 0 : 0;
            if (!buckets.TryGetValue(key, out var bucket))
            {
                buckets[key] = bucket = new List<DavItem>();
                // Keys are recorded as first seen, so months appear in the candidates' existing
                // order rather than sorted by key.
                order.Add(key);
            }
            bucket.Add(item);
        }
        return order.Select(k => new Month(k == 0 ? Loc.T("Sin fecha")
            : AlbumFormat.MonthTitle(k / 100, k % 100), buckets[k])).ToList();
    }

    // One virtualized row: the month header or a slice of the photos.
    private sealed class RowView : Grid
    {
        private readonly AlbumPhotoPicker _owner;
        private readonly TextBlock _title = Ui.Text("", 14, Microsoft.UI.Text.FontWeights.SemiBold);
        private readonly HyperlinkButton _toggle = new() { Style = Ui.LinkButton };
        private readonly FrameworkElement _header;
        private readonly Canvas _photos = new();
        private readonly List<PickerCell> _cells = new();
        private Row? _row;

        public RowView(AlbumPhotoPicker owner)
        {
            _owner = owner;
            _header = AlbumPhotoPicker.MonthHeader(_title, _toggle);
            // The header toggle acts on whichever month the view is bound to at click time,
            // because views are recycled between rows.
            _toggle.Click += (_, _) => { if (_row != null) _owner.ToggleMonth(_row.Month); };
            Children.Add(_header);
            Children.Add(_photos);
        }

        public void Bind(Row row)
        {
            _row = row;
            Height = row.Height;
            _header.Visibility = row.IsHeader ? Visibility.Visible : Visibility.Collapsed;
            _photos.Visibility = row.IsHeader ? Visibility.Collapsed : Visibility.Visible;
            if (row.IsHeader)
            {
                _title.Text = row.Month.Title;
                _toggle.Content = _owner.ToggleText(row.Month);
                return;
            }
            double cell = _owner._cell;
            // Centres the cells in the row: at width 200 with one 160 cell, the left offset is
            // (200 − 160) / 2 = 20; when the cells fill the width, it is 0.
            double width = _owner._columns * cell + (_owner._columns - 1) * Gap;
            double left = Math.Max(0, (_owner._width - width) / 2);
            // Cells are created lazily up to the row's count and then kept; surplus cells from a
            // wider earlier row are collapsed below rather than removed.
            while (_cells.Count < row.Count)
            {
                var cellView = new PickerCell();
                cellView.Tapped += (_, e) =>
                {
                    // Marking the tap handled keeps it from routing further up the tree.
                    e.Handled = true;
                    if (cellView.Item != null) _owner.Tap(cellView.Item);
                };
                _cells.Add(cellView);
                _photos.Children.Add(cellView);
            }
            for (int i = 0; i < _cells.Count; i++)
            {
                var cellView = _cells[i];
                if (i >= row.Count) { cellView.Visibility = Visibility.Collapsed; continue; }
                cellView.Visibility = Visibility.Visible;
                cellView.Width = cellView.Height = cell;
                Canvas.SetLeft(cellView, left + i * (cell + Gap));
                cellView.Bind(row.Month.Items[row.Start + i]);
            }
            Refresh();
        }

        public void Refresh()
        {
            if (_row == null) return;
            if (_row.IsHeader) { _toggle.Content = _owner.ToggleText(_row.Month); return; }
            // Tells each cell whether any selection exists, so unselected cells dim only while a
            // selection is in progress.
            bool any = _owner._selection.Count > 0;
            foreach (var cellView in _cells)
            {
                // Collapsed cells still hold the Item from an earlier binding, so they are skipped
                // here.
                if (cellView.Item != null && cellView.Visibility == Visibility.Visible)
                    cellView.Update(_owner._selection.Contains(cellView.Item.RelPath), any);
            }
        }
    }

    private sealed class PickerCell : Grid
    {
        public DavItem? Item { get; private set; }
        private bool? _selected;
        private readonly AlbumCoverImage _image = new() { CornerRadius = new CornerRadius(6) };
        // A 3pt ring in the accent colour for the selected, 18pt check or
        // ring in the corner.
        private readonly Border _outline = new()
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(3),
            IsHitTestVisible = false,
        };
        private readonly Grid _mark = new()
        {
            Width = 18,
            Height = 18,
            Margin = new Thickness(5),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
        };

        public PickerCell()
        {
            // Hit-testable whole area (unselected content is all transparent).
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            Children.Add(_image);
            Children.Add(_outline);
            Children.Add(_mark);
        }

        /// <summary>
        /// Resetting _selected to null forces the next Update to redraw the ring and mark, even
        /// when the new item's state matches the old one's.
        /// </summary>
        public void Bind(DavItem item)
        {
            Item = item;
            _image.Set(item.RelPath, item.IsVideo, 256);
            ToolTipService.SetToolTip(this, item.Name);
            _selected = null;
        }

        public void Update(bool selected, bool anySelected)
        {
            // Opacity is reapplied on every call because it depends on anySelected; the brush and
            // mark are rebuilt only when the selected state changes.
            Opacity = selected || !anySelected ? 1 : 0.8;
            if (_selected == selected) return;
            _selected = selected;
            _outline.BorderBrush = selected ? Ui.AccentBrush
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            _mark.Children.Clear();
            _mark.Children.Add(selected ? AlbumPhotoCell.CheckMark(18) : AlbumPhotoCell.EmptyCircle(18));
        }
    }
}
