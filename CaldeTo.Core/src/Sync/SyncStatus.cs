using CaldeTo.Core.Localization;

namespace CaldeTo.Core.Sync;

// Cómo está la sincronización, en un instante: un objeto que declara el estado y la interfaz lo pinta.

public readonly record struct SyncCounts // Los cinco números de lo sincronizado.
    {
    /// <summary>
    /// Parameters keep the property names so positional construction and deconstruction line up.
    /// </summary>
    public SyncCounts(int Files, long Bytes, int Uploaded, int AlreadyThere, int Failed) // Uno a uno, en el orden en que quedan escritos arriba.
        {
        this.Files = Files;
        this.Bytes = Bytes;
        this.Uploaded = Uploaded;
        this.AlreadyThere = AlreadyThere;
        this.Failed = Failed;
        }

    public int Files { get; init; } // En la nube: verificado o subido.
    public long Bytes { get; init; }
    public int Uploaded { get; init; }
    public int AlreadyThere { get; init; }
    public int Failed { get; init; }

    public void Deconstruct(out int Files, out long Bytes, out int Uploaded, out int AlreadyThere, out int Failed)
        {
        Files = this.Files;
        Bytes = this.Bytes;
        Uploaded = this.Uploaded;
        AlreadyThere = this.AlreadyThere;
        Failed = this.Failed;
        }
    }

public sealed record SyncStatus
    {
    /// <summary>
    /// A new status starts idle with no run, which makes Fraction 1 and the headline "Preparando…".
    /// </summary>
    public SyncPhase Phase { get; set; } = SyncPhase.Idle;
    public int Pending { get; set; } // pendientes en la cola
    public long PendingBytes { get; set; }
    public int DoneThisRun { get; set; } // terminadas desde que empezó esta tanda
    public int TotalThisRun { get; set; }
    public string CurrentName { get; set; } // si hay varias en marcha, la primera
    public double CurrentFraction { get; set; } // 0…1, el avance de la subida en curso
    public DateTimeOffset? LastSync { get; set; }

    public SyncCounts Counts { get; set; }

    public int LibraryTotal { get; set; } // every file of the drive already in the cloud
    public int FromOtherDevices { get; set; } // in the cloud but not in this device's index

    /// <summary>
    /// Only scanning and syncing count as active; paused, waiting and needs-access do not.
    /// </summary>
    public bool IsActive { get { SyncPhaseKind kind = this.Phase.Kind; return kind == SyncPhaseKind.Syncing || kind == SyncPhaseKind.Scanning; } }

    /// <summary>
    /// A fresh status each call, so callers can set fields on it without touching a shared
    /// instance.
    /// </summary>
    public static SyncStatus PausedStatus => new () { Phase = SyncPhase.Paused };

    /// <summary>The menu's first line: what the client is doing, in one sentence.</summary>
    public string Headline // construido desde la fase
        {
        get
            {
            switch (this.Phase.Kind)
                {
                // Guard order matters: this case must stay above the plain Idle case, or a fresh
                // install with no counted files and no last sync would read as up to date.
                case SyncPhaseKind.Idle when this.Counts.Files <= 0 && !this.LastSync.HasValue:
                    return Loc.T("Preparando…");
                case SyncPhaseKind.Idle: return Loc.T("Al día");
                case SyncPhaseKind.Scanning: return Loc.T("Comparando con tu nube…");
                case SyncPhaseKind.Syncing:
                    // Shows the item now being uploaded, so it is one ahead of DoneThisRun; with 4
                    // of 4 done it still reads "4 de 4", never "5 de 4".
                    return this.TotalThisRun > 0
                        ? Loc.F("Subiendo %lld de %lld", Math.Min(this.DoneThisRun + 1, this.TotalThisRun), this.TotalThisRun) // never past the total
                        : Loc.T("Subiendo…");
                case SyncPhaseKind.Paused: return Loc.T("En pausa");
                // Waiting and any unlisted phase show the phase's own message untranslated, and an
                // empty headline when it has none.
                case SyncPhaseKind.Waiting: return this.Phase.Message ?? "";
                case SyncPhaseKind.NeedsAccess: return Loc.T("Necesita tu permiso");
                default: return this.Phase.Message ?? "";
                }
            }
        }
    public double Fraction
        {
        get
            {
            if (this.TotalThisRun <= 0)
                {
                // En reposo la barra está llena; en cualquier otra fase sin tanda, vacía.
                return this.Phase.Kind == SyncPhaseKind.Idle ? 1 : 0;
                }
            // Example: 3 done, the current upload at 0.5, 8 in the run gives (3 + 0.5) / 8 =
            // 0.4375; the Math.Min clamp keeps the bar at 1 if DoneThisRun has already counted the
            // file CurrentFraction still reports.
            return Math.Min(1, (this.DoneThisRun + this.CurrentFraction) / this.TotalThisRun);
            }
        }
    }

public sealed record SyncActivity(Guid? SourceId, SyncActivityKind Kind, string Text) // SourceId = la fuente de la que viene, ninguna = la general
    {
    /// <summary>
    /// Id and Date are fixed when the entry is built, so two entries with equal fields still
    /// differ.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public DateTimeOffset Date { get; } = DateTimeOffset.Now;
    }

// Lo que el botón de estado y sus acciones leen: un contrato entre el engine y la capa que pinta.
public readonly record struct SyncOverall
    {
    public SyncOverall(int Pending, int Done, int Total, long Bytes, bool Active, bool NeedsAttention, int InCloud, DateTimeOffset? LastSync)
        {
        this.Pending = Pending;
        this.Done = Done;
        this.Total = Total;
        this.Bytes = Bytes;
        this.Active = Active;
        this.NeedsAttention = NeedsAttention;
        this.InCloud = InCloud;
        this.LastSync = LastSync;
        }

    public int Pending { get; init; } // processing + queued: the number beside the text
    public int Done { get; init; } // synced this run
    public int Total { get; init; } // started this run — the bar's denominator
    public long Bytes { get; init; }
    public bool Active { get; init; } // uploads, scans, or a failed upload that will be retried
    public bool NeedsAttention { get; init; } // pending warning — asks for the owner's hand
    public int InCloud { get; init; } // everything in the cloud, first-pass verification included
    public DateTimeOffset? LastSync { get; init; }

    public void Deconstruct(out int Pending, out int Done, out int Total, out long Bytes, out bool Active, out bool NeedsAttention, out int InCloud, out DateTimeOffset? LastSync)
        {
        Pending = this.Pending;
        Done = this.Done;
        Total = this.Total;
        Bytes = this.Bytes;
        Active = this.Active;
        NeedsAttention = this.NeedsAttention;
        InCloud = this.InCloud;
        LastSync = this.LastSync;
        }
    }
