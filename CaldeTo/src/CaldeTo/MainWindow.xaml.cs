/*
 * Hosts the app's root page and keeps the window alive behind the tray. A close is cancelled and
 * the window hidden unless CloseForReal set the flag first. The window sizes itself from
 * DPI-scaled defaults, centred in the display work area. It swaps between the welcome page and the
 * main page whenever the session's login state changes. ShowAndActivate restores it and brings it
 * to the foreground.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using CaldeTo.Views;
using CaldeTo.Views.Welcome;
using Windows.Graphics;
using WinRT.Interop;

namespace CaldeTo;

/// <summary>
/// Ventana principal: al cerrarla sólo se oculta; la app sigue en la bandeja.
/// </summary>
public sealed partial class MainWindow : Window
{
    bool _closingForReal;

    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint hwnd);

    public MainWindow()
    {
        InitializeComponent();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Brand", "CaldeTo.ico"));
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Standard;

        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            double scale = DpiScale();
            // Minimums are in 96-DPI units, so at 144 DPI (scale 1.5) they become 1440×900 pixels.
            presenter.PreferredMinimumWidth = (int)(960 * scale);
            presenter.PreferredMinimumHeight = (int)(600 * scale);
        }

        ResizeToDefault();

        AppWindow.Closing += (_, e) =>
        {
            if (_closingForReal) return;
            e.Cancel = true;
            AppWindow.Hide();
        };

        // App.Current.Session must already exist here, which OnLaunched ensures by creating it
        // before the window.
        App.Current.Session.PropertyChanged += OnSessionChanged;
        ShowRoot();
    }

    public new DispatcherQueue DispatcherQueue => base.DispatcherQueue;

    public nint Hwnd => WindowNative.GetWindowHandle(this);

    double DpiScale()
    {
        // At 96 DPI the scale is 1, and 120 DPI gives 1.25. If the call throws, the scale falls
        // back to 1.
        try { return GetDpiForWindow(Hwnd) / 96.0; }
        catch { return 1.0; }
    }

    void ResizeToDefault()
    {
        double scale = DpiScale();
        int width = (int)(1180 * scale);
        int height = (int)(760 * scale);

        RectInt32 work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // Clamping keeps the window inside the work area. At scale 1.5 the width of 1770 becomes
        // 1600 on a 1600-pixel-wide area.
        width = Math.Min(width, work.Width);
        height = Math.Min(height, work.Height);

        // The window is centred in the work area: with X=0, a 1920-pixel area and a 1180-pixel
        // width, the left edge is at 370.
        AppWindow.MoveAndResize(new RectInt32(
            work.X + (work.Width - width) / 2,
            work.Y + (work.Height - height) / 2,
            width, height));
    }

    void OnSessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsLoggedIn") ShowRoot();
    }

    void ShowRoot()
    {
        if (App.Current.Session.IsLoggedIn)
        {
            // The current page is kept when it already matches, so repeated notifications do not
            // rebuild it.
            if (Host.Content is not MainPage)
                Host.Content = new MainPage();
        }
        else if (Host.Content is not WelcomePage)
        {
            Host.Content = new WelcomePage();
        }
    }

    public void ShowAndActivate()
    {
        AppWindow.Show();
        // A minimized window is restored so that activation brings it back at its normal size.
        if (AppWindow.Presenter is OverlappedPresenter presenter
            && presenter.State == OverlappedPresenterState.Minimized)
            presenter.Restore();

        Activate();
        SetForegroundWindow(Hwnd);
    }

    public void CloseForReal()
    {
        // The flag is set before Close so the Closing handler lets this close through instead of
        // hiding the window.
        _closingForReal = true;
        Close();
    }
}
