using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CaldeTo.Views.ThisPC;

/// <summary>
/// A rounded surface that repaints its fill and border on hover and shrinks slightly while pressed.
/// </summary>
public sealed class HoverSurface : PlainButton
{
    private readonly Func<bool, Brush> _solid;
    private readonly Func<bool, Brush> _border;
    private readonly float _pressedScale;

    public HoverSurface(UIElement content, double radius, Func<bool, Brush> solid, Func<bool, Brush> border, float pressedScale)
    {
        _solid = solid;
        _border = border;
        _pressedScale = pressedScale;
        Content = content;
        CornerRadius = new CornerRadius(radius);
        BorderThickness = new Thickness(1);
        OnVisualChanged();
        SizeChanged += (_, e) => CenterPoint = new System.Numerics.Vector3((float)e.NewSize.Width / 2, (float)e.NewSize.Height / 2, 0);
        ScaleTransition = new Vector3Transition { Duration = TimeSpan.FromMilliseconds(120) };
    }

    /// <summary>The card every tile of This PC shares, lifting a little on hover.</summary>
    public static HoverSurface Card(UIElement content) => new(
        new Border { Padding = new Thickness(16), MinHeight = 150, Child = content }, 16,
        solid: hovered => SyncUi.Primary(hovered ? 0.08 : 0.055),
        border: hovered => SyncUi.Primary(hovered ? 0.12 : 0.07),
        pressedScale: 0.98f);

    protected override void OnVisualChanged()
    {
        // The constructor calls this before the delegates are in place on the base's first paint.
        if (_solid is null) return;
        Background = _solid(IsHovered);
        BorderBrush = _border(IsHovered);
        var s = IsPressed ? _pressedScale : 1f;
        Scale = new System.Numerics.Vector3(s, s, 1);
    }
}
