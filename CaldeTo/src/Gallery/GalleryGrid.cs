using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CaldeTo.Core.Albums;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Viewer;
using System.Linq;
using Windows.Foundation;
using Windows.System;
using Windows.UI;

namespace CaldeTo.Views.Gallery;

/// Owns every photo grid in the gallery — Photos, Selection, and each album —
/// so all of them share one code path and therefore one set of fixes and
/// behaviours.
///
/// The Canvas is sized to the full content height and cells are placed by
/// absolute position, so the ScrollViewer's scrollbar covers the whole gallery
/// and skipping to any month lands on the exact pixel. Cells and group headers are
/// virtualised: only those near the viewport exist.
public sealed class GalleryGrid : UserControl
{
    // ---- Building blocks -----------------------------------------------

    private readonly Grid _root = new();
    private readonly ScrollViewer _scroll = new()
    {
        HorizontalScrollMode = ScrollMode.Disabled,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollMode = ScrollMode.Enabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        ZoomMode = ZoomMode.Disabled,
        // keep the internal ScrollViewer from stealing Tab
        IsTabStop = false,
        AllowFocusOnInteraction = false,
    };
    private readonly Canvas _canvas = new() { Background = new SolidColorBrush(Colors.Transparent) };
    private readonly Rectangle _band = new()
    {
        Visibility = Visibility.Collapsed,
        IsHitTestVisible = false,
        StrokeThickness = 1,
    };

    private IGalleryGridHost? _host;

    /// Background fill shared by the cells; follows the theme.
    internal SolidColorBrush CellFill { get; } = new();

    // ---- Model: sections laid out one above another ---------------------

    private sealed class LayoutSection
    {
        public required GallerySection Section;
        public int FlatStart;       // index of the first item within _flat
        public double Top;          // header top within the canvas
        public double ItemsTop;     // first grid row below the header
        public int Rows;
        public double Bottom;       // one past the last row
    }

    private List<LayoutSection> _layout = new();
    private List<GallerySection> _sections = new();

    /// Every item in display order, flattened so selection and keyboard
    /// handling address the same space the user sees.
    private List<DavItem> _flat = new();
    private Dictionary<string, int> _flatIndex = new(StringComparer.Ordinal);

    // ---- Realised children ----------------------------------------------

    private readonly Dictionary<string, GalleryCell> _cells = new(StringComparer.Ordinal);
    private readonly Stack<GalleryCell> _cellPool = new();
    private readonly Dictionary<int, GalleryHeader> _headers = new();
    private readonly Stack<GalleryHeader> _headerPool = new();
    private readonly GalleryHeader _pinned;

    // ---- Selection + keyboard focus -------------------------------------

    private HashSet<string> _selection = new(StringComparer.Ordinal);
    private HashSet<string> _highlighted = new(StringComparer.Ordinal);
    private string? _anchor;
    private HashSet<string> _anchorBase = new(StringComparer.Ordinal);
    private string? _cursor;

    // ---- Layout metrics --------------------------------------------------

    private double _target = GalleryMetrics.Side(GalleryMetrics.DefaultZoom);
    private double _side = GalleryMetrics.Side(GalleryMetrics.DefaultZoom);
    private int _columns = 1;
    private double _columnStep;
    private double _lastWidth;
    private double _bottomInset;

    public GalleryGrid()
    {
        IsTabStop = true;
        UseSystemFocusVisuals = false;
        // Must be on, or clicks inside the grid never take keyboard focus and
        // selection / Space / Delete all silently stop working.
        AllowFocusOnInteraction = true;

        // The pinned header sits over the ScrollViewer in the root grid, not in the canvas. Its
        // right margin of 12 leaves the vertical scrollbar uncovered.
        _pinned = new GalleryHeader(12) { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0,0,12,0), Visibility = Visibility.Collapsed };
        _pinned.ToggleClicked += OnHeaderToggle;

        _canvas.Children.Add(_band);
        // The band stays above cells and above the canvas headers, which use z-index 10.
        Canvas.SetZIndex(_band, 1000);
        _scroll.Content = _canvas;
        _root.Children.Add(_scroll);
        _root.Children.Add(_pinned);
        Content = _root;

        // ViewChanging realises against the offset the scroll is heading to, so tiles are ready
        // before the frame that shows them. ViewChanged then settles on the final offset.
        _scroll.ViewChanging += (_, e) => UpdateViewport(e.NextView.VerticalOffset);
        _scroll.ViewChanged += (_, _) => UpdateViewport(_scroll.VerticalOffset);
        _scroll.SizeChanged += (_, _) => Relayout(false);

        _canvas.PointerPressed += OnPointerPressed;
        _canvas.PointerMoved += OnPointerMoved;
        _canvas.PointerReleased += OnPointerReleased;
        _canvas.PointerCaptureLost += (_, _) => EndBand(commit: true);
        _canvas.DoubleTapped += OnDoubleTapped;
        _canvas.RightTapped += OnRightTapped;
        ((UIElement)_scroll).AddHandler(PointerWheelChangedEvent, new PointerEventHandler(OnWheel), handledEventsToo: true);

        PreviewKeyDown += OnKeyDown;
        // Right after a press inside the grid, a pointer-driven focus move to a
        // ScrollViewer outside this control is cancelled, so clicking or
        // scrolling leaves the keyboard owner untouched.
        LosingFocus += (_, e) =>
        {
            // _pointerInside is only true for 400 ms after a press on the canvas.
            if (_pointerInside && e.FocusState == FocusState.Pointer &&
                e.NewFocusedElement is ScrollViewer sv && !IsInside(sv))
                e.TryCancel();
        };

        ContextRequested += OnContextRequested;

