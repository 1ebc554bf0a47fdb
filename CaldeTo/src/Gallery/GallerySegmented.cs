using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using CaldeTo.Core.Localization;

namespace CaldeTo.Views.Gallery;

/// <summary>
/// Control segmentado: una píldora que contiene los segmentos, con una pastilla
/// que se desliza bajo el elegido y separadores entre ellos. Los fondos de la
/// píldora y la pastilla se actualizan al cambiar el tema.
/// </summary>
public sealed class GallerySegmented : UserControl
{
    public event Action<int>? SelectionChanged;

    int _selected;

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // Out-of-range indices and the current index are ignored, so setting it never raises a
            // redraw for nothing.
            if (value == _selected || value < 0 || value >= _buttons.Count) return;
            _selected = value;
            UpdateDividers();
            PlaceThumb(animated: true);
        }
    }

    readonly Grid _track = new();
    readonly Border _thumb =
        new() { HorizontalAlignment = HorizontalAlignment.Left };
    readonly TranslateTransform _thumbMove = new();
    Storyboard? _glide;
    readonly StackPanel _segments = new() { Orientation = Orientation.Horizontal };
    readonly List<Button> _buttons = [];
    readonly List<Rectangle> _dividers = [];

    public GallerySegmented()
    {
        AutomationProperties.SetName(this, Loc.T("Filtro"));
        var border = new Border { CornerRadius = Common.Corners.Of(5) };
        border.Child = _track;

        // Los fondos de la píldora y la pastilla dependen del tema: se asignan
        // al cargar y al cambiar de tema.
        _thumb.RenderTransform = _thumbMove;
        // The thumb is added before the segments so it is drawn behind the buttons.
        _track.Children.Add(_thumb);
        _track.Children.Add(_segments);
        Content = border;

        void ApplyTheme()
        {
            border.Background = Application.Current.Resources.Lookup(
                "GallerySegmentTrackBrush", this) as Brush;
            _thumb.Background = Application.Current.Resources.Lookup(
                "GallerySegmentThumbBrush", this) as Brush;
        }
        // Brushes are looked up on load because the tree and its theme are only known then, and
        // the thumb can be measured then too.
        Loaded += (_, _) => { ApplyTheme(); PlaceThumb(animated: false); };
        ActualThemeChanged += (_, _) => ApplyTheme();
        // Any resize of the segments, for example from new titles or fonts, places the thumb again
        // without animation.
        _segments.SizeChanged += (_, _) => PlaceThumb(animated: false);
    }

    /// <summary>Los títulos de los segmentos, con un separador entre cada dos.</summary>
    public void SetItems(IEnumerable<string> titles)
    {
        // Buttons and dividers are rebuilt together, so divider i always sits between buttons i
        // and i+1.
        _segments.Children.Clear();
        _buttons.Clear();
        _dividers.Clear();
        int i = 0;
        foreach (var title in titles)
        {
            if (i > 0)
            {
                var divider = new Rectangle
                {
                    Width = 1,
                    Height = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Fill = (Brush)Application.Current.Resources[
                        "DividerStrokeColorDefaultBrush"],
                };
                _dividers.Add(divider);
                _segments.Children.Add(divider);
            }

            // Copies the counter so each click handler keeps its own index and not the final value
            // of i.
            int index = i;
            var button = new Button
            {
                Content = title,
                FontSize = 13,
                Padding = new Thickness(14, 3, 14, 4),
                MinHeight = 26,
                CornerRadius = Common.Corners.Of(5),
                MinWidth = 0,
                BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(Colors.Transparent),
            };
            // Sin realce al pasar el ratón ni al pulsar: el fondo y el borde
            // siguen transparentes.
            var none = new SolidColorBrush(Colors.Transparent);
            button.Resources["ButtonBackgroundPointerOver"] = none;
            button.Resources["ButtonBackgroundPressed"] = none;
            button.Resources["ButtonBorderBrushPointerOver"] = none;
            button.Resources["ButtonBorderBrushPressed"] = none;
            button.Click += (_, _) =>
            {
                // A click on the segment already chosen neither moves the thumb nor fires
                // SelectionChanged.
                if (index == _selected) return;
                SelectedIndex = index;
                // SelectionChanged fires only from a click; setting SelectedIndex from code does
                // not raise it.
                SelectionChanged?.Invoke(index);
            };
            _buttons.Add(button);
            _segments.Children.Add(button);
            i++;
        }
        UpdateDividers();
    }

    /// <summary>
    /// Oculta los separadores a ambos lados del segmento elegido, para que no
    /// corten la pastilla.
    /// </summary>
    void UpdateDividers()
    {
        // Divider i is hidden when button i or i+1 is chosen; with three buttons and the middle
        // one chosen, both dividers are hidden.
        for (int i = 0; i < _dividers.Count; i++)
            _dividers[i].Opacity =
                i == _selected || i + 1 == _selected ? 0 : 1;
    }

    /// <summary>
    /// Coloca la pastilla bajo el segmento elegido, con su mismo tamaño; con
    /// animación se desliza hasta él.
    /// </summary>
    void PlaceThumb(bool animated)
    {
        if (_selected >= _buttons.Count) return;
        var button = _buttons[_selected];
        // Before layout the width is zero; the SizeChanged handler places it again once it is
        // measured.
        if (button.ActualWidth <= 0) return; // aún sin medida; sale bien al medir
        // The offset is taken relative to the segments panel, which shares the thumb's origin in
        // the track.
        var position =
            button.TransformToVisual(_segments).TransformPoint(new global::Windows.Foundation.Point(0, 0));

        _thumb.Width = button.ActualWidth;
        _thumb.Height = button.ActualHeight;
        _thumb.CornerRadius = Common.Corners.Of(5);
        if (!animated)
        {
            _glide?.Stop();
            _glide = null;
            _thumbMove.X = position.X;
            return;
        }
        var glide = new DoubleAnimation
        {
            To = position.X,
            Duration = new Duration(TimeSpan.FromSeconds(0.2)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
        };
        Storyboard.SetTarget(glide, _thumbMove);
        Storyboard.SetTargetProperty(glide, "X");
        var storyboard = new Storyboard();
        storyboard.Children.Add(glide);
        _glide = storyboard;
        storyboard.Begin();
    }
}
