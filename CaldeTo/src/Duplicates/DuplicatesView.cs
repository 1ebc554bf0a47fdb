using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Photos;
using CaldeTo.Core.Search;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Search;
using CaldeTo.Views.Viewer;

namespace CaldeTo.Views.Duplicates;

/// <summary>
/// The duplicates window's content: each group of copies as pictures, the suggested keeper first
/// and the others marked for deletion. A click on a copy flips its mark (one copy always stays),
/// Compare opens the group side by side, and one confirmed button deletes every marked copy.
/// </summary>
internal sealed class DuplicatesView : UserControl
{
    private readonly DuplicatesWindow _window;
    /// <summary>
    /// Keyed by RelPath; the first item seen for a path wins. This is the set of live items that
    /// groups are drawn from, and deletions remove from it.
    /// </summary>
    private readonly Dictionary<string, DavItem> _items;
    private readonly SegmentedPicker _level = new(Loc.T("Idénticas"), Loc.T("Parecidas"));
    private readonly TextBlock _summary = SearchUi.Text("", 11, SearchUi.Secondary);
    private readonly Button _delete = DuplicateUi.DestructiveFillButton();
    private readonly StackPanel _groups = new() { Spacing = 22, Padding = new Thickness(20, 12, 20, 20) };
    private readonly ProgressRing _loading = new() { IsActive = true, Width = 32, Height = 32 };
    private readonly TextBlock _empty = SearchUi.Text("", 13, SearchUi.Secondary);
    /// <summary>The paths marked for deletion, across every group.</summary>
    private readonly HashSet<string> _selection = new(StringComparer.Ordinal);
    /// <summary>
    /// Each shown group with its cells, in display order, so Refresh can redraw marks without
    /// rebuilding.
    /// </summary>
    private readonly List<(DuplicateGroupVM Group, List<DuplicateMemberCell> Cells)> _shown = new();
    /// <summary>
    /// Each load takes a new number. A load that finishes after a newer one started discards its
    /// results.
    /// </summary>
    private int _generation;

