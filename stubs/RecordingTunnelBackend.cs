// Stand-in for the WireGuard-NT driver (a device) behind CaldeTo.VpnService's ITunnelBackend, for tests
// off Windows. It keeps an "up" flag and what it was given (the config's and plan's Describe lines, taken
// before ApplyAsync returns, since the manager wipes the keys right after), reports growing rx/tx counters
// and a handshake of now, and fails an endpoint whose host ends in ".invalid" with the "endpoint" code.
// No adapter, IP helper, DNS or NRPT is touched.
using CaldeTo.Core.Protect;
using CaldeTo.VpnService.Service;

namespace CaldeTo.Tests;

internal sealed class RecordingTunnelBackend : ITunnelBackend
{
    private long _rx, _tx;

    public bool Up { get; private set; }
    public List<string> Applied { get; } = new();
    public int Teardowns { get; private set; }

    public Task ApplyAsync(WireGuardConfig config, VpnRoutePlan plan, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (config.Peers.Any(p => p.Endpoint?.Host.EndsWith(".invalid", StringComparison.Ordinal) == true))
            throw new TunnelException(VpnErrorCodes.Endpoint, "No se encuentra el servidor");
        lock (Applied) Applied.Add(config.Describe() + " | " + plan.Describe());
        Up = true;
        return Task.CompletedTask;
    }

    public void Teardown()
    {
        Teardowns++;
        Up = false;
    }

    public TunnelStats? ReadStats() =>
        Up ? new TunnelStats(Interlocked.Add(ref _rx, 1500), Interlocked.Add(ref _tx, 600), DateTimeOffset.Now) : null;

    public void CleanupLeftovers() { }
}
