using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace CaldeTo.Views.MenuBar;

/// <summary>
/// Panel de la bandeja del sistema: se crea de forma perezosa y alterna su
/// visibilidad anclado junto al icono de bandeja.
/// </summary>
public static class TrayPanel
{
    private static TrayPanelWindow _window;

    public static void Toggle(int anchorX, int anchorY)
    {
        // The window is created on the first toggle and reused afterwards.
        _window ??= new TrayPanelWindow();
        _window.Toggle(anchorX, anchorY);
    }

    /// <summary>
    /// Does nothing if the panel has never been shown.
    /// </summary>
    public static void Hide() => _window?.HidePanel();

    public static void ApplyTestEnvironment()
    {
    }
}
