/*
 * Shows two members of a duplicate group side by side, with a shared zoom and pan, a strip of
 * thumbnails for picking the right-hand member, and a table of details comparing the pair. The
 * left member is the one being kept and the right one is being compared against it. Tapping a
 * thumbnail, the arrow keys or a keep button changes `_left` and `_right` and then calls
 * `Refresh`, which rebuilds the strip, the details and the transform together. All zoom input
 * (buttons, keys, wheel, pinch, double tap, drag) goes through `_scale` and `_offset` and is drawn
 * by `Apply`. Keep buttons write into the caller's `_selection` set and report the change through
 * `_onChange`.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Search;
using CaldeTo.Views.Search;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.Foundation;
using Windows.System;

namespace CaldeTo.Views.Duplicates;

/// <summary>Comparación detallada: lado a lado, visor interactivo y fila de variantes.</summary>
internal sealed class CompareView : UserControl
{
    private const double MaxScale = 6;

    private readonly Window _window;
    private readonly DuplicateGroupVM _group;
    /// <summary>
    /// Null means the view only compares: no keep buttons are built, and no member is dimmed or
    /// marked as selected.
    /// </summary>
    private readonly HashSet<string>? _selection;
    private readonly Action _onChange;
    /// <summary>
    /// Paths of the members shown in the left and right panes; `Member` looks them up again
    /// whenever the details are rebuilt.
    /// </summary>
    private string _left, _right;

    private readonly ComparePane _leftPane;
    private readonly ComparePane _rightPane;
    private readonly ScrollViewer _stripScroll;
    private readonly ScrollViewer _detailsScroll;
    private readonly RowDefinition _detailsRow;
    /// <summary>
    /// Upper limit for the height of the details row, so the `SizeChanged` handler can shrink it
    /// but never grow it past this value.
    /// </summary>
    private readonly double _idealDetails;

    // El zoom y el desplazamiento son el mismo crop en los dos visores.
    private double _scale = 1, _baseScale = 1;
    /// <summary>
    /// `_offset` is stored in unscaled units and is multiplied by `_scale` in `Apply`;
    /// `_baseOffset` is the offset at the start of the current drag.
    /// </summary>
    private Point _offset, _baseOffset;
    /// <summary>
    /// Pointer position where the current drag began, or null when no drag is in progress.
    /// </summary>
    private Point? _dragStart;

    private readonly TextBlock _distance = SearchUi.Tabular(new TextBlock
    {
        FontSize = 11, Foreground = SearchUi.Secondary, HorizontalAlignment = HorizontalAlignment.Center
    });

    private readonly Grid _panes = new Grid
    {
        ColumnSpacing = 2, MinHeight = 300, Background = new SolidColorBrush(Microsoft.UI.Colors.Black)
    };

    private readonly StackPanel _strip = new StackPanel
    {
        Orientation = Orientation.Horizontal, Spacing = 8, Padding = new Thickness(16, 8, 16, 8)
    };

    private readonly StackPanel _details = new StackPanel { Padding = new Thickness(0, 6, 0, 0) };

    public CompareView(Window window, DuplicateGroupVM group, HashSet<string>? selection, Action onChange)
    {
        (_window, _group, _selection, _onChange) = (window, group, selection, onChange);
        // The control must be a tab stop for the `Focus` call in `Loaded` to succeed, and it needs
        // focus to receive the keyboard shortcuts.
        IsTabStop = true;
        UseSystemFocusVisuals = false; // el rectángulo punteado del foco es ruido aquí

        // The left side starts on the first member that is not in the selection, which is the one
        // being kept, and falls back to the first member if every member is selected.
        var kept = group.Members.FirstOrDefault(m => !(selection?.Contains(m.Path) ?? false)) ?? group.Members[0];
        _left = kept.Path;
        // If the group has only one path, both panes show the same member.
        _right = group.Members.FirstOrDefault(m => m.Path != kept.Path)?.Path ?? kept.Path;

        // There is more room when a selection is given, because the keep buttons are added under
        // the detail rows.
        _idealDetails = selection is null ? 300 : 360;

        // Cabecera: distancia centrada; zoom a la izquierda (3 botones soldados); Hecho a la derecha.
        var titleColumn = new StackPanel { Spacing = 1, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        titleColumn.Children.Add(new TextBlock { Text = Loc.T("Comparar"), FontSize = 14, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        titleColumn.Children.Add(_distance);

        var zoom = new Grid { Width = 110, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center };
        for (var i = 0; i < 3; i++) zoom.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddZoomButton(zoom, 0, "\uE71F", Loc.T("Alejar"), () => Zoom(1 / 1.5));
        AddZoomButton(zoom, 1, "\uE71E", Loc.T("Tamaño ajustado"), () => ResetZoom(true));
        AddZoomButton(zoom, 2, "\uE8A3", Loc.T("Acercar"), () => Zoom(1.5));
        var done = new Button { Content = Loc.T("Hecho"), Style = (Style)Application.Current.Resources["AccentButtonStyle"], HorizontalAlignment = HorizontalAlignment.Right, AllowFocusOnInteraction = false };
        done.Click += delegate { _window.Close(); };

        var header = new Grid { Padding = new Thickness(16, 10, 16, 10), Children = { titleColumn, zoom, done } };

        // Panes
        _leftPane = new ComparePane();
        _rightPane = new ComparePane();
        _panes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _panes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_rightPane, 1);
        _panes.Children.Add(_leftPane);
        _panes.Children.Add(_rightPane);
        _panes.PointerWheelChanged += OnWheel;
        _panes.PointerPressed += OnPointerPressed;
        _panes.PointerMoved += OnPointerMoved;
        _panes.PointerReleased += OnPointerReleased;
        _panes.PointerCaptureLost += (_, _) => EndDrag();
        // A double tap while zoomed resets the view. At fit size it jumps straight to 2.5× and
        // leaves the offset as it is.
        _panes.DoubleTapped += (_, _) => { if (_scale > 1) ResetZoom(true); else { _scale = _baseScale = 2.5; Apply(true); } };
        _panes.ManipulationMode = ManipulationModes.Scale;
        _panes.ManipulationDelta += (_, e) =>
        {
            // The pinch delta is relative to the previous event, so it multiplies the current
            // scale. `_baseScale` is only committed when the gesture completes.
            _scale = Math.Clamp(_scale * e.Delta.Scale, 1, MaxScale);
            Apply(false);
        };
        _panes.ManipulationCompleted += (_, _) =>
        {
            _baseScale = _scale;
            // A pinch that ends within 1% of fit size snaps back and also clears any pan offset.
            if (_scale <= 1.01) ResetZoom(true);
        };

        // Fila de variantes.
        _stripScroll = new ScrollViewer { Content = _strip, HorizontalScrollMode = ScrollMode.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Visibility = group.Members.Count > 2 ? Visibility.Visible : Visibility.Collapsed };
        _detailsScroll = new ScrollViewer { Content = _details, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };

        _detailsRow = new RowDefinition { Height = new GridLength(_idealDetails), MinHeight = 200, MaxHeight = 400 };
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 300 });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(_detailsRow);
        var divider = SearchUi.HorizontalDivider();
        Grid.SetRow(_panes, 1); Grid.SetRow(_stripScroll, 2); Grid.SetRow(divider, 3); Grid.SetRow(_detailsScroll, 4);
        root.Children.Add(header); root.Children.Add(_panes); root.Children.Add(_stripScroll); root.Children.Add(divider); root.Children.Add(_detailsScroll);
        root.SizeChanged += (_, e) =>
        {
            // The 1 accounts for the divider row, and 300 keeps the panes at their minimum height.
            var above = header.ActualHeight + (_stripScroll.Visibility == Visibility.Visible ? _stripScroll.ActualHeight : 0) + 1;
            // Example: a height of 900, a header of 50 and a hidden strip give 900 − 51 − 300 =
            // 549, which is clamped to 300 when there is no selection. Both possible upper bounds
            // (300 and 360) are at least 200, so the clamp range is always valid.
            _detailsRow.Height = new GridLength(Math.Clamp(e.NewSize.Height - above - 300, 200, _idealDetails));
        };

        Content = root;

        // `PreviewKeyDown` sees keys before the child controls, so arrow keys reach `CycleRight`
        // even over the scroll viewers.
        PreviewKeyDown += OnKeyDown;
        Loaded += (_, _) => Focus(FocusState.Programmatic);

        Refresh();
    }

    private DuplicateMember? Member(string path) => _group.Members.FirstOrDefault(m => m.Path == path);

    private static void AddZoomButton(Grid host, int column, string glyph, string tip, Action action)
    {
        var button = new Button
        {
            Content = new FontIcon { Glyph = glyph, FontSize = 14 },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0, 5, 0, 5),
            CornerRadius = column switch { 0 => new CornerRadius(4, 0, 0, 4), 2 => new CornerRadius(0, 4, 4, 0), _ => new CornerRadius(0) },
            AllowFocusOnInteraction = false
        };
        ToolTipService.SetToolTip(button, tip);
        button.Click += delegate { action(); };
        Grid.SetColumn(button, column);
        host.Children.Add(button);
    }

    // ── Estado ──

    private void Refresh()
    {
        // If `Distance` returns null for the pair, the text is empty and the next line collapses
        // the line of text.
        _distance.Text = _group.Distance(_left, _right) is { } d ? Loc.F("Distancia %@", SearchUi.Number(d, 3)) : "";
        _distance.Visibility = _distance.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        _leftPane.Show(_left, _selection?.Contains(_left));
        _rightPane.Show(_right, _selection?.Contains(_right));

        RebuildStrip();
        RebuildDetails();
        // Reapplies the current transform so the panes that were just loaded match the shared zoom
        // and pan.
        Apply(false);
    }

    private void RebuildStrip()
    {
        // The strip is hidden for groups of two or fewer, so it is never filled in that case.
        if (_group.Members.Count <= 2) return;
        _strip.Children.Clear();
        foreach (var member in _group.Members)
        {
            var thumb = new CloudThumb { RelPath = member.Path, Width = 56, Height = 56, CornerRadius = new CornerRadius(8) };
            // Members in the selection are shown at 60% opacity.
            var host = new Grid { Width = 56, Height = 56, Opacity = _selection?.Contains(member.Path) ?? false ? 0.6 : 1 };
            host.Children.Add(thumb);
            host.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(3), IsHitTestVisible = false,
                BorderBrush = member.Path == _right ? SearchUi.Accent : member.Path == _left ? SearchUi.Green : null
            });
            // A transparent background makes the whole 56×56 cell respond to taps, not just the
            // painted thumbnail.
            host.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            ToolTipService.SetToolTip(host, member.Item.Name);
            var path = member.Path;
            // `path` is copied per iteration so each handler keeps its own member. Tapping the
            // left member does nothing, because a member cannot be compared with itself.
            host.Tapped += delegate { if (path == _left) return; _right = path; Refresh(); };
            _strip.Children.Add(host);
        }
    }

    private void CycleRight(int delta)
    {
        // The cycle only covers non-left members. With one other member there is nothing to switch
        // to.
        var others = _group.Members.Select(m => m.Path).Where(p => p != _left).ToList();
        if (others.Count <= 1) return;
        var i = others.IndexOf(_right);
        if (i < 0) return;
        // The double modulo keeps the index non-negative. For example, with 3 others, i = 0 and
        // delta = −1 give ((−1 % 3) + 3) % 3 = 2, so the cycle wraps to the last member.
        _right = others[((i + delta) % others.Count + others.Count) % others.Count];
        Refresh();
    }

    // ── Zoom / pan ──

    private void Zoom(double factor)
    {
        _scale = Math.Clamp(_scale * factor, 1, MaxScale);
        _baseScale = _scale;
        // Zooming out to fit also clears the pan. For example, 1.5 × (1/1.5) = 1 triggers the
        // reset, while 2 × (1/1.5) ≈ 1.33 stays zoomed.
        if (_scale <= 1.01) ResetZoom(true); else Apply(true);
    }

    private void ResetZoom(bool animated)
    {
        _scale = _baseScale = 1;
        _offset = _baseOffset = new Point();
        Apply(animated);
    }

    private void Apply(bool animated)
    {
        // The translation is the offset times the scale, so one crop in unscaled coordinates is
        // shown identically in both panes.
        _leftPane.SetTransform(_scale, _offset.X * _scale, _offset.Y * _scale, animated);
        _rightPane.SetTransform(_scale, _offset.X * _scale, _offset.Y * _scale, animated);
    }

    private void OnWheel(object _, PointerRoutedEventArgs e)
    {
        // Ctrl+rueda es el zoom estándar de una vista de imagen; la rueda sola queda libre.
        if (!e.KeyModifiers.HasFlag(VirtualKeyModifiers.Control)) return;
        var delta = e.GetCurrentPoint(_panes).Properties.MouseWheelDelta;
        // The factor grows exponentially with the wheel delta. One notch of 120 gives 1.0015^120 ≈
        // 1.20× in and its inverse out.
        _scale = Math.Clamp(_scale * Math.Pow(1.0015, delta), 1, MaxScale);
        _baseScale = _scale;
        if (_scale <= 1.01) ResetZoom(false); else Apply(false);
        e.Handled = true;
    }

    private void OnPointerPressed(object _, PointerRoutedEventArgs e)
    {
        // Panning is only possible while zoomed in. At fit size the press is not captured.
        if (_scale <= 1) return;
        _dragStart = e.GetCurrentPoint(_panes).Position;
        _panes.CapturePointer(e.Pointer);
    }

    private void OnPointerMoved(object _, PointerRoutedEventArgs e)
    {
        if (_dragStart is not { } start || _scale <= 1) return;
        var point = e.GetCurrentPoint(_panes).Position;
        // Pointer movement is divided by the scale because `Apply` multiplies it back. At 2×, a
        // 100-pixel drag adds 50 to the offset, and the image moves 100 pixels, following the
        // pointer.
        _offset = new Point(_baseOffset.X + (point.X - start.X) / _scale, _baseOffset.Y + (point.Y - start.Y) / _scale);
        Apply(false);
    }

    private void OnPointerReleased(object _, PointerRoutedEventArgs e)
    {
        _panes.ReleasePointerCapture(e.Pointer);
        EndDrag();
    }

    private void EndDrag()
    {
        _dragStart = null;
        // Commits the offset so that the next drag continues from where this one ended.
        _baseOffset = _offset;
    }

    private void OnKeyDown(object _, KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Left: CycleRight(-1); break;
            case VirtualKey.Right: CycleRight(1); break;
            case VirtualKey.Add: case (VirtualKey)187: Zoom(1.5); break;
            case VirtualKey.Subtract: case (VirtualKey)189: Zoom(1 / 1.5); break;
            case VirtualKey.Number0: case VirtualKey.NumberPad0: ResetZoom(true); break;
            case VirtualKey.Enter: case VirtualKey.Escape: _window.Close(); break;
            // Unhandled keys return before `e.Handled` is set, so they pass on to other handlers.
            default: return;
        }
        e.Handled = true;
    }

    // ── Detalles ──

    private void RebuildDetails()
    {
        _details.Children.Clear();
        // If either path is no longer in the group, the details stay empty.
        if (Member(_left) is not { } a || Member(_right) is not { } b) return;

        // Each row takes one formatter and one "better" test. The test runs in both directions,
        // and the side it favours is shown highlighted. Missing pixel counts are treated as 0.
        Row(Loc.T("Resolución"), new[] { a, b }, m => m.Original is { } o && o.Width is { } w && o.Height is { } h ? $"{w}×{h}" : null,
            (x, y) => (x.Pixels ?? 0) > (y.Pixels ?? 0));
        Row(Loc.T("Tamaño"), new[] { a, b }, m => m.Original?.FileSize is { } s ? Format.Bytes(s) : null,
            (x, y) => (x.BytesPerPixel ?? 0) > (y.BytesPerPixel ?? 0) * 1.1);
        Row(Loc.T("Formato"), new[] { a, b }, m => m.Original?.FileType is { } t ? FormatName(t) : ExtensionName(m.Path),
            (_, _) => false);
        // Shows "Sin datos" when metadata exists but has no camera, and a dash when there is no
        // metadata at all. The highlight goes to the side with camera data when the other has
        // none.
        Row(Loc.T("Cámara"), new[] { a, b }, m => m.Original is not null ? m.Original.Camera ?? Loc.T("Sin datos") : null,
            (x, y) => x.Original?.Camera is not null && y.Original?.Camera is null);
        // Sharpness needs a 15% lead to be highlighted.
        Row(Loc.T("Nitidez"), new[] { a, b }, m => m.Info is { } info ? SearchUi.Number(info.Sharpness, 0) : null,
            (x, y) => (x.Info?.Sharpness ?? 0) > (y.Info?.Sharpness ?? 0) * 1.15);
        Row(Loc.T("Fecha"), new[] { a, b }, m => SearchUi.AbbreviatedDateTime(m.Date, true), (_, _) => false);
        Row(Loc.T("Dónde"), new[] { a, b }, m => "/" + m.Folder, (_, _) => false);
        Row(Loc.T("Nombre"), new[] { a, b }, m => m.Item.Name, (_, _) => false);

        // Keep buttons appear only when the view was given a selection to edit.
        if (_selection is not null)
        {
            var actions = new Grid { ColumnSpacing = 16, Padding = new Thickness(16, 12, 16, 14) };
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var keepA = KeepButton(a); var keepB = KeepButton(b);
            Grid.SetColumn(keepB, 1);
            actions.Children.Add(keepA); actions.Children.Add(keepB);
            _details.Children.Add(actions);
        }
    }

    private void Row(string title, DuplicateMember[] pair, Func<DuplicateMember, string?> value, Func<DuplicateMember, DuplicateMember, bool> better)
    {
        var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(16, 6, 16, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var label = new TextBlock { Text = title, FontSize = 11, Foreground = SearchUi.Secondary, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Each side is tested against the other, so with a relative margin at most one of the two
        // cells is highlighted.
        var left = Cell(value(pair[0]), better(pair[0], pair[1]));
        var right = Cell(value(pair[1]), better(pair[1], pair[0]));
        Grid.SetColumn(label, 1); Grid.SetColumn(right, 2);
        row.Children.Add(left); row.Children.Add(label); row.Children.Add(right);
        var divider = SearchUi.HorizontalDivider();
        divider.Margin = new Thickness(16, 0, 16, 0);
        divider.VerticalAlignment = VerticalAlignment.Bottom;
        // The divider shares the row's grid and is aligned to the bottom, so it draws a line under
        // the row without adding height.
        _details.Children.Add(new Grid { Children = { row, divider } });
    }

    private static TextBlock Cell(string? text, bool highlighted) => SearchUi.Tabular(new TextBlock
    {
        Text = text ?? "—", FontSize = 13, FontWeight = highlighted ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = highlighted ? SearchUi.Green : SearchUi.Primary,
        TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch,
        TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis,
        IsTextSelectionEnabled = true
    });

    private Button KeepButton(DuplicateMember m)
    {
        // `selected` means the path is in the selection. Such members get the secondary colour and
        // the other glyph instead of green.
        var selected = _selection?.Contains(m.Path) ?? false;
        var color = selected ? SearchUi.Secondary : SearchUi.Green;
        var button = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12, 9, 12, 9), AllowFocusOnInteraction = false };
        button.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new FontIcon { Glyph = selected ? "\uEA3A" : "\uEC61", FontSize = 16, Foreground = color },
                new TextBlock { Text = Loc.T("Conservar"), Foreground = color, FontSize = 14 }
            }
        };
        button.Click += delegate
        {
            if (_selection is null) return;
            // First removes every member of the group from the selection, then adds all except
            // `m`, so exactly one member of the group is left out of the set no matter what it
            // held before.
            foreach (var x in _group.Members) _selection.Remove(x.Path);
            foreach (var x in _group.Members.Where(x => x.Path != m.Path)) _selection.Add(x.Path);
            _onChange();
            // Swaps the panes if the kept member was on the right, so the kept member is always
            // shown on the left.
            if (m.Path == _right) (_left, _right) = (_right, _left);
            Refresh();
        };
        return button;
    }

    private static string FormatName(string uti)
    {
        // Checks are done in order by substring, so any identifier containing "heic" or "heif"
        // reports HEIC before the other checks run.
        if (uti.Contains("heic") || uti.Contains("heif")) return "HEIC";
        if (uti.Contains("jpeg")) return "JPEG";
        if (uti.Contains("png")) return "PNG";
        if (uti.Contains("raw") || uti.Contains("dng")) return "RAW";
        // The fallback uses the last dot-separated segment in upper case, for example
        // "public.tiff" gives "TIFF".
        return uti.Split('.').Last().ToUpperInvariant();
    }

    private static string? ExtensionName(string path)
    {
        var extension = Path.GetExtension(path).TrimStart('.');
        // A path with no extension returns null, and the cell then shows a dash. For example,
        // "x/photo.jpg" gives "JPG".
        return extension.Length == 0 ? null : extension.ToUpperInvariant();
    }
}
