/*
 * Shows one album, either a manual one or a smart one, chosen by the route: a tall header painted
 * with the cover and the album text, the photo grid under it, a selection bar at the bottom and an
 * optional side panel of albums. On load the view subscribes to the photo library and the album
 * store, and both feed ScheduleRebuild. That method snapshots its inputs on the UI thread,
 * debounces, and resolves the items and the cover on a worker thread. Apply then pushes the result
 * into the grid, the subtitle and the empty state. Selection is a set of relative paths shared by
 * the grid callbacks, the keyboard handler, the menus and the toolbar actions, and each change to
 * it goes through SelectionChanged. Album edits (add, remove, rename, cover, delete) are written
 * to the shared store. The store's Revision notification then drives the rebuild, so the local
 * list is never patched in place.
 */
using System.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Albums;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Photos;
using CaldeTo.Core.WebDav;
using CaldeTo.Shell;
using CaldeTo.Views.Common;
using CaldeTo.Views.Gallery;
using CaldeTo.Views.Viewer;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;

namespace CaldeTo.Views.Albums;

/// <summary>
/// Detalle de un álbum manual o smart. Cabecera inmersiva con la foto de portada y
/// los metadatos del álbum o la memoria; debajo, el grid de fotos (selección con
/// ctrl/shift, teclado, visor, arrastre nativo). En un álbum manual se pueden añadir fotos
/// (también soltándolas encima), quitarlas, renombrar, volver a la portada automática y eliminar
/// el álbum; en todos, favorito, descargar, nuevo álbum con la selección y eliminar del servidor.
/// Un panel lateral lista tus álbumes por si quieres soltar ahí la selección directamente.
/// El título de la pestaña queda con el nombre del álbum.
/// </summary>
internal sealed class AlbumDetailView : AlbumsScreen
{
    /// <summary>
    /// Also sets when the bar title appears: UpdateBarTitle shows it once the vertical offset
    /// passes HeaderHeight - 90, which is 270.
    /// </summary>
    private const double HeaderHeight = 360;
    /// <summary>
    /// The grid receives these values, and Columns reuses them so that Up and Down move by the same
    /// column count the grid lays out.
    /// </summary>
    private const double CellMin = 150, Spacing = 3;

    private readonly AlbumRoute _route;
    /// <summary>
    /// Shared store instances: OnLoaded subscribes to their change notifications and OnUnloaded
    /// removes those subscriptions.
    /// </summary>
    private readonly AlbumStore _store = AlbumStore.Shared;
    private readonly PhotoLibraryStore _library = PhotoLibraryStore.Shared;

