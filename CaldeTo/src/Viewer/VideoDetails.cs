using System.Globalization;
using CaldeTo.Core.Account;
using CaldeTo.Core.WebDav;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace CaldeTo.Views.Viewer;

/// <summary>
/// Duration and picture size for a stored video, streamed straight off the
/// server with no download at all.
/// </summary>
public sealed class VideoDetails
{
    public string? Duration { get; private set; }

    /// <summary>Picture size in pixels, turned to match the stream's
    /// rotation hint.</summary>
    public string? Dimensions { get; private set; }

    /// <summary>Opens the clip briefly with a player that never renders, just
    /// to read its own probe results. Null on failure — timeout, offline,
    /// unplayable codec.</summary>
    public static async Task<VideoDetails?> LoadAsync(
        WebDavClient client, DavItem item, CancellationToken ct)
    {
        await NextcloudTunnel.WaitIfNeededAsync();
        // Returns before any player is created if the tunnel wait outlasted the caller.
        if (ct.IsCancellationRequested)
        {
            return null;
        }

        var uri = MediaStreamProxy.Shared.UriFor(client, item);
        var source = MediaSource.CreateFromUri(uri);
        var playbackItem = new MediaPlaybackItem(source);
        var player = new MediaPlayer { AutoPlay = false, IsMuted = true };

        // Continuations run asynchronously so the awaiting code never resumes inline inside the
        // player's event handler.
        var opened = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        player.MediaOpened += (_, _) => opened.TrySetResult(true);
        // TrySetResult lets whichever event fires first decide. Later or repeated events are
        // ignored.
        player.MediaFailed += (_, e) => opened.TrySetResult(false);
        try
        {
            player.Source = playbackItem;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The wait is capped at 20 s and also ends on the caller's ct. WaitAsync then throws
            // OperationCanceledException, which the catch turns into null.
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            if (!await opened.Task.WaitAsync(timeout.Token))
            {
                return null;
            }

            var details = new VideoDetails();

            var natural = player.PlaybackSession.NaturalDuration;
            if (natural > TimeSpan.Zero)
            {
                details.Duration = MediaViewerFormat.Duration(natural.TotalSeconds);
            }

            var width = (int)player.PlaybackSession.NaturalVideoWidth;
            var height = (int)player.PlaybackSession.NaturalVideoHeight;
            uint rotation = 0;
            if (playbackItem.VideoTracks.Count > 0)
            {
                var track = playbackItem.VideoTracks[0];
                var encoding = track.GetEncodingProperties();
                // When the session reports no natural size, the first track's encoding size is
                // used instead.
                if (width == 0 || height == 0)
                {
                    width = (int)encoding.Width;
                    height = (int)encoding.Height;
                }
                // Phone video is stored landscape and played back with a 90°
                // rotation hint, so the natural size is the wrong way up.
                if (encoding.Properties.TryGetValue(VideoRotation, out var rotationValue) && rotationValue is not null)
                {
                    rotation = Convert.ToUInt32(rotationValue, CultureInfo.InvariantCulture);
                }
            }

            if (width > 0 && height > 0)
            {
                // Only 90° and 270° swap the sides. 180° keeps width × height.
                var swap = rotation % 180 == 90;
                details.Dimensions = swap ? $"{height} × {width}" : $"{width} × {height}";
            }

            return details;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Teardown runs on every path. Its own exceptions are swallowed so they can't replace
            // the result already chosen.
            try
            {
                player.Source = null;
                player.Dispose();
                source.Dispose();
            }
            catch
            {
            }
        }
    }

    private static readonly Guid VideoRotation = new("C380465D-2271-428C-9B83-ECEA3B4A85C1");
}
