using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace CaldeTo.Views.Pdf;

/// <summary>Utilidades de ventana para los flujos del visor PDF.</summary>
internal static class WindowHelpers
{
    /// <summary>HWND de la ventana WinUI.</summary>
    public static nint Hwnd(Microsoft.UI.Xaml.Window window) => WindowNative.GetWindowHandle(window);

    /// <summary>Factor DPI de la ventana.</summary>
    public static double Scale(nint hwnd)
    {
        // 96 DPI is scale 1.0, so 144 DPI gives 1.5. If the call fails, the code assumes 1.0.
        try { return GetDpiForWindow(hwnd) / 96.0; }
        catch { return 1.0; }
    }

    /// <summary>
    /// Establece el propietario nativo de una ventana de herramienta (firma, formulario).
    /// </summary>
    public static void SetOwner(Microsoft.UI.Xaml.Window window, nint owner)
    {
        // Zero means there is no owner, and the window stays unowned.
        if (owner == 0) return;
        // GWLP_HWNDPARENT = -8: ventana propietaria.
        SetWindowLongPtr(Hwnd(window), -8, owner);
    }

    /// <summary>
    /// Habilita o desactiva la ventana propietaria: una herramienta modal (firma, formulario)
    /// deja inertes los controles de la ventana principal.
    /// </summary>
    public static void SetOwnerEnabled(nint owner, bool enabled)
    {
        // Disabling the owner makes it ignore input. It must be re-enabled when the tool closes,
        // or the main window stays inert.
        if (owner != 0) EnableWindow(owner, enabled);
    }

    /// <summary>Tamaño mínimo, escalado a DPI, para que los lienzos fijos no se recorten.</summary>
    public static void SetMinimumSize(Microsoft.UI.Xaml.Window window, double width, double height)
    {
        if (window.AppWindow.Presenter is not OverlappedPresenter presenter) return;
        var s = Scale(Hwnd(window));
        // Dips are converted to physical pixels. For example, 480 at scale 1.5 gives 720.
        presenter.PreferredMinimumWidth = (int)(width * s);
        presenter.PreferredMinimumHeight = (int)(height * s);
    }

    /// <summary>Ventana a medida y centrada sobre el propietario.</summary>
    public static void Place(Microsoft.UI.Xaml.Window window, nint owner, double width, double height)
    {
        var s = Scale(Hwnd(window));
        var area = WorkArea(window, owner);
        // The size is capped to the work area, which keeps the clamp range below non-empty.
        var w = Math.Min((int)(width * s), area.Width);
        var h = Math.Min((int)(height * s), area.Height);
        var x = area.X + (area.Width - w) / 2;
        var y = area.Y + (area.Height - h) / 2;
        // Centres the window on the owner when its rectangle is known, but clamps so the window
        // stays fully inside the work area. Otherwise it centres on the work area.
        if (owner != 0 && GetWindowRect(owner, out var r))
        {
            x = Math.Clamp(r.Left + (r.Right - r.Left - w) / 2, area.X, area.X + area.Width - w);
            y = Math.Clamp(r.Top + (r.Bottom - r.Top - h) / 2, area.Y, area.Y + area.Height - h);
        }
        window.AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(x, y, w, h));
    }

    /// <summary>Área de trabajo del monitor de la ventana (o del propietario).</summary>
    public static Windows.Graphics.RectInt32 WorkArea(Microsoft.UI.Xaml.Window window, nint owner)
    {
        // Uses the owner's monitor when there is one. Otherwise it uses the window's own monitor,
        // falling back to the primary monitor.
        var area = DisplayArea.GetFromWindowId(
            owner != 0 ? Microsoft.UI.Win32Interop.GetWindowIdFromWindow(owner) : window.AppWindow.Id,
            DisplayAreaFallback.Primary);
        return area.WorkArea;
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    [DllImport("user32.dll")]
    private static extern bool EnableWindow(nint hwnd, bool enable);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left; public int Top; public int Right; public int Bottom; }

    /// <summary>HWND de la ventana principal de la app.</summary>
    public static nint MainWindowHandle => App.Current.MainWindow?.Hwnd ?? 0;
}