    private readonly ScrollViewer _scroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    private readonly Grid _header = new() { Height = HeaderHeight };
    private readonly Grid _coverHost = new();
    private readonly TextBlock _kickerText, _titleText, _subtitleText;
    private readonly PhotoRepeater _grid = new(CellMin, Spacing);
    private readonly Border _gridHost = new() { Padding = new Thickness(0, Spacing, 0, 24) };
    /// <summary>
    /// Starts collapsed, and Apply only shows it after the first rebuild has finished, so an album
    /// that is still loading never shows the empty message.
    /// </summary>
    private readonly StackPanel _empty = new() { Spacing = 14, Padding = new Thickness(0, 60, 0, 60), HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Only assigned when the route is a manual album; for smart routes it stays null and the
    /// header has no add button.
    /// </summary>
    private readonly Button _addPhotosCapsule;

    private readonly Grid _selectionBar = new();
    private readonly TextBlock _selectionCount = Ui.Text("", 14, FontWeights.SemiBold);
    private readonly Button _heartButton = new();

    private readonly AlbumsDropPanel _panel;
    /// <summary>
    /// Highlight shown while a drag can be dropped. It is not hit-testable, so it never steals the
    /// drag events from the grid it covers.
    /// </summary>
    private readonly Border _dropBorder = new()
    {
        BorderThickness = new Thickness(4),
        CornerRadius = new CornerRadius(10),
        Margin = new Thickness(4),
        IsHitTestVisible = false,
        Visibility = Visibility.Collapsed,
    };
    /// <summary>
    /// Overlay shown only while a server deletion is running; it spans both rows of the main grid.
    /// </summary>
    private readonly Border _working = new();
    private readonly AlbumToast _toast = new() { BottomInset = 16 };
    private readonly AlbumDragPreview _dragPreview = new();
    /// <summary>
    /// Width is 0 while the panel is hidden; ApplyPanel switches it between 0 and _panelWidth.
    /// </summary>
    private readonly ColumnDefinition _panelColumn = new() { Width = new GridLength(0) };
    private readonly Grid _panelHost = new() { Visibility = Visibility.Collapsed };

    /// <summary>
    /// Replaced as a whole by each rebuild, in resolver order. Shift ranges, Move and the viewer
    /// all index into this list.
    /// </summary>
    private List<DavItem> _items = [];
    /// <summary>
    /// Holds relative paths with ordinal comparison, so a selection survives rebuilds. After each
    /// rebuild RebuildAsync intersects it with the new items, dropping paths that left the album.
    /// </summary>
    private readonly HashSet<string> _selection = new(StringComparer.Ordinal);
    /// <summary>
    /// Token source of the latest scheduled rebuild. Each new schedule cancels the previous one, so
    /// only the most recent result reaches Apply.
    /// </summary>
    private CancellationTokenSource? _rebuild;
    /// <summary>
    /// Path of the last plain or ctrl click, opened item or keyboard move. It is the start of shift
    /// ranges and the origin for arrow keys. If its item disappears, IndexOf returns null and those
    /// paths fall back.
    /// </summary>
    private string? _anchor;
    /// <summary>
    /// Cover currently painted; RebuildAsync compares by RelPath so an unchanged cover is not
    /// repainted.
    /// </summary>
    private DavItem? _cover;
    /// <summary>
    /// Updated by the resize callback of the panel chrome and reapplied through ApplyPanel.
    /// </summary>
    private double _panelWidth = 270;
    private bool _panelVisible;
    /// <summary>
    /// False until the first rebuild completes. It gates the subtitle, the empty state and whether
    /// a cover change fades in.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Copy of the store favorites, compared on each Revision. Revision also fires for membership
    /// and cover changes, and this copy is what tells a favorites change apart.
    /// </summary>
    private HashSet<string> _favoritesSnapshot = [];

    public AlbumDetailView(AlbumRoute route)
    {
        _route = route;
        ExtendsUnderHeader = true;
        TitleVisible = false; // título en la cabecera inmersiva; aparece al hacer scroll
        IsTabStop = true;
        UseSystemFocusVisuals = false;
        // For a manual album Title reads the store here; renames later refresh it in
        // OnStoreChanged.
        ScreenTitle = Title;

        // Cabecera inmersiva (el fondo se pinta con la foto de portada; degradado para el texto).
        _header.Children.Add(_coverHost);
        // Gradient over the cover: black at 45% at the top, transparent between 30% and 45% of the
        // height, and black at 72% at the bottom, behind the text. It ignores hit tests so taps
        // still reach the header.
        _header.Children.Add(new Border
        {
            IsHitTestVisible = false,
            Background = AlbumsPalette.Vertical((0.0, AlbumsPalette.Black(0.45)), (0.3, Colors.Transparent),
                (0.45, Colors.Transparent), (1.0, AlbumsPalette.Black(0.72))),
        });

        // Two columns: the text takes the remaining width and the add button sits in an auto-sized
        // column on the right, both aligned to the bottom.
        var meta = new Grid { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(32, 0, 32, 26), ColumnSpacing = 20 };
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        meta.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var metaText = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Bottom };
        var white = new SolidColorBrush(Colors.White);
        _kickerText = Ui.Text("", 13, FontWeights.ExtraBlack, AlbumsPalette.Solid(Colors.White, 0.85));
        _kickerText.CharacterSpacing = 108;
        _titleText = Ui.Text(Title, 44, FontWeights.Bold, white);
        _titleText.FontFamily = Ui.Rounded;
        _subtitleText = Ui.Text("", 17, FontWeights.Medium, AlbumsPalette.Solid(Colors.White, 0.9));
        // Kicker is null for Year albums, and then the kicker line is not added at all.
        if (Kicker is { } kicker)
        {
            _kickerText.Text = kicker.ToUpper(Loc.Culture);
            metaText.Children.Add(TextShadow.Wrap(_kickerText));
        }
        metaText.Children.Add(TextShadow.Wrap(_titleText));
        metaText.Children.Add(TextShadow.Wrap(_subtitleText));
        // Hidden until Apply runs after the first load, so no subtitle is shown for the empty list
        // that exists before the rebuild.
        _subtitleText.Visibility = Visibility.Collapsed;
        meta.Children.Add(metaText);
        // Only manual albums get the add button in the header.
        if (route.User is not null)
        {
            _addPhotosCapsule = new Button
            {
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        Ui.Glyph("\uE710", 13, white, FontWeights.SemiBold),
                        Ui.Text(Loc.T("Añadir fotos"), 14, FontWeights.SemiBold, white),
                    },
                },
                Padding = new Thickness(14, 8, 14, 8),
                CornerRadius = Corners.Of(8),
                BorderThickness = new Thickness(0),
                Background = MemoriesHero.DarkGlass(),
                RequestedTheme = ElementTheme.Dark, // el interruptor de tema de la app cambia solo la cromía de la ventana, no la pintura de la cabecera
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            // Fire and forget; PickPhotosAsync returns on its own if the album no longer exists or
            // there is no XamlRoot.
            _addPhotosCapsule.Click += (_, _) => _ = PickPhotosAsync();
            Grid.SetColumn(_addPhotosCapsule, 1);
            meta.Children.Add(_addPhotosCapsule);
        }
        _header.Children.Add(meta);
        // A tap on the header clears the selection, like a tap on the empty area below the grid.
        _header.Tapped += (_, _) => ClearSelection();

        // The grid asks per item whether it is selected by reading the shared set, so
        // SelectionChanged must call RefreshSelection after every change to the set.
        _grid.IsSelected = item => _selection.Contains(item.RelPath);
        _grid.Clicked = Click;
        _grid.DoubleClicked = Open;
        // The target is computed when the menu opens through MenuItems: the whole selection if the
        // item is in it, otherwise only the item.
        _grid.FillMenu = (item, menu) => AlbumPhotoMenu.Fill(menu, MenuItems(item), _route.User,
            onPreview: Open, onNewAlbum: paths => _ = CreateAlbumAsync(paths),
            onDelete: items => _ = DeleteRemoteAsync(items), onToast: ShowToast);
        _grid.DragPaths = DragPaths;
        _grid.Preview = _dragPreview;
        _gridHost.Child = _grid.View;

        var content = new Grid();
        content.Children.Add(_gridHost);
        BuildEmpty();
        content.Children.Add(_empty);
        content.Background = new SolidColorBrush(Colors.Transparent); // hueco alrededor de las celdas -> clic vacío
        content.Tapped += (_, _) => ClearSelection();

        var stack = new StackPanel();
        stack.Children.Add(_header);
        stack.Children.Add(content);
        _scroll.Content = stack;
        // Runs on every scroll change; UpdateBarTitle only does work when the threshold is
        // crossed.
        _scroll.ViewChanged += (_, _) => UpdateBarTitle();
        BuildSelectionBar();

