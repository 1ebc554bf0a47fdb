/*
 * Builds a button tile that shows a protection level's icon and title, and restyles it from three
 * flags: selection, pointer hover and dark theme. Every visual change goes through UpdateVisual,
 * which recomputes the icon and text ink, the fill and the stroke from those flags. Hover and
 * selection changes animate over 0.15 seconds, while theme and enabled-state changes apply at
 * once. The _shown flag records whether UpdateVisual has run yet, so the first Selected assignment
 * always paints, and does so without a fade.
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

/// <summary>Compact picker tile for one protection level.</summary>
internal sealed class LevelTile : Button
{
    /// <summary>
    /// The fill and stroke brushes are created once and kept on the face and the stroke border, so
    /// later updates change their colors in place instead of swapping brushes.
    /// </summary>
    private readonly Grid _face = new() { CornerRadius = new CornerRadius(14) };
    private readonly SolidColorBrush _fill = new();
    /// <summary>
    /// The stroke border shares the face grid's cell and is added after the content, so it draws on
    /// top; with hit testing off it never takes pointer input from the button.
    /// </summary>
    private readonly Border _stroke = new() { CornerRadius = new CornerRadius(14), IsHitTestVisible = false };
    private readonly SolidColorBrush _strokeBrush = new();
    private readonly ProtectGlyph _icon;
    private readonly TextBlock _title;
    private bool _selected, _hovering, _dark, _shown;
    private readonly ProtectPalette _palette;

    public ShieldLevel Option { get; }

    public LevelTile(ShieldLevel option, Style style, ProtectPalette palette)
    {
        Option = option;
        Style = style;
        _palette = palette;

        _face.Background = _fill;
        _stroke.BorderBrush = _strokeBrush;

        StackPanel stack = new() { Spacing = 8, Padding = new Thickness(6, 16, 6, 16), HorizontalAlignment = HorizontalAlignment.Center };
        _icon = new ProtectGlyph(ShieldAppearance.Icon(option), 24, palette.Secondary)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        _title = new TextBlock
        {
            Text = option.Title(),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            MaxLines = 1,
        };
        stack.Children.Add(_icon);
        // With DownOnly stretching, the Viewbox shrinks a long title to fit the tile width and the
        // 18-pixel height, but never enlarges a short one.
        stack.Children.Add(new Viewbox
        {
            Child = _title,
            StretchDirection = StretchDirection.DownOnly,
            MaxHeight = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        _face.Children.Add(stack);
        _face.Children.Add(_stroke);
        Content = _face;

        ToolTipService.SetToolTip(this, option.Detail());
        AutomationProperties.SetName(this, option.Title());
        PointerEntered += (_, _) => { _hovering = true; UpdateVisual(0.15); };
        PointerExited += (_, _) => { _hovering = false; UpdateVisual(0.15); };
        PointerCanceled += (_, _) => { _hovering = false; UpdateVisual(0.15); };
        IsEnabledChanged += (_, _) => UpdateVisual(0);
    }

    public bool Selected
    {
        get => _selected;
        set
        {
            // An unchanged value is skipped only after the first paint; before that, even
            // assigning false to a new tile runs UpdateVisual so the tile gets its initial colors.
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

    private void UpdateVisual(double seconds)
    {
        _shown = true;
        var tint = ShieldAppearance.Tint(Option, _dark);
        // A selected tile uses a new brush of the level's tint for both icon and title; an
        // unselected one shares the palette's secondary brush.
        var ink = _selected ? new SolidColorBrush(tint) : (Brush)_palette.Secondary;
        _icon.Brush = ink;
        _title.Foreground = ink;

        _fill.Color = _selected ? ShieldAppearance.WithAlpha(tint, 0.15) : _palette.Card.Color;
        // Stroke precedence: selection gives the full tint; otherwise hover on an enabled tile
        // gives the tint at 0.45 alpha; otherwise the palette's card stroke, so a disabled tile
        // shows the plain stroke even under the pointer.
        var stroke = _selected ? tint
            : _hovering && IsEnabled ? ShieldAppearance.WithAlpha(tint, 0.45)
            : _palette.CardStroke.Color;
        // Only the stroke color goes through ProtectAnim.Color with a duration; the fill and ink
        // change immediately.
        ProtectAnim.Color(_strokeBrush, stroke, seconds);
        _stroke.BorderThickness = new Thickness(_selected ? 1.5 : 1);
    }
}
