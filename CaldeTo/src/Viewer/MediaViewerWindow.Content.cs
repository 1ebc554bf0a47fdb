using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using CaldeTo.Core.Account;
using CaldeTo.Core.Albums;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Net;
using CaldeTo.Core.Photos;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Core.WebDav;
using Windows.Foundation;
using Windows.Media.Playback;
using Windows.Storage;
using WinRT.Interop;
using CoreVirtualKeyStates = Windows.UI.Core.CoreVirtualKeyStates;
using LauncherOptions = Windows.System.LauncherOptions;
using VirtualKey = Windows.System.VirtualKey;

namespace CaldeTo.Views.Viewer;

/// <summary>
/// The viewer's navigation, buttons and shortcuts (favourite, album, information, delete,
/// share, download), the fading chrome, the toast, the context menu and the busy shield.
/// </summary>
public sealed partial class MediaViewerWindow
{
    #region Navigation

    /// <summary>Move ±1 through the list; at either end nothing happens.</summary>
    public void Go(int delta)
    {
        int index = CurrentIndex;
        // No current item, e.g. after the list changed: no move.
        if (index < 0) return;
        int target = index + delta;
        if (target < 0 || target >= _list.Count) return;
        Select(_list[target].Id);
    }

    /// <summary>
    /// Jumps to the item with that Id (a click on the filmstrip): transition the same as with the arrows.
    /// </summary>
    public void Select(string id)
    {
        // Reselecting the current item would rebuild its page and lose its zoom and playback
        // position.
        if (id == _currentId || !_list.Any(i => i.Id == id)) return; // no-op in any other case
        if (_activePlayer != null)
        {
            // Pause may throw if the player is already gone; the page's own teardown follows in
            // ShowPage.
            try { _activePlayer.Pause(); } catch { }
        }
        _activePlayer = null;
        _zoomed = false; // only the page being left had its own zoom
        _currentId = id;
        ShowPage(animated: true);
        UpdateChrome();
        _filmstrip.SetCurrent(id);
        SchedulePrefetch();
    }

    /// <summary>
    /// Builds the page of the current item, drops the old one and, when animated, cross-fades
    /// between the two.
    /// </summary>
    private void ShowPage(bool animated)
    {
        DavItem? item = CurrentItem;
        // Falls back to the app name when there is no current item.
        Title = item?.Name ?? "CaldeTo";

        FrameworkElement? old = _page;
        // Cleared first, so callbacks from the old page during teardown fail the page == _page
        // checks.
        _page = null;

        if (item != null)
        {
            FrameworkElement page = item.IsVideo
                ? new VideoPage(item, this)
                : new PhotoPage(item, this);
            _page = page;
            _pageHost.Children.Add(page);
            if (animated)
            {
                page.Opacity = 0;
                Fade(page, 1, null);
            }
            // A panel that is open follows the new item.
            if (_showInfo) _info?.Show(item);
        }

        if (old != null)
        {
            // Disposed at once even while it fades out, so an old video stops sounding and its
            // resources are freed.
            DisposePage(old);
            if (animated)
                Fade(old, 0, () => _pageHost.Children.Remove(old));
            else
                _pageHost.Children.Remove(old);
        }
    }

