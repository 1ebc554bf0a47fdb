/*
 * Drives the account session and the cloud client end to end against the panel and cloud that
 * CoreInfraHost runs, then asserts what each job leaves behind: settings, stored credentials,
 * quota, listings, files and transfers. Each test opens its own host in a using block, so it is
 * disposed when the test ends. Sessions, settings, the credential store and the transfer queue are
 * reached through shared statics, and the xUnit collection attribute keeps these tests from
 * running in parallel with the others in that collection. Sign-in tests call LoginAsync with the
 * panel's email and password or with a pairing secret and then read the session, while cloud tests
 * take a client from the host and call it directly.
 */
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Sharing;
using CaldeTo.Core.Transfers;

namespace CaldeTo.Tests;

/// <summary>The account and cloud jobs, one each, through the core's classes as the app joins them.</summary>
[Collection(AppDataCollection.Name)]
public class CoreInfraJobTests
{
    [Fact]
    public async Task Sign_in_with_email_and_password_keeps_the_session_and_reads_the_quota()
    {
        using var host = new CoreInfraHost();
        host.Put("a.bin", 1234);
        var session = new AccountSession();
        Assert.False(session.IsLoggedIn);

        await session.LoginAsync(CoreInfraHost.Email, CoreInfraHost.PanelPassword);

        Assert.True(session.IsLoggedIn);
        Assert.Equal(host.Cloud.User, session.Username);
        // The expected total is 10L << 30 = 10,737,418,240 bytes, so after the single 1234-byte
        // file the session must show 1234 used and 10,737,417,006 available.
        Assert.Equal((1234L, (10L << 30) - 1234), (session.QuotaUsed, session.QuotaAvailable));
        Assert.Equal(host.Cloud.BaseUrl.AbsoluteUri, AppSettings.GetString("serverURL"));
        // The cloud password the panel hands out goes to the credential store under its own key,
        // and the check at the end shows it is kept out of settings.json.
        Assert.Equal("app-pass-1", CredentialStore.LoadString("nc_password"));
        // The first request the panel received must carry a license key beginning with
        // LicenseKey.Prefix, even though the caller passed only an email and a password.
        Assert.StartsWith(LicenseKey.Prefix, host.Panel.Received[0]["license_key"]!.GetValue<string>());
        // Flush comes first so that the settings file read next reflects the values login just
        // set.
        AppSettings.Flush();
        Assert.DoesNotContain("app-pass-1", File.ReadAllText(Path.Combine(host.DataRoot, "settings.json")));
    }

    [Fact]
    public async Task Sign_in_with_a_wrong_password_is_refused_and_stores_nothing()
    {
        using var host = new CoreInfraHost();
        var session = new AccountSession();

        // The checks after this line show that a refused login writes neither the server URL nor a
        // password.
        var ex = await Assert.ThrowsAsync<PanelAuthException>(() => session.LoginAsync(CoreInfraHost.Email, "mala"));

        Assert.Equal(PanelErrorKind.InvalidCredentials, ex.Kind);
        Assert.Equal("Credenciales incorrectas", ex.Message);
        Assert.False(session.IsLoggedIn);
        Assert.Null(AppSettings.GetString("serverURL"));
        Assert.Null(CredentialStore.LoadString("nc_password"));
    }

    [Fact]
    public async Task Sign_in_with_a_pairing_secret_once_the_code_is_linked()
    {
        using var host = new CoreInfraHost();
        var session = new AccountSession();

        // Pairing runs in a fixed order: the start call yields a code and a secret, polls with the
        // secret read Pending until the panel links the code to an account, and then Linked;
        // logging in with the secret uses it up, so a later poll reads Consumed.
        var pairing = await PanelAuthService.StartPairingAsync();
        Assert.Equal(PairingStatus.Pending, await PanelAuthService.PairingStatusAsync(pairing.Secret));
        host.Panel.Link(pairing.Code, CoreInfraHost.Email);
        Assert.Equal(PairingStatus.Linked, await PanelAuthService.PairingStatusAsync(pairing.Secret));
        await session.LoginAsync(pairing.Secret);

        Assert.True(session.IsLoggedIn);
        Assert.Equal(host.Cloud.User, session.Username);
        Assert.Equal(PairingStatus.Consumed, await PanelAuthService.PairingStatusAsync(pairing.Secret));
    }

