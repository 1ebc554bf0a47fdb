namespace CaldeTo.Core.Sync;

/// <summary>The kind of moment reported by the engine to its host.</summary>
public enum SyncOutcomeKind
{
    /// <summary>A file was uploaded to the cloud.</summary>
    Uploaded,

    /// <summary>A file is already in the cloud with the same hash: nothing to do.</summary>
    AlreadyThere,

    /// <summary>An upload failed; the cause comes in <see cref="SyncOutcome.Error"/>.</summary>
    Failed,
}

/// <summary>The result of a synchronization moment, reported to the host from the queue's
/// own thread. The host records it, independently of who started the job (watcher or
/// manual "Upload now").</summary>
public readonly record struct SyncOutcome(SyncOutcomeKind Kind, string? Path, Exception? Error)
{
    /// <summary>
    /// Success outcomes carry a path and no error.
    /// </summary>
    public static SyncOutcome Uploaded(string path) => new(SyncOutcomeKind.Uploaded, path, null);

    public static SyncOutcome AlreadyThere(string path) => new(SyncOutcomeKind.AlreadyThere, path, null);

    /// <summary>
    /// Failures carry the exception and no path, so a host needing the file must get it from the
    /// error or the job.
    /// </summary>
    public static SyncOutcome Failed(Exception error) => new(SyncOutcomeKind.Failed, null, error);
}
