using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace CaldeTo.Views.Albums;

// Borde compartido de los paneles laterales (grupos y álbumes) y su agarre de redimensionado.
internal static class PanelChrome
{
    // Grid con el contenido desplazado por topInset y un agarre izquierdo de 6px que redimensiona el panel entre min y max.
    public static FrameworkElement Wrap(UIElement content, Func<double> width, Action<double> setWidth,
        double min, double max, double topInset)
    {
        // The 1px left border is the edge the handle straddles; the content sits to its right.
        var shell = new Grid
        {
            Background = AlbumsPalette.Resource("LayerOnMicaBaseAltFillColorDefaultBrush"),
            BorderBrush = AlbumsPalette.Resource("DividerStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1, 0, 0, 0),
        };
        var body = new Grid { Margin = new Thickness(0, topInset, 0, 0) };
        body.Children.Add(content);
        shell.Children.Add(body);

        // The -3 margin centres the 6px handle on that border, half outside the panel.
        var handle = new ResizeHandle { Width = 6, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-3, 0, 0, 0) };
        double startX = 0;
        double startWidth = 0;
        bool dragging = false;
        handle.PointerPressed += (_, e) =>
        {
            // Moves only count while capture is held, so a failed capture never resizes.
            dragging = handle.CapturePointer(e.Pointer);
            // Window coordinates (null) stay stable while the panel edge moves under the pointer
            // during the drag.
            startX = e.GetCurrentPoint(null).Position.X;
            startWidth = width();
            e.Handled = true;
        };
        handle.PointerMoved += (_, e) =>
        {
            if (!dragging) return;
            double x = e.GetCurrentPoint(null).Position.X;
            // The panel grows leftward, so moving left widens it: start 300, pointer moves from
            // 800 to 760, width becomes 340 before clamping.
            setWidth(Math.Clamp(startWidth - (x - startX), min, max));
        };
        handle.PointerReleased += (_, e) =>
        {
            dragging = false;
            handle.ReleasePointerCapture(e.Pointer);
        };
        // Clears the drag state when capture is lost without a release.
        handle.PointerCaptureLost += (_, _) => dragging = false;
        shell.Children.Add(handle);
        return shell;
    }

    // Agarre transparente con el cursor de redimensionado horizontal.
    private sealed class ResizeHandle : Grid
    {
        public ResizeHandle()
        {
            // A transparent brush rather than none so the empty grid still receives pointer hits.
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            // ProtectedCursor can only be set from inside a UIElement subclass, which is why this
            // type exists.
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        }
    }
}