        // Row 0 holds the scroller and row 1 the selection bar. The drop border, the working
        // overlay, the toast and the drag preview are layered on top, and only the overlay spans
        // both rows.
        var main = new Grid();
        main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        main.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        main.Children.Add(_scroll);
        Grid.SetRow(_selectionBar, 1);
        main.Children.Add(_selectionBar);
        main.Children.Add(_dropBorder);
        _dropBorder.BorderBrush = Ui.AccentBrush;
        BuildWorking();
        main.Children.Add(_working);
        Grid.SetRowSpan(_working, 2);
        main.Children.Add(_toast);
        main.Children.Add(_dragPreview); // miniatura del arrastre: Canvas rápido a la derecha del cursor

        // Panel callbacks: make a new album from dropped paths, show a toast, and open another
        // manual album by navigating to a fresh detail view.
        _panel = new AlbumsDropPanel(route.User, paths => _ = CreateAlbumAsync(paths), ShowToast,
            id => Navigate(new AlbumDetailView(AlbumRoute.ForUser(id))));
        // The chrome reads the width through the getter; its setter stores the new width and
        // reapplies the column.
        _panelHost.Children.Add(PanelChrome.Wrap(_panel, () => _panelWidth, w => { _panelWidth = w; ApplyPanel(); }, 220, 360, 52));

        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(_panelColumn);
        layout.Children.Add(main);
        Grid.SetColumn(_panelHost, 1);
        layout.Children.Add(_panelHost);
        Content = layout;

