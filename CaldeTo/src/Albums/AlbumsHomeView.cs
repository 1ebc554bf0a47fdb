/*
 * Builds the albums home screen: a scrolling column of sections (memories hero, user albums,
 * collections, places, explore, years, types) over a loading overlay and a toast. While loaded it
 * listens to the shared photo library, album store, geo index, analysis status and app settings.
 * Some changes redraw the album grid at once; others schedule a debounced background rebuild of
 * AlbumsHomeData. A rebuild snapshots items, favorites and coordinates, may publish a quick build
 * with an empty index, then loads the album index and publishes the full build; each new schedule
 * cancels the previous one. Publish stores the data and calls Render, which refills every section
 * host, while width changes redraw fully only when the layout signature changes.
 */
namespace CaldeTo.Views.Albums;

using CaldeTo.Core.Account;
using CaldeTo.Core.Albums;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Photos;
using CaldeTo.Core.Search;
using CaldeTo.Views.Map;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

internal sealed class AlbumsHomeView : AlbumsScreen
{
    /// <summary>
    /// Horizontal padding on each side of _sections; OnWidth subtracts it twice to get the usable
    /// content width.
    /// </summary>
    const double Gutter = 28;
    const double AlbumSpacing = 24;
    /// <summary>
    /// Upper clamp for _width; it equals the 1536 MaxWidth of _sections minus both 28-pixel gutters
    /// (1480 + 56 = 1536).
    /// </summary>
    const double ColumnMaxWidth = 1480;

    /// <summary>
    /// Shared singletons; the handlers on them are attached in OnLoaded and detached in OnUnloaded.
    /// </summary>
    readonly AlbumStore _store = AlbumStore.Shared;
    readonly PhotoLibraryStore _library = PhotoLibraryStore.Shared;
    readonly GeoIndexService _geo = GeoIndexService.Shared;
    readonly ContentAnalysisStatus _analysis = ContentAnalysisStatus.Shared;

    readonly ScrollViewer _scroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    readonly StackPanel _sections = new()
    {
        Spacing = 40,
        MaxWidth = 1536,
        Padding = new Thickness(Gutter, 18, Gutter, 36),
    };
    readonly Grid _loading = new();
    readonly AlbumToast _toast = new() { BottomInset = 16 };
    readonly PlacesCard _placesCard = new();

    readonly Border _heroHost = new();
    /// <summary>
    /// Tags are what ScrollTo matches on; the hero host and the albums section carry no tag and
    /// cannot be scrolled to by name.
    /// </summary>
    readonly Border _collectionsHost = new() { Tag = "collections" };
    readonly Border _exploreHost = new() { Tag = "explore" };
    readonly Border _yearsHost = new() { Tag = "years" };
    readonly Border _typesHost = new() { Tag = "types" };
    readonly StackPanel _albumsSection = new() { Spacing = 14 };
    readonly StackPanel _placesSection = new() { Spacing = 14, Tag = "places" };

    /// <summary>
    /// Source of the newest scheduled rebuild; ScheduleRebuild cancels it before replacing it, so
    /// an older rebuild returns at its next cancellation check instead of publishing.
    /// </summary>
    CancellationTokenSource? _rebuild;
    /// <summary>
    /// Starts from the last data built by any instance, so a reopened screen shows earlier results
    /// before its own rebuild finishes; Publish updates both.
    /// </summary>
    AlbumsHomeData _data = AlbumsHomeData.LastBuilt;
    /// <summary>
    /// Content width used by every layout calculation until the first SizeChanged supplies a real
    /// value.
    /// </summary>
    double _width = 900;
    /// <summary>
    /// Signature of the layout last rendered; OnWidth compares it with a fresh one to choose
    /// between a full render and an in-place resize.
    /// </summary>
    string _layoutSignature = "";
    bool _built;
    /// <summary>
    /// Copy of the store's favorites, compared in OnStoreChanged to tell whether a revision changed
    /// the favorites and needs a data rebuild.
    /// </summary>
    HashSet<string> _favorites = new();
    /// <summary>
    /// Kept across renders so an unchanged set of memories reuses the same hero and only its height
    /// is updated.
    /// </summary>
    MemoriesHero? _hero;
    /// <summary>
    /// Album id to card, cleared and refilled by every RenderAlbums pass through AlbumCard.
    /// </summary>
    readonly Dictionary<Guid, StackedAlbumCard> _cards = new();
    /// <summary>
    /// Album currently under a drag; all cards read and write it through the lambdas passed to
    /// AlbumDropTarget, so only a newly entered card turns its highlight on.
    /// </summary>
    Guid? _dropTarget;

