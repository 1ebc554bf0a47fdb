/*
 * Shows the shared transfer queue as a list of rows kept in the queue's order, with an empty-state
 * placeholder and a clear button. On load the page subscribes to the queue's collection changes
 * and rebuilds. Each later change is posted to the UI thread and reconciled in place by Rebuild,
 * which also subscribes each new row to its transfer's State changes so UpdateState can refresh
 * visibility and the button. Unloading undoes both subscriptions and disposes every row.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Transfers;
using Windows.Foundation;
using CaldeTo.Views.Common;
using CaldeTo.Core.Localization;

namespace CaldeTo.Views.Transfers;

/// <summary>Lista de subidas y descargas con progreso en vivo. Abre el archivo, muestra su
/// ubicación o lo cancela con un clic derecho sobre la línea.</summary>
public sealed partial class TransfersPage : Page
{
    private readonly TransferQueue _queue = TransferQueue.Shared;
    /// <summary>
    /// One row per queued transfer, in queue order; while a row is here it is subscribed to its
    /// transfer's PropertyChanged and must be unsubscribed and disposed when it leaves.
    /// </summary>
    private readonly ObservableCollection<TransferRow> _rows = new();

    public TransfersPage()
    {
        InitializeComponent();
        List.ItemsSource = _rows;
        EmptyHost.Children.Add(new EmptyState
        {
            Glyph = "\uE8CB", TitleKey = "Sin transferencias", Detail = Loc.T("Las subidas y descargas aparecerán aquí"),
        });
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _queue.Transfers.CollectionChanged += OnTransfersChanged;
        // Rebuilding right after subscribing lets the page catch up with transfers queued while it
        // was unloaded.
        Rebuild();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _queue.Transfers.CollectionChanged -= OnTransfersChanged;
        // Rows are emptied so that the next load builds every row again with fresh subscriptions.
        foreach (var row in _rows)
        {
            row.Transfer.PropertyChanged -= OnTransferStateChanged;
            row.Dispose();
        }
        _rows.Clear();
    }

    /// <summary>
    /// Rebuild is posted through UiThread.Run rather than called directly, because it edits the
    /// collection bound to the list.
    /// </summary>
    private void OnTransfersChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        => UiThread.Run(Rebuild);

    /// <summary>Reconcilia sin resetear el origen de la lista: cada cambio concreto conserva
    /// las posiciones intactas y solo mueve la fila cuando cambiaría el orden visible.</summary>
    private void Rebuild()
    {
        var ordered = _queue.Transfers.ToList();

        // Rows whose transfer left the queue go first; walking backwards keeps RemoveAt from
        // shifting indices not yet visited.
        for (var i = _rows.Count - 1; i >= 0; i--)
        {
            if (ordered.Contains(_rows[i].Transfer))
                continue;

            _rows[i].Transfer.PropertyChanged -= OnTransferStateChanged;
            _rows[i].Dispose();
            _rows.RemoveAt(i);
        }

        // Each position is then matched to the queue: a row already in place is kept, a matching
        // row further down is moved up, otherwise a new row is inserted. Example: rows [A, C] and
        // queue [A, B, C]: index 0 matches; at index 1 no row for B exists, so B is inserted
        // there, pushing C to index 2, where it matches.
        for (var targetIndex = 0; targetIndex < ordered.Count; targetIndex++)
        {
            if (targetIndex < _rows.Count && ReferenceEquals(_rows[targetIndex].Transfer, ordered[targetIndex]))
                continue;

            var sourceIndex = -1;
            // The search starts after targetIndex because the rows before it already match earlier
            // queue entries.
            for (var index = targetIndex + 1; index < _rows.Count; index++)
            {
                if (ReferenceEquals(_rows[index].Transfer, ordered[targetIndex]))
                {
                    sourceIndex = index;
                    break;
                }
            }

            // sourceIndex stays -1 when the transfer has no row yet, which falls through to the
            // insert.
            if (sourceIndex > targetIndex)
            {
                _rows.Move(sourceIndex, targetIndex);
                continue;
            }

            var row = new TransferRow(ordered[targetIndex]);
            row.Transfer.PropertyChanged += OnTransferStateChanged;
            _rows.Insert(targetIndex, row);
        }

        UpdateState();
    }

    private void OnTransferStateChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only State changes refresh the page; every other property change is ignored here.
        if (e.PropertyName == nameof(Transfer.State))
            UiThread.Run(UpdateState);
    }

    private void UpdateState()
    {
        var empty = _rows.Count == 0;
        EmptyHost.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        List.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        // Clear is enabled as soon as at least one transfer is not active.
        ClearButton.IsEnabled = _queue.Transfers.Any(t => !t.IsActive);
    }

    private void OnClearClick(object sender, RoutedEventArgs e) => _queue.ClearFinished();

    private void OnRevealClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is TransferRow row && row.FinishedFile is { } file)
            Reveal(file);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is TransferRow row)
            row.Transfer.Cancel();
    }

    /// <summary>
    /// Returns null when the element's DataContext is not a TransferRow.
    /// </summary>
    private static TransferRow RowFrom(object source)
        => (source as FrameworkElement)?.DataContext as TransferRow;

    private void OnListDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (RowFrom(e.OriginalSource) is { FinishedFile: { } file })
            OpenFile(file);
    }

    /// <summary>Clic derecho sobre una fila: menú contextual con solo las acciones que aplican
    /// a su estado.</summary>
    private void OnListContextRequested(UIElement sender, ContextRequestedEventArgs args)
    {
        // Covers an event raised on the ListViewItem container itself, whose Content is the row.
        var row = RowFrom(args.OriginalSource)
            ?? (args.OriginalSource as ListViewItem)?.Content as TransferRow;
        if (row is null)
            return;

        var flyout = new MenuFlyout();
        if (row.FinishedFile is { } file)
        {
            var open = new MenuFlyoutItem { Text = Loc.T("Abrir"), Icon = new FontIcon { Glyph = "\uE8E5" } };
            open.Click += (_, _) => OpenFile(file);
            flyout.Items.Add(open);
            var reveal = new MenuFlyoutItem { Text = Loc.T("Mostrar en el Explorador"), Icon = new FontIcon { Glyph = "\uED25" } };
            reveal.Click += (_, _) => Reveal(file);
            flyout.Items.Add(reveal);
        }
        if (row.Transfer.IsActive)
        {
            var cancel = new MenuFlyoutItem { Text = Loc.T("Cancelar"), Icon = new FontIcon { Glyph = "\uE711" } };
            cancel.Click += (_, _) => row.Transfer.Cancel();
            flyout.Items.Add(cancel);
        }
        // With no applicable action the event stays unhandled and no menu appears.
        if (flyout.Items.Count is 0)
            return;

        args.Handled = true;
        // Without a position, the flyout is anchored to the sender, or to the list if the sender
        // is not a FrameworkElement.
        if (args.TryGetPosition(List, out var point))
            flyout.ShowAt(List, point);
        else
            flyout.ShowAt(sender as FrameworkElement ?? List);
    }

    private static void OpenFile(string path)
    {
        // With UseShellExecute the path opens in its associated application; any failure is logged
        // instead of thrown.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("Transferencias", "abrir: " + ex.Message); }
    }

    private static void Reveal(string path)
    {
        try
        {
            // The /select, switch opens the containing folder with the file highlighted; quoting
            // keeps paths with spaces intact.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Write("Transferencias", "mostrar: " + ex.Message); }
    }
}
