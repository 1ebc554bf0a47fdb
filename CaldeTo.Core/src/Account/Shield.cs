using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Core.Account;

/// <summary>
/// Facade over the VPN service. Core reaches it only through this: the app swaps the
/// implementation at startup, CLI runs stay inert via the default.
/// </summary>
public static class Shield
{
    /// <summary>
    /// API-key presence needs no lib reference (plain settings file): lets any process
    /// decide "turn Shield on and wait" without loading the VPN library.
    /// </summary>
    public static bool IsConfigured
        => !string.IsNullOrEmpty(AppSettings.GetString("api_key"));

    /// <summary>The implementation; default no-op until the app installs one.</summary>
    public static IShield Current { get; set; } = new NoShield();

    /// <summary>
    /// Reports off and never comes up, so callers waiting for the VPN get false at once instead of
    /// blocking.
    /// </summary>
    private sealed class NoShield : IShield
    {
        public bool IsOn => false;
        public bool UserOff => false;
        /// <summary>
        /// The timeout is ignored; the result is always false.
        /// </summary>
        public Task<bool> EnsureUpForCloudAsync(TimeSpan? timeout = null) => Task.FromResult(false);
        /// <summary>
        /// Repair and sign-out do nothing, so CLI runs can call them freely.
        /// </summary>
        public void Repair() { }
        public Task SignOutAsync() => Task.CompletedTask;
    }
}
