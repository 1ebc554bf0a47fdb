/*
 * Shows a horizontally scrolling row of thumbnail tiles for a list of DavItem entries, with one
 * current item drawn wider and framed. SetItems replaces the list and SetCurrent moves the
 * highlight, and both end by scrolling the current tile to the middle of the viewport. The
 * ItemsRepeater recycles Grid elements; each one carries a Slot in its Tag holding its child
 * views, the item it now shows and the cancellation source of its pending thumbnail load.
 * Thumbnails come from the shared in-memory cache when present, otherwise from an asynchronous
 * fetch through the client returned by the injected function.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Viewer;

/// <summary>
/// A horizontal strip of thumbnails; the current item is wide, its neighbours
/// are small.
/// </summary>
internal sealed class Filmstrip : Grid
{
    /// <summary>
    /// Raised with the Id of the item whose tile was tapped; the tap is marked handled first.
    /// </summary>
    public event Action<string>? ItemClicked;

    const double Spacing = 3;
    /// <summary>
    /// Normal is the width of every non-current tile and Current the width of the current one; the
    /// centring arithmetic depends on these values.
    /// </summary>
    const double Normal = 36, Current = 52, ItemHeight = 52;

    readonly ScrollViewer _scroll;
    readonly ItemsRepeater _repeater;
    /// <summary>
    /// Kept separately from the repeater's ItemsSource, which gets a copy, so that index lookups
    /// and prepared elements read the same list.
    /// </summary>
    IReadOnlyList<DavItem> _items = Array.Empty<DavItem>();
    string? _currentId;
    /// <summary>
    /// Called again for each prepared element, so a null result only skips that element's network
    /// load and leaves its placeholder showing.
    /// </summary>
    readonly Func<WebDavClient?> _client;

    public Filmstrip(Func<WebDavClient?> client)
    {
        _scroll = new ScrollViewer
        {
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            IsTabStop = false,
        };

        _repeater = new ItemsRepeater
        {
            Layout = new StackLayout { Orientation = Orientation.Horizontal, Spacing = Spacing },
            Margin = new Thickness(20, 0, 20, 0),   // keeps the first/last centrable
            VerticalAlignment = VerticalAlignment.Center,
        };

        _client = client;
        Height = 54;
        _repeater.ItemTemplate = (DataTemplate)XamlReader.Load("""
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                <Grid />
            </DataTemplate>
            """);

        _repeater.ElementPrepared += OnElementPrepared;
        _repeater.ElementClearing += OnElementClearing;

        _scroll.Content = _repeater;
        Children.Add(_scroll);

        // A change in viewport width moves the centre, so the scroll position is recomputed at
        // once, without animation.
        SizeChanged += (_, _) => CenterOnCurrent(animated: false);
    }

    public void SetItems(IReadOnlyList<DavItem> items, string? currentId)
    {
        _items = items;
        _currentId = currentId;
        // If currentId matches no item, nothing is highlighted and the later centring step does
        // nothing.
        _repeater.ItemsSource = items.ToList();
        // The items haven't been prepared yet, so their offsets don't exist; defer.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => CenterOnCurrent(animated: false));
    }

    public void SetCurrent(string? id)
    {
        var previous = _currentId;
        _currentId = id;

        // Restyle only the two that changed; everything else stays as it is.
        foreach (var i in new[] { IndexOf(previous), IndexOf(id) })
            if (i >= 0 && _repeater.TryGetElement(i) is Grid element && element.Tag is Slot slot)
                Apply(element, slot, animated: true);

        CenterOnCurrent(animated: true);
    }

    int IndexOf(string? id)
    {
        // Linear search that returns the first match, or -1 for a null or unknown id.
        if (id is null) return -1;
        for (int i = 0; i < _items.Count; i++) if (_items[i].Id == id) return i;
        return -1;
    }

    // --- Centring and styling ------------------------------------------------

    /// <summary>
    /// Scrolls so that the current item is centred.
    /// </summary>
    void CenterOnCurrent(bool animated)
    {
        int index = IndexOf(_currentId);
        // Before the first layout ViewportWidth is 0, so nothing can be centred yet; SizeChanged
        // or the deferred call from SetItems tries again later.
        if (index < 0 || _scroll.ViewportWidth <= 0) return;

        // Every earlier tile is taken to be Normal wide, and 20 is the repeater's left margin. For
        // index 4 this gives 20 + 4*39 + 26 = 202, and with a 300-pixel viewport the offset is 202
        // - 150 = 52.
        double itemCentre = 20 + index * (Normal + Spacing) + Current / 2;
        // Clamped so items near the start, such as index 0 with a centre of 46, scroll to 0 and
        // not to a negative offset.
        double offset = Math.Max(0, itemCentre - _scroll.ViewportWidth / 2);
        _scroll.ChangeView(offset, null, null, disableAnimation: !animated);
    }

    void OnElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is not Grid element || args.Index >= _items.Count) return;

        // Recycled elements already hold a Slot, so the child tree and tap handler are built only
        // once per element.
        if (element.Tag is not Slot slot)
        {
            var brush = new ImageBrush { Stretch = Stretch.UniformToFill };
            slot = new Slot
            {
                Frame = new Border { BorderBrush = new SolidColorBrush(Colors.White) },
                Image = new Border { Background = brush },   // the background IS the layout
                Brush = brush,
                Video = new FontIcon
                {
                    Glyph = "\uEA0C", FontSize = 8, Foreground = new SolidColorBrush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(3),
                },
                Placeholder = new FontIcon
                {
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            element.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(36, 255, 255, 255));
            // Children are added back to front: the placeholder, then the image over it, then the
            // video badge, with the frame on top.
            element.Children.Add(slot.Placeholder);   // behind, until the image arrives
            element.Children.Add(slot.Image);
            element.Children.Add(slot.Video);
            element.Children.Add(slot.Frame);
            element.Height = ItemHeight;
            element.Tag = slot;
            element.Tapped += (s, e) =>
            {
                // The Slot is read at tap time, so a recycled element reports its current item,
                // and a tile that has been cleared and has no item ignores the tap.
                if ((s as Grid)?.Tag is Slot sl && sl.Item is { } dav)
                {
                    e.Handled = true;
                    ItemClicked?.Invoke(dav.Id);
                }
            };
        }

        var item = _items[args.Index];
        slot.Item = item;
        ToolTipService.SetToolTip(element, item.Name);

        slot.Video.Visibility = item.IsVideo ? Visibility.Visible : Visibility.Collapsed;
        slot.Placeholder.Glyph = item.IsVideo
            ? "\uE714"     // movie camera
            : "\uEB9F";    // picture
        // Cancels any load still running for the item this element showed before, and removes its
        // old picture so it does not flash on the new item.
        slot.Load?.Cancel();
        slot.Brush.ImageSource = null;

        var cached = ThumbnailService.Shared.CachedInMemory(item.RelPath, 256, true);
        if (cached is not null)
        {
            // A cache hit is applied synchronously, so no load is started and slot.Load is left as
            // it was.
            slot.Brush.ImageSource = cached.Image as ImageSource;
        }
        else if (_client() is { } client)
        {
            var cts = new CancellationTokenSource();
            slot.Load = cts;
            _ = LoadAsync(slot, item, client, cts.Token);
        }

        Apply(element, slot, animated: false);
    }

    static async Task LoadAsync(Slot slot, DavItem item, WebDavClient client, CancellationToken ct)
    {
        var decoded = await ThumbnailService.Shared.ThumbnailAsync(client, item.RelPath, 256, true, ct);
        // While the fetch was awaited, the slot may have been cleared or given to another item;
        // the result is applied only if it still belongs to the same item and was not cancelled.
        if (!ct.IsCancellationRequested && slot.Item?.Id == item.Id
            && decoded?.Image is ImageSource source)
            slot.Brush.ImageSource = source;
    }

    void OnElementClearing(ItemsRepeater sender, ItemsRepeaterElementClearingEventArgs args)
    {
        if (args.Element is Grid element && element.Tag is Slot slot)
        {
            // Runs when the repeater recycles an element; dropping Item also makes late LoadAsync
            // results and taps on that element do nothing.
            slot.Load?.Cancel();
            slot.Load = null;
            slot.Item = null;
        }
    }

    sealed class Slot
    {
        public DavItem? Item;
        public CancellationTokenSource? Load;
        public required Border Frame, Image;
        public required ImageBrush Brush;
        public required FontIcon Video;
        public required FontIcon Placeholder;   // shown until the image arrives
    }

    void Apply(Grid element, Slot slot, bool animated)
    {
        // With no current id and a cleared slot, both sides are null, so such a tile counts as
        // current.
        bool isCurrent = slot.Item?.Id == _currentId;
        double rest = isCurrent ? 6 : 3;

        // Rounding belongs to the element AND the image inside it.
        var corners = new CornerRadius(rest);
        element.CornerRadius = corners;
        slot.Image.CornerRadius = corners;
        slot.Frame.CornerRadius = new CornerRadius(6);
        slot.Frame.BorderThickness = new Thickness(isCurrent ? 2 : 0);

        double width = isCurrent ? Current : Normal;
        element.Opacity = isCurrent ? 1.0 : 0.8;

        // A NaN Width means the element has never been sized, which happens on its first
        // preparation, so there is no start value to animate from and the width is set directly.
        if (!animated || double.IsNaN(element.Width))
        {
            element.Width = width;
            return;
        }

        var animation = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
        {
            To = width,
            Duration = TimeSpan.FromSeconds(0.15),
            EasingFunction = new Microsoft.UI.Xaml.Media.Animation.CubicEase
                { EasingMode = Microsoft.UI.Xaml.Media.Animation.EasingMode.EaseOut },
            EnableDependentAnimation = true,
        };
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(animation, element);
        Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(animation, nameof(Width));
        var sb = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
        sb.Children.Add(animation);
        sb.Completed += (_, _) =>
        {
            // Pin the steady state through Width, not through the animation.
            element.Width = width;
            // Stopping the storyboard releases the animated value; because Width was set to the
            // same target just before, the tile keeps its size.
            sb.Stop();
        };
        sb.Begin();
    }
}
