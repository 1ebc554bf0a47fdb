using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Core.Transfers;

/// <summary>Item of the transfers list: what is uploaded/downloaded and its state. Notifies
/// property changes (progress + state) so only that row updates.</summary>
public sealed partial class Transfer : ObservableObject
{
    public Guid Id { get; } = Guid.NewGuid();
    public TransferKind Kind { get; }
    public string Name { get; }          // file/folder name

    /// <summary>Detalle en una línea (origen/destino).</summary>
    public string Detail { get; }
    internal Func<Transfer, CancellationToken, Task>? Work { get; init; }
    [ObservableProperty] private TransferState _state;
    [ObservableProperty] private string? _errorMessage;   // detail when the State is Failed

    /// <summary>Fraction (0–1) of the upload/download, updated by the pipeline. Notifies the change to update only this row.</summary>
    [ObservableProperty] private double _fraction;        // 0…1 of the upload/download

    /// <summary>Ruta local del archivo (solo descargas: para el botón «Abrir»).</summary>
    [ObservableProperty] private string? _localPath;     // descargas: ruta local (para «Abrir»)
    internal System.Threading.CancellationTokenSource Cts { get; } = new();   // cancellation of this transfer

    public Transfer(TransferKind kind, string name, string detail, string? localPath = null)
    {
        Kind = kind;
        Name = name;
        Detail = detail;
        _localPath = localPath;
    }

    /// <summary>Esperando (0) o haciendo (1) — los estados activos.</summary>
    public bool IsActive => State is TransferState.Queued or TransferState.Running;

    /// <summary>
    /// IsActive is derived from State, so bindings must be told it changed on every State change.
    /// </summary>
    partial void OnStateChanged(TransferState value) => OnPropertyChanged(nameof(IsActive));

    /// <summary>Cancela esta transferencia: se cancela el token de la operación en curso y, si seguía
    /// activa, la fila pasa a «Cancelado».</summary>
    public void Cancel()
    {
        // Cancel can throw once the source is disposed; that is ignored so the state change still
        // happens.
        try { Cts.Cancel(); } catch { }
        // A transfer that has already finished or failed keeps its final state.
        if (IsActive) State = TransferState.Cancelled;
    }

    /// <summary>Enlaza <paramref name="external"/> al token de esta transferencia: cancelar esta
    /// transferencia cancela también <paramref name="external"/>.</summary>
    public void Attach(System.Threading.CancellationTokenSource external)
    {
        // The registration is never disposed, so it lasts as long as Cts does.
        Cts.Token.Register(() => { try { external.Cancel(); } catch { } });

    }

    private long _lastReport;   // Environment.TickCount64 del último aviso (reducción de frecuencia)

    /// <summary>Progreso reportado por la operación (subida/bajada). Fraction se toca en el hilo de
    /// la interfaz y solo mientras la transferencia sigue Running; los avisos van a ≥100 ms salvo el final,
    /// para que las descargas rápidas no saturen con miles de mensajes.</summary>
    internal void ReportProgress(long done, long total)
    {
        // An unknown or zero total produces no update, so Fraction stays as it was.
        if (total <= 0) return;
        long now = Environment.TickCount64;
        // The final report (done ≥ total) always passes the 100 ms throttle, so the row reaches
        // 100%.
        if (done < total && now - Interlocked.Read(ref _lastReport) < 100) return;
        Interlocked.Exchange(ref _lastReport, now);
        // Example: 512 of 2048 bytes gives 0.25; an overshoot is clamped to 1.
        double value = Math.Clamp((double)done / total, 0, 1);
        // Post: no bloquea el hilo de trabajo esperando al hilo de la interfaz.
        UiThread.Post(() => { if (State == TransferState.Running) Fraction = value; });
    }
}
