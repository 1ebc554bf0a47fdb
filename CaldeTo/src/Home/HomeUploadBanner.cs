/*
 * Builds a card-style row for one transfer, showing its name, a percentage, a progress bar and
 * error text, plus a close button. The close button cancels the transfer if it is still active and
 * then calls the supplied dismiss callback. While the row is loaded it listens to the transfer's
 * property changes and passes each one to the UI dispatcher. Update then redraws every part from
 * the transfer's current state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Localization;
using CaldeTo.Views.ThisPC;
using Windows.UI.Text;
using CoreTransfer = CaldeTo.Core.Transfers.Transfer;
using CoreTransferState = CaldeTo.Core.Transfers.TransferState;

namespace CaldeTo.Views.Home;

/// <summary>One in-progress upload as an overlay banner row.</summary>
public sealed class HomeUploadBanner : ContentControl
{
    private readonly CoreTransfer _transfer;
    /// <summary>
    /// Removal callback from the owner, run after any cancel when the close button is clicked.
    /// </summary>
    private readonly Action _dismiss;
    private readonly FontIcon _icon = new() { FontSize = 14 };
    private readonly TextBlock _percent = SyncUi.Text("", 11, null, SyncUi.Secondary);
    private readonly Button _close = new();
    private readonly TextBlock _error = SyncUi.Text("", 11, null, maxLines: 2);
    /// <summary>
    /// The 0 to 1 range matches Fraction, which Update assigns to Value directly.
    /// </summary>
    private readonly ProgressBar _progress = new() { Minimum = 0, Maximum = 1, Height = 4, MinHeight = 4 };

    public HomeUploadBanner(CoreTransfer transfer, Action dismiss)
    {
        _transfer = transfer;
        _dismiss = dismiss;
        HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;

        var stack = new StackPanel { Spacing = 6 };
        // Four columns in order: the icon, the name filling the remaining width, the percentage
        // and the close button.
        var bits = new Grid { ColumnSpacing = 8 };
        bits.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bits.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bits.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bits.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _icon.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        bits.Children.Add(_icon);

        var name = SyncUi.Middle(transfer.Name, 13);
        name.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        Grid.SetColumn(name, 1);
        bits.Children.Add(name);

        _percent.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        Grid.SetColumn(_percent, 2);
        bits.Children.Add(_percent);

        _close.Content = SyncUi.Icon("\uEA39", 13, SyncUi.Tertiary);
        _close.Background  = new SolidColorBrush(Colors.Transparent);
        _close.BorderThickness = new Thickness(0);
        _close.Padding = new Thickness(2);
        // Only an active transfer is cancelled, but dismiss runs in every case, so a finished or
        // failed row is just removed.
        _close.Click += (_, _) =>
        {
            if (_transfer.IsActive)
                _transfer.Cancel();
            _dismiss();
        };
        Grid.SetColumn(_close, 3);
        bits.Children.Add(_close);

        stack.Children.Add(bits);
        _error.Foreground = new SolidColorBrush(SyncUi.RedColor);
        stack.Children.Add(_error);
        stack.Children.Add(_progress);

        Content = SyncUi.Card(stack);

        // Subscribing on Loaded and unsubscribing on Unloaded ties the handler to the row being in
        // the tree. The immediate Update picks up any state reached before loading.
        Loaded += (_, _) =>
        {
            _transfer.PropertyChanged += OnChanged;
            Update();
        };
        Unloaded += (_, _) => _transfer.PropertyChanged -= OnChanged;
    }

    /// <summary>
    /// The change is queued onto this element's dispatcher so that Update touches the controls on
    /// the UI thread.
    /// </summary>
    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        => DispatcherQueue.TryEnqueue(Update);

    private void Update()
    {
        var failed = _transfer.State == CoreTransferState.Failed;
        var active = _transfer.IsActive;

        _icon.Glyph = failed ? "\uE7BA" : "\uE898";
        _icon.Foreground = failed ? new SolidColorBrush(SyncUi.RedColor) : SyncUi.Accent;

        _percent.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        // The cast truncates, so a Fraction of 0.476 shows as "47 %".
        _percent.Text = $"{(int)(_transfer.Fraction * 100)} %";

        ToolTipService.SetToolTip(_close, active ? Loc.T("Cancelar") : Loc.T("Cerrar"));

        _error.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        // A null message becomes empty text.
        _error.Text       = _transfer.ErrorMessage ?? "";

        // The bar hides only for Failed or Completed and stays visible in every other state.
        _progress.Visibility = (failed || _transfer.State == CoreTransferState.Completed)
            ? Visibility.Collapsed : Visibility.Visible;
        _progress.Value = _transfer.Fraction;
    }
}
