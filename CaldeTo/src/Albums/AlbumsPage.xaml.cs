/*
 * Runs a navigation stack of album screens inside one page. A pushed screen is added to a shared
 * container, and the screen below it is collapsed but kept alive. Popping a screen removes it and
 * every screen above it. The header (back button, title, backdrop, toolbar and search box) mirrors
 * the top screen, and screens refresh it through ChromeChanged. The back button, Alt+Left and the
 * mouse back button all pop the top screen, and none of them can remove the root. Screens get
 * OnShown, OnHidden and OnRemoved calls around these changes.
 */
using CaldeTo.Core.Account;
using CaldeTo.Core.Albums;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;

namespace CaldeTo.Views.Albums;

public sealed partial class AlbumsPage : Page
{
    private readonly List<AlbumsScreen> _stack = [];
    private const double HeaderHeight = 52;

    static AlbumsPage()
    {
        // Runs once for all page instances; when a session ends, the cached home data is replaced
        // with a fresh, empty instance.
        AppServices.SessionEnded += () => AlbumsHomeData.LastBuilt = new();
    }

    public AlbumsPage()
    {
        InitializeComponent();
        ToolTipService.SetToolTip(BackButton, CaldeTo.Core.Localization.Loc.T("Atrás (Alt+←)"));
        var back = new KeyboardAccelerator { Key = VirtualKey.Left, Modifiers = VirtualKeyModifiers.Menu };
        // The key press is marked handled even when only the root is left, in which case it does
        // nothing.
        back.Invoked += (_, e) => { e.Handled = true; if (_stack.Count > 1) Pop(_stack[^1]); };
        KeyboardAccelerators.Add(back);
        // Registered with handledEventsToo set to true, so mouse back-button presses still arrive
        // after child controls mark the event handled.
        AddHandler(PointerPressedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler(OnPointerPressed), true);
        // The root screen is pushed only when the stack is empty, so loading the page again keeps
        // the existing stack.
        Loaded += (_, _) => { if (_stack.Count == 0) Push(new AlbumsHomeView()); };
        // Notifies every screen but leaves the stack and container as they are.
        Unloaded += (_, _) => { foreach (var s in _stack) s.OnRemoved(); };
    }

    internal int Depth => _stack.Count;

    internal void Push(AlbumsScreen screen)
    {
        // The previous top stays in StackHost, only collapsed, so it keeps its state and is shown
        // again by Pop.
        if (_stack.Count > 0)
        {
            var current = _stack[^1];
            current.OnHidden();
            current.Visibility = Visibility.Collapsed;
        }
        screen.Host = this;
        // Screens that don't extend under the header are pushed down by the header's 52-pixel
        // height.
        screen.Margin = new Thickness(0, screen.ExtendsUnderHeader ? 0 : HeaderHeight, 0, 0);
        _stack.Add(screen);
        StackHost.Children.Add(screen);
        // Only screens after the root slide in; the first screen appears without animation.
        if (_stack.Count > 1) SlideIn(screen);
        UpdateChrome(screen);
        screen.OnShown();
    }

    internal void Pop(AlbumsScreen screen)
    {
        var index = _stack.IndexOf(screen);
        // Returns -1 for a screen not on the stack and 0 for the root, so neither case does
        // anything.
        if (index <= 0) return;
        // Removes from the top down. For example, on [home, A, B, C], Pop(A) removes C, then B,
        // then A, leaving home on top.
        for (var i = _stack.Count - 1; i >= index; i--)
        {
            var removed = _stack[i];
            _stack.RemoveAt(i);
            StackHost.Children.Remove(removed);
            removed.OnRemoved();
            // Clearing Host turns ChromeChanged, Navigate and GoBack on the removed screen into
            // no-ops.
            removed.Host = null;
        }
        var top = _stack[^1];
        top.Visibility = Visibility.Visible;
        UpdateChrome(top);
        top.OnShown();
    }

