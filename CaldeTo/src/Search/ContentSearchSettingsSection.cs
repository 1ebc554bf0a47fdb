/*
 * Builds a card that shows the content indexer's state and keeps it current. Update reads the
 * shared ContentIndexer and rewrites the text, bar, spinner and button labels. It runs at
 * construction, on load and on every PropertyChanged while loaded. ModelState picks one of three
 * modes: model downloading, model download failed, or normal indexing progress. The pause, retry
 * and reindex buttons call straight back into the indexer, and reindexing only happens after a
 * confirmation dialog.
 */
using CaldeTo.Core.Localization;
using CaldeTo.Core.Search;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CaldeTo.Views.Search;

/// <summary>Preferences' "Content search" section: the indexing state of the photo library — how
/// much of it has been analysed, how fast (a photograph's measured average), and the two things
/// someone might want to do with it.</summary>
public sealed class ContentSearchSettingsSection : UserControl
{
    private readonly ContentIndexer _indexer = ContentIndexer.Shared;
    private readonly TextBlock _count = SearchUi.Tabular(new TextBlock { FontSize = 14 });
    private readonly ProgressRing _spinner = new() { IsActive = true, Width = 16, Height = 16 };
    /// <summary>
    /// The range is 0 to 1, so both the download progress and the indexed fraction are assigned
    /// directly as values.
    /// </summary>
    private readonly ProgressBar _bar = new() { Minimum = 0, Maximum = 1 };
    private readonly TextBlock _average = SearchUi.Tabular(new TextBlock { FontSize = 11, Foreground = SearchUi.Secondary });
    private readonly Button _pause = new();
    private readonly Button _reindex = new();
    private readonly Button _retry = new();
    private readonly StackPanel _buttonsRow;

    public ContentSearchSettingsSection()
    {
        var heading = new TextBlock { Text = Loc.T("Búsqueda por contenido"), FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                                      Margin = new Microsoft.UI.Xaml.Thickness(4, 0, 0, 6) };
        var statusRow = new Grid();
        statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        statusRow.Children.Add(_count);
        Grid.SetColumn(_spinner, 1);
        statusRow.Children.Add(_spinner);

        var statusStack = new StackPanel { Spacing = 8, Padding = new Microsoft.UI.Xaml.Thickness(0, 2, 0, 2),
                                           Children = { statusRow, _bar, _average } };

        // Toggles on each click; the label is not changed here but by Update once the indexer
        // reports the change.
        _pause.Click += (_, _) => _indexer.SetPaused(!_indexer.IsPaused);
        _reindex.Content = new TextBlock { Text = Loc.T("Analizar todo de nuevo"), Foreground = SearchUi.Red };
        _reindex.Click += async (_, _) => await ConfirmReindexAsync();
        _retry.Content = Loc.T("Reintentar");
        _retry.Click += (_, _) => _indexer.RetryModel();

        var buttons = new Grid();
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Pause and retry share the left column, and reindex sits in the third column, where the
        // star column pushes it to the right edge.
        _buttonsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _pause, _retry } };
        buttons.Children.Add(_buttonsRow);
        Grid.SetColumn(_reindex, 2);
        buttons.Children.Add(_reindex);

        var card = new Border
        {
            Style = (Style)Application.Current.Resources["AlsalixCardStyle"],
            CornerRadius = new CornerRadius(8),
            Padding = new Microsoft.UI.Xaml.Thickness(12, 10, 12, 10),
            Child = new StackPanel { Spacing = 10, Children = { statusStack, SearchUi.HorizontalDivider(), buttons } },
        };
        var hint = new TextBlock
        {
            Text = Loc.T("Las fotos se analizan en este PC para poder buscarlas por lo que aparece en ellas (objetos, personas, texto). No se envían a ningún servicio."),
            FontSize = 11, Foreground = SearchUi.Secondary, TextWrapping = TextWrapping.Wrap,
            Margin = new Microsoft.UI.Xaml.Thickness(4, 6, 4, 0),
        };
        Content = new StackPanel { Children = { heading, card, hint } };
        // Subscribing only while loaded and unsubscribing on Unloaded stops the shared indexer
        // from holding a handler to a removed control. The Update call on load picks up any
        // changes missed while unsubscribed.
        Loaded += (_, _) => { _indexer.PropertyChanged += OnChanged; Update(); };
        Unloaded += (_, _) => _indexer.PropertyChanged -= OnChanged;
        // Fills in the state before the control is first loaded.
        Update();
    }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Update();

    private void Update()
    {
        var indexer = _indexer;
        bool downloading = indexer.ModelState is AnalysisModelState.ModelDownloading;
        bool failed = indexer.ModelState is AnalysisModelState.ModelDownloadFailed;
        if (downloading)
        {
            // ModelProgress is scaled by 100 for the label: 0.427 gives Math.Round(42.7) = 43, and
            // the %% in the format prints the percent sign.
            _count.Text = Loc.F("Descargando el modelo de análisis… %lld %%", (long)Math.Round(indexer.ModelProgress * 100));
            _bar.Value = indexer.ModelProgress;
            _spinner.Visibility = Visibility.Visible;
            _average.Visibility = Visibility.Collapsed;
        }
        else if (failed)
        {
            _count.Text = Loc.T("No se ha podido descargar el modelo de análisis.");
            _bar.Value = 0;
            _spinner.Visibility = Visibility.Collapsed;
            _average.Visibility = Visibility.Collapsed;
        }
        else
        {
            _count.Text = Loc.F("%lld de %lld fotos analizadas", indexer.IndexedCount, indexer.LibraryCount);
            // Guards against an empty library and caps the value at 1. With 1,200 indexed of 1,000
            // the bar is full rather than 1.2, and with 0 photos it stays empty.
            _bar.Value = indexer.LibraryCount > 0
                ? Math.Min((double)indexer.IndexedCount / indexer.LibraryCount, 1) : 0;
            // The spinner shows only while indexing is running and not paused.
            _spinner.Visibility = indexer.IsRunning && !indexer.IsPaused ? Visibility.Visible : Visibility.Collapsed;
            _average.Text = Loc.F("Media: %lld ms por foto", (long)Math.Round(indexer.AverageMs));
            // The average line stays hidden while AverageMs is zero or negative.
            _average.Visibility = indexer.AverageMs > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        _pause.Content = indexer.IsPaused ? Loc.T("Reanudar el análisis") : Loc.T("Pausar el análisis");
        // Retry is offered only in the failed download state.
        _retry.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task ConfirmReindexAsync()
    {
        // Close is the default button, so pressing Enter cancels rather than starting a full
        // reindex.
        var dialog = new ContentDialog
        {
            Title = Loc.T("Analizar todo de nuevo"),
            PrimaryButtonText = Loc.T("Analizar todo de nuevo"),
            CloseButtonText = Loc.T("Cancelar"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };
        // Recolours the confirming button through both the accent resource and the destructive
        // style.
        dialog.Resources["AccentButtonBackground"] = SearchUi.Red;
        dialog.PrimaryButtonStyle = DestructiveButtonStyle();
        // ReindexAll runs only when the primary button was chosen; closing or cancelling leaves
        // the index untouched.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary) _indexer.ReindexAll();
    }

    /// <summary>Red-tinted default button style: red text, stock chrome.</summary>
    internal static Style DestructiveButtonStyle()
    {
        // Based on the stock default button style, so only the foreground setter below differs.
        var style = new Style(typeof(Button))
        {
            BasedOn = (Style)Application.Current.Resources["DefaultButtonStyle"],
        };
        style.Setters.Add(new Setter(Control.ForegroundProperty, SearchUi.Red));
        return style;
    }
}