    [Fact]
    public async Task The_stored_session_is_restored_and_checked_on_the_next_start()
    {
        using var host = new CoreInfraHost();
        // After host.Restart, a new AccountSession must come up signed in from what the first one
        // stored, without logging in again.
        await new AccountSession().LoginAsync(CoreInfraHost.Email, CoreInfraHost.PanelPassword);
        host.Put("b.bin", 500);
        host.Restart();

        var next = new AccountSession();

        Assert.True(next.IsLoggedIn);
        Assert.Equal(host.Cloud.User, next.Username);
        // The newest instance is the one AccountSession.Shared returns.
        Assert.Same(next, AccountSession.Shared);
        // The quota is not ready as soon as the constructor returns, so the test polls until the
        // 500 bytes put before the restart show as used.
        await CoreInfraHost.Until(() => next.QuotaUsed == 500);
    }

    [Fact]
    public async Task Sign_out_forgets_the_session_for_the_next_start()
    {
        using var host = new CoreInfraHost();
        var session = new AccountSession();
        await session.LoginAsync(CoreInfraHost.Email, CoreInfraHost.PanelPassword);

        // Signing out clears the in-memory session and its client and removes the stored password,
        // so a session built after a restart starts signed out.
        await session.LogoutAsync();

        Assert.False(session.IsLoggedIn);
        Assert.Null(session.Client);
        Assert.Null(CredentialStore.LoadString("nc_password"));
        host.Restart();
        Assert.False(new AccountSession().IsLoggedIn);
    }

    [Fact]
    public async Task Quota_refresh_follows_what_the_cloud_holds()
    {
        using var host = new CoreInfraHost();
        var session = new AccountSession();
        await session.LoginAsync(CoreInfraHost.Email, CoreInfraHost.PanelPassword);
        // The file is added after login, so only RefreshQuotaAsync can bring the used bytes up to
        // 2048.
        host.Put("Fotos/c.jpg", 2048);

        await session.RefreshQuotaAsync();

        Assert.Equal(2048, session.QuotaUsed);
    }

    [Fact]
    public async Task List_a_folder()
    {
        using var host = new CoreInfraHost();
        // The letter ñ, spaces and a '#' in these paths check that the names read back unchanged
        // from listings.
        host.Put("Docs/Año 2024/informe #1.pdf", 300);
        host.Put("Docs/nota.txt", 10);
        using var client = host.Client();

        // Only the folder's direct children are listed, so the call returns two items and leaves
        // out the file inside the subfolder.
        var items = await client.ListAsync("Docs");

        // Sorting with the ordinal comparer makes the check independent of the order the server
        // lists items in.
        Assert.Equal(["Docs/Año 2024", "Docs/nota.txt"], items.Select(i => i.RelPath).Order(StringComparer.Ordinal));
        Assert.True(items.Single(i => i.Name == "Año 2024").IsFolder);
        var note = items.Single(i => i.Name == "nota.txt");
        Assert.Equal(10, note.Size);
        Assert.NotNull(note.Modified);
        Assert.Equal("informe #1.pdf", (await client.ListAsync("Docs/Año 2024")).Single().Name);
    }

