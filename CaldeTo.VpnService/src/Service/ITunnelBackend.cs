using CaldeTo.Core.Protect;

namespace CaldeTo.VpnService.Service;

/// <summary>
/// A tunnel engine: applies a WireGuard config together with its route plan, tears the tunnel
/// down, reports tunnel stats and cleans up anything a previous run left behind.
/// </summary>
internal interface ITunnelBackend
{
    /// <summary>
    /// Applies the config and its route plan together in one call.
    /// </summary>
    Task ApplyAsync(WireGuardConfig config, VpnRoutePlan plan, CancellationToken ct);

    void Teardown();

    /// <summary>
    /// Null when no stats are available.
    /// </summary>
    TunnelStats? ReadStats();

    /// <summary>
    /// Removes state left behind by an earlier run.
    /// </summary>
    void CleanupLeftovers();
}
