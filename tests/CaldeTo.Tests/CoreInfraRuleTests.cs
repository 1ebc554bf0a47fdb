/*
 * Pins down the rules and failure paths under sign-in and cloud access. Each test sets up one case
 * on a fresh CoreInfraHost and asserts the exact error kind, message or stored state that results.
 * Panel and cloud answers are steered through the host with NextAnswer, Cloud.Password and
 * Cloud.Dispose, and tunnel requests are watched through a RecordingShield installed as
 * Shield.Current. Shield.Current, the localization catalog and the default cultures are
 * process-wide, so the tests that change them put the previous values back in a finally block.
 */
using System.Globalization;
using System.Text;
using CaldeTo.Core.Account;
using CaldeTo.Core.Albums;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Sharing;
using CaldeTo.Core.Transfers;
using CaldeTo.Core.WebDav;
using CaldeTo.Stubs;

namespace CaldeTo.Tests;

/// <summary>The rules, branches and error paths the account and cloud jobs rest on.</summary>
[Collection(AppDataCollection.Name)]
public class CoreInfraRuleTests
{
    /// <summary>
    /// Each row gives the status and body the panel answers with, then the kind and detail the
    /// exception must carry. A 429 or a 403 reads as rate limiting, with the message taken from a
    /// JSON body when there is one. Another error status keeps the trimmed body as its detail. A
    /// 200 with success false or with null data reads as bad credentials. A 200 whose api_key has
    /// the wrong JSON type, or whose body is not JSON at all, reads as an invalid response.
    /// </summary>
    [Theory]
    [InlineData(429, """{"message":"Espera un poco"}""", PanelErrorKind.RateLimited, "Espera un poco")]
    [InlineData(403, "", PanelErrorKind.RateLimited, null)]
    [InlineData(502, " Bad gateway ", PanelErrorKind.Http, "Bad gateway")]
    [InlineData(200, """{"success":false}""", PanelErrorKind.InvalidCredentials, null)]
    [InlineData(200, """{"success":true,"data":null}""", PanelErrorKind.InvalidCredentials, null)]
    [InlineData(200, """{"success":true,"data":{"client":{"api_key":7}}}""", PanelErrorKind.InvalidResponse, null)]
    [InlineData(200, "<html>", PanelErrorKind.InvalidResponse, null)]
    public async Task Panel_answers_become_what_the_person_is_told(int status, string body, PanelErrorKind kind, string? detail)
    {
        using var host = new CoreInfraHost();
        // NextAnswer sets the status and body the panel replies with during this login.
        host.Panel.NextAnswer = (status, body);
        var session = new AccountSession();

        var ex = await Assert.ThrowsAsync<PanelAuthException>(() => session.LoginAsync(CoreInfraHost.Email, CoreInfraHost.PanelPassword));

        Assert.Equal((kind, detail), (ex.Kind, ex.Detail));
        Assert.False(session.IsLoggedIn);
    }

    [Fact]
    public async Task Pairing_answers_are_read_strictly()
    {
        using var host = new CoreInfraHost();

        // An unknown secret polls as Expired instead of throwing.
        Assert.Equal(PairingStatus.Expired, await PanelAuthService.PairingStatusAsync("desconocido"));
        // The numeric code must come back as the string "123456", a missing expires_in must give
        // 600, and a poll_interval of 0 must be raised to 1, as the assertion that follows
        // expects.
        host.Panel.NextAnswer = (200, """{"success":true,"data":{"code":123456,"secret":"s","poll_interval":0}}""");
        var start = await PanelAuthService.StartPairingAsync();
        Assert.Equal(("123456", 600, 1), (start.Code, start.ExpiresIn, start.PollInterval));
        // A success field sent as the string "true" is refused as InvalidResponse, so the JSON
        // types are checked as well as the values.
        host.Panel.NextAnswer = (200, """{"success":"true","data":{"code":"1","secret":"s"}}""");
        Assert.Equal(PanelErrorKind.InvalidResponse, (await Assert.ThrowsAsync<PanelAuthException>(() => PanelAuthService.StartPairingAsync())).Kind);
        // An unrecognised status such as "waiting" is also InvalidResponse rather than Pending.
        host.Panel.NextAnswer = (200, """{"success":true,"data":{"status":"waiting"}}""");
        Assert.Equal(PanelErrorKind.InvalidResponse, (await Assert.ThrowsAsync<PanelAuthException>(() => PanelAuthService.PairingStatusAsync("s"))).Kind);
    }

