/*
 * Starts the application: it loads localized strings from embedded .xcstrings resources before the
 * XAML initializes. On launch it wires the UI dispatcher into shared helpers, then creates the
 * account session, tray icon and main window. Activations from later instances are routed to the
 * main window. Quit flushes settings and tears down the tray and window before exiting. Relaunch
 * starts a new process first and quits only if that start succeeded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Shell;

namespace CaldeTo;

/// <summary>
/// Arranque de la app: idioma, sesión, bandeja y ventana principal.
/// </summary>
public partial class App : Application
{
    public static new App Current => (App)Application.Current;

    public string[] Arguments { get; }

    public DispatcherQueue Dispatcher { get; private set; } = null!;

    public AccountSession Session { get; private set; } = null!;

    public MainWindow? MainWindow { get; private set; }

    public TrayIcon? Tray { get; private set; }

    public App(string[] args)
    {
        Arguments = args;
        // This runs before InitializeComponent, so the culture is chosen before any of the
        // application's XAML loads.
        InitializeLocalization();
        InitializeComponent();
        UnhandledException += (_, e) =>
            Log.Write("App", "Excepción sin capturar: " + e.Exception);
    }

    static void InitializeLocalization()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // Ordering puts "Localizable.xcstrings" first, "Windows.xcstrings" second, and the rest by
        // ordinal name. For example, {b, Windows, a, Localizable} becomes Localizable, Windows, a,
        // b.
        var streams = assembly.GetManifestResourceNames()
            .Where(n => n.EndsWith(".xcstrings", StringComparison.Ordinal))
            .OrderBy(n => n == "Localizable.xcstrings" ? 0 : n == "Windows.xcstrings" ? 1 : 2)
            .ThenBy(n => n, StringComparer.Ordinal)
            .Select(n => assembly.GetManifestResourceStream(n)!)
            .ToList();

        // "system" is the preference when no language setting is stored.
        string preference = AppSettings.GetString("language") ?? "system";

        IEnumerable<string> systemLanguages;
        // If the WinRT user-profile query throws, the current UI culture name becomes the only
        // system language.
        try { systemLanguages = Windows.System.UserProfile.GlobalizationPreferences.Languages; }
        catch { systemLanguages = new[] { CultureInfo.CurrentUICulture.Name }; }

        Loc.Initialize(streams, preference, systemLanguages);
        // The streams are disposed right after Loc.Initialize returns, so it must finish reading
        // them during that call.
        foreach (var stream in streams) stream.Dispose();

        // A failure to set the override is ignored, and Loc.Culture still applies.
        try { Microsoft.Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = Loc.Culture.Name; }
        catch { }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Dispatcher = DispatcherQueue.GetForCurrentThread();
        // UiThread gets a thread-access check and an enqueue callback from this dispatcher, which
        // must be captured here on the UI thread.
        UiThread.Register(() => Dispatcher.HasThreadAccess,
            a => Dispatcher.TryEnqueue(() => a()));

        AppPaths.PurgeLeftovers();
        ThumbnailService.Decoder = ImageDecoding.DecodeAsync;
        Modules.RegisterAll();

        Session = new AccountSession();

        // Una segunda instancia redirige su activación aquí.
        AppInstance.GetCurrent().Activated += (_, _) => Dispatcher.TryEnqueue(ShowMainWindow);

        Tray = new TrayIcon();
        ShowMainWindow();

        Views.MenuBar.TrayPanel.ApplyTestEnvironment();
        Views.Settings.SettingsWindow.ApplyTestEnvironment();
    }

    public void ShowMainWindow()
    {
        // The window is created once and reused. Closing only hides it, so later activations show
        // the same instance.
        MainWindow ??= new MainWindow();
        MainWindow.ShowAndActivate();
    }

    public void Quit()
    {
        AppSettings.Flush();
        Tray?.Dispose();
        MainWindow?.CloseForReal();
        Exit();
    }

    public void Relaunch()
    {
        AppSettings.Flush();
        // Dropping the single-instance key lets the new process register as primary instead of
        // redirecting back here. A failure is ignored.
        try { AppInstance.GetCurrent().UnregisterKey(); }
        catch { }

        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Write("App", "no se pudo reiniciar: " + ex.Message);
            // If the process could not start, the app keeps running instead of quitting.
            return;
        }

        Quit();
    }
}
