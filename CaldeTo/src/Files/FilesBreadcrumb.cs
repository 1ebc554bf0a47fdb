/*
 * Builds a horizontally scrolling path bar from Segments, with a root crumb at depth 0 followed by
 * a separator glyph and a crumb for each segment at depths 1 to n. Setting Segments rebuilds every
 * child and then, at low dispatcher priority, scrolls to the far right so the deepest crumb stays
 * in view. Each crumb shades on hover and press, and a release that follows a press on the same
 * crumb raises Selected with that crumb's depth. When DropFiles is set, every crumb also accepts
 * local file drops through FilesDrop and passes the depth and the dropped paths to DropFiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Localization;
using Windows.UI;
using Loc = CaldeTo.Core.Localization.Loc;

namespace CaldeTo.Views.Files;

/// <summary>Breadcrumb de la ruta: Archivos &gt; dir &gt; subdir.
/// Un clic o pulsación dispara <see cref="Selected"/> con la profundidad.</summary>
public sealed class FilesBreadcrumb : UserControl
{
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _row = new()
    {
        Orientation = Orientation.Horizontal, Spacing = 2, Padding = new Thickness(2, 0, 2, 0),
    };
    /// <summary>
    /// Starts empty, and the bar has no children until Segments is first assigned, because only the
    /// setter calls Rebuild.
    /// </summary>
    private IReadOnlyList<string> _segments = Array.Empty<string>();

    public FilesBreadcrumb()
    {
        _scroll = new ScrollViewer
        {
            Content = _row,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Content = _scroll;
        // Compact is init-only, so its value is fixed by the time Loaded sets the height.
        Loaded += (_, _) => Height = Compact ? 22 : 24;

        // Con mouse el pan horizontal es por rueda arriba/abajo; sin eso la
        // profundidad más larga no se alcanza.
        _scroll.PointerWheelChanged += (_, e) =>
        {
            // The vertical wheel delta becomes a horizontal offset: a delta of 120 moves the view
            // 120 pixels left, and -120 moves it 120 pixels right.
            var delta = e.GetCurrentPoint(_scroll).Properties.MouseWheelDelta;
            _scroll.ChangeView(_scroll.HorizontalOffset - delta, null, null, true);
            // Marking the event handled keeps the wheel from also scrolling an enclosing scroller.
            e.Handled = true;
        };
    }

    /// <summary>Destino elegido por clic o pulsación: la profundidad.</summary>
    public event Action<int>? Selected;

    /// <summary>Soltar archivos sobre una miga: la profundidad destino y las
    /// rutas locales soltadas.</summary>
    public Func<int, IReadOnlyList<string>, bool>? DropFiles { get; set; }

    /// <summary>Versión compacta: iconos y texto más pequeños.</summary>
    public bool Compact { get; init; }

    /// <summary>Nombres de las carpetas bajo la raíz.</summary>
    public IReadOnlyList<string> Segments
    {
        get => _segments;
        set
        {
            // Any assignment rebuilds every crumb, even when the new list equals the old one.
            _segments = value;
            Rebuild();
        }
    }

    private void Rebuild()
    {
        // Crumbs capture their depth and _segments at creation, so they are all recreated instead
        // of patched.
        _row.Children.Clear();
        _row.Children.Add(Crumb(0, Loc.T("Archivos"), true));
        for (var i = 0; i < _segments.Count; i++)
        {
            // The separator goes before each segment crumb, so n segments produce 2n + 1 children.
            _row.Children.Add(new FontIcon
            {
                Glyph = "\uE76C",
                FontSize = Compact ? 8 : 9,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"],
            });
            // For segments ["a", "b"], the root gets depth 0, "a" gets depth 1 and "b" gets depth
            // 2, and each crumb's depth is the prefix length it stands for.
            _row.Children.Add(Crumb(i + 1, _segments[i], false));
        }

        // La ruta más larga desborda el ancho: al día, mostrando la miga actual.
        DispatcherQueue?.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            // Forces layout so that ScrollableWidth already counts the new children; with a stale
            // width the jump would stop short of the last crumb. If DispatcherQueue is null, no
            // scroll is queued.
            _scroll.UpdateLayout();
            _scroll.ChangeView(_scroll.ScrollableWidth, null, null, true);
        });
    }

    private UIElement Crumb(int depth, string title, bool root)
    {
        // Only the last crumb is current, and with no segments the root itself is current.
        var current = depth == _segments.Count;
        var font = Compact ? 11d : 13d;

        var icon = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (root)
        {
            icon.Children.Add(new BitmapIcon
            {
                UriSource = new Uri("ms-appx:///Assets/Brand/AlsalixMark.png"),
                ShowAsMonochrome = true,
                Width = Compact ? 16 : 19,
                Height = (Compact ? 16 : 19) * 40d / 72d, // caja real del nimbo
                Foreground = (Brush)Application.Current.Resources["AlsalixAccentBrush"],
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        else
        {
            icon.Children.Add(new FontIcon
            {
                Glyph = "\uE8D5", // Folder
                FontSize = font - 1,
                Foreground = new SolidColorBrush(Color.FromArgb(217, 29, 109, 232)),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        icon.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = font,
            FontWeight = current ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            VerticalAlignment = VerticalAlignment.Center,
        });

        var border = new Border
        {
            Child = icon,
            Padding = new Thickness(6, 2, 6, 2),
            CornerRadius = new CornerRadius(5),
            Background = new SolidColorBrush(Colors.Transparent),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The tooltip is the prefix path: with segments ["a", "b", "c"], depth 2 shows "/a/b".
        ToolTipService.SetToolTip(border, depth == 0
            ? "/"
            : "/" + string.Join("/", _segments.Take(depth)));

        // The current crumb still gets click handlers when drops are enabled, so clicking it
        // raises Selected with its own depth.
        if (!current || DropFiles != null)
        {
            // Each crumb keeps its own flags, captured by the closures below.
            bool pressed = false, over = false;
            // Pressed uses opacity 0.14 (alpha 36), hover uses 0.07 (alpha 18), and idle uses 0,
            // which is fully transparent.
            void paint() =>
                border.Background = new SolidColorBrush(PrimaryColor(pressed ? 0.14 : over ? 0.07 : 0));
            border.PointerEntered += (_, _) => { over = true; paint(); };
            // Leaving the crumb also clears pressed, so a press that is dragged off and released
            // elsewhere selects nothing.
            border.PointerExited += (_, _) => { over = false; pressed = false; paint(); };
            border.PointerPressed += (_, e) => { pressed = true; paint(); e.Handled = true; };
            // Losing capture cancels the press in the same way as leaving.
            border.PointerCaptureLost += (_, _) => { pressed = false; paint(); };
            border.PointerReleased += (_, e) =>
            {
                // A release only counts when the press began on this crumb.
                if (!pressed)
                {
                    return;
                }
                pressed = false;
                paint();
                e.Handled = true;
                Selected?.Invoke(depth);
            };
        }
        else
        {
            // A current crumb without drop support is dimmed and gets no handlers.
            icon.Opacity = 0.45;
        }

        if (DropFiles != null)
        {
            border.AllowDrop = true;
            border.DragOver += (_, e) =>
            {
                // Returning here leaves the drop operation unaccepted, so foreign or internal
                // drags are not offered this target.
                if (!FilesDrop.Accepts(e.DataView))
                {
                    return;
                }
                e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
                e.DragUIOverride.IsGlyphVisible = true;
                // The caption names the target path, and at the root the join is empty, giving
                // "/".
                e.DragUIOverride.Caption = Loc.F("Suelta para subir a /%@",
                    string.Join("/", _segments.Take(depth)));
                border.Background = new SolidColorBrush(PrimaryColor(0.14));
                e.Handled = true;
            };
            border.DragLeave += (_, _) => border.Background = new SolidColorBrush(Colors.Transparent);
            border.Drop += async (_, e) =>
            {
                // Clears the drag highlight before the await, since DragLeave is not relied on
                // after a drop.
                border.Background = new SolidColorBrush(Colors.Transparent);
                e.Handled = true;
                // PathsAsync yields an empty list on refusal or failure, so DropFiles only
                // receives real paths, and its return value is ignored here.
                var paths = await FilesDrop.PathsAsync(e);
                if (paths.Count > 0)
                {
                    DropFiles?.Invoke(depth, paths);
                }
            };
        }
        return border;
    }

    /// <summary>Negro en claro y blanco en oscuro, con la opacidad dada.</summary>
    private Color PrimaryColor(double opacity)
    {
        // The opacity maps to alpha: 0.14 × 255 = 35.7, which rounds to 36.
        var c = (byte)Math.Round(opacity * 255);
        // The theme is read on each paint, so a new shade follows the current light or dark theme.
        return ActualTheme == ElementTheme.Dark
            ? Color.FromArgb(c, 255, 255, 255)
            : Color.FromArgb(c, 0, 0, 0);
    }
}