        BuildToolbar();
        // The drop handlers go on the main grid, not the scroller, so the grid, the empty state
        // and the header all accept drops; SetupDrop does nothing for smart albums.
        SetupDrop(main);
        KeyDown += OnKeyDown;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        ActualThemeChanged += (_, _) => PaintCover(animated: false); // los fondos derivados de la imagen siguen al tema
    }

    /// <summary>
    /// Null for smart routes and also once the manual album has been removed from the store.
    /// </summary>
    private UserAlbum? UserAlbum => _route.User is { } id ? _store.Album(id) : null;

    /// <summary>
    /// Smart albums use their own title, manual albums the stored name, and the result is empty if
    /// the album is gone.
    /// </summary>
    private string Title =>
        _route.Smart is { } smart ? smart.Title : UserAlbum?.Name ?? "";

    /// <summary>
    /// Manual albums always get the generic album label. Memory albums use the memory's own kicker,
    /// Year albums get none, the media-type kinds share one label, and any other kind falls to the
    /// collections label.
    /// </summary>
    private string? Kicker => _route.Smart is not { } smart ? Loc.T("Álbum")
        : smart.Kind switch
        {
            SmartKind.Memory => smart.Memory!.Kicker,
            SmartKind.Content => Loc.T("Explora"),
            SmartKind.Year => null,
            SmartKind.Videos or SmartKind.Screenshots or SmartKind.Documents or SmartKind.Panoramas => Loc.T("Tipos"),
            _ => Loc.T("Colecciones"),
        };

    /// <summary>
    /// Used only for the placeholder cover. Manual albums use a fixed blue, while smart tints
    /// resolve against the current theme, which is why a theme change repaints the cover.
    /// </summary>
    private Color TintColor => _route.Smart is not { } smart
        ? AlbumsPalette.AlsalixBlue
        : AlbumsPalette.Resolve(smart.Tint, ActualTheme == ElementTheme.Dark);

    /// <summary>
    /// Example: 12 items with 3 videos gives "9 photos · 3 videos · date range". Only items with a
    /// Modified value count towards the range, the range is omitted when none have one, and
    /// Highlights albums never show it.
    /// </summary>
    private string Subtitle
    {
        get
        {
            if (_items.Count == 0) return Loc.T("Álbum vacío");
            var videos = _items.Count(i => i.IsVideo);
            var parts = new List<string>();
            if (_items.Count - videos > 0) parts.Add(AlbumText.Photos(_items.Count - videos));
            if (videos > 0) parts.Add(AlbumText.Videos(videos));
            if (_route.Smart is not { Kind: SmartKind.Highlights })
            {
                var dates = _items.Where(i => i.Modified is not null).Select(i => i.AlbumDate()).ToList();
                if (dates.Count > 0) parts.Add(AlbumFormat.Range(dates.Min(), dates.Max()));
            }
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Follows the order of _items, not the order in which paths were selected.
    /// </summary>
    private List<DavItem> SelectedItems => _items.Where(i => _selection.Contains(i.RelPath)).ToList();

    // ---- ciclo de vida / recomputo (asíncrono fuera del hilo UI) -----------------------------

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _library.PropertyChanged += OnLibraryChanged;  // el refresco del motor recomputa el álbum abierto
        _store.PropertyChanged += OnStoreChanged;      // membresía/favoritos/portadas
        // Taken at load so that the first Revision comparison does not report favorites that were
        // already set.
        _favoritesSnapshot = [.. _store.Favorites];
        PaintCover(animated: false);
        // The first rebuild skips the 400 ms debounce.
        ScheduleRebuild(immediate: true);
        Focus(FocusState.Programmatic); // teclado/drops nativos
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _library.PropertyChanged -= OnLibraryChanged;
        _store.PropertyChanged -= OnStoreChanged;
        // Cancelling makes a rebuild that is still pending or running return before it touches the
        // view.
        _rebuild?.Cancel();
    }

    protected override internal void OnShown() // pestaña activa -> foco (la vista anterior pudo quitárselo al ocultarse)
    {
        // Only once the view is in the tree; focusing earlier would have no element to focus.
        if (IsLoaded) Focus(FocusState.Programmatic);
    }

    private void OnLibraryChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to Items trigger a rebuild; other library properties are ignored.
        if (e.PropertyName == nameof(PhotoLibraryStore.Items)) ScheduleRebuild(immediate: false);
    }

    private void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every relevant store change arrives through Revision; other property names are ignored.
        if (e.PropertyName != nameof(AlbumStore.Revision)) return;
        if (_route.User is { } id)
        {
            if (_store.Album(id) is null) { GoBack(); return; } // álbum eliminado desde aquí o desde el panel
            // Reflects a rename in both the tab title and the header.
            ScreenTitle = Title;
            _titleText.Text = Title;
            ChromeChanged();
            // Membership or the explicit cover may have changed, so the list and cover are
            // resolved again.
            ScheduleRebuild(immediate: false);
        }
        // Favorites are compared as sets. When they differ, the grid hearts and the bar's heart
        // button are refreshed. A Favorites smart album also rebuilds, because its content is the
        // favorites.
        if (!_favoritesSnapshot.SetEquals(_store.Favorites))
        {
            _favoritesSnapshot = [.. _store.Favorites];
            _grid.RefreshFavorites();
            UpdateSelectionBar();
            if (_route.Smart?.Kind == SmartKind.Favorites) ScheduleRebuild(immediate: false);
        }
        // The side panel is refreshed on every revision, whether it is visible or not.
        _panel.Refresh();
    }

    /// <summary>
    /// Recompone el listado detrás de un debounce (400 ms). Reacciona al motor
    /// (<see cref="PhotoLibraryStore.Items"/>) y al store (<see cref="AlbumStore.Revision"/>), así que
    /// reacciona también a las operaciones locales (arrastre, añadir fotos, eliminar del servidor).
    /// </summary>
    private void ScheduleRebuild(bool immediate)
    {
        // Cancels any pending rebuild so that a burst of notifications yields one rebuild.
        _rebuild?.Cancel();
        var cts = new CancellationTokenSource();
        _rebuild = cts;
        // All inputs are captured here on the UI thread: the library list, a copy of the
        // favorites, a copy of the members and the cover path. The worker thread below only sees
        // these snapshots.
        var all = _library.Items;
        var favorites = new HashSet<string>(_store.Favorites, StringComparer.Ordinal);
        var members = UserAlbum?.Members.ToList();
        var coverPath = UserAlbum?.CoverPath;
        _ = RebuildAsync(all, favorites, members, coverPath, immediate, cts.Token);
    }

    private async Task RebuildAsync(IReadOnlyList<DavItem> all, HashSet<string> favorites,
        List<string>? members, string? coverPath, bool immediate, CancellationToken ct)
    {
        try
        {
            // Debounce: a cancel during the delay throws OperationCanceledException, which is
            // caught and ignored below.
            if (!immediate) await Task.Delay(400, ct);
            var index = await AlbumIndex.LoadAsync().ConfigureAwait(true); // continuación en el contexto de la UI
            // A newer schedule may have cancelled this one while the index was loading.
            if (ct.IsCancellationRequested) return;
            // Copied into a local so the worker lambda captures the route value, not the view.
            var route = _route;
            var (items, cover) = await Task.Run(() =>
            {
                var now = DateTimeOffset.Now;
                if (route.Smart is not { } kind)
                {
                    // Lookup by path; TryAdd keeps the first item when the library lists the same
                    // path twice.
                    var byPath = new Dictionary<string, DavItem>(StringComparer.Ordinal);
                    foreach (var it in all) byPath.TryAdd(it.RelPath, it);
                    // A null member list counts as empty; members missing from the library resolve
                    // to null and OfType drops them.
                    var resolved = (members ?? []).Select(p => byPath.GetValueOrDefault(p)).OfType<DavItem>();
                    var ordered = AlbumResolver.SortedByDate(resolved);
                    // The explicit cover is used only while its path is still in the library;
                    // otherwise the resolver picks one from the ordered items.
                    var userCover = coverPath is not null && byPath.TryGetValue(coverPath, out var found)
                        ? found : AlbumResolver.Cover(ordered, index);
                    return (ordered, userCover);
                }
                var list = AlbumResolver.Items(kind, all, favorites, index, now);
                // Highlights take their first item, and a Memory takes its declared cover if that
                // path is in the list. Other kinds ask the resolver. Any miss falls back to the
                // first item, and an empty list leaves the cover null, which paints the
                // placeholder.
                var smartCover = kind.Kind == SmartKind.Highlights ? list.FirstOrDefault()
                    : kind.Kind == SmartKind.Memory
                        ? list.FirstOrDefault(i => i.RelPath == kind.Memory!.CoverPath)
                        : AlbumResolver.Cover(list, index);
                return (list, smartCover ?? list.FirstOrDefault());
            }, ct);
            // Results from a cancelled run are discarded so an older list never overwrites a newer
            // one.
            if (ct.IsCancellationRequested) return;
            _items = items;
            var keep = _items.Select(i => i.RelPath).ToHashSet(StringComparer.Ordinal);
            // Drops selected paths that are no longer in the album, e.g. after removing or
            // deleting them.
            _selection.IntersectWith(keep);
            // Compared by path with null propagation, so two nulls count as equal and trigger no
            // repaint.
            if (_cover?.RelPath != cover?.RelPath)
            {
                _cover = cover;
                PaintCover(animated: _loaded); // el primer pintado es instantáneo; los cambios, en fundido
            }
            _loaded = true;
            // Apply runs even when the cover did not change.
            Apply();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Log.Write("Albums", $"detalle: {ex}"); // un fallo al recomponer no debe romper el detalle
        }
    }

    private void Apply()
    {
        // Subtitle text is computed from the new items, but it only becomes visible once _loaded
        // is true.
        _subtitleText.Text = Subtitle;
        _subtitleText.Visibility = _loaded ? Visibility.Visible : Visibility.Collapsed;
        _grid.SetItems(_items);
        // The grid is hidden when there are no items. The empty state also needs _loaded, so
        // neither shows during the first load.
        _gridHost.Visibility = _items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _empty.Visibility = _items.Count == 0 && _loaded ? Visibility.Visible : Visibility.Collapsed;
        UpdateSelectionBar();
    }

    /// <summary>
    /// Pinta la portada: con cambio de portada, la nueva se <b>funde</b> encima de la anterior.
    /// La portada anterior se retira al final de la animación, con margen de seguridad.
    /// </summary>
    private void PaintCover(bool animated = false)
    {
        // The new content is built first and stacked on top of whatever is already in the host.
        UIElement content;
        if (_cover is { } cover)
        {
            content = new AlbumCoverImage(cover.RelPath, cover.IsVideo, 1600);
        }
        else // álbum vacío o portada sin foto (álbum manual): gradiente del tono + icono en marca de agua
        {
            var tint = TintColor;
            // Placeholder: a diagonal gradient of the tint from 70% to 30% alpha, with a watermark
            // icon.
            var grad = new Grid { Background = AlbumsPalette.Diagonal(AlbumsPalette.WithAlpha(tint, 0.7), AlbumsPalette.WithAlpha(tint, 0.3)) };
            // Smart albums use their own icon; manual albums use a fixed glyph.
            FrameworkElement glyph = _route.Smart is { } smart
                ? AlbumIcons.Create(smart.Icon, 80, AlbumsPalette.Solid(Colors.White, 0.35))
                : Ui.Glyph("\uE8B9", 80, AlbumsPalette.Solid(Colors.White, 0.35), FontWeights.SemiBold);
            grad.Children.Add(StackedAlbumCard.Center(glyph));
            content = grad;
        }
        // Read before adding the new content; it is null on the very first paint, which then never
        // fades.
        var outgoing = _coverHost.Children.LastOrDefault();
        _coverHost.Children.Add(content); // la nueva, por encima
        // Fades only when the caller asks for it, there is a previous cover to fade over, and
        // animations are on.
        if (animated && outgoing is not null && Ui.AnimationsEnabled)
        {
            content.Opacity = 0;
            // The fade is queued on the dispatcher rather than started inline, with the new
            // content already added at opacity 0.
            DispatcherQueue.TryEnqueue(() => Ui.FadeTo(content, 1, 0.25));
            // After 0.3 s, which is longer than the 0.25 s fade, every child except the newest is
            // removed, so rapid repaints collapse to the last cover.
            UiDelay.After(DispatcherQueue, 0.3, () =>
            {
                while (_coverHost.Children.Count > 1) _coverHost.Children.RemoveAt(0);
            });
        }
        else
        {
            while (_coverHost.Children.Count > 1) _coverHost.Children.RemoveAt(0); // sin animación: fuera las anteriores
        }
    }

    // ---- barra del tab con título -------------------------------------------------------------

    private void UpdateBarTitle()
    {
        // With a header of 360 the title shows once the offset exceeds 270.
        var show = _scroll.VerticalOffset > HeaderHeight - 90;
        // Returns early so ChromeChanged only runs when visibility actually flips, not on every
        // scroll tick.
        if (show == TitleVisible) return;
        TitleVisible = show;
        // The header backdrop is switched together with the bar title.
        HeaderBackdrop = show;
        ChromeChanged();
    }

    // ---- estado vacío ------------------------------------------------------------------------

    private void BuildEmpty()
    {
        // The title is shown for every album; the hint and the add button are only added for
        // manual albums.
        var title = Ui.Text(Loc.T("Álbum vacío"), 17, FontWeights.SemiBold, Ui.Secondary);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.Children.Add(title);
        if (_route.User is null) return;
        var hint = Ui.Text(Loc.T("Arrastra fotos aquí o añádelas desde tu galería"), 13, null, Ui.Secondary);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.Children.Add(hint);
        var add = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        add.Children.Add(Ui.Glyph("\uE710", 14));
        add.Children.Add(new TextBlock { Text = Loc.T("Añadir fotos"), FontSize = 15 });
        var button = new Button { Content = add, Style = (Style)Application.Current.Resources["AccentButtonStyle"], Padding = new Thickness(18, 9, 18, 9), HorizontalAlignment = HorizontalAlignment.Center };
        button.Click += (_, _) => _ = PickPhotosAsync();
        _empty.Children.Add(button);
    }

    // ---- selección + visor (Views/ListSelection.qml) -----------------------------------------

    private void Click(DavItem item)
    {
        Focus(FocusState.Pointer); // el teclado sigue llegando a la vista tras un clic en una celda
        var path = item.RelPath;
        // Ctrl toggles one item and moves the anchor to it, keeping the rest of the selection.
        if (PhotoRepeater.CtrlDown)
        {
            // Remove returns false when the path was not selected, and then it is added instead.
            if (!_selection.Remove(path)) _selection.Add(path);
            _anchor = path;
        }
        else if (PhotoRepeater.ShiftDown && _anchor is not null &&
                 IndexOf(_anchor) is { } a && IndexOf(path) is { } b)
        {
            // Shift adds the inclusive range between the anchor and the clicked item to the
            // existing selection and keeps the anchor, e.g. anchor at 2 and a click on 5 adds
            // items 2 to 5. With no anchor, or one no longer listed, it falls through to a plain
            // click.
            for (var i = Math.Min(a, b); i <= Math.Max(a, b); i++) _selection.Add(_items[i].RelPath);
        }
        else
        {
            // A plain click replaces the selection with this item and makes it the anchor.
            _selection.Clear();
            _selection.Add(path);
            _anchor = path;
        }
        SelectionChanged();
    }

    private int? IndexOf(string path)
    {
        // Linear search over the current list; null when the path is not listed.
        var i = _items.FindIndex(x => x.RelPath == path);
        return i < 0 ? null : i;
    }

    /// <summary>
    /// Opening reduces the selection to this item, so the bar and later actions match what the
    /// viewer shows.
    /// </summary>
    private void Open(DavItem item)
    {
        _selection.Clear();
        _selection.Add(item.RelPath);
        _anchor = item.RelPath;
        SelectionChanged();
        var index = _items.IndexOf(item);
        // The viewer receives the whole list and the item's position; nothing opens if the item is
        // no longer in the current list.
        if (index >= 0) MediaViewer.Open(_items, index);
    }

    internal void SelectFirst(int n) // pruebas de interfaz (selección múltiple determinista)
    {
        _selection.Clear();
        foreach (var i in _items.Take(n)) _selection.Add(i.RelPath);
        _anchor = _items.FirstOrDefault()?.RelPath;
        SelectionChanged();
    }

    internal void OpenFirstInViewer() { if (_items.Count > 0) Open(_items[0]); } // pruebas de interfaz

    internal void OpenPickerForTest() => _ = PickPhotosAsync(); // pruebas de interfaz: el selector modal sí es visible aquí

    internal void ShowPanel() { _panelVisible = true; ApplyPanel(); }

    /// <summary>
    /// Adds every item without clearing first and leaves the anchor where it was.
    /// </summary>
    private void SelectAll()
    {
        foreach (var i in _items) _selection.Add(i.RelPath);
        SelectionChanged();
    }

    private void ClearSelection()
    {
        // Skips the grid and bar refresh when nothing was selected.
        if (_selection.Count == 0) return;
        _selection.Clear();
        SelectionChanged();
    }

    private void SelectionChanged()
    {
        _grid.RefreshSelection();
        UpdateSelectionBar();
    }

    /// <summary>
    /// Counts how many cells of CellMin plus Spacing fit, e.g. a width of 800 gives floor(803 /
    /// 153) = 5. It never returns less than 1, even before layout when the width is 0.
    /// </summary>
    private int Columns =>
        Math.Max(1, (int)Math.Floor((_grid.View.ActualWidth + Spacing) / (CellMin + Spacing)));

    private void Move(int delta)
    {
        // With no items there is nothing to move to and the key is still marked handled.
        if (_items.Count == 0) return;
        var current = _anchor is null ? null : IndexOf(_anchor);
        // Without a usable anchor the move goes to the first item; otherwise the target is
        // clamped, e.g. 10 items, anchor 8, delta +5 gives 9.
        var index = current is { } c ? Math.Clamp(c + delta, 0, _items.Count - 1) : 0;
        var path = _items[index].RelPath;
        // Shift adds only the target item rather than filling the range from the anchor.
        if (!PhotoRepeater.ShiftDown) _selection.Clear();
        _selection.Add(path);
        _anchor = path;
        SelectionChanged();
        ((_grid.View.TryGetElement(index) as FrameworkElement) ?? _grid.View.GetOrCreateElement(index)).StartBringIntoView();
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.OriginalSource is TextBox or AutoSuggestBox) return; // los cuadros de texto conservan su edición
        var ctrl = PhotoRepeater.CtrlDown;
        var shift = PhotoRepeater.ShiftDown;
        switch (e.Key)
        {
            // Ctrl+A selects every item.
            case VirtualKey.A when ctrl:
                SelectAll();
                break;
            // Escape is handled only when something is selected; otherwise it falls to default and
            // stays unhandled.
            case VirtualKey.Escape when _selection.Count > 0:
                ClearSelection();
                break;
            // Space opens the viewer at the first selected item in list order.
            case VirtualKey.Space when _selection.Count > 0:
                if (_items.FirstOrDefault(i => _selection.Contains(i.RelPath)) is { } first)
                    MediaViewer.Open(_items, _items.IndexOf(first));
                break;
            case VirtualKey.Left: Move(-1); break;
            case VirtualKey.Right: Move(1); break;
            // Up and down move by one grid row, using the column count derived from the current
            // width.
            case VirtualKey.Up: Move(-Columns); break;
            case VirtualKey.Down: Move(Columns); break;
            // This case must stay before the next one. Delete or Back with Ctrl or Shift deletes
            // the selection from the server after confirmation. Without a modifier, only a manual
            // album handles the key, removing the photos from the album, and a smart album leaves
            // it unhandled.
            case VirtualKey.Delete or VirtualKey.Back when _selection.Count > 0 && (ctrl || shift):
                _ = DeleteRemoteAsync(SelectedItems);
                break;
            case VirtualKey.Delete or VirtualKey.Back when _selection.Count > 0 && _route.User is not null:
                RemoveSelectionFromAlbum();
                break;
            default:
                // Unmatched keys return without setting Handled, so they keep routing.
                return;
        }
        e.Handled = true;
    }

    // ---- álbum manual: quitar, añadir desde capturas, eliminar del servidor -------------------

    /// <summary>"Quitar del álbum": solo el enlace; el archivo queda en la nube.</summary>
    private void RemoveSelectionFromAlbum()
    {
        // Only a manual album with a non-empty selection can remove photos.
        if (_route.User is not { } album || _selection.Count == 0) return;
        // The count is captured before the selection is cleared, for the toast.
        var removed = _selection.Count;
        // The store change raises Revision, and the resulting rebuild drops the removed items from
        // the grid.
        _store.Remove(_selection.ToList(), album);
        _selection.Clear();
        SelectionChanged();
        ShowToast(Loc.F("%lld quitadas del álbum", removed));
    }

    /// <summary>Payload de arrastre: la selección si el elemento pertenece a ella; si no, solo el elemento.</summary>
    private IReadOnlyList<string> DragPaths(DavItem item) =>
        _selection.Contains(item.RelPath) ? [.. _items.Where(i => _selection.Contains(i.RelPath)).Select(i => i.RelPath)] : [item.RelPath];

    /// <summary>Objetivo del menú: la selección si el elemento pertenece a ella; si no, solo el elemento.</summary>
    private IReadOnlyList<DavItem> MenuItems(DavItem item) =>
        _selection.Contains(item.RelPath) ? SelectedItems : [item];

    // ---- toolbar / barra de selección ---------------------------------------------------------

    private void BuildToolbar()
    {
        // The toolbar add button exists only for manual albums.
        if (_route.User is not null)
            Toolbar.Children.Add(Ui.ToolbarIconButton("\uE710", Loc.T("Añadir fotos"), () => _ = PickPhotosAsync()));
        // Toggles the side panel; ApplyPanel resizes its column and refreshes it when shown.
        Toolbar.Children.Add(Ui.ToolbarIconButton(AlbumIcons.Create(AlbumIcon.AlbumAdd, 17, Ui.Primary),
            Loc.T("Arrastra fotos a un álbum para añadirlas"), () => { _panelVisible = !_panelVisible; ApplyPanel(); }));
        var more = new MenuFlyout();
        // The menu is rebuilt on each opening, so it reflects the current items, selection and
        // album state.
        more.Opening += (_, _) => FillMoreMenu(more);
        Toolbar.Children.Add(Ui.IconMenuButton(AlbumIcons.Create(AlbumIcon.MoreCircle, 18, Ui.Primary), Loc.T("Más"), more));
    }

    /// <summary>Menú "Más" de la cabecera: Seleccionar todo / nuevo álbum con estas fotos / álbum manual: renombrar, portada, eliminar.</summary>
    private void FillMoreMenu(MenuFlyout menu)
    {
        menu.Items.Clear();
        if (_items.Count > 0)
        {
            menu.Items.Add(Ui.MenuItem(Loc.T("Seleccionar todo"), onClick: SelectAll));
            // Uses the selection when there is one, otherwise every item in the album.
            menu.Items.Add(Ui.MenuItem(Loc.T("Nuevo álbum con estas fotos…"),
                onClick: () => _ = CreateAlbumAsync([.. (_selection.Count == 0 ? _items : SelectedItems).Select(i => i.RelPath)])));
        }
        if (UserAlbum is { } album)
        {
            // The separator is only added when the items above it exist.
            if (menu.Items.Count > 0) menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Ui.MenuItem(Loc.T("Renombrar…"), onClick: () =>
            {
                // The rename goes through the name sheet; the store's revision then updates the
                // titles through OnStoreChanged.
                if (XamlRoot is not null) _ = AlbumNameSheet.RenameAsync(XamlRoot, album);
            }));
            // Only offered when an explicit cover is set; passing null returns to the automatic
            // cover.
            if (album.CoverPath is not null)
                menu.Items.Add(Ui.MenuItem(Loc.T("Portada automática"), onClick: () => _store.SetCover(album.Id, null)));
            menu.Items.Add(Ui.MenuItem(Loc.T("Eliminar álbum"), destructive: true, onClick: async () =>
            {
                if (XamlRoot is null) return;
                if (await AlbumActions.ConfirmDeleteAlbumAsync(XamlRoot, Title))
                {
                    // The view navigates back first and then deletes the album. OnStoreChanged
                    // also navigates back whenever the album disappears from the store.
                    GoBack();
                    _store.DeleteAlbum(album.Id);
                }
            }));
        }
    }

    private void BuildSelectionBar()
    {
        // Theme resources, so the bar follows the app theme.
        _selectionBar.Background = AlbumsPalette.Resource("LayerOnMicaBaseAltFillColorDefaultBrush");
        _selectionBar.BorderBrush = AlbumsPalette.Resource("DividerStrokeColorDefaultBrush");
        _selectionBar.BorderThickness = new Thickness(0, 1, 0, 0);
        _selectionBar.Padding = new Thickness(20, 10, 20, 10);
        _selectionBar.Visibility = Visibility.Collapsed;
        _selectionBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _selectionBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _selectionCount.VerticalAlignment = VerticalAlignment.Center;
        _selectionBar.Children.Add(_selectionCount);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        _heartButton.Style = Ui.ToolbarButton;
        // Toggles favorites for the whole selection; the store revision then refreshes the hearts
        // through the favorites snapshot.
        _heartButton.Click += (_, _) => _store.ToggleFavorites([.. _selection]);
        row.Children.Add(_heartButton);
        var more = new MenuFlyout();
        // Rebuilt on each opening from the current SelectedItems, without a preview action.
        more.Opening += (_, _) =>
        {
            more.Items.Clear();
            AlbumPhotoMenu.Fill(more.Items, SelectedItems, _route.User, onNewAlbum: paths => _ = CreateAlbumAsync(paths),
                onDelete: items => _ = DeleteRemoteAsync(items), onToast: ShowToast);
        };
        row.Children.Add(Ui.IconMenuButton(AlbumIcons.Create(AlbumIcon.MoreCircle, 19, Ui.Primary), Loc.T("Más"), more));
        // Removing from the album is offered only for manual albums.
        if (_route.User is not null)
            row.Children.Add(Ui.ToolbarIconButton(AlbumIcons.Create(AlbumIcon.SubtractCircle, 19, Ui.Primary),
                Loc.T("Quitar del álbum"), RemoveSelectionFromAlbum));
        // Downloads the selected items in list order, reporting through the toast.
        row.Children.Add(Ui.ToolbarIconButton(Ui.Glyph("\uE896", 17), Loc.T("Descargar"), () => AlbumActions.Download(SelectedItems, ShowToast)));
        row.Children.Add(Ui.ToolbarIconButton(Ui.Glyph("\uE74D", 17, AlbumsPalette.Resource("SystemFillColorCriticalBrush")),
            Loc.T("Eliminar del servidor"), () => _ = DeleteRemoteAsync(SelectedItems)));
        row.Children.Add(new Border { Width = 1, Height = 18, Background = AlbumsPalette.Resource("DividerStrokeColorDefaultBrush"), Margin = new Thickness(4, 0, 4, 0) });
        row.Children.Add(Ui.ToolbarIconButton(Ui.Glyph("\uEB90", 17, Ui.Secondary), Loc.T("Cancelar"), ClearSelection));
        Grid.SetColumn(row, 1);
        _selectionBar.Children.Add(row);
    }

    private void UpdateSelectionBar()
    {
        // The bar is visible only with a selection, and the toast is raised from 16 to 70 so it
        // stays above the bar.
        var visible = _selection.Count > 0;
        _selectionBar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        _toast.BottomInset = visible ? 70 : 16;
        if (!visible) return;
        _selectionCount.Text = Loc.F("%lld seleccionados", _selection.Count);
        // The heart shows as filled only when every selected item is a favorite; the tooltip and
        // the automation name switch with it.
        var allFavorite = SelectedItems.All(i => _store.IsFavorite(i.RelPath));
        _heartButton.Content = allFavorite ? AlbumIcons.Create(AlbumIcon.Heart, 17, Ui.Primary) : Ui.Glyph("\uEB51", 17);
        var heartTip = Loc.T(allFavorite ? "Quitar de favoritos" : "Añadir a favoritos");
        ToolTipService.SetToolTip(_heartButton, heartTip);
        AutomationProperties.SetName(_heartButton, heartTip);
    }

    private void ApplyPanel()
    {
        _panelHost.Visibility = _panelVisible ? Visibility.Visible : Visibility.Collapsed;
        _panelColumn.Width = new GridLength(_panelVisible ? _panelWidth : 0);
        // The panel is refreshed only when it becomes visible.
        if (_panelVisible) _panel.Refresh();
    }

    // ---- acciones: añadir / drop / álbum nuevo / eliminar -------------------------------------

    private void SetupDrop(UIElement target)
    {
        // Smart albums never get drop handlers, so they do not accept drops.
        if (_route.User is not { } albumId) return;
        target.AllowDrop = true;
        target.DragOver += (_, e) =>
        {
            // Payloads that cannot be accepted set no operation and leave the border hidden.
            if (!AlbumDragPayload.CanAccept(e.DataView)) return;
            e.AcceptedOperation = DataPackageOperation.Copy;
            e.DragUIOverride.IsCaptionVisible = false;
            _dropBorder.Visibility = Visibility.Visible;
        };
        target.DragLeave += (_, _) => _dropBorder.Visibility = Visibility.Collapsed;
        target.Drop += async (_, e) =>
        {
            _dropBorder.Visibility = Visibility.Collapsed;
            // The deferral keeps the drop operation open while the paths are read asynchronously.
            // It is completed in finally, including on empty payloads and failures.
            var deferral = e.GetDeferral();
            try
            {
                var paths = await AlbumDragPayload.ReadAsync(e.DataView);
                if (paths.Count == 0) return;
                // Add returns how many paths were actually added; if none were new, for example
                // all were already members, no toast appears.
                var added = _store.Add(paths, albumId);
                if (added > 0) ShowToast(Loc.F("%lld añadidas al álbum", added));
            }
            finally { deferral.Complete(); }
        };
    }

    private async Task PickPhotosAsync()
    {
        if (UserAlbum is not { } album || XamlRoot is null) return;
        // The picker gets the album name and a set of its current members.
        var picked = await AlbumPhotoPicker.ShowAsync(XamlRoot, album.Name, album.Members.ToHashSet(StringComparer.Ordinal));
        if (picked is null || picked.Count == 0) return;
        // Shows the count Add reports in the toast.
        var added = _store.Add(picked, album.Id);
        ShowToast(Loc.F("%lld añadidas al álbum", added));
    }

    private async Task CreateAlbumAsync(IReadOnlyList<string> paths)
    {
        if (XamlRoot is null) return;
        // Returns without a toast when the sheet yields no album or the new album received no
        // photos.
        if (await AlbumNameSheet.CreateAsync(XamlRoot, paths) is { } created && created.Added > 0)
            ShowToast(Loc.F("%lld añadidas al álbum", created.Added));
    }

    private async Task DeleteRemoteAsync(IReadOnlyList<DavItem> items)
    {
        if (XamlRoot is null || items.Count == 0) return;
        // Nothing happens unless the user confirms the deletion.
        if (!await AlbumActions.ConfirmDeleteFromServerAsync(XamlRoot, items)) return;
        // The overlay covers the view while the deletion request runs.
        _working.Visibility = Visibility.Visible;
        var (ok, failed) = await AlbumActions.DeleteFromServerAsync(items);
        _working.Visibility = Visibility.Collapsed;
        // The selection is cleared after the request whether or not some items failed.
        _selection.Clear();
        SelectionChanged();
        // Any failure shows both counts; a full success shows a short confirmation.
        ShowToast(failed > 0 ? Loc.F("%lld eliminados, %lld con error", ok, failed) : Loc.T("Eliminado"));
    }

    private void BuildWorking()
    {
        var content = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(new ProgressRing { IsActive = true, Width = 24, Height = 24 });
        content.Children.Add(Ui.Text(Loc.T("Eliminando…"), 13));
        _working.Child = new Border
        {
            Child = content,
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(14),
            Background = AlbumsPalette.Resource("AcrylicInAppFillColorDefaultBrush"),
            BorderBrush = AlbumsPalette.Resource("SurfaceStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Hidden until DeleteRemoteAsync shows it.
        _working.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Also handed as a callback to the menus, the panel and the download action, so every message
    /// uses the same toast.
    /// </summary>
    private void ShowToast(string message) => _toast.Show(message);
}
