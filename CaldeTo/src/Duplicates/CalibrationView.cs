/*
 * Builds a calibration panel in code: a left column with sliders for the exact and near duplicate
 * distance thresholds, a reset button and help text, and a right pane listing sampled pairs from
 * the gallery, each with a verdict. Slider moves go through SetExact or SetNear, which round,
 * persist and keep exact no greater than near, then SyncSliders pushes both values back to the
 * sliders and either rebuilds the list or recolours the existing rows. Samples arrive
 * asynchronously once the control is loaded, via LoadAsync, and tapping a row opens a comparison
 * window for that pair.
 */
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Search;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Search;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using static CaldeTo.Views.Search.SearchUi;
using Windows.System;

namespace CaldeTo.Views.Duplicates;

// Secondary window to calibrate the two duplicate thresholds: two sliders with their
// values and a sample of pairs from the user's gallery labelled by verdict.
// The thresholds are saved in the app settings.
internal sealed class CalibrationView : UserControl
{
    private readonly Window _window;
    private readonly Dictionary<string, DavItem> _itemsByPath;

    /// <summary>
    /// Each threshold starts from the saved setting and falls back to the detector default when
    /// none is stored.
    /// </summary>
    private double _exact = AppSettings.GetDouble(DuplicateDetector.ExactKey) ?? DuplicateDetector.DefaultExact;
    private double _near = AppSettings.GetDouble(DuplicateDetector.NearKey) ?? DuplicateDetector.DefaultNear;
    private List<ContentIndexStore.DupPair> _samples = [];
    /// <summary>
    /// Set from the mode picker; index 1 switches the list to pairs close to either threshold.
    /// </summary>
    private bool _onlyNearThreshold;
    /// <summary>
    /// True until the first LoadAsync finishes, so RenderList shows a spinner rather than the
    /// empty-gallery message.
    /// </summary>
    private bool _isLoading = true;
    /// <summary>
    /// Re-entrancy guard: assigning a slider's Value in SyncSliders raises ValueChanged, which
    /// would otherwise call SetExact or SetNear again.
    /// </summary>
    private bool _syncing;

    private readonly Slider _exactSlider, _nearSlider;
    private readonly TextBlock _exactLabel, _nearLabel;
    private readonly StackPanel _list = new();
    /// <summary>
    /// Rows currently on screen, kept so SyncSliders can update their verdicts in place without
    /// rebuilding the list.
    /// </summary>
    private readonly List<CalibrationPairRow> _rows = [];

