using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.WebDav;
using CaldeTo.Core.Net;
using CaldeTo.Core.Photos;
using CaldeTo.Core.Account;
using CaldeTo.Views.Common;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace CaldeTo.Views.Files;

/// <summary>A carpeta del servidor como si fuera la del Finder. El chrome de Fluent
/// no tiene el peso de marca de Tahoe — por eso esta página habla con sólo dos cosas:
/// tipografía y ritmo de separación. Lo demás se calla.</summary>
public sealed partial class FilesPage : Page
{
    /// <summary>
    /// Membership is case-sensitive because the set uses the default string comparer.
    /// </summary>
    public static readonly HashSet<string> HiddenRootFolders =
        new() { "thumb" };

    /// <summary>
    /// Loads CurrentRel in two phases: any cached listing is painted at once, then the server
    /// listing replaces it. A newer call cancels the previous one through _loadCts, and results for
    /// a folder the user has already left are dropped.
    /// </summary>
    private async Task LoadAsync()
    {
        var client = Client;
        if (client == null) return;
        string rel = CurrentRel;
        // La caché de sesión evita RETRASAR la pintura: si la carpeta ya se visitó, se
        // enseña al instante y la red la actualiza después.
        if (_loadedPath != rel)
        {
            if (FolderListingCache.Get(rel, client) is { } cached)
            {
                _items = cached;
                _loadedPath = rel;
            }
            else { _items = []; _loadedPath = null; }
            _loadError = null;
            Refresh();
        }
        // Cancels the load still in flight before starting this one. The local cts is captured so
        // the checks after the awaits test this call's own token, not whichever one _loadCts holds
        // by then.
        _loadCts?.Cancel();
        var cts = new CancellationTokenSource();
        _loadCts = cts;
        try
        {
            await NextcloudTunnel.WaitIfNeededAsync();
            // ListAsync fuera del hilo de UI: parsear aquí el XML del PROPFIND bloquearía la app.
            var raw = await Task.Run(() => client.ListAsync(rel, cts.Token), cts.Token);
            // This check must come before any write to _items; otherwise a slow response for an
            // earlier folder would overwrite the listing of the folder now shown.
            if (rel != CurrentRel || cts.IsCancellationRequested) return;   // ya navegó a otro sitio
            // At the root (rel is empty) folders named in HiddenRootFolders are dropped; deeper
            // levels keep them. Names ending in ".part" are filtered at every level, with an
            // ordinal, case-sensitive match.
            var items = raw.Where(i => (rel.Length > 0 || !i.IsFolder || !HiddenRootFolders.Contains(i.Name))
                                       && !i.Name.EndsWith(".part", StringComparison.Ordinal)).ToList();
            _items = items;
            _loadedPath = rel;
            _loadError = null;
            // The filtered list is what gets cached, so a later cache hit shows the same rows as
            // this load.
            FolderListingCache.Set(rel, items, client);
            Refresh();
            // Runs after Refresh so the row for the pending item already exists in _rowCache when
            // it is scrolled to.
            ApplyPendingReveal();
        }
        catch (Exception ex)
        {
            // A failure for a folder already left, or for a superseded call, is ignored just like
            // a late success.
            if (rel != CurrentRel || cts.IsCancellationRequested) return;
            // Aunque falle, la petición de revelar se da por atendida: conservarla la
            // aplicaría más tarde en otra carga.
            if (FilesRevealRequest.Pending is { } pending && DavPath.ParentOf(pending) == rel)
                FilesRevealRequest.Pending = null;
            // With rows on screen (for example, from the cache) they are kept and the error is
            // only a toast. _loadError is shown only when the list is empty.
            if (_items.Count == 0)
            {
                // Sin nada que mostrar el fallo es información, no un toast.
                _loadError = TransportErrors.Describe(ex);
                Refresh();
            }
            else ShowToast(Loc.F("No se pudo actualizar: %@", TransportErrors.Describe(ex)));
        }
    }

