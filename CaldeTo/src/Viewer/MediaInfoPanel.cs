/*
 * Shows facts about one server item in a dark, fixed-width side panel. Show clears the stack of
 * title/value rows and adds the name, modified date, size and parent folder at once. If the owner
 * has a client, it then loads more in the background: the duration and dimensions for a video, or
 * for anything else the image details from a cached local copy or the server header, followed by a
 * mini map and a place name when a coordinate turns up. Each Show cancels the previous load
 * through Stop and checks its own token after every await, so rows from an earlier item are not
 * appended.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Photos;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Map;

namespace CaldeTo.Views.Viewer;

/// <summary>
/// The viewer's right-hand information panel (320 pt): name, date, size and folder at once, then
/// what has to be read: the photo's EXIF (from the cached original, else the first 128 KB on the
/// server) or the video's duration and size, and, for a located photo, a mini map and the place name.
/// </summary>
public sealed class MediaInfoPanel : Grid
{
    private readonly MediaViewerWindow _owner;
    private readonly StackPanel _lines = new() { Spacing = 14, Padding = new Thickness(20, 48, 20, 20) };
    /// <summary>
    /// Token source of the latest Show; Show replaces it and Stop cancels it and sets it to null.
    /// </summary>
    private CancellationTokenSource? _load;
    /// <summary>
    /// Map added by the latest Show, kept so Stop can close it; null when there is none.
    /// </summary>
    private MiniMap? _map;

    public MediaInfoPanel(MediaViewerWindow owner)
    {
        _owner = owner;
        Width = MediaViewerWindow.InfoPanelWidth;
        RequestedTheme = ElementTheme.Dark;
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 30, 30, 32));
        Children.Add(new ScrollViewer { Content = _lines, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
    }

    /// <summary>Fills the panel for <paramref name="item"/>; loads still running for an earlier item are cancelled.</summary>
    public async void Show(DavItem item)
    {
        Stop();
        // The token source is also kept in a local because a later Show may replace _load while
        // this call awaits; the checks below test this call's own token.
        var cts = _load = new CancellationTokenSource();
        _lines.Children.Clear();
        _lines.Children.Add(new TextBlock { Text = item.Name, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Colors.White) });
        Line(Loc.T("Fecha"), MediaViewerFormat.Full(item.Modified));
        Line(Loc.T("Tamaño"), Format.Bytes(item.Size));
        // A root item has an empty ParentPath and is shown as "/".
        Line(Loc.T("Carpeta"), item.ParentPath.Length > 0 ? item.ParentPath : "/");
        // Without a client only the four rows above appear.
        if (_owner.Client is not { } client) return;
        try
        {
            if (item.IsVideo)
            {
                var video = await VideoDetails.LoadAsync(client, item, cts.Token);
                // A null result also ends here, leaving only the basic rows.
                if (cts.IsCancellationRequested || video is null) return;
                Line(Loc.T("Duración"), video.Duration);
                Line(Loc.T("Dimensiones"), video.Dimensions);
                return;
            }
            // ReadAsync on the local copy takes no token, so a cancellation during it is only
            // noticed by the check after it.
            var details = _owner.Originals.Cached(item) is { } local
                ? await ViewerFileDetails.ReadAsync(local)
                : await ViewerFileDetails.ReadHeaderAsync(client, item.RelPath, cts.Token);
            if (cts.IsCancellationRequested) return;
            // details may be null; Line drops null or empty values, so missing fields simply
            // produce no row.
            Line(Loc.T("Dimensiones"), details?.Dimensions);
            Line(Loc.T("Cámara"), details?.Camera);
            Line(Loc.T("Objetivo"), details?.Lens);
            Line(Loc.T("Exposición"), details?.Exposure);
            // The file's own coordinate wins; without one, the geo index's point for the item is
            // used, and with neither the value is null.
            var coordinate = details?.Coordinate
                ?? (GeoIndexService.Shared.Coordinate(item) is { } point ? (point.Latitude, point.Longitude) : null);
            if (coordinate is not var (lat, lon)) return;
            // Stored in _map before the place lookup is awaited, so a Stop during that await still
            // closes the map.
            _map = new MiniMap(lat, lon);
            _lines.Children.Add(_map);
            // Awaited without the token; cancellation is checked only once it returns.
            var place = await PlaceNames.DescribeAsync(lat, lon);
            if (cts.IsCancellationRequested) return;
            Line(Loc.T("Lugar"), place);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log.Write("visor", "información: " + ex.Message); }
    }

    /// <summary>Cancels the loads and closes the mini map.</summary>
    public void Stop()
    {
        _load?.Cancel();
        _load = null;
        _map?.Close();
        _map = null;
    }

    private void Line(string title, string? value)
    {
        // Every optional row goes through this check, so absent data leaves no empty title.
        if (string.IsNullOrEmpty(value)) return;
        _lines.Children.Add(new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Text = title, FontSize = 12, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)) },
                new TextBlock { Text = value, FontSize = 13, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true, Foreground = new SolidColorBrush(Colors.White) },
            },
        });
    }
}
