using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Net;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Sharing;

/// <summary>public links to files. Re-sharing a path is idempotent: the server's existing
/// public link for that path is handed back before a new one is created.</summary>
public static class ShareLinkService
{
    /// <summary>
    /// OCS sharing API path under the server base; both the lookup and the create use it, so a
    /// change must keep the two aligned.
    /// </summary>
    private const string Endpoint = "ocs/v2.php/apps/files_sharing/api/v1/shares";

    public static async Task<string> PublicLinkAsync(WebDavClient client, string relPath, CancellationToken ct = default)
    {
        var path = "/" + DavPath.Trim(relPath);
        /* linking an already-shared path asks for its existing shares instead of creating one:
           reshares=false keeps it to shares granted by the owner, where ours live. The absolute
           path is query-encoded so spaces and accents travel intact. Anything but a clean
           answer with that link falls through to creating one. */
        try
        {
            var list = client.AppendToBase(Endpoint + "?format=json&path=" + Uri.EscapeDataString(path) + "&reshares=false");
            using var lreq = new HttpRequestMessage(HttpMethod.Get, list);
            lreq.Headers.Add("OCS-APIRequest", "true");
            using var lresp = await Net.Http.SendAsync(client.HttpClient, lreq, ct: ct);
            if (lresp.IsSuccessStatusCode)
                if (FindLink(await Net.Http.ReadBodyAsync(lresp, ct: ct), path) is { } existing)
                    return existing;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { }
        /* the path travels form-encoded and the server parses it back. */
        var url = client.AppendToBase(Endpoint + "?format=json");
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent("path=" + DavPath.EncodeAlphanumeric(path) + "&shareType=3", Encoding.UTF8,
                "application/x-www-form-urlencoded")
        };
        request.Headers.Add("OCS-APIRequest", "true");
        using var response = await Net.Http.SendAsync(client.HttpClient, request, ct: ct);
        // Any non-2xx status fails with the numeric code; a 2xx answer that lacks a link is
        // reported separately below.
        if ((int)response.StatusCode is < 200 or > 299)
            throw new AlsalixMessageException(Loc.F("El servidor rechazó la petición (%lld)", (int)response.StatusCode));
        var body = await Net.Http.ReadBodyAsync(response, ct: ct);
        // Without a path filter, any single share object or first share_type 3 row in the create
        // answer is taken as the link.
        return FindLink(body, null) ?? throw new AlsalixMessageException(Loc.T("El servidor no devolvió ningún enlace"));
    }

    /// <summary>The public link (share_type 3) in an OCS answer, one share or a list. With a
    /// path, list rows that name another path are skipped.</summary>
    private static string? FindLink(byte[] json, string? path)
    {
        try
        {
            // Malformed JSON or a wrong value type anywhere lands in the catch and yields null, so
            // the caller treats it as "no link".
            var data = JsonNode.Parse(json)?["ocs"]?["data"];
            if (data is JsonObject single) return single["url"]?.GetValue<string>();
            if (data is JsonArray links)
                foreach (var l in links)
                {
                    // Rows with no path field are not skipped; only a row naming a different path
                    // is.
                    if (path is not null && l?["path"]?.GetValue<string>() is { } p && p != path) continue;
                    // share_type must parse as an integer 3; string values or other share types
                    // fall through.
                    if (l?["share_type"] is JsonValue st && st.TryGetValue<int>(out var t) && t == 3)
                        if (l["url"]?.GetValue<string>() is { } url) return url;
                }
        }
        catch { }
        return null;
    }
}