    /// <summary>
    /// Fire-and-forget: LoadAsync catches its own exceptions, so the discarded task does not fault
    /// unobserved on a network error.
    /// </summary>
    private void Reload() => _ = LoadAsync();

    /// <summary>Una petición pendiente de revelar un elemento se atiende cuando carga la
    /// carpeta que lo contiene: se limpia la búsqueda, se selecciona y se desplaza hasta él.</summary>
    private void ApplyPendingReveal()
    {
        var pending = FilesRevealRequest.Pending;
        // Only a request whose parent is the current folder is consumed; one for another folder
        // waits for that folder's load.
        if (pending == null || DavPath.ParentOf(pending) != CurrentRel) return;
        FilesRevealRequest.Pending = null;
        if (_searchText.Length > 0)            // escondería la fila que se busca
        {
            _searchText = "";
            SearchBox.Text = "";
        }
        _selection.Clear();
        // The item is selected only if it exists in the listing. The scroll below still needs its
        // row to be visible after the search was cleared.
        if (_items.Any(i => i.RelPath == pending)) _selection.Add(pending);
        Refresh();
        if (_rowCache.TryGetValue(pending, out var row)) ScrollIntoView(row);
    }

    /// <summary>
    /// Folders in `folders` drop only their own cached listing; each path in touchedPaths drops its
    /// whole subtree, as a moved or deleted folder takes its descendants with it.
    /// </summary>
    private void Invalidate(IEnumerable<string> folders, IEnumerable<string> touchedPaths = null)
    {
        var dirs = folders.ToList();
        var paths = touchedPaths?.ToList() ?? [];
        foreach (var rel in dirs) FolderListingCache.Invalidate(rel);
        foreach (var rel in paths) FolderListingCache.InvalidateTree(rel);
        // La biblioteca de fotos se alimenta de Photos/: un cambio ahí la refresca.
        if (dirs.Concat(paths).Any(p => RemotePath.IsInside(p, "Photos")) && Client is { } client)
            RemoteFileActions.RefreshPhotoLibrary(client);
    }

    /// <summary>La carpeta que sostiene un directorio sincronizado no se toca ni se mueve
    /// ni se borra: rompería la réplica.</summary>
    private static bool IsSyncProtected(DavItem item)
    {
        // Files are never protected; only folders can hold a synced replica.
        if (!item.IsFolder) return false;
        // Las carpetas de copia de seguridad, la raíz remota de la sincronización y las
        // que son destino de una carpeta sincronizada.
        if (item.RelPath is "Backup Mac" or "Backup PC" || (FilesSyncInfo.RemoteRoot is { } remote && item.RelPath == remote)
            || FilesSyncInfo.SourceFor(item.RelPath) != null)
            return true;
        return false;
    }

    /// <summary>Lo que se ve ahora: el filtro de SearchBox y el orden de _sort.</summary>
    private IEnumerable<DavItem> VisibleItems
    {
        get
        {
            // An empty search shows every item. Sorting always runs on a copy, so _items keeps the
            // server order.
            IEnumerable<DavItem> shown = _searchText.Length == 0
                ? _items
                : _items.Where(i => TextMatch.Contains(i.Name, _searchText));
            var list = shown.ToList();
            list.Sort(_sort.Compare);
            return list;
        }
    }

    /// <summary>
    /// Goes through _rows, so selected ids that are hidden by the search are not returned.
    /// </summary>
    private List<DavItem> SelectedItems
        => _rows.Where(r => _selection.Contains(r.Id)).Select(r => r.Item).ToList();

    private List<DavItem> Resolve(IEnumerable<string> ids)
    {
        var set = ids.ToHashSet();
        return _rows.Where(r => set.Contains(r.Id)).Select(r => r.Item).ToList();
    }

    // --- Pintado ------------------------------------------------------

    private void Refresh()
    {
        // Primero las filas, que ya conocen su orden definitivo; las zonas de pintado
        // sólo reflejan lo que están mostrando (independiente de qué modo está visible).
        UpdateRows();
        // Must follow UpdateRows: the placeholder choice reads _rows.Count to tell "no results"
        // apart from "empty folder".
        UpdateContentState();
        UpdateChrome();
    }