    [Fact]
    public async Task A_cloud_that_refuses_the_handed_out_account_leaves_nothing_stored()
    {
        using var host = new CoreInfraHost();
        // The panel still hands out the account, but the cloud now expects a different password,
        // so the account check during login fails with a 401 and nothing from the panel's answer
        // is kept.
        host.Cloud.Password = "cambiada";
        var session = new AccountSession();

        var ex = await Assert.ThrowsAsync<WebDavException>(() => session.LoginAsync(CoreInfraHost.Email, CoreInfraHost.PanelPassword));

        Assert.True(ex.IsHttp(401));
        Assert.False(session.IsLoggedIn);
        Assert.Null(AppSettings.GetString("serverURL"));
        Assert.Null(CredentialStore.LoadString("nc_password"));
    }

    [Fact]
    public async Task A_restored_session_ends_on_a_401_and_survives_an_unreachable_cloud()
    {
        using var host = new CoreInfraHost();
        await new AccountSession().LoginAsync(CoreInfraHost.Email, CoreInfraHost.PanelPassword);
        // For the rest of this test the session asks this RecordingShield for the tunnel, and the
        // finally block puts back the previous shield.
        var shield = new RecordingShield();
        var previous = Shield.Current;
        Shield.Current = shield;
        try
        {
            // The stored password is now stale, so the restored session gets a 401, signs itself
            // out with the expired-session message and clears the stored password.
            host.Cloud.Password = "revocada";
            var revoked = new AccountSession();
            await CoreInfraHost.Until(() => !revoked.IsLoggedIn);
            Assert.Equal("Tu sesión ha caducado, vuelve a iniciar sesión", revoked.LastError);
            Assert.Null(CredentialStore.LoadString("nc_password"));

            // Logging in again stores a working session, and disposing the cloud then leaves
            // nothing listening for the next restore.
            host.Cloud.Password = "app-pass-1";
            await new AccountSession().LoginAsync(CoreInfraHost.Email, CoreInfraHost.PanelPassword);
            host.Cloud.Dispose();
            // The request count is taken before the new session is built, so the wait can see
            // exactly one more.
            int asked = shield.Ups;
            var offline = new AccountSession();
            // The cloud does not answer at the transport: the tunnel is asked for, the session stays.
            await CoreInfraHost.Until(() => shield.Ups > asked);
            // A transport failure asks for the tunnel but keeps the session, unlike a 401.
            Assert.True(offline.IsLoggedIn);
        }
        finally { Shield.Current = previous; }
    }

    [Fact]
    public async Task A_cloud_behind_the_tunnel_brings_it_up_unless_the_user_turned_it_off()
    {
        // requiresVpn marks the account as one that sits behind the tunnel, and the session stores
        // this flag, as StoredRequiresVpn shows.
        using var host = new CoreInfraHost(requiresVpn: true);
        var shield = new RecordingShield();
        var previous = Shield.Current;
        Shield.Current = shield;
        try
        {
            await new AccountSession().LoginAsync(CoreInfraHost.Email, CoreInfraHost.PanelPassword);
            Assert.True(AccountSession.StoredRequiresVpn);
            // Once before the account check, once more when the session is real.
            await CoreInfraHost.Until(() => shield.Ups == 2);

            // With the tunnel required and not switched off, each wait asks for it once more (2
            // becomes 3). Once UserOff is set, it is no longer asked for, so the count stays at 3.
            await NextcloudTunnel.WaitIfNeededAsync();
            Assert.Equal(3, shield.Ups);
            shield.UserOff = true;
            await NextcloudTunnel.WaitIfNeededAsync();
            Assert.Equal(3, shield.Ups);
        }
        finally { Shield.Current = previous; }
    }

