using CaldeTo.Core.Localization;

namespace CaldeTo.Core.Sync;

/// <summary>How an upload refusal arrived — classified while the cause is still at hand,
/// so the conclusions (keep the queue, pause, diagnose) don't have to read Spanish
/// strings back to reconstruct the answer.</summary>
public enum SyncUploadErrorKind
{
    // The reasons an upload ends without the photo arriving, and Cancel under a name of its own:
    // a quota refusal, a session that ran out, a rejection such as a bad filename, and a cancel.
    QuotaExceeded,
    /// <summary>
    /// An expired session, kept apart from a plain rejection.
    /// </summary>
    SessionExpired,
    Rejected,
    Cancelled,
}

/// <summary>An upload refusal carrying the cause as a fact: the kind for the logic, the
/// code for the detail, and the text in the active language for the people.</summary>
public sealed class SyncUploadException : Exception
{
    public SyncUploadErrorKind Kind { get; }
    public int Code { get; }

    public SyncUploadException(SyncUploadErrorKind kind, int code = 0) : base(Describe(kind, code))
    {
        Kind = kind;
        Code = code;
    }

    /// <summary>
    /// Quota and session refusals can't be fixed by retrying the same file; the other kinds concern
    /// only the one upload.
    /// </summary>
    public bool IsFatal => Kind is SyncUploadErrorKind.QuotaExceeded or SyncUploadErrorKind.SessionExpired;

    /// <summary>
    /// The code is shown only for Rejected, where it appears as the HTTP status in the message.
    /// </summary>
    private static string Describe(SyncUploadErrorKind kind, int code) => kind switch
    {
        SyncUploadErrorKind.QuotaExceeded => Loc.T("Tu nube está llena"),
        SyncUploadErrorKind.SessionExpired => Loc.T("Tu sesión ha caducado, vuelve a iniciar sesión"),
        SyncUploadErrorKind.Rejected => Loc.F("La nube no acepta este archivo (HTTP %lld)", code),
        _ => Loc.T("Cancelado"),
    };
}