    private void UpdateRows()
    {
        // Rows are keyed by RelPath, so an item that reappears reuses its FileRow and keeps its
        // visual state.
        var visible = VisibleItems.ToList();
        var wanted = visible.Select(i => i.RelPath).ToHashSet();

        // Fuera las filas de elementos que ya no existen — las demás se reaprovechan.
        foreach (var key in _rowCache.Keys.Where(k => !_items.Any(i => i.RelPath == k)).ToList())
            _rowCache.Remove(key);

        var targets = new List<FileRow>(visible.Count);
        foreach (var item in visible)
        {
            if (_rowCache.TryGetValue(item.RelPath, out var row)) row.Update(item);
            else { row = new FileRow(item, _columns); _rowCache[item.RelPath] = row; }
            row.SyncSource = item.IsFolder ? FilesSyncInfo.SourceFor(item.RelPath) : null;
            targets.Add(row);
        }
        // La selección sólo conserva lo que sigue en _items.
        _selection.IntersectWith(_items.Select(i => i.RelPath));

        // Set while _rows is changed so that selection handlers on the views can ignore the
        // changes this rebuild causes.
        _updatingRows = true;
        try
        {
            // Quitar primero lo que sobra, y reordenar con el mínimo de movimientos — una fila
            // recolocada es justo lo que hace parpadear la lista al actualizar.
            for (int i = _rows.Count - 1; i >= 0; i--)
                if (!wanted.Contains(_rows[i].Id)
                    || !ReferenceEquals(_rowCache.GetValueOrDefault(_rows[i].Id), _rows[i]))
                    _rows.RemoveAt(i);
            for (int i = 0; i < targets.Count; i++)
            {
                if (i < _rows.Count && ReferenceEquals(_rows[i], targets[i])) continue;
                int existing = _rows.IndexOf(targets[i]);
                // A target found later in the list is moved up; one not present (IndexOf gives -1)
                // is inserted. Rows before i are already in place, so existing is never less than
                // i.
                if (existing > i) _rows.Move(existing, i);
                else _rows.Insert(i, targets[i]);
            }
            while (_rows.Count > targets.Count) _rows.RemoveAt(_rows.Count - 1);
        }
        finally { _updatingRows = false; }
        SyncSelectionToViews();
    }

