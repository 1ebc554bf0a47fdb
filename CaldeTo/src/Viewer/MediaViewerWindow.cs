using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using CaldeTo.Core.Albums;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Net;
using CaldeTo.Core.Photos;
using CaldeTo.Core.PhotoEdit;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Core.Transfers;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Files;
using CaldeTo.Views.Viewer.Editor;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Media.Playback;
using Windows.Storage;
using WinRT.Interop;

namespace CaldeTo.Views.Viewer;

/// <summary>
/// The in-app image/video viewer.
///
/// It opens directly on the tapped item. The big frame shows the image or the video. A chip with
/// the day, time and counter floats at the top, prev/next arrows sit at the sides, and the
/// filmstrip plus the actions row sit at the bottom; the chrome fades out when idle.
/// F11 toggles fullscreen, E edits the photo, Ctrl+I opens the information panel, Del deletes it
/// from the server, the arrows navigate.
///
/// The window is an <c>AppWindow</c> with its frame saved to the settings; the system title bar
/// is hidden and the top strip is declared as the caption so the window can still be dragged.
/// </summary>
public sealed partial class MediaViewerWindow : Window, IPhotoEditorOwner
{
    /// <summary>Window frame saved under <see cref="FrameKey"/>, in device pixels.</summary>
    private sealed class SavedFrame
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>If it was maximized, the restored frame should go back to being maximized.</summary>
        public bool Maximized { get; set; }
    }

    public const double TopZone = 64;
    public const double BottomZone = 124;
    public const double InfoPanelWidth = 320;

    /// <summary>Settings key of the saved window frame.</summary>
    private const string FrameKey = "NSWindow Frame CaldeToMediaViewer";

    private readonly ViewerRoot _root;
    private readonly Grid _main;                 // photo | right information panel
    private readonly Grid _pageHost;             // photo + video pages
    private readonly Grid _chrome;               // top chip, arrows, filmstrip, actions row
    private readonly Grid _overlays;             // busy + toast
    private readonly Button _closeButton;        // caption buttons
    private readonly Button _fullButton;
    private readonly Button _prevButton;
    private readonly Button _nextButton;
    private readonly FontIcon _fullIcon;
    private readonly Border _capsule;            // day · counter
    private readonly TextBlock _dayText;
    private readonly TextBlock _timeText;        // time and counter "(X de N)" after the day
    private readonly Border _bottomBar;          // filmstrip + action row
    private readonly Filmstrip _filmstrip;
    private readonly Button _shareButton;        // action row
    private readonly Button _favoriteButton;
    private readonly Button _albumButton;
    private readonly Button _infoButton;
    private readonly Button _editButton;         // edit pencil (editable photos only)
    private readonly Button _downloadButton;
    private readonly Button _moreButton;         // copy link · show in Files
    private readonly Button _deleteButton;
    private readonly FontIcon _favoriteIcon;     // heart ↔ filled heart
    private readonly FontIcon _infoIcon;
    private readonly MenuFlyout _albumMenu;
    private readonly Border _busyView;           // full-screen shield while a blocking op runs
    private readonly TextBlock _busyText;
    private readonly TextBlock _busyPercent;     // byte % of the original download, while it lasts
    private readonly ProgressBar _busyBar;
    private readonly Border _toastView;
    private readonly TextBlock _toastText;

    private readonly ColumnDefinition _infoColumn;
    private readonly Grid _infoHost;
    private readonly TranslateTransform _infoMove;
    private MediaInfoPanel? _info;

    // ------------------------------------------------------------------ state

    private List<DavItem> _list = new();
    private string? _currentId;
    private Action<DavItem>? _onDeleted;
    private FrameworkElement? _page;
    private MediaPlayer? _activePlayer;
    private bool _zoomed;
    private bool _chromeVisible;
    private bool _hoveringChrome;
    private bool _sharing;
    private bool _dialogOpen;
    private bool _isActive;
    private string? _busy;
    private string? _busyKey;
    private DispatcherQueueTimer? _hideTimer;
    private DispatcherQueueTimer? _prefetchTimer;
    private DispatcherQueueTimer? _toastTimer;
    private CancellationTokenSource? _prefetch;
    private double _swipeTotal;
    private bool _swipeFired;
    private long _lastWheel;
    private (WebDavClient Client, List<DavItem> Items, CancellationTokenSource Cts)? _pendingPrefetch;
    private MenuFlyout? _contextMenu;

    // ------------------------------------------------------------------ window

    private OverlappedPresenter? _overlapped;
    private DispatcherQueueTimer? _saveFrameTimer;
    private PhotoEditorView? _editor;
    private bool _openingEditor;

    public ViewerOriginals Originals { get; private set; } = new();
    /// <summary>The current item. Looked up by <see cref="_currentId"/> (not by an index) so a
    /// runtime change to the list doesn't silently move it.</summary>
    public DavItem? CurrentItem => _list.FirstOrDefault(i => i.Id == _currentId);
    private int CurrentIndex => _list.FindIndex(i => i.Id == _currentId);

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint SetCursor(nint cursor);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    /// <summary>Brush that stays pure white against the ultra-thin-dark chrome in both themes.</summary>
    private static readonly SolidColorBrush White = new(Microsoft.UI.Colors.White);

    /// <summary>
    /// Builds the frame: the pages, the chrome (caption buttons, arrows, day chip, filmstrip and
    /// actions row), the busy shield and toast, and the information column; then the window and
    /// the input handlers.
    /// </summary>
    public MediaViewerWindow()
    {
        _root = new ViewerRoot { Background = new SolidColorBrush(Microsoft.UI.Colors.Black), RequestedTheme = ElementTheme.Dark };
        _infoColumn = new ColumnDefinition { Width = GridLength.Auto };
        _main = new Grid();
        _main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _main.ColumnDefinitions.Add(_infoColumn);
        _pageHost = new Grid();
        _chrome = new Grid { Opacity = 0, IsHitTestVisible = false };
        _overlays = new Grid();

        // Top: the day chip in the middle, fullscreen and close on the right.
        _closeButton = CircleButton("\uE8BB", Loc.T("Cerrar (Esc)"), CloseViewer, out _);
        _fullButton = CircleButton("\uE740", Loc.T("Pantalla completa (F11)"), ToggleFullScreen, out _fullIcon);
        _chrome.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Children = { _fullButton, _closeButton },
        });
        _dayText = new TextBlock { FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = White };
        _timeText = new TextBlock { FontSize = 12, Foreground = White, Opacity = 0.8, VerticalAlignment = VerticalAlignment.Center };
        _capsule = new Border
        {
            Padding = new Thickness(14, 6, 14, 6), CornerRadius = new CornerRadius(16), Margin = new Thickness(0, 12, 0, 0),
            Background = ViewerUi.UltraThinDark(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _dayText, _timeText } },
        };
        _chrome.Children.Add(_capsule);

        // Sides: previous and next.
        _prevButton = CircleButton("\uE76B", Loc.T("Anterior"), () => Go(-1), out _);
        _nextButton = CircleButton("\uE76C", Loc.T("Siguiente"), () => Go(1), out _);
        _prevButton.HorizontalAlignment = HorizontalAlignment.Left;
        _nextButton.HorizontalAlignment = HorizontalAlignment.Right;
        _prevButton.Margin = _nextButton.Margin = new Thickness(16, 0, 16, 0);
        _chrome.Children.Add(_prevButton);
        _chrome.Children.Add(_nextButton);

        // Bottom: the filmstrip over the actions row.
        _filmstrip = new Filmstrip(() => Client);
        _filmstrip.ItemClicked += Select;
        _favoriteIcon = ViewerUi.Icon("\uEB51", 16, White);
        _infoIcon = ViewerUi.Icon("\uE946", 16, White);
        _shareButton = ActionButton(ViewerUi.Icon("\uE72D", 16, White), Loc.T("Compartir…"), Share);
        _favoriteButton = ActionButton(_favoriteIcon, "", ToggleFavorite);
        _albumMenu = new MenuFlyout { Placement = FlyoutPlacementMode.Top };
        _albumMenu.Opening += (_, _) => BuildAlbumMenu(_albumMenu.Items);
        _albumButton = ActionButton(ViewerUi.Icon("\uECCD", 16, White), Loc.T("Añadir a álbum"), null);
        _albumButton.Flyout = _albumMenu;
        _infoButton = ActionButton(_infoIcon, Loc.T("Información (Ctrl+I)"), ToggleInfo);
        _editButton = ActionButton(ViewerUi.Icon("\uE9E9", 16, White), Loc.T("Editar (E)"), OpenEditor);
        _downloadButton = ActionButton(ViewerUi.Icon("\uE896", 16, White), Loc.T("Descargar en Descargas"), Download);
        _moreButton = ActionButton(Circled("\uE712"), Loc.T("Más"), null);
        _moreButton.Flyout = BuildMoreMenu();
        _deleteButton = ActionButton(ViewerUi.Icon("\uE74D", 16, White), Loc.T("Eliminar del servidor (Supr)"), RequestDelete);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center,
            Children = { _shareButton, _favoriteButton, _albumButton, _infoButton, _editButton, _downloadButton, _moreButton, _deleteButton },
        };
        _bottomBar = new Border
        {
            Background = ViewerUi.UltraThinDark(), Padding = new Thickness(0, 8, 0, 8), VerticalAlignment = VerticalAlignment.Bottom,
            Child = new StackPanel { Spacing = 6, Children = { _filmstrip, actions } },
        };
        _chrome.Children.Add(_bottomBar);

        // Overlays: the busy shield and the toast.
        _busyText = new TextBlock { FontSize = 14, Foreground = White, HorizontalAlignment = HorizontalAlignment.Center };
        _busyPercent = new TextBlock { FontSize = 12, Foreground = White, Opacity = 0.8, HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };
        _busyBar = new ProgressBar { Width = 220, Maximum = 1, Visibility = Visibility.Collapsed };
        _busyView = new Border
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(140, 0, 0, 0)), Visibility = Visibility.Collapsed,
            Child = new StackPanel
            {
                Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Children = { new ProgressRing { IsActive = true, Width = 32, Height = 32, Foreground = White }, _busyText, _busyPercent, _busyBar },
            },
        };
        _toastText = new TextBlock { FontSize = 13, Foreground = White, TextWrapping = TextWrapping.Wrap };
        _toastView = new Border
        {
            Child = _toastText, Padding = new Thickness(16, 8, 16, 8), CornerRadius = new CornerRadius(10),
            Background = ViewerUi.UltraThinDark(), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, BottomZone + 16), IsHitTestVisible = false, Visibility = Visibility.Collapsed,
        };
        _overlays.Children.Add(_busyView);
        _overlays.Children.Add(_toastView);

        // The information column, slid in and out by SetInfo.
        _infoMove = new TranslateTransform { X = InfoPanelWidth };
        _infoHost = new Grid { Width = InfoPanelWidth, Visibility = Visibility.Collapsed, RenderTransform = _infoMove };
        Grid.SetColumn(_infoHost, 1);

        _main.Children.Add(_pageHost);
        _main.Children.Add(_chrome);
        _main.Children.Add(_overlays);
        _main.Children.Add(_infoHost);
        _root.Children.Add(_main);
        Content = _root;

        SetupWindow();
        SetupInput();
    }

    // ------------------------------------------------------------------ present / close

    /// <summary>
    /// Shows <paramref name="list"/> starting at <paramref name="currentId"/>. While the editor is
    /// open the window is only brought forward.
    /// </summary>
    public void Present(List<DavItem> list, string currentId, Action<DavItem> onDeleted)
    {
        // While the editor is open the current list and page stay untouched, so a new request
        // cannot discard unsaved edits.
        if (_editor != null)
        {
            BringToFront();
            return;
        }
        // The old panel is stopped before a new one replaces it, so it does not keep working for
        // an item no longer shown.
        _info?.Stop();
        // Teardown detaches the progress handler from the old Originals before the cache is
        // replaced, so the discarded cache cannot update the busy shield.
        Teardown();
        // A fresh cache per presentation; the old one was cleared by Teardown.
        Originals = new ViewerOriginals();
        Originals.ProgressChanged += OnOriginalProgress;
        _list = list;
        _currentId = currentId;
        _onDeleted = onDeleted;
        _zoomed = false;
        _info = new MediaInfoPanel(this);
        _infoHost.Children.Clear();
        _infoHost.Children.Add(_info);
        // The panel keeps its open or closed state across presentations, so an open panel is
        // filled straight away.
        if (_showInfo && CurrentItem is { } current) _info.Show(current);
        _filmstrip.SetItems(_list, currentId);
        // Not animated: there is no previous page of this list to cross-fade from.
        ShowPage(animated: false);
        UpdateChrome();
        UpdateFullScreenButton();
        BringToFront();
        // Focus on the root, so the shortcuts in OnPreviewKeyDown work without a click first.
        _root.Focus(FocusState.Programmatic);
        Poke();
        // Warms the neighbours of the starting item too, not only those reached by navigating.
        SchedulePrefetch();
    }

    /// <summary>Hides the window (it is reused) after dropping the pages, timers and cached originals.</summary>
    public void CloseViewer()
    {
        // The editor is closed first, while _editor is still set; otherwise SaveFrame and Teardown
        // would run underneath an open editor.
        CloseEditor();
        // The frame is saved while the window is still visible, because SaveFrame ignores hidden
        // windows.
        SaveFrame();
        Teardown();
        // Every child is disposed, including pages still fading out, since their fade completion
        // only removes them from the host.
        foreach (UIElement child in _pageHost.Children) DisposePage(child as FrameworkElement);
        _pageHost.Children.Clear();
        _page = null;
        _info?.Stop();
        _list = new List<DavItem>();
        // Hide rather than close: the same window instance is shown again by Present.
        AppWindow.Hide();
    }

    private void Teardown()
    {
        _hideTimer?.Stop();
        _prefetchTimer?.Stop();
        // Cancelling the token stops an OnPrefetchTick loop that is already running between
        // awaits; stopping the timer alone would not.
        _prefetch?.Cancel();
        _toastTimer?.Stop();
        if (_activePlayer != null)
        {
            try { _activePlayer.Pause(); } catch { }
        }
        _activePlayer = null;
        // Detached before Clear, so clearing the cache cannot raise progress events back into this
        // window.
        Originals.ProgressChanged -= OnOriginalProgress;
        Originals.Clear();
        // Any busy shield left over from an interrupted operation is dropped with the state it
        // belonged to.
        SetBusy(null, null);
        _toastView.Visibility = Visibility.Collapsed;
        // Without this, a reset share flag left set would block chrome hiding and Escape in the
        // next session.
        _sharing = false;
    }

    private void SetupWindow()
    {
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Brand", "CaldeTo.ico"));

        // Presenter: border without the system title bar; resizable, with minimize and maximize.
        _overlapped = OverlappedPresenter.Create();
        // Border kept, system title bar removed; dragging then relies on the caption region set in
        // UpdateCaptionRegions.
        _overlapped.SetBorderAndTitleBar(true, false);
        _overlapped.IsResizable = true;
        _overlapped.IsMaximizable = true;
        _overlapped.IsMinimizable = true;
        AppWindow.SetPresenter(_overlapped);
        // Set before RestoreFrame, so a saved frame smaller than the minimum is clamped by the
        // presenter.
        ApplyMinimumSize();

        // Dark window frame (DWMWA_USE_IMMERSIVE_DARK_MODE).
        try
        {
            int preference = 1;
            // 20 is the DWMWA_USE_IMMERSIVE_DARK_MODE attribute; a failing HRESULT return value is
            // ignored as well.
            DwmSetWindowAttribute(Hwnd, 20, ref preference, sizeof(int));
        }
        catch { /* older Windows: the frame stays as it is; everything else still works */ }

        // Runs after the presenter is set, because restoring a maximized frame calls Maximize on
        // _overlapped.
        RestoreFrame();

        AppWindow.Closing += (_, a) =>
        {
            // Closing is always cancelled, so the window object survives and can be shown again by
            // Present.
            a.Cancel = true;
            if (_editor != null)
            {
                // With the editor open, the close button goes to the editor's own cancel path,
                // which can end in EditorClosed, instead of hiding the window.
                _editor.Cancel();
                return;
            }
            CloseViewer();
        };
        AppWindow.Changed += (_, a) =>
        {
            if (a.DidPresenterChange) UpdateFullScreenButton();
            // Moves and resizes are debounced by ScheduleSaveFrame; the regions are recomputed at
            // once because they are in device pixels.
            if (a.DidSizeChange || a.DidPositionChange || a.DidPresenterChange)
            {
                ScheduleSaveFrame();
                UpdateCaptionRegions();
            }
        };
        Activated += (_, a) =>
        {
            // Both CodeActivated and PointerActivated count as active; the cursor is hidden only
            // while the window is active.
            _isActive = a.WindowActivationState != WindowActivationState.Deactivated;
            // The first activation after the share UI is treated as its dismissal, in case the
            // share callback never fires.
            if (_isActive && _sharing) // returning from the share UI
            {
                _sharing = false;
                Poke();
            }
        };
        // The regions depend on _main's width and the button positions, both of which change with
        // layout.
        _root.SizeChanged += (_, _) => UpdateCaptionRegions();
    }

    /// <summary>
    /// The screen's pixel scale: <see cref="RasterizationScale"/> of the root's <c>XamlRoot</c>
    /// once the element has been mounted, falling back to the window's DPI until then.
    /// </summary>
    private double Scale => _root.XamlRoot?.RasterizationScale ?? GetDpiForWindow(Hwnd) / 96d;

    /// <summary>640 × 440 points, in device pixels on today's screen.</summary>
    private void ApplyMinimumSize()
    {
        // The window DPI is read here, not Scale, because this also runs before the XAML root
        // exists.
        double scale = GetDpiForWindow(Hwnd) / 96d;
        // e.g. at 150 % scaling: 640 × 1.5 = 960 and 440 × 1.5 = 660 device pixels.
        _overlapped!.PreferredMinimumWidth = (int)(640 * scale);
        _overlapped.PreferredMinimumHeight = (int)(440 * scale);
    }

    /// <summary>
    /// The last frame when it is still on a screen; otherwise 5 % margins over the main window's
    /// work area (or the primary display when the main window isn't there).
    /// </summary>
    private void RestoreFrame()
    {
        var saved = AppSettings.Get<SavedFrame>(FrameKey);
        // Frames narrower or shorter than 200 pixels are treated as unusable and replaced by the
        // default.
        if (saved != null && saved.Width >= 200 && saved.Height >= 200)
        {
            var rect = new RectInt32(saved.X, saved.Y, saved.Width, saved.Height);
            // With fallback None the frame is restored only when it still lies on a connected
            // display, e.g. not after a monitor was unplugged.
            if (DisplayArea.GetFromRect(rect, DisplayAreaFallback.None) != null)
            {
                AppWindow.MoveAndResize(rect);
                // Maximize is applied after MoveAndResize, so the restored size is the one the
                // window returns to when un-maximized.
                if (saved.Maximized) _overlapped!.Maximize();
                return;
            }
        }
        RectInt32 area = (App.Current.MainWindow?.AppWindow is { } main
                ? DisplayArea.GetFromWindowId(main.Id, DisplayAreaFallback.Primary)
                : DisplayArea.Primary)
            .WorkArea;
        // e.g. a 1920 × 1040 work area gives margins of 96 and 52, so the frame is 1728 × 936.
        int margin = (int)(area.Width * 0.05), marginY = (int)(area.Height * 0.05);
        AppWindow.MoveAndResize(new RectInt32(
            area.X + margin, area.Y + marginY,
            area.Width - 2 * margin, area.Height - 2 * marginY));
    }

    private void ScheduleSaveFrame()
    {
        _saveFrameTimer ??= CreateSaveTimer();
        // Stop then Start restarts the 500 ms wait, so a drag writes the settings once, after it
        // ends.
        _saveFrameTimer.Stop();
        _saveFrameTimer.Start();
    }

    private DispatcherQueueTimer CreateSaveTimer()
    {
        var t = DispatcherQueue.CreateTimer();
        t.Interval = TimeSpan.FromMilliseconds(500);
        t.IsRepeating = false;
        t.Tick += (_, _) => SaveFrame();
        return t;
    }

    private void SaveFrame()
    {
        // Hidden, fullscreen or minimised frames don't overwrite the last useful one.
        if (!AppWindow.IsVisible || AppWindow.Presenter.Kind != AppWindowPresenterKind.Overlapped) return;
        // A minimized window reports a position off screen, which RestoreFrame would reject.
        if (_overlapped!.State == OverlappedPresenterState.Minimized) return;
        bool maximized = _overlapped.State == OverlappedPresenterState.Maximized;
        SavedFrame? previous = AppSettings.Get<SavedFrame>(FrameKey);
        // While maximized, Position and Size describe the maximized window; the earlier restored
        // frame is kept so un-maximizing later returns to it.
        var frame = maximized && previous != null
            // Keep the restored frame behind the maximized flag.
            ? new SavedFrame { X = previous.X, Y = previous.Y, Width = previous.Width, Height = previous.Height, Maximized = true }
            : new SavedFrame { X = AppWindow.Position.X, Y = AppWindow.Position.Y, Width = AppWindow.Size.Width, Height = AppWindow.Size.Height, Maximized = maximized };
        AppSettings.SetObject(FrameKey, frame);
    }

    // ------------------------------------------------------------------ caption

    /// <summary>
    /// The system title bar is hidden, so the drag area is declared as a non-client caption
    /// region: the top 30 pt strip over <c>_main</c> (less the editor's 340 pt panel while
    /// editing). The close and fullscreen buttons are passthrough regions while the chrome shows.
    /// </summary>
    private void UpdateCaptionRegions()
    {
        try
        {
            InputNonClientPointerSource nonClient = InputNonClientPointerSource.GetForWindowId(AppWindow.Id);

            // In fullscreen, or before layout, the regions are cleared.
            if (AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen || _main.ActualWidth <= 0)
            {
                nonClient.ClearRegionRects(NonClientRegionKind.Caption);
                nonClient.ClearRegionRects(NonClientRegionKind.Passthrough);
                return;
            }

            double scale = Scale; // device pixels per point

            // Caption: the top 30 pt strip, in device pixels.
            double captionW = _editor != null ? Math.Max(0, _main.ActualWidth - EditorPanel.PanelWidth) : _main.ActualWidth;
            nonClient.SetRegionRects(NonClientRegionKind.Caption,
                new[] { new RectInt32(0, 0, (int)(captionW * scale), (int)(30 * scale)) });

            // Passthrough: the close and fullscreen buttons floating over that strip, only while
            // the chrome is up.
            var icons = new List<RectInt32>();
            // Hidden chrome is not hit-testable, so the buttons are passthrough only while it
            // shows and the editor is closed.
            if (_chromeVisible && _editor is null)
            {
                FrameworkElement[] buttons = { _closeButton, _fullButton };
                foreach (FrameworkElement button in buttons)
                {
                    // Root coordinates are used, matching the caption rect, which starts at the
                    // root's origin.
                    Point offset = button.TransformToVisual(_root).TransformPoint(default);
                    icons.Add(new RectInt32(
                        (int)(offset.X * scale), (int)(offset.Y * scale),
                        (int)(button.ActualWidth * scale), (int)(button.ActualHeight * scale)));
                }
            }
            // An empty array also clears any passthrough rects left from when the chrome was up.
            nonClient.SetRegionRects(NonClientRegionKind.Passthrough, icons.ToArray());
        }
        catch { /* a window not mounted yet cannot compute regions */ }
    }

    /// <summary>
    /// Fullscreen is a presenter swap (same <c>AppWindow</c>, same instance): windowed for
    /// overlapped, fullscreen otherwise.
    /// </summary>
    private bool IsFullScreen => AppWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen;

    public void ToggleFullScreen()
    {
        if (IsFullScreen)
        {
            // The same stored presenter is reused so its state and minimum size survive the
            // fullscreen round trip.
            AppWindow.SetPresenter(_overlapped!);
            // The minimum size is set again in case the DPI changed while in fullscreen.
            ApplyMinimumSize();
        }
        else
        {
            AppWindow.SetPresenter(FullScreenPresenter.Create());
        }
        UpdateFullScreenButton();
        // Fullscreen clears the caption regions; returning to a window sets them again.
        UpdateCaptionRegions();
    }

    private void UpdateFullScreenButton()
    {
        bool full = IsFullScreen;
        _fullIcon.Glyph = full ? "\uE73F" : "\uE740"; // back to window · full screen
        ToolTipService.SetToolTip(_fullButton, full ? Loc.T("Salir de pantalla completa (F11)") : Loc.T("Pantalla completa (F11)"));
    }

    private void BringToFront()
    {
        AppWindow.Show();
        // Show alone leaves a minimized window minimized.
        if (_overlapped!.State == OverlappedPresenterState.Minimized) _overlapped.Restore();
        Activate();
        // Activate alone may not take the foreground when the request comes from another window,
        // so the native call is made too.
        SetForegroundWindow(Hwnd);
    }

    // ------------------------------------------------------------------ info

    private bool _showInfo;

    /// <summary>
    /// Toggle for the right-hand information panel (the toggle button and Ctrl+I); while it is
    /// up it follows the item being shown.
    /// </summary>
    public void ToggleInfo() => SetInfo(!_showInfo);

    /// <summary>
    /// The panel opens/closes by sliding 320 pt in from / out to the right. Opening shows the
    /// panel before sliding it in; closing collapses it once the slide has finished, unless it
    /// was reopened meanwhile.
    /// </summary>
    private void SetInfo(bool show)
    {
        // Repeated requests for the same state would start a second slide from the current offset.
        if (show == _showInfo) return;
        _showInfo = show;
        UpdateInfoButton();
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var anim = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation { To = show ? 0 : InfoPanelWidth, Duration = new Duration(TimeSpan.FromSeconds(0.2)), EasingFunction = ease };
        var sb = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(anim, _infoMove);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(anim, "X");
        sb.Children.Add(anim);
        if (show)
        {
            // The panel is filled before it becomes visible, so it does not appear showing the
            // previous item.
            if (CurrentItem is { } open) _info?.Show(open);
            // It starts fully off to the right, so the slide always runs from 320 to 0.
            _infoMove.X = InfoPanelWidth;
            _infoHost.Visibility = Visibility.Visible;
        }
        else
        {
            // Checked at completion: reopening during the 0.2 s slide-out must not leave the panel
            // collapsed.
            sb.Completed += (_, _) => { if (!_showInfo) _infoHost.Visibility = Visibility.Collapsed; };
        }
        sb.Begin();
    }

    private void UpdateInfoButton() => _infoIcon.Glyph = _showInfo ? "\uF167" : "\uE946"; // filled ⓘ · outline ⓘ

    // ------------------------------------------------------------------ editor
    // The editor lives INSIDE the viewer window: it hides the chrome and the pages and covers
    // the frame. See Views/Viewer/Editor/PhotoEditorView.cs.

    private bool IsEditing => _editor != null;

    /// <summary>A photo the editor can open: to the pencil.</summary>
    private static bool CanEdit(DavItem? item) =>
        item != null && item.IsImage && PhotoFile.CanEdit(item.Name);

    /// <summary>
    /// The edit pencil: the original (through the <see cref="Originals"/> cache) decoded on a
    /// worker thread, and the editor opened over the frame.
    ///
    /// The user can keep browsing or close the window while it downloads; then the editor does
    /// not open.
    /// </summary>
    private async void OpenEditor()
    {
        // Also blocks re-entry while the original is downloading, since _editor is only set after
        // the await.
        if (_editor != null || _openingEditor || _busy != null) return;
        if (CurrentItem is not { } item || !CanEdit(item) || Client is not { } client) return;
        _openingEditor = true;
        try
        {
            SetBusy(Loc.T("Preparando el editor…"), item.RelPath);
            string? path = null;
            // Any download failure leaves path null and is reported below with the decode failure.
            try { path = await Originals.PathForAsync(item, client); } catch { }

            // Decoding is heavy and runs off the UI thread; failing to decode reports like
            // failing to download.
            PhotoPixels? pixels = null;
            if (path != null)
            {
                try { pixels = await Task.Run(() => PhotoEditorView.LoadOriginal(path)); }
                catch (Exception ex) { Log.Write("editor", "abrir: " + ex.Message); }
            }
            // The shield is removed before the checks below, so it cannot stay up on any early
            // return.
            SetBusy(null, null);

            if (path == null || pixels == null)
            {
                Show(Loc.T("No se pudo abrir la foto para editarla"));
                return;
            }
            // The viewer moved on or went away while it was loading.
            if (item.Id != _currentId || !AppWindow.IsVisible) return;

            // The editor takes the panel's place: close the info panel.
            if (_showInfo)
            {
                // Collapsed at once, without the slide, because the editor covers this column
                // straight away.
                _showInfo = false;
                _infoHost.Visibility = Visibility.Collapsed;
                UpdateInfoButton();
            }
            _hideTimer?.Stop();
            // A video would keep playing behind the editor otherwise.
            if (_activePlayer != null)
            {
                try { _activePlayer.Pause(); } catch { }
            }
            _editor = new PhotoEditorView(item, path, pixels, this);
            // Spans both columns, so it covers the photo column and the info column.
            Grid.SetColumnSpan(_editor, 2);
            _root.Children.Add(_editor); // last child: over the chrome, busy and toast
            _chrome.Visibility = Visibility.Collapsed;
            _pageHost.Visibility = Visibility.Collapsed; // the photo is the editor's canvas
            _overlays.Visibility = Visibility.Collapsed;
            // Recomputed because captionW shrinks by the editor panel and the passthrough buttons
            // drop out.
            UpdateCaptionRegions();
            _root.Focus(FocusState.Programmatic);
        }
        finally { _openingEditor = false; }
    }

    /// <summary>The viewer's chrome back once the editor has finished.</summary>
    private void CloseEditor()
    {
        var view = _editor;
        if (view == null) return;
        // The editor is closed before leaving the tree, and _editor is cleared only after, so
        // callbacks during Close still see editing.
        view.Close();
        _root.Children.Remove(view);
        _editor = null;
        _chrome.Visibility = Visibility.Visible;
        _pageHost.Visibility = Visibility.Visible;
        _overlays.Visibility = Visibility.Visible;
        UpdateCaptionRegions();
        _root.Focus(FocusState.Programmatic);
        Poke();
    }

    WebDavClient IPhotoEditorOwner.Client => Client;

    void IPhotoEditorOwner.EditorClosed() => CloseEditor();

    /// <summary>
    /// The edited photo is queued for upload into the original's folder, either replacing the
    /// original or as a new copy. On arrival the local file is deleted, the folder listing and
    /// the photo library are refreshed, and, if the window still shows that list, it is updated:
    /// a replaced photo is reloaded, a copy is inserted right after the original.
    /// </summary>
    void IPhotoEditorOwner.EditorSaved(DavItem original, string editedPath, string name, bool replace)
    {
        CloseEditor();
        // The editor is closed even when there is no client; then the edit is not uploaded.
        if (Client is not { } client) return;
        string folder = original.ParentPath;
        long size = 0;
        // If the file cannot be read, the size stays 0 and is stored in the list entry.
        try { size = new FileInfo(editedPath).Length; } catch { }
        Show(Loc.T("Subiendo la foto editada…"));
        TransferQueue.Shared.EnqueueUpload(client, editedPath, folder, name, () =>
        {
            try { File.Delete(editedPath); } catch { }
            FolderListingCache.Invalidate(folder);
            PhotoLibraryStore.Shared.RefreshAsync(client);

            // Evaluated when the upload ends: the window may have closed or been given another
            // list meanwhile.
            bool visible = AppWindow.IsVisible && _list.Any(i => i.Id == original.Id);
            if (replace)
            {
                // Same server path: thumbnails and the cached original are stale now.
                ThumbnailService.Shared.Invalidate(client, original.RelPath);
                // Dropped so the next share, download or edit fetches the replaced file rather
                // than the old cached bytes.
                Originals.Forget(original);
                if (!visible) return;
                int at = _list.FindIndex(i => i.Id == original.Id);
                // Only the size changes; a new record is stored so the filmstrip and pages see a
                // changed item.
                _list[at] = original with { Size = size, Modified = original.Modified };
                _filmstrip.SetItems(_list, _currentId);
                // Rebuilds the page so the new file is loaded; not while a second editing session
                // has the frame.
                if (_currentId == original.Id && !IsEditing) ShowPage(animated: false);
                Show(Loc.F("Foto actualizada: %@", name));
            }
            else
            {
                if (!visible) return;
                // The edit lands right after the original.
                var copy = original with { RelPath = DavPath.Join(folder, name), Name = name, Size = size, ContentType = "image/jpeg", CloudId = null };
                int at = _list.FindIndex(i => i.Id == original.Id);
                // Inserted once only, even if the same name was already added to the list.
                if (!_list.Any(i => i.Id == copy.Id)) _list.Insert(at + 1, copy);
                _filmstrip.SetItems(_list, _currentId);
                // The user is moved onto the new copy only while still on its original.
                if (_currentId == original.Id && !IsEditing) Select(copy.Id);
                else UpdateChrome();
                Show(Loc.F("Guardada como %@", name));
            }
        });
    }
}
