/*
 * Shows one image of a comparison as a clipped grid, with the image, a small spinner and an
 * optional status badge stacked on top of each other. Show picks the image in stages: a cached
 * viewer preview if one exists, otherwise an in-memory 256 thumbnail with the spinner while
 * LoadAsync fetches the preview through the session's WebDAV client. _path and _load are shared
 * between Show and LoadAsync, so each new path cancels the previous fetch and a late result for an
 * old path is dropped. SetTransform zooms and pans the image either at once or through a 0.25 s
 * storyboard tracked in _animation.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using CaldeTo.Views.Search;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Core.WebDav;
using Windows.Foundation;

namespace CaldeTo.Views.Duplicates;

/// <summary>One picture of the comparison. Transforms are applied to elements, never to the
/// data; the viewport clips so nothing bleeds outside its column. The preview behind it is
/// <see cref="ThumbnailService.ViewerPreviewAsync"/>.</summary>
internal sealed class ComparePane : Grid
{
    private readonly Image _image;
    private readonly CompositeTransform _transform;
    private readonly ProgressRing _spinner;
    private readonly Border _badge;
    private readonly TextBlock _badgeText;
    /// <summary>
    /// Last requested path; Show uses it to skip repeat requests, and LoadAsync uses it to tell
    /// whether its result is stale.
    /// </summary>
    private string? _path;
    private CancellationTokenSource? _load;
    /// <summary>
    /// Storyboard currently running, if any, so a new call can stop it and its Completed handler
    /// can tell whether it has been replaced.
    /// </summary>
    private Storyboard? _animation;

    public ComparePane()
    {
        _image = new Image { Stretch = Stretch.Uniform };
        _transform = new CompositeTransform();
        _spinner = new ProgressRing { IsActive = true, Width = 16, Height = 16 };
        _badge = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(9, 3, 9, 3),
            Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
        };
        _badgeText = new TextBlock { FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            Foreground = new SolidColorBrush(Colors.White) };

        _image.RenderTransform = _transform;
        // Centre origin makes scaling grow around the middle of the image, not its top-left
        // corner.
        _image.RenderTransformOrigin = new Point(0.5, 0.5);
        _badge.Child = _badgeText;
        Children.Add(_image);
        Children.Add(_spinner);
        Children.Add(_badge);

        // The clip is rebuilt at each new size, so a zoomed or panned image is cut at the pane's
        // edges.
        SizeChanged += (_, e) => Clip = new RectangleGeometry
        {
            Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
        };
        Unloaded += (_, _) => _load?.Cancel();
    }

    public void Show(string path, bool? deleting)
    {
        // A null flag hides the badge; true or false shows it with the delete or keep style.
        _badge.Visibility = deleting is null ? Visibility.Collapsed : Visibility.Visible;
        if (deleting is { } d)
        {
            _badgeText.Text = d ? Core.Localization.Loc.T("Se eliminará") : Core.Localization.Loc.T("Se conserva");
            _badge.Background = d ? SearchUi.Red : SearchUi.Green;
        }
        // The badge is updated before this check, so the same path with a new flag restyles the
        // badge but keeps the current image and any pending load.
        if (_path == path) return;
        _path = path;
        _load?.Cancel();

        // A cached preview is final, so the spinner is hidden and no fetch starts.
        if (ThumbnailService.Shared.CachedViewerPreview(path) is { } cached)
        {
            SetImage(cached, loading: false);
            return;
        }
        // Placeholder while the preview loads: the in-memory 256 thumbnail, with the spinner
        // shown.
        SetImage(ThumbnailService.Shared.CachedInMemory(path, 256, true), loading: true);

        if (App.Current.Session.Client is not WebDavClient client) return;
        // Stored in _load before the fetch starts, so a later Show or Unloaded can cancel it.
        var cts = _load = new CancellationTokenSource();
        _ = LoadAsync(client, path, cts);
    }

    private async Task LoadAsync(WebDavClient client, string path, CancellationTokenSource cts)
    {
        var image = await ThumbnailService.Shared.ViewerPreviewAsync(client, path, cts.Token);
        // Checked after the await because a newer Show may have cancelled this load or moved to
        // another path meanwhile.
        if (cts.IsCancellationRequested || _path != path) return;
        if (image is not null) SetImage(image, loading: false);
        else _spinner.Visibility = Visibility.Collapsed;
    }

    private void SetImage(DecodedImage? image, bool loading)
    {
        _image.Source = image?.Image as ImageSource;
        _spinner.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Animates scale + offset to the given target. <paramref name="animated"/> is
    /// false while panning, so the wheel and the drag respond without a 250 ms lag.</summary>
    public void SetTransform(double scale, double x, double y, bool animated)
    {
        // Any running storyboard is stopped first so it cannot keep holding or later overwrite the
        // new values.
        _animation?.Stop();
        _animation = null;
        if (!animated)
        {
            _transform.ScaleX = _transform.ScaleY = scale;
            _transform.TranslateX = x;
            _transform.TranslateY = y;
            return;
        }
        var sb = new Storyboard();
        sb.Completed += (_, _) =>
        {
            // The animation holds the value until it stops; once stopped the transform is
            // assigned for real, or the next gesture would start from the old target.
            if (_animation != sb) return;
            sb.Stop();
            _animation = null;
            _transform.ScaleX = _transform.ScaleY = scale;
            _transform.TranslateX = x;
            _transform.TranslateY = y;
        };
        // Set before the animations are added, so the Completed handler only acts if no newer call
        // replaced it.
        _animation = sb;

        void Animate(string property, double to)
        {
            var animation = new DoubleAnimation { To = to, Duration = TimeSpan.FromSeconds(0.25),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            Storyboard.SetTarget(animation, _transform);
            Storyboard.SetTargetProperty(animation, property);
            sb.Children.Add(animation);
        }
        Animate("ScaleX", scale);
        Animate("ScaleY", scale);
        Animate("TranslateX", x);
        Animate("TranslateY", y);
        // All four properties animate together over 0.25 s with an ease-out curve.
        sb.Begin();
    }
}
