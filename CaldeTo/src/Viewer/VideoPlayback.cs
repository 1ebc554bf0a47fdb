using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Account;
using CaldeTo.Core.WebDav;
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace CaldeTo.Views.Viewer;

/// <summary>The native viewer's video engine — WinUI <c>MediaPlayer</c> streaming straight
/// from the WebDAV server through the local authenticated proxy (upstream
/// MediaVideoFullscreen). Owned by <see cref="VideoPage"/>.</summary>
public static class VideoPlayback
{
    /// <summary>Create an auto-playing player for one video, after the tunnel gate.
    /// Returns null on cancellation.</summary>
    public static async Task<MediaPlayer> CreateAsync(WebDavClient client, DavItem item, CancellationToken ct)
    {
        // The tunnel wait ignores ct, so cancellation is only noticed after it returns.
        await NextcloudTunnel.WaitIfNeededAsync();
        if (ct.IsCancellationRequested) return null;
        // The URI points at the local proxy, which adds authentication; the player never sees the
        // credentials.
        var uri = MediaStreamProxy.Shared.UriFor(client, item);
        return new MediaPlayer
        {
            AutoPlay = true,
            IsLoopingEnabled = false,
            AudioCategory = MediaPlayerAudioCategory.Movie,
            Source = MediaSource.CreateFromUri(uri),
        };
    }

    /// <summary>Stop and release a player (SetMediaPlayer(null) first in the caller — the
    /// control must not hold a dead player; dispose the source → detach it → dispose the player).</summary>
    public static void Release(MediaPlayer player)
    {
        if (player == null) return;
        try
        {
            // Pausing first stops audio at once, even if disposal later throws.
            player.Pause();
            (player.Source as MediaSource)?.Dispose();
            // The source is detached before the player is disposed.
            player.Source = null;
            player.Dispose();
        }
        catch
        {
            // The player may already be disposed mid-switch — releasing is best-effort.
        }
    }

    /// <summary>Strip the window-management pair (full window / compact overlay) from the
    /// stock transport controls. They fight a dedicated fullscreen player whose top bar already
    /// owns the escape route.
    ///
    /// The controls are template parts, not direct children — the visual tree is walked until
    /// both are found. A LayoutUpdated hook (rather than a one-shot walk) waits for the template
    /// to be applied; it unhooks itself once both are hidden.</summary>
    public static void HideWindowButtons(MediaTransportControls controls)
    {
        EventHandler<object> handler = null;
        // The handler refers to itself so it can unsubscribe once both buttons have been found.
        handler = (_, _) =>
        {
            bool allFound = true;
            foreach (var name in new[] { "FullWindowButton", "CompactOverlayButton" })
            {
                if (Find(controls, name) is UIElement element)
                    element.Visibility = Visibility.Collapsed;
                else
                    allFound = false;
            }
            // Until both buttons exist the handler runs on every layout pass; this is the only
            // place it stops.
            if (allFound) controls.LayoutUpdated -= handler;
        };
        controls.LayoutUpdated += handler;
    }

    private static DependencyObject Find(DependencyObject root, string name)
    {
        for (int i = 0, count = VisualTreeHelper.GetChildrenCount(root); i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // The search is depth-first and returns the first element with a matching Name.
            if (child is FrameworkElement { Name: var childName } && childName == name) return child;
            if (Find(child, name) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>Upstream player-V2 center-button play/pause tap: pauses while playing; otherwise
    /// a completed clip (position within 100 ms of the duration) restarts from the beginning,
    /// then playback resumes.</summary>
    public static void TogglePlayback(MediaPlayer player)
    {
        if (player == null) return;
        var session = player.PlaybackSession;
        if (session.PlaybackState == MediaPlaybackState.Playing)
        {
            player.Pause();
            return;
        }
        var duration = session.NaturalDuration;
        // The 100 ms tolerance covers a clip whose final position stops just short of the reported
        // duration; an unknown duration of zero never restarts.
        if (duration > TimeSpan.Zero && session.Position >= duration - TimeSpan.FromMilliseconds(100))
            session.Position = TimeSpan.Zero;
        player.Play();
    }
}
