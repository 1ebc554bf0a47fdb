/*
 * Builds a button card for a traffic option, with a gradient icon square, a selection mark and two
 * wrapping text lines, which can be laid out stacked or side by side. Visual state comes from
 * selected, hover and dark flags, combined in UpdateVisual: the stroke color animates, while the
 * icon gradient, the border width and the mark change at once. The content grid stays empty until
 * SetColumns places the icon square, the mark and the texts, and calling it again rebuilds the
 * layout from those same elements. As in the level tile, _shown makes the first Selected
 * assignment paint without a fade.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Protect;
using CaldeTo.Views.Common;

namespace CaldeTo.Views.Protect;

/// <summary>Selectable illustrated card for one traffic option.</summary>
internal sealed class TrafficCard : Button
{
    private readonly ProtectGlyph _mark;
    /// <summary>
    /// The face layers the padded content grid and, above it in the same cell, a stroke border that
    /// ignores pointer input.
    /// </summary>
    private readonly Grid _face = new() { CornerRadius = new CornerRadius(18) };
    private readonly Grid _content = new() { Padding = new Thickness(16) };
    private readonly Border _stroke = new() { CornerRadius = new CornerRadius(18), IsHitTestVisible = false };
    private readonly SolidColorBrush _strokeBrush = new();
    private readonly Border _iconSquare = new() { Width = 46, Height = 46, CornerRadius = new CornerRadius(12) };
    /// <summary>
    /// The two gradient stops are kept as fields so UpdateVisual can retint the icon square's
    /// top-to-bottom gradient without rebuilding the brush.
    /// </summary>
    private readonly GradientStop _iconTop = new() { Offset = 0 };
    private readonly GradientStop _iconBottom = new() { Offset = 1 };
    private readonly StackPanel _texts = new() { Spacing = 4 };
    private bool _selected, _hovering, _dark, _shown;
    private readonly ProtectPalette _palette;

    public ShieldTraffic Option { get; }

    public TrafficCard(ShieldTraffic option, Style style, ProtectPalette palette)
    {
        Option = option;
        Style = style;
        _palette = palette;

        _face.Background = palette.Card;
        _stroke.BorderBrush = _strokeBrush;
        _face.Children.Add(_content);
        _face.Children.Add(_stroke);
        Content = _face;

        LinearGradientBrush gradient = new()
        {
            StartPoint = new Windows.Foundation.Point(0.5, 0),
            EndPoint = new Windows.Foundation.Point(0.5, 1),
        };
        gradient.GradientStops.Add(_iconTop);
        gradient.GradientStops.Add(_iconBottom);
        _iconSquare.Background = gradient;
        // The glyph stays white; only the gradient behind it follows the option's tint.
        _iconSquare.Child = new ProtectGlyph(ShieldAppearance.Icon(option), 24, new SolidColorBrush(Colors.White))
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The mark starts as an empty circle in the tertiary brush, and UpdateVisual switches it
        // to a filled checkmark in the tint on selection.
        _mark = new ProtectGlyph(ProtectSymbol.Circle, 21, palette.Tertiary);
        _texts.Children.Add(new TextBlock
        {
            Text = option.Title(),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = palette.Primary,
        });
        _texts.Children.Add(new TextBlock
        {
            Text = option.Detail(),
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Foreground = palette.Secondary,
        });

        AutomationProperties.SetName(this, option.Title());
        PointerEntered += (_, _) => { _hovering = true; UpdateVisual(0.15); };
        PointerExited += (_, _) => { _hovering = false; UpdateVisual(0.15); };
        PointerCanceled += (_, _) => { _hovering = false; UpdateVisual(0.15); };
    }

    public bool Selected
    {
        get => _selected;
        set
        {
            // An unchanged value is skipped only after the first paint, so a new card always gets
            // its initial colors.
            if (_selected == value && _shown) return;
            _selected = value;
            UpdateVisual(_shown ? 0.15 : 0);
        }
    }

    public void ApplyTheme(bool dark)
    {
        _dark = dark;
        UpdateVisual(0);
    }

    /// <summary>Switches the inside of the card between a vertical stack and a side-by-side row.</summary>
    public void SetColumns(bool columns)
    {
        // Each part is detached from whatever panel holds it first, since an element can have only
        // one parent; in column mode the icon and mark sit in a nested grid that clearing
        // _content's children would not reach.
        FrameworkElement[] parts = [_iconSquare, _mark, _texts];
        foreach (FrameworkElement part in parts)
        {
            (part.Parent as Panel)?.Children.Remove(part);
        }

        _content.Children.Clear();
        _content.ColumnDefinitions.Clear();
        _content.RowDefinitions.Clear();

        if (columns)
        {
            // Column mode puts the icon at the left and the mark at the right of a header grid,
            // with a star column between them, stacks the texts beneath, and stretches the card to
            // the height its container gives it.
            Grid head = new();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _iconSquare.VerticalAlignment = VerticalAlignment.Top;
            _mark.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(_mark, 2);
            head.Children.Add(_iconSquare);
            head.Children.Add(_mark);

            StackPanel body = new() { Spacing = 12, VerticalAlignment = VerticalAlignment.Top };
            body.Children.Add(head);
            body.Children.Add(_texts);
            _content.Children.Add(body);
            VerticalAlignment = VerticalAlignment.Stretch;
        }
        else
        {
            // Row mode places the icon, texts and mark in three columns 14 apart, all vertically
            // centred; the star column gives the texts the remaining width, and the card keeps its
            // natural height at the top.
            _content.ColumnSpacing = 14;
            _content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _iconSquare.VerticalAlignment = _mark.VerticalAlignment = _texts.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_texts, 1);
            Grid.SetColumn(_mark, 2);
            _content.Children.Add(_iconSquare);
            _content.Children.Add(_texts);
            _content.Children.Add(_mark);
            VerticalAlignment = VerticalAlignment.Top;
        }
    }

    private void UpdateVisual(double seconds)
    {
        _shown = true;
        var tint = ShieldAppearance.Tint(Option, _dark);
        // Stroke precedence: selection gives the full tint; otherwise hover gives the tint at 0.45
        // alpha; otherwise the palette's card stroke.
        var stroke = _selected ? tint
            : _hovering ? ShieldAppearance.WithAlpha(tint, 0.45)
            : _palette.CardStroke.Color;

        ProtectAnim.Color(_strokeBrush, stroke, seconds);
        _stroke.BorderThickness = new Thickness(_selected ? 2 : 1);
        // The gradient runs from the tint lightened by 0.18 at the top to the plain tint at the
        // bottom, set directly so a theme change retints it at once.
        _iconTop.Color = ShieldAppearance.Lighten(tint, 0.18);
        _iconBottom.Color = tint;
        _mark.Symbol = _selected ? ProtectSymbol.CheckmarkCircleFill : ProtectSymbol.Circle;
        // A selected card gets a new brush of its tint for the mark; an unselected one shares the
        // palette's tertiary brush.
        _mark.Brush = _selected ? new SolidColorBrush(tint) : _palette.Tertiary;
    }
}