    [Fact]
    public async Task Upload_and_download_a_file()
    {
        using var host = new CoreInfraHost();
        using var client = host.Client();
        var local = Path.Combine(host.DataRoot, "foto ñ.jpg");
        File.WriteAllBytes(local, new byte[200_000]);
        // The fixed write time is checked again by the stat at the end, so the upload must carry
        // the file's modification time to the cloud.
        File.SetLastWriteTimeUtc(local, new DateTime(2020, 5, 1, 10, 0, 0, DateTimeKind.Utc));
        long reported = 0;

        // The callback receives the bytes sent so far, and its last value must be the full
        // 200,000.
        await client.UploadAsync(local, "foto ñ.jpg", (sent, _) => reported = sent);
        var back = Path.Combine(host.DataRoot, "back", "foto.jpg");
        // The "back" folder was never created, so the download must succeed into a folder that
        // does not exist yet.
        await client.DownloadAsync("foto ñ.jpg", back, null);

        Assert.Equal(200_000, reported);
        Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(back));
        var stat = await client.StatAsync("foto ñ.jpg");
        Assert.Equal(new DateTimeOffset(2020, 5, 1, 10, 0, 0, TimeSpan.Zero), stat!.Modified);
    }

    [Fact]
    public async Task New_folder_rename_move_copy_and_delete()
    {
        using var host = new CoreInfraHost();
        host.Put("a.txt", 5);
        using var client = host.Client();

        // Each step builds on the one before: the rename makes b.txt, the move puts it into Nueva,
        // the copy brings it back to the root as copia.txt, and deleting Nueva takes the moved
        // file with it, which leaves only the copy.
        await client.MkcolAsync("Nueva");
        await client.MoveCheckedAsync("a.txt", "b.txt");
        await client.MoveCheckedAsync("b.txt", "Nueva/b.txt");
        await client.CopyAsync("Nueva/b.txt", "copia.txt");
        await client.DeleteAsync("Nueva");

        Assert.Equal(["copia.txt"], (await client.ListAsync("")).Select(i => i.RelPath));
        // The copy is also checked on the cloud's own disk, where it must still hold the 5 bytes.
        Assert.Equal(5, new FileInfo(Path.Combine(host.Cloud.Root, "copia.txt")).Length);
    }

    [Fact]
    public async Task A_share_link_is_made_once_and_handed_back_after()
    {
        using var host = new CoreInfraHost();
        host.Put("Fotos/playa 1.jpg", 10);
        host.Put("Fotos/playa 2.jpg", 10);
        using var client = host.Client();

        // The first call creates a link under the cloud's base URL plus "s/". A second call for
        // the same file, even written with leading and trailing slashes, returns the same link,
        // and a different file gets a link of its own.
        var link = await ShareLinkService.PublicLinkAsync(client, "Fotos/playa 1.jpg");

        Assert.StartsWith(host.Cloud.BaseUrl.AbsoluteUri + "s/", link);
        Assert.Equal(link, await ShareLinkService.PublicLinkAsync(client, "/Fotos/playa 1.jpg/"));
        Assert.NotEqual(link, await ShareLinkService.PublicLinkAsync(client, "Fotos/playa 2.jpg"));
    }

    [Fact]
    public async Task The_transfers_queue_uploads_into_new_folders_and_downloads()
    {
        using var host = new CoreInfraHost();
        // The queue and its progress posts run on one UI thread, as in the app.
        using var ui = new SyncSearchJobTests.UiLoop();
        using var client = host.Client();
        var local = Path.Combine(host.DataRoot, "doc.pdf");
        File.WriteAllBytes(local, new byte[70_000]);
        bool uploaded = false;
        string? downloadedTo = null;

        // The remote folder /Trabajo/2024/ does not exist beforehand, so the upload must create
        // it, and the wait needs both the transfer to be inactive and onDone to have run.
        var up = TransferQueue.Shared.EnqueueUpload(client, local, "/Trabajo/2024/", onDone: () => uploaded = true);
        await CoreInfraHost.Until(() => !up.IsActive && uploaded);
        var item = (await client.ListAsync("Trabajo/2024")).Single();
        var dest = Path.Combine(host.DataRoot, "Descargas", "doc.pdf");
        // The download takes the DavItem from the listing and reports the local path it wrote to
        // through the callback.
        var down = TransferQueue.Shared.EnqueueDownload(client, item, dest, p => downloadedTo = p);
        await CoreInfraHost.Until(() => !down.IsActive && downloadedTo != null);

        Assert.Equal((TransferState.Completed, TransferState.Completed), (up.State, down.State));
        Assert.Equal(1.0, down.Fraction);
        Assert.Equal(dest, downloadedTo);
        Assert.Equal(70_000, new FileInfo(dest).Length);
        // Finished transfers stay in the queue's list until ClearFinished removes them.
        Assert.Contains(up, TransferQueue.Shared.Transfers);
        TransferQueue.Shared.ClearFinished();
        Assert.DoesNotContain(up, TransferQueue.Shared.Transfers);
    }
}
