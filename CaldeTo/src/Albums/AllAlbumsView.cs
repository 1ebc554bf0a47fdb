/*
 * Shows the user's albums as a grid of buttons, one per album plus a trailing create tile, and
 * rebuilds the whole grid on every Render. Render sorts the shared album store by the current sort
 * setting, filters by name, and sizes columns from the content width tracked on resize. A
 * path-keyed index of library items, rebuilt when the library's Items change, supplies each card's
 * count and covers. Store, library and settings subscriptions exist only between Loaded and
 * Unloaded. A second helper draws a composition drop shadow masked to a text block's glyphs.
 */
using System.ComponentModel;
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.System;
using CaldeTo.Core.Albums;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Photos;
using CaldeTo.Core.WebDav;
using CaldeTo.Views;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Microsoft.UI.Xaml.Media;
using Thickness = Microsoft.UI.Xaml.Thickness;
using VisibilityState = Microsoft.UI.Xaml.Visibility;

namespace CaldeTo.Views.Albums;

/// <summary>All the user's albums as a grid of stacked cards, with search, sorting, creation and drag-to-add.</summary>
internal sealed class AllAlbumsView : AlbumsScreen
{
    private readonly AlbumStore _store = AlbumStore.Shared;
    private readonly PhotoLibraryStore _library = PhotoLibraryStore.Shared;
    private readonly FixedColumnsPanel _panel = new() { ColumnSpacing = 26, RowSpacing = 30 };
    private readonly AutoSuggestBox _search = new()
    {
        PlaceholderText = Loc.T("Buscar álbumes"), Width = 220,
        QueryIcon = new SymbolIcon(Symbol.Find),
    };
    private readonly AlbumToast _toast = new() { BottomInset = 16 };
    private readonly Grid _content = new() { Padding = new Thickness(28) };
    /// <summary>
    /// Relative path to library item, compared ordinally; on duplicate paths the first entry wins
    /// because TryAdd keeps it.
    /// </summary>
    private Dictionary<string, DavItem> _index = new();
    /// <summary>
    /// Album currently under a drag, shared by every card through the getter and setter lambdas
    /// passed to AlbumDropTarget.
    /// </summary>
    private Guid? _dropTarget;
    /// <summary>
    /// Placeholder width used until the first SizeChanged reports the real one.
    /// </summary>
    private double _width = 900;

