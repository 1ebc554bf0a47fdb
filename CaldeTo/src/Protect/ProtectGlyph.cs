using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace CaldeTo.Views.Protect;

/// <summary>
/// Un símbolo de <see cref="ProtectSymbols"/> a un tamaño dado, monocromo ligado a un
/// brochazo. El lienzo (<c>24×24</c>, las coordenadas del dibujo) escala vía Viewbox.
/// </summary>
internal sealed class ProtectGlyph : Grid
{
    /// <summary>
    /// Symbol paths are drawn in 24×24 coordinates, so the canvas keeps that fixed size and only
    /// the Viewbox scales it.
    /// </summary>
    private readonly Grid _canvas = new() { Width = 24, Height = 24 };
    private ProtectSymbol? _symbol;
    private Brush _brush;

    public ProtectGlyph(ProtectSymbol symbol, double size, Brush brush)
    {
        _brush = brush;
        IsHitTestVisible = false;   // lo pulsa su botón, no él
        Children.Add(new Viewbox { Child = _canvas, Stretch = Stretch.Uniform });
        Size = size;
        Symbol = symbol;
    }

    public double Size
    {
        get => Width;
        set { Width = value; Height = value; }   // cuadrado: 24×24 sin deformar
    }

    public ProtectSymbol Symbol
    {
        // Before the first assignment this returns the enum's default value.
        get => _symbol.GetValueOrDefault();
        set
        {
            // Setting the same symbol skips rebuilding the paths; the first assignment always
            // builds, because _symbol starts as null.
            if (_symbol == value) return;
            _symbol = value;
            // Las piezas marcadas en el Tag ("stroke") reciben el brochazo como trazo; el resto, como relleno.
            _canvas.Children.Clear();
            foreach (var path in ProtectSymbols.Build(value)) _canvas.Children.Add(path);
            ApplyBrush();
        }
    }

    public Brush Brush
    {
        get => _brush;
        set { _brush = value; ApplyBrush(); }
    }

    private void ApplyBrush()
    {
        // Non-Path children are skipped; only Paths receive the brush, and each one gets it either
        // as Stroke or as Fill, never both.
        foreach (UIElement child in _canvas.Children)
        {
            if (child is not Path path) continue;
            if (path.Tag as string == "stroke") path.Stroke = _brush;
            else path.Fill = _brush;
        }
    }
}
