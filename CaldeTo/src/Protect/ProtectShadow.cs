using System;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Views.Protect;

/// <summary>
/// Sombra auténtica: <see cref="DropShadow"/> de Composition anclada al puck de
/// <i>ESTE</i> <see cref="Grid"/> (<c>ElementCompositionPreview.SetElementChildVisual</c>).
/// La sombra recoge la forma real (<c>mask</c> = alfa de la <see cref="Shape"/>), no la caja,
/// así que sigue la silueta al expandirse.
/// </summary>
internal sealed class ProtectShadow
{
    private readonly Grid _host;
    private readonly Shape _shape;
    private readonly float _blur;
    private readonly Vector3 _offset;

    private DropShadow _shadow;
    private SpriteVisual _visual;
    private Windows.UI.Color _color;

    public ProtectShadow(Grid host, Shape shape, float blurRadius, float offsetY)
    {
        _host = host;
        _shape = shape;
        _blur = blurRadius;
        _offset = new Vector3(0, offsetY, 0);

        // El área de la sombra no se come los clics de lo que hay debajo.
        host.IsHitTestVisible = false;
        // Attach only runs on Loaded, so the shadow exists only once the Grid is in the tree; a
        // Color set earlier is kept in _color and applied then.
        host.Loaded += (_, _) => Attach();
        host.SizeChanged += (_, e) =>
        {
            // Before Attach there is no visual to resize; Attach itself reads ActualWidth and
            // ActualHeight, so a size change before loading is not lost.
            if (_visual is not null) _visual.Size = new Vector2((float)e.NewSize.Width, (float)e.NewSize.Height);
        };
    }

    /// <summary>
    /// Color de la <see cref="DropShadow"/>. Si se asigna antes de <see cref="Attach"/> se aplica
    /// al anclarla; si ya está anclada, se actualiza en vivo.
    /// </summary>
    public Windows.UI.Color Color
    {
        get => _color;
        set
        {
            _color = value;
            if (_shadow is not null) _shadow.Color = value;   // ya anclada: vivo, no solo al reabrir
        }
    }

    private void Attach()
    {
        // Loaded can fire again when the host is re-parented; this guard keeps one shadow and one
        // child visual per host.
        if (_shadow is not null) return;
        try
        {
            var compositor = ElementCompositionPreview.GetElementVisual(_host).Compositor;

            _shadow = compositor.CreateDropShadow();
            _shadow.BlurRadius = _blur;
            _shadow.Offset = _offset;
            // The mask is the shape's alpha, so the shadow follows its silhouette rather than the
            // Grid's rectangle.
            _shadow.Mask = _shape.GetAlphaMask();
            _shadow.Color = _color;

            _visual = compositor.CreateSpriteVisual();
            _visual.Size = new Vector2((float)_host.ActualWidth, (float)_host.ActualHeight);
            _visual.Shadow = _shadow;
            // Any failure here is only logged: the puck is still drawn, just without a shadow, and
            // _shadow may stay set, so a later Loaded will not retry.
            ElementCompositionPreview.SetElementChildVisual(_host, _visual);
        }
        catch (Exception ex) { Log.Write("Protect", $"sin sombra: {ex.Message}"); }
    }
}
