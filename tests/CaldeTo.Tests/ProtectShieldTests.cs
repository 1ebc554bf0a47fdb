using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Protect;
using CaldeTo.VpnService.Service;

namespace CaldeTo.Tests;

/// <summary>The app's shield against the service on its real pipe name and the provisioning stand-in.</summary>
[Collection("Protect")]
public sealed class ProtectShieldTests(ProtectFixture fixture)
{
    [Fact]
    public async Task Turns_on_with_the_chosen_traffic_and_level_changes_level_and_turns_off()
    {
        var backend = new RecordingTunnelBackend();
        using var manager = new TunnelManager(new ConfigStore(Path.Combine(fixture.Dir, "service"), false), backend);
        using var stop = new CancellationTokenSource();
        var server = new PipeServer(VpnPipe.PipeName, manager, _ => new ClientVerifier.Result(true, null), restrictAcl: false);
        _ = Task.Run(() => server.RunAsync(stop.Token));

        var shield = ProtectShield.Initialize();
        Assert.Same(shield, Shield.Current);
        Assert.True(Shield.IsConfigured);

        // Off, a choice is only remembered for the next start.
        await shield.ChooseAsync(ShieldTraffic.DnsOnly, ShieldLevel.Strict);
        Assert.DoesNotContain(fixture.Panel.Requests, r => r.Mode == "dns_only");

        await shield.TurnOnAsync();
        await ProtectServiceTests.Until(() => shield.Status == ShieldStatus.Connected && ((IShield)shield).IsOn);
        Assert.Equal((ShieldTraffic.DnsOnly, "España", null), (shield.DisplayTraffic, shield.ExitCountry, shield.Notice));
        Assert.Equal(("dns_only", "strict"), fixture.Panel.Requests.Last());
        Assert.Contains("dns=10.66.0.1", backend.Applied.Last());
        Assert.True(shield.Level.Blocks(ShieldThreat.Adult));

        // On, a new level is provisioned and applied at once.
        await shield.ChooseAsync(level: ShieldLevel.Basic);
        Assert.Equal(("dns_only", "basic"), fixture.Panel.Requests.Last());
        Assert.Equal(2, backend.Applied.Count);
        Assert.False(shield.Level.Blocks(ShieldThreat.Ads));

        await shield.TurnOffAsync();
        await ProtectServiceTests.Until(() => shield.Status == ShieldStatus.Disconnected);
        Assert.True(shield.UserOff && AppSettings.GetBool("shield_user_off") == true);
        Assert.False(backend.Up);
        // Turned off by the user, the cloud doesn't bring it back.
        Assert.False(await ((IShield)shield).EnsureUpForCloudAsync());
        Assert.Equal(2, backend.Applied.Count);
        stop.Cancel();
    }
}
