namespace CaldeTo.Core.Sync;

/// <summary>What an engine is doing: its kind, and for <see cref="SyncPhaseKind.Waiting"/> the
/// reason in words.</summary>
public sealed record SyncPhase(SyncPhaseKind Kind, string? Message = null)
{
    public static SyncPhase Idle { get; } = new(SyncPhaseKind.Idle);
    public static SyncPhase Scanning { get; } = new(SyncPhaseKind.Scanning);
    public static SyncPhase Syncing { get; } = new(SyncPhaseKind.Syncing);
    public static SyncPhase Paused { get; } = new(SyncPhaseKind.Paused);
    public static SyncPhase NeedsAccess { get; } = new(SyncPhaseKind.NeedsAccess);

    public static SyncPhase Waiting(string reason) => new(SyncPhaseKind.Waiting, reason);
}