        ActualThemeChanged += (_, _) => UpdateThemeBrushes();
        Loaded += OnLoaded;
        Unloaded += (_, _) =>
        {
            foreach (GalleryCell cell in _cells.Values) cell.CancelLoad();
        };
        UpdateThemeBrushes();
    }

    public void Attach(IGalleryGridHost host) => _host = host;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        UpdateThemeBrushes();
        // Own focus so the arrow keys / Space / Delete work without the user
        // having to move focus somewhere specific first.
        DispatcherQueue.TryEnqueue(() =>
        {
            // Focus is only taken when nothing else in the window holds it, so an already focused
            // control keeps it.
            if (XamlRoot is not null && FocusManager.GetFocusedElement(XamlRoot) is null)
                Focus(FocusState.Programmatic);
        });
    }

    private void UpdateThemeBrushes()
    {
        bool dark = ActualTheme == ElementTheme.Dark;
        CellFill.Color = dark
            ? Color.FromArgb(20, 255, 255, 255)
            : Color.FromArgb(18, 0, 0, 0);

        // The rubber band is tinted with the app accent.
        Windows.UI.Color a = ((SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["AlsalixAccentBrush"]).Color;
        // Alpha 51 of 255 gives the 20 % fill; 204 gives the 80 % border.
        _band.Fill = new SolidColorBrush(Color.FromArgb(51, a.R, a.G, a.B));     // 20 % fill
        _band.Stroke = new SolidColorBrush(Color.FromArgb(204, a.R, a.G, a.B));  // 80 % border
    }

    // ---- Public surface --------------------------------------------------

    /// Every item in the order it is laid out on screen, for paging the viewer.
    internal IReadOnlyList<DavItem> Items => _flat;
    public IReadOnlyCollection<string> Selection => _selection;

    /// Replace the whole content. Item ids carry across a rebuild so selection
    /// survives search, new scans and album changes.
    public void SetSections(List<GallerySection> sections, bool animate)
    {
        _sections = sections;
        List<DavItem> flat = new();
        Dictionary<string, int> index = new(StringComparer.Ordinal);
        foreach (GallerySection s in sections)
            foreach (DavItem item in s.Items) { index[item.Id] = flat.Count; flat.Add(item); }
        _flat = flat;
        _flatIndex = index;

        // Selection can only ever contain items that are present.
        if (_selection.Any(id => !index.ContainsKey(id)))
            _selection = _selection.Where(index.ContainsKey).ToHashSet(StringComparer.Ordinal);
        if (_anchor is not null && !index.ContainsKey(_anchor)) _anchor = null;
        if (_cursor is not null && !index.ContainsKey(_cursor)) _cursor = null;

        if (animate) EnableMoveAnimations();

        // Drop every realised header; they will be rebuilt against the new
        // layout. Rebuilding is cheap because only the visible window exists.
        foreach (GalleryHeader h in _headers.Values) RecycleHeader(h);
        _headers.Clear();
        // Setting -1 makes the next UpdatePinned reconfigure the pinned header even if the same
        // section index comes back.
        _pinned.SectionIndex = -1;

        BuildLayout();
        // Cells kept from before the rebuild are moved to their new flat positions before the
        // viewport pass decides which to keep.
        foreach (GalleryCell cell in _cells.Values) PlaceCell(cell);
        UpdateViewport(_scroll.VerticalOffset, force: true);
    }

    /// Desired cell side. Columns are whatever fits best; the actual side
    /// follows from the available width.
    public double TargetSide
    {
        get => _target;
        set
        {
            if (value == _target) return;
            _target = value;
            Relayout(anchorTop: true);
        }
    }

    public bool SelectMode
    {
        get => _selectMode;
        set
        {
            if (value == _selectMode) return;
            _selectMode = value;
            RefreshCells();
            RefreshHeaders();
        }
    }
    private bool _selectMode;

    public GalleryGrouping Grouping
    {
        get => _grouping;
        set { _grouping = value; RefreshHeaders(); }
    }
    private GalleryGrouping _grouping;

    /// Space reserved below the last row so the floating selection bar can
    /// never cover the final photo when scrolled to the bottom.
    public double BottomInset
    {
        get => _bottomInset;
        set
        {
            if (value == _bottomInset) return;
            _bottomInset = value;
            UpdateCanvasHeight();
        }
    }

    /// <summary>Repaint every cell's heart from the store. Cells are virtualised, so a
    /// favourite toggled elsewhere, such as in the viewer, would otherwise show its
    /// old state until the cell happened to be rebound for some unrelated reason.</summary>
    public void RefreshFavorites() => RefreshCells();

    /// Replace the whole selection from outside.
    public void SetSelection(IEnumerable<string> ids)
    {
        HashSet<string> next = ids.Where(_flatIndex.ContainsKey).ToHashSet(StringComparer.Ordinal);
        if (next.SetEquals(_selection)) return;
        _selection = next;
        RefreshCells();
        RefreshHeaders();
    }

    public List<DavItem> SelectedItems()
    {
        if (_selection.Count == 0) return new List<DavItem>();
        // Results follow display order, not the hash set's order. Ids no longer in the layout are
        // dropped.
        return _selection.Select(id => _flatIndex.TryGetValue(id, out int i) ? i : -1)
            .Where(i => i >= 0).OrderBy(i => i).Select(i => _flat[i]).ToList();
    }

    public DavItem? ItemById(string id) => _flatIndex.TryGetValue(id, out int i) ? _flat[i] : null;

    private void Commit(HashSet<string> selection, bool notifyFocus = true)
    {
        var added = selection.Where(id => !_selection.Contains(id)).ToList();
        // With no additions, equal counts mean the same set, so only a real change repaints and
        // notifies the host.
        bool changed = added.Count > 0 || selection.Count != _selection.Count;
        _selection = selection;
        if (!changed) return;
        RefreshCells();
        RefreshHeaders();
        // Without notifyFocus the host is told about the change but gets no
        // newly added items to bring into view.
        _host?.SelectionChanged(notifyFocus ? added : Array.Empty<string>());
    }

    /// <summary>
    /// Before the first measure ViewportWidth is 0, so the control's own width stands in.
    /// </summary>
    private double AvailableWidth => _scroll.ViewportWidth > 0 ? _scroll.ViewportWidth : _scroll.ActualWidth;

    // ======================================================================
    // Layout
    // ======================================================================

    private void Relayout(bool anchorTop)
    {
        double width = AvailableWidth;
        if (width <= 0) return;

        // Vertical scrolling does not change any of these. Bailing out avoids
        // re-measuring every section while the layout sits there unchanged.
        if (width == _lastWidth && _target == _side && !anchorTop && _layout.Count > 0)
        {
            UpdateViewport(_scroll.VerticalOffset);
            return;
        }
        _lastWidth = width;

        double gap = GalleryMetrics.Spacing;
        double available = width - 32;
        // Columns are the count whose width comes closest to the target side, rounding half up.
        // For example, width 1032 gives available 1000; with target 196, (1000 + 4) / (196 + 4) =
        // 5.02, so 5 columns, and side = floor((1000 - 16) / 5) = 196.
        int columns = Math.Max(1, (int)Math.Round((available + gap) / (_target + gap),
            MidpointRounding.AwayFromZero));
        double side = Math.Max(GalleryMetrics.MinSide, Math.Floor((available - gap * (columns - 1)) / columns));

        bool changed = side != _side || columns != _columns || _layout.Count == 0;

        // When the geometry changes, keep whatever photo was at the top of the
        // viewport in view. Position is remembered as an item, not a pixel
        // offset, because the content height changes with the column count.
        int anchor = anchorTop && changed ? FirstVisibleIndex() : -1;

        _side = side;
        _columns = columns;
        double slack = available - columns * side - (columns - 1) * gap;
        // The pixels left over by flooring the side are spread evenly over the gaps so the last
        // column ends flush with the right padding. In the example above, slack = 1000 - 980 - 16
        // = 4, so the step is 196 + 4 + 1 = 201. A single column gets no extra spread.
        _columnStep = side + gap + (columns > 1 ? slack / (columns - 1) : 0);

        BuildLayout();
        foreach (GalleryCell cell in _cells.Values) PlaceCell(cell);

        if (anchor >= 0)
        {
            // Settle the canvas height first — otherwise ChangeView clamps to
            // the *old* scrollable range and the page shifts slightly under
            // the new layout.
            _canvas.UpdateLayout();
            _scroll.UpdateLayout();
            Rect r = ItemRect(anchor);
            // The anchored item lands just under the 44 px header strip, with a 6 px margin, so
            // the pinned header does not cover it.
            double top = Math.Max(0, r.Y - GalleryMetrics.HeaderHeight - 6);
            _scroll.ChangeView(null, top, null, disableAnimation: true);
            UpdateViewport(top, force: true);
        }
        else
        {
            // Height / pinned header are offset-dependent and must be refreshed
            // even when nothing about the layout changed.
            UpdateViewport(_scroll.VerticalOffset, force: true);
        }
    }

    /// <summary>
    /// Lay sections top to bottom. This is the only O(sections) work an update
    /// does — O(cells) is virtualised — so it runs on resize, toggle, and a
    /// content rebuild, never per scroll step.
    /// </summary>
    private void BuildLayout()
    {
        // Build a fresh list and swap it in rather than clearing the old one.
        List<LayoutSection> layout = new(_sections.Count);
        double top = 0;
        int flat = 0;
        double rowStep = _side + GalleryMetrics.Spacing;
        foreach (GallerySection s in _sections)
        {
            int n = s.Items.Count;
            // Ceiling division: a partial last row still counts as a row, and an empty section has
            // zero rows.
            int rows = (n + _columns - 1) / _columns;
            var ls = new LayoutSection
            {
                Section = s,
                FlatStart = flat,
                Top = top,
                ItemsTop = top + GalleryMetrics.HeaderHeight + GalleryMetrics.SectionTop,
                Rows = rows,
            };
            // The last row's trailing gap is dropped and 20 px of section spacing is added. For
            // example, 10 items in 5 columns at side 196 give 2 rows, so Bottom = Top + 46 + (2 ×
            // 200 - 4) + 20 = Top + 462. An empty section is just its header plus spacing.
            ls.Bottom = ls.ItemsTop + (rows > 0 ? rows * rowStep - GalleryMetrics.Spacing : 0) + GalleryMetrics.SectionBottom;
            top = ls.Bottom;
            flat += n;
            layout.Add(ls);
        }
        _layout = layout;
        UpdateCanvasHeight();
    }

    private void UpdateCanvasHeight()
    {
        double bottom = _layout.Count > 0 ? _layout[^1].Bottom : 0;
        _canvas.Height = bottom + _bottomInset;
        _canvas.Width = Math.Max(0, AvailableWidth);
    }

    private int SectionOfFlat(int flat)
    {
        int lo = 0, hi = _layout.Count - 1;
        while (lo < hi)
        {
            // The upper midpoint makes this return the last section whose FlatStart is at or below
            // the index. Empty sections share their FlatStart with the following one, so the
            // non-empty section that actually holds the item wins. With no sections at all it
            // returns 0, so callers must check _layout first.
            int mid = (lo + hi + 1) / 2;
            if (_layout[mid].FlatStart <= flat) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    private int SectionAtY(double y)
    {
        int lo = 0, hi = _layout.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            // Returns the first section whose Bottom lies below y. A y past the end yields the
            // last section, never an out-of-range index.
            if (_layout[mid].Bottom <= y) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    private Rect ItemRect(int flat)
    {
        LayoutSection ls = _layout[SectionOfFlat(flat)];
        int local = flat - ls.FlatStart;
        int row = local / _columns, col = local % _columns;
        return new Rect(GalleryMetrics.SideInset + col * _columnStep, ls.ItemsTop + row * (_side + GalleryMetrics.Spacing), _side, _side);
    }

    private int FirstVisibleIndex()
    {
        if (_layout.Count == 0 || _flat.Count == 0) return -1;
        double y = _scroll.VerticalOffset;
        double rowStep = _side + GalleryMetrics.Spacing;
        for (int i = SectionAtY(y); i < _layout.Count; i++)
        {
            LayoutSection ls = _layout[i];
            if (ls.Rows == 0) continue;
            // Rows above the top edge are skipped by arithmetic. The check below catches a row
            // whose bottom sits exactly at or above the offset.
            int first = Math.Max(0, (int)Math.Floor((y - ls.ItemsTop) / rowStep));
            // Step past a row that is fully behind the top edge.
            if (ls.ItemsTop + first * rowStep + _side <= y) first++;
            if (first >= ls.Rows) continue;
            return ls.FlatStart + first * _columns;
        }
        // Scrolled below every row, for example into the bottom inset, the last item stands in as
        // the anchor.
        return _flat.Count - 1;
    }

    /// Flat index under a point in canvas coordinates, or -1.
    private int HitIndex(Point p)
    {
        if (_layout.Count == 0) return -1;
        LayoutSection ls = _layout[SectionAtY(p.Y)];
        if (p.Y < ls.ItemsTop || p.Y >= ls.Bottom) return -1;
        double rowStep = _side + GalleryMetrics.Spacing;
        int row = (int)Math.Floor((p.Y - ls.ItemsTop) / rowStep);
        // A point in the 4 px gap between rows, or past the last row, hits nothing.
        if (row >= ls.Rows || (p.Y - ls.ItemsTop) - row * rowStep > _side) return -1;
        double x = p.X - GalleryMetrics.SideInset;
        if (x < 0) return -1;
        int col = (int)Math.Floor(x / _columnStep);
        // The same rule applies across columns: the gap plus any spread slack belongs to no cell.
        if (col >= _columns || x - col * _columnStep > _side) return -1;
        int local = row * _columns + col;
        // The last row may be partial, so positions past the section's final item are empty space.
        return local >= ls.Section.Items.Count ? -1 : ls.FlatStart + local;
    }

    private bool IsOverHeader(Point p)
    {
        if (_layout.Count == 0) return false;
        // The pinned header occupies the top strip of the viewport while it is
        // shown; don't rely solely on the canvas header strip.
        if (p.Y - _scroll.VerticalOffset < GalleryMetrics.HeaderHeight && _pinned.Visibility == Visibility.Visible)
            return true;
        LayoutSection ls = _layout[SectionAtY(p.Y)];
        return p.Y >= ls.Top && p.Y < ls.Top + GalleryMetrics.HeaderHeight;
    }

    // ======================================================================
    // Realisation
    // ======================================================================

    private double _lastOffset = -1;

    private void UpdateViewport(double offset, bool force = false)
    {
        // Sub-pixel changes can't reveal a new column or row, so their viewport
        // walk would be wasted work.
        if (!force && Math.Abs(offset - _lastOffset) < 0.5)
        {
            UpdatePinned(offset);
            return;
        }
        _lastOffset = offset;

        double viewH = _scroll.ViewportHeight > 0 ? _scroll.ViewportHeight : ActualHeight;
        // The realised window reaches half a viewport above and below the visible one, so tiles
        // exist before they scroll in.
        double top = offset - viewH * 0.5;
        double bottom = offset + viewH * 1.5;

        HashSet<string> neededCells = new(StringComparer.Ordinal);
        HashSet<int> neededHeaders = new();

        if (_layout.Count > 0 && _columns > 0)
        {
            double rowStep = _side + GalleryMetrics.Spacing;
            int firstSection = SectionAtY(Math.Max(0, top));
            for (int s = firstSection; s < _layout.Count; s++)
            {
                LayoutSection ls = _layout[s];
                if (ls.Top > bottom) break;
                // A header is realised while any part of its 44 px strip is inside the window.
                if (ls.Top + GalleryMetrics.HeaderHeight > top) neededHeaders.Add(s);
                if (ls.Rows == 0) continue;
                // Clamped to row 0, and below to the last row, so sections partly in the window
                // only realise their overlapping rows.
                int firstRow = Math.Max(0, (int)Math.Floor((top - ls.ItemsTop) / rowStep));
                int lastRow = Math.Min(ls.Rows - 1, (int)Math.Floor((bottom - ls.ItemsTop) / rowStep));
                for (int r = firstRow; r <= lastRow; r++)
                {
                    int start = r * _columns;
                    int end = Math.Min(ls.Section.Items.Count, start + _columns);
                    for (int i = start; i < end; i++) neededCells.Add(ls.Section.Items[i].Id);
                }
            }
        }

        // Return cells that left the window.
        foreach (string id in _cells.Keys.Where(id => !neededCells.Contains(id)).ToList())
        {
            GalleryCell cell = _cells[id];
            _cells.Remove(id);
            cell.Clear();
            cell.Visibility = Visibility.Collapsed;
            _cellPool.Push(cell);
        }

        // Realise newly visible cells (bindings untouched when they persist).
        WebDavClient? client = _host?.Client;
        foreach (string id in neededCells)
        {
            if (_cells.ContainsKey(id)) continue;
            // Ids come from the current sections, so each one is present in _flatIndex.
            DavItem item = _flat[_flatIndex[id]];
            GalleryCell cell = _cellPool.Count > 0 ? _cellPool.Pop() : CreateCell();
            cell.Configure(item, _side, client);
            _cells[id] = cell;
            PlaceCell(cell);
            cell.Visibility = Visibility.Visible;
            ApplyState(cell);
        }

        // Headers: return and create.
        foreach (int s in _headers.Keys.Where(s => !neededHeaders.Contains(s)).ToList())
        {
            RecycleHeader(_headers[s]);
            _headers.Remove(s);
        }
        foreach (int s in neededHeaders)
        {
            if (!_headers.TryGetValue(s, out GalleryHeader? h))
            {
                h = _headerPool.Count > 0 ? _headerPool.Pop() : CreateHeader();
                h.SectionIndex = s;
                h.Visibility = Visibility.Visible;
                _headers[s] = h;
                ConfigureHeader(h);
            }
            Canvas.SetTop(h, _layout[s].Top);
            h.Width = AvailableWidth;
        }

        UpdatePinned(offset);
    }

    private GalleryCell CreateCell()
    {
        var cell = new GalleryCell(this);
        _canvas.Children.Add(cell);
        return cell;
    }

    private GalleryHeader CreateHeader()
    {
        var header = new GalleryHeader(0);
        header.ToggleClicked += OnHeaderToggle;
        _canvas.Children.Add(header);
        Canvas.SetZIndex(header, 10);
        return header;
    }

    private void RecycleHeader(GalleryHeader header)
    {
        header.Visibility = Visibility.Collapsed;
        header.SectionIndex = -1;
        header.ResetHover();
        _headerPool.Push(header);
    }

    private void PlaceCell(GalleryCell cell)
    {
        if (cell.Item is null || !_flatIndex.TryGetValue(cell.Item.Id, out int flat)) return;
        Rect r = ItemRect(flat);
        // Each cell remembers the side it last measured at. Skipping the
        // re-measure when nothing changed keeps a relayout from walking every
        // cell twice.
        if (cell.Side != _side) cell.Configure(cell.Item, _side, _host?.Client);
        Canvas.SetLeft(cell, r.X);
        Canvas.SetTop(cell, r.Y);
    }

    private void UpdatePinned(double offset)
    {
        if (_layout.Count == 0) { _pinned.Visibility = Visibility.Collapsed; return; }
        int s = SectionAtY(offset);
        LayoutSection ls = _layout[s];
        // The offset is above this section's header, which happens only at the very top, so
        // nothing is pinned.
        if (ls.Top > offset) { _pinned.Visibility = Visibility.Collapsed; return; }

        if (_pinned.SectionIndex != s)
        {
            _pinned.SectionIndex = s;
            ConfigureHeader(_pinned);
        }
        // Once the section's bottom is within 44 px of the top, the pinned header slides up by the
        // overlap. This lets the next section's header push it out instead of the two overlapping.
        double push = Math.Min(0, ls.Bottom - offset - GalleryMetrics.HeaderHeight);
        _pinned.RenderTransform = push < 0 ? new TranslateTransform { Y = push } : null;

        // One reader only: hide the canvas copy of the same section if realised.
        _pinned.Visibility = Visibility.Visible;
        foreach (KeyValuePair<int, GalleryHeader> kv in _headers)
            kv.Value.Opacity = kv.Key == s ? 0 : 1;
    }

    // ======================================================================
    // State presentation (paint only — never replays)
    // ======================================================================

    private void ApplyState(GalleryCell cell)
    {
        if (cell.Item is null) return;
        string id = cell.Item.Id;
        cell.SetState(
            selected: _selection.Contains(id),
            highlighted: _highlighted.Contains(id),
            selectMode: _selectMode,
            favorite: AlbumStore.Shared.IsFavorite(id));
    }

    private void RefreshCells()
    {
        foreach (GalleryCell cell in _cells.Values) ApplyState(cell);
    }

    // ======================================================================
    // Headers
    // ======================================================================

    private void RefreshHeaders()
    {
        foreach (GalleryHeader h in _headers.Values) ConfigureHeader(h);
        if (_pinned.SectionIndex >= 0) ConfigureHeader(_pinned);
    }

    private void ConfigureHeader(GalleryHeader header)
    {
        int s = header.SectionIndex;
        if (s < 0 || s >= _layout.Count) return;
        GallerySection section = _layout[s].Section;

        bool allSelected = section.Items.Count > 0 &&
            section.Items.All(i => _selection.Contains(i.Id));

        // The affordance is an action, not a count.
        header.Configure(section.Title,
            allSelected ? _grouping.DeselectTitle() : _grouping.SelectTitle(),
            pinnedToggle: _selectMode || _selection.Count > 0);
    }

    private void OnHeaderToggle(GalleryHeader header)
    {
        int s = header.SectionIndex;
        if (s < 0 || s >= _layout.Count) return;

        var ids = _layout[s].Section.Items.Select(i => i.Id).ToList();
        var next = new HashSet<string>(_selection, StringComparer.Ordinal);
        if (ids.All(next.Contains)) next.ExceptWith(ids);
        else next.UnionWith(ids);
        // A whole-group toggle must not scroll the page; out-of-view changes
        // repaint those tiles the next time they are realised.
        Commit(next, notifyFocus: false);
    }

    // ======================================================================
    // Move / sort animation (Composition only; no batch, no replay)
    // ======================================================================

    /// <summary>
    /// Change-announced moves. No implicit animation on ordinary scroll/bind.
    /// Toggled off again after 400 ms so the viewer and quick-look opens stay
    /// free of animation.
    /// </summary>
    private void EnableMoveAnimations()
    {
        Compositor c = ElementCompositionPreview.GetElementVisual(this).Compositor;
        Vector3KeyFrameAnimation animation = c.CreateVector3KeyFrameAnimation();
        animation.Target = "Offset";
        animation.InsertExpressionKeyFrame(1f, "this.FinalValue");
        animation.Duration = TimeSpan.FromMilliseconds(250);

        ImplicitAnimationCollection coll = c.CreateImplicitAnimationCollection();
        coll["Offset"] = animation;

        List<GalleryCell> cells = _cells.Values.ToList();
        // This snapshot is reused by the timer below, so exactly the cells that received the
        // animations have them removed. Cells created in between never get them.
        foreach (GalleryCell cell in cells)
            ElementCompositionPreview.GetElementVisual(cell).ImplicitAnimations = coll;

        ViewerUi.After(DispatcherQueue, TimeSpan.FromMilliseconds(400), () =>
        {
            foreach (GalleryCell cell in cells)
                ElementCompositionPreview.GetElementVisual(cell).ImplicitAnimations = null;
        });
    }

    // ======================================================================
    // Pointer input: click, modifier-click, rubber band
    // ======================================================================

    private Point? _bandStart;
    private bool _banding;
    private HashSet<string> _bandBase = new(StringComparer.Ordinal);
    private string? _pendingSingle;
    private DispatcherQueueTimer? _autoScroll;
    private bool _pointerInside;

    private bool IsInside(DependencyObject element)
    {
        for (DependencyObject? d = element; d is not null; d = VisualTreeHelper.GetParent(d))
            if (d == this) return true;
        return false;
    }
    private Point _lastPointer;

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        _pointerInside = true;
        // The 400 ms window bounds how long the focus-cancelling rule in LosingFocus stays active
        // after a press.
        ViewerUi.After(DispatcherQueue, TimeSpan.FromMilliseconds(400), () => _pointerInside = false);

        PointerPoint pp = e.GetCurrentPoint(_canvas);

        // Take keyboard focus on any press, so the page stops owning the keys
        // once the user interacts with the grid.
        Focus(FocusState.Pointer);
        if (!pp.Properties.IsLeftButtonPressed)
        {
            // Non-left mouse buttons stop here; right-click selection is handled by RightTapped.
            // Touch and pen carry on, since their contacts do not report a left button.
            if (e.Pointer.PointerDeviceType == PointerDeviceType.Mouse) return;
        }
        Point p = pp.Position;

        if (IsOverHeader(p)) return;           // the header owns its toggle

        VirtualKeyModifiers mods = e.KeyModifiers;
        bool toggle = mods.HasFlag(VirtualKeyModifiers.Control);
        bool extend = mods.HasFlag(VirtualKeyModifiers.Shift);
        int hit = HitIndex(p);

        _pendingSingle = null;
        if (hit < 0)
        {
            // Touch starts a scroll from empty space; only mouse and pen may
            // rubber-band there.
            if (e.Pointer.PointerDeviceType == PointerDeviceType.Touch) return;
            // A modifier band adds to the current selection. A plain band starts from nothing.
            _bandBase = (toggle || extend)
                ? new HashSet<string>(_selection, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
            // A plain press on empty space clears the selection immediately, even if no band
            // follows.
            if (!toggle && !extend && _selection.Count > 0) Commit(new HashSet<string>(StringComparer.Ordinal));

            _bandStart = p;
            _banding = false;
            _canvas.CapturePointer(e.Pointer);
            e.Handled = true;
            return;
        }

        string id = _flat[hit].Id;

        if (extend && _anchor is not null && _flatIndex.ContainsKey(_anchor))
        {
            // Range from the anchor. The anchor itself does not move, so
            // repeated shift-clicks re-choose the range rather than growing it.
            SelectRange(_anchor, id);
        }
        else if (toggle || (_selectMode && !extend))
        {
            var next = new HashSet<string>(_selection, StringComparer.Ordinal);
            // Remove returns false when the id was absent, which makes this a toggle.
            if (!next.Remove(id)) next.Add(id);
            SetAnchor(id, next);
            Commit(next);
        }
        else if (_selection.Contains(id) && _selection.Count > 1)
        {
            // Could become a drag of the whole set, or collapse to this one on
            // release. Decided then, not now; anchor moves regardless.
            _pendingSingle = id;
            SetAnchor(id, new HashSet<string>(StringComparer.Ordinal));
        }
        else
        {
            var next = new HashSet<string>(StringComparer.Ordinal) { id };
            SetAnchor(id, new HashSet<string>(StringComparer.Ordinal));
            Commit(next);
        }
        _cursor = id;
    }

    private void SetAnchor(string id, HashSet<string> baseSelection)
    {
        _anchor = id;
        _anchorBase = baseSelection;
    }

    private void SelectRange(string from, string to)
    {
        int a = _flatIndex[from], b = _flatIndex[to];
        var next = new HashSet<string>(_anchorBase, StringComparer.Ordinal);
        for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++) next.Add(_flat[i].Id);
        Commit(next);
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (_bandStart is not { } start) return;
        Point p = e.GetCurrentPoint(_canvas).Position;
        _lastPointer = e.GetCurrentPoint(_scroll).Position;
        // Under 3 px of movement the press counts as a click on empty space, not a band.
        if (!_banding && Math.Abs(p.X - start.X) < 3 && Math.Abs(p.Y - start.Y) < 3) return;

        _banding = true;
        UpdateBand(p);
        EnsureAutoScroll();
    }

    private void UpdateBand(Point p)
    {
        if (_bandStart is not { } start) return;
        var rect = new Rect(start, p);

        _band.Visibility = Visibility.Visible;
        Canvas.SetLeft(_band, rect.X);
        Canvas.SetTop(_band, rect.Y);
        _band.Width = rect.Width;
        _band.Height = rect.Height;

        var hit = ItemsInRect(rect);

        // Dragging over something already selected cannot deselect it
        // within this stroke.
        hit.ExceptWith(_bandBase);

        _highlighted = hit;
        RefreshCells();
    }

    private HashSet<string> ItemsInRect(Rect rect)
    {
        var hit = new HashSet<string>(StringComparer.Ordinal);
        if (_layout.Count == 0) return hit;

        double rowStep = _side + GalleryMetrics.Spacing;
        // Clamp to the grid's real column span first. A drag far to the left,
        // right or below would otherwise walk a runaway range and freeze the
        // app — and there is nothing to select out there anyway.
        int firstCol = Math.Max(0, (int)Math.Floor((rect.X - GalleryMetrics.SideInset) / _columnStep));
        // The column range is clamped to the real columns. If the band lies wholly left or right
        // of them, the range is empty.
        int lastCol = Math.Min(_columns - 1, (int)Math.Floor((rect.Right - GalleryMetrics.SideInset) / _columnStep));
        if (lastCol < firstCol) return hit;

        int firstSection = SectionAtY(Math.Max(0, rect.Y));
        for (int si = firstSection; si < _layout.Count; si++)
        {
            LayoutSection ls = _layout[si];
            // Sections are ordered by Top, so the first one starting below the band ends the walk.
            if (ls.ItemsTop > rect.Bottom) break;
            int firstRow = Math.Max(0, (int)Math.Floor((rect.Y - ls.ItemsTop) / rowStep));
            for (int r = firstRow; r < ls.Rows; r++)
            {
                double rowY = ls.ItemsTop + r * rowStep;
                if (rowY > rect.Bottom) break;
                if (rowY + _side < rect.Y) continue;

                for (int c = firstCol; c <= lastCol; c++)
                {
                    double colX = GalleryMetrics.SideInset + c * _columnStep;
                    if (colX > rect.Right || colX + _side < rect.X) continue;
                    int local = r * _columns + c;
                    if (local < ls.Section.Items.Count) hit.Add(ls.Section.Items[local].Id);
                }
            }
        }
        return hit;
    }

    private void EnsureAutoScroll()
    {
        if (_autoScroll is not null) return;
        _autoScroll = DispatcherQueue.CreateTimer();
        _autoScroll.Interval = TimeSpan.FromMilliseconds(16);
        _autoScroll.Tick += (_, _) =>
        {
            if (!_banding) { StopAutoScroll(); return; }

            double height = _scroll.ViewportHeight;
            double y = _lastPointer.Y;
            double dy = 0;
            // The top 44 px are treated as outside because the pinned header covers them. Speed
            // grows with distance at half a pixel per pixel plus 2, capped at 40 px per 16 ms
            // tick; for example, y = 0 scrolls 24 px per tick.
            if (y < GalleryMetrics.HeaderHeight) dy = -Math.Min(40, (GalleryMetrics.HeaderHeight - y) / 2 + 2);
            else if (y > height) dy = Math.Min(40, (y - height) / 2 + 2);
            if (dy == 0) return;

            double to = Math.Clamp(_scroll.VerticalOffset + dy, 0, _scroll.ScrollableHeight);
            _scroll.ChangeView(null, to, null, disableAnimation: true);
            // _lastPointer is in viewport coordinates, so adding the new offset converts it to
            // canvas coordinates. The band then follows the content as it scrolls.
            UpdateBand(new Point(_lastPointer.X, _lastPointer.Y + to));
        };
        _autoScroll.Start();
    }

    private void StopAutoScroll()
    {
        _autoScroll?.Stop();
        _autoScroll = null;
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (_bandStart is not null)
        {
            EndBand(commit: true);
            // EndBand runs before the capture is released. The release raises PointerCaptureLost,
            // whose EndBand call is then a no-op because _bandStart is already null.
            _canvas.ReleasePointerCapture(e.Pointer);
            return;
        }
        if (_pendingSingle is { } id)
        {
            _pendingSingle = null;
            Commit(new HashSet<string>(StringComparer.Ordinal) { id });
        }
    }

    private void EndBand(bool commit)
    {
        if (_bandStart is null) return;
        _bandStart = null;
        StopAutoScroll();
        _band.Visibility = Visibility.Collapsed;

        if (_banding && commit)
        {
            // The committed selection is the stroke's base plus whatever the band highlighted.
            var result = new HashSet<string>(_bandBase, StringComparer.Ordinal);
            result.UnionWith(_highlighted);
            _highlighted = new HashSet<string>(StringComparer.Ordinal);
            Commit(result);
            RefreshCells();
        }
        _banding = false;
        _highlighted = new HashSet<string>(StringComparer.Ordinal);
    }

    private void OnDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        Point p = e.GetPosition(_canvas);
        if (IsOverHeader(p)) return;
        int hit = HitIndex(p);
        if (hit < 0 || _selectMode) return;
        e.Handled = true;
        _host?.Open(_flat[hit]);
    }

    private void OnRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        Point p = e.GetPosition(_canvas);
        if (IsOverHeader(p)) return;
        int hit = HitIndex(p);
        if (hit < 0) return;
        e.Handled = true;

        string id = _flat[hit].Id;
        if (!_selection.Contains(id))
        {
            var next = _selectMode
                ? new HashSet<string>(_selection, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
            next.Add(id);
            SetAnchor(id, new HashSet<string>(StringComparer.Ordinal));
            Commit(next);
        }
        _cursor = id;

        if (_cells.TryGetValue(id, out GalleryCell? cell))
            _host?.ShowContextMenu(SelectedItems(), cell, e.GetPosition(cell));
    }

    private void OnContextRequested(UIElement sender, ContextRequestedEventArgs args)
    {
        // Right-tap is handled above; this is the keyboard Menu key.
        if (args.TryGetPosition(this, out _)) return;
        List<DavItem> items = SelectedItems();
        if (items.Count == 0) return;
        args.Handled = true;

        // The menu opens at the focused item if it is selected, otherwise at the first selected
        // item in display order.
        string id = _cursor is not null && _selection.Contains(_cursor) ? _cursor : items[0].Id;
        ScrollIntoView(_flatIndex[id]);
        // A forced pass makes sure the target cell is realised, so the menu has an element to
        // anchor to.
        UpdateViewport(_scroll.VerticalOffset, force: true);
        if (_cells.TryGetValue(id, out GalleryCell? cell))
            _host?.ShowContextMenu(items, cell, new Point(cell.Side / 2, cell.Side / 2));
    }

    // ======================================================================
    // Zoom + keyboard
    // ======================================================================

    private void OnWheel(object sender, PointerRoutedEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(VirtualKeyModifiers.Control)) { _wheelTotal = 0; return; }
        e.Handled = true;
        PointerPointProperties props = e.GetCurrentPoint(this).Properties;
        if (props.IsHorizontalMouseWheel) return;

        _wheelTotal += props.MouseWheelDelta;
        // The threshold of 100 is below one standard wheel notch (120), so each notch zooms once,
        // while smooth trackpad deltas accumulate until they add up to one step.
        if (_wheelTotal >= WheelZoomThreshold)
        {
            _host?.Zoom(+1);
            _wheelTotal = 0;
        }
        else if (_wheelTotal <= -WheelZoomThreshold)
        {
            _host?.Zoom(-1);
            _wheelTotal = 0;
        }
    }
    private double _wheelTotal;
    private const double WheelZoomThreshold = 100;

    private static bool IsDown(VirtualKey key)
        => Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        bool ctrl = IsDown(VirtualKey.Control), shift = IsDown(VirtualKey.Shift), alt = IsDown(VirtualKey.Menu);
        bool plain = !ctrl && !shift && !alt;

        switch (e.Key)
        {
            case VirtualKey.Space when plain:
                e.Handled = true;
                // Auto-repeat of a held Space is ignored, so quick-look toggles only once per
                // press.
                if (!e.KeyStatus.WasKeyDown) _host?.QuickLook();
                break;

            case VirtualKey.Enter when plain:
                e.Handled = true;
                _host?.OpenSelected();
                break;

            case VirtualKey.Delete when !shift && !alt:
            case VirtualKey.Back when !shift && !alt:
                // Shift and Alt combinations are left alone so they never
                // become a destructive action.
                e.Handled = true;
                // Ctrl+Delete and Ctrl+Back still delete; only Shift and Alt are excluded.
                var doomed = SelectedItems();
                if (doomed.Count > 0) _host?.Delete(doomed);
                break;

            case VirtualKey.Escape:
                e.Handled = true;
                _host?.Escape();
                break;

            case VirtualKey.A when ctrl && !alt:
                e.Handled = true;
                Commit(_flat.Select(i => i.Id).ToHashSet(StringComparer.Ordinal));
                break;

            case VirtualKey.Left when !ctrl && !alt:
            case VirtualKey.Right when !ctrl && !alt:
            case VirtualKey.Up when !ctrl && !alt:
            case VirtualKey.Down when !ctrl && !alt:
                e.Handled = true;
                MoveSelection(e.Key, extend: shift);
                break;
        }
    }

    private void MoveSelection(VirtualKey key, bool extend)
    {
        if (_flat.Count == 0) return;

        int current;
        if (_cursor is not null && _flatIndex.TryGetValue(_cursor, out current)) { }
        else
        {
            // Nothing focused yet: start from the last selected item, or the
            // first item, so the arrows always do something sensible.
            var sel = SelectedItems();
            // Falls back to the last selected item in display order, or to -1 when nothing is
            // selected, which selects the first item.
            current = sel.Count > 0 ? _flatIndex[sel[^1].Id] : -1;
        }

        int target;
        if (current < 0)
        {
            target = 0;
        }
        else
        {
            int section = SectionOfFlat(current);
            LayoutSection ls = _layout[section];
            int local = current - ls.FlatStart;
            int row = local / _columns, col = local % _columns;

            switch (key)
            {
                // Left and Right walk the flat order, so they cross section boundaries and stop at
                // either end.
                case VirtualKey.Left: target = Math.Max(0, current - 1); break;
                case VirtualKey.Right: target = Math.Min(_flat.Count - 1, current + 1); break;
                case VirtualKey.Up:
                    // Moves up within the section, keeping the column.
                    if (row > 0) target = ls.FlatStart + (row - 1) * _columns + col;
                    else
                    {
                        int s = section - 1;
                        while (s >= 0 && _layout[s].Rows == 0) s--;
                        if (s < 0) { target = current; break; }
                        LayoutSection prev = _layout[s];
                        int r = prev.Rows - 1;
                        // Jumps to the previous non-empty section's last row, in the same column,
                        // or to its last item if that row is shorter.
                        target = prev.FlatStart + Math.Min(prev.Section.Items.Count - 1, r * _columns + col);
                    }
                    break;
                default: // Down
                    // The row below may be partial, so the column is clamped to the section's last
                    // item.
                    if (row + 1 < ls.Rows)
                        target = ls.FlatStart + Math.Min(ls.Section.Items.Count - 1, (row + 1) * _columns + col);
                    else
                    {
                        int s = section + 1;
                        while (s < _layout.Count && _layout[s].Rows == 0) s++;
                        if (s >= _layout.Count) { target = current; break; }
                        LayoutSection next = _layout[s];
                        // Entering the next non-empty section lands on its first row, clamped when
                        // that row has fewer items than the column.
                        target = next.FlatStart + Math.Min(next.Section.Items.Count - 1, col);
                    }
                    break;
            }
        }

        string id = _flat[target].Id;
        if (extend && _anchor is not null && _flatIndex.ContainsKey(_anchor)) SelectRange(_anchor, id);
        else
        {
            SetAnchor(id, new HashSet<string>(StringComparer.Ordinal));
            Commit(new HashSet<string>(StringComparer.Ordinal) { id });
        }
        _cursor = id;
        // Scroll only as far as needed, never animated.
        ScrollIntoView(target);
    }

    // ======================================================================
    // Chrome hooks
    // ======================================================================

    /// Bring a flat index fully into view. A no-op when it already is, so the
    /// user's own scrolling is never fought.
    public void ScrollIntoView(int flat)
    {
        Rect r = ItemRect(flat);
        double top = _scroll.VerticalOffset;
        double viewH = _scroll.ViewportHeight;
        double? target = null;
        // An item under the 44 px header strip is brought down to 6 px below it.
        if (r.Y < top + GalleryMetrics.HeaderHeight)
            target = Math.Max(0, r.Y - GalleryMetrics.HeaderHeight - 6);
        else if (r.Bottom > top + viewH - _bottomInset)
            target = r.Bottom - viewH + _bottomInset + 6;
        if (target is { } t)
        {
            _scroll.ChangeView(null, t, null, disableAnimation: true);
            UpdateViewport(t, force: true);
        }
    }

    /// Bring one item into view, if it is in the current layout.
    public void ScrollIntoView(string id)
    {
        if (_flatIndex.TryGetValue(id, out int flat)) ScrollIntoView(flat);
    }

    /// Called by a cell when the user starts dragging it out of the grid.
    internal void OnCellDragStarting(GalleryCell cell, DragStartingEventArgs e)
    {
        WebDavClient? client = _host?.Client;
        if (client is null || cell.Item is null) { e.Cancel = true; return; }

        // A drag keeps the whole selection; no collapse to one item on release.
        _pendingSingle = null;

        // Dragging a cell that is not selected drags only that cell and leaves the selection
        // alone.
        var items = _selection.Contains(cell.Item.Id) ? SelectedItems() : new List<DavItem> { cell.Item };
        GalleryDragOut.Fill(e, items, client);
    }

    public FrameworkElement Anchor => this;

    public FrameworkElement? CellFor(string id) => _cells.TryGetValue(id, out var cell) ? cell : null;
}