    public AlbumsHomeView()
    {
        ScreenTitle = Loc.T("Álbumes");

        _scroll.Content = new Grid { Children = { _sections } };

        var root = new Grid();
        root.Children.Add(_scroll);

        var loader = new StackPanel
        {
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new ProgressRing { IsActive = true, Width = 28, Height = 28 },
                Ui.Text(Loc.T("Cargando fotos…"), 13, foreground: Ui.Secondary),
            },
        };
        _loading.Children.Add(loader);
        root.Children.Add(_loading);
        root.Children.Add(_toast);
        Content = root;

        // The places section is built once here because its card is reused; Render only updates
        // its height and data.
        BuildPlacesSection();
        // The order of this array is the order of the sections on screen.
        foreach (var section in new UIElement[]
        {
            _heroHost, _albumsSection, _collectionsHost, _placesSection,
            _exploreHost, _yearsHost, _typesHost,
        })
            _sections.Children.Add(section);

        Toolbar.Children.Add(Ui.ToolbarIconButton(
            AlbumIcons.Create(AlbumIcon.Map, 16, Ui.Primary), Loc.T("Lugares"),
            OpenPlaces));
        var createAlbum = Ui.ToolbarIconButton(
            "\uE710", Loc.T("Crear álbum (Ctrl+Mayús+N)"), () => _ = CreateAlbumAsync(Array.Empty<string>()));
        // Ctrl+Shift+N is bound to the create button, and the Hidden placement keeps the
        // accelerator hint out of its tooltip.
        var shortcut = new Microsoft.UI.Xaml.Input.KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.N,
            Modifiers = Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift,
        };
        shortcut.Invoked += (sender, e) =>
        {
            // Marks the key press as handled so it is not processed further after the album sheet
            // opens.
            e.Handled = true;
            _ = CreateAlbumAsync(Array.Empty<string>());
        };
        createAlbum.KeyboardAccelerators.Add(shortcut);
        createAlbum.KeyboardAcceleratorPlacementMode = Microsoft.UI.Xaml.Input.KeyboardAcceleratorPlacementMode.Hidden;
        Toolbar.Children.Add(createAlbum);

        // The content width excludes both gutters, e.g. a 956-wide panel yields 900.
        _sections.SizeChanged += (_, e) => OnWidth(e.NewSize.Width - Gutter * 2);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // A theme change calls Render, which rebuilds the sections that take the dark flag.
        ActualThemeChanged += (_, _) => Render();
    }

    /// <summary>
    /// Subscribes first, snapshots favorites, starts a library load when a client exists, then
    /// shows the cached data and asks for an immediate rebuild with no debounce delay.
    /// </summary>
    void OnLoaded(object sender, RoutedEventArgs e)
    {
        _library.PropertyChanged += OnLibraryChanged;
        _store.PropertyChanged += OnStoreChanged;
        _geo.PropertyChanged += OnGeoChanged;
        _analysis.PropertyChanged += OnAnalysisChanged;
        AppSettings.Changed += OnSettingChanged;
        _favorites = new HashSet<string>(_store.Favorites);
        if (AccountSession.Shared?.Client is { } client) _ = _library.LoadIfNeededAsync(client);
        UpdateLoading();
        Render();
        ScheduleRebuild(immediate: true);
    }

    /// <summary>
    /// Detaches every handler and cancels a pending rebuild; OnLoaded reattaches them when the view
    /// is loaded again.
    /// </summary>
    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _library.PropertyChanged -= OnLibraryChanged;
        _store.PropertyChanged -= OnStoreChanged;
        _geo.PropertyChanged -= OnGeoChanged;
        _analysis.PropertyChanged -= OnAnalysisChanged;
        AppSettings.Changed -= OnSettingChanged;
        _rebuild?.Cancel();
    }

    /// <summary>
    /// Releases the places card when the screen is removed; the card is built once and is not
    /// recreated afterwards.
    /// </summary>
    protected internal override void OnRemoved()
    {
        _placesCard.Release();
    }

    /// <summary>
    /// Redraws only the album grid when the screen is shown again, and only while it is loaded.
    /// </summary>
    protected internal override void OnShown()
    {
        if (IsLoaded) RenderAlbums();
    }

    void OnLibraryChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Item changes need a debounced rebuild; a Loading change only affects the overlay.
        if (e.PropertyName is "Items") ScheduleRebuild(immediate: false);
        if (e.PropertyName is "Loading" or "Items") UpdateLoading();
    }

    void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Revision changes matter here.
        if (e.PropertyName != "Revision") return;
        UpdateLoading();
        // The album grid reads the store directly, so it is redrawn at once; a full rebuild
        // happens only when favorites changed, because they are an input of AlbumsHomeData.Build.
        RenderAlbums();
        if (!_favorites.SetEquals(_store.Favorites))
        {
            _favorites = new HashSet<string>(_store.Favorites);
            ScheduleRebuild(immediate: false);
        }
    }

    void OnGeoChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Rebuilds when indexing finishes, so newly located photos reach the places data.
        if (e.PropertyName == "Indexing" && !_geo.Indexing) ScheduleRebuild(immediate: false);
    }

    void OnAnalysisChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Rebuilds when an analysis run ends or when availability changes, since both affect the
        // explore data.
        if (e.PropertyName == "IsRunning" && !_analysis.IsRunning) ScheduleRebuild(immediate: false);
        if (e.PropertyName == "IsAvailable") ScheduleRebuild(immediate: false);
    }

    void OnSettingChanged(string key)
    {
        // Sorting is applied in RenderAlbums, so a sort change redraws the grid without a data
        // rebuild.
        if (key == AlbumSorting.StorageKey) UiThread.Post(RenderAlbums);
    }

    void UpdateLoading()
    {
        // The overlay shows only when nothing at all can be drawn: no items yet, library still
        // loading and no user albums; with two albums and a loading library the scroll view is
        // shown instead.
        var loading = _library.Items.Count == 0 && _library.Loading && _store.Albums.Count == 0;
        _loading.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        _scroll.Visibility = loading ? Visibility.Collapsed : Visibility.Visible;
    }

    void ScheduleRebuild(bool immediate)
    {
        _rebuild?.Cancel();
        var cts = new CancellationTokenSource();
        _rebuild = cts;
        // Inputs are snapshotted on the UI thread before any await, so the background build works
        // on one consistent set; favorites are copied with ordinal comparison.
        var items = _library.Items;
        var favorites = new HashSet<string>(_store.Favorites, StringComparer.Ordinal);
        var coords = _geo.Snapshot(items);
        // Reads the GPS of photos the server gave no location; OnGeoChanged rebuilds when it ends.
        if (items.Count > 0 && AccountSession.Shared?.Client is { } client) _ = _geo.EnsureIndexedAsync(client, items);
        _ = RebuildAsync(items, favorites, coords, immediate, cts.Token);
    }

    async System.Threading.Tasks.Task RebuildAsync(
        IReadOnlyList<Core.WebDav.DavItem> items, HashSet<string> favorites, Dictionary<string, GeoPoint> coords,
        bool immediate, CancellationToken ct)
    {
        try
        {
            // Debounces bursts of change events by one second; cancelling during the delay throws
            // OperationCanceledException, which is swallowed below.
            if (!immediate) await System.Threading.Tasks.Task.Delay(1000, ct);
            // With no items, empty data is published only once the library has stopped loading, so
            // an in-progress load keeps the current data on screen.
            if (items.Count == 0)
            {
                if (!_library.Loading) Publish(new AlbumsHomeData());
                return;
            }

            // Captured once so the quick and the full build use the same current time.
            var now = DateTimeOffset.Now;
            // Quick pass with an empty index only when the current data has no index entries, such
            // as on first launch, so something appears before the index has loaded.
            if (_data.Index.Count == 0)
            {
                var fast = await System.Threading.Tasks.Task.Run(() =>
                    AlbumsHomeData.Build(items, favorites, AlbumIndex.Empty, coords, now), ct);
                // Every await is followed by a cancellation check so a superseded rebuild never
                // publishes.
                if (ct.IsCancellationRequested) return;
                Publish(fast);
            }

            var index = await AlbumIndex.LoadAsync();
            if (ct.IsCancellationRequested) return;
            var result = await System.Threading.Tasks.Task.Run(() =>
                AlbumsHomeData.Build(items, favorites, index, coords, now), ct);
            if (ct.IsCancellationRequested) return;
            Publish(result);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Other failures are logged and the previously published data stays on screen.
            Log.Write("Albums", "portada: " + exception);
        }
    }

    void Publish(AlbumsHomeData result)
    {
        _data = result;
        AlbumsHomeData.LastBuilt = result;
        Render();
        if (!_built && result.Index.Count > 0) _built = true;
    }

    internal AlbumsHomeData Data => _data;

    void OnWidth(double width)
    {
        // Clamps the width into 100 to 1480; for example 50 becomes 100 and 2000 becomes 1480.
        _width = Math.Min(Math.Max(width, 100), ColumnMaxWidth);
        // When column counts and tile sizes are unchanged, only the hero and places heights are
        // adjusted and no elements are recreated.
        if (LayoutSignature() != _layoutSignature) Render();
        else ResizeInPlace();
    }

    /// <summary>
    /// Encodes the album columns with the tile size capped at 220, the year columns with the width
    /// capped at 200, and whether the width exceeds 1100 (the collection tile size switch); for
    /// example 5 album columns of 230 contribute "5:220".
    /// </summary>
    string LayoutSignature()
    {
        var (albumColumns, albumItem) = AlbumGrid.Layout(_width, 160, AlbumSpacing);
        var (yearColumns, yearItem) = AlbumGrid.Layout(_width, 150, 16);
        return $"{albumColumns}:{Math.Min(albumItem, 220)}|{yearColumns}:{Math.Min(yearItem, 200)}|{(_width > 1100 ? 1 : 0)}";
    }

    /// <summary>
    /// 36% of the width clamped to 300..470: 900 gives 324, 600 gives 300 and 1480 gives 470.
    /// </summary>
    double HeroHeight => Math.Min(Math.Max(_width * 0.36, 300), 470);
    /// <summary>
    /// 28% of the width clamped to 240..360: 900 gives 252, 600 gives 240 and 1480 gives 360.
    /// </summary>
    double PlacesHeight => Math.Min(Math.Max(_width * 0.28, 240), 360);

    void ResizeInPlace()
    {
        if (_hero is not null) _hero.HeroHeight = HeroHeight;
        _placesCard.Height = PlacesHeight;
    }

    void Render()
    {
        _layoutSignature = LayoutSignature();
        var dark = ActualTheme == ElementTheme.Dark;

        // Memories are keyed by id and cover path; the existing hero is kept only if the keys
        // match in the same order and the theme is unchanged, otherwise it is replaced, or dropped
        // when there are no memories.
        var heroIds = _data.Memories.Select(memory => memory.Id + "|" + memory.CoverPath).ToArray();
        if (_hero is not null && _hero.MemoryIds.SequenceEqual(heroIds)
            && _hero.ActualTheme == ActualTheme)
        {
            _hero.HeroHeight = HeroHeight;
        }
        else
        {
            // Tapping a memory opens it as a smart album in the detail view.
            _hero = _data.Memories.Count == 0 ? null : new MemoriesHero(_data.Memories, HeroHeight,
                memory => Navigate(new AlbumDetailView(AlbumRoute.ForSmart(SmartAlbum.ForMemory(memory)))));
            Put(_heroHost, _hero);
        }

        RenderAlbums();
        Put(_collectionsHost, _data.Collections.Count == 0 ? null : CollectionsSection(dark));
        _placesCard.Height = PlacesHeight;
        _placesCard.Update(_data.Places, _data.LocatedCount);
        Put(_exploreHost, ExploreSection(dark));
        Put(_yearsHost, _data.Years.Count == 0 ? null : YearsSection());
        Put(_typesHost, _data.Types.Count == 0 ? null : TypesSection(dark));
    }

    /// <summary>
    /// A null content collapses the host, so an empty section is hidden entirely.
    /// </summary>
    static void Put(Border host, UIElement? content)
    {
        host.Child = content;
        host.Visibility = content is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Scrolls vertically to the first section whose Tag equals the given name, using its offset
    /// inside _sections; an unknown tag does nothing.
    /// </summary>
    internal void ScrollTo(string tag)
    {
        foreach (var child in _sections.Children.OfType<FrameworkElement>())
        {
            if (child.Tag as string != tag) continue;
            var point = child.TransformToVisual(_sections).TransformPoint(new Windows.Foundation.Point(0, 0));
            _scroll.ChangeView(null, point.Y, null);
            return;
        }
    }

    /// <summary>
    /// Rebuilds the whole album section from the store, the current sort and the current index each
    /// time it runs.
    /// </summary>
    void RenderAlbums()
    {
        var section = _albumsSection;
        section.Children.Clear();
        _cards.Clear();
        var (columns, side) = AlbumGrid.Layout(_width, 160, AlbumSpacing);
        // Two rows minus one slot, leaving room for the create tile; with 4 columns that is 7
        // albums plus the tile, filling exactly two rows.
        var limit = columns * 2 - 1;
        var ordered = AlbumSorting.Sorted(AlbumSorting.Current, _store.Albums, _data.Index);
        var visible = ordered.Take(limit).ToList();
        // Cards are drawn at most 220 wide, even when the grid slot is wider.
        var tile = Math.Min(side, 220);

        var headerActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        // Sorting is only offered when there are at least two albums.
        if (_store.Albums.Count > 1) headerActions.Children.Add(SortMenuButton());
        // "See all" appears when some albums are hidden by the limit, or when there are more than
        // three albums.
        if (ordered.Count > visible.Count || _store.Albums.Count > 3)
        {
            var seeAll = new HyperlinkButton
            {
                Style = Ui.LinkButton,
                Content = Ui.Text(Loc.T("Ver todos"), 14, FontWeights.SemiBold, Ui.AccentBrush),
            };
            seeAll.Click += (_, _) => Navigate(new AllAlbumsView());
            headerActions.Children.Add(seeAll);
        }
        var createMenu = new MenuFlyout();
        createMenu.Items.Add(Ui.MenuItem(Loc.T("Crear álbum"), "\uE710", () => _ = CreateAlbumAsync(Array.Empty<string>())));
        headerActions.Children.Add(Ui.IconMenuButton(
            AlbumIcons.Create(AlbumIcon.MoreCircle, 19, Ui.Primary), Loc.T("Crear álbum"), createMenu));
        section.Children.Add(new SectionHeader(Loc.T("Mis álbumes"), headerActions));

        var grid = new FixedColumnsPanel
        {
            Columns = columns,
            ItemWidth = side,
            ColumnSpacing = AlbumSpacing,
            RowSpacing = 26,
        };
        foreach (var album in visible) grid.Children.Add(AlbumCard(album, tile));

        var create = new Button
        {
            Style = Ui.PlainButton,
            Content = new NewAlbumTile(tile),
        };
        ToolTipService.SetToolTip(create, Loc.T("Crear álbum"));
        CardEffects.Attach(create, 1.02);
        create.Click += (_, _) => _ = CreateAlbumAsync(Array.Empty<string>());
        grid.Children.Add(create);
        section.Children.Add(grid);
    }

    /// <summary>
    /// The Opening handler re-checks the item whose title matches the current sort, so a sort
    /// changed elsewhere is shown correctly the next time the menu opens.
    /// </summary>
    internal static Button SortMenuButton()
    {
        var menu = new MenuFlyout();
        foreach (var sort in AlbumSorting.All)
        {
            var item = new RadioMenuFlyoutItem
            {
                Text = AlbumSorting.Title(sort),
                GroupName = "albums.sort",
                IsChecked = AlbumSorting.Current == sort,
            };
            item.Click += (_, _) => AlbumSorting.Current = sort;
            menu.Items.Add(item);
        }
        menu.Opening += (_, _) =>
        {
            foreach (var item in menu.Items.OfType<RadioMenuFlyoutItem>())
                item.IsChecked = item.Text == AlbumSorting.Title(AlbumSorting.Current);
        };
        return Ui.IconMenuButton(
            Ui.Glyph("\uE8CB", 15, weight: FontWeights.SemiBold), Loc.T("Ordenar"), menu);
    }

    /// <summary>
    /// Count and cover photos are resolved through the current index, and the card is registered in
    /// _cards under the album id.
    /// </summary>
    FrameworkElement AlbumCard(UserAlbum album, double side)
    {
        var card = new StackedAlbumCard(
            album.Name,
            AlbumSorting.ResolvedCount(album, _data.Index),
            AlbumSorting.CoverItems(album, _data.Index),
            side);
        _cards[album.Id] = card;

        var button = new Button { Style = Ui.PlainButton, Content = card };
        CardEffects.Attach(button, 1.02);
        button.Click += (_, _) => Navigate(new AlbumDetailView(AlbumRoute.ForUser(album.Id)));

        var menu = new MenuFlyout();
        menu.Items.Add(Ui.MenuItem(Loc.T("Abrir"), "\uE8A7", () => Navigate(new AlbumDetailView(AlbumRoute.ForUser(album.Id)))));
        AddAlbumMenu(menu, album, button);
        button.ContextFlyout = menu;

        // The shared drop logic keeps its state in this view's _dropTarget and highlights the card
        // while a drag is over it.
        AlbumDropTarget(button, album.Id,
            value => _dropTarget = value, () => _dropTarget,
            on => card.Highlighted = on, ShowToast);
        return button;
    }

    /// <summary>
    /// The album is looked up by id when an item is clicked, so rename and delete act on its
    /// current state and do nothing if it is gone or the owner has no XamlRoot.
    /// </summary>
    internal static void AddAlbumMenu(MenuFlyout menu, UserAlbum album, FrameworkElement owner)
    {
        var id = album.Id;
        menu.Items.Add(Ui.MenuItem(Loc.T("Renombrar"), "\uE70F", () =>
        {
            if (owner.XamlRoot is not { } root) return;
            if (AlbumStore.Shared.Album(id) is { } current) _ = AlbumNameSheet.RenameAsync(root, current);
        }));
        // Resetting to the automatic cover is offered only when the album has a cover path set.
        if (album.CoverPath is not null)
            menu.Items.Add(Ui.MenuItem(Loc.T("Portada automática"), "\uE8D9",
                () => AlbumStore.Shared.SetCover(id, null)));
        menu.Items.Add(new MenuFlyoutSeparator());
        // The album is deleted only after the confirmation dialog returns true.
        menu.Items.Add(Ui.MenuItem(Loc.T("Eliminar álbum"), "\uE74D", async () =>
        {
            if (owner.XamlRoot is not { } root || AlbumStore.Shared.Album(id) is not { } current) return;
            if (await AlbumActions.ConfirmDeleteAlbumAsync(root, current.Name)) AlbumStore.Shared.DeleteAlbum(id);
        }, destructive: true));
    }

    /// <summary>
    /// Target state goes through callbacks, so the caller owns which album is highlighted, and the
    /// drop result is reported through the toast callback.
    /// </summary>
    internal static void AlbumDropTarget(
        UIElement target, Guid albumId, Action<Guid?> setTarget, Func<Guid?> getTarget,
        Action<bool> highlight, Action<string> toast)
    {
        target.AllowDrop = true;
        target.DragOver += (_, e) =>
        {
            // Unsupported payloads are left unhandled, so no copy operation is offered.
            if (!AlbumDragPayload.CanAccept(e.DataView)) return;
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
            e.DragUIOverride.IsCaptionVisible = false;
            e.Handled = true;
            // Repeated DragOver events over the same album do not re-set the target or
            // re-highlight.
            if (getTarget() != albumId)
            {
                setTarget(albumId);
                highlight(true);
            }
        };
        target.DragLeave += (_, _) =>
        {
            // Clears the target only if it still points at this album, because another card may
            // already have claimed it; the highlight is always removed.
            if (getTarget() == albumId) setTarget(null);
            highlight(false);
        };
        target.Drop += async (_, e) =>
        {
            e.Handled = true;
            // The deferral keeps the drop open across the await, and the finally block completes
            // it even if reading the payload throws.
            var deferral = e.GetDeferral();
            highlight(false);
            setTarget(null);
            try
            {
                var paths = await AlbumDragPayload.ReadAsync(e.DataView);
                // An empty payload adds nothing and shows no toast.
                if (paths.Count == 0) return;
                var added = AlbumStore.Shared.Add(paths, albumId);
                // The message is built from the count Add returns together with the number of
                // dropped paths.
                toast(AddToAlbumFlow.AddedMessage(added, paths.Count));
            }
            finally
            {
                deferral.Complete();
            }
        };
    }

    FrameworkElement CollectionsSection(bool dark)
    {
        var section = new StackPanel { Spacing = 14 };
        section.Children.Add(new SectionHeader(Loc.T("Colecciones"), null));
        var grid = new AdaptiveGridPanel { MinItem = 230, ColumnSpacing = 14, RowSpacing = 14 };
        // Tiles are 170 wide above a width of 1100 and 150 otherwise, matching the last part of
        // the layout signature.
        var side = _width > 1100 ? 170.0 : 150;
        foreach (var entry in _data.Collections)
        {
            var button = new Button
            {
                Style = Ui.PlainButton,
                Content = new CollectionTile(entry, side, dark),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            CardEffects.Attach(button, 1.02);
            var kind = entry.Kind;
            button.Click += (_, _) => Navigate(new AlbumDetailView(AlbumRoute.ForSmart(kind)));
            grid.Children.Add(button);
        }
        section.Children.Add(grid);
        return section;
    }

    void BuildPlacesSection()
    {
        _placesSection.Children.Add(new SectionHeader(Loc.T("Lugares"), null));
        _placesCard.Height = PlacesHeight;
        var card = new ShadowBox(_placesCard, 22, 0.10, 8, 4);
        var button = new Button { Style = Ui.PlainButton, Content = card, HorizontalAlignment = HorizontalAlignment.Stretch };
        CardEffects.Attach(button, 1.008);
        button.Click += (_, _) => OpenPlaces();
        _placesSection.Children.Add(button);
    }

    void OpenPlaces()
    {
        Navigate(new PlacesView());
    }

    /// <summary>
    /// Returns null when analysis is unavailable, a grid when explore entries exist, a teaser while
    /// photos remain unanalyzed, and null otherwise.
    /// </summary>
    FrameworkElement? ExploreSection(bool dark)
    {
        if (!AlbumIndex.AnalysisAvailable) return null;
        if (_data.Explore.Count > 0)
        {
            var section = new StackPanel { Spacing = 14 };
            section.Children.Add(new SectionHeader(Loc.T("Explora"), null));
            var grid = new AdaptiveGridPanel
            {
                MinItem = 104, MaxItem = 120, ColumnSpacing = 16, RowSpacing = 18, StretchItems = false, LeadingAligned = true,
            };
            foreach (var entry in _data.Explore)
            {
                var button = new Button
                {
                    Style = Ui.PlainButton,
                    Content = new ExploreBubble(entry, dark),
                };
                CardEffects.Attach(button, 1.05);
                var kind = entry.Kind;
                button.Click += (_, _) => Navigate(new AlbumDetailView(AlbumRoute.ForSmart(kind)));
                grid.Children.Add(button);
            }
            section.Children.Add(grid);
            // The progress footer appears only while some photos are still unanalyzed.
            if (_data.Analyzed < _data.PhotoCount)
            {
                var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                footer.Children.Add(AlbumIcons.Create(AlbumIcon.Chip, 14, Ui.Secondary));
                footer.Children.Add(Ui.Text(Loc.F("Analizadas %lld de %lld fotos en este PC", _data.Analyzed, _data.PhotoCount),
                    13, foreground: Ui.Secondary));
                section.Children.Add(footer);
            }
            return section;
        }
        if (_data.PhotoCount > 0 && _data.Analyzed < _data.PhotoCount)
            return new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    new SectionHeader(Loc.T("Explora"), null),
                    ExploreTeaser(dark),
                },
            };
        return null;
    }

    /// <summary>
    /// Card with three overlapping category bubbles, an explanation and a progress bar of analyzed
    /// photos.
    /// </summary>
    FrameworkElement ExploreTeaser(bool dark)
    {
        var grid = new Grid { ColumnSpacing = 16 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var bubbles = new Canvas { Width = 100, Height = 66 };
        var teasers = new[] { ContentCategory.Beach, ContentCategory.Pets, ContentCategory.Mountain };
        for (var index = 0; index < teasers.Length; index++)
        {
            var category = teasers[index];
            var bubble = CollectionTile.TintCircle(
                ContentCategories.Icon(category), AlbumsPalette.Resolve(ContentCategories.Tint(category), dark), 40, 16);
            bubble.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                StrokeThickness = 2,
                Stroke = new Microsoft.UI.Xaml.Media.SolidColorBrush(AlbumsPalette.WindowBackground(dark)),
            });
            // Left offsets are 6, 30 and 54 and tops 19, 3 and 19, so the middle bubble sits
            // higher and the last 40-wide bubble ends at 94 inside the 100-wide canvas.
            Canvas.SetLeft(bubble, 30 + index * 24 - 24);
            Canvas.SetTop(bubble, 13 + (index == 1 ? -10 : 6));
            bubbles.Children.Add(bubble);
        }
        grid.Children.Add(bubbles);

        var texts = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Ui.Text(Loc.T("Tus fotos, por lo que contienen"), 14, FontWeights.SemiBold));
        texts.Children.Add(Ui.Text(Loc.F(
            "Playas, montañas, mascotas… Se analizan en este PC, sin enviarlas a ningún sitio: %lld de %lld.",
            _data.Analyzed, _data.PhotoCount), 13, foreground: Ui.Secondary));
        texts.Children.Add(new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Value = _data.PhotoCount > 0 ? (double)_data.Analyzed / _data.PhotoCount : 0,
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(AlbumsPalette.AlsalixBlue),
        });
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);

        return new Border
        {
            Child = grid,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(20),
            Background = Ui.CardBrush,
            BorderBrush = Ui.CardStrokeBrush,
            BorderThickness = new Thickness(1),
        };
    }

    FrameworkElement? YearsSection()
    {
        var (columns, itemWidth) = AlbumGrid.Layout(_width, 150, 16);
        // Posters are drawn at most 200 wide while the grid slot keeps the full item width.
        var width = Math.Min(itemWidth, 200);
        var section = new StackPanel { Spacing = 14 };
        section.Children.Add(new SectionHeader(Loc.T("Años"), null));
        var grid = new FixedColumnsPanel { Columns = columns, ItemWidth = itemWidth, ColumnSpacing = 16, RowSpacing = 18 };
        foreach (var entry in _data.Years)
        {
            var card = new ShadowBox(new YearPoster(entry, width), 22, 0.12, 8, 4);
            var button = new Button { Style = Ui.PlainButton, Content = card };
            CardEffects.Attach(button, 1.02);
            var year = entry.Year;
            button.Click += (_, _) => Navigate(new AlbumDetailView(AlbumRoute.ForSmart(SmartAlbum.ForYear(year))));
            grid.Children.Add(button);
        }
        section.Children.Add(grid);
        return section;
    }

    FrameworkElement? TypesSection(bool dark)
    {
        var section = new StackPanel { Spacing = 14 };
        section.Children.Add(new SectionHeader(Loc.T("Tipos"), null));
        var grid = new AdaptiveGridPanel { MinItem = 260, ColumnSpacing = 12, RowSpacing = 12 };
        foreach (var entry in _data.Types)
        {
            var button = new Button
            {
                Style = Ui.PlainButton,
                Content = new AlbumTypeRow(entry, dark),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            var kind = entry.Kind;
            button.Click += (_, _) => Navigate(new AlbumDetailView(AlbumRoute.ForSmart(kind)));
            grid.Children.Add(button);
        }
        section.Children.Add(grid);
        return section;
    }

    /// <summary>
    /// Returns at once without a XamlRoot; the toast appears only when the sheet returns a result
    /// whose added count is above zero.
    /// </summary>
    internal async System.Threading.Tasks.Task CreateAlbumAsync(IReadOnlyList<string> paths)
    {
        if (XamlRoot is null) return;
        var result = await AlbumNameSheet.CreateAsync(XamlRoot, paths);
        if (result is { Item2: var added } && added > 0)
            ShowToast(Loc.F("%lld añadidas al álbum", added));
    }

    internal void ShowToast(string message)
    {
        _toast.Show(message);
    }

    /// <summary>
    /// Navigation entry points that let other code open a route, all albums or places from this
    /// screen.
    /// </summary>
    internal void OpenRoute(AlbumRoute route)
    {
        Navigate(new AlbumDetailView(route));
    }

    internal void OpenAllAlbums()
    {
        Navigate(new AllAlbumsView());
    }

    internal void OpenPlacesForTest()
    {
        OpenPlaces();
    }
}