    [Fact]
    public async Task Another_account_gets_none_of_the_previous_one_s_albums()
    {
        using var host = new CoreInfraHost();
        // A second cloud and a matching panel entry give the test another account to switch to.
        using var other = new WebDavCloud("luis", "pw");
        host.Panel.Add(new("luis@example.com", "clave", "key-2", other.BaseUrl, "luis", "pw"));
        var session = new AccountSession();
        await session.LoginAsync(CoreInfraHost.Email, CoreInfraHost.PanelPassword);
        var album = AlbumStore.Shared.CreateAlbum("Viaje");
        await session.LogoutAsync();
        // Signing out and back into the same account keeps the album made before.
        await session.LoginAsync(CoreInfraHost.Email, CoreInfraHost.PanelPassword);
        Assert.Contains(album, AlbumStore.Shared.Albums);

        // AccountChanged is counted only across the switch to the other account. Exactly one raise
        // is expected, and the previous account's albums must be gone.
        int changed = 0;
        Action count = () => changed++;
        AppServices.AccountChanged += count;
        try
        {
            await session.LogoutAsync();
            await session.LoginAsync("luis@example.com", "clave");
        }
        finally { AppServices.AccountChanged -= count; }

        Assert.Empty(AlbumStore.Shared.Albums);
        Assert.Equal(1, changed);
    }

    [Fact]
    public async Task Cloud_refusals_become_the_client_s_errors_and_repeats_are_harmless()
    {
        using var host = new CoreInfraHost();
        host.Put("a.txt", 1);
        // The path Put returns is reused below as the local source for the upload.
        var local = host.Put("Otra/a.txt", 1);
        using var client = host.Client();

        // A move onto an existing name throws a message naming the file instead of overwriting it.
        var exists = await Assert.ThrowsAsync<AlsalixMessageException>(() => client.MoveCheckedAsync("a.txt", "Otra/a.txt"));
        Assert.Equal("Ya existe «a.txt» en la carpeta de destino", exists.Message);
        // Creating a folder that already exists and deleting a missing file both finish without
        // error, and StatAsync returns null for a missing file.
        await client.MkcolAsync("Otra");
        await client.DeleteAsync("falta.txt");
        Assert.Null(await client.StatAsync("falta.txt"));
        // An upload into a folder that does not exist surfaces as WebDAV 409.
        Assert.True((await Assert.ThrowsAsync<WebDavException>(() => client.UploadAsync(local, "Falta/a.txt", null))).IsHttp(409));
        // Asking for a share of a missing path gives the server's 404 as a message.
        var share = await Assert.ThrowsAsync<AlsalixMessageException>(() => ShareLinkService.PublicLinkAsync(client, "falta.txt"));
        Assert.Equal("El servidor rechazó la petición (404)", share.Message);
    }

    [Fact]
    public async Task Cloud_properties_quota_cloud_id_and_ranges_read_back()
    {
        using var host = new CoreInfraHost();
        host.Put("Fotos/a.jpg", 1000);
        // With no quota set on the cloud, QuotaAsync reports 0 available next to the 1000 bytes
        // used.
        host.Cloud.QuotaBytes = null;
        using var client = host.Client();

        Assert.Equal((1000L, 0L), await client.QuotaAsync());
        // The '&' and '<' in the id exercise the escaping of the property both when it is written
        // and when it is read back.
        await client.SetCloudIdAsync("id-1 & <x>", "Fotos");
        Assert.Equal("id-1 & <x>", (await client.StatAsync("Fotos"))!.CloudId);
        // Enumerable.Range(10, 90) yields the values 10 through 99, so the range (10, 99) is
        // inclusive at both ends and each of those bytes must equal its offset.
        Assert.Equal(Enumerable.Range(10, 90).Select(i => (byte)i), await client.GetBytesAsync("Fotos/a.jpg", (10, 99)));
    }