    public CalibrationView(Window window, Dictionary<string, DavItem> itemsByPath)
    {
        _window = window;
        _itemsByPath = itemsByPath;
        // Being a tab stop lets the programmatic Focus on load succeed, so PreviewKeyDown sees
        // Enter and Escape.
        IsTabStop = true;
        UseSystemFocusVisuals = false;
        _exactLabel = Tabular(new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap });
        _nearLabel = Tabular(new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap });

        var done = new Button { Content = Loc.T("Hecho"), Style = (Style)Application.Current.Resources["AccentButtonStyle"], HorizontalAlignment = HorizontalAlignment.Right, AllowFocusOnInteraction = false };
        done.Click += (_, _) => _window.Close();
        var header = new Grid
        {
            Padding = new Thickness(18, 12, 18, 12),
            Children =
            {
                new TextBlock { Text = Loc.T("Calibrar"), FontSize = 20, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center },
                done
            }
        };

        // The two sliders have different ranges, 0.02–0.4 for exact and 0.1–0.8 for near, with
        // colours matching the verdict tints used in Classify.
        _exactSlider = ThresholdSlider(0.02, 0.4, GreenColor);
        _nearSlider = ThresholdSlider(0.1, 0.8, OrangeColor);
        // Values are assigned before the ValueChanged handlers are attached, so the initial
        // assignment neither rounds nor writes settings.
        _exactSlider.Value = _exact;
        _nearSlider.Value = _near;
        _exactSlider.ValueChanged += (_, e) => SetExact(e.NewValue);
        _nearSlider.ValueChanged += (_, e) => SetNear(e.NewValue);

        var defaults = new Button { Content = Loc.T("Valores por defecto"), AllowFocusOnInteraction = false };
        // Each setter persists and enforces the ordering on its own, so after both calls the two
        // defaults are saved.
        defaults.Click += (_, _) => { SetExact(DuplicateDetector.DefaultExact); SetNear(DuplicateDetector.DefaultNear); };

        var help = new TextBlock
        {
            Text = Loc.T("Distancia entre las huellas visuales que se calculan en este PC (0 = idénticas). Un duplicado exacto, además, tiene la huella 8×8 casi igual, la misma proporción y los mismos colores. Orientación: recomprimida 0,04–0,15 · recorte 0,09–0,24 · ráfaga ~0,35 · fotos distintas > 0,7."),
            FontSize = 11, Foreground = Secondary,
            TextWrapping = TextWrapping.Wrap
        };
        var left = new StackPanel
        {
            Width = 290, Padding = new Thickness(18), Spacing = 16,
            VerticalAlignment = VerticalAlignment.Top,
            Children =
            {
                new StackPanel { Spacing = 4, Children = { _exactLabel, _exactSlider } },
                new StackPanel { Spacing = 4, Children = { _nearLabel, _nearSlider } },
                defaults,
                help
            }
        };

        var modePicker = new SegmentedPicker([Loc.T("Todos"), Loc.T("Cerca del umbral")]) { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        modePicker.SelectionChanged += i => { _onlyNearThreshold = i == 1; RenderList(); };
        var listHeader = new Grid
        {
            Padding = new Thickness(16, 12, 16, 12),
            Children =
            {
                new TextBlock { Text = Loc.T("Pares de tu galería"), FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center },
                modePicker
            }
        };
        var listScroll = new ScrollViewer { Content = _list, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var rightPane = new Grid();
        rightPane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rightPane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rightPane.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var rightDivider = HorizontalDivider();
        Grid.SetRow(rightDivider, 1);
        Grid.SetRow(listScroll, 2);
        rightPane.Children.Add(listHeader);
        rightPane.Children.Add(rightDivider);
        rightPane.Children.Add(listScroll);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var divider = VerticalDivider();
        Grid.SetColumn(divider, 1);
        Grid.SetColumn(rightPane, 2);
        grid.Children.Add(left);
        grid.Children.Add(divider);
        grid.Children.Add(rightPane);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var topDivider = HorizontalDivider();
        Grid.SetRow(topDivider, 1);
        Grid.SetRow(grid, 2);
        root.Children.Add(header);
        root.Children.Add(topDivider);
        root.Children.Add(grid);
        Content = root;

        // Enter and Escape both close the window; marking the event handled keeps it from reaching
        // other handlers.
        PreviewKeyDown += (_, e) => { if (e.Key is VirtualKey.Enter or VirtualKey.Escape) { _window.Close(); e.Handled = true; } };
        // Loading starts only once the control is in the tree, after it has taken focus.
        Loaded += async (_, _) => { Focus(FocusState.Programmatic); await LoadAsync(); };
        UpdateLabels();
        // This first render runs while _isLoading is still true, so it shows only the spinner.
        RenderList();
    }

    private static Slider ThresholdSlider(double min, double max, Windows.UI.Color tint)
    {
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            StepFrequency = 0.01,
            SmallChange = 0.01,
            LargeChange = 0.05,
            TickPlacement = Microsoft.UI.Xaml.Controls.Primitives.TickPlacement.None,
            IsThumbToolTipEnabled = false
        };
        var brush = new SolidColorBrush(tint);
        // Overriding these theme resource keys on the slider itself tints the filled track and the
        // thumb in every pointer state.
        foreach (var key in new[] { "SliderTrackValueFill", "SliderTrackValueFillPointerOver", "SliderTrackValueFillPressed", "SliderThumbBackground", "SliderThumbBackgroundPointerOver", "SliderThumbBackgroundPressed" })
            slider.Resources[key] = brush;
        return slider;
    }

    private void SetExact(double value)
    {
        if (_syncing) return;
        // Rounds to two decimals, e.g. 0.137 becomes 13.7, then 14, then 0.14.
        _exact = System.Math.Round(value * 100) / 100;
        AppSettings.Set(DuplicateDetector.ExactKey, _exact);
        // Keeps exact ≤ near: with near at 0.2, moving exact to 0.3 drags near up to 0.3 and saves
        // it too.
        if (_near < _exact) { _near = _exact; AppSettings.Set(DuplicateDetector.NearKey, _near); }
        SyncSliders();
    }

    private void SetNear(double value)
    {
        if (_syncing) return;
        _near = System.Math.Round(value * 100) / 100;
        AppSettings.Set(DuplicateDetector.NearKey, _near);
        // Mirror of SetExact: lowering near below exact pulls exact down to the same value.
        if (_exact > _near) { _exact = _near; AppSettings.Set(DuplicateDetector.ExactKey, _exact); }
        SyncSliders();
    }

    private void SyncSliders()
    {
        // Both slider writes happen under the guard so their ValueChanged events are ignored.
        _syncing = true;
        _exactSlider.Value = _exact;
        _nearSlider.Value = _near;
        _syncing = false;
        UpdateLabels();
        // In near-threshold mode the filter depends on the thresholds, so the list must be
        // rebuilt; otherwise the same rows stay and only their verdicts change.
        if (_onlyNearThreshold) { RenderList(); return; }
        foreach (var row in _rows) row.SetVerdict(Classify(row.Pair));
    }

    private void UpdateLabels()
    {
        _exactLabel.Text = Loc.F("Duplicado exacto: distancia ≤ %@", Number(_exact, 2));
        _nearLabel.Text = Loc.F("Casi duplicado (ráfagas, recortes): ≤ %@", Number(_near, 2));
    }

    /// <summary>
    /// A pair is shown when its distance lies within 0.05 of either threshold; with exact 0.1 and
    /// near 0.3, a distance of 0.14 is shown and 0.2 is hidden.
    /// </summary>
    private IEnumerable<ContentIndexStore.DupPair> Shown => _onlyNearThreshold
        ? _samples.Where(p => System.Math.Abs(p.Distance - _exact) <= 0.05 || System.Math.Abs(p.Distance - _near) <= 0.05)
        : _samples;

    private void RenderList()
    {
        _list.Children.Clear();
        _rows.Clear();
        // Materialised once so the empty check and the row loop see the same snapshot.
        var shown = Shown.ToList();
        // Spinner while loading, and the empty message only after loading has finished with
        // nothing to show.
        if (_isLoading)
            _list.Children.Add(new ProgressRing { IsActive = true, Width = 24, Height = 24, Margin = new Thickness(30), HorizontalAlignment = HorizontalAlignment.Center });
        else if (shown.Count == 0)
            _list.Children.Add(new TextBlock { Text = Loc.T("Aún no hay pares: aparecen a medida que se analizan las fotos."), FontSize = 13, Foreground = Secondary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16) });

        foreach (var pair in shown)
        {
            var row = new CalibrationPairRow(pair);
            row.SetVerdict(Classify(pair));
            row.Tapped += (_, _) => OpenPair(pair);
            _rows.Add(row);
            _list.Children.Add(row);
            var rowDivider = HorizontalDivider();
            rowDivider.Margin = new Thickness(16, 0, 0, 0);
            _list.Children.Add(rowDivider);
        }

        // The button appears whenever samples exist, even if the near-threshold filter hides them
        // all; it calls LoadAsync again, which replaces _samples and re-renders without setting
        // _isLoading.
        if (_samples.Count > 0)
        {
            var more = new Button { Content = Loc.T("Otros ejemplos"), Margin = new Thickness(16), AllowFocusOnInteraction = false };
            more.Click += async (_, _) => await LoadAsync();
            _list.Children.Add(more);
        }
    }

    /// <summary>
    /// Order matters: IsExact is checked first with the exact threshold as a float, and a pair
    /// failing it still gets the near verdict if its distance is within _near.
    /// </summary>
    private (string Text, Windows.UI.Color Color) Classify(ContentIndexStore.DupPair pair)
    {
        // Beyond this call, the exact verdict can depend on more than distance, going by the help
        // text.
        if (DuplicateDetector.IsExact(pair, (float)_exact))
            return (Loc.T("Exacto"), GreenColor);
        if (pair.Distance <= _near)
            return (Loc.T("Casi"), OrangeColor);
        return (Loc.T("Distinto"), GrayColor);
    }

    private void OpenPair(ContentIndexStore.DupPair pair)
    {
        // A pair whose paths are not both in the dictionary is ignored when tapped.
        if (!_itemsByPath.TryGetValue(pair.A, out var a) || !_itemsByPath.TryGetValue(pair.B, out var b)) return;
        // Wraps the single pair in a two-member group; its Id and its only Distances key use the
        // same "A|B" form, matched ordinally.
        DuplicateGroupVM group = new()
        {
            Id = $"{pair.A}|{pair.B}",
            Members = [new DuplicateMember(a, null, null), new DuplicateMember(b, null, null)],
            Reasons = [],
            MaxDistance = pair.Distance,
            Distances = new Dictionary<string, float>(System.StringComparer.Ordinal)
            {
                [$"{pair.A}|{pair.B}"] = pair.Distance
            }
        };
        // Opens the comparison modally, owned by this calibration window.
        new DuplicateCompareWindow(_window, group, null, null).ShowModal();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        // The detector update is awaited before any sampling.
        await DuplicateDetector.Shared.UpdateAsync();
        // Only paths present in the dictionary are passed to the sampler, compared ordinally.
        var alive = new HashSet<string>(_itemsByPath.Keys, System.StringComparer.Ordinal);
        _samples = await DuplicateDetector.Shared.SamplePairsAsync(alive, 3);
        // Clearing the flag before rendering replaces the spinner with the rows or the empty
        // message.
        _isLoading = false;
        RenderList();
    }
}
