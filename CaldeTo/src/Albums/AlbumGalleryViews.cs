using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Core.WebDav;
using Windows.Foundation;

namespace CaldeTo.Views.Albums;

// Square grid cell for a photo / video: thumbnail + hover / selection chrome + badges.
internal sealed class AlbumPhotoCell : Grid
{
    private readonly AlbumCoverImage _image = new();
    private readonly Border _hover = new() { Background = AlbumsPalette.Solid(Colors.White, 0.08), Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly StackPanel _badges = new() { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(6), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
    private readonly Border _selection = new() { BorderBrush = Ui.AccentBrush, BorderThickness = new Thickness(4), Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    private readonly FrameworkElement _check;
    private bool _hovering;
    private bool _selected;

    public AlbumPhotoCell()
    {
        // Child order sets the z-order: the thumbnail sits at the bottom, then the hover tint, the
        // badges and the selection ring, with the check mark added last so it draws on top.
        Children.Add(_image);
        Children.Add(_hover);
        Children.Add(_badges);
        Children.Add(_selection);
        _check = CheckMark(20);
        _check.HorizontalAlignment = HorizontalAlignment.Right;
        _check.VerticalAlignment = VerticalAlignment.Top;
        _check.Margin = new Thickness(6);
        _check.Visibility = Visibility.Collapsed;
        Children.Add(_check);
        // A transparent brush, rather than no background, makes the whole cell hit-testable, so
        // PointerEntered and PointerExited fire anywhere over the cell.
        Background = new SolidColorBrush(Colors.Transparent);
        // Hover state is kept in a field instead of toggling the overlay directly, because
        // selection also decides whether the tint shows.
        PointerEntered += (_, _) => { _hovering = true; UpdateHover(); };
        PointerExited += (_, _) => { _hovering = false; UpdateHover(); };
    }

    public DavItem? Item { get; private set; }

    /// <summary>
    /// Write-only setter that gives the image, hover tint and selection ring the same radius, so
    /// the overlays follow the rounded thumbnail; the badges and check mark are not affected.
    /// </summary>
    public double Corner
    {
        set
        {
            var c = new CornerRadius(value);
            _image.CornerRadius = c;
            _hover.CornerRadius = c;
            _selection.CornerRadius = c;
        }
    }

    /// <summary>
    /// Cells are reused by CellFactory, so Bind resets everything a previous item may have left
    /// behind: the tooltip, the thumbnail, the badges (cleared and rebuilt, heart before video
    /// clip) and the selection state.
    /// </summary>
    public void Bind(DavItem item, bool selected, bool favorite)
    {
        Item = item;
        ToolTipService.SetToolTip(this, item.Name);
        // The 256 size matches the in-memory cache lookup in AlbumDragPreview, so a photo shown
        // here can also be found for its drag image.
        _image.Set(item.RelPath, item.IsVideo, 256);
        _badges.Children.Clear();
        if (favorite) _badges.Children.Add(Badge(AlbumIcon.Heart));
        if (item.IsVideo) _badges.Children.Add(Badge(AlbumIcon.VideoClip));
        SetSelected(selected);
    }

    public void SetSelected(bool selected)
    {
        _selected = selected;
        _selection.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
        _check.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
        UpdateHover();
    }

    public void SetFavorite(bool favorite)
    {
        // The favorite flag is not stored, so the whole item is rebound with the current
        // selection; this also sets the image again. Nothing happens on a cell that was never
        // bound.
        if (Item is { } item) Bind(item, _selected, favorite);
    }

    /// <summary>
    /// The tint is suppressed while selected so it never lies over the selection ring.
    /// </summary>
    private void UpdateHover() => _hover.Visibility = _hovering && !_selected ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The drop shadow is a half-opacity black copy of the icon, shifted 0.6 px down, under the
    /// white icon.
    /// </summary>
    private static FrameworkElement Badge(AlbumIcon icon)
    {
        var layer = new Grid { Width = 13, Height = 13 };
        var shadow = AlbumIcons.Create(icon, 13, AlbumsPalette.Solid(Colors.Black, 0.5));
        shadow.Translation = new System.Numerics.Vector3(0, 0.6f, 0);
        layer.Children.Add(shadow);
        layer.Children.Add(AlbumIcons.Create(icon, 13, new SolidColorBrush(Colors.White)));
        return layer;
    }

    /// <summary>
    /// Accent disc with a white check glyph at 55% of the size (20 gives an 11 px glyph), wrapped
    /// in a ShadowBox whose radius of size/2 makes the shadow follow the circle.
    /// </summary>
    internal static FrameworkElement CheckMark(double size)
    {
        var tile = new Grid { Width = size, Height = size };
        tile.Children.Add(new Ellipse { Fill = Ui.AccentBrush });
        tile.Children.Add(StackedAlbumCard.Center(Ui.Glyph("\uE73E", size * 0.55, new SolidColorBrush(Colors.White), Microsoft.UI.Text.FontWeights.Bold)));
        return new ShadowBox(tile, size / 2, 0.3, 2) { Width = size, Height = size };
    }

    /// <summary>
    /// The outer dark stroke is thicker and, with its negative margin, reaches 0.5 px past the
    /// bounds, so the white ring still reads on light photos.
    /// </summary>
    internal static FrameworkElement EmptyCircle(double size)
    {
        var c = new Grid { Width = size, Height = size };
        c.Children.Add(new Ellipse { StrokeThickness = 3, Stroke = AlbumsPalette.Solid(Colors.Black, 0.18), Margin = new Thickness(-0.5) });
        c.Children.Add(new Ellipse { StrokeThickness = 1.6, Stroke = AlbumsPalette.Solid(Colors.White, 0.9) });
        return c;
    }
}

// Recycle pool: recycled cells are reused before new ones are created, so the number of
// live cells stays bounded by what the repeater keeps realized.
internal sealed class CellFactory : IElementFactory
{
    private readonly Func<UIElement> _create;
    private readonly Stack<UIElement> _pool = new();
    public CellFactory(Func<UIElement> create) => _create = create;
    /// <summary>
    /// Pooled elements are handed out last-in first-out; the pool has no cap and keeps whatever is
    /// recycled.
    /// </summary>
    public UIElement GetElement(ElementFactoryGetArgs args) => _pool.Count > 0 ? _pool.Pop() : _create();
    /// <summary>
    /// A null element is not pooled.
    /// </summary>
    public void RecycleElement(ElementFactoryRecycleArgs args) { if (args.Element is { } e) _pool.Push(e); }
}

// Drag preview: the photo on a card with a count badge. It is painted from the in-memory
// thumbnail cache only, rendered right after layout and handed to the drag UI as a bitmap.
internal sealed class AlbumDragPreview : Canvas
{
    /// <summary>
    /// 106 = 90 px photo plus an 8 px margin on each side.
    /// </summary>
    private readonly Grid _card = new() { Width = 106, Height = 106 };
    private readonly Border _photo = new() { Width = 90, Height = 90, CornerRadius = new CornerRadius(10), Margin = new Thickness(8), Background = AlbumsPalette.Solid(Colors.Gray, 0.4) };
    private readonly Image _photoImage = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
    private readonly Border _count = new()
    {
        Background = AlbumsPalette.Solid(AlbumsPalette.Accent), CornerRadius = new CornerRadius(9),
        Padding = new Thickness(7, 3, 7, 3), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, 2, 2, 0),
    };
    private readonly TextBlock _countText = Ui.Text("", 12, Microsoft.UI.Text.FontWeights.Bold, new SolidColorBrush(Colors.White));

    public AlbumDragPreview()
    {
        IsHitTestVisible = false;
        _count.Child = _countText;
        _photo.Child = _photoImage;
        _card.Children.Add(_photo);
        _card.Children.Add(_count);
        Children.Add(_card);
        // The preview has to be in the visual tree to be laid out and rendered, so the card is
        // placed far off-screen on a zero-size canvas instead of being hidden.
        SetLeft(_card, -10000);
        Width = 0;
        Height = 0;
    }

    /// <summary>
    /// The deferral holds the drag start until the bitmap is set or rendering fails.
    /// </summary>
    public async Task ApplyAsync(DragStartingEventArgs e, DavItem item, int count)
    {
        var deferral = e.GetDeferral();
        try
        {
            // Only the memory cache is consulted; on a miss the source is null and the gray
            // placeholder background shows in the bitmap.
            _photoImage.Source = ThumbnailService.Shared.CachedInMemory(item.RelPath, 256, true)?.Image as ImageSource;
            _countText.Text = count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The count badge only appears when more than one item is dragged.
            _count.Visibility = count > 1 ? Visibility.Visible : Visibility.Collapsed;
            // Layout is forced before rendering so the new count text and visibility are measured.
            _card.UpdateLayout();
            var rtb = new RenderTargetBitmap();
            await rtb.RenderAsync(_card);
            var bmp = Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromBuffer(
                await rtb.GetPixelsAsync(),
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, rtb.PixelWidth, rtb.PixelHeight, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            // The anchor is the card's center (106 / 2 = 53) in physical pixels, so it is scaled;
            // at 1.5 scale it becomes 79.5.
            var scale = XamlRoot?.RasterizationScale ?? 1;
            e.DragUI.SetContentFromSoftwareBitmap(bmp, new Windows.Foundation.Point(53 * scale, 53 * scale));
        }
        catch
        {
            // Fall back to the system's default drag visual.
        }
        finally
        {
            // Completing in finally releases the drag even when rendering throws and the default
            // visual is used.
            deferral.Complete();
        }
    }
}

// Shared overlay frame for every album dialog: dimmed, full-window overlay with a centered,
// rounded card; Esc closes it.
internal sealed class Sheet
{
    public event Action? Closed;

    /// <summary>
    /// Light dismiss is off, so only Esc or a Close call hides the sheet.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Controls.Primitives.Popup _popup = new() { IsLightDismissEnabled = false };
    private readonly Microsoft.UI.Xaml.Controls.Grid _overlay = new() { Background = AlbumsPalette.Solid(Colors.Black, 0.3) };
    private readonly Border _card;
    private readonly XamlRoot _root;
    private readonly double _idealWidth;
    private readonly double _idealHeight;
    private readonly double _minWidth;
    private readonly double _minHeight;

    public Sheet(XamlRoot root, UIElement content, double idealWidth, double idealHeight, double minWidth, double minHeight)
    {
        _root = root;
        _idealWidth = idealWidth;
        _idealHeight = idealHeight;
        _minWidth = minWidth;
        _minHeight = minHeight;
        _card = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(12),
            Background = AlbumsPalette.Resource("SolidBackgroundFillColorBaseBrush"),
            BorderBrush = AlbumsPalette.Resource("SurfaceStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _overlay.Children.Add(new ShadowBox(_card, 12, 0.3, 20, 8)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        _overlay.KeyDown += (_, e) =>
        {
            if (e.Key != Windows.System.VirtualKey.Escape)
                return;
            e.Handled = true;
            Close();
        };
        _popup.Child = _overlay;
        _popup.XamlRoot = root;
        // The theme of the window content is copied onto the overlay, so the popup follows it.
        if (root.Content is FrameworkElement fe) _overlay.RequestedTheme = fe.ActualTheme;
        // Relayout on every root change keeps the overlay covering the window after resizes; the
        // handler is detached in Close.
        root.Changed += OnRootChanged;
    }

    public void Show()
    {
        Layout();
        _popup.IsOpen = true;
        // Focus is moved to the overlay once it loads so its KeyDown handler receives Esc.
        _overlay.Loaded += (_, _) => _overlay.Focus(FocusState.Programmatic);
    }

    public void Close()
    {
        // The guard makes Close safe to call again, so Closed is raised at most once per opening.
        if (!_popup.IsOpen)
            return;
        _popup.IsOpen = false;
        _root.Changed -= OnRootChanged;
        Closed?.Invoke();
    }

    private void OnRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => Layout();

    private void Layout()
    {
        var width = _root.Size.Width;
        var height = _root.Size.Height;
        _overlay.Width = width;
        _overlay.Height = height;
        // The ideal size is capped 20 px inside each edge, but the minimum only 8 px; e.g. ideal
        // 600, min 400: a 500 px window gives max(460, 400) = 460, a 300 px window gives max(260,
        // 284) = 284.
        _card.Width = Math.Max(Math.Min(_idealWidth, width - 40), Math.Min(_minWidth, width - 16));
        _card.Height = Math.Max(Math.Min(_idealHeight, height - 40), Math.Min(_minHeight, height - 16));
    }
}
