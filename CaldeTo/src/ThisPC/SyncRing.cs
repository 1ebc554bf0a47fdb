using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace CaldeTo.Views.ThisPC;

/// <summary>
/// A progress ring: a faint track, an arc from the top clockwise for the done fraction, and an
/// optional glyph in the middle. While spinning the arc turns continuously.
/// </summary>
public sealed class SyncRing : Grid
{
    private readonly double _thickness;
    private readonly double _radius;
    private readonly Path _arc;
    private readonly RotateTransform _turn;
    private readonly FontIcon _glyph;
    private Storyboard? _spin;

    /// <summary>The brand card's colours: a faint white track and a cyan-to-blue arc.</summary>
    public SyncRing(double thickness, double radius)
        : this(thickness, radius, Color.FromArgb(46, 255, 255, 255),
               SyncUi.Cyan, SyncUi.Blue) { }

    public SyncRing(double thickness, double radius, Color track, Color start, Color end)
    {
        _thickness = thickness;
        _radius = radius;
        // The shapes' strokes sit on the radius, so the drawing is the diameter plus one stroke.
        var side = radius * 2 + thickness;
        Children.Add(new Ellipse
        {
            Width = side, Height = side, StrokeThickness = thickness,
            Stroke = new SolidColorBrush(track),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        _turn = new RotateTransform { CenterX = side / 2, CenterY = side / 2 };
        _arc = new Path
        {
            Width = side, Height = side, StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Stroke = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
                GradientStops = { new GradientStop { Color = start, Offset = 0 }, new GradientStop { Color = end, Offset = 1 } },
            },
            RenderTransform = _turn,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        Children.Add(_arc);
        _glyph = new FontIcon
        {
            FontSize = Math.Max(8, radius * 0.75),
            Foreground = new SolidColorBrush(end),
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        Children.Add(_glyph);
        Unloaded += (_, _) => Spin(false);
    }

    /// <summary>The colour of the middle glyph.</summary>
    public Brush CenterBrush { get => _glyph.Foreground; set => _glyph.Foreground = value; }

    public void Update(double fraction, bool animated) => Update(fraction, animated, null);

    public void Update(double fraction, bool spinning, string? glyph)
    {
        _arc.Data = Arc(Math.Clamp(double.IsNaN(fraction) ? 0 : fraction, 0, 1));
        _glyph.Glyph = glyph ?? "";
        _glyph.Visibility = glyph is null ? Visibility.Collapsed : Visibility.Visible;
        Spin(spinning);
    }

    private Geometry? Arc(double fraction)
    {
        if (fraction <= 0) return null;
        double c = _radius + _thickness / 2;
        // A full circle can't be one arc segment, so it stops just short of the start.
        double angle = Math.Min(fraction, 0.9999) * 2 * Math.PI - Math.PI / 2;
        var figure = new PathFigure { StartPoint = new Point(c, c - _radius), IsClosed = false };
        figure.Segments.Add(new ArcSegment
        {
            Point = new Point(c + _radius * Math.Cos(angle), c + _radius * Math.Sin(angle)),
            Size = new Size(_radius, _radius),
            IsLargeArc = fraction > 0.5,
            SweepDirection = SweepDirection.Clockwise,
        });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    private void Spin(bool on)
    {
        if (on == (_spin is not null)) return;
        if (!on)
        {
            _spin!.Stop();
            _spin = null;
            _turn.Angle = 0;
            return;
        }
        var turn = new DoubleAnimation { From = 0, To = 360, Duration = TimeSpan.FromSeconds(1.4), RepeatBehavior = RepeatBehavior.Forever };
        Storyboard.SetTarget(turn, _turn);
        Storyboard.SetTargetProperty(turn, nameof(RotateTransform.Angle));
        _spin = new Storyboard { Children = { turn } };
        _spin.Begin();
    }
}
