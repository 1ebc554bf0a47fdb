/*
 * Requests a VPN session from the panel. ProvisionAsync requires a stored API key, then builds a
 * JSON body with the license key, mode and filter level and POSTs it with the key in a header. The
 * request and the body read each have a 30-second limit. The raw bytes then go to Parse, which
 * checks the response shape and builds a ProvisionResult. Every failure the code raises itself is
 * an AlsalixMessageException with a localized message.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Net;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Protect;

/// <summary>
/// Parse always fills WireguardConfig and RouterEndpoint, failing otherwise. RequiresVpn is null
/// when the field is missing or not boolean-like, and the last three fields are null when absent or
/// not strings.
/// </summary>
public sealed record ProvisionResult(
    bool? RequiresVpn,
    string WireguardConfig,
    string? RouterEndpoint,
    string? RouterName,
    string? RouterCountry,
    string? Mode);

/// <summary>
/// Cliente de <c>POST /api/apps/caldeto/provision</c>. La respuesta se interpreta en
/// <see cref="Parse"/>, testable sin red.
/// </summary>
public static class VpnProvisionService
{
    internal static HttpClient Client { get; set; } = Net.Http.CreateClient();

    /// <summary>
    /// Evaluated once at type initialization, so a later change to the setting only applies if
    /// Endpoint is reassigned.
    /// </summary>
    public static string Endpoint { get; set; } = DefaultEndpoint();

    /// <summary>The <c>provision_endpoint</c> setting points the client at another panel, such as one on this machine.</summary>
    private static string DefaultEndpoint() =>
        AppSettings.GetString("provision_endpoint") ?? "https://panel.example/api/apps/caldeto/provision";

    /// <summary>Sesión VPN con Nextcloud. <paramref name="level"/> se ignora en mode nextcloud.</summary>
    public static async Task<ProvisionResult> ProvisionAsync(
        ShieldTraffic traffic, ShieldLevel level, CancellationToken ct = default)
    {
        var apiKey = AppSettings.GetString("api_key");
        // Both a null and an empty key stop the call here, before any network work.
        if (string.IsNullOrEmpty(apiKey))
            throw new AlsalixMessageException(Loc.T("La VPN se activa al iniciar sesión con tu cuenta ValbeBex. Vuelve a iniciar sesión si no aparece."));

        // For example, DnsOnly with Strict sends "dns_only" and "strict", while Nextcloud with
        // Strict sends "nextcloud" and "none".
        var body = new JsonObject
        {
            ["license_key"] = LicenseKey.GetOrCreate(),
            ["mode"] = traffic.RawValue(),
            // En nextcloud no se filtra nada: el nivel viaja como "none".
            ["filter_level"] = traffic.Filters() ? level.RawValue() : ShieldLevel.None.RawValue(),
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // The key is added as-is, skipping header format validation.
        request.Headers.TryAddWithoutValidation("X-Client-API-Key", apiKey);
        var timeout = TimeSpan.FromSeconds(30);
        // The call returns once the headers arrive, and the body is then read separately under the
        // same 30-second limit.
        using var response = await Net.Http.SendAsync(Client, request, timeout,
            ct, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        var bytes = await Net.Http.ReadBodyAsync(response, timeout, ct).ConfigureAwait(false);

        // The body has already been read but is discarded on failure. For example, a 204 or a 403
        // raises an error carrying the numeric code.
        var code = (int)response.StatusCode;
        if (code is not (200 or 201))
            throw new AlsalixMessageException(Loc.F("Error del servidor (HTTP %lld)", code));

        return Parse(bytes);
    }

    /// <summary>Interpreta la respuesta. Testable sin red.</summary>
    public static ProvisionResult Parse(byte[] bytes)
    {
        JsonNode? root;
        // Malformed JSON becomes the generic invalid-response error instead of leaking a
        // JsonException.
        try { root = JsonNode.Parse(bytes); }
        catch (System.Text.Json.JsonException) { throw Invalid(); }

        if (root is not JsonObject obj) throw Invalid();

        // ok is true only when success is the JSON literal true.
        var ok = obj["success"] is JsonValue v && v.TryGetValue(out bool b) && b;
        var data = obj["data"] as JsonObject;

        // success must be a real boolean, so "true" as a string or 1 counts as malformed. This
        // check runs before the ok/data check, so a non-boolean success reports an invalid
        // response even when data is missing.
        if (obj["success"] is not JsonValue successVal ||
            successVal.GetValueKind() is not (System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False))
            throw Invalid();

        // A well-formed false, or a true without a data object, yields the "no data" message.
        if (!ok || data is null)
            throw new AlsalixMessageException(Loc.F("No se pudo preparar la conexión: %@", Loc.T("Respuesta sin datos")));

        var nextcloud = data["nextcloud"] as JsonObject;
        var vpn = data["vpn"] as JsonObject;
        // Both objects are required, although only requires_vpn is read from nextcloud.
        if (nextcloud is null || vpn is null) throw Invalid();

        // session_id tiene que ser numérico.
        if (vpn["session_id"] is not JsonValue sessionId ||
            sessionId.GetValueKind() != System.Text.Json.JsonValueKind.Number) throw Invalid();

        // Both fields must be JSON strings; a missing value, null or a number fails the whole
        // parse.
        var vpnConfig = String(vpn["wireguard_config"]) ?? throw Invalid();
        var endpoint = String(vpn["router_endpoint"]) ?? throw Invalid();

        return new ProvisionResult(
            LenientBool(nextcloud["requires_vpn"]),
            vpnConfig,
            endpoint,
            String(vpn["router_name"]),
            String(vpn["router_country"]),
            String(vpn["mode"]));
    }

    private static AlsalixMessageException Invalid() =>
        new(Loc.T("Respuesta no válida del servidor"));

    /// <summary>
    /// Returns null for an absent node, JSON null, or any non-string value.
    /// </summary>
    private static string? String(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    /// <summary>
    /// Booleano tolerante: acepta true/false y también números (0 = false); lo demás es nulo.
    /// </summary>
    private static bool? LenientBool(JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        if (v.TryGetValue(out bool b)) return b;
        // For example, 1 or 2 gives true and 0 gives false, while 1.5 fails the long conversion
        // and gives null.
        if (v.GetValueKind() == System.Text.Json.JsonValueKind.Number && v.TryGetValue(out long n)) return n != 0;
        return null;
    }
}

/// <summary>Error del servicio VPN con su código.</summary>
public sealed class VpnServiceException(string? code, string message) : Exception(message) { public string? Code { get; } = code; }

public sealed class VpnServiceUnavailableException(string message) : Exception(message);
