using System.Text;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Protect;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Tests;

[Collection("Protect")]
public sealed class ProtectProvisionTests(ProtectFixture fixture)
{
    [Fact]
    public async Task Provisions_a_tunnel_config_for_the_chosen_mode_and_level()
    {
        var full = await VpnProvisionService.ProvisionAsync(ShieldTraffic.FullTraffic, ShieldLevel.Moderate);
        // Last() is used because the recorder keeps every request made during the whole
        // collection.
        Assert.Equal(("full_traffic", "moderate"), fixture.Panel.Requests.Last());
        var config = WireGuardConfig.Parse(full.WireguardConfig);
        // Full traffic routes everything through the tunnel: the first peer's first allowed range
        // is the whole IPv4 space.
        Assert.Equal("0.0.0.0/0", config.Peers[0].AllowedIPs[0].ToString());
        Assert.Equal(("full_traffic", "España", false), (full.Mode, full.RouterCountry, full.RequiresVpn));

        // Only your cloud filters nothing: the level travels as "none".
        await VpnProvisionService.ProvisionAsync(ShieldTraffic.Nextcloud, ShieldLevel.Strict);
        Assert.Equal(("nextcloud", "none"), fixture.Panel.Requests.Last());
    }

    [Fact]
    public async Task Without_a_good_api_key_nothing_is_provisioned()
    {
        // Counted first, so the check below proves the missing key stopped the call before any
        // request went out.
        var sent = fixture.Panel.Requests.Count;
        try
        {
            AppSettings.Remove("api_key");
            await Assert.ThrowsAsync<AlsalixMessageException>(() => VpnProvisionService.ProvisionAsync(ShieldTraffic.DnsOnly, ShieldLevel.Basic));
            Assert.Equal(sent, fixture.Panel.Requests.Count);

            AppSettings.Set("api_key", "revoked");
            var refused = await Assert.ThrowsAsync<AlsalixMessageException>(() => VpnProvisionService.ProvisionAsync(ShieldTraffic.DnsOnly, ShieldLevel.Basic));
            Assert.Equal("Error del servidor (HTTP 401)", refused.Message);
        }
        finally
        {
            AppSettings.Set("api_key", fixture.Panel.ApiKey);
        }
    }

    /// <summary>
    /// The cases are success as a string, a refusal with no data, session_id as a string, and a vpn
    /// block without wireguard_config. Only the refusal carries its own message; the other three
    /// share the generic one.
    /// </summary>
    [Theory]
    [InlineData("""{"success":"true","data":{}}""", "Respuesta no válida del servidor")]
    [InlineData("""{"success":false}""", "No se pudo preparar la conexión: Respuesta sin datos")]
    [InlineData("""{"success":true,"data":{"nextcloud":{},"vpn":{"session_id":"7","wireguard_config":"x","router_endpoint":"r"}}}""", "Respuesta no válida del servidor")]
    [InlineData("""{"success":true,"data":{"nextcloud":{},"vpn":{"session_id":7,"router_endpoint":"r"}}}""", "Respuesta no válida del servidor")]
    public void Malformed_or_refused_answers_are_told_apart(string json, string message) =>
        Assert.Equal(message, Assert.Throws<AlsalixMessageException>(() => VpnProvisionService.Parse(Encoding.UTF8.GetBytes(json))).Message);

    /// <summary>
    /// requires_vpn given as 1 is read as true, like a JSON boolean.
    /// </summary>
    [Fact]
    public void Requires_vpn_may_come_as_a_number() =>
        Assert.True(VpnProvisionService.Parse(Encoding.UTF8.GetBytes(
            """{"success":true,"data":{"nextcloud":{"requires_vpn":1},"vpn":{"session_id":7,"wireguard_config":"x","router_endpoint":"r"}}}""")).RequiresVpn);
}
