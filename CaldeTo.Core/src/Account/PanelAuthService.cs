using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Net;

namespace CaldeTo.Core.Account;

/// <summary>
/// Provisioning data returned by the panel: the client's per-account API key, the Nextcloud account
/// credentials and where to reach the cloud. Only strings Core keeps, validated non-null.
/// </summary>
/// <param name="RequiresVpn">Whether this cloud needs the tunnel; null when the panel omitted the field.</param>
public sealed record PanelLoginResult(
    string ApiKey,
    string NextcloudUsername,
    string NextcloudPassword,
    string ServerUrl,
    bool? RequiresVpn);

/// <summary>What a freshly-created pairing request gives back to the caller.</summary>
public sealed record PairingStart(string Code, string Secret, int ExpiresIn, int PollInterval);

/// <summary>
/// The panel's exchange with this install: sign in (panel email + password, or a pairing secret) and
/// the two-step "sign in without a password" flow. Transport errors are normalised here:
/// <see cref="PanelErrorKind.InvalidCredentials"/> / <see cref="PanelErrorKind.RateLimited"/> /
/// <see cref="PanelErrorKind.InvalidResponse"/> / <see cref="PanelErrorKind.Http"/> instead of raw HTTP details.
/// </summary>
public static class PanelAuthService
{
    public const string BaseUrl = "https://panel.vendor.example/api/apps";
    /// <summary>The panel's address: the setting `panel_url` when one is stored (a panel on another machine), else <see cref="BaseUrl"/>.</summary>
    public static string PanelUrl => AppSettings.GetString("panel_url") ?? BaseUrl;
    private static readonly HttpClient Client = Http.CreateClient();

    /// <summary>POST /login with the user's panel email and password.</summary>
    public static Task<PanelLoginResult> LoginAsync(string email, string password,
        CancellationToken ct = default)
        => LoginAsync(new JsonObject
        {
            ["username"] = email,
            ["password"] = password,
            ["license_key"] = LicenseKey.GetOrCreate(),
        }, ct);

    /// <summary>POST /login with a pairing secret (the pairing flow's follow-up login).</summary>
    public static Task<PanelLoginResult> LoginAsync(string pairingSecret,
        CancellationToken ct = default)
        => LoginAsync(new JsonObject
        {
            ["pairing_secret"] = pairingSecret,
            ["license_key"] = LicenseKey.GetOrCreate(),
        }, ct);

    private static async Task<PanelLoginResult> LoginAsync(JsonObject body, CancellationToken ct)
    {
        // Non-2xx replies have already thrown inside PostAsync, so only success bodies are parsed
        // here.
        byte[] bytes = await PostAsync("/login", body, ct).ConfigureAwait(false);

        JsonNode? root;
        try { root = JsonNode.Parse(bytes); }
        catch (JsonException) { throw new PanelAuthException(PanelErrorKind.InvalidResponse, 0, null); }
        // Only an explicit false counts as a refusal; an absent or non-boolean "success" falls
        // through to the "data" check.
        if (root?["success"]?.GetValueKind() == JsonValueKind.False)
            throw new PanelAuthException(PanelErrorKind.InvalidCredentials, 0, null);

        JsonNode? data = root?["data"];
        // A 200 reply with no data or a JSON null data is treated as rejected sign-in, not as a
        // malformed reply.
        if (data is null || data.GetValueKind() == JsonValueKind.Null)
            throw new PanelAuthException(PanelErrorKind.InvalidCredentials, 0, null);

        // requires_vpn arrives as bool true/false, number 1/0, or is absent.
        bool? requiresVpn = null;
        if (data["nextcloud_server"]?["requires_vpn"] is JsonValue flag)
        {
            // A boolean is read first; the number branch maps any non-zero value to true, so 1 and
            // 0.5 both mean required. A string or other kind leaves the flag null.
            if (flag.TryGetValue(out bool asBool)) requiresVpn = asBool;
            else if (flag.GetValueKind() == JsonValueKind.Number && flag.TryGetValue(out double asNum))
                requiresVpn = asNum != 0;
        }

        // Each field must be a JSON string; a missing value or a number throws InvalidResponse.
        return new PanelLoginResult(
            ApiKey: RequireString(data["client"]?["api_key"]),
            NextcloudUsername: RequireString(data["nextcloud_user"]?["username"]),
            NextcloudPassword: RequireString(data["nextcloud_user"]?["password"]),
            ServerUrl: RequireString(data["nextcloud_server"]?["url"]),
            RequiresVpn: requiresVpn);
    }

