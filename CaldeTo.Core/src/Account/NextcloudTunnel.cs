using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Core.Account;

/// <summary>
/// Before a request to the cloud: a cloud that needs the VPN waits for the tunnel, unless the
/// user turned the shield off. Returns at once otherwise, and never throws.
/// </summary>
public static class NextcloudTunnel
{
    public static async Task WaitIfNeededAsync()
    {
        try
        {
            var shield = Shield.Current;
            if (Shield.IsConfigured && AccountSession.StoredRequiresVpn == true && !shield.IsOn && !shield.UserOff)
                await shield.EnsureUpForCloudAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Write("Tunnel", "no se pudo levantar el túnel: " + ex.Message);
        }
    }
}
