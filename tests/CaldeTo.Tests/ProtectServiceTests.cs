/*
 * Runs TunnelManager behind PipeServer on a pipe name unique to each test instance. A
 * RecordingTunnelBackend records applied tunnel settings, ups and teardowns instead of touching
 * the network. xUnit builds a new instance per test, so each test gets a fresh temp folder, store,
 * manager and server. InitializeAsync starts the manager before the pipe loop; DisposeAsync stops
 * the loop, shuts the manager down and deletes the folder. Tests talk over the pipe through
 * VpnServiceClient or a raw stream, or call HandleAsync directly to skip the transport.
 */
using System.IO.Pipes;
using System.Text;
using CaldeTo.Core.Protect;
using CaldeTo.VpnService.Service;

namespace CaldeTo.Tests;

/// <summary>The VPN service as VpnHost joins it: a TunnelManager behind a PipeServer, on a private pipe.</summary>
public sealed class ProtectServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Random 32-byte keys per run let a test check that the private key never appears in what the
    /// backend was given.
    /// </summary>
    internal static readonly string PrivateKey = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    internal static readonly string PeerKey = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Builds a one-peer WireGuard config. The endpoint and allowed ranges are the parts the tests
    /// vary; the defaults route all IPv4 and IPv6.
    /// </summary>
    internal static string Config(string endpoint = "127.0.0.1:51820", string allowed = "0.0.0.0/0, ::/0") =>
        $"[Interface]\nPrivateKey = {PrivateKey}\nAddress = 10.66.0.2/32\nDNS = 10.66.0.1\n\n" +
        $"[Peer]\nPublicKey = {PeerKey}\nEndpoint = {endpoint}\nAllowedIPs = {allowed}\nPersistentKeepalive = 25\n";

    private readonly string _dir = Directory.CreateTempSubdirectory("caldeto-vpn-").FullName;
    /// <summary>
    /// Eight hex characters of a GUID keep concurrently running test classes off each other's pipe.
    /// </summary>
    private readonly string _pipe = "CaldeTo.Vpn.test." + Guid.NewGuid().ToString("N")[..8];
    private readonly RecordingTunnelBackend _backend = new();
    private readonly CancellationTokenSource _stop = new();
    private ConfigStore _store = null!;
    private TunnelManager _manager = null!;
    private PipeServer _server = null!;
    /// <summary>
    /// Read by the verifier for each new connection, so a test can flip it to refuse the clients
    /// that connect afterwards.
    /// </summary>
    private bool _admit = true;

    public Task InitializeAsync()
    {
        _store = new ConfigStore(_dir, false);
        _store.EnsureDirectory();
        _manager = new TunnelManager(_store, _backend);
        // The verifier ignores the caller and decides on _admit alone, giving "test" as the
        // refusal reason.
        _server = new PipeServer(_pipe, _manager, _ => new ClientVerifier.Result(_admit, _admit ? null : "test"), restrictAcl: false);
        _manager.Start();
        // The server loop runs in the background until _stop is cancelled in DisposeAsync.
        _ = Task.Run(() => _server.RunAsync(_stop.Token));
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // The pipe loop is cancelled first, so no request arrives while the manager is shutting
        // down.
        _stop.Cancel();
        await _manager.ShutdownAsync();
        _manager.Dispose();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public async Task Answers_hello_connect_status_disconnect_remove_and_pushes_status_events()
    {
        // The server-process check is replaced to accept any process, since the server runs inside
        // the test process.
        using var client = new VpnServiceClient(_pipe) { VerifyServerProcess = _ => true };
        var events = new List<string>();
        client.StatusChanged += s => { lock (events) events.Add(s.State); };
        client.StartWatching();

        var hello = await client.HelloAsync();
        Assert.Equal(VpnPipe.ProtocolVersion, hello.Protocol);
        Assert.Equal(VpnStates.Disconnected, hello.Status!.State);
        Assert.False(hello.Status.Installed);
        await Until(() => client.IsAvailable);

        var connected = await client.ConnectAsync(Config());
        Assert.Equal(VpnStates.Connected, connected.Status!.State);
        Assert.True(connected.Status.Installed && connected.Status.WantedUp);
        Assert.Contains("rutas=0.0.0.0/1,128.0.0.0/1,::/1,8000::/1", _backend.Applied.Single());
        Assert.DoesNotContain(PrivateKey, _backend.Applied.Single());
        // Connecting also persists the wish to be up in the store, which the restart test relies
        // on.
        Assert.True(_store.WantedUp);

        var stats = await client.StatsAsync();
        Assert.True(stats.Status!.RxBytes > 0 && stats.Status.LastHandshake != null);
        await Until(() => { lock (events) return events.Contains(VpnStates.Connected); });

        var off = await client.DisconnectAsync();
        Assert.Equal(VpnStates.Disconnected, off.Status!.State);
        Assert.True(off.Status.Installed);
        // Disconnect clears both the stored wish and the backend, while Installed above shows the
        // config is kept.
        Assert.False(_store.WantedUp || _backend.Up);

        // With the stored config, a connect with no config brings the same tunnel back.
        Assert.Equal(VpnStates.Connected, (await client.SendAsync(VpnOps.Connect, null, TimeSpan.FromSeconds(5))).Status!.State);
        var removed = await client.RemoveAsync();
        Assert.False(removed.Status!.Installed);
        Assert.False(_store.HasConfig);
        // Waits until at least three Disconnected pushes have been seen over the whole sequence.
        await Until(() => { lock (events) return events.Count(e => e == VpnStates.Disconnected) >= 3; });
    }

    [Fact]
    public async Task Failed_requests_get_their_error_code_and_leave_the_stored_tunnel_alone()
    {
        // With no stored config and none sent, a connect has nothing to apply.
        Assert.Equal(VpnErrorCodes.NoConfig, (await Send(VpnOps.Connect)).ErrorCode);
        Assert.Equal(VpnErrorCodes.BadRequest, (await Send("reboot")).ErrorCode);

        // Swapping the peer key for a short word makes the config invalid before anything is
        // stored.
        var broken = await Send(VpnOps.Connect, Config().Replace(PeerKey, "corta"));
        Assert.Equal(VpnErrorCodes.InvalidConfig, broken.ErrorCode);
        Assert.False(_store.HasConfig || _store.WantedUp);

        // The endpoint fails after the config is stored: the tunnel stays wanted and the error is kept.
        var unreachable = await Send(VpnOps.Connect, Config("vpn.invalid:51820"));
        // vpn.invalid uses the reserved .invalid domain, which never resolves.
        Assert.Equal(VpnErrorCodes.Endpoint, unreachable.ErrorCode);
        Assert.Equal(VpnStates.Disconnected, unreachable.Status!.State);
        Assert.Equal(VpnErrorCodes.Endpoint, unreachable.Status.LastErrorCode);
        Assert.True(unreachable.Status.Installed && unreachable.Status.WantedUp);
        // Exactly one teardown is recorded over the whole test.
        Assert.Equal(1, _backend.Teardowns);
    }

    [Fact]
    public async Task A_bad_line_is_answered_without_id_and_the_connection_stays_open_but_a_rejected_client_is_closed()
    {
        // A raw pipe, bypassing VpnServiceClient, so bytes that aren't JSON can be sent.
        await using (var pipe = await Open())
        {
            var reader = new VpnLineReader(pipe);
            await pipe.WriteAsync(Encoding.UTF8.GetBytes("{no json\n"));
            var bad = VpnJson.Decode<VpnMessage>(await reader.ReadLineAsync(default))!;
            // The id is null because a line that can't be parsed has no id to echo.
            Assert.Equal((null, false, VpnErrorCodes.BadRequest), (bad.Id, bad.Ok, bad.ErrorCode));

            await VpnJson.WriteLineAsync(pipe, new VpnRequest { Id = 7, Op = VpnOps.Status }, default);
            var status = VpnJson.Decode<VpnMessage>(await reader.ReadLineAsync(default))!;
            Assert.Equal((7, true), (status.Id, status.Ok));
        }

        // Set before the second connection, so the verifier refuses that one when it arrives.
        _admit = false;
        await using (var pipe = await Open())
        {
            var reader = new VpnLineReader(pipe);
            var refused = VpnJson.Decode<VpnMessage>(await reader.ReadLineAsync(default))!;
            Assert.Equal(VpnErrorCodes.Unauthorized, refused.ErrorCode);
            // A null line means the server closed the stream after sending the refusal.
            Assert.Null(await reader.ReadLineAsync(default));
        }
    }

    [Fact]
    public async Task A_restarted_service_brings_back_the_tunnel_the_user_left_up()
    {
        Assert.True((await Send(VpnOps.Connect, Config())).Ok);
        // Shutdown takes the backend down but leaves the stored config and the wish to be up.
        await _manager.ShutdownAsync();
        Assert.False(_backend.Up);

        var backend = new RecordingTunnelBackend();
        // Same folder, new backend, so whatever the second manager applies can come only from what
        // was stored.
        using var restarted = new TunnelManager(new ConfigStore(_dir, false), backend);
        restarted.Start();
        await Until(() => restarted.GetStatus().State == VpnStates.Connected);
        Assert.Equal(_backend.Applied.Single(), backend.Applied.Single());
    }

    /// <summary>
    /// Runs a request in-process with id 1 and no cancellation, skipping the pipe.
    /// </summary>
    private Task<VpnMessage> Send(string op, string? config = null) =>
        _server.HandleAsync(new VpnRequest { Id = 1, Op = op, Config = config }, default);

    private async Task<NamedPipeClientStream> Open()
    {
        var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
        // The connect times out after 5000 ms.
        await pipe.ConnectAsync(5000);
        return pipe;
    }

    internal static async Task Until(Func<bool> condition)
    {
        // Polls up to 100 times, 50 ms apart (about 5 seconds), then asserts once more so a
        // timeout fails as an assertion.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