    /// <summary>
    /// Open a pairing request. Identifies this install as a Windows client named after the machine so
    /// a linked user recognises it.
    /// </summary>
    public static async Task<PairingStart> StartPairingAsync(CancellationToken ct = default)
    {
        string deviceName = "";
        // Any lookup failure leaves the name empty so the fallbacks below take over.
        try { deviceName = Dns.GetHostName(); } catch { }
        if (string.IsNullOrWhiteSpace(deviceName)) deviceName = Environment.MachineName;
        // The last fallback keeps device_name non-empty.
        if (string.IsNullOrWhiteSpace(deviceName)) deviceName = "PC";

        byte[] bytes = await PostAsync("/pairing/start", new JsonObject
        {
            ["app_code"] = "caldeto",
            ["platform"] = "windows",
            ["device_name"] = deviceName,
            ["license_key"] = LicenseKey.GetOrCreate(),
        }, ct).ConfigureAwait(false);

        try
        {
            JsonNode? root = JsonNode.Parse(bytes);
            JsonNode? data = root?["data"];
            // GetValue throws InvalidOperationException if "success" is not a boolean; the catch
            // below turns that into InvalidResponse.
            if (root is null || root["success"]?.GetValue<bool>() != true || data is null)
                throw new PanelAuthException(PanelErrorKind.InvalidResponse, 0, null);

            // ToString accepts a numeric code as well as a string, whereas the secret below must
            // be a JSON string or GetValue throws InvalidOperationException.
            string code = data["code"]?.ToString()
                ?? throw new PanelAuthException(PanelErrorKind.InvalidResponse, 0, null);
            string secret = data["secret"]?.GetValue<string>()
                ?? throw new PanelAuthException(PanelErrorKind.InvalidResponse, 0, null);
            // A missing or non-integer expires_in falls back to 600 seconds.
            int expiresIn = data["expires_in"] is JsonValue e && e.TryGetValue(out int ei) ? ei : 600;
            // The poll interval defaults to 3 and is floored at 1, so a reply of 0 or -5 still
            // yields a one-second poll and never a busy loop.
            int pollInterval = Math.Max(
                data["poll_interval"] is JsonValue p && p.TryGetValue(out int pi) ? pi : 3, 1);
            return new PairingStart(code, secret, expiresIn, pollInterval);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        { throw new PanelAuthException(PanelErrorKind.InvalidResponse, 0, null); }
    }

    /// <summary>
    /// One poll of a pairing request. A 404 is reported as <see cref="PairingStatus.Expired"/>
    /// so the UI can say "try again".
    /// </summary>
    public static async Task<PairingStatus> PairingStatusAsync(string secret,
        CancellationToken ct = default)
    {
        byte[] bytes;
        // Only a 404 means the request is gone; every other failure from PostAsync still
        // propagates.
        try { bytes = await PostAsync("/pairing/status", new JsonObject { ["secret"] = secret }, ct).ConfigureAwait(false); }
        catch (PanelAuthException ex) when (ex.Kind == PanelErrorKind.Http && ex.StatusCode == 404)
        { return PairingStatus.Expired; }

        try
        {
            JsonNode? root = JsonNode.Parse(bytes);
            if (root is null || root["success"]?.GetValue<bool>() != true)
                throw new PanelAuthException(PanelErrorKind.InvalidResponse, 0, null);
            // An unknown or missing status string is an invalid response rather than a silent
            // pending.
            return root["data"]?["status"]?.GetValue<string>() switch
            {
                "pending" => PairingStatus.Pending,
                "linked" => PairingStatus.Linked,
                "consumed" => PairingStatus.Consumed,
                "expired" => PairingStatus.Expired,
                _ => throw new PanelAuthException(PanelErrorKind.InvalidResponse, 0, null),
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        { throw new PanelAuthException(PanelErrorKind.InvalidResponse, 0, null); }
    }

    /// <summary>
    /// POST a JSON body to a panel path and return the response body. Maps transport failures:
    /// 401 → <see cref="PanelErrorKind.InvalidCredentials"/>, 429/403 →
    /// <see cref="PanelErrorKind.RateLimited"/>, any other non-2xx → <see cref="PanelErrorKind.Http"/>.
    /// </summary>
    private static async Task<byte[]> PostAsync(string path, JsonObject body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, PanelUrl + path)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };

        HttpResponseMessage resp;
        try
        {
            resp = await Http.SendAsync(Client, req,
                    completion: HttpCompletionOption.ResponseHeadersRead, ct: ct)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is null && !TransportErrors.IsTransport(ex))
        { throw new PanelAuthException(PanelErrorKind.InvalidResponse, 0, null); }

        using (resp)
        {
            int code = (int)resp.StatusCode;
            // The body is read before the status is checked so error replies can still supply a
            // message.
            byte[] bytes = await Http.ReadBodyAsync(resp, ct: ct).ConfigureAwait(false);

            // A 401 is checked before the range test so it maps to InvalidCredentials, never to
            // Http.
            if (code == 401)
                throw new PanelAuthException(PanelErrorKind.InvalidCredentials, 0, null);

            if (code is < 200 or > 299)
            {
                string? apiMessage = ExtractMessage(bytes);
                // 403 is grouped with 429 as rate limiting, carrying the status and any panel
                // message.
                if (code is 429 or 403)
                    throw new PanelAuthException(PanelErrorKind.RateLimited, code, apiMessage);
                throw new PanelAuthException(PanelErrorKind.Http, code, apiMessage);
            }

            return bytes;
        }
    }

    /// <summary>
    /// A human-readable message from an error response body (e.g. the panel's 429 text), or null.
    /// JSON is sought for "message", "error" or "detail"; any other non-empty body is returned
    /// trimmed (capped at 200 chars).
    /// </summary>
    private static string? ExtractMessage(byte[] bytes)
    {
        try
        {
            // The first non-empty string among message, error and detail wins, in that order.
            if (JsonNode.Parse(bytes) is JsonObject obj)
                foreach (string key in new[] { "message", "error", "detail" })
                    if (obj[key] is JsonValue v && v.TryGetValue(out string? s) && s.Length > 0)
                        return s;
        }
        catch { }

        // A body that is not JSON, or JSON with none of those keys, is used as plain text.
        string text = Encoding.UTF8.GetString(bytes).Trim();
        if (text.Length == 0) return null;
        // Text over 200 characters keeps the first 200 and gains an ellipsis, so 250 characters
        // become 201.
        return text.Length > 200 ? text[..200] + "…" : text;
    }

    /// <summary>A required string value from the panel's data, or <see cref="PanelErrorKind.InvalidResponse"/>.</summary>
    internal static string RequireString(JsonNode? n)
        => n is JsonValue v && v.TryGetValue(out string? s)
            ? s
            : throw new PanelAuthException(PanelErrorKind.InvalidResponse, 0, null);
}
