using System.Globalization;
using System.Net.Http;
using CaldeTo.Core.Net;
using CaldeTo.Core.Transfers;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Sync;

public sealed partial class SyncUploader
{
    /// <summary>PUT of one file, dated <paramref name="mtime"/> in the cloud (for photos, the
    /// capture date), with its progress in the transfer. A refusal comes back classified:
    /// 507 full, 401 session over, any other code a rejection of this file.</summary>
    private static async Task PutAsync(string localFile, string remotePath, DateTimeOffset mtime,
        WebDavClient client, Transfer transfer, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Put, client.FileUrl(remotePath));
        req.Content = new ProgressFileContent(localFile, transfer.ReportProgress, ct);
        req.Headers.Add("X-OC-MTime", mtime.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
        using var resp = await Net.Http.SendAsync(client.HttpClient, req, ct: ct).ConfigureAwait(false);
        int code = (int)resp.StatusCode;
        if (code is >= 200 and <= 299) return;
        throw code switch
        {
            507 => new SyncUploadException(SyncUploadErrorKind.QuotaExceeded, code),
            401 => new SyncUploadException(SyncUploadErrorKind.SessionExpired, code),
            _ => new SyncUploadException(SyncUploadErrorKind.Rejected, code),
        };
    }
}