    /// <summary>La carpeta puede estar vacía porque todavía no se ha cargado nada, porque
    /// la carga ha fallado o de verdad no hay nada; y una búsqueda puede no dar resultados.
    /// Cada caso tiene su propio mensaje.</summary>
    private void UpdateContentState()
    {
        UIElement placeholder = null;

        // The order of these checks matters. An error wins only when there is nothing cached to
        // show. The spinner covers a folder whose listing hasn't arrived yet, so "Carpeta vacía"
        // never flashes before the first load.
        if (_loadError != null && _items.Count == 0)
        {
            var errorView = new EmptyState
            {
                Glyph = "\uE7BA",
                TitleKey = "No se pudo abrir la carpeta",
                Detail = _loadError
            };
            var retryButton = new Button { Content = Loc.T("Reintentar"), Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            retryButton.Click += (_, _) => Reload();
            errorView.Actions.Add(retryButton);
            placeholder = errorView;
        }
        else if (_loadedPath != CurrentRel && _items.Count == 0)
        {
            // Carpeta distinta y aún sin contenido: no enseñar aún el «vacía» erróneo.
            placeholder = new ProgressRing { IsActive = true, Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }
        else if (_items.Count == 0)
        {
            var emptyView = new EmptyState
            {
                Glyph = "\uE8B7",
                TitleKey = "Carpeta vacía",
                Detail = Loc.T("Arrastra archivos aquí o pulsa Subir para añadirlos.")
            };
            var uploadButton = new Button { Content = Loc.T("Subir archivos…") };
            uploadButton.Click += (_, _) => PickUploadAsync();
            emptyView.Actions.Add(uploadButton);
            placeholder = emptyView;
        }
        else if (_rows.Count == 0)
        {
            placeholder = new EmptyState
            {
                Glyph = "\uE721",
                Title = Loc.F("Sin resultados para «%@»", _searchText),
                Detail = Loc.T("Comprueba la ortografía o prueba con una nueva búsqueda.")
            };
        }

        StateHost.Children.Clear();
        if (placeholder != null)
        {
            StateHost.Children.Add(placeholder);
            StateHost.Visibility = Visibility.Visible;
            ListHost.Visibility = Visibility.Collapsed;
            IconsHost.Visibility = Visibility.Collapsed;
        }
        else
        {
            StateHost.Visibility = Visibility.Collapsed;
            // The hidden view is collapsed rather than rebuilt; both views read the same _rows.
            ListHost.Visibility = _viewMode == FilesViewMode.List ? Visibility.Visible : Visibility.Collapsed;
            IconsHost.Visibility = _viewMode == FilesViewMode.Icons ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void UpdateChrome()
    {
        TitleText.Text = _path.Count > 0 ? _path[^1] : Loc.T("Archivos");
        // Ruta entera bajo el título, al estilo del Finder.
        SubtitleText.Text = "/" + CurrentRel;

        BackButton.IsEnabled = _backStack.Count > 0;
        ForwardButton.IsEnabled = _forwardStack.Count > 0;

        // Sólo si de verdad cambió la ruta: asignar las migas reconstruye sus botones.
        if (!_breadcrumb.Segments.SequenceEqual(_path)) _breadcrumb.Segments = [.. _path];
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // Counts and totals use visible rows only. The byte total skips folders, and the size part
        // is omitted when the total is 0 (for example, with only folders selected).
        var selected = _rows.Where(r => _selection.Contains(r.Id)).ToList();
        if (selected.Count > 0)
        {
            var label = Loc.F("%lld de %lld seleccionados", selected.Count, _rows.Count);
            var bytes = selected.Where(r => !r.IsFolder).Sum(r => r.Item.Size);
            StatusText.Text = bytes > 0 ? $"{label}  ·  {Format.Bytes(bytes)}" : label;
        }
        else StatusText.Text = Loc.F("%lld elementos", _rows.Count);
    }

    // --- Avisos del resto de la app ------------------------------------

    private void OnSyncChanged()
    {
        // Puede llegar desde otro hilo: las filas se tocan en el de UI.
        UiThread.Run(() =>
        {
            // Iterates over all cached rows, including those hidden by a search, so they are right
            // when they reappear.
            foreach (var row in _rowCache.Values) row.SyncSource = row.IsFolder ? FilesSyncInfo.SourceFor(row.Id) : null;
        });
    }

    private void OnLibraryChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Si la biblioteca cambió con el visor abierto desde aquí, la carpeta actual
        // puede haber cambiado también: se vuelve a leer.
        if (e.PropertyName != nameof(PhotoLibraryStore.Items) || !_viewerOpenedHere) return;
        // The cache entry is dropped first; otherwise LoadAsync would paint the stale cached
        // listing before fetching.
        FolderListingCache.Invalidate(CurrentRel);
        Reload();
    }

    // --- Eventos de la cabecera ---------------------------------------

    private void SetupToolbar()
    {
        ToolTipService.SetToolTip(BackButton, Loc.T("Atrás (Alt+←)"));
        ToolTipService.SetToolTip(ForwardButton, Loc.T("Adelante (Alt+→)"));
        SearchBox.PlaceholderText = Loc.T("Buscar");
        ToolTipService.SetToolTip(ViewSegment, Loc.T("Ver como lista o como iconos"));
        ToolTipService.SetToolTip(ListModeButton, Loc.T("Lista"));
        ToolTipService.SetToolTip(IconsModeButton, Loc.T("Iconos"));
        ToolTipService.SetToolTip(SortButton, Loc.T("Ordenar por"));
        ToolTipService.SetToolTip(ActionsButton, Loc.T("Acciones con lo seleccionado"));
        ToolTipService.SetToolTip(UploadButton, Loc.T("Subir archivos a esta carpeta"));
        ToolTipService.SetToolTip(NewFolderButton, Loc.T("Nueva carpeta (Ctrl+Mayús+N)"));
        ToolTipService.SetToolTip(RefreshButton, Loc.T("Actualizar (F5)"));
    }

    private void OnBackClick(object sender, RoutedEventArgs e) => GoBack();

    private void OnForwardClick(object sender, RoutedEventArgs e) => GoForward();

    private void OnUploadClick(object sender, RoutedEventArgs e) => PickUploadAsync();

    private void OnNewFolderClick(object sender, RoutedEventArgs e) => ShowNewFolderDialog();

    private void OnRefreshClick(object sender, RoutedEventArgs e) => Reload();

    private void OnListModeClick(object sender, RoutedEventArgs e) => SetViewMode(FilesViewMode.List);
    private void OnIconsModeClick(object sender, RoutedEventArgs e) => SetViewMode(FilesViewMode.Icons);

    private void SetViewMode(FilesViewMode mode)
    {
        // SyncSelectionToViews runs last, so the now-visible view receives the selection after its
        // host is shown.
        _viewMode = mode;
        // Recordado entre visitas.
        AppSettings.Set("files.viewMode", mode == FilesViewMode.Icons ? "icons" : "list");
        ApplyViewMode();
        UpdateContentState();
        SyncSelectionToViews();
    }

    private void ApplyViewMode()
    {
        bool icons = _viewMode == FilesViewMode.Icons;
        var selected = (Brush)Resources["FilesSegmentSelectedBrush"];
        // En reposo, sin fondo.
        var rest = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        ListModeButton.Background = icons ? rest : selected;
        IconsModeButton.Background = icons ? selected : rest;
    }

    // --- Ordenar ------------------------------------------------------

    /// <summary>El menú se rehace cada vez que se abre: clave de orden y dirección,
    /// con la opción actual marcada.</summary>
    private void OnSortMenuOpening(object sender, object e)
    {
        SortMenu.Items.Clear();

        SortMenu.Items.Add(SectionHeader(Loc.T("Ordenar por")));
        foreach (var key in new[] { FileSortKey.Name, FileSortKey.Date, FileSortKey.Size, FileSortKey.Type })
        {
            var item = new RadioMenuFlyoutItem { Text = FileSort.Title(key), GroupName = "files-sort-key", IsChecked = _sort.Key == key };
            // `with` keeps the current direction and changes only the key; the direction items
            // below do the reverse.
            item.Click += (_, _) => SetSort(_sort with { Key = key });
            SortMenu.Items.Add(item);
        }

        SortMenu.Items.Add(new MenuFlyoutSeparator());
        SortMenu.Items.Add(SectionHeader(Loc.T("Dirección")));

        foreach (var ascending in new[] { true, false })
        {
            var item = new RadioMenuFlyoutItem
            {
                Text = Loc.T(ascending ? "Ascendente" : "Descendente"),
                GroupName = "files-sort-direction",
                IsChecked = _sort.Ascending == ascending
            };
            item.Click += (_, _) => SetSort(_sort with { Ascending = ascending });
            SortMenu.Items.Add(item);
        }
    }

    /// <summary>Un elemento deshabilitado y pequeño hace de título de sección
    /// (MenuFlyoutItemBase no tiene Header).</summary>
    private static MenuFlyoutItem SectionHeader(string text) => new()
    {
        Text = text,
        IsEnabled = false,
        FontSize = 11
    };

    private void SetSort(FileSort sort)
    {
        _sort = sort;
        UpdateHeader();
        Refresh();
    }

    // --- Buscar -------------------------------------------------------
    //
    // Lo que se teclea filtra en caliente.

    private void OnSearchTextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
    {
        // Skips a Refresh when the text was set from code to the value already held, as
        // ApplyPendingReveal does when it clears the search.
        if (sender.Text == _searchText) return;
        _searchText = sender.Text;
        Refresh();
    }
}
