/*
 * Keeps a single settings window in a static field, which is cleared when that window closes. The
 * window builds five tab pages in a fixed order. Above them sits a strip of buttons for the pages
 * that report content, and below, a scroll viewer holding the chosen page's form. Switching pages
 * tells the old page it disappeared, scrolls to the top, tells the new page it appeared and
 * redraws the strip. A change in login state or account invalidates every page, then shows the
 * same page again, or the first page if the current one no longer has content.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Account;
using CaldeTo.Core.Localization;
using Windows.System;
using WinRT.Interop;

namespace CaldeTo.Views.Settings;

/// <summary>
/// The settings window: a strip of tabs over the chosen tab's form. One window at a time; a tab
/// with nothing to show has no button. The forms are rebuilt when the account changes.
/// </summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Set by ShowSingleton and cleared in the Closed handler, so the next call after a close
    /// builds a fresh window.
    /// </summary>
    private static SettingsWindow? _current;

    private readonly List<(SettingsTabPage Page, string Title, string Glyph)> _tabs;
    private readonly Grid _root = new();
    private readonly StackPanel _strip = new() { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(8) };
    private readonly ScrollViewer _scroll = new() { HorizontalScrollMode = ScrollMode.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    /// <summary>
    /// The page whose form is in _scroll; it is null before the first Show and for a moment inside
    /// Rebuild.
    /// </summary>
    private SettingsTabPage? _shown;

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>The theme the window renders in, for the dialogs it opens.</summary>
    public ElementTheme Theme => _root.ActualTheme;

    public static void ShowSingleton()
    {
        // An existing window is reused; Activate brings it to the front.
        _current ??= new SettingsWindow();
        _current.Activate();
    }

    /// <summary>Hook for a test environment; does nothing in this build.</summary>
    public static void ApplyTestEnvironment()
    {
    }

    /// <summary>Hook for a test environment's appearance; does nothing in this build.</summary>
    public static void ApplyTestAppearance(FrameworkElement root)
    {
    }

    public static Style DestructiveButtonStyle() => SettingsStyles.DestructiveButton;

    private SettingsWindow()
    {
        Title = Loc.T("Configuración");
        SystemBackdrop = new MicaBackdrop();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Brand", "CaldeTo.ico"));
        // GetDpiForWindow returns 96 at 100% scale, so 144 DPI gives 1.5 and a client area of
        // 930×990 pixels.
        var scale = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
        AppWindow.ResizeClient(new Windows.Graphics.SizeInt32((int)(620 * scale), (int)(660 * scale)));

        // Order matters: index 0 is shown first and is the page Rebuild falls back to.
        _tabs =
        [
            (new GeneralSettingsTab(this), Loc.T("General"), "\uE713"),
            (new AccountSettingsTab(this), Loc.T("Cuenta"), "\uE77B"),
            (new ContributedSettingsTab(this, "uploads"), Loc.T("Subidas"), "\uE898"),
            (new ContributedSettingsTab(this, "search"), Loc.T("Búsqueda"), "\uE721"),
            (new ContributedSettingsTab(this, "advanced"), Loc.T("Avanzado"), "\uE9F5"),
        ];

        // Rows hold the tab strip, the divider, and the scroll viewer, which takes the remaining
        // height.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(_strip);
        var divider = new Microsoft.UI.Xaml.Shapes.Rectangle { Style = SettingsStyles.Divider };
        Grid.SetRow(divider, 1);
        _root.Children.Add(divider);
        Grid.SetRow(_scroll, 2);
        _root.Children.Add(_scroll);
        var escape = new KeyboardAccelerator { Key = VirtualKey.Escape };
        escape.Invoked += (_, e) => { e.Handled = true; Close(); };
        _root.KeyboardAccelerators.Add(escape);
        ApplyTestAppearance(_root);
        Content = _root;

        var session = App.Current.Session;
        // The session is held in a local so the Closed handler unhooks the same object it hooked.
        session.PropertyChanged += OnSessionChanged;
        AppServices.AccountChanged += OnAccountChanged;
        // The static event and the session would otherwise keep calling into a closed window.
        // Clearing _current lets ShowSingleton build a new window.
        Closed += (_, _) =>
        {
            session.PropertyChanged -= OnSessionChanged;
            AppServices.AccountChanged -= OnAccountChanged;
            _shown?.Disappeared();
            _current = null;
        };

        Show(_tabs[0].Page);
    }

    private void OnSessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AccountSession.IsLoggedIn)) Rebuild();
    }

    /// <summary>
    /// TryEnqueue runs Rebuild on this window's UI thread, whatever thread raised the event.
    /// </summary>
    private void OnAccountChanged() => DispatcherQueue.TryEnqueue(Rebuild);

    /// <summary>Drops every built form; the shown tab is built again, or the first one if it has
    /// nothing left to show.</summary>
    private void Rebuild()
    {
        foreach (var tab in _tabs) tab.Page.Invalidate();
        var shown = _shown;
        // _shown is cleared so the same page passes the equality guard in Show and is rebuilt.
        _shown?.Disappeared();
        _shown = null;
        Show(shown is { HasContent: true } ? shown : _tabs[0].Page);
    }

    private void Show(SettingsTabPage page)
    {
        // Clicking the tab that is already shown does nothing.
        if (_shown == page) return;
        _shown?.Disappeared();
        _shown = page;
        _scroll.Content = page.Form;
        // A newly shown form starts at the top instead of the previous page's scroll offset.
        _scroll.ChangeView(null, 0, null, disableAnimation: true);
        page.Appeared();
        // The strip is redrawn on each switch, since the selected style and which pages have
        // content may both have changed.
        FillStrip();
    }

    private void FillStrip()
    {
        _strip.Children.Clear();
        foreach (var (page, title, glyph) in _tabs)
        {
            // A page with nothing to show gets no button.
            if (!page.HasContent) continue;
            var button = new Button
            {
                Style = page == _shown ? SettingsStyles.TabButtonSelected : SettingsStyles.TabButton,
                Content = new StackPanel
                {
                    Spacing = 3,
                    Children =
                    {
                        new FontIcon { Glyph = glyph, FontSize = 18 },
                        new TextBlock { Text = title, HorizontalAlignment = HorizontalAlignment.Center },
                    },
                },
            };
            button.Click += (_, _) => Show(page);
            _strip.Children.Add(button);
        }
    }
}
