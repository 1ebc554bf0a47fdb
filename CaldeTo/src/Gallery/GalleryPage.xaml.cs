/*
 * Shows the photo library as a grid of thumbnails split into month or day sections. While loaded,
 * the page listens to the shared library and album stores. It filters the items by kind and builds
 * the sections on the thread pool, then hands them to the grid either in place or as a full reset.
 * UpdateContent picks the loading, error, empty, building or grid view from the library state and
 * the built flag. The grid calls back through IGalleryGridHost to select, open, preview, show
 * menus and delete, and the page runs those actions through MediaActions and reports results with
 * a toast or the busy panel.
 */
using System.ComponentModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Albums;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Photos;
using CaldeTo.Core.Search;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Common;
using CaldeTo.Views.Viewer;
using Windows.Foundation;
using Windows.System;

namespace CaldeTo.Views.Gallery;

/// <summary>
/// The Photos library. It reads the shared <see cref="PhotoLibraryStore"/> and groups its items
/// into sections by month or day; nothing is scanned here.
/// </summary>
public sealed partial class GalleryPage : Page, IGalleryGridHost
{
    /// <summary>
    /// These are the settings keys for the zoom level index and the grouping raw value, both
    /// restored in the constructor. GroupingKey also serves as the radio group name for the
    /// grouping items in the tools menu.
    /// </summary>
    private const string ZoomKey = "gallery.zoom";
    private const string GroupingKey = "gallery.grouping";

    // The main-row plus and minus keys have no VirtualKey name.
    private const VirtualKey OemPlusKey = (VirtualKey)187;
    private const VirtualKey OemMinusKey = (VirtualKey)189;

    /// <summary>
    /// Both stores are shared singletons; the page attaches its handlers only between Loaded and
    /// Unloaded.
    /// </summary>
    private readonly PhotoLibraryStore _library = PhotoLibraryStore.Shared;
    private readonly AlbumStore _albums = AlbumStore.Shared;

    /// <summary>
    /// The filter's integer value is the segment index in FilterControl, so the enum order and the
    /// order passed to SetItems must match.
    /// </summary>
    private GalleryFilter _filter;
    private GalleryGrouping _grouping;
    /// <summary>
    /// _zoom is an index into GalleryMetrics.ZoomLevels, and the constructor and SetZoom keep it
    /// within 0 to Length - 1.
    /// </summary>
    private int _zoom = GalleryMetrics.DefaultZoom;
    /// <summary>
    /// _sections and _itemIndex are replaced together when a rebuild finishes. The index maps each
    /// Id shown under the current filter to its item, and it backs the item count, select all,
    /// quick look and open lookups.
    /// </summary>
    private List<GallerySection> _sections = [];
    private Dictionary<string, DavItem> _itemIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// _built stays false until the first rebuild completes. _requested turns true once OnLoaded
    /// has finished its load attempt, so UpdateContent shows loading rather than empty before that.
    /// </summary>
    private bool _built;
    private bool _requested;
    /// <summary>
    /// This is the token source of the newest rebuild; starting another rebuild cancels it so only
    /// the latest result is applied.
    /// </summary>
    private CancellationTokenSource? _rebuild;
    private bool _selectMode;
    /// <summary>
    /// _focusId is the last item added alone to the selection. _quickLookId is the item in the
    /// quick look panel, or null while the panel is hidden.
    /// </summary>
    private string? _focusId;
    private string? _quickLookId;
    /// <summary>
    /// While a share or delete runs, _busy holds the busy panel text; a non-null value also makes
    /// Share return at once.
    /// </summary>
    private string? _busy;
    private DispatcherQueueTimer? _toastTimer;
    /// <summary>
    /// This flag is set while UpdateZoomControls writes the slider value, so the ValueChanged event
    /// that follows is not fed back into SetZoom.
    /// </summary>
    private bool _syncingZoom;

