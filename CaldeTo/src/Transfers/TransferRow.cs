using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Transfers;
using CaldeTo.Views.Files;
using System;
using System.ComponentModel;
using System.IO;
using Windows.UI;

namespace CaldeTo.Views.Transfers;

/// <summary>
/// Adaptador de un <see cref="Transfer"/> para una fila de la tabla de transferencias.
/// Expone los valores ya formateados;
/// la vista solo enlaza propiedades en vez de traducir estado a texto.
/// </summary>
public sealed class TransferRow : ObservableObject, IDisposable
{
    /// <summary>
    /// The brushes are static and shared by every row, so they must not be modified per row.
    /// </summary>
    private static readonly SolidColorBrush Green   = new(Color.FromArgb(255, 52, 199, 89));
    private static readonly SolidColorBrush Red     = new(Color.FromArgb(255, 255, 59, 48));
    private static readonly SolidColorBrush Accent  = new(Color.FromArgb(255, 29, 109, 232));

    public Transfer Transfer { get; }

    public TransferRow(Transfer transfer)
    {
        Transfer = transfer;
        Transfer.PropertyChanged += OnTransferChanged;
    }

    /// <summary>
    /// Unsubscribing is required because the transfer holds a reference to this row through the
    /// event and would otherwise keep it alive and updating.
    /// </summary>
    public void Dispose() => Transfer.PropertyChanged -= OnTransferChanged;

    /// <summary>
    /// An empty property name raises PropertyChanged for every property, so any change on the
    /// transfer refreshes all derived row values at once.
    /// </summary>
    private void OnTransferChanged(object? sender, PropertyChangedEventArgs e) =>
        OnPropertyChanged(string.Empty);

    public string Name => Transfer.Name;
    public string Detail => Transfer.Detail;

    /// <summary>Icono de la línea: flecha hacia arriba (subida) / abajo (descarga).</summary>
    public string ArrowGlyph => Transfer.Kind == TransferKind.Upload
        ? "\uE74A"   // Up
        : "\uE74B";  // Down

    /// <summary>"Completada" / porcentaje / "Error: …" / "Cancelada" / "En cola".</summary>
    public string StatusText => Transfer.State switch
    {
        TransferState.Queued     => Loc.T("En cola"),
        TransferState.Running    => $"{(int)(Transfer.Fraction * 100)}%",
        TransferState.Completed  => Loc.T("Completada"),
        TransferState.Cancelled  => Loc.T("Cancelada"),
        _ => Loc.F("Error: %@", Transfer.ErrorMessage ?? ""),
    };

    public Brush StatusBrush => Transfer.State switch
    {
        TransferState.Completed => Green,
        TransferState.Failed => Red,
        TransferState.Cancelled => (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        _ => Accent,
    };

    public double Fraction => Transfer.Fraction;
    public Visibility ProgressVisibility => Transfer.State == TransferState.Running
        ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Botón cruz: visible solo mientras está activa.</summary>
    public Visibility CancelVisibility => Transfer.IsActive
        ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Botón lupa: visible al completar una descarga permanente.</summary>
    public Visibility RevealVisibility => FinishedFile is null
        ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Ruta final del archivo para el botón lupa: la local si es una
    /// descarga permanente (no temporal); ausente si ya no existe en disco
    /// (descarga borrada, etc.).
    /// </summary>
    public string? FinishedFile
    {
        get
        {
            // Uploads and unfinished downloads have no finished file to reveal, so the button
            // stays collapsed for them.
            if (Transfer.Kind != TransferKind.Download || Transfer.State != TransferState.Completed)
                return null;
            var local = Transfer.LocalPath;
            // The file is checked on each read, so the reveal button hides once the download is
            // deleted from disk, but only after some change on the transfer makes the view read it
            // again.
            if (local is null || FilesTemp.IsTemporary(local) || !File.Exists(local))
                return null;
            return local;
        }
    }
}
