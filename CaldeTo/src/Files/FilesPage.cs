/*
 * Holds the state of the remote file browser page and its folder navigation. The current folder is
 * a list of path segments. Back and forward stacks keep earlier segment lists, and navigating
 * replaces `_path` instead of mutating it, so stored entries stay intact. Requests from the shared
 * navigator are consumed on load and whenever its request property changes. Each folder change
 * clears the selection and search, then refreshes and reloads the listing.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Photos;
using CaldeTo.Core.WebDav;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CaldeTo.Views.Files;

/// <summary>Explorador remoto estilo Finder/OneDrive: columnas ordenables, menú y previsualización.</summary>
public sealed partial class FilesPage : Page
{
    /// <summary>
    /// The session, and through it the WebDAV client, is read from the app on each access rather
    /// than captured once.
    /// </summary>
    private readonly AccountSession _session = App.Current.Session;
    private WebDavClient Client => _session.Client;
    private readonly AppNavigator _nav = AppNavigator.Shared;

    private List<string> _path = [];
    private readonly List<List<string>> _backStack = [];
    private readonly List<List<string>> _forwardStack = [];
    private List<DavItem> _items = [];
    private string _searchText = "";

    /// <summary>
    /// Ids of the selected rows, shared by both views.
    /// </summary>
    private readonly HashSet<string> _selection = [];
    private FileSort _sort = FileSort.Default;
    private readonly FilesColumns _columns = new();
    private readonly ObservableCollection<FileRow> _rows = [];
    private readonly Dictionary<string, FileRow> _rowCache = [];
    private readonly Dictionary<FileSortKey, (TextBlock Text, FontIcon Glyph)> _headerCells = [];

    private readonly FilesBreadcrumb _breadcrumb = new() { Compact = true };

    public FilesPage()
    {
        InitializeComponent();
        // Any saved value other than "icons" opens the details view.
        _viewMode = AppSettings.GetString("files.viewMode") == "icons"
            ? FilesViewMode.Icons : FilesViewMode.Details;
        _columns.UserNameWidth = AppSettings.GetDouble("files.nameWidth");
        // Both views share the same row collection, so indexes in `_rows` match repeater indexes.
        FileList.ItemsSource = _rows;
        IconsRepeater.ItemsSource = _rows;
        BreadcrumbHost.Content = _breadcrumb;
        // A breadcrumb depth maps to that many leading segments; depth 0 is the root.
        _breadcrumb.Selected += depth => Navigate(_path.Take(depth).ToList());
        _breadcrumb.DropFiles = (depth, paths) =>
        {
            // Joins the leading segments into the destination, for example depth 1 of
            // `["Docs","Work"]` gives "Docs".
            Upload(paths, string.Join("/", _path.Take(depth)));
            return true;
        };
        SetupToolbar();
        SetupHeader();
        SetupKeyboard();
        SetupDragAndDrop();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        ActualThemeChanged += (_, _) => ApplyTheme();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Subscribed on load and removed on unload, so a page that loads again does not receive
        // events twice.
        _nav.PropertyChanged += OnNavigatorChanged;
        FilesSyncInfo.Changed += OnSyncChanged;
        PhotoLibraryStore.Shared.PropertyChanged += OnLibraryChanged;
        ApplyTheme();
        ApplyViewMode();
        // Focus is deferred at low priority so the view it targets has been laid out.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            if (_viewMode == FilesViewMode.Details) FileList.Focus(FocusState.Programmatic);
            else IconsHost.Focus(FocusState.Programmatic);
        });
        // A pending request has already started a load through `Navigate`, so loading again here
        // is skipped.
        if (OpenRequestedFolder()) return;
        Refresh();
        LoadAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _nav.PropertyChanged -= OnNavigatorChanged;
        FilesSyncInfo.Changed -= OnSyncChanged;
        PhotoLibraryStore.Shared.PropertyChanged -= OnLibraryChanged;
        _loadCts?.Cancel();
        _toastTimer?.Stop();
    }

    private void ApplyTheme()
    {
        FileRow.DarkTheme = ActualTheme == ElementTheme.Dark;
        foreach (var row in _rows) row.RefreshSelectionVisuals();
        UpdateStripes();
    }

    // ─── Navegación ─────────────────────────────────────────────

    private void Navigate(List<string> segments)
    {
        // Navigating to the current folder leaves history untouched.
        if (segments.SequenceEqual(_path)) return;
        // The current path goes on the back stack, and any forward history is dropped, as in a
        // browser.
        _backStack.Add(_path);
        _forwardStack.Clear();
        SetPath(segments);
    }

    private void GoBack()
    {
        if (_backStack.Count == 0) return;
        var target = _backStack[^1];
        _backStack.RemoveAt(_backStack.Count - 1);
        // The folder being left becomes the next forward entry.
        _forwardStack.Add(_path);
        SetPath(target);
    }

    private void GoForward()
    {
        if (_forwardStack.Count == 0) return;
        var target = _forwardStack[^1];
        _forwardStack.RemoveAt(_forwardStack.Count - 1);
        _backStack.Add(_path);
        SetPath(target);
    }

    private void GoUp()
    {
        // At the root there is no parent.
        if (_path.Count == 0) return;
        Navigate(_path.Take(_path.Count - 1).ToList());
    }

    private void SetPath(List<string> segments)
    {
        _path = segments;
        _selection.Clear();
        // Search applies only to the folder it was typed in.
        if (_searchText.Length > 0) { _searchText = ""; SearchBox.Text = ""; }
        Refresh();
        LoadAsync();
    }

    // ─── Navegación solicitada ──────────────────────────────────

    /// <summary>El navegador central nos pide abrir una carpeta: navegamos conservando el
    /// historial de atrás y adelante.</summary>
    private void OnNavigatorChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppNavigator.FilesRequest)) OpenRequestedFolder();
    }

    private bool OpenRequestedFolder()
    {
        // The request is cleared before it is acted on, so each request is handled once. The
        // method returns true only when it actually navigated.
        if (_nav.FilesRequest is not { } remote) return false;
        _nav.FilesRequest = null;
        var segments = RemotePath.Segments(DavPath.Normalize(remote)).ToList();
        if (segments.SequenceEqual(_path))
        {
            // Ya estás en esa carpeta: si ya está cargada, se aplica lo que quedó pendiente de mostrar.
            if (_loadedPath == CurrentRel) ApplyPendingReveal();
            return false;
        }
        Navigate(segments);
        return true;
    }

    /// <summary>
    /// Relative path of the current folder; the root is "" and `["Docs","Work"]` gives "Docs/Work".
    /// </summary>
    private string CurrentRel => string.Join("/", _path);
}