    private static void Fade(UIElement element, double to, Action? completed)
    {
        var animation = new DoubleAnimation { To = to, Duration = new Duration(TimeSpan.FromSeconds(0.15)), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
        var storyboard = new Storyboard();
        Storyboard.SetTarget(animation, element);
        Storyboard.SetTargetProperty(animation, "Opacity");
        storyboard.Children.Add(animation);
        if (completed != null) storyboard.Completed += (_, _) => completed();
        storyboard.Begin();
    }

    /// <summary>Releases a page's image or video resources.</summary>
    private static void DisposePage(FrameworkElement? page)
    {
        if (page is PhotoPage photo) photo.Teardown();
        else if (page is VideoPage video) video.Teardown();
    }

    /// <summary>
    /// 350 ms after the last move, warms the thumbnails (and, for images, the viewer previews)
    /// of the two neighbours. A newer move cancels the pending batch.
    /// </summary>
    private void SchedulePrefetch()
    {
        _prefetch?.Cancel();
        // Each move restarts the 350 ms wait, so fast browsing fetches only for where the user
        // stops.
        _prefetchTimer?.Stop(); // burst cancelled: restart the timer from scratch
        int index = CurrentIndex;
        if (index < 0 || Client is not { } client) return;
        // The next item is fetched first, then the previous one; an item at either end has just
        // one.
        var neighbors = new[] { index + 1, index - 1 }
            .Where(i => i >= 0 && i < _list.Count)
            .Select(i => _list[i])
            .ToList();
        var cts = new CancellationTokenSource();
        _prefetch = cts;
        _prefetchTimer ??= DispatcherQueue.CreateTimer();
        _prefetchTimer.Interval = TimeSpan.FromMilliseconds(350);
        _prefetchTimer.IsRepeating = false;
        // Removed then added, so the handler is attached exactly once however often this runs.
        _prefetchTimer.Tick -= OnPrefetchTick;
        _prefetchTimer.Tick += OnPrefetchTick;
        // The batch is read by the tick handler, because the timer's Tick cannot carry it.
        _pendingPrefetch = (client, neighbors, cts);
        _prefetchTimer.Start();
    }

    private async void OnPrefetchTick(DispatcherQueueTimer sender, object args)
    {
        if (_pendingPrefetch is not var (client, neighbors, cts)) return;
        // Taken once, so a tick that fires again cannot repeat the same batch.
        _pendingPrefetch = null;
        foreach (DavItem item in neighbors)
        {
            // Checked between awaits: a newer move may have cancelled this batch during a fetch.
            if (cts.IsCancellationRequested) return;
            // 256 is the thumbnail size requested, the same one the filmstrip shows.
            await ThumbnailService.Shared.ThumbnailAsync(client, item.RelPath, 256, true, cts.Token);
            if (item.IsImage && !cts.IsCancellationRequested)
                await ThumbnailService.Shared.ViewerPreviewAsync(client, item.RelPath, cts.Token);
        }
    }

    #endregion

    #region Callbacks from the pages

    internal void ZoomChanged(PhotoPage page, double factor)
    {
        if (page != _page) return; // a leaving page doesn't touch the state of the current one
        // A small tolerance, so a factor with float noise just above 1 still counts as unzoomed;
        // while zoomed, swipes do not navigate.
        _zoomed = factor > 1.01;
    }

    internal void SetActivePlayer(VideoPage page, MediaPlayer? player)
    {
        // A player reported by a page that has already been replaced is ignored.
        if (page == _page) _activePlayer = player;
    }

    #endregion

    #region Chrome

    private void UpdateChrome()
    {
        DavItem? item = CurrentItem;
        int index = CurrentIndex;
        _dayText.Text = MediaViewerFormat.Day(item?.Modified);
        // With no current item the counter reads "1 de 0" instead of "0 de 0".
        _timeText.Text = MediaViewerFormat.Time(item?.Modified) + Loc.F("%lld de %lld", Math.Max(index, 0) + 1, _list.Count);
        ToolTipService.SetToolTip(_capsule, item?.Name); // the full name on hover over the chip
        bool hasPrev = index > 0;
        // index >= 0 keeps an unknown position from enabling next.
        bool hasNext = index >= 0 && index < _list.Count - 1;
        // Hidden by opacity, keeping their layout slot; IsEnabled stops clicks on the invisible
        // button.
        _prevButton.Opacity = hasPrev ? 1 : 0;
        _prevButton.IsEnabled = hasPrev;
        _nextButton.Opacity = hasNext ? 1 : 0;
        _nextButton.IsEnabled = hasNext;
        UpdateFavoriteButton();
        UpdateInfoButton();
        _editButton.Visibility = CanEdit(item) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A <b>pink</b> filled heart when the item is one of the library's favourites, a white
    /// outline otherwise. The album store's <c>Revision</c> change refreshes it too.
    /// </summary>
    private void UpdateFavoriteButton()
    {
        bool favorite = CurrentItem is { } item && AlbumStore.Shared.IsFavorite(item.RelPath);
        _favoriteIcon.Glyph = favorite ? "\uEB52" : "\uEB51"; // filled heart vs outline heart
        _favoriteIcon.Foreground = favorite ? ViewerUi.Pink(true) : new SolidColorBrush(Microsoft.UI.Colors.White);
        ToolTipService.SetToolTip(_favoriteButton, favorite ? Loc.T("Quitar de favoritos (.)") : Loc.T("Añadir a favoritos (.)"));
    }

    /// <summary>Show the chrome again and restart the hide timer.</summary>
    private void Poke()
    {
        // Keeps the chrome hidden and the hide timer still while the editor covers the frame.
        if (_editor != null) return; // the editor owns the frame
        if (!_chromeVisible) SetChrome(true);
        _hideTimer ??= CreateHideTimer();
        _hideTimer.Stop(); // restart on every poke: one timer, one shot when the poke stops
        _hideTimer.Start();
    }

    private DispatcherQueueTimer CreateHideTimer()
    {
        var t = DispatcherQueue.CreateTimer();
        t.Interval = TimeSpan.FromSeconds(2.0);
        t.IsRepeating = false;
        t.Tick += (_, _) => HideChromeIfIdle();
        return t;
    }

    private void HideChromeIfIdle()
    {
        // Stays up while a toast could be read, an operation runs, the share UI or a dialog is up,
        // or there is nothing to show.
        if (!_chromeVisible || _hoveringChrome || _busy != null || _sharing || _dialogOpen || _list.Count == 0) return;
        // Don't hide the chrome while a flyout is open.
        if (_albumMenu.IsOpen || _moreButton.Flyout?.IsOpen == true || _contextMenu?.IsOpen == true) return;
        SetChrome(false);
        // The cursor is hidden only over an active window, so another focused app keeps its
        // cursor.
        if (_isActive) SetCursor(IntPtr.Zero);
    }

    // ------------------------------------------------------------------ show/hide

    /// <summary>Fades the chrome in or out; hidden chrome takes no pointer input.</summary>
    private void SetChrome(bool visible)
    {
        _chromeVisible = visible;
        // Switched at once, not after the fade, so hidden chrome cannot be clicked during the 0.3
        // s fade.
        _chrome.IsHitTestVisible = visible;
        var animation = new DoubleAnimation { To = visible ? 1 : 0, Duration = new Duration(TimeSpan.FromSeconds(visible ? 0.2 : 0.3)), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut } };
        var storyboard = new Storyboard();
        Storyboard.SetTarget(animation, _chrome);
        Storyboard.SetTargetProperty(animation, "Opacity");
        storyboard.Children.Add(animation);
        storyboard.Begin();
        UpdateCaptionRegions(); // while the chrome is up, the close and fullscreen buttons are passthrough
    }

    #endregion

    #region Input: keyboard, pointer, hover zones

    /// <summary>Keyboard, focus, pointer and wheel handlers on the root.</summary>
    private void SetupInput()
    {
        _root.PreviewKeyDown += OnPreviewKeyDown;
        _root.PreviewKeyUp += (_, e) =>
        {
            // Only the editor uses key-up, e.g. to end a held key action.
            if (_editor != null && _editor.HandleKeyUp(e.Key)) e.Handled = true;
        };

        // Focus moving to a ScrollViewer outside this window's root is cancelled.
        _root.LosingFocus += (_, e) =>
        {
            // Keeps focus inside the viewer, so its keyboard shortcuts keep working.
            if (e.NewFocusedElement is ScrollViewer && !IsWithinRoot(e.NewFocusedElement)) e.TryCancel();
        };

        // The pointer position decides the hover zones; handled events are seen too.
        _root.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(OnPointerActivity), true);
        _root.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(OnPointerActivity), true);
        _root.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(OnWheel), true);
        AlbumStore.Shared.PropertyChanged += (_, e) => { if (e.PropertyName == "Revision") UpdateFavoriteButton(); };
    }

    private bool IsWithinRoot(DependencyObject element)
    {
        for (DependencyObject? node = element; node != null; node = VisualTreeHelper.GetParent(node))
            if (node == _root) return true;
        return false;
    }

    private void OnPointerActivity(object sender, PointerRoutedEventArgs e)
    {
        if (_editor != null) return; // the frame is the editor's canvas: the viewer's hover zones stay off
        Point point = e.GetCurrentPoint(_root).Position;
        double width = _root.ActualWidth, height = _root.ActualHeight;
        // e.g. in a 900 pt tall window, y above 776 is in the 124 pt bottom zone; the chrome stays
        // up while there.
        _hoveringChrome = point.Y < TopZone || point.Y > height - BottomZone || (_showInfo && point.X > width - InfoPanelWidth);
        Poke();
    }

    /// <summary>True when the key is down.</summary>
    private static bool IsDown(VirtualKey key) =>
        Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Keys while a dialog is up would delete or navigate behind it.
        if (_dialogOpen) return; // the confirmation dialog owns the keyboard until it closes

        bool control = IsDown(VirtualKey.Control);
        bool alt = IsDown(VirtualKey.Menu);
        VirtualKey key = e.Key;
        bool repeat = e.KeyStatus.WasKeyDown;

        // The editor owns the keyboard: its shortcuts and letters, plus the fullscreen key.
        if (_editor != null)
        {
            // F11 works in the editor too; Alt combinations are left to the system.
            if (key == VirtualKey.F11) { ToggleFullScreen(); e.Handled = true; }
            else if (!alt && _editor.HandleKeyDown(key, control, IsDown(VirtualKey.Shift), repeat)) e.Handled = true;
            return;
        }

        if (control)
        {
            // 0x6B/0x6D are the keypad plus and minus; 0xBB/0xBD the main-row '=' and '-' keys.
            switch ((int)key)
            {
                case 0x6B or 0xBB: ActivePhoto?.ZoomBy(1.5); break;               // keypad '+' / '='
                case 0x6D or 0xBD: ActivePhoto?.ZoomBy(1 / 1.5); break;           // keypad '-' / '-'
                case (int)VirtualKey.Number0 or (int)VirtualKey.NumberPad0: ActivePhoto?.ResetZoom(); break;
                case (int)VirtualKey.I: ToggleInfo(); break;                      // Ctrl+I information panel
                case (int)VirtualKey.W: CloseViewer(); break;                     // Ctrl+W close
                case (int)VirtualKey.Delete or (int)VirtualKey.Back: RequestDelete(); break;
                default: return;
            }
            e.Handled = true;
            return;
        }

        // Alt combinations, such as Alt+F4, are left to the system.
        if (alt) return;

        switch (key)
        {
            case VirtualKey.F11: ToggleFullScreen(); break;
            case VirtualKey.Left: Go(-1); break;
            case VirtualKey.Right: Go(1); break;
            case VirtualKey.Home:
                if (_list.Count > 0) Select(_list[0].Id);
                break;
            case VirtualKey.End:
                if (_list.Count > 0) Select(_list[^1].Id);
                break;
            case VirtualKey.Space:
                // Auto-repeat would toggle playback on and off while the key is held.
                if (!repeat) VideoPlayback.TogglePlayback(_activePlayer);
                break;
            case VirtualKey.Escape:
                // Escape is not handled while the share UI is up, so it can reach the share UI.
                if (_sharing) return;
                if (!repeat) CloseViewer();
                break;
            case VirtualKey.Delete: RequestDelete(); break;
            case VirtualKey.E:
                if (!repeat) OpenEditor(); // E = edit
                break;
            // 190 is the main-row '.' key; Decimal is the keypad one.
            case VirtualKey.Decimal or (VirtualKey)190: ToggleFavorite(); break; // '.' key
            default: return;
        }
        e.Handled = true;
    }

    private PhotoPage? ActivePhoto => _page as PhotoPage;

    private void OnWheel(object sender, PointerRoutedEventArgs e)
    {
        PointerPoint point = e.GetCurrentPoint(_root);
        PointerPointProperties properties = point.Properties;
        // Only horizontal wheel swipes navigate; while zoomed they pan the photo.
        if (!properties.IsHorizontalMouseWheel || _zoomed || IsEditing) return;
        Point position = point.Position;
        // Over the visible filmstrip the wheel scrolls the filmstrip instead.
        if (_chromeVisible && position.Y > _root.ActualHeight - BottomZone) return;
        if (_showInfo && position.X > _root.ActualWidth - InfoPanelWidth) return; // over the information panel: it scrolls the info

        long now = Environment.TickCount64;
        // A gap over 300 ms starts a new gesture; e.g. deltas 30 + 30 = 60 > 50 fire one move, and
        // the rest of that gesture is ignored.
        if (now - _lastWheel > 300) { _swipeTotal = 0; _swipeFired = false; }
        _lastWheel = now;
        _swipeTotal += properties.MouseWheelDelta;
        if (!_swipeFired && Math.Abs(_swipeTotal) > 50)
        {
            _swipeFired = true;
            Go(_swipeTotal > 0 ? 1 : -1); // wheelDelta > 0 is the swipe to the right (next, as with the arrow keys)
        }
        e.Handled = true;
    }

    #endregion

    #region Actions

    /// <summary>♥ — toggles the library's favourite and says which way it went.</summary>
    private void ToggleFavorite()
    {
        if (CurrentItem is not { } item) return;
        AlbumStore store = AlbumStore.Shared;
        store.ToggleFavorite(item.RelPath);
        UpdateFavoriteButton(); // the heart responds without waiting for the library's Revision
        Show(store.IsFavorite(item.RelPath) ? Loc.T("Añadida a favoritos") : Loc.T("Quitada de favoritos"));
    }

    /// <summary>Adds the current item to an album and says whether it went in.</summary>
    private void AddToAlbum(Guid id)
    {
        if (CurrentItem is not { } item) return;
        int added = AlbumStore.Shared.Add(new[] { item.RelPath }, id);
        Show(added > 0 ? Loc.F("%lld añadidas al álbum", added) : Loc.T("Ya estaba en el álbum"));
    }

    /// <summary>"Nuevo álbum…": creates it under that name and adds the photo in one move.</summary>
    private async void AskNewAlbum()
    {
        if (_root.XamlRoot == null || CurrentItem == null) return;
        _dialogOpen = true;
        try
        {
            string? name = await ViewerUi.AskNewAlbumNameAsync(_root.XamlRoot, 0, ElementTheme.Dark);
            // Checked again after the await: the dialog may have outlived the photo.
            if (name is null || CurrentItem == null) return; // dialog cancelled, or the photo was deleted meanwhile
            var album = AlbumStore.Shared.CreateAlbum(name);
            AddToAlbum(album.Id);
        }
        finally
        {
            // Cleared even when the dialog throws, or the shortcuts would stay blocked.
            _dialogOpen = false;
            Poke();
        }
    }

    /// <summary>Rebuilds the album items from the albums that exist at that moment.</summary>
    private void BuildAlbumMenu(IList<MenuFlyoutItemBase> items)
    {
        items.Clear();
        // A copy is iterated, so album changes during the loop cannot break it.
        foreach (UserAlbum album in AlbumStore.Shared.Albums.ToList())
        {
            Guid id = album.Id;
            var entry = new MenuFlyoutItem { Text = album.Name };
            entry.Click += (_, _) => AddToAlbum(id);
            items.Add(entry);
        }
        // The separator only appears when there are albums above "Nuevo álbum…".
        if (AlbumStore.Shared.Albums.Count > 0) items.Add(new MenuFlyoutSeparator());
        var newAlbum = new MenuFlyoutItem { Text = Loc.T("Nuevo álbum…") };
        newAlbum.Click += (_, _) => AskNewAlbum();
        items.Add(newAlbum);
    }

    /// <summary>The "more" menu (gear), built once; opens above the button.</summary>
    private MenuFlyout BuildMoreMenu()
    {
        var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.Top };

        var link = new MenuFlyoutItem { Text = Loc.T("Copiar enlace público"), Icon = new FontIcon { Glyph = "\uE71B" } };
        link.Click += (_, _) => CopyLink();
        var reveal = new MenuFlyoutItem { Text = Loc.T("Mostrar en Archivos"), Icon = new FontIcon { Glyph = "\uE8B7" } };
        reveal.Click += (_, _) => RevealInFiles();

        flyout.Items.Add(link);
        flyout.Items.Add(reveal);
        return flyout;
    }

    /// <summary>
    /// The viewer's context menu, rebuilt from the current item on each right-click and opened
    /// where the click landed. Closing it re-arms the hide timer.
    /// </summary>
    internal void ShowContextMenu(FrameworkElement anchor, Point point)
    {
        if (CurrentItem is not { } item) return;
        var menu = new MenuFlyout();
        // Local helper: each entry runs its action on click and is returned for extra setup.
        MenuFlyoutItem Add(string text, string glyph, Action action)
        {
            var entry = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
            entry.Click += (_, _) => action();
            menu.Items.Add(entry);
            return entry;
        }

        if (CanEdit(item))
        {
            Add(Loc.T("Editar"), "\uE9E9", OpenEditor).KeyboardAcceleratorTextOverride = "E";
            menu.Items.Add(new MenuFlyoutSeparator());
        }
        Add(Loc.T("Compartir…"), "\uE72D", Share);
        bool favorite = AlbumStore.Shared.IsFavorite(item.RelPath);
        Add(favorite ? Loc.T("Quitar de favoritos") : Loc.T("Añadir a favoritos"), favorite ? "\uEA92" : "\uEB51", ToggleFavorite);
        var add = new MenuFlyoutSubItem { Text = Loc.T("Añadir a álbum"), Icon = new FontIcon { Glyph = "\uECCD" } };
        BuildAlbumMenu(add.Items);
        menu.Items.Add(add);
        menu.Items.Add(new MenuFlyoutSeparator());
        Add(Loc.T("Descargar en Descargas"), "\uE896", Download);
        Add(Loc.T("Copiar enlace público"), "\uE71B", CopyLink);
        Add(Loc.T("Mostrar en Archivos"), "\uE8B7", RevealInFiles);
        Add(Loc.T("Información"), "\uE946", () => { if (!_showInfo) SetInfo(true); });
        menu.Items.Add(new MenuFlyoutSeparator());
        Add(Loc.T("Eliminar del servidor…"), "\uE74D", RequestDelete);

        // Kept so HideChromeIfIdle can see the menu is open.
        _contextMenu = menu;
        menu.Closed += (_, _) => Poke(); // re-arm the hide: the pointer may have left without moving again
        menu.ShowAt(anchor, new FlyoutShowOptions { Position = point });
    }

    /// <summary>"Copiar enlace": copies the item's public link to the clipboard.</summary>
    private async void CopyLink()
    {
        if (CurrentItem is not { } item || Client is not { } client) return;
        try
        {
            await MediaActions.CopyPublicLinkAsync(item, client);
            Show(Loc.T("Enlace copiado al portapapeles"));
        }
        catch (Exception error)
        {
            Show(Loc.F("No se pudo crear el enlace: %@", TransportErrors.Describe(error)));
        }
    }

    /// <summary>"Mostrar en Archivos": shows the item in the file explorer.</summary>
    private void RevealInFiles()
    {
        if (CurrentItem is { } item) MediaActions.RevealInFiles(item);
    }

    /// <summary>
    /// Share: the original is fetched (<see cref="ViewerOriginals"/>: cached originals first) and
    /// handed to the Windows share UI. The chrome stays up until the share UI is dismissed.
    /// </summary>
    private async void Share()
    {
        if (CurrentItem is not { } item || _busy != null || Client is not { } client) return;
        SetBusy(Loc.T("Preparando para compartir…"), item.RelPath);
        string? path = null;
        try { path = await Originals.PathForAsync(item, client); } catch { }
        SetBusy(null, null);
        if (path == null) { Show(Loc.T("No se pudo preparar el archivo")); return; }
        // Checked after the download: sharing must not start for an item no longer shown or after
        // closing.
        if (item.Id != _currentId || !AppWindow.IsVisible) return; // navigated away or closed while downloading
        // Keeps the chrome up and Escape unhandled until the share UI calls back or the window
        // reactivates.
        _sharing = true;
        Poke();
        MediaActions.ShowShareUI(Hwnd, new[] { path }, () =>
        {
            _sharing = false;
            Poke();
        });
    }

    /// <summary>
    /// Saves the item to the Downloads folder under a unique name. A cached original is copied
    /// off the UI thread, keeping the server date; otherwise the download is queued.
    /// </summary>
    private async void Download()
    {
        if (CurrentItem is not { } item || Client is not { } client) return;
        string? dest;
        if (Originals.Cached(item) is { } local)
        {
            dest = MediaActions.UniqueDownloadPath(item.Name);
            // A null path means no Downloads name was available; the queued download takes over.
            if (dest != null)
            {
                DateTimeOffset? modified = item.Modified;
                // The copy runs off the UI thread; any failure becomes false and a toast.
                bool ok = await Task.Run(() =>
                {
                    try
                    {
                        File.Copy(local, dest);
                        // The copy gets the server date instead of the moment it was copied.
                        if (modified is { } date) File.SetLastWriteTimeUtc(dest, date.UtcDateTime);
                        return true;
                    }
                    catch { return false; }
                });
                // Released after the copy, whether it succeeded or not.
                MediaActions.ReleaseDownloadName(dest);
                Show(ok ? Loc.F("Descargado en Descargas: %@", item.Name) : Loc.F("No se pudo guardar %@", item.Name));
                return;
            }
            // No download path: fall back to the queued download below.
        }
        MediaActions.DownloadToDownloads(new[] { item }, client, (ok, failed) =>
            Show(MediaActions.DownloadedMessage(new[] { item }, ok, failed)));
        Show(Loc.T("Descargando en Descargas…"));
    }

    internal async void OpenWithDefaultApp(DavItem item)
    {
        // One blocking operation at a time: a second one would replace the shield text and key.
        if (_busy != null) return;
        if (Client is not { } client) return;
        SetBusy(Loc.T("Cargando original…"), item.RelPath);

        string? path = null;
        try { path = await Originals.PathForAsync(item, client); } catch { }
        SetBusy(null, null);
        if (path == null) { Show(Loc.T("No se pudo preparar el archivo")); return; }
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            await Windows.System.Launcher.LaunchFileAsync(file, new LauncherOptions { DisplayApplicationPicker = false });
        }
        catch { Show(Loc.T("No se pudo preparar el archivo")); }
    }

    #endregion

    #region Delete

    /// <summary>
    /// Asks for confirmation before deleting the item from the server; nothing happens if the
    /// dialog is dismissed.
    /// </summary>
    private async void RequestDelete()
    {
        DavItem? item = CurrentItem;
        // Delete is refused while a shield or dialog is up, so two confirmations cannot stack.
        if (item == null || _busy != null || _dialogOpen || _root.XamlRoot == null) return;
        _dialogOpen = true;
        bool confirmed;
        try
        {
            confirmed = await ViewerUi.ConfirmDeleteAsync(_root.XamlRoot, Loc.F("¿Eliminar \"%@\" del servidor?", item.Name), Loc.T("Eliminar"), ElementTheme.Dark);
        }
        finally
        {
            // Cleared before the delete starts, so the busy shield takes over without a gap.
            _dialogOpen = false;
            Poke();
        }
        // The item captured before the dialog is deleted, even if navigation changed the current
        // one meanwhile.
        if (confirmed) await DeleteConfirmedAsync(item);
    }

    /// <summary>
    /// Deletes the item on the server behind the busy shield, prunes it from the photo library
    /// and the albums, notifies the other windows and moves on to a neighbour.
    /// </summary>
    private async Task DeleteConfirmedAsync(DavItem item)
    {
        if (Client is not { } client) return;
        SetBusy(Loc.T("Eliminando…"), null);
        try
        {
            // Waits for the tunnel, if needed, before the server call.
            await NextcloudTunnel.WaitIfNeededAsync();
            await client.DeleteAsync(item.RelPath);
            // Removed before the follow-ups, so a close in RemoveFromList cannot leave the shield
            // behind.
            SetBusy(null, null);
            PhotoLibraryStore.Shared.Remove(new[] { item.RelPath });
            AlbumStore.Shared.PathsDeleted(new[] { item.RelPath });
            CaldeTo.Core.Search.DriveIndexService.Shared.Remove(new HashSet<string> { item.RelPath });
            // Other windows are notified before this list changes.
            MediaViewer.NotifyDeleted(item);
            _onDeleted?.Invoke(item);
            RemoveFromList(item);
            Show(Loc.T("Eliminado"));
        }
        catch (Exception error)
        {
            SetBusy(null, null);
            Show(Loc.F("No se pudo eliminar: %@", TransportErrors.Describe(error)));
        }
    }

    /// <summary>
    /// Removes the item from the list: if it was the only one, the window closes; otherwise the
    /// neighbour that takes its position is shown.
    /// </summary>
    private void RemoveFromList(DavItem item)
    {
        int removed = _list.FindIndex(i => i.Id == item.Id);
        if (removed < 0) return;
        if (_activePlayer != null)
        {
            try { _activePlayer.Pause(); } catch { }
        }
        _activePlayer = null;
        _zoomed = false;
        _list.RemoveAt(removed);
        if (_list.Count == 0)
        {
            CloseViewer();
            return;
        }
        // The next item slides into the removed slot; e.g. removing the last of 5 (index 4) shows
        // the new last, index 3.
        _currentId = _list[Math.Min(removed, _list.Count - 1)].Id;
        _filmstrip.SetItems(_list, _currentId);
        ShowPage(animated: true);
        UpdateChrome();
        SchedulePrefetch();
    }

    #endregion

    #region Busy and toast

    /// <summary>Full-screen busy shield with its text; <c>null</c> hides it.</summary>
    private void SetBusy(string? text, string? key)
    {
        _busy = text;
        // The key ties progress events to this operation: only the original with this path updates
        // the shield.
        _busyKey = key;
        if (text is null)
        {
            _busyView.Visibility = Visibility.Collapsed;
            return;
        }

        _busyText.Text = text;
        // Progress already known from the cache is shown at once, without waiting for the next
        // event.
        UpdateBusyProgress();
        _busyView.Visibility = Visibility.Visible;
    }

    /// <summary>Progress notification for the original download behind the busy shield.</summary>
    private void OnOriginalProgress(string relPath)
    {
        if (_busy != null && _busyKey == relPath) UpdateBusyProgress();
    }

    /// <summary>
    /// "85 %" and the determinate bar appear while the original's download reports progress;
    /// otherwise they stay out. Blocking ops with no key (delete) show no number.
    /// </summary>
    private void UpdateBusyProgress()
    {
        double? fraction = _busyKey is { } relPath ? Originals.Progress(relPath) : null;
        bool show = fraction.HasValue;
        _busyPercent.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _busyBar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (fraction is not { } f) return;
        // Truncated, e.g. 0.856 shows "85 %"; the bar takes the fraction directly.
        _busyPercent.Text = $"{(int)(f * 100)} %";
        _busyBar.Value = f;
    }

    private void Show(string message)
    {
        _toastText.Text = message;
        ViewerUi.Fade(_toastView, true, 0.2);
        _toastTimer ??= CreateToastTimer();
        // A new message restarts the 2.2 s wait, so it shows for its full time.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private DispatcherQueueTimer CreateToastTimer()
    {
        var t = DispatcherQueue.CreateTimer();
        t.Interval = TimeSpan.FromSeconds(2.2);
        t.IsRepeating = false;
        t.Tick += (_, _) => ViewerUi.Fade(_toastView, false, 0.2);
        return t;
    }

    #endregion

    #region Build helpers

    /// <summary>The session's shared client, read at each use.</summary>
    public WebDavClient? Client => App.Current.Session.Client;

    /// <summary>This window's HWND, for native calls and the share UI.</summary>
    public nint Hwnd => WindowNative.GetWindowHandle(this);

    /// <summary>Circle button of the floating header (close and fullscreen).</summary>
    private Button CircleButton(string glyph, string help, Action action, out FontIcon icon)
    {
        icon = new FontIcon { Glyph = glyph, FontSize = 12.0, FontWeight = FontWeights.Bold, Foreground = White };
        var button = new Button
        {
            Width = 32, Height = 32, Padding = new Thickness(0), MinWidth = 0, MinHeight = 0,
            CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(0), Background = ViewerUi.UltraThinDark(),
            Content = icon, IsTabStop = false,
        };
        // Quiet grey hover and pressed tints instead of the accent ones.
        button.Resources["ButtonBackgroundPointerOver"] = new SolidColorBrush(Windows.UI.Color.FromArgb(89, 80, 80, 80));
        button.Resources["ButtonBackgroundPressed"] = new SolidColorBrush(Windows.UI.Color.FromArgb(64, 80, 80, 80));
        button.Resources["ButtonBackgroundDisabled"] = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        ToolTipService.SetToolTip(button, help);
        button.Click += (_, _) => action();
        return button;
    }

    private static Button ActionButton(UIElement icon, string help, Action? action)
    {
        var button = new Button
        {
            Width = 40, Height = 34, Padding = new Thickness(0), MinWidth = 0, MinHeight = 0,
            BorderThickness = new Thickness(0), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Content = icon, IsTabStop = false,
            CornerRadius = new CornerRadius(6),
        };
        // Theme-neutral hover and pressed: faint white squares.
        button.Resources["ButtonBackgroundPointerOver"] = new SolidColorBrush(Windows.UI.Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)); // white @ 12% alpha
        button.Resources["ButtonBackgroundPressed"] = new SolidColorBrush(Windows.UI.Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF)); // white @ 8% alpha

        // An empty help text gets no tooltip.
        if (help.Length > 0) ToolTipService.SetToolTip(button, help);
        if (action != null) button.Click += (_, _) => action();
        return button;
    }

    /// <summary>A circle with the action's key cap inside.</summary>
    private static Grid Circled(string glyph)
    {
        var ring = new Ellipse { Stroke = White, StrokeThickness = 1.3 };
        var key = new FontIcon { Glyph = glyph, FontSize = 9.5, Foreground = White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        return new Grid { Width = 19, Height = 19, Children = { ring, key } };
    }

    #endregion
}
