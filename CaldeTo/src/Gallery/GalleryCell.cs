/*
 * Shows one file as a square, reusable thumbnail tile in the gallery grid. Configure binds the
 * tile to an item and either shows a thumbnail from the memory cache at once or starts a
 * background load that fades the image in if the tile still shows that item when it arrives.
 * SetState drives the selection border, dimming and badges, which are created only when first
 * needed and laid out again by Resize. Clear cancels the load and blanks the tile before it goes
 * back to the pool, and drag starts are passed to the owning grid.
 */
#nullable enable

using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Viewer;
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace CaldeTo.Views.Gallery;

// Miniatura de la rejilla. Una celda por archivo visible.
//
// El decodificado va detrás y la imagen aparece con un fundido (~0,18 s) cuando ya está
// lista; hasta entonces se ve el icono sobre el fondo opaco.
internal sealed class GalleryCell : Grid
{
    /// <summary>
    /// The owner supplies the cell fill brush and handles drag starts for this cell.
    /// </summary>
    private readonly GalleryGrid _owner;

    private readonly Grid _content = new();
    private readonly Border _background = new();
    private readonly FontIcon _placeholder = new() { FontFamily = ViewerUi.IconFont,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Starts transparent, so the placeholder icon shows until SetImage receives a real source.
    /// </summary>
    private readonly Border _image = new() { Opacity = 0 };
    private readonly ImageBrush _brush = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
    private readonly Border _border = new() { BorderThickness = new Thickness(3), Visibility = Visibility.Collapsed };
    private Grid? _check;
    private Ellipse? _checkCircle;
    private TextBlock? _checkMark;
    private Grid? _favorite;
    private Grid? _video;
    /// <summary>
    /// Token source of the newest thumbnail load; CancelLoad cancels it and drops the reference.
    /// </summary>
    private CancellationTokenSource? _load;
    private readonly ScalarTransition _fadeIn = new() { Duration = TimeSpan.FromSeconds(0.18) };

    /// <summary>
    /// Last state applied, so SetState can tell whether anything changed.
    /// </summary>
    private bool _selected, _highlighted, _selectMode, _favoriteOn, _hasImage;
    private TextBlock? _favoriteText, _videoText;

    public DavItem? Item { get; private set; }
    public double Side { get; private set; }

    public GalleryCell(GalleryGrid owner)
    {
        _owner = owner;
        _background.Background = owner.CellFill;
        _placeholder.Foreground = ViewerUi.Res("TextFillColorTertiaryBrush");
        _image.Background = _brush;
        _border.BorderBrush = ViewerUi.Res("AlsalixAccentBrush");

        // Later children draw on top: background, then icon, then image, with the selection border
        // above all content and badges appended above that.
        _content.Children.Add(_background);
        _content.Children.Add(_placeholder);
        _content.Children.Add(_image);
        Children.Add(_content);
        Children.Add(_border);

        // Arrastre entregando el archivo de verdad (GalleryDragOut).
        CanDrag = true;
        DragStarting += (_, e) => _owner.OnCellDragStarting(this, e);
    }

    public void Configure(DavItem item, double side, WebDavClient? client)
    {
        // A different object with the same Id only replaces Item: the current thumbnail, tooltip
        // and video badge stay as they are.
        if (Item != item)
        {
            // La celda se recicla: a otro archivo, otra carga.
            if (Item?.Id != item.Id)
            {
                CancelLoad();
                Item = item;
                ToolTipService.SetToolTip(this, item.Name);
                _placeholder.Glyph = item.IsVideo ? "\uE714" : "\uEB9F";
                // A memory cache hit at size 256 is shown without the fade because it is available
                // immediately.
                var cached = ThumbnailService.Shared.CachedInMemory(item.RelPath, 256, true);
                if (cached is not null)
                {
                    SetImage(cached.Image as ImageSource, animated: false);
                }
                else
                {
                    SetImage(null, animated: false);
                    // The load runs without being awaited, and without a client the placeholder
                    // stays.
                    if (client is not null) _ = LoadAsync(client, item);
                }
                UpdateVideoBadge();
            }
            else
            {
                Item = item;
            }
        }

        // Side starts at 0, so the first Configure with any nonzero side sizes the cell.
        if (side != Side) Resize(side);
    }

    private async Task LoadAsync(WebDavClient client, DavItem item)
    {
        // The load keeps its own local token source, so a later CancelLoad that clears _load can
        // still be seen through cts.
        var cts = new CancellationTokenSource();
        _load = cts;
        var thumb = await ThumbnailService.Shared
            .ThumbnailAsync(client, item.RelPath, 256, true, cts.Token);
        // The result is discarded if this load was cancelled or the cell now shows another item,
        // so a late thumbnail never lands on a recycled cell.
        if (cts.IsCancellationRequested || Item?.Id != item.Id) return;
        // A missing thumbnail, or one whose image is not an ImageSource, leaves the placeholder in
        // place.
        if (thumb?.Image is ImageSource image) SetImage(image, animated: true);
    }

    public void CancelLoad()
    {
        _load?.Cancel();
        _load = null;
    }

    // Al volver al pool: sin miniatura colgando de un archivo que ya no es ésta.
    public void Clear()
    {
        CancelLoad();
        Item = null;
        SetImage(null, animated: false);
    }

    private void SetImage(ImageSource? source, bool animated)
    {
        _brush.ImageSource = source;
        _hasImage = source is not null;
        // The transition is set before the opacity changes, so only animated calls fade; with a
        // null transition the change is immediate.
        _image.OpacityTransition = animated ? _fadeIn : null;
        _image.Opacity = _hasImage ? 1 : 0;
        _placeholder.Visibility = _hasImage ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Resize(double side)
    {
        Side = side;
        Width = side;
        Height = side;
        // The radius is 4% of the side, rounded and clamped to 2..6: side 100 gives 4, side 40
        // gives 1.6 rounded to 2, and side 200 gives 8 capped to 6.
        var radius = new CornerRadius(Math.Min(6, Math.Max(2, Math.Round(side * 0.04))));
        _background.CornerRadius = radius;
        _image.CornerRadius = radius;
        _border.CornerRadius = radius;
        // The icon is 30% of the side, capped at 28, then scaled by 0.8: side 100 gives 22.4 and
        // side 60 gives 14.4.
        _placeholder.FontSize = Math.Min(28, side * 0.30) * 0.8;
        if (_check is not null) LayoutCheck();
        if (_favorite is not null) LayoutFavorite();
        if (_video is not null) LayoutVideo();
    }

    public void SetState(bool selected, bool highlighted, bool selectMode, bool favorite)
    {
        // The comparison uses the stored values before they are overwritten below.
        var changed = selected != _selected || highlighted != _highlighted
            || selectMode != _selectMode || favorite != _favoriteOn;
        _selected = selected;
        _highlighted = highlighted;
        _selectMode = selectMode;
        _favoriteOn = favorite;
        // The work is skipped only when nothing changed and the check badge already exists, so a
        // cell that has never built it still applies border and opacity.
        if (!changed && _check is not null) return;

        var marked = selected || highlighted;
        _border.Visibility = marked ? Visibility.Visible : Visibility.Collapsed;
        // In select mode, cells that are neither selected nor highlighted are dimmed to 72%.
        _content.Opacity = selectMode && !marked ? 0.72 : 1;
        // The check shows in select mode or when selected: filled with the accent and ticked when
        // marked, or an empty white ring otherwise. A highlight outside select mode shows only the
        // border.
        if (selectMode || selected)
        {
            EnsureCheck();
            _check!.Visibility = Visibility.Visible;
            if (marked)
            {
                _checkCircle!.Fill = ViewerUi.Res("AlsalixAccentBrush");
                _checkCircle.Stroke = null;
                _checkMark!.Visibility = Visibility.Visible;
            }
            else
            {
                _checkCircle!.Fill = null;
                _checkCircle.Stroke = new SolidColorBrush(Colors.White);
                _checkMark!.Visibility = Visibility.Collapsed;
            }
        }
        else if (_check is not null)
        {
            _check.Visibility = Visibility.Collapsed;
        }

        if (favorite)
        {
            EnsureFavorite();
            _favorite!.Visibility = Visibility.Visible;
        }
        else if (_favorite is not null)
        {
            _favorite.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateVideoBadge()
    {
        if (Item?.IsVideo == true)
        {
            EnsureVideo();
            _video!.Visibility = Visibility.Visible;
        }
        else if (_video is not null)
        {
            _video.Visibility = Visibility.Collapsed;
        }
    }

    // Las insignias salen la primera vez que se necesitan, no al materializar la celda.
    private void EnsureCheck()
    {
        if (_check is not null) return;
        _check = new Grid { HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        var badgeHost = new Grid();
        _checkCircle = new Ellipse { StrokeThickness = 1.5 };
        _checkMark = new TextBlock
        {
            Text = "\uE73E", FontFamily = ViewerUi.IconFont, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        _check.Children.Add(badgeHost);
        _check.Children.Add(_checkCircle);
        _check.Children.Add(_checkMark);
        Children.Add(_check);
        LayoutCheck();
        ViewerUi.AttachBadgeShadow(_checkCircle, badgeHost, 4f, 0.55f, 0.5f);
    }

    private void LayoutCheck()
    {
        // The check is 16 px on cells under 80 px and 20 px otherwise, inset 5 px from the
        // top-left.
        var side = Side < 80 ? 16.0 : 20.0;
        _check!.Width = side;
        _check.Height = side;
        _check.Margin = new Thickness(5, 5, 0, 0);
        _checkMark!.FontSize = side * 0.55;
    }

    /// <summary>
    /// Badges are anchored top-left and placed by margin, so the Layout methods can put them in any
    /// corner.
    /// </summary>
    private Grid MakeBadge(string glyph, out TextBlock text)
    {
        var host = new Grid();
        text = new TextBlock
        {
            Text = glyph, FontFamily = ViewerUi.IconFont, Foreground = new SolidColorBrush(Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        var badge = new Grid { IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top };
        badge.Children.Add(host);
        badge.Children.Add(text);
        Children.Add(badge);
        ViewerUi.AttachBadgeShadow(text, host, 4f, 0.55f, 0.5f);
        return badge;
    }

    private void EnsureFavorite()
    {
        if (_favorite is not null) return;
        _favorite = MakeBadge("\uEB52", out _favoriteText!);
        LayoutFavorite();
    }

    private void EnsureVideo()
    {
        if (_video is not null) return;
        _video = MakeBadge("\uEA0C", out _videoText!);
        LayoutVideo();
    }

    private void LayoutFavorite()
    {
        var side = Side < 80 ? 10.0 : 12.0;
        _favoriteText!.FontSize = side;
        _favorite!.Width = side;
        _favorite.Height = side;
        // The favorite badge goes bottom-left: with Side 100 and size 12, the top margin is 100 -
        // 12 - 6 = 82.
        _favorite.Margin = new Thickness(6, Side - side - 6, 0, 0);
    }

    private void LayoutVideo()
    {
        var side = Side < 80 ? 10.0 : 12.0;
        _videoText!.FontSize = side;
        _video!.Width = side + 2;
        _video.Height = side;
        // The video badge goes bottom-right and is 2 px wider than its glyph: with Side 100 it
        // sits at left 80, top 82 and width 14, so its right edge is at 94.
        _video.Margin = new Thickness(Side - side - 8, Side - side - 6, 0, 0);
    }
}