    internal void Reset(params AlbumsScreen[] screens)
    {
        // Reduces the stack to the root, then pushes the screens in order, so the last one becomes
        // the top.
        if (_stack.Count > 1) Pop(_stack[1]);
        foreach (var s in screens) Push(s);
    }

    internal void UpdateChrome(AlbumsScreen screen)
    {
        // Ignores requests from screens that are not on top, so a hidden screen cannot change the
        // header.
        if (_stack.Count == 0 || !ReferenceEquals(_stack[^1], screen)) return;
        BackButton.Visibility = _stack.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        TitleText.Text = screen.ScreenTitle;
        Ui.FadeTo(TitleText, screen.TitleVisible ? 1 : 0);
        Ui.FadeTo(HeaderBackdrop, screen.HeaderBackdrop ? 1 : 0);
        if (!ReferenceEquals(ActionsHost.Content, screen.Toolbar))
        {
            ActionsHost.Content = null;
            ActionsHost.Content = screen.Toolbar;
        }
        // The actions capsule is hidden while the top screen's toolbar is empty.
        ActionsCapsule.Visibility = screen.Toolbar.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (!ReferenceEquals(SearchHost.Content, screen.SearchBox))
        {
            SearchHost.Content = null;
            SearchHost.Content = screen.SearchBox;
        }
    }

    private void OnBack(object sender, RoutedEventArgs e) { if (_stack.Count > 1) Pop(_stack[^1]); }

    private void OnPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Only mouse input counts here, and XButton1 acts as back.
        if (e.Pointer.PointerDeviceType != Microsoft.UI.Input.PointerDeviceType.Mouse) return;
        if (e.GetCurrentPoint(this).Properties.IsXButton1Pressed && _stack.Count > 1)
        {
            e.Handled = true;
            Pop(_stack[^1]);
        }
    }

    /// <summary>
    /// The screen starts 60 pixels to the right and transparent. Transitions are cleared first so
    /// that this start state applies instantly. The final values are set in a later dispatcher
    /// callback, once the transitions exist again, so the move is animated. When animations are
    /// off, the screen appears in place.
    /// </summary>
    private static void SlideIn(UIElement screen)
    {
        if (!Ui.AnimationsEnabled) return;
        screen.TranslationTransition = null;
        screen.OpacityTransition = null;
        screen.Translation = new System.Numerics.Vector3(60f, 0, 0);
        screen.Opacity = 0;
        screen.DispatcherQueue.TryEnqueue(() =>
        {
            screen.TranslationTransition = new Vector3Transition { Duration = TimeSpan.FromSeconds(0.22) };
            screen.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromSeconds(0.18) };
            screen.Translation = System.Numerics.Vector3.Zero;
            screen.Opacity = 1;
        });
    }
}

/// <summary>
/// Base class for stacked screens. Push sets Host and Pop clears it, so the navigation helpers do
/// nothing when the screen is not hosted. ExtendsUnderHeader is read only once, at Push, to set the
/// top margin. Changes to the title, backdrop, toolbar or search box after the screen is pushed
/// show only after ChromeChanged.
/// </summary>
internal abstract class AlbumsScreen : UserControl
{
    internal AlbumsPage? Host { get; set; }
    public string ScreenTitle { get; protected set; } = "";
    public bool TitleVisible { get; protected set; } = true;
    public bool ExtendsUnderHeader { get; protected init; }
    public bool HeaderBackdrop { get; protected set; }
    public StackPanel Toolbar { get; } = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
    public FrameworkElement? SearchBox { get; protected set; }

    protected void ChromeChanged() => Host?.UpdateChrome(this);
    protected void Navigate(AlbumsScreen screen) => Host?.Push(screen);
    protected void GoBack() => Host?.Pop(this);
    protected internal virtual void OnShown() { }
    protected internal virtual void OnHidden() { }
    protected internal virtual void OnRemoved() { }
}
