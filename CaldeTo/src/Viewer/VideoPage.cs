using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Core.WebDav;
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Playback;
using Windows.UI;

namespace CaldeTo.Views.Viewer;

/// <summary>The native viewer's video page — upstream MediaVideoFullscreen: a WinUI
/// <c>MediaPlayerElement</c> with its stock transport controls (play/pause, seek bar, time,
/// volume) streaming the file straight from the WebDAV server through the auth proxy. The stock
/// full-window and compact-overlay controls are hidden.
/// Lifecycle:
///  - the player is created on Loaded (after client acquisition + the tunnel gate) — a failed
///    client never leaks a player;
///  - <c>Teardown</c>, called by the controller before any page rebuild, cancels, detaches and
///    releases the player, and every state write re-checks the cancellation;
///  - an unplayable codec shows a NATIVE "open in an external app" fallback (upstream failureHandler).</summary>
internal sealed class VideoPage : Grid
{
    public DavItem Item { get; }
    private readonly MediaViewerWindow _viewer;
    private readonly Image _poster;
    private readonly MediaPlayerElement _element;
    private readonly ProgressRing _spinner;
    private readonly CancellationTokenSource _cts = new();
    private MediaPlayer _player;
    /// <summary>
    /// _ready and _failed are terminal and mutually exclusive: whichever is set first wins and
    /// blocks the other.
    /// </summary>
    private bool _ready, _failed;
    private bool _starting;

    /// <summary>The player this page owns (null before it is created and after Teardown) — the
    /// controller's taps/keys act on it when this page is the visible slot.</summary>
    public MediaPlayer Player => _player;

    public VideoPage(DavItem item, MediaViewerWindow viewer)
    {
        Item = item;
        _viewer = viewer;

        // The cached preview first (upstream image layer under the player); the native player
        // fades in over it once playing. No preview cached — the spinner does the covering.
        _poster = new Image { Stretch = Stretch.Uniform };
        var memory = ThumbnailService.Shared.CachedInMemory(item.RelPath, 256, true);
        // Only the in-memory cache is consulted here so the constructor never blocks; the disk or
        // network fallback runs in StartAsync.
        if (memory != null) _poster.Source = memory.Image as ImageSource;
        Children.Add(_poster);

        _element = new MediaPlayerElement
        {
            AreTransportControlsEnabled = true, Stretch = Stretch.Uniform, Opacity = 0,
        };
        var controls = _element.TransportControls;
        controls.IsZoomButtonVisible = false;   // no zoom control
        VideoPlayback.HideWindowButtons(controls);
        // The transport controls end ABOVE the viewer's bottom navigation bar so the timeline
        // slider is not covered by it.
        controls.Margin = new Thickness(0, 0, 0, MediaViewerWindow.BottomZone);
        Children.Add(_element);

        _spinner = new ProgressRing { IsActive = true, Width = 40, Height = 40,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        Children.Add(_spinner);

        // Loaded can fire again after the page is re-attached, which is why StartAsync returns
        // early once a player exists.
        Loaded += (_, _) => StartAsync();   // wait for an attach before claiming a player (tunnels)
    }

    private async Task StartAsync()
    {
        // This guard also catches a second load while the first is still awaiting player
        // creation, so only one player is ever created.
        if (_player != null || _starting) return;
        _starting = true;
        var client = _viewer.Client;
        if (client == null) { ShowFailure(); return; }   // a withdrawn account never looks "still loading"
        var ct = _cts.Token;

        var player = await VideoPlayback.CreateAsync(client, Item, ct);
        // Null means cancellation, so neither failure nor the spinner is changed.
        if (player == null) return;
        // Teardown may have run during the await; it saw no _player, so this player must be
        // released here or it would keep playing unseen.
        if (ct.IsCancellationRequested) { VideoPlayback.Release(player); return; }
        _player = player;

        // MediaPlayer events arrive off the UI thread, so every UI write is marshalled through the
        // dispatcher.
        player.MediaFailed += (_, _) => DispatcherQueue.TryEnqueue(ShowFailure);
        player.PlaybackSession.PlaybackStateChanged += (session, _) =>
        {
            // Playing: fade the native player in after a short delay so the reveal reads as
            // a crossfade over the poster (upstream forcePlay).
            if (session.PlaybackState == MediaPlaybackState.Playing)
                DispatcherQueue.TryEnqueue(() =>
                    ViewerUi.After(DispatcherQueue, TimeSpan.FromSeconds(0.3), MarkReady));
        };
        // The element is attached only after the handlers are in place, so an immediate Playing or
        // failure event is not missed.
        _element.SetMediaPlayer(player);
        _viewer.SetActivePlayer(this, player);

        // Fallback poster for a first run with no cached preview: the long-side thumbnail,
        // loaded after the player is attached.
        if (_poster.Source == null)
        {
            var decoded = await ThumbnailService.Shared.ThumbnailAsync(
                client, Item.RelPath, 256, true, ct);
            // Once the page is ready the poster is already collapsed, so a late thumbnail is
            // dropped.
            if (ct.IsCancellationRequested || _ready) return;
            if (decoded?.Image is ImageSource image) _poster.Source = image;
        }
    }

    /// <summary>Playback started: fade the native player in over the poster and drop the
    /// spinner. Guarded on every terminal state (READY/FAILED) and re-checks cancellation
    /// before writing.</summary>
    private void MarkReady()
    {
        // The 0.3 s delayed call can land after Teardown or a failure, hence the re-check.
        if (_ready || _failed || _cts.IsCancellationRequested) return;
        _ready = true;
        _element.Opacity = 1;
        _poster.Visibility = Visibility.Collapsed;   // was left mounted invisible under the opaque player
        _spinner.IsActive = false;
        _spinner.Visibility = Visibility.Collapsed;
    }

    /// <summary>Unplayable codec: hint + the external-app fallback (button → opens the
    /// file in the default app, upstream failureHandler → openExternal).</summary>
    private void ShowFailure()
    {
        // A failure after Teardown must not add a panel to a page that is being discarded.
        if (_failed || _cts.IsCancellationRequested) return;
        _failed = true;
        _spinner.IsActive = false;
        _spinner.Visibility = Visibility.Collapsed;
        var foreground = new SolidColorBrush(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF));
        var panel = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(new FontIcon
        {
            Glyph = "\uE7BA", FontSize = 28, Foreground = foreground,   // Warning glyph
        });
        panel.Children.Add(new TextBlock
        {
            Text = Loc.T("No se puede reproducir este vídeo"),
            FontSize = 13, Foreground = foreground, HorizontalAlignment = HorizontalAlignment.Center,
        });
        panel.Children.Add(new TextBlock
        {
            Text = Loc.T("Descárgalo para abrirlo con otra aplicación"),
            FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)),
        });
        var open = new Button { Content = Loc.T("Abrir con otra aplicación"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        open.Click += (_, _) => _viewer.OpenWithDefaultApp(Item);
        panel.Children.Add(open);
        Children.Add(new Border
        {
            Child = panel, Padding = new Thickness(18), CornerRadius = new CornerRadius(14),
            Background = ViewerUi.UltraThinDark(),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
    }

    /// <summary>Called by the controller before ANY page rebuild: stop the player so nothing
    /// keeps playing in a hidden slot — cancel → detach the player from the element → Release.</summary>
    public void Teardown()
    {
        _cts.Cancel();
        // The element is detached before the player is released so it never holds a disposed
        // player.
        _element.SetMediaPlayer(null);
        VideoPlayback.Release(_player);
        // Clearing the field makes a second Teardown harmless, since Release ignores null.
        _player = null;
    }
}
