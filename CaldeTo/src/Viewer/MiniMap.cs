/*
 * Shows a small dark map around a fixed coordinate, with a centered pin and zoom buttons. The
 * shown area is a span in meters, which is converted to latitude/longitude bounds. The map starts
 * with those bounds once the control loads, and each zoom rescales the span and posts a new fit
 * request to the same map view. Rounded-corner clipping is rebuilt on every resize.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CaldeTo.Views.Map;
using System.Numerics;

namespace CaldeTo.Views.Viewer;

public sealed class MiniMap : Grid
{
    /// <summary>
    /// The span is the side length of the shown area in meters, and zooming keeps it between
    /// MinSpan and MaxSpan.
    /// </summary>
    private const double InitialSpan = 2500;
    private const double MinSpan = 150;
    private const double MaxSpan = 4000000;
    private readonly double _lat;
    private readonly double _lon;
    private readonly MapWebView _map = new("mini");
    private double _span = InitialSpan;

    public MiniMap(double lat, double lon)
    {
        _lat = lat;
        _lon = lon;
        Height = 190;
        RequestedTheme = ElementTheme.Dark;
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 28, 28, 30));
        // The map is added first, so the pin and the zoom panel draw over it.
        Children.Add(_map);
        Children.Add(BuildMarker());
        Children.Add(BuildZoomControl());
        SizeChanged += (_, e) => ClipRounded(e.NewSize);
        Loaded += (_, _) => _map.Start(Bounds());
    }

    public void Close() => _map.Close();

    private MapBounds Bounds()
    {
        // One degree of latitude is about 111320 m, and a degree of longitude shrinks by
        // cos(latitude); span 2500 at latitude 60 gives halfLat ≈ 0.01123° and halfLon ≈ 0.02246°.
        var halfLat = _span / 2 / 111320;
        // The cosine is floored at 0.01, so latitudes near ±90 neither divide by zero nor give
        // huge widths.
        var halfLon = _span / 2 / (111320 * Math.Max(0.01, Math.Cos(_lat * Math.PI / 180)));
        // North and south are capped at ±85 degrees, while longitude passes through unchanged.
        return new MapBounds(
            Math.Max(-85, _lat - halfLat),
            _lon - halfLon,
            Math.Min(85, _lat + halfLat),
            _lon + halfLon);
    }

    private void Zoom(double factor)
    {
        // Example: from 2500, four zoom-ins give 1250, 625, 312.5 and 156.25; a fifth gives
        // 78.125, which is clamped to 150.
        _span = Math.Clamp(_span * factor, MinSpan, MaxSpan);
        var bounds = Bounds();
        // Only the new bounds are sent, with Animate set to 250.
        _map.Post(new { Op = "fit", bounds.South, bounds.West, bounds.North, bounds.East, Animate = 250 });
    }

    private void ClipRounded(Windows.Foundation.Size size)
    {
        // The geometry's size is set once, so the clip is recreated from the new size on each
        // SizeChanged.
        var visual = ElementCompositionPreview.GetElementVisual(this);
        var compositor = visual.Compositor;
        var geometry = compositor.CreateRoundedRectangleGeometry();
        geometry.CornerRadius = new Vector2(10, 10);
        geometry.Size = new Vector2((float)size.Width, (float)size.Height);
        visual.Clip = compositor.CreateGeometricClip(geometry);
    }

    private static FrameworkElement BuildMarker()
    {
        var brush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 69, 58));
        // The -38 top margin shifts the centered slot up by 19, so the 38-high marker's bottom
        // sits at the control's center. Hit testing is off, so input reaches the map.
        var root = new Grid
        {
            Width = 30,
            Height = 38,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Margin = new Microsoft.UI.Xaml.Thickness(0, -38, 0, 0)
        };
        // A 10x10 square rotated 45° forms the pin's pointed tail below the circle.
        var tail = new Rectangle
        {
            Width = 10,
            Height = 10,
            Fill = brush,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 0, 0, 5),
            RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
            RenderTransform = new RotateTransform { Angle = 45 }
        };
        var circle = new Ellipse
        {
            Width = 30,
            Height = 30,
            Fill = brush,
            VerticalAlignment = VerticalAlignment.Top,
            Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(64, 0, 0, 0)),
            StrokeThickness = .5
        };
        var icon = new FontIcon
        {
            Glyph = "\uEB9F",
            FontSize = 14,
            Foreground = new SolidColorBrush(Colors.White),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0)
        };
        // The tail is added first so the circle covers its upper part, and the icon goes on top.
        root.Children.Add(tail);
        root.Children.Add(circle);
        root.Children.Add(icon);
        return root;
    }

    private FrameworkElement BuildZoomControl()
    {
        // Builds a borderless button that calls Zoom with its factor when clicked.
        Button Step(string glyph, double factor)
        {
            var b = new Button
            {
                Width = 26,
                Height = 24,
                Padding = new Microsoft.UI.Xaml.Thickness(0),
                MinWidth = 0,
                MinHeight = 0,
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
                Content = new FontIcon
                {
                    Glyph = glyph,
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Colors.White)
                }
            };
            b.Click += (_, _) => Zoom(factor);
            return b;
        }

        // The first button halves the span to zoom in; the one added after the divider doubles it.
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 8, 0),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(217, 58, 58, 60)),
            CornerRadius = new CornerRadius(6),
            Children = { Step("\uE710", .5) }
        };
        panel.Children.Add(new Rectangle
        {
            Height = 1,
            Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(51, 255, 255, 255)),
            Margin = new Microsoft.UI.Xaml.Thickness(4, 0, 4, 0)
        });
        panel.Children.Add(Step("\uE738", 2));
        return panel;
    }
}