    public GalleryPage()
    {
        InitializeComponent();

        // A missing setting falls back to the default level, and a stored value is clamped into
        // range. For example, with five levels a stored 9 becomes 4.
        _zoom = (int)Math.Clamp(AppSettings.GetLong(ZoomKey) ?? GalleryMetrics.DefaultZoom,
                                0, GalleryMetrics.ZoomLevels.Length - 1);
        _grouping = GalleryModelExtensions.ParseGrouping(AppSettings.GetString(GroupingKey));

        // The grid gets its host, grouping and thumbnail side before any sections exist; the first
        // SetSections comes from Rebuild after loading.
        PhotoGrid.Attach(this);
        PhotoGrid.Grouping = _grouping;
        PhotoGrid.TargetSide = GalleryMetrics.Side(_zoom);

        FilterControl.SetItems([GalleryModelExtensions.Title(GalleryFilter.All),
                                GalleryModelExtensions.Title(GalleryFilter.Photos),
                                GalleryModelExtensions.Title(GalleryFilter.Videos)]);
        // The segment index is cast straight to GalleryFilter, and every change rebuilds the
        // sections.
        FilterControl.SelectionChanged += index =>
        {
            _filter = (GalleryFilter)index;
            Rebuild();
        };

        PlainButtons(Toolbar);

        // Each detached toolbar capsule casts onto the receiver; Translation.Z lifts it above the grid.
        foreach (FrameworkElement capsule in new FrameworkElement[] { FilterCapsule, ZoomCapsule, SelectCapsule, ToolsCapsule, ReloadCapsule })
        {
            // Each capsule gets its own ThemeShadow, all casting onto the same receiver element.
            ThemeShadow toolbarShadow = new();
            toolbarShadow.Receivers.Add(ToolbarShadowReceiver);
            capsule.Shadow = toolbarShadow;
            capsule.Translation = new System.Numerics.Vector3(0, 0, 6);
        }

        // The floating selection bar and the busy panel sit over the grid with the grid as receiver.
        PlainButtons(SelectionBar);
        foreach (FrameworkElement floating in new FrameworkElement[] { SelectionBar, BusyView })
        {
            ThemeShadow floatingShadow = new();
            floatingShadow.Receivers.Add(PhotoGrid);
            floating.Shadow = floatingShadow;
            floating.Translation = new System.Numerics.Vector3(0, 0, 16);
        }

        // Tooltip and button texts go through Loc.T, and the shortcut hints match the accelerators
        // added below.
        ToolTipService.SetToolTip(ZoomOutButton, Loc.T("Miniaturas más pequeñas (Ctrl+−)"));
        ToolTipService.SetToolTip(ZoomSlider, Loc.T("Tamaño de las miniaturas"));
        ToolTipService.SetToolTip(ZoomInButton, Loc.T("Miniaturas más grandes (Ctrl++)"));
        ToolTipService.SetToolTip(ToolsButton, Loc.T("Herramientas"));
        ToolTipService.SetToolTip(ReloadButton, Loc.T("Recargar"));
        AutomationProperties.SetName(ReloadButton, Loc.T("Recargar"));
        ToolTipService.SetToolTip(BarShareButton, Loc.T("Compartir"));
        ToolTipService.SetToolTip(BarDownloadButton, Loc.T("Descargar en Descargas"));
        ToolTipService.SetToolTip(BarAlbumButton, Loc.T("Añadir a álbum"));
        ToolTipService.SetToolTip(BarDeleteButton, Loc.T("Eliminar del servidor (Supr)"));
        BarCancelButton.Content = Loc.T("Cancelar");
        ToolTipService.SetToolTip(BarCancelButton, Loc.T("Terminar la selección (Esc)"));
        // The menu is built once here so it has items before its first opening; OnToolsMenuOpening
        // rebuilds it on each open.
        BuildToolsMenu();

        AddZoomAccelerators();

        // The quick look panel's open request moves to the full viewer for the item the panel is
        // showing.
        QuickLookView.OpenRequested += () =>
        {
            if (QuickLookView.Item is { } item)
                OpenViewer(item);
        };
        QuickLookView.CloseRequested += () => SetQuickLook(null);

        // PlaceFilter depends on the widths of the capsule, the actions, the title and the
        // toolbar, so a size change in any of them re-centres the filter.
        FilterCapsule.SizeChanged += (_, _) => PlaceFilter();
        ActionsStack.SizeChanged += (_, _) => PlaceFilter();
        TitleStack.SizeChanged += (_, _) => PlaceFilter();

        UpdateZoomControls();
        UpdateSelectButton();

        // The store handlers are attached in Loaded and detached in Unloaded, so they are attached
        // only while the page is in the visual tree.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // The favorite and delete icon colours depend on the theme, so the bar recomputes them
        // when the theme changes.
        ActualThemeChanged += (_, _) => UpdateSelectionBar();
    }

    /// <summary>
    /// Client is null without a session; each network action here checks it and returns without
    /// doing anything.
    /// </summary>
    public CaldeTo.Core.WebDav.WebDavClient? Client => App.Current.Session.Client;

    /// <summary>
    /// UpdateContent runs before the load while _requested is still false, so the loading panel
    /// shows. After the load, or straight away without a client, _requested is set and Rebuild runs
    /// on whatever the store holds.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _library.PropertyChanged += OnLibraryChanged;
        _albums.PropertyChanged += OnAlbumsChanged;
        UpdateContent();

