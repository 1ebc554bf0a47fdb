/*
 * Builds and runs the home page: a side column with a this-PC card, quick actions and upload
 * banners, plus sections for on-this-day photos, pinned items and recent files. Build creates
 * every section from scratch and then calls ApplyLayout, which arranges them into one, two or
 * three columns based on the scroll viewer's width. After loading, the page listens to the shared
 * drive index, pin store and photo library, and on each change it refreshes only the affected
 * section on the dispatcher queue. Uploads, new folders, opening files and the toast all start
 * from here and report back through banners, dialogs or the toast.
 */
using CaldeTo.Core.Account;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Search;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.WebDav;
using CaldeTo.Core.Net;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;
using System.ComponentModel;

namespace CaldeTo.Views.Home;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// Fixed width of the first column in the two- and three-column layouts; the remaining columns
    /// share what is left.
    /// </summary>
    private const double SideWidth = 372;

    /// <summary>
    /// Shared session and singleton stores; the page subscribes to the last three while loaded and
    /// reads their current state on each refresh.
    /// </summary>
    private readonly AccountSession _session = App.Current.Session;
    private readonly DriveIndexService _driveIndex = DriveIndexService.Shared;
    private readonly PinStore _pins = PinStore.Shared;
    private readonly CaldeTo.Core.Photos.PhotoLibraryStore _library = CaldeTo.Core.Photos.PhotoLibraryStore.Shared;

    private ScrollViewer _scroll = null!;
    private Grid _content = null!;
    private Button _refresh = null!;
    private StackPanel _side = null!;
    private StackPanel _onThisDay = null!;
    private StackPanel _pinned = null!;
    private StackPanel _recents = null!;
    private StackPanel _banners = null!;
    private Grid _quickActions = null!;
    private ThisPC.AdaptiveGrid _memories = null!;
    private ThisPC.FlowPanel _pinChips = null!;
    private ContentControl _recentsBody = null!;
    private ProgressRing _recentsSpinner = null!;
    private Border _toast = null!;
    private TextBlock _toastText = null!;
    private DispatcherQueueTimerShim? _toastTimer;

    /// <summary>
    /// None means no arrangement has been applied yet, so the next ApplyLayout call always rebuilds
    /// the grid.
    /// </summary>
    private Layout _layout = Layout.None;
    /// <summary>
    /// Last width reported by the scroll viewer, used to choose the layout and the number of quick
    /// actions per row.
    /// </summary>
    private double _width;
    /// <summary>
    /// Zero until the quick actions are built, so the first UpdateQuickActions call always builds
    /// them.
    /// </summary>
    private int _quickPerRow;
    /// <summary>
    /// Photos whose modified day and month match today in an earlier year, computed by OnThisDay.
    /// </summary>
    private List<DavItem> _onThisDayItems = new();
    /// <summary>
    /// Uploads started from this page; each one shows as a banner until it completes or is
    /// dismissed.
    /// </summary>
    private readonly List<CaldeTo.Core.Transfers.Transfer> _uploads = new();
    /// <summary>
    /// Signature of the recents list last rendered, used to skip rebuilding when nothing changed.
    /// </summary>
    private string _recentsKey = "";

    public HomePage()
    {
        InitializeComponent();

        // A theme change while the page is shown rebuilds the whole tree, and Build starts by
        // applying the theme through SyncUi.UseTheme.
        ActualThemeChanged += (_, _) =>
        {
            if (IsLoaded) Build();
        };
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Build runs before the subscriptions, so every section exists before any change handler
        // can touch it.
        Build();
        _driveIndex.PropertyChanged += OnIndexChanged;
        _pins.PropertyChanged += OnPinsChanged;
        _library.PropertyChanged += OnLibraryChanged;
        // Asks the index and the photo library to refresh if needed; the library load is not
        // awaited and reports back through OnLibraryChanged.
        _driveIndex.RefreshIfStale(_session);
        if (_session.Client is { } c) _library.LoadIfNeededAsync(c);
        HomeHooks.HomeAppeared(this);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribing keeps the shared stores from holding and updating this page while it is
        // off screen.
        _driveIndex.PropertyChanged -= OnIndexChanged;
        _pins.PropertyChanged -= OnPinsChanged;
        _library.PropertyChanged -= OnLibraryChanged;
    }

    /// <summary>
    /// Each handler does its UI work on the page's dispatcher queue rather than directly in the
    /// event callback.
    /// </summary>
    private void OnIndexChanged(object? _, PropertyChangedEventArgs e)
        => DispatcherQueue.TryEnqueue(() => { RefreshRecents(); UpdateRefreshEnabled(); });

    private void OnPinsChanged(object? _, PropertyChangedEventArgs e)
        => DispatcherQueue.TryEnqueue(() => { RefreshPinned(); ApplyLayout(force: false); });

    private void OnLibraryChanged(object? _, PropertyChangedEventArgs e)
    {
        // Only Items and Loading matter here; other library properties are ignored.
        if (e.PropertyName == nameof(CaldeTo.Core.Photos.PhotoLibraryStore.Items))
            DispatcherQueue.TryEnqueue(() =>
            {
                // Recomputes the photo list first, because ApplyLayout depends on whether it is
                // empty.
                _onThisDayItems = OnThisDay(_library.Items);
                RefreshOnThisDay();
                ApplyLayout(force: false);
            });
        else if (e.PropertyName == nameof(CaldeTo.Core.Photos.PhotoLibraryStore.Loading))
            DispatcherQueue.TryEnqueue(UpdateRefreshEnabled);
    }

    // MARK: - Construcción
    private void Build()
    {
        ThisPC.SyncUi.UseTheme(this);
        // Clears the root completely, so calling Build again (for example on a theme change)
        // recreates every element and field.
        Root.Children.Clear();
        Root.RowDefinitions.Clear();
        Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var header = ThisPC.SyncUi.PageHeader(new TextBlock { Text = Loc.T("Inicio") }, out var tools);
        _refresh = ThisPC.SyncUi.ToolbarButton("\uE72C", Loc.T("Actualizar"), Loc.T("Actualizar recientes, fotos y espacio"), RefreshAll);
        tools.Children.Add(_refresh);
        Root.Children.Add(header);

        _side = new StackPanel { Spacing = 20 };
        _side.Children.Add(new HomeThisPCCard(SyncNow));
        _quickActions = new Grid { ColumnSpacing = 12, RowSpacing = 12 };
        _side.Children.Add(_quickActions);
        _banners = new StackPanel { Spacing = 20 };
        _side.Children.Add(_banners);
        // Resetting this forces ApplyLayout to refill the new, empty quick-actions grid.
        _quickPerRow = 0;

        _onThisDay = new StackPanel { Spacing = 12 };
        _onThisDay.Children.Add(HomeSectionHeader.Build(Loc.T("Tal día como hoy"), "\uE734"));
        _memories = new ThisPC.AdaptiveGrid { MinItemWidth = 116, MaxItemWidth = 170, Spacing = 10, RowSpacing = 10, Square = true };
        _onThisDay.Children.Add(_memories);

        _pinned = new StackPanel { Spacing = 12 };
        _pinned.Children.Add(HomeSectionHeader.Build(Loc.T("Fijados"), "\uE718"));
        _pinChips = new ThisPC.FlowPanel { Spacing = 8 };
        _pinned.Children.Add(_pinChips);

        _recents = new StackPanel { Spacing = 8 };
        var recentsHeader = new Grid();
        recentsHeader.Children.Add(HomeSectionHeader.Build(Loc.T("Recientes"), "\uE823"));
        _recentsSpinner = new ProgressRing { Width = 16, Height = 16, IsActive = true, HorizontalAlignment = HorizontalAlignment.Right };
        recentsHeader.Children.Add(_recentsSpinner);
        _recents.Children.Add(recentsHeader);
        _recentsBody = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch };
        _recents.Children.Add(_recentsBody);

        _content = new Grid { Padding = new Thickness(24), MaxWidth = 1560, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top };
        _scroll = new ScrollViewer
        {
            Content = new ThisPC.FillWidth(_content),
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // Applies the shared scroll setup from TestScroll to the scroll viewer.
        ThisPC.TestScroll.Apply(_scroll);
        // Every resize updates the stored width and re-checks the layout without forcing, so the
        // grid is only rearranged when the column count changes.
        _scroll.SizeChanged += (_, e) => { _width = e.NewSize.Width; ApplyLayout(false); };
        Grid.SetRow(_scroll, 1);
        Root.Children.Add(_scroll);

        BuildToast();
        BuildAccelerators();

        _onThisDayItems = OnThisDay(_library.Items);
        RefreshOnThisDay();
        RefreshPinned();
        RefreshRecents();
        RefreshBanners();
        UpdateRefreshEnabled();

        _layout = Layout.None;
        // ActualWidth can still be zero before the first measure, which gives the one-column
        // layout until SizeChanged reports the real width.
        _width = _scroll.ActualWidth;
        ApplyLayout(force: true);
    }

    private void ApplyLayout(bool force)
    {
        // Returns if Build has not yet created the content grid.
        if (_content is null) return;
        // Three columns are used only when the middle column would have content: today's memories
        // or at least one pin.
        bool secondary = _onThisDayItems.Count > 0 || _pins.Pins.Count > 0;
        // For example, width 1300 with pins gives Three, the same width with no memories or pins
        // gives Two, and width 700 gives One.
        var next = _width >= 1180 && secondary ? Layout.Three : _width >= 760 ? Layout.Two : Layout.One;
        // Quick actions use four per row in the narrow one-column layout and two per row next to
        // other columns, e.g. width 900 gives Two with a 2×2 grid.
        UpdateQuickActions(_width < 760 ? 4 : 2);
        // Quick actions are updated on every call, but the sections are only rearranged when the
        // layout changes or force is set.
        if (next == _layout && !force) return;
        _layout = next;

        // Each section is detached from the panel built by the previous layout, because an element
        // can have only one parent and adding it again would fail.
        foreach (var child in new FrameworkElement[] { _side, _onThisDay, _pinned, _recents })
            if (child.Parent is Panel p) p.Children.Remove(child);
        _content.Children.Clear();
        _content.ColumnDefinitions.Clear();

        switch (next)
        {
            case Layout.Three:
                _content.ColumnSpacing = 24;
                _content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SideWidth) });
                _content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                _content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                _content.Children.Add(_side);
                var middle = new StackPanel { Spacing = 28 };
                middle.Children.Add(_onThisDay);
                middle.Children.Add(_pinned);
                Grid.SetColumn(middle, 1);
                _content.Children.Add(middle);
                // Recents gets its own third column only in this layout.
                Grid.SetColumn(_recents, 2);
                _content.Children.Add(_recents);
                break;
            case Layout.Two:
                _content.ColumnSpacing = 24;
                _content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SideWidth) });
                _content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                _content.Children.Add(_side);
                var right = new StackPanel { Spacing = 28 };
                right.Children.Add(_onThisDay);
                right.Children.Add(_pinned);
                // Resets the column index left from the three-column layout, where recents was
                // placed in column 2.
                Grid.SetColumn(_recents, 0);
                right.Children.Add(_recents);
                Grid.SetColumn(right, 1);
                _content.Children.Add(right);
                break;
            default:
                var stack = new StackPanel { Spacing = 28 };
                stack.Children.Add(_side);
                stack.Children.Add(_onThisDay);
                stack.Children.Add(_pinned);
                Grid.SetColumn(_recents, 0);
                stack.Children.Add(_recents);
                _content.Children.Add(stack);
                break;
        }
        // Top alignment keeps the sections from stretching to the row height of the tallest
        // column.
        foreach (var child in new FrameworkElement[] { _side, _onThisDay, _pinned, _recents })
            child.VerticalAlignment = VerticalAlignment.Top;
    }

    private void UpdateQuickActions(int perRow)
    {
        // Rebuilding only when the count changes keeps the tiles from being recreated on every
        // resize.
        if (perRow == _quickPerRow) return;
        _quickPerRow = perRow;
        // The single row of four is taller (108) than each of the two rows of two (92).
        double height = perRow == 4 ? 108 : 92;
        _quickActions.Children.Clear();
        _quickActions.ColumnDefinitions.Clear();
        _quickActions.RowDefinitions.Clear();
        for (int c = 0; c < perRow; c++)
            _quickActions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Row count assumes four actions: 4/4 gives one row, 4/2 gives two.
        for (int r = 0; r < 4 / perRow; r++)
            _quickActions.RowDefinitions.Add(new RowDefinition { Height = new GridLength(height) });

        var specs = new (string Glyph, string Title, string? Hint, string Tip, Action Click)[]
        {
            ("\uE721", Loc.T("Buscar"), Loc.T(""), Loc.T("Buscar en fotos y archivos"),
             () => AppNavigator.Shared.ShowSearch = true),
            ("\uE898", Loc.T("Subir archivo"), Loc.T(""), Loc.T("Elige archivos del PC para subirlos a tu nube"),
             ChooseFilesToUpload),
            ("\uE8F4", Loc.T("Nueva carpeta"), Loc.T("Ctrl+Mayús+N"), Loc.T("Crea una carpeta en tu nube"),
             ChooseNewFolderParent),
            ("\uE977", Loc.T("Añadir carpeta a Este PC"), null, Loc.T("Elige una carpeta del PC para guardarla en tu nube"),
             () => ThisPC.PcFolderPicker.Choose(null)),
        };
        for (int i = 0; i < specs.Length; i++)
        {
            var spec = specs[i];
            var action = new HomeQuickAction(spec.Glyph, spec.Title, spec.Hint, spec.Click);
            ToolTipService.SetToolTip(action, spec.Tip);
            // Tiles fill row by row; with two per row, action index 3 goes to column 1, row 1.
            Grid.SetColumn(action, i % perRow);
            Grid.SetRow(action, i / perRow);
            _quickActions.Children.Add(action);
        }
    }

    // MARK: - Atajos
    private void BuildAccelerators()
    {
        KeyboardAccelerators.Clear();
        Accel(VirtualKey.U, VirtualKeyModifiers.Control, ChooseFilesToUpload);
        Accel(VirtualKey.N, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, ChooseNewFolderParent);
        Accel(VirtualKey.R, VirtualKeyModifiers.Control, () => { if (_refresh.IsEnabled) RefreshAll(); });
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
    }

    // MARK: - Recordatorios
    private static List<DavItem> OnThisDay(IReadOnlyList<DavItem> items)
    {
        // Matches use local time, so an item modified on today's day and month in an earlier year
        // is kept, while one from this year is not.
        var today = DateTime.Now;
        return items
            .Where(i =>
            {
                if (!i.Modified.HasValue) return false;
                var d = i.Modified.Value.ToLocalTime();
                return d.Day == today.Day && d.Month == today.Month && d.Year < today.Year;
            })
            .ToList();
    }

    private void RefreshOnThisDay()
    {
        var shown = _onThisDayItems;
        _onThisDay.Visibility = shown.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        _memories.Children.Clear();
        // At most 18 tiles are shown, but each tile opens the viewer over the full list, so paging
        // can reach items past the first 18.
        foreach (var item in shown.Take(18))
        {
            var tile = new HomeMemoryTile(item);
            var captured = item;
            tile.Click += (_, _) => OpenMedia(captured, shown);
            var flyout = new MenuFlyout();
            var open = new MenuFlyoutItem { Text = Loc.T("Abrir") };
            open.Click += (_, _) => OpenMedia(captured, shown);
            var reveal = new MenuFlyoutItem { Text = Loc.T("Mostrar en Archivos") };
            reveal.Click += (_, _) => AppNavigator.Shared.OpenFiles(captured.ParentPath);
            flyout.Items.Add(open);
            flyout.Items.Add(reveal);
            tile.ContextFlyout = flyout;
            _memories.Children.Add(tile);
        }
    }

    private static void OpenMedia(DavItem item, IReadOnlyList<DavItem> list)
    {
        var medias = list.ToList();
        // If the item is not found, the index is -1 and Math.Max opens the viewer at the first
        // item.
        int index = medias.FindIndex(i => i.RelPath == item.RelPath);
        Views.Viewer.MediaViewer.Open(list, Math.Max(0, index));
    }

    // MARK: - Fijados
    private void RefreshPinned()
    {
        var pins = _pins.Pins;
        // Hides the pinned section when there are no pins; ApplyLayout also drops the three-column
        // layout unless there are memories.
        _pinned.Visibility = pins.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        _pinChips.Children.Clear();
        foreach (var pin in pins)
        {
            var chip = new HomePinChip(pin);
            var captured = pin;
            chip.Click += (_, _) => Open(captured);
            var flyout = new MenuFlyout();
            var open = new MenuFlyoutItem { Text = Loc.T("Abrir") };
            open.Click += (_, _) => Open(captured);
            var reveal = new MenuFlyoutItem { Text = Loc.T("Mostrar en Archivos") };
            reveal.Click += (_, _) => AppNavigator.Shared.OpenFiles(captured.ParentFolder);
            var remove = new MenuFlyoutItem
            {
                Text = Loc.T("Quitar de Inicio"),
                Icon = new FontIcon { Glyph = "\uE77A" },
                Foreground = new SolidColorBrush(ThisPC.SyncUi.RedColor),
            };
            // Removing a pin raises the store's change event, which rebuilds these chips and
            // re-checks the layout.
            remove.Click += (_, _) => _pins.Remove(captured);
            flyout.Items.Add(open);
            flyout.Items.Add(reveal);
            flyout.Items.Add(new MenuFlyoutSeparator());
            flyout.Items.Add(remove);
            chip.ContextFlyout = flyout;
            _pinChips.Children.Add(chip);
        }
    }

    // MARK: - Recientes
    private void RefreshRecents()
    {
        if (_recentsBody is null) return;
        // Shows up to ten of the index's most recent files; the spinner appears whenever the index
        // is refreshing.
        var recents = _driveIndex.RecentFiles(10);
        _recentsSpinner.Visibility = _driveIndex.IsRefreshing ? Visibility.Visible : Visibility.Collapsed;
        // The signature joins path, Unix modified time and size for each file, plus whether the
        // list is empty during a refresh, e.g. a.txt:100:5|b.txt:200:7|False.
        string key = string.Join("|", recents.Select(f => $"{f.RelPath}:{f.Modified?.ToUnixTimeSeconds()}:{f.Size}"))
                     + "|" + (recents.Count == 0 && _driveIndex.IsRefreshing);
        // An unchanged signature skips the rebuild unless nothing has been rendered yet, as
        // happens after Build replaces the content control.
        if (key == _recentsKey && _recentsBody.Content is not null) return;
        _recentsKey = key;

        // With no files, the note tells apart an index still refreshing from one that has no files
        // at all.
        if (recents.Count == 0)
        {
            var note = ThisPC.SyncUi.Text(
                _driveIndex.IsRefreshing ? Loc.T("Actualizando índice…") : Loc.T("Todavía no hay archivos en tu nube"),
                13, null, ThisPC.SyncUi.Secondary, 1, TextTrimming.CharacterEllipsis);
            note.HorizontalAlignment = HorizontalAlignment.Center;
            note.VerticalAlignment = VerticalAlignment.Center;
            _recentsBody.Content = ThisPC.SyncUi.Card(new Grid { MinHeight = 56, Children = { note } }, 16, 12);
            return;
        }
        var list = new StackPanel();
        for (int i = 0; i < recents.Count; i++)
        {
            var file = recents[i];
            var row = new HomeFileRow(file);
            row.Click += (_, _) => Open(file, recents);
            row.ContextFlyout = FileMenu(file, recents);
            list.Children.Add(row);
            // Dividers go between rows only, never after the last one.
            if (i < recents.Count - 1) list.Children.Add(ThisPC.SyncUi.Divider(54));
        }
        _recentsBody.Content = ThisPC.SyncUi.Card(list, 16, 6);
    }

    /// <summary>
    /// Builds the context menu for a recent file; the pin entry reflects the pin state when the
    /// menu is created and toggles it through the pin store.
    /// </summary>
    private MenuFlyout FileMenu(IndexedFile file, IReadOnlyList<IndexedFile> list)
    {
        var flyout = new MenuFlyout();
        var open = new MenuFlyoutItem { Text = Loc.T("Abrir") };
        open.Click += (_, _) => Open(file, list);
        var reveal = new MenuFlyoutItem { Text = Loc.T("Mostrar en Archivos") };
        reveal.Click += (_, _) => AppNavigator.Shared.OpenFiles(file.ParentFolder);
        flyout.Items.Add(open);
        flyout.Items.Add(reveal);
        flyout.Items.Add(new MenuFlyoutSeparator());
        bool pinned = _pins.IsPinned(file.RelPath);
        var pinItem = new MenuFlyoutItem
        {
            Text = pinned ? Loc.T("Quitar de Inicio") : Loc.T("Fijar en Inicio"),
            Icon = new FontIcon { Glyph = pinned ? "\uE77A" : "\uE718" },
        };
        pinItem.Click += (_, _) => _pins.Toggle(file.RelPath, file.IsFolder);
        flyout.Items.Add(pinItem);
        return flyout;
    }

    private void Open(IndexedFile file, IReadOnlyList<IndexedFile> list)
    {
        // Folders open in the file browser; media files open in the viewer over only the media
        // items of the same list, and other files go to the quick preview.
        if (file.IsFolder) { AppNavigator.Shared.OpenFiles(file.RelPath); return; }
        var item = file.ToDavItem();
        if (item.IsMedia)
            OpenMedia(item, list.Select(f => f.ToDavItem()).Where(i => i.IsMedia).ToList());
        else QuickLook(item);
    }

    private void Open(PinnedItem pin)
    {
        if (pin.IsFolder) { AppNavigator.Shared.OpenFiles(pin.RelPath); return; }
        // Uses the index entry for full metadata when the pinned path is still indexed, otherwise
        // a minimal item with size 0.
        var item = _driveIndex.Files.FirstOrDefault(f => f.RelPath == pin.RelPath)?.ToDavItem() ??
                   new DavItem { RelPath = pin.RelPath, Name = pin.Name, IsFolder = false, Size = 0 };
        // A pinned media file opens in the viewer as a one-item list.
        if (item.IsMedia) Views.Viewer.MediaViewer.Open(new[] { item }, 0);
        else QuickLook(item);
    }

    private void QuickLook(DavItem item)
    {
        // Does nothing without a signed-in client.
        var client = _session.Client; if (client == null) return;
        string folder = Views.Files.FilesTemp.Preview;
        // Mirrors the remote path under the preview temp folder, converting '/' to the local
        // separator; the download callback shows the quick preview.
        string dest = System.IO.Path.Combine(folder, item.RelPath.Replace('/', System.IO.Path.DirectorySeparatorChar));
        Core.Transfers.TransferQueue.Shared.EnqueueDownload(client, item, dest, Views.Common.QuickPreview.Show);
    }

    // MARK: - Subir
    private async void ChooseFilesToUpload()
    {
        var files = ThisPC.SystemPicker.Choose(pickFolders: false, button: Loc.T("Subir"));
        // Returns if the picker was cancelled, nothing was chosen, or the page is not attached to
        // a window.
        if (files is null || files.Count == 0 || XamlRoot is null) return;
        // The destination picker subtitle is the file name for one file, or a count such as "3
        // elementos" for several.
        string name = files.Count == 1 ? System.IO.Path.GetFileName(files[0]) : Loc.F("%lld elementos", files.Count);
        string? destination = await Views.Files.DestinationPicker.PickAsync(XamlRoot, Loc.T("Subir a…"), Loc.T("Subir aquí"), subtitle: name);
        if (destination is null) return;
        // Only a single file goes through the preview dialog, which can rename it; a null result
        // means the user cancelled.
        if (files.Count == 1)
        {
            string? newName = await Views.Files.UploadPreview.ShowAsync(XamlRoot, files[0], destination);
            if (newName != null) Upload(files[0], newName, destination);
        }
        else
        {
            // Several files upload under their own names, and one toast covers the whole batch.
            foreach (var file in files) Upload(file, System.IO.Path.GetFileName(file), destination);
            ShowToast(Loc.F("Subiendo %lld archivos…", files.Count));
        }
    }

    public void Upload(string path, string finalName, string destination)
    {
        var client = _session.Client; if (client == null) return;
        string source = path;
        // A different final name is applied by copying the file into a new folder under the app
        // temp path, named with an upper-case GUID, so the upload carries the new name.
        if (finalName != System.IO.Path.GetFileName(path))
        {
            try
            {
                string folder = AppPaths.Ensure(System.IO.Path.Combine(AppPaths.Temp, Guid.NewGuid().ToString().ToUpperInvariant()));
                string dest = System.IO.Path.Combine(folder, finalName);
                System.IO.File.Copy(path, dest);
                source = dest;
            }
            catch (Exception ex) { Log.Write("Home", $"no se pudo preparar la copia renombrada: {ex.Message}"); }
        }
        // Declared before the call so the completion callback can refer to the transfer; the null
        // check covers the callback running before EnqueueUpload has returned.
        Core.Transfers.Transfer? started = null;
        started = Core.Transfers.TransferQueue.Shared.EnqueueUpload(client, source, destination,
            System.IO.Path.GetFileName(source), () =>
            {
                if (started is not null) RemoveBanner(started);
                ShowToast(Loc.T("Subida completada"));
                _driveIndex.Refresh(_session);
                _ = _session.RefreshQuotaAsync();
            });
        // Registers the transfer and redraws the banners so progress shows right away.
        _uploads.Add(started);
        RefreshBanners();
    }

    private void RemoveBanner(Core.Transfers.Transfer transfer)
    {
        _uploads.Remove(transfer);
        RefreshBanners();
    }

    private void RefreshBanners()
    {
        // Returns if Build has not yet created the banner panel.
        if (_banners is null) return;
        _banners.Children.Clear();
        foreach (var t in _uploads)
            _banners.Children.Add(new HomeUploadBanner(t, () => RemoveBanner(t)));
        _banners.Visibility = _uploads.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    // MARK: - Nueva carpeta
    private async void ChooseNewFolderParent()
    {
        // A content dialog needs the page's XamlRoot, so nothing happens while the page is
        // detached.
        if (XamlRoot is null) return;
        var parent = await Views.Files.DestinationPicker.PickAsync(XamlRoot, Loc.T("Elegir carpeta"), Loc.T("Elegir"));
        if (parent is null) return;
        var box = new TextBox { PlaceholderText = Loc.T("Nombre"), Width = 260 };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Loc.F("Nueva carpeta en /%@", parent),
            Content = box,
            PrimaryButtonText = Loc.T("Crear"),
            CloseButtonText = Loc.T("Cancelar"),
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
        };
        // Create stays disabled until the name passes IsValidName, which matches the check
        // CreateFolder applies again.
        box.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = IsValidName(box.Text);
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await CreateFolder(parent, box.Text.Trim(' '));
    }

    /// <summary>
    /// Only spaces are trimmed; a name of only spaces or one containing '/' is rejected, so "  "
    /// and "a/b" are both invalid.
    /// </summary>
    private static bool IsValidName(string name)
    {
        string trimmed = name.Trim(' ');
        return trimmed.Length > 0 && !trimmed.Contains('/');
    }

    private async Task CreateFolder(string parent, string name)
    {
        if (!IsValidName(name) || _session.Client is not { } client) return;
        // An empty parent means the root, giving just the name; otherwise the path is parent/name.
        string path = parent.Length == 0 ? name : $"{parent}/{name}";
        try
        {
            // Waits on NextcloudTunnel when needed, then creates the folder with MKCOL, refreshes
            // the index and opens the new folder.
            await NextcloudTunnel.WaitIfNeededAsync();
            await client.MkcolAsync(path);
            _driveIndex.Refresh(_session);
            AppNavigator.Shared.OpenFiles(path);
        }
        catch (Exception ex)
        {
            // Errors are shown in a dialog only while the page is still attached; otherwise they
            // are dropped.
            if (XamlRoot is null) return;
            var dialog = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = Loc.T("Error"),
                Content = TransportErrors.Describe(ex),
                CloseButtonText = Loc.T("Aceptar"),
            };
            await dialog.ShowAsync();
        }
    }

    // MARK: - Acciones
    private void SyncNow()
    {
        // Starts a sync through SyncCenter and also refreshes the index, quota and photo library
        // shown here.
        Core.Sync.SyncCenter.Shared.SyncNow();
        RefreshAll();
    }

    private void RefreshAll()
    {
        _driveIndex.Refresh(_session);
        // The library load is not awaited; its progress reaches the page through the library's
        // Loading change event.
        _ = LoadLibraryAsync();
    }

    private void UpdateRefreshEnabled()
    {
        // Returns if Build has not yet created the refresh button.
        if (_refresh is not null)
            _refresh.IsEnabled = !_driveIndex.IsRefreshing || !_library.Loading;
    }

    // MARK: - Aviso flotante
    private void BuildToast()
    {
        _toastText = new TextBlock { FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.Medium, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 };
        _toast = new Border
        {
            Child = _toastText,
            Padding = new Thickness(14, 8, 14, 8),
            CornerRadius = new CornerRadius(12),
            Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AcrylicInAppFillColorDefaultBrush"],
            BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SurfaceStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 14),
            IsHitTestVisible = false,
            Opacity = 0,
            Translation = new System.Numerics.Vector3(0, 30, 0),
            OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(250) },
            TranslationTransition = new Vector3Transition { Duration = TimeSpan.FromMilliseconds(250) },
        };
        // Placed in the same row as the scroll viewer and added after it, so it overlays the page
        // content at the bottom.
        Grid.SetRow(_toast, 1);
        Root.Children.Add(_toast);
    }

    public void ShowToast(string message)
    {
        if (_toast is null) return;
        _toastText.Text = message;
        _toast.Opacity = 1;
        _toast.Translation = new System.Numerics.Vector3(0, 0, 0);
        // Stopping the previous timer keeps an earlier toast from hiding a newer message too soon.
        _toastTimer?.Stop();
        _toastTimer = new DispatcherQueueTimerShim(DispatcherQueue, TimeSpan.FromSeconds(2.5), () =>
        {
            _toast.Opacity = 0;
            _toast.Translation = new System.Numerics.Vector3(0, 30, 0);
        });
    }

    private async Task LoadLibraryAsync()
    {
        // The quota is refreshed first, then the photo library if a client is available.
        await _session.RefreshQuotaAsync();
        if (_session.Client is { } client) await _library.RefreshAsync(client);
    }

    private void Accel(VirtualKey key, VirtualKeyModifiers modifiers, Action action)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        accelerator.Invoked += (_, args) =>
        {
            // Marking the key press handled keeps it from being processed further after the action
            // runs.
            args.Handled = true;
            action();
        };
        KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// Wraps a one-shot dispatcher timer that runs its action on the queue's thread once, after the
    /// given delay, and can be cancelled with Stop.
    /// </summary>
    private sealed class DispatcherQueueTimerShim
    {
        private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _timer;

        public DispatcherQueueTimerShim(Microsoft.UI.Dispatching.DispatcherQueue queue, TimeSpan after, Action action)
        {
            _timer = queue.CreateTimer();
            _timer.Interval = after;
            _timer.IsRepeating = false;
            _timer.Tick += (_, _) => action();
            _timer.Start();
        }

        public void Stop() => _timer.Stop();
    }

    private enum Layout { None, One, Two, Three }
}