    public AllAlbumsView()
    {
        ScreenTitle = Loc.T("Todos los álbumes");
        SearchBox = _search;
        _search.TextChanged += (_, _) => Render();

        _content.Children.Add(_panel);
        _content.SizeChanged += (_, e) =>
        {
            // 56 is twice the 28 padding, so a 956-wide grid gives 900 usable; changes under half
            // a pixel are ignored to avoid needless re-renders.
            var w = e.NewSize.Width - 56;
            if (Math.Abs(w - _width) < 0.5) return;
            _width = w;
            Render();
        };
        var host = new Grid();
        // Horizontal scrolling is off so the content width follows the viewport, which is what
        // drives the column count.
        host.Children.Add(new ScrollViewer { Content = _content, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        // Added after the scroll viewer so the toast draws above the cards.
        host.Children.Add(_toast);
        Content = host;

        Toolbar.Children.Add(AlbumsHomeView.SortMenuButton());
        var create = Ui.ToolbarIconButton("\uE710", Loc.T("Crear álbum (Ctrl+Mayús+N)"), () => _ = CreateAsync());
        var accelerator = new KeyboardAccelerator { Key = VirtualKey.N, Modifiers = VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift };
        accelerator.Invoked += (sender, e) =>
        {
            // Marking the event handled keeps the shortcut from also reaching other handlers.
            e.Handled = true;
            _ = CreateAsync();
        };
        create.KeyboardAccelerators.Add(accelerator);
        // Hidden placement stops the shortcut being appended to the tooltip, whose text already
        // names it.
        create.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        Toolbar.Children.Add(create);

        // The index is rebuilt before Render because Render reads it for counts and covers.
        Loaded += (_, _) =>
        {
            _library.PropertyChanged += OnLibraryChanged;
            _store.PropertyChanged += OnStoreChanged;
            AppSettings.Changed += OnSettingChanged;
            RebuildIndex();
            Render();
        };
        Unloaded += (_, _) =>
        {
            _library.PropertyChanged -= OnLibraryChanged;
            _store.PropertyChanged -= OnStoreChanged;
            AppSettings.Changed -= OnSettingChanged;
        };
    }

    private void OnLibraryChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PhotoLibraryStore.Items)) return;
        RebuildIndex();
        Render();
    }

    private void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AlbumStore.Revision)) Render();
    }

    private void OnSettingChanged(string key)
    {
        // Render is queued through UiThread.Post rather than called directly, since it replaces UI
        // elements.
        if (key == AlbumSorting.StorageKey) UiThread.Post(Render);
    }

    private void RebuildIndex()
    {
        _index = new Dictionary<string, DavItem>(StringComparer.Ordinal);
        foreach (var entry in _library.Items) _index.TryAdd(entry.RelPath, entry);
    }

    private void Render()
    {
        var sorted = AlbumSorting.Sorted(AlbumSorting.Current, _store.Albums, _index);
        var query = _search.Text.Trim();
        // An empty query keeps the sorted list; otherwise matching ignores case and accents, so
        // "cafe" finds "Café".
        var albums = query.Length == 0 ? sorted
            : sorted.Where(a => Loc.Culture.CompareInfo.IndexOf(a.Name, query, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0).ToList();

        // 26 matches the panel's ColumnSpacing; card size is then capped at 230 so wide columns do
        // not grow cards further.
        var (columns, itemWidth) = AlbumGrid.Layout(_width, 170, 26);
        var cardSide = Math.Min(itemWidth, 230);
        _panel.Columns = columns;
        _panel.ItemWidth = itemWidth;
        // Every card and its handlers are recreated on each render rather than updated in place.
        _panel.Children.Clear();
        foreach (var album in albums)
        {
            var card = new StackedAlbumCard(album.Name, AlbumSorting.ResolvedCount(album, _index), AlbumSorting.CoverItems(album, _index), cardSide);
            var button = new Button { Style = Ui.PlainButton, Content = card };
            CardEffects.Attach(button, 1.02);
            // Copied into a local so each click handler captures its own album's id.
            var id = album.Id;
            button.Click += (_, _) => Navigate(new AlbumDetailView(AlbumRoute.ForUser(id)));
            var flyout = new MenuFlyout();
            AlbumsHomeView.AddAlbumMenu(flyout, album, button);
            button.ContextFlyout = flyout;
            AlbumsHomeView.AlbumDropTarget(button, id, t => _dropTarget = t, () => _dropTarget, on => card.Highlighted = on, _toast.Show);
            _panel.Children.Add(button);
        }

        // The create tile is left out while a search is active.
        if (query.Length == 0)
        {
            var tile = new Button { Style = Ui.PlainButton, Content = new NewAlbumTile(cardSide) };
            ToolTipService.SetToolTip(tile, Loc.T("Crear álbum"));
            CardEffects.Attach(tile, 1.02);
            tile.Click += (_, _) => _ = CreateAsync();
            _panel.Children.Add(tile);
        }
        // Needed because Columns and ItemWidth changed, and the panel must measure again with
        // them.
        _panel.InvalidateMeasure();
    }

    private async Task CreateAsync()
    {
        // Does nothing while the view has no XamlRoot; the new album starts with an empty item
        // list.
        if (XamlRoot is { } root) await AlbumNameSheet.CreateAsync(root, []);
    }
}

/// <summary>A soft text shadow, drawn as a composition drop shadow masked to the glyphs, so a title stays readable over a bright cover.</summary>
internal static class TextShadow
{
    /// <summary>Wraps <paramref name="text"/> in a host that draws its shadow behind it.</summary>
    public static FrameworkElement Wrap(TextBlock text, double opacity = 0.25, double radius = 6, double offsetY = 2)
    {
        // The canvas sits behind the text and hosts the shadow sprite; it takes no input.
        var host = new Canvas { IsHitTestVisible = false };
        // Copying the text's alignment lets the wrapper sit where the bare text would have.
        var grid = new Grid { HorizontalAlignment = text.HorizontalAlignment, VerticalAlignment = text.VerticalAlignment };
        grid.Children.Add(host);
        grid.Children.Add(text);
        SpriteVisual? sprite = null;

        void Sync()
        {
            var compositor = ElementCompositionPreview.GetElementVisual(host).Compositor;
            // Shadow and sprite are built once, on the first sync; later syncs only refresh mask
            // and size.
            if (sprite == null)
            {
                var shadow = compositor.CreateDropShadow();
                shadow.BlurRadius = (float)(radius * 2);
                shadow.Offset = new System.Numerics.Vector3(0, (float)offsetY, 0);
                // Blur is twice the radius and opacity is scaled by 1.6, capped at 1, so the
                // default 0.25 gives 0.4.
                shadow.Color = AlbumsPalette.Black(Math.Min(1, opacity * 1.6));
                sprite = compositor.CreateSpriteVisual();
                sprite.Shadow = shadow;
                ElementCompositionPreview.SetElementChildVisual(host, sprite);
            }
            ((DropShadow)sprite.Shadow).Mask = text.GetAlphaMask();
            sprite.Size = new System.Numerics.Vector2((float)text.ActualWidth, (float)text.ActualHeight);
        }

        text.SizeChanged += (_, _) => Sync();
        text.Loaded += (_, _) => Sync();
        return grid;
    }
}
