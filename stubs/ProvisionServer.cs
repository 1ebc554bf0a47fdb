// Stand-in for the panel's VPN provisioning endpoint (POST /api/apps/caldeto/provision), a server that
// can't be had here. Tests start it on 127.0.0.1 and point VpnProvisionService at it. It checks the
// X-Client-API-Key header and the body (license_key, mode, filter_level), then makes a fresh WireGuard
// session for the mode: a new private key, the next 10.66.0.x address, the cloud's /32 (plus the
// filtering resolver for dns_only, everything for full_traffic).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CaldeTo.Stubs;

namespace CaldeTo.Tests;

internal sealed class ProvisionServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _peerKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    private int _sessions;

    public string ApiKey { get; } = "test-api-key";
    public string Endpoint { get; }
    public List<(string Mode, string Level)> Requests { get; } = new();

    public ProvisionServer()
    {
        Endpoint = new Uri(WebDavCloud.Listen(_listener), "api/apps/caldeto/provision").AbsoluteUri;
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var (status, reply) = Answer(context.Request);
            var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int, JsonObject) Answer(HttpListenerRequest request)
    {
        if (request.HttpMethod != "POST" || request.Url!.AbsolutePath != "/api/apps/caldeto/provision")
            return (404, Refusal("not found"));
        if (request.Headers["X-Client-API-Key"] != ApiKey)
            return (401, Refusal("invalid api key"));
        JsonNode? body;
        using (var reader = new StreamReader(request.InputStream)) body = JsonNode.Parse(reader.ReadToEnd());
        var license = (string?)body?["license_key"];
        var mode = (string?)body?["mode"];
        var level = (string?)body?["filter_level"];
        if (license is null || !Regex.IsMatch(license, "^CALDETOWIN-[A-Z0-9]{15}$")
            || mode is not ("nextcloud" or "dns_only" or "full_traffic")
            || level is not ("none" or "basic" or "moderate" or "strict"))
            return (422, Refusal("invalid request"));
        lock (Requests) Requests.Add((mode, level));

        var session = Interlocked.Increment(ref _sessions);
        var allowed = mode switch
        {
            "full_traffic" => "0.0.0.0/0, ::/0",
            "dns_only" => "10.66.0.10/32, 10.66.0.1/32",
            _ => "10.66.0.10/32",
        };
        var config = $"[Interface]\nPrivateKey = {Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))}\n" +
            $"Address = 10.66.0.{100 + session}/32\n" + (mode == "nextcloud" ? "" : "DNS = 10.66.0.1\n") +
            $"\n[Peer]\nPublicKey = {_peerKey}\nEndpoint = 127.0.0.1:51820\nAllowedIPs = {allowed}\nPersistentKeepalive = 25\n";
        return (201, new JsonObject
        {
            ["success"] = true,
            ["data"] = new JsonObject
            {
                ["nextcloud"] = new JsonObject { ["requires_vpn"] = false },
                ["vpn"] = new JsonObject
                {
                    ["session_id"] = session,
                    ["wireguard_config"] = config,
                    ["router_endpoint"] = "127.0.0.1:51820",
                    ["router_name"] = "router-local",
                    ["router_country"] = "España",
                    ["mode"] = mode,
                },
            },
        });
    }

    private static JsonObject Refusal(string message) => new() { ["success"] = false, ["message"] = message };

    public void Dispose() => _listener.Close();
}
