namespace CaldeTo.Core.Sync;

/// <summary>Work the sync engine executes serially: hash, existence check
/// and upload.</summary>
/// <remarks>
/// - Prepare executes on the queue's thread. Returns (File, IsTemporary): the local file
///   to upload to <c>RemotePath</c>, and whether it is a temporary copy the engine deletes
///   once the upload ends.
///   Raising an exception from Prepare marks the job as failed (reported as
///   <see cref="SyncOutcomeKind.Failed"/>).
/// - Errors during the upload (HTTP 401/507...) don't travel through Prepare: the
///   caller classifies them by cause and installs them in <c>Finish</c>, which is
///   always called on the queue's thread (with <c>SyncOutcome.Failed</c> in failures
///   and in cancellation).
/// - Precheck is an optional second check executed just before the upload: Prepare's
///   result may be stale by then, so this detects a file that would overwrite one
///   that already exists. Returns the remote path of what's already there, or null
///   when it's OK to upload.
/// </remarks>
public sealed class SyncJob
{
    /// <summary>Stable identity of the job: a job can be retried or
    /// deferred, and the same path can have several jobs, so the identity can't be
    /// the path.</summary>
    public Guid Id { get; private init; } = Guid.NewGuid();

    /// <summary>Sync source the job belongs to. It tells jobs of one source apart from
    /// another source's sharing the same path.</summary>
    public required Guid SourceId { get; init; }

    /// <summary>Name of the final file in the cloud.</summary>
    public required string Name { get; init; }

    /// <summary>
    /// Size isn't required and defaults to 0 when the creator doesn't set it.
    /// </summary>
    public long Size { get; init; }

    /// <summary>Remote folder of the sync.</summary>
    public required string RemotePath { get; init; }

    /// <summary>Modification date of the file.</summary>
    public required DateTimeOffset Mtime { get; init; }

    /// <summary>Attempt number (0 the first time, counts up with each retry). Needed so
    /// backoff doesn't depend on how much the engine re-queues.</summary>
    public int Attempts { get; private init; }

    /// <summary>Earliest moment at which the engine's worker may take the job.</summary>
    public DateTimeOffset NotBefore { get; private init; } = DateTimeOffset.MinValue;

    /// <summary>Returns the job to the queue marked for a given retry: same intention,
    /// new attempt with its backoff already scheduled.</summary>
    public SyncJob Retry(DateTimeOffset notBefore) => new()
    {
        Id = Id,
        SourceId = SourceId,
        Name = Name,
        Size = Size,
        RemotePath = RemotePath,
        Mtime = Mtime,
        Prepare = Prepare,
        Precheck = Precheck,
        Finish = Finish,
        Attempts = Attempts + 1,
        NotBefore = notBefore,
    };

    /// <summary>Executed on the queue's thread: the local file to upload and whether it is a
    /// temporary copy.</summary>
    public required Func<CancellationToken, Task<(string File, bool IsTemporary)>> Prepare { get; init; }

    /// <summary>Optional second existence check just before the upload: returns the remote path
    /// of what's already in the cloud, or null when it's OK to upload.</summary>
    public Func<CancellationToken, Task<string?>>? Precheck { get; init; }

    /// <summary>Executed on the queue's thread, whatever came out of it:
    /// <see cref="SyncOutcome.Uploaded"/>, <see cref="SyncOutcome.AlreadyThere"/> or a
    /// <see cref="SyncOutcome.Failed"/> (upload error or cancellation).</summary>
    public required Func<SyncOutcome, Task> Finish { get; init; }
}