    public DuplicatesView(DuplicatesWindow window, IReadOnlyList<DavItem>? allItems)
    {
        _window = window;
        _items = new Dictionary<string, DavItem>(StringComparer.Ordinal);
        foreach (var item in allItems ?? PhotoLibraryStore.Shared.Items) _items.TryAdd(item.RelPath, item);
        IsTabStop = true;

        var calibrate = new Button { Content = Loc.T("Calibrar") };
        calibrate.Click += (_, _) =>
        {
            var calibration = new DuplicateCalibrationWindow(_window, _items);
            // New thresholds change the groups.
            calibration.Closed += (_, _) => _ = LoadAsync();
            calibration.ShowModal();
        };
        _delete.Click += async (_, _) => await DeleteAsync();
        // Exact and near grouping give different groups, so any level change reloads.
        _level.SelectionChanged += level => _ = LoadAsync();

        var titles = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = Loc.T("Duplicados"), FontSize = 15, FontWeight = FontWeights.SemiBold });
        titles.Children.Add(_summary);
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center, Children = { _level, calibrate, _delete } };
        var header = new Grid { Padding = new Thickness(20, 12, 20, 12), ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(titles);
        Grid.SetColumn(tools, 1);
        header.Children.Add(tools);

        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        _empty.TextWrapping = TextWrapping.Wrap;
        var body = new Grid
        {
            Children = { new ScrollViewer { Content = _groups, HorizontalScrollMode = ScrollMode.Disabled }, _loading, _empty },
        };
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(header);
        var divider = SearchUi.HorizontalDivider();
        Grid.SetRow(divider, 1);
        root.Children.Add(divider);
        Grid.SetRow(body, 2);
        root.Children.Add(body);
        Content = root;

        Loaded += (_, _) => _ = LoadAsync();
    }

    public void FocusRoot() => Focus(FocusState.Programmatic);

    private async Task LoadAsync()
    {
        var generation = ++_generation;
        _loading.Visibility = Visibility.Visible;
        _empty.Visibility = Visibility.Collapsed;
        var level = _level.SelectedIndex == 0 ? DuplicateDetector.Level.Exact : DuplicateDetector.Level.Near;
        // Only paths still in _items are offered for grouping, so deleted copies drop out.
        var alive = _items.Keys.ToHashSet(StringComparer.Ordinal);
        var groups = await DuplicateDetector.Shared.GroupsAsync(level, alive);
        var paths = groups.SelectMany(g => g.Paths).ToList();
        var infos = await ContentIndexStore.Shared.DupInfoAsync(paths);
        var thresholds = DuplicateDetector.Thresholds;
        var pairs = await ContentIndexStore.Shared.PairsAsync(level == DuplicateDetector.Level.Exact ? thresholds.Exact : thresholds.Near);
        var pending = await DuplicateDetector.Shared.PendingCountAsync();
        // Checked after every await and before touching _selection or the UI, so a stale load
        // changes nothing.
        if (generation != _generation) return;

        var distances = new Dictionary<string, float>(StringComparer.Ordinal);
        foreach (var p in pairs)
            distances[string.CompareOrdinal(p.A, p.B) < 0 ? $"{p.A}|{p.B}" : $"{p.B}|{p.A}"] = p.Distance;

        // Marks are rebuilt from the suggestion on every load; manual toggles are lost on a level
        // change, after calibration or after a delete.
        _selection.Clear();
        var models = new List<DuplicateGroupVM>();
        foreach (var g in groups)
        {
            var members = g.Paths.Select(p =>
            {
                var info = infos.GetValueOrDefault(p);
                return new DuplicateMember(_items[p], info, info?.Original);
            }).ToList();
            // Rank decides the order; the first member becomes the suggested keeper.
            var (ordered, reasons) = KeepAdvisor.Rank(members);
            var ids = ordered.Select(m => m.Path).ToHashSet(StringComparer.Ordinal);
            models.Add(new DuplicateGroupVM
            {
                Id = g.Id,
                Members = ordered,
                Reasons = reasons,
                MaxDistance = g.MaxDistance,
                Distances = distances.Where(d => d.Key.Split('|') is [var a, var b] && ids.Contains(a) && ids.Contains(b))
                    .ToDictionary(d => d.Key, d => d.Value, StringComparer.Ordinal),
            });
            // The suggestion: keep the first, delete the rest.
            foreach (var m in ordered.Skip(1)) _selection.Add(m.Path);
        }
        // Groups are shown oldest first; this sorts whole groups and leaves their members in
        // ranked order.
        models.Sort((a, b) => a.Date.CompareTo(b.Date));

        _loading.Visibility = Visibility.Collapsed;
        Render(models);
        if (models.Count == 0)
        {
            // When photos remain to compare, the empty text says more duplicates may still appear.
            _empty.Text = pending > 0
                ? Loc.F("No hay duplicados por ahora. Aún quedan %lld fotos por comparar.", pending)
                : Loc.T("No hay duplicados en tu galería.");
            _empty.Visibility = Visibility.Visible;
        }
    }

    private void Render(List<DuplicateGroupVM> groups)
    {
        _groups.Children.Clear();
        _shown.Clear();
        foreach (var group in groups)
        {
            var cells = group.Members.Select(m => new DuplicateMemberCell(m)).ToList();
            var grid = new AdaptiveGridPanel();
            foreach (var cell in cells)
            {
                cell.Tapped += (_, _) => Toggle(group, cell.Member);
                cell.DoubleTapped += (_, _) => MediaViewer.Open(group.Members.Select(m => m.Item).ToList(), group.Members.IndexOf(cell.Member));
                grid.Children.Add(cell);
            }
            var compare = new HyperlinkButton { Content = Loc.T("Comparar"), Padding = new Thickness(4, 0, 4, 0) };
            // The compare window shares _selection and calls Refresh, so marks changed there show
            // here at once.
            compare.Click += (_, _) => new DuplicateCompareWindow(_window, group, _selection, Refresh).ShowModal();
            var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            title.Children.Add(new TextBlock
            {
                Text = Loc.F("%lld copias · %@", group.Members.Count, SearchUi.AbbreviatedDate(group.Date)),
                FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            });
            title.Children.Add(compare);
            _groups.Children.Add(new StackPanel { Spacing = 8, Children = { title, grid } });
            _shown.Add((group, cells));
        }
        Refresh();
    }

    /// <summary>Flips one copy's mark; the last unmarked copy of a group can't be marked.</summary>
    private void Toggle(DuplicateGroupVM group, DuplicateMember member)
    {
        if (!_selection.Remove(member.Path))
        {
            // This keeps at least one unmarked copy per group. With three copies and two marked,
            // tapping the third does nothing.
            if (group.Members.Count(m => !_selection.Contains(m.Path)) <= 1) return;
            _selection.Add(member.Path);
        }
        Refresh();
    }

    private void Refresh()
    {
        foreach (var (group, cells) in _shown)
            foreach (var cell in cells)
            {
                // The keeper label follows the ranking, not the current marks, so a marked keeper
                // is still labelled keeper.
                var isKeeper = cell.Member == group.Keeper;
                cell.Update(_selection.Contains(cell.Member.Path), isKeeper, focused: false,
                    DuplicateUi.Caption(cell.Member, isKeeper, group.Reasons));
            }
        var marked = _selection.Count;
        // The count covers marks across every group.
        _summary.Text = Loc.F("%lld grupos · %lld copias para eliminar", _shown.Count, marked);
        _delete.Content = marked > 0 ? Loc.F("Eliminar %lld", marked) : Loc.T("Eliminar");
        _delete.IsEnabled = marked > 0;
    }

    private async Task DeleteAsync()
    {
        // A confirmation needs a XamlRoot and the delete needs a signed-in client; without either
        // the click does nothing.
        if (_selection.Count == 0 || XamlRoot is null || App.Current.Session.Client is not { } client) return;
        // Marked paths no longer in _items are skipped, so the count in the dialog matches what
        // will be sent.
        var doomed = _selection.Where(_items.ContainsKey).Select(p => _items[p]).ToList();
        if (!await Files.FilesDialogs.ConfirmDestructiveAsync(XamlRoot, Loc.F("¿Eliminar %lld copias?", doomed.Count),
                Loc.T("Eliminar"), Loc.T("Se eliminarán de tu nube. Se conserva una copia de cada grupo."))) return;
        // Disabled while deleting so a second click can't send the batch twice. The reload's
        // Refresh enables it again.
        _delete.IsEnabled = false;
        var (deleted, _) = await MediaActions.DeleteFromServerAsync(doomed, client);
        // Only copies the server reported deleted leave _items; the others stay and come back in
        // the reload.
        foreach (var item in deleted)
        {
            _items.Remove(item.RelPath);
            MediaViewer.NotifyDeleted(item);
        }
        await LoadAsync();
    }
}
