/*
 * Creates a secondary window with a Mica backdrop, sized in DPI-scaled pixels, centred over its
 * owner or on the display work area, and owned by the owner's window. ShowModal disables the owner
 * before activating; closing runs Release once, which re-enables the owner and brings it forward.
 * Construct the window, then call ShowModal.
 */
using System;
using System.IO;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace CaldeTo.Views.Duplicates;

public class ModalWindow : Window
{
    private readonly nint _owner;
    private bool _closed;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnableWindow(nint hwnd, bool enable);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    internal ModalWindow(Window? owner, string title, double width, double height, double minWidth, double minHeight)
    {
        Title = title;
        SystemBackdrop = new MicaBackdrop();
        _owner = owner is null ? IntPtr.Zero : WindowNative.GetWindowHandle(owner);
        var hWnd = WindowNative.GetWindowHandle(this);
        try { AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Brand", "CaldeTo.ico")); } catch { }

        // Sizes follow the owner's DPI when there is one; for example, 144 DPI gives 1.5, so an
        // 800-wide request becomes 1200 px.
        double scale = GetDpiForWindow(_owner != IntPtr.Zero ? _owner : hWnd) / 96.0;
        // A zero DPI result falls back to 1 so sizes never collapse to 0.
        if (scale <= 0) scale = 1;

        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsMinimizable = false;
            presenter.PreferredMinimumWidth = (int)(minWidth * scale);
            presenter.PreferredMinimumHeight = (int)(minHeight * scale);
        }

        if (_owner != IntPtr.Zero)
            SetWindowLongPtr(hWnd, -8, _owner);

        int w = (int)(width * scale), h = (int)(height * scale);
        var display = DisplayArea.GetFromWindowId(owner?.AppWindow.Id ?? AppWindow.Id, DisplayAreaFallback.Primary);
        var work = display.WorkArea;

        // Shrinking to the work area keeps the clamp ranges below ordered, since Math.Clamp throws
        // when min exceeds max.
        w = Math.Min(w, work.Width);
        h = Math.Min(h, work.Height);

        int cx = work.X + (work.Width - w) / 2;
        int cy = work.Y + (work.Height - h) / 2;

        if (owner is not null)
        {
            var o = owner.AppWindow.Position;
            var s = owner.AppWindow.Size;
            // Example: with the owner at X 100 and width 1000, w 1200 and a work area of 0–1920,
            // 100 − 100 = 0, clamped to [0, 720], gives 0.
            cx = Math.Clamp(o.X + (s.Width - w) / 2, work.X, work.X + work.Width - w);
            cy = Math.Clamp(o.Y + (s.Height - h) / 2, work.Y, work.Y + work.Height - h);
        }

        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(cx, cy, w, h));

        Closed += (_, _) => Release();
    }

    public void ShowModal()
    {
        if (_owner != IntPtr.Zero)
            EnableWindow(_owner, false);
        Activate();
    }

    private void Release()
    {
        // The flag keeps the owner from being re-enabled twice.
        if (_closed) return;
        _closed = true;
        if (_owner == IntPtr.Zero) return;
        EnableWindow(_owner, true);
        SetForegroundWindow(_owner);
    }
}