        // Without a client, no load is attempted, and the rebuild below still runs on the items
        // the store already has.
        if (Client is { } client)
            await _library.LoadIfNeededAsync(client);
        _requested = true;
        Rebuild();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _library.PropertyChanged -= OnLibraryChanged;
        _albums.PropertyChanged -= OnAlbumsChanged;
        _rebuild?.Cancel();
        QuickLookView.Hide();
        _toastTimer?.Stop();
    }

    private void OnLibraryChanged(object? sender, PropertyChangedEventArgs e)
    {
        // When PropertyChanged arrives off the UI thread, the handler re-posts itself to the
        // page's dispatcher and returns, so its body only runs on the UI thread.
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(() => OnLibraryChanged(sender, e));
            return;
        }
        // Only a change to Items rebuilds the sections; other properties such as Loading or
        // LastError just refresh which panel is visible.
        if (e.PropertyName == nameof(PhotoLibraryStore.Items))
            Rebuild();
        UpdateContent();
    }

    private void OnAlbumsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(() => OnAlbumsChanged(sender, e));
            return;
        }
        // Only a Revision change matters here: it refreshes the favorite marks in the grid and the
        // favorite button in the bar.
        if (e.PropertyName != nameof(AlbumStore.Revision))
            return;
        PhotoGrid.RefreshFavorites();
        UpdateSelectionBar();
    }

    // MARK: - Content state

    private void UpdateContent()
    {
        // The checks run in order. With no items: Loading, or no load requested yet, gives
        // loading; otherwise a LastError gives error, and with neither it is empty. With items, a
        // finished build with zero sections (the filter matches nothing) gives empty, an
        // unfinished build gives building, and anything else shows the grid. So a LastError with
        // items present still shows the grid.
        var state = _library.Items.Count == 0 && (_library.Loading || !_requested) ? "loading"
            : _library.Items.Count == 0 && _library.LastError is { } ? "error"
            : _library.Items.Count == 0 || (_built && _sections.Count == 0) ? "empty"
            : !_built ? "building"
            : "photos";

        // The error and empty states share the Empty view and are told apart by the text set
        // below.
        UIElement visible = state switch
        {
            "loading" => LoadingPanel,
            "error" => Empty,
            "empty" => Empty,
            "building" => BuildingRing,
            _ => PhotoGrid,
        };

        if (state == "error")
        {
            Empty.Glyph = "\uE7BA";
            Empty.TitleKey = "No se pudieron cargar las fotos";
            Empty.Detail = _library.LastError ?? "";
            // The actions are cleared before the retry button is added, so repeated UpdateContent
            // calls do not stack buttons.
            Empty.Actions.Clear();
            var retry = new Button { Content = Loc.T("Reintentar") };
            retry.Click += async (_, _) => await ReloadAsync();
            Empty.Actions.Add(retry);
        }
        else if (state == "empty")
        {
            // An empty library and a filter that matches nothing read exactly the same way.
            Empty.Glyph = _library.Items.Count > 0 && _filter == GalleryFilter.Videos ? "\uE8B2" : "\uE8B9";
            Empty.TitleKey = "No hay fotos";
            Empty.Detail = Loc.T("Las fotos que subas aparecerán aquí");
            Empty.Actions.Clear();
        }

        // Exactly one of the four views is visible, and the progress ring only spins while it is
        // the visible one.
        foreach (UIElement view in new UIElement[] { LoadingPanel, Empty, BuildingRing, PhotoGrid })
            view.Visibility = view == visible ? Visibility.Visible : Visibility.Collapsed;
        BuildingRing.IsActive = visible == BuildingRing;

        // The count comes from _itemIndex, so it is the number of distinct items under the current
        // filter, not the whole library.
        SubtitleText.Text = _built && _sections.Count > 0
            ? Loc.F("%lld elementos", _itemIndex.Count)
            : "";
        SubtitleText.Visibility = SubtitleText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The selection bar depends on _built and _sections, so it is refreshed whenever the
        // content state changes.
        UpdateSelectionBar();
    }

    // MARK: - Building sections

    private void Rebuild()
    {
        // The filtered list and the grouping are captured on the UI thread, so the background
        // build never reads the page's fields.
        List<DavItem> filtered = _filter.Apply(_library.Items).ToList();
        GalleryGrouping grouping = _grouping;

        // The previous rebuild is cancelled before the new source is stored, so at most one token
        // source is live.
        _rebuild?.Cancel();
        CancellationTokenSource cts = new();
        _rebuild = cts;

        // The task is not awaited; RebuildAsync catches its own cancellation and drops stale
        // results.
        _ = RebuildAsync(filtered, grouping, cts);
    }

    private async System.Threading.Tasks.Task RebuildAsync(List<DavItem> items, GalleryGrouping grouping, CancellationTokenSource cts)
    {
        List<GallerySection> sections;
        try
        {
            // The builder runs on the thread pool with the token. A cancellation it observes
            // throws OperationCanceledException, which ends this rebuild silently.
            sections = await Task.Run(() => GallerySectionBuilder.Make(items, grouping, cts.Token), cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // A cancellation that arrives after the builder returned is caught here, so an older
        // rebuild cannot overwrite a newer one.
        if (cts.IsCancellationRequested)
            return;

        // Items with the same Id overwrite each other in the index, so _itemIndex.Count counts
        // distinct ids.
        Dictionary<string, DavItem> index = new(StringComparer.Ordinal);
        foreach (GallerySection section in sections)
            foreach (DavItem item in section.Items)
                index[item.Id] = item;

        // A rebuild caused by a sync or a refresh usually changes only a few items. Collapsing the
        // grid for that flashes the whole screen, so small changes keep the grid in place. Anything
        // larger (another grouping, many items or sections changed) rebuilds outright.
        HashSet<int> oldIds = _sections.Select(s => s.Id).ToHashSet();
        HashSet<int> newIds = sections.Select(s => s.Id).ToHashSet();
        // After SymmetricExceptWith, oldIds holds the section ids present in only one of the two
        // builds. For example, old {1,2,3} and new {2,3,4} leave {1,4}, a count of 2.
        oldIds.SymmetricExceptWith(newIds);
        // An incremental update needs a previous non-empty index, an item count change of at most
        // 40, the same grouping, and at most two sections added or removed. Growing from 1000 to
        // 1030 items with one new month qualifies; the first build or a grouping switch always
        // resets the grid.
        bool incremental = _itemIndex.Count > 0
            && Math.Abs(_itemIndex.Count - index.Count) <= 40
            && PhotoGrid.Grouping == grouping
            && oldIds.Count <= 2;

        _sections = sections;
        _itemIndex = index;
        _built = true;
        // The grid's old grouping is read in the check above, so this assignment must stay after
        // it.
        PhotoGrid.Grouping = grouping;
        PhotoGrid.SetSections(sections, incremental);
        // The quick look panel closes if its item is no longer in the rebuilt index.
        if (_quickLookId is not null && !index.ContainsKey(_quickLookId))
            SetQuickLook(null);
        UpdateContent();
    }

    /// <summary>Photos in the order a viewer steps through them.</summary>
    private List<DavItem> DisplayItems => _sections.SelectMany(s => s.Items).ToList();

    /// <summary>
    /// The bar shows in select mode, and also outside it whenever the grid holds a selection made
    /// with Ctrl+click or Shift+click.
    /// </summary>
    private bool ShowsSelectionBar => _selectMode || PhotoGrid.Selection.Count > 0;

    // MARK: - Toolbar layout

    // Plain Button hovers/presses read as embossed buttons against a glass panel; the toolbar and the
    // floating bar use the neutral hover colours for padded buttons so they stay flat.
    private static void PlainButtons(FrameworkElement container)
    {
        // The brushes override theme resource keys in the container's own resources, so only the
        // buttons inside it pick them up. Hover and press use the app's subtle fill brushes.
        SolidColorBrush clear = new(Microsoft.UI.Colors.Transparent);
        var resources = container.Resources;
        resources["ButtonBackground"] = clear;
        resources["ButtonBackgroundDisabled"] = clear;
        resources["ButtonBorderBrush"] = clear;
        resources["ButtonBorderBrushPointerOver"] = clear;
        resources["ButtonBorderBrushPressed"] = clear;
        resources["ButtonBorderBrushDisabled"] = clear;
        resources["ButtonBackgroundPointerOver"] = Application.Current.Resources["SubtleFillColorSecondaryBrush"];
        resources["ButtonBackgroundPressed"] = Application.Current.Resources["SubtleFillColorTertiaryBrush"];
    }

    // MARK: - Toolbar

    private void OnToolbarSizeChanged(object sender, SizeChangedEventArgs e) => PlaceFilter();

    /// <summary>
    /// Centres the segmented control in the toolbar, not between its two neighbours. The margin is
    /// clamped between the title and the actions once the window gets too narrow.
    /// </summary>
    private void PlaceFilter()
    {
        // Before layout has measured the toolbar or the filter, both widths are zero and the
        // method returns without touching the margin.
        double width = Toolbar.ActualWidth - Toolbar.Padding.Left - Toolbar.Padding.Right;
        double filter = FilterCapsule.ActualWidth;
        if (width <= 0 || filter <= 0)
            return;

        // The desired left margin centres the capsule across the whole toolbar, measured from the
        // padded edge. With a toolbar of 1000, padding of 20 each side, a filter of 200, a title
        // of 150 and actions of 300: desired is 380, the minimum is 166, the maximum is 960 - 300
        // - 12 - 200 = 448, and the margin stays at 380. Max is applied last, so when the minimum
        // exceeds the maximum the title side wins.
        double desired = (Toolbar.ActualWidth - filter) / 2 - Toolbar.Padding.Left;
        double clampMin = TitleStack.ActualWidth + 16;
        double clampMax = width - ActionsStack.ActualWidth - 12 - filter;
        desired = Math.Max(clampMin, Math.Min(desired, clampMax));

        FilterCapsule.Margin = new Thickness(Math.Max(0, desired), 0, 0, 0);
    }

    // MARK: - Tools menu

    // Items are rebuilt on every Opening so the duplicate search shows up as soon as content
    // analysis becomes available.
    private void BuildToolsMenu()
    {
        // Clearing first lets this method run on every opening without duplicating entries.
        ToolsMenu.Items.Clear();

        // The duplicate search entry and its separator appear only while content analysis reports
        // that it is available.
        if (ContentAnalysisStatus.Shared.IsAvailable)
        {
            var duplicates = new MenuFlyoutItem
            {
                Text = Loc.T("Buscar duplicados"),
                Icon = new FontIcon { Glyph = "\uE8C8" },
            };
            duplicates.Click += (_, _) => Views.Duplicates.DuplicatesWindow.Show();
            ToolsMenu.Items.Add(duplicates);
            ToolsMenu.Items.Add(new MenuFlyoutSeparator());
        }

        var group = new MenuFlyoutSubItem { Text = Loc.T("Agrupar por") };
        // The radio items share one group name. A click goes to SetGrouping, which rebuilds the
        // menu so the check follows _grouping.
        foreach (GalleryGrouping grouping in new[] { GalleryGrouping.Month, GalleryGrouping.Day })
        {
            var item = new RadioMenuFlyoutItem
            {
                Text = grouping.Title(),
                GroupName = GroupingKey,
                IsChecked = grouping == _grouping,
            };
            item.Click += (_, _) => SetGrouping(grouping);
            group.Items.Add(item);
        }
        ToolsMenu.Items.Add(group);
    }

    private void OnToolsMenuOpening(object sender, object e) => BuildToolsMenu();

    private void SetGrouping(GalleryGrouping grouping)
    {
        // Choosing the current grouping is a no-op, so it neither rewrites the setting nor
        // rebuilds.
        if (grouping == _grouping)
            return;
        _grouping = grouping;
        // The raw value is what ParseGrouping reads back in the constructor.
        AppSettings.Set(GroupingKey, grouping.RawValue());
        BuildToolsMenu();
        Rebuild();
    }

    private void SetFilter(GalleryFilter filter)
    {
        _filter = filter;
        // Setting SelectedIndex keeps the segmented control in step when the filter is changed
        // from code.
        FilterControl.SelectedIndex = (int)filter;
        Rebuild();
    }

    // MARK: - Zoom

    // Ctrl with the keypad plus and minus is declared in the page; these add the main-row keys.
    private void AddZoomAccelerators()
    {
        // Each call registers a Ctrl+key accelerator on the page that steps the zoom by the given
        // amount.
        Accelerator(OemPlusKey, 1);
        Accelerator(OemMinusKey, -1);
    }

    private void OnZoomInAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Marking the event handled stops the key press from reaching other handlers.
        args.Handled = true;
        ZoomBy(1);
    }

    private void OnZoomOutAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        args.Handled = true;
        ZoomBy(-1);
    }

    private void OnEscapeAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Escape is consumed only when there is a quick look panel or a selection bar to dismiss;
        // otherwise it passes on to other handlers.
        if (_quickLookId is null && !ShowsSelectionBar)
            return;
        args.Handled = true;
        Escape();
    }

    private void OnZoomOutClick(object sender, RoutedEventArgs e) => ZoomBy(-1);

    private void OnZoomInClick(object sender, RoutedEventArgs e) => ZoomBy(1);

    private void OnZoomSliderChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Values written by UpdateZoomControls are ignored here.
        if (_syncingZoom)
            return;
        // The slider value is rounded to the nearest level index before SetZoom clamps it.
        SetZoom((int)Math.Round(e.NewValue));
    }

    /// <summary>Steps the thumbnail size; positive zooms in.</summary>
    public void Zoom(int step) => ZoomBy(step);

    private void ZoomBy(int step) => SetZoom(_zoom + step);

    private void SetZoom(int zoom)
    {
        // An unchanged level still refreshes the controls, so the slider snaps back to a whole
        // level. At the top level, ZoomBy(1) clamps to the same index, only re-syncs, and zoom-in
        // stays disabled.
        zoom = Math.Clamp(zoom, 0, GalleryMetrics.ZoomLevels.Length - 1);
        if (zoom == _zoom)
        {
            UpdateZoomControls();
            return;
        }
        _zoom = zoom;
        // The new level is saved before the grid gets its new thumbnail side.
        AppSettings.Set(ZoomKey, zoom);
        PhotoGrid.TargetSide = GalleryMetrics.Side(zoom);
        UpdateZoomControls();
    }

    private void UpdateZoomControls()
    {
        // The guard surrounds the write so the slider's change event is ignored.
        _syncingZoom = true;
        ZoomSlider.Value = _zoom;
        _syncingZoom = false;
        // The step buttons are disabled at the first and last levels.
        ZoomOutButton.IsEnabled = _zoom > 0;
        ZoomInButton.IsEnabled = _zoom < GalleryMetrics.ZoomLevels.Length - 1;
    }

    // MARK: - Selection

    private void OnSelectModeClick(object sender, RoutedEventArgs e)
    {
        // Leaving through this button clears the selection as well as select mode.
        if (_selectMode)
            ExitSelection();
        else
            SetSelectMode(true);
    }

    private void SetSelectMode(bool on)
    {
        // The page flag and the grid's SelectMode are always set together.
        _selectMode = on;
        PhotoGrid.SelectMode = on;
        UpdateSelectButton();
        UpdateSelectionBar();
    }

    private void UpdateSelectButton()
    {
        SelectButton.Content = _selectMode ? Loc.T("Cancelar") : Loc.T("Seleccionar");
        ToolTipService.SetToolTip(SelectButton, _selectMode
            ? Loc.T("Terminar la selección (Esc)")
            : Loc.T("Marcar fotos con un clic (también Ctrl+clic y Mayús+clic)"));
    }

    // MARK: - Reload

    private async void OnReloadClick(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async Task ReloadAsync()
    {
        if (Client is not { } client)
            return;
        await _library.RefreshAsync(client);
        string? error = _library.LastError;
        // An error is toasted only when items remain on screen; with an empty library,
        // UpdateContent shows the error view instead.
        if (error is not null && _library.Items.Count > 0)
            ShowToast(error);
    }

    // MARK: - IGalleryGridHost

    void IGalleryGridHost.SelectionChanged(IReadOnlyCollection<string> added)
    {
        // Only a selection that adds exactly one item moves the focus; adding several keeps the
        // previous focus.
        if (added.Count == 1)
            SetFocus(added.First());
        UpdateSelectionBar();
    }

    private void SetFocus(string? id)
    {
        _focusId = id;
        // While the quick look panel is open, it follows the focused item.
        if (_quickLookId is not null)
            SetQuickLook(id);
    }

    // MARK: - Selection bar

    private void ExitSelection()
    {
        SetSelectMode(false);
        // The selection is cleared after select mode ends, and then the bar is refreshed for both
        // changes.
        PhotoGrid.SetSelection([]);
        UpdateSelectionBar();
    }

    public void Escape()
    {
        // Escape closes one layer per press: the quick look panel first, then the selection.
        if (_quickLookId is not null)
        {
            SetQuickLook(null);
            return;
        }
        if (ShowsSelectionBar)
            ExitSelection();
    }

    private void UpdateSelectionBar()
    {
        bool show = ShowsSelectionBar;
        // The capsule floats above the grid; its inset keeps the last row reachable, and the toast
        // lifts above the capsule while it is showing.
        PhotoGrid.BottomInset = show ? 64 : 0;
        // The toast sits 76 above the bottom while the bar shows and 16 otherwise.
        ToastView.Margin = new Thickness(0, 0, 0, show ? 76 : 16);
        // The bar slides in only after a build that produced at least one section, even in select
        // mode.
        ViewerUi.SlideFromBottom(SelectionBar, show && _built && _sections.Count > 0, 0.18, 60);

        int selected = PhotoGrid.Selection.Count;
        int total = _itemIndex.Count;
        SelectionCountText.Text = Loc.F("%lld seleccionados", selected);

        // Everything counts as selected only when the selection size equals the filtered item
        // count; with no items, it never does.
        bool allSelected = total > 0 && selected == total;
        SelectAllButton.Content = allSelected ? Loc.T("Deseleccionar todo") : Loc.T("Seleccionar todo");

        bool any = selected > 0;
        // With nothing selected, the action buttons are disabled. The favorite and delete icons
        // carry their own colours, so they are also dimmed to 0.4 below.
        foreach (Button button in new[] { BarShareButton, BarDownloadButton, BarFavoriteButton, BarAlbumButton, BarDeleteButton })
            button.IsEnabled = any;

        bool dark = ActualTheme == ElementTheme.Dark;
        // The selection holds ids, and DavItem.Id is the RelPath, so these are the same keys the
        // context menu checks.
        bool favorites = any && PhotoGrid.Selection.All(_albums.IsFavorite);
        // The filled glyph and pink colour appear only when every selected id is a favorite; a
        // mixed selection offers to add.
        BarFavoriteIcon.Glyph = favorites ? "\uEB52" : "\uEB51";
        BarFavoriteIcon.Foreground = favorites ? ViewerUi.Pink(dark) : ViewerUi.Res("TextFillColorPrimaryBrush");
        ToolTipService.SetToolTip(BarFavoriteButton, favorites
            ? Loc.T("Quitar de favoritos")
            : Loc.T("Añadir a favoritos"));
        BarDeleteIcon.Foreground = ViewerUi.Red(dark);
        BarDeleteIcon.Opacity = any ? 1 : 0.4;
        BarFavoriteIcon.Opacity = any ? 1 : 0.4;
    }

    private void OnCapsuleSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A height of 48 gives a radius of 24, so the capsule stays pill-shaped at any height.
        if (sender is Microsoft.UI.Xaml.Controls.Border border)
            border.CornerRadius = new CornerRadius(e.NewSize.Height / 2);
    }

    private void OnSelectAllClick(object sender, RoutedEventArgs e)
    {
        // If everything is already selected, the selection is cleared; otherwise every id in the
        // filtered index is selected.
        int total = _itemIndex.Count;
        if (total > 0 && PhotoGrid.Selection.Count == total)
            PhotoGrid.SetSelection([]);
        else
            PhotoGrid.SetSelection(_itemIndex.Keys);
        UpdateSelectionBar();
    }

    private List<DavItem> SelectedItems => PhotoGrid.SelectedItems();

    private void OnBarShareClick(object sender, RoutedEventArgs e) => Share(SelectedItems);

    private void OnBarDownloadClick(object sender, RoutedEventArgs e) => Download(SelectedItems);

    private void OnBarFavoriteClick(object sender, RoutedEventArgs e) => ToggleFavorites(SelectedItems);

    private void OnBarDeleteClick(object sender, RoutedEventArgs e) => _ = ConfirmDeleteAsync(SelectedItems);

    private void OnBarCancelClick(object sender, RoutedEventArgs e) => ExitSelection();

    // The album menu hangs off the floating capsule; it is rebuilt on every Opening so albums created
    // or removed in the meantime show up without reconnecting.
    private void OnBarAlbumMenuOpening(object sender, object e)
    {
        BarAlbumMenu.Items.Clear();
        // The selection is passed as a function, so each album item reads the selection when it is
        // clicked, not when the menu opened.
        foreach (MenuFlyoutItemBase item in AlbumMenuItems(() => SelectedItems))
            BarAlbumMenu.Items.Add(item);
    }

    /// <summary>
    /// A MenuFlyoutItem sits in a single logical tree, so the same menu cannot be shown from the
    /// context menu and the toolbar at once: each menu gets its own set.
    /// </summary>
    private List<MenuFlyoutItemBase> AlbumMenuItems(Func<List<DavItem>> items)
    {
        // The albums are copied to a list before the loop, and each album becomes a fresh menu
        // item.
        List<MenuFlyoutItemBase> created = [];
        foreach (UserAlbum album in _albums.Albums.ToList())
        {
            // The id is copied into a local for each iteration, so each click handler adds to its
            // own album.
            Guid id = album.Id;
            MenuFlyoutItem item = new() { Text = album.Name };
            // On click, the RelPaths of the current items are added to this album, and the result
            // of Add becomes the toast text.
            item.Click += (_, _) => ShowToast(MediaActions.AddedMessage(_albums.Add(items().Select(i => i.RelPath), id)));
            created.Add(item);
        }
        if (_albums.Albums.Count > 0)
            created.Add(new MenuFlyoutSeparator());
        MenuFlyoutItem newAlbum = new() { Text = Loc.T("Nuevo álbum…") };
        newAlbum.Click += async (_, _) => await NewAlbumAsync(items());
        created.Add(newAlbum);
        return created;
    }

    private async Task NewAlbumAsync(List<DavItem> items)
    {
        // The name dialog needs a XamlRoot; without one, nothing happens.
        if (XamlRoot is null)
            return;
        string? name = await ViewerUi.AskNewAlbumNameAsync(XamlRoot, items.Count);
        // A null name means the dialog was cancelled, so no album is created.
        if (name is null)
            return;
        UserAlbum album = _albums.CreateAlbum(name);
        ShowToast(MediaActions.AddedMessage(_albums.Add(items.Select(i => i.RelPath), album.Id)));
    }

    // MARK: - IGalleryGridHost actions

    public void Open(DavItem item) => OpenViewer(item);

    public void OpenSelected()
    {
        // The item to open is chosen in order: the item in quick look, then the focused item if it
        // is still selected, then the first selected item.
        if (_quickLookId is not null && _itemIndex.TryGetValue(_quickLookId, out DavItem? quickLookItem))
        {
            OpenViewer(quickLookItem);
            return;
        }
        if (_focusId is not null && PhotoGrid.Selection.Contains(_focusId) && _itemIndex.TryGetValue(_focusId, out DavItem? item))
        {
            OpenViewer(item);
            return;
        }
        if (SelectedItems.FirstOrDefault() is { } first)
            OpenViewer(first);
    }

    public void QuickLook()
    {
        if (_quickLookId is not null)
        {
            SetQuickLook(null);
            return;
        }
        // Quick look works as a toggle: an open panel closes. Otherwise it opens on the focused
        // item if that item is selected, or else on the first selected item.
        if (_focusId is not null && PhotoGrid.Selection.Contains(_focusId))
        {
            SetQuickLook(_focusId);
            return;
        }
        SetQuickLook(SelectedItems.FirstOrDefault()?.Id);
    }

    private void SetQuickLook(string? id)
    {
        // An id missing from the index hides the panel, so passing a stale or null id always
        // closes it.
        if (id is not null && _itemIndex.TryGetValue(id, out DavItem? item))
        {
            _quickLookId = id;
            QuickLookView.Show(item, Client);
        }
        else
        {
            _quickLookId = null;
            QuickLookView.Hide();
        }
    }

    public void Delete(IReadOnlyList<DavItem> items) => _ = ConfirmDeleteAsync(items);

    private void OpenViewer(DavItem item)
    {
        // The quick look panel closes before the viewer opens, over the whole flattened list.
        SetQuickLook(null);
        List<DavItem> display = DisplayItems;
        // An item not in the current sections gives -1, and Math.Max turns that into 0, the first
        // item.
        int index = display.FindIndex(i => i.Id == item.Id);
        // The viewer calls this back for each item deleted while it is open.
        MediaViewer.Open(display, Math.Max(0, index), deleted =>
        {
            // Deleting a photo while its viewer is open must clear it from the selection too, or the
            // selection bar keeps offering Share/Download/Delete against an item that is gone.
            var remaining = PhotoGrid.Selection.Where(id => id != deleted.Id).ToList();
            PhotoGrid.SetSelection(remaining);
            UpdateSelectionBar();
        });
    }

    public void ShowContextMenu(IReadOnlyList<DavItem> items, FrameworkElement anchor, Point point)
    {
        // An empty list shows no menu.
        if (items.Count == 0)
            return;
        MenuFlyout menu = new();
        // View, public link and Show in Files are offered only when exactly one item is targeted.
        DavItem? single = items.Count == 1 ? items[0] : null;

        // This local helper creates a menu item with an icon, wires its click to the action, and
        // appends it to the menu.
        MenuFlyoutItem Add(string text, string glyph, Action action)
        {
            MenuFlyoutItem item = new() { Text = text, Icon = new FontIcon { Glyph = glyph } };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }

        if (single is not null)
            Add(Loc.T("Ver"), "\uE890", () => OpenViewer(single));
        Add(Loc.T("Vista rápida"), "\uE8FF", QuickLook);
        menu.Items.Add(new MenuFlyoutSeparator());
        Add(Loc.T("Compartir…"), "\uE72D", () => Share(items));
        Add(items.Count == 1 ? Loc.T("Descargar") : Loc.F("Descargar %lld elementos", items.Count), "\uE896", () => Download(items));
        if (single is not null)
            Add(Loc.T("Copiar enlace público"), "\uE71B", () => CopyLink(single));
        menu.Items.Add(new MenuFlyoutSeparator());
        // The label offers to remove only when all the targeted items are favorites.
        bool allFavorites = items.All(i => _albums.IsFavorite(i.RelPath));
        Add(allFavorites ? Loc.T("Quitar de favoritos") : Loc.T("Añadir a favoritos"),
            allFavorites ? "\uEA92" : "\uEB51",
            () => ToggleFavorites(items));

        MenuFlyoutSubItem album = new() { Text = Loc.T("Añadir a álbum"), Icon = new FontIcon { Glyph = "\uECCD" } };
        // A copy of the list is taken once for the album items to read at click time.
        List<DavItem> list = items.ToList();
        foreach (MenuFlyoutItemBase item in AlbumMenuItems(() => list))
            album.Items.Add(item);
        menu.Items.Add(album);

        if (single is not null)
            Add(Loc.T("Mostrar en Archivos"), "\uE8B7", () => MediaActions.RevealInFiles(single));

        menu.Items.Add(new MenuFlyoutSeparator());
        Add(Loc.T("Eliminar del servidor…"), "\uE74D", () => _ = ConfirmDeleteAsync(items));

        // The menu opens at the pointer position, relative to the anchor element.
        menu.ShowAt(anchor, new FlyoutShowOptions { Position = point });
    }

    // MARK: - Sharing / exporting

    private async void Share(IReadOnlyList<DavItem> items)
    {
        // Share does nothing with no items, while another busy operation runs, or without a
        // client.
        if (items.Count == 0 || _busy is not null || Client is not { } client)
            return;
        SetBusy(Loc.T("Preparando para compartir…"), 0);
        // Progress reports update the bar only while the busy text is still set, so a late report
        // cannot reopen the panel after SetBusy(null).
        var paths = await MediaActions.PrepareForSharingAsync(items, client, f =>
        {
            if (_busy is not null)
                SetBusy(_busy, f);
        });
        SetBusy(null);
        // An empty path list is treated as failure.
        if (paths.Count == 0)
        {
            ShowToast(Loc.T("No se pudo completar la acción"));
            return;
        }
        // The share UI is shown for the main window's handle, and only when a main window exists.
        if (App.Current.MainWindow is { } window)
            MediaActions.ShowShareUI(window.Hwnd, paths);
    }

    private void Download(IReadOnlyList<DavItem> items)
    {
        if (items.Count == 0 || Client is not { } client)
            return;
        ShowToast(Loc.T("Descargando en Descargas…"));
        // The copy fixes what is downloaded and what the completion message counts, whatever
        // happens to the caller's list.
        List<DavItem> copy = items.ToList();
        // The completion callback toasts the number of items that succeeded and failed.
        MediaActions.DownloadToDownloads(copy, client, (ok, failed) =>
            ShowToast(MediaActions.DownloadedMessage(copy, ok, failed)));
    }

    private async void CopyLink(DavItem item)
    {
        if (Client is not { } client)
            return;
        try
        {
            await MediaActions.CopyPublicLinkAsync(item, client);
            ShowToast(Loc.T("Enlace copiado al portapapeles"));
        }
        catch (Exception error)
        {
            // The failure is turned into readable text by TransportErrors.Describe.
            ShowToast(Loc.F("No se pudo crear el enlace: %@", CaldeTo.Core.Net.TransportErrors.Describe(error)));
        }
    }

    // MARK: - Favorites / delete

    private void ToggleFavorites(IReadOnlyList<DavItem> items)
    {
        if (items.Count == 0)
            return;
        // The RelPaths are toggled as one batch; a toast confirms the new state only when a single
        // item was toggled.
        _albums.ToggleFavorites(items.Select(i => i.RelPath).ToList());
        if (items.Count == 1)
            ShowToast(_albums.IsFavorite(items[0].RelPath)
                ? Loc.T("Añadida a favoritos")
                : Loc.T("Quitada de favoritos"));
    }

    private async Task ConfirmDeleteAsync(IReadOnlyList<DavItem> items)
    {
        if (items.Count == 0 || XamlRoot is null)
            return;
        // One item is named in the question; several items are counted.
        string message = items.Count == 1
            ? Loc.F("¿Eliminar \"%@\" del servidor?", items[0].Name)
            : Loc.F("¿Eliminar %lld elementos del servidor?", items.Count);
        // If the dialog is declined, nothing is deleted.
        if (!await ViewerUi.ConfirmDeleteAsync(XamlRoot, message, Loc.T("Eliminar del servidor")))
            return;
        await PerformDeleteAsync(items);
    }

    private async Task PerformDeleteAsync(IReadOnlyList<DavItem> items)
    {
        if (Client is not { } client || items.Count == 0)
            return;
        // The quick look panel closes first, and the busy panel shows without a progress bar
        // because the progress is null.
        SetQuickLook(null);
        SetBusy(Loc.T("Eliminando…"), null);
        var (deleted, failed) = await MediaActions.DeleteFromServerAsync(items, client);
        SetBusy(null);

        // Only the ids that were actually deleted leave the selection, so items that failed stay
        // selected. If nothing remains selected, select mode ends.
        HashSet<string> gone = deleted.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
        PhotoGrid.SetSelection(PhotoGrid.Selection.Where(id => !gone.Contains(id)).ToList());
        if (PhotoGrid.Selection.Count == 0)
            SetSelectMode(false);
        UpdateSelectionBar();

        // The message reports the deleted and failed counts only when at least one item failed.
        ShowToast(failed == 0
            ? Loc.T("Eliminado")
            : Loc.F("%lld eliminados, %lld con error", deleted.Count, failed));
    }

    // MARK: - Busy / toast

    private void SetBusy(string? text, double? progress = null)
    {
        // A null text clears _busy and hides the panel, which lets Share run again.
        _busy = text;
        if (text is null)
        {
            BusyView.Visibility = Visibility.Collapsed;
            return;
        }
        BusyText.Text = text;
        // The determinate bar and its percent live in the same panel: a share reports its overall
        // fraction, and a delete reports none at all.
        BusyPercent.Visibility = progress is null ? Visibility.Collapsed : Visibility.Visible;
        BusyBar.Visibility = progress is null ? Visibility.Collapsed : Visibility.Visible;
        if (progress is { } value)
        {
            // The percentage is truncated, so a fraction of 0.456 shows as 45 %.
            BusyPercent.Text = $"{(int)(value * 100)} %";
            BusyBar.Value = value;
        }
        BusyView.Visibility = Visibility.Visible;
    }

    private void ShowToast(string message)
    {
        ToastText.Text = message;
        ViewerUi.SlideFromBottom(ToastView, true);
        // One timer is created lazily and restarted on every toast, so each new message stays for
        // a full 2.5 seconds.
        _toastTimer ??= CreateToastTimer();
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private DispatcherQueueTimer CreateToastTimer()
    {
        DispatcherQueueTimer timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(2.5);
        // The timer fires once per start and then slides the toast out.
        timer.IsRepeating = false;
        timer.Tick += (_, _) => ViewerUi.SlideFromBottom(ToastView, false);
        return timer;
    }

    /// <summary>
    /// This registers Ctrl plus the given key on the page's KeyboardAccelerators; it marks the key
    /// handled and steps the zoom.
    /// </summary>
    private void Accelerator(VirtualKey key, int step)
    {
        KeyboardAccelerator accelerator = new()
        {
            Key = key,
            Modifiers = VirtualKeyModifiers.Control,
        };
        accelerator.Invoked += (_, e) => { e.Handled = true; ZoomBy(step); };
        KeyboardAccelerators.Add(accelerator);
    }
}
