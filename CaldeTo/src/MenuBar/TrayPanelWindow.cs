using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;

namespace CaldeTo.Views.MenuBar;

/// <summary>
/// La ventana emergente de la bandeja: sin marco de título, siempre encima, fuera de Alt+Tab y oculta
/// en cuanto pierde el foco. Apila las secciones de <see cref="TrayPanelRegistry"/> en su orden.
/// </summary>
public sealed class TrayPanelWindow : Window
{
    private const int PanelWidth = 360, PanelHeight = 520;

    public TrayPanelWindow()
    {
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsAlwaysOnTop = true;
            presenter.IsResizable = presenter.IsMaximizable = presenter.IsMinimizable = false;
            presenter.SetBorderAndTitleBar(hasBorder: true, hasTitleBar: false);
        }
        AppWindow.IsShownInSwitchers = false;
        SystemBackdrop = new DesktopAcrylicBackdrop();

        var sections = new StackPanel();
        foreach (var section in TrayPanelRegistry.All)
        {
            if (sections.Children.Count > 0)
                sections.Children.Add(new Border { Height = 1, Margin = new Thickness(14, 0, 14, 0), Background = (Brush)Application.Current.Resources["DividerStrokeColorDefaultBrush"] });
            sections.Children.Add(section.Build());
        }
        Content = new ScrollViewer { Content = sections };

        Activated += (_, e) =>
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated) HidePanel();
        };
    }

    /// <summary>Muestra el panel junto al icono (en píxeles de pantalla) o lo oculta si ya está a la vista.</summary>
    public void Toggle(int anchorX, int anchorY)
    {
        if (AppWindow.IsVisible)
        {
            HidePanel();
            return;
        }
        var scale = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
        int width = (int)(PanelWidth * scale), height = (int)(PanelHeight * scale);
        var work = DisplayArea.GetFromPoint(new PointInt32(anchorX, anchorY), DisplayAreaFallback.Nearest).WorkArea;
        // Encima del icono si la barra está abajo; debajo si está arriba. Siempre dentro del área útil.
        var x = Math.Clamp(anchorX - width / 2, work.X, work.X + work.Width - width);
        var y = anchorY >= work.Y + work.Height / 2 ? anchorY - height : anchorY;
        y = Math.Clamp(y, work.Y, work.Y + work.Height - height);
        AppWindow.MoveAndResize(new RectInt32(x, y, width, height));
        AppWindow.Show();
        Activate();
    }

    public void HidePanel() => AppWindow.Hide();

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
}
