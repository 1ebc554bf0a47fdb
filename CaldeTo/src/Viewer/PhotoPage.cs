/*
 * Builds one viewer page as a grid that layers a zoomable ScrollViewer holding the image, a
 * centred spinner, an error message and a top badge for the original download. The constructor
 * paints whatever the thumbnail service already holds in memory. Once the page is loaded, it races
 * a small thumbnail against the item's viewer preview. If no preview arrives, or the zoom passes
 * 1.6, it fetches and decodes the original. The _quality rank only rises, so a late, weaker result
 * never replaces a better image. Touch contacts are read as swipes and mouse drags pan while
 * zoomed, and Teardown cancels the one token every load checks before it touches the UI.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Core.WebDav;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;

namespace CaldeTo.Views.Viewer;

/// <summary>
/// One photo page: a zoom/pannable image that paints from the local thumbnail
/// cache immediately, then upgrades to the downsized original once zoomed
/// (progressive quality). A horizontal touch swipe on an unzoomed page moves
/// to the neighbouring item.
/// </summary>
internal sealed class PhotoPage : Grid
{
    public DavItem Item { get; }
    /// <summary>
    /// The 1.01 threshold leaves room for float drift, so a view that returns to about 1 still
    /// counts as unzoomed.
    /// </summary>
    public bool IsZoomed => _scroll.ZoomFactor > 1.01;

    private readonly MediaViewerWindow _viewer;
    private readonly ScrollViewer _scroll;
    private readonly CursorGrid _doc;
    private readonly Image _image;
    private readonly ProgressRing _spinner;
    private readonly StackPanel _error;
    private readonly Border _originalBadge;
    /// <summary>
    /// Only raised, through Math.Max in SetImage; LoadAsync stops early at 1 or more, and
    /// LoadOriginal at 2.
    /// </summary>
    private int _quality = -1; // -1 = nothing yet, 0 thumbnail, 1 preview, 2 original
    /// <summary>
    /// Needed because OnZoomChanged can call LoadOriginal on every view change while a download is
    /// still running.
    /// </summary>
    private bool _loadingOriginal;
    /// <summary>
    /// Set after a failure that did not come from cancellation, so later zooms do not retry the
    /// original.
    /// </summary>
    private bool _originalFailed;
    /// <summary>
    /// Shared by every load on this page and cancelled only by Teardown.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Last mouse position in ScrollViewer coordinates; it is non-null only while a pan drag is
    /// active.
    /// </summary>
    private Point? _dragFrom;
    /// <summary>
    /// Last zoom state applied to the scroll modes and cursor, so those change only when the state
    /// flips.
    /// </summary>
    private bool _reportedZoomed;
    /// <summary>
    /// Start point of a touch contact, read and cleared on release to classify a swipe.
    /// </summary>
    private Point? _touchFrom;

    public PhotoPage(DavItem item, MediaViewerWindow viewer)
    {
        Item = item;
        _viewer = viewer;

        // Both scroll modes start disabled so an unzoomed page cannot pan; the 1–8 zoom range
        // matches the clamp in ZoomTo.
        _scroll = new ScrollViewer
        {
            ZoomMode = ZoomMode.Enabled,
            MinZoomFactor = 1f,
            MaxZoomFactor = 8f,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollMode = ScrollMode.Disabled,
            IsTabStop = false,
            // So the page's empty space still hit-tests for the pointer handlers.
            Background = new SolidColorBrush(Colors.Transparent),
        };

        // The scroll content that receives every pointer, tap and right-tap handler below.
        _doc = new CursorGrid { Background = new SolidColorBrush(Colors.Transparent) };
        _image = new Image { Stretch = Stretch.Uniform };
        _doc.Children.Add(_image);
        _scroll.Content = _doc;
        Children.Add(_scroll);

        _spinner = new ProgressRing { Width = 40, Height = 40, IsActive = true,
            Foreground = new SolidColorBrush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        Children.Add(_spinner);

        var dim = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF));
        _error = new StackPanel { Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed };
        _error.Children.Add(new FontIcon { Glyph = "\uE7BA", FontSize = 28, Foreground = dim });
        _error.Children.Add(new TextBlock
        {
            Text = CaldeTo.Core.Localization.Loc.T("No se pudo abrir la foto"),
            FontSize = 13,
            Foreground = dim,
        });
        Children.Add(_error);

        var badgeStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        badgeStack.Children.Add(new ProgressRing
        {
            IsActive = true,
            Width = 12,
            Height = 12,
            Foreground = new SolidColorBrush(Colors.White),
        });
        badgeStack.Children.Add(new TextBlock
        {
            Text = CaldeTo.Core.Localization.Loc.T("Cargando original…"),
            FontSize = 11,
            Foreground = new SolidColorBrush(Colors.White),
        });
        // Not hit-testable, so the badge never swallows pointer input meant for the image under
        // it.
        _originalBadge = new Border
        {
            Child = badgeStack,
            Padding = new Thickness(12, 6, 12, 6),
            CornerRadius = new CornerRadius(14),
            Background = ViewerUi.UltraThinDark(),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 64, 0, 0),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        Children.Add(_originalBadge);

        // Instant paint from the local cache: the item's viewer preview if it is
        // cached, otherwise the small thumbnail from a grid cell or an earlier visit.
        var cached = ThumbnailService.Shared.CachedViewerPreview(item.RelPath);
        // The viewer preview ranks 1 and the grid thumbnail ranks 0; a non-ImageSource image
        // becomes null through `as`, and SetImage ignores null.
        if (cached != null) { SetImage(cached.Image as ImageSource, 1); }
        else
        {
            cached = ThumbnailService.Shared.CachedInMemory(item.RelPath, 256, square: true);
            if (cached != null) { SetImage(cached.Image as ImageSource, 0); }
        }

        // The document follows the viewport's size so the image fits at zoom 1.
        _scroll.SizeChanged += (_, e) => { _doc.Width = e.NewSize.Width; _doc.Height = e.NewSize.Height; };
        // ViewChanged fires during and after zooms and pans, so OnZoomChanged runs often and must
        // stay cheap.
        _scroll.ViewChanged += (_, _) => OnZoomChanged();
        _doc.PointerPressed += OnPointerPressed;
        _doc.PointerMoved += OnPointerMoved;
        _doc.PointerReleased += OnPointerReleased;
        // Clears the drag if capture is taken away before the release arrives, so _dragFrom is not
        // left set.
        _doc.PointerCaptureLost += (_, _) => EndDrag();
        _doc.DoubleTapped += OnDoubleTapped;
        // Marked handled so the right tap does not bubble further; the menu is placed at the tap
        // point within _doc.
        _doc.RightTapped += (_, e) =>
        {
            e.Handled = true;
            _viewer.ShowContextMenu(_doc, e.GetPosition(_doc));
        };

        // Network loading waits until the page is in the visual tree; the returned task is not
        // awaited.
        Loaded += (_, _) => LoadAsync();
    }

    /// <summary>
    /// Every load checks this token after its awaits and returns before changing the UI.
    /// </summary>
    public void Teardown() => _cts.Cancel();

    /// <summary>
    /// A null source leaves the current image in place. Math.Max keeps the best rank: painting a
    /// thumbnail (0) after a preview (1) leaves _quality at 1.
    /// </summary>
    private void SetImage(ImageSource? source, int quality)
    {
        if (source == null) return;
        _image.Source = source;
        _quality = Math.Max(_quality, quality);
        _spinner.Visibility = Visibility.Collapsed;
        _spinner.IsActive = false;
        _error.Visibility = Visibility.Collapsed;
    }

    /// <summary>Shows the error only when nothing has been painted yet.</summary>
    private void ShowFailure()
    {
        // A failed upgrade therefore keeps the lower-quality image on screen instead of switching
        // to the error.
        if (_image.Source != null) return;
        _spinner.Visibility = Visibility.Collapsed;
        _spinner.IsActive = false;
        _error.Visibility = Visibility.Visible;
    }

    private async Task LoadAsync()
    {
        // A cached preview from the constructor already ranks 1, so no request is made.
        if (_quality >= 1) return;
        var client = _viewer.Client;
        // Without a client nothing can be fetched; any image painted from the cache stays visible.
        if (client == null) { if (_image.Source == null) ShowFailure(); return; }
        var ct = _cts.Token;

        // Small thumbnail if we have no image yet, and the item's own
        // near-original preview.
        var small = _image.Source == null
            ? ThumbnailService.Shared.ThumbnailAsync(client, Item.RelPath, 256, square: true, ct)
            : Task.FromResult<DecodedImage?>(null);
        // Starts alongside the thumbnail request. When an image already exists, `small` is a
        // completed null task, and the loop treats it as a result with no image.
        var preview = ThumbnailService.Shared.ViewerPreviewAsync(client, Item.RelPath, ct);

        // WhenAny handles each result as it arrives, so a quick thumbnail paints before a slower
        // preview. If the preview wins, the later thumbnail (0 is not greater than 1) is ignored.
        var remaining = new List<Task<DecodedImage?>> { small, preview };
        bool previewMissing = false;
        while (remaining.Count > 0)
        {
            var done = await Task.WhenAny(remaining);
            remaining.Remove(done);
            if (ct.IsCancellationRequested) return;
            // The task has already completed, so this await only unwraps its result.
            var decoded = await done;
            bool isPreview = done == preview;
            if (decoded?.Image is ImageSource src)
            {
                // Paints when nothing is shown yet or the new rank beats the current one.
                if (_image.Source == null || (isPreview ? 1 : 0) > _quality)
                    SetImage(src, isPreview ? 1 : 0);
            }
            else if (isPreview) previewMissing = true;
        }

        // No preview available: fall back to the original.
        if (previewMissing && !ct.IsCancellationRequested && _quality < 1)
            LoadOriginal();
    }

    /// <summary>
    /// Called from LoadAsync when the preview is missing and from OnZoomChanged past 1.6. The
    /// guards return early if the original is already shown, still loading, or failed before, or if
    /// there is no client. The badge stays visible until the finally block, which runs on every
    /// exit, including cancellation.
    /// </summary>
    private async void LoadOriginal()
    {
        var client = _viewer.Client;
        if (_quality >= 2 || _loadingOriginal || _originalFailed || client == null) return;
        _loadingOriginal = true;
        _originalBadge.Visibility = Visibility.Visible;
        var ct = _cts.Token;
        try
        {
            string path;
            // Resolves the item to a local file path. A failure raised during cancellation is not
            // recorded as a failure.
            try { path = await _viewer.Originals.PathForAsync(Item, client); }
            catch
            {
                _originalFailed = !ct.IsCancellationRequested;
                if (_image.Source == null) ShowFailure();
                return;
            }
            if (ct.IsCancellationRequested) return;

            // Decode capped at 4096 px on the longer side.
            var src = await DecodeAsync(path, 4096, ct);
            if (ct.IsCancellationRequested) return;
            // A null result means the decode failed, because the cancellation case has already
            // returned above.
            if (src != null) SetImage(src, 2);
            else { _originalFailed = true; if (_image.Source == null) ShowFailure(); }
        }
        finally
        {
            _loadingOriginal = false;
            _originalBadge.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Decodes off the UI thread into premultiplied Bgra8, capped on its
    /// longer side; the bitmap source is then built on the caller's thread.</summary>
    private static async Task<ImageSource?> DecodeAsync(string path, int maxPixel, CancellationToken ct)
    {
        // Declared outside the try so the catch can dispose a bitmap that was decoded before a
        // later step threw.
        SoftwareBitmap? bitmap = null;
        try
        {
            bitmap = await Task.Run(async () =>
            {
                var file = await StorageFile.GetFileFromPathAsync(path);
                using var stream = await file.OpenReadAsync();
                var decoder = await BitmapDecoder.CreateAsync(stream);
                // For 6000×4000 with maxPixel 4096, the scale is 0.6827 and the output is
                // 4096×2731. Smaller images keep scale 1, and Max(1, …) stops an extreme aspect
                // ratio from rounding a side down to 0.
                double scale = Math.Min(1.0, (double)maxPixel / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
                var transform = new BitmapTransform
                {
                    ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale)),
                    ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale)),
                    InterpolationMode = BitmapInterpolationMode.Fant,
                };
                // SoftwareBitmapSource accepts only Bgra8 with premultiplied alpha. Applying EXIF
                // orientation shows rotated photos upright.
                return await decoder.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                    transform, ExifOrientationMode.RespectExifOrientation,
                    ColorManagementMode.ColorManageToSRgb);
            });
            // After a cancel during decoding, the bitmap is released and nothing is shown.
            if (ct.IsCancellationRequested) { bitmap.Dispose(); return null; }
            // Built after Task.Run returns, back on the awaiting UI thread, where XAML image
            // sources must be created.
            var source = new SoftwareBitmapSource();
            await source.SetBitmapAsync(bitmap);
            return source;
        }
        catch { bitmap?.Dispose(); return null; }
    }

    private void OnZoomChanged()
    {
        // The scroll modes and the hand cursor change only when the zoomed state flips. The viewer
        // is told about every change.
        bool zoomed = IsZoomed;
        if (zoomed != _reportedZoomed)
        {
            _reportedZoomed = zoomed;
            // Panning is only enabled while zoomed.
            _scroll.HorizontalScrollMode = zoomed ? ScrollMode.Enabled : ScrollMode.Disabled;
            _scroll.VerticalScrollMode = zoomed ? ScrollMode.Enabled : ScrollMode.Disabled;
            _doc.SetCursor(zoomed ? InputSystemCursorShape.Hand : null);
        }
        _viewer.ZoomChanged(this, _scroll.ZoomFactor);
        // Repeated calls are cheap because LoadOriginal's guards return immediately.
        if (_scroll.ZoomFactor > 1.6) LoadOriginal();
    }

    /// <summary>Zooms by <paramref name="factor"/> around the viewport's centre.</summary>
    public void ZoomBy(double factor)
    {
        // ViewportWidth and ViewportHeight are viewport coordinates, the form ZoomTo expects.
        var center = new Point(_scroll.ViewportWidth / 2, _scroll.ViewportHeight / 2);
        ZoomTo(_scroll.ZoomFactor * factor, center);
    }

    public void ResetZoom() => ZoomTo(1, new Point(_scroll.ViewportWidth / 2, _scroll.ViewportHeight / 2));

    /// <summary>Zoom to <paramref name="target"/> keeping <paramref name="around"/>
    /// (viewport coordinates) fixed.</summary>
    private void ZoomTo(double target, Point around)
    {
        // fx and fy turn the anchor into unzoomed document coordinates, and the new offset keeps
        // that point under the anchor. Example: offset 0, anchor x=200, zoom 1 to 2.5 gives fx=200
        // and hx=500−200=300. For an 800-wide doc and viewport, this stays within maxX=1200.
        float clamped = (float)Math.Clamp(target, 1, 8);
        double oldZoom = _scroll.ZoomFactor;
        double fx = (_scroll.HorizontalOffset + around.X) / oldZoom;
        double fy = (_scroll.VerticalOffset + around.Y) / oldZoom;
        double maxX = Math.Max(0, _doc.ActualWidth * clamped - _scroll.ViewportWidth);
        double maxY = Math.Max(0, _doc.ActualHeight * clamped - _scroll.ViewportHeight);
        double hx = Math.Clamp(fx * clamped - around.X, 0, maxX);
        double hy = Math.Clamp(fy * clamped - around.Y, 0, maxY);
        // Enabled even for a zoom toward 1; OnZoomChanged switches them off when the zoomed state
        // crosses back.
        _scroll.HorizontalScrollMode = ScrollMode.Enabled;
        _scroll.VerticalScrollMode = ScrollMode.Enabled;
        _scroll.ChangeView(hx, hy, clamped, disableAnimation: false);
    }

    /// <summary>
    /// Toggles between the two zoom states: a zoomed page resets, and an unzoomed page zooms to 2.5
    /// around the tap, in viewport coordinates.
    /// </summary>
    private void OnDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        e.Handled = true;
        if (IsZoomed) { ResetZoom(); return; }
        ZoomTo(2.5, e.GetPosition(_scroll));
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Touch only records a start point, and the ScrollViewer handles pinch itself. A mouse
        // starts a pan only with the left button held while zoomed. Capture keeps move events
        // coming once the pointer leaves the page.
        var point = e.GetCurrentPoint(_scroll);
        if (e.Pointer.PointerDeviceType == PointerDeviceType.Touch)
        {
            _touchFrom = point.Position;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed || !IsZoomed) return;
        _dragFrom = point.Position;
        _doc.CapturePointer(e.Pointer);
        _doc.SetCursor(InputSystemCursorShape.SizeAll);
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // The offset moves against the pointer delta, so a 30 px move to the right lowers the
        // offset by 30 and the content follows the cursor. Updating _dragFrom keeps each delta
        // incremental.
        if (_dragFrom is not { } from) return;
        var here = e.GetCurrentPoint(_scroll).Position;
        _scroll.ChangeView(
            _scroll.HorizontalOffset - (here.X - from.X),
            _scroll.VerticalOffset - (here.Y - from.Y),
            null, disableAnimation: true);
        _dragFrom = here;
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // A swipe needs more than 50 px of horizontal travel that also exceeds the vertical
        // travel. dx=−120 with dy=20 moves to the next item, and a positive dx moves to the
        // previous one.
        if (_touchFrom is { } start && e.Pointer.PointerDeviceType == PointerDeviceType.Touch)
        {
            _touchFrom = null;
            var end = e.GetCurrentPoint(_scroll).Position;
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            // A clear horizontal swipe on an unzoomed page moves to the next/previous item.
            if (!IsZoomed && Math.Abs(dx) > 50 && Math.Abs(dx) > Math.Abs(dy))
                _viewer.Go(dx < 0 ? 1 : -1);
            return;
        }
        // Ends a mouse pan. A touch release returned above, so it never reaches this line.
        if (_dragFrom != null) { _doc.ReleasePointerCapture(e.Pointer); EndDrag(); }
    }

    private void EndDrag()
    {
        _dragFrom = null;
        // Restores the hand cursor while zoomed, or the default cursor otherwise.
        _doc.SetCursor(IsZoomed ? InputSystemCursorShape.Hand : null);
    }
}