    [Fact]
    public void The_multistatus_keeps_the_user_s_own_entries_and_only_real_positions()
    {
        const string xml = """
            <d:multistatus xmlns:d="DAV:" xmlns:nc="http://nextcloud.org/ns">
             <d:response><d:href>/remote.php/dav/files/ana/Fotos/</d:href><d:propstat><d:prop><d:resourcetype><d:collection/></d:resourcetype></d:prop></d:propstat></d:response>
             <d:response><d:href>/remote.php/dav/files/ana/Fotos/a%20b.jpg</d:href><d:propstat><d:prop><d:getcontentlength>12</d:getcontentlength>
               <d:getlastmodified>Sun, 06 Nov 1994 08:49:37 GMT</d:getlastmodified>
               <nc:metadata-photos-gps><latitude>40.4</latitude><longitude>-3.7</longitude></nc:metadata-photos-gps></d:prop></d:propstat></d:response>
             <d:response><d:href>/remote.php/dav/files/ana/Fotos/c.jpg</d:href><d:propstat><d:prop><latitude>40.4</latitude><longitude>-3.7</longitude></d:prop></d:propstat></d:response>
             <d:response><d:href>/remote.php/dav/files/ana/Fotos/d.jpg</d:href><d:propstat><d:prop><nc:metadata-photos-gps><latitude>0</latitude><longitude>0</longitude></nc:metadata-photos-gps></d:prop></d:propstat></d:response>
             <d:response><d:href>/remote.php/dav/files/luis/x.jpg</d:href></d:response>
             <d:response><d:href>https://host/remote.php/dav/files/ana/y.jpg</d:href></d:response>
            </d:multistatus>
            """;

        // Only hrefs under the given user's files root are kept: another user's path and a
        // full-URL href are dropped, the root prefix is cut off, and %20 decodes to a space.
        var items = MultistatusParser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(xml)), "ana");

        Assert.Equal(["Fotos", "Fotos/a b.jpg", "Fotos/c.jpg", "Fotos/d.jpg"], items.Select(i => i.RelPath));
        Assert.True(items[0].IsFolder);
        Assert.Equal((12L, 40.4, -3.7), (items[1].Size, items[1].Latitude!.Value, items[1].Longitude!.Value));
        Assert.Equal(new DateTimeOffset(1994, 11, 6, 8, 49, 37, TimeSpan.Zero), items[1].Modified);
        // A location counts only when latitude and longitude sit inside metadata-photos-gps, so
        // bare coordinates (c.jpg) and 0,0 (d.jpg) both give no location.
        Assert.False(items[2].HasServerLocation || items[3].HasServerLocation);
        // A document carrying a DTD is refused as a Parse error instead of being read.
        var dtd = "<!DOCTYPE m [<!ENTITY e 'x'>]><d:multistatus xmlns:d=\"DAV:\"/>";
        Assert.Equal(WebDavErrorKind.Parse, Assert.Throws<WebDavException>(() => MultistatusParser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(dtd)), "ana")).Kind);
    }

    [Fact]
    public async Task A_failed_transfer_says_why_and_delivers_no_file()
    {
        using var host = new CoreInfraHost();
        using var client = host.Client();
        using var unreachable = new WebDavClient(new DavAuth(new Uri("http://127.0.0.1:1/"), "ana", "x"));
        var dest = Path.Combine(host.DataRoot, "falta.jpg");

        // Both downloads target the same destination, and neither may leave a file there after
        // failing.
        var missing = TransferQueue.Shared.EnqueueDownload(client, new DavItem { RelPath = "falta.jpg", Name = "falta.jpg" }, dest);
        var offline = TransferQueue.Shared.EnqueueDownload(unreachable, new DavItem { RelPath = "b.jpg", Name = "b.jpg" }, dest);
        await CoreInfraHost.Until(() => !missing.IsActive && !offline.IsActive);

        // A 404 reads as a server error that shows its HTTP code, while an unreachable server gets
        // a message of its own.
        Assert.Equal((TransferState.Failed, "Error del servidor (HTTP 404)"), (missing.State, missing.ErrorMessage));
        Assert.Equal((TransferState.Failed, "No se pudo conectar con el servidor"), (offline.State, offline.ErrorMessage));
        Assert.False(File.Exists(dest));
    }

    [Fact]
    public void Settings_that_cannot_be_read_count_as_absent()
    {
        using var host = new CoreInfraHost();
        // A value read through a getter of a different type (bool, or a list) comes back null
        // instead of throwing.
        AppSettings.Set("gallery.zoom", 3);
        AppSettings.SetObject("alsalix_pinned_items", new List<int> { 1, 2 });

        Assert.Equal(3, AppSettings.GetLong("gallery.zoom"));
        Assert.Equal([1, 2], AppSettings.Get<List<int>>("alsalix_pinned_items")!);
        Assert.Null(AppSettings.GetBool("gallery.zoom"));
        Assert.Null(AppSettings.Get<List<int>>("gallery.zoom"));
        // After Root is pointed at a folder whose settings.json is not valid JSON, reads return
        // null.
        var damaged = Directory.CreateDirectory(Path.Combine(host.DataRoot, "damaged")).FullName;
        File.WriteAllText(Path.Combine(damaged, "settings.json"), "{ roto");
        AppPaths.Root = damaged;
        Assert.Null(AppSettings.GetLong("gallery.zoom"));
    }

    [Fact]
    public void Texts_follow_the_language_with_plurals_positions_and_the_spanish_fallback()
    {
        const string catalog = """
            {"strings":{
              "%lld archivos":{"localizations":{"en":{"variations":{"plural":{"one":{"stringUnit":{"value":"%lld file"}},"other":{"stringUnit":{"value":"%lld files"}}}}}}},
              "%1$@ en %2$@":{"localizations":{"en":{"stringUnit":{"value":"%2$@: %1$@"}}}},
              "Carpeta":{"localizations":{"es":{"stringUnit":{"value":"Carpeta (es)"}},"ca":{"stringUnit":{"value":"Carpeta (ca)"}}}}
            }}
            """;
        try
        {
            // "system" with a preferred list of en-GB resolves to "en" as the language.
            Loc.Initialize(new MemoryStream(Encoding.UTF8.GetBytes(catalog)), "system", ["en-GB"]);

            Assert.Equal("en", Loc.Language);
            // An int and a long both select a plural form: 1 picks "one" and 2 picks "other".
            Assert.Equal(["1 file", "2 files"], new[] { Loc.F("%lld archivos", 1), Loc.F("%lld archivos", 2L) });
            // The positional markers let the English text put the two arguments in reverse order.
            Assert.Equal("Fotos: a.jpg", Loc.F("%1$@ en %2$@", "a.jpg", "Fotos"));
            // A key with no English entry falls back to Spanish, even though a Catalan entry is
            // also present.
            Assert.Equal("Carpeta (es)", Loc.T("Carpeta"));
            // A key missing from the catalog is formatted as written, and %% becomes a literal
            // percent sign.
            Assert.Equal("Sin traducir 100%", Loc.F("Sin traducir %d%%", 100));
        }
        finally
        {
            // The catalog, the language and the default cultures are process-wide, so they are
            // reset here for the tests that follow.
            Loc.Initialize([], "es", []);
            CultureInfo.DefaultThreadCurrentCulture = null;
            CultureInfo.DefaultThreadCurrentUICulture = null;
        }
    }

    /// <summary>A tunnel that never comes up and counts how often it is asked to.</summary>
    private sealed class RecordingShield : IShield
    {
        private int _ups;
        /// <summary>
        /// Volatile.Read and Interlocked.Increment keep the count correct when the session asks for
        /// the tunnel on another thread while the test polls.
        /// </summary>
        public int Ups => Volatile.Read(ref _ups);
        public bool IsOn => false;
        public bool UserOff { get; set; }
        /// <summary>
        /// Each request is counted and answered as not up.
        /// </summary>
        public Task<bool> EnsureUpForCloudAsync(TimeSpan? timeout = null)
        {
            Interlocked.Increment(ref _ups);
            return Task.FromResult(false);
        }
        public void Repair() { }
        public Task SignOutAsync() => Task.CompletedTask;
    }
}
