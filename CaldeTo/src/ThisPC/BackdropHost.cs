using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace CaldeTo.Views.ThisPC;

/// <summary>
/// Contenedor que no aporta tamaño propio y extiende a su hijo sobre todo el espacio
/// que se le asigna.
/// </summary>
public sealed class BackdropHost : Panel
{
    public BackdropHost(UIElement child) => Children.Add(child);

    /// <summary>
    /// Returns zero size so the child never makes the parent grow; its own desired size is ignored.
    /// </summary>
    protected override Size MeasureOverride(Size available)
    {
        foreach (UIElement child in Children)
        {
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        }
        return new Size();
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (UIElement child in Children)
        {
            // The child is stretched over the whole final rectangle, whatever it measured.
            child.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
        }
        return finalSize;
    }
}
