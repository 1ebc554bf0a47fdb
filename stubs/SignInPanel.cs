// STAND-IN for the sign-in panel (POST {panel}/login, /pairing/start, /pairing/status), used by the
// tests only (see the README). A sign-in service is not rebuilt: this plain stand-in on 127.0.0.1
// answers from the accounts and pairing links the test gives it, or with the answer the test asks
// for. The client reaches it through the setting `panel_url`.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace CaldeTo.Stubs;

public sealed class SignInPanel : IDisposable
{
    /// <summary>A panel account and the cloud account it hands out.</summary>
    public sealed record Account(string Email, string Password, string ApiKey, Uri Cloud,
        string CloudUser, string CloudPassword, bool? RequiresVpn = null);

    private sealed class Pairing { public required string Code; public Account? Linked; public string Status = "pending"; }

    private readonly HttpListener _listener = new();
    private readonly object _gate = new();
    private readonly List<Account> _accounts = new();
    private readonly Dictionary<string, Pairing> _pairings = new(); // secret → pairing

    /// <summary>The panel's address, for the setting `panel_url`.</summary>
    public string Url { get; }
    /// <summary>Every request body, in order.</summary>
    public List<JsonObject> Received { get; } = new();
    /// <summary>When set, the next request gets this status and body instead of its normal answer.</summary>
    public (int Status, string Body)? NextAnswer { get; set; }

    public SignInPanel()
    {
        Url = new Uri(WebDavCloud.Listen(_listener), "api/apps").AbsoluteUri;
        _ = Task.Run(LoopAsync);
    }

    public void Dispose() => _listener.Close();

    public void Add(Account account) { lock (_gate) _accounts.Add(account); }

    /// <summary>The person approves the pairing code on the panel with their account.</summary>
    public void Link(string code, string email)
    {
        lock (_gate)
        {
            var pairing = _pairings.Values.Single(p => p.Code == code);
            pairing.Linked = _accounts.Single(a => a.Email == email);
            pairing.Status = "linked";
        }
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var res = ctx.Response;
            try
            {
                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                var body = JsonNode.Parse(reader.ReadToEnd()) as JsonObject ?? new JsonObject();
                var (status, answer) = Answer(ctx.Request.Url!.AbsolutePath, body);
                var bytes = Encoding.UTF8.GetBytes(answer);
                res.StatusCode = status;
                res.ContentType = "application/json";
                res.ContentLength64 = bytes.Length;
                res.OutputStream.Write(bytes);
            }
            catch { res.StatusCode = 500; }
            finally { try { res.Close(); } catch { } }
        }
    }

    private (int, string) Answer(string path, JsonObject body)
    {
        lock (_gate)
        {
            Received.Add(body);
            if (NextAnswer is { } next) { NextAnswer = null; return next; }
            switch (path)
            {
                case "/api/apps/login":
                    Account? account;
                    if (body["pairing_secret"]?.GetValue<string>() is { } secret)
                    {
                        account = _pairings.TryGetValue(secret, out var p) && p.Status == "linked" ? p.Linked : null;
                        if (account is not null) p!.Status = "consumed";
                    }
                    else
                        account = _accounts.FirstOrDefault(a => a.Email == body["username"]?.GetValue<string>()
                            && a.Password == body["password"]?.GetValue<string>());
                    if (account is null) return (401, """{"success":false,"message":"Invalid credentials"}""");
                    var server = new JsonObject { ["url"] = account.Cloud.AbsoluteUri };
                    if (account.RequiresVpn is { } vpn) server["requires_vpn"] = vpn;
                    return (200, new JsonObject
                    {
                        ["success"] = true,
                        ["data"] = new JsonObject
                        {
                            ["client"] = new JsonObject { ["api_key"] = account.ApiKey },
                            ["nextcloud_user"] = new JsonObject { ["username"] = account.CloudUser, ["password"] = account.CloudPassword },
                            ["nextcloud_server"] = server,
                        },
                    }.ToJsonString());
                case "/api/apps/pairing/start":
                    var pairing = new Pairing { Code = Random.Shared.Next(100000, 1000000).ToString() };
                    var newSecret = Guid.NewGuid().ToString("N");
                    _pairings[newSecret] = pairing;
                    return (200, new JsonObject
                    {
                        ["success"] = true,
                        ["data"] = new JsonObject { ["code"] = pairing.Code, ["secret"] = newSecret, ["expires_in"] = 600, ["poll_interval"] = 3 },
                    }.ToJsonString());
                case "/api/apps/pairing/status":
                    if (body["secret"]?.GetValue<string>() is not { } s || !_pairings.TryGetValue(s, out var known))
                        return (404, """{"success":false,"message":"Not found"}""");
                    return (200, new JsonObject { ["success"] = true, ["data"] = new JsonObject { ["status"] = known.Status } }.ToJsonString());
                default:
                    return (404, """{"success":false,"message":"Not found"}""");
            }
        }
    }
}
