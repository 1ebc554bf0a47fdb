/*
 * Shows a placeholder icon until a thumbnail for RelPath is ready, taking it from the in-memory
 * cache when it can and otherwise requesting it only once the tile is loaded and near the
 * viewport. The path setter, the viewport and unload handlers and Load all share the _load token
 * source, so each new request, path change or unload cancels the previous request.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using CaldeTo.Core.Thumbnails;

namespace CaldeTo.Views.Search;

/// <summary>
/// A cloud thumbnail in the folder grids: the document's icon until the real thumbnail has been
/// generated and arrives. The request waits for the tile to actually become visible — a folder of
/// 5,000 photographs does not queue 5,000 downloads, it generates thumbnails for the ones on screen
/// and for the rest as they scroll into view.
/// </summary>
public sealed class CloudThumb : UserControl
{
    private readonly Border _frame = new();
    private readonly Image _image = new() { Stretch = Stretch.UniformToFill,
                                            HorizontalAlignment = HorizontalAlignment.Center,
                                            VerticalAlignment = VerticalAlignment.Center };
    private readonly Grid _placeholder = new();
    private readonly FontIcon _placeholderIcon = new() { FontSize = 14, Foreground = SearchUi.Secondary,
                                                         HorizontalAlignment = HorizontalAlignment.Center,
                                                         VerticalAlignment = VerticalAlignment.Center };
    private string? _relPath;
    /// <summary>
    /// Load sets it, and a path change or unload clears it. While it is non-null, the viewport
    /// handler will not start another request.
    /// </summary>
    private CancellationTokenSource? _load;
    private bool _visible;

    public CloudThumb()
    {
        _placeholder.Background = SearchUi.PrimaryOpacity(0.14);
        _placeholder.Children.Add(_placeholderIcon);
        var host = new Grid();
        host.Children.Add(_placeholder);
        host.Children.Add(_image);
        _frame.Child = host;
        Content = _frame;
        IsTabStop = false;

        RegisterPropertyChangedCallback(CornerRadiusProperty, (_, _) => _frame.CornerRadius = CornerRadius);

        Unloaded += (_, _) => { _load?.Cancel(); _load = null; };

        EffectiveViewportChanged += (_, e) =>
        {
            // A tile counts as visible when it is within 400 pixels of the viewport on both axes,
            // so tiles just off screen start loading before they scroll in.
            _visible = e.BringIntoViewDistanceY < 400 && e.BringIntoViewDistanceX < 400;
            if (_visible && _image.Source == null && _relPath != null && _load == null)
                Load(_relPath);
        };

        SizeChanged += (_, e) =>
        {
            // Clips to the tile's current size so the UniformToFill image cannot spill past its
            // edges.
            host.Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height) };
        };
    }

    public bool IsVideo { set => _placeholderIcon.Glyph = value ? "\uE714" : "\uE91B"; }

    public string? RelPath
    {
        get => _relPath;
        set
        {
            if (_relPath == value) return;
            _relPath = value;
            _load?.Cancel();
            _load = null;
            // Falls back to the second glyph when IsVideo has not been set.
            if (_placeholderIcon.Glyph.Length == 0) _placeholderIcon.Glyph = "\uE91B";

            var cached = value is null ? null : ThumbnailService.Shared.CachedInMemory(value, 256);
            Show(cached);
            // Without a cache hit, only a loaded, visible tile requests now; any other tile waits
            // for the viewport handler to start the request.
            if (value != null && cached == null && IsLoaded && _visible) Load(value);
        }
    }

    private void Show(DecodedImage? image)
    {
        _image.Source = image?.Image as ImageSource;
        _placeholder.Visibility = image == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Load(string relPath)
    {
        var client = CaldeTo.App.Current.Session.Client;
        if (client is null) return;
        _load?.Cancel();
        var cts = _load = new CancellationTokenSource();
        var image = await ThumbnailService.Shared.ThumbnailAsync(client, relPath, 256, ct: cts.Token);
        // Drops a result that arrives after cancellation or after RelPath has moved on, so a
        // reused tile never shows an earlier path's image.
        if (cts.IsCancellationRequested || relPath != _relPath) return;
        Show(image);
    }
}
