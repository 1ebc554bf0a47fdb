namespace CaldeTo.Core.Account;

/// <summary>
/// Cross-component session signals: a session started, a session is ending, or the
/// account changed.
/// </summary>
public static class AppServices
{
    public static event Action<AccountSession>? SessionStarted;
    public static event Action? SessionEnded;
    /// <summary>A different account was signed in under the previous one's derived caches, which were purged — views must drop their content.</summary>
    public static event Action? AccountChanged;

    /// <summary>
    /// Raised from the caller's thread; handlers run in subscription order and an exception stops
    /// the rest.
    /// </summary>
    internal static void RaiseSessionStarted(AccountSession s) => SessionStarted?.Invoke(s);
    internal static void RaiseSessionEnded() => SessionEnded?.Invoke();
    internal static void RaiseAccountChanged() => AccountChanged?.Invoke();
}
