using CommunityToolkit.Mvvm.ComponentModel;
using CaldeTo.Core.Albums;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Net;
using CaldeTo.Core.Photos;
using CaldeTo.Core.Search;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Account;

/// <summary>
/// Login, persisted session, credential storage and quota, shared by every window. Mirrors
/// CaldeTo's AccountSession + LoginView/ContentView, minus SwiftUI. The desktop can log in
/// two ways that share one panel authentication step (<see cref="PanelAuthService"/>): with
/// email+password, or with a pairing secret.
/// </summary>
public sealed partial class AccountSession : ObservableObject
{
    // Seconds to wait before each quota attempt through a tunnel that may still be
    // handshaking; the first attempt goes out at once.
    private static readonly int[] TunnelPauses = { 0, 2, 3, 5, 8 };

    /// <summary>
    /// Set by the most recent constructor call, so a second instance replaces the first for every
    /// reader of Shared.
    /// </summary>
    public static AccountSession? Shared { get; private set; }

    [ObservableProperty] private bool _isLoggedIn;
    [ObservableProperty] private string _username = "";
    [ObservableProperty] private Uri? _serverUrl;
    [ObservableProperty] private long _quotaUsed;
    [ObservableProperty] private long _quotaAvailable;
    [ObservableProperty] private string? _lastError;

    /// <summary>
    /// What the sign-in flow is doing right now, in words a person reads under the spinner —
    /// or null when nothing is in flight.
    /// </summary>
    [ObservableProperty] private string? _loginPhase;

    /// <summary>The panel's last answer on whether this cloud needs the tunnel; null when it is unknown.</summary>
    public static bool? StoredRequiresVpn => AppSettings.GetBool("requires_vpn");

    public WebDavClient? Client { get; private set; }

    public AccountSession()
    {
        Shared = this;
        // Runs before Restore so a test environment can change the settings that Restore then
        // reads.
        ApplyTestEnvironmentIfPresent();
        Restore();
    }

    public async Task LoginAsync(string email, string password)
    {
        var r = await PanelAuthService.LoginAsync(email, password);
        await CompleteLoginAsync(r);
    }

    /// <summary>Logs in with a pairing secret. Everything after the panel's answer is what the email sign-in does.</summary>
    public async Task LoginAsync(string pairingSecret)
    {
        var r = await PanelAuthService.LoginAsync(pairingSecret);
        await CompleteLoginAsync(r);
    }

    /// <summary>Everything a panel answer is good for: the address and account are checked by talking to the cloud itself, then the session is stored and published.</summary>
    private async Task CompleteLoginAsync(PanelLoginResult r)
    {
        if (!Uri.TryCreate(r.ServerUrl, UriKind.Absolute, out var baseUrl))
            throw WebDavException.BadUrl();

        var client = new WebDavClient(new DavAuth(baseUrl, r.NextcloudUsername, r.NextcloudPassword));
        // Stored ahead of the account check, while the tunnel setup below runs; the same value is
        // written again once the session is proven.
        AppSettings.Set("api_key", r.ApiKey);
        try
        {
            // Unless the panel said the tunnel is not needed, a configured tunnel that is down
            // is brought up before the account is checked; otherwise it comes up only if the
            // direct attempt fails at the transport.
            var shield = Shield.Current;
            var viaVpn = shield.IsOn;
            var triedVpn = false;
            // RequiresVpn != false lets null (field omitted) count as "may need it", so only an
            // explicit false skips bringing the tunnel up first.
            if (Shield.IsConfigured && !viaVpn && r.RequiresVpn != false)
            {
                // Recorded so the transport fallback below does not bring the tunnel up a second
                // time after it already failed to help.
                triedVpn = true;
                viaVpn = await BringUpVpnForLoginAsync();
            }

            LoginPhase = Loc.T("Conectando con tu nube…");
            (long used, long available) quota;
            try
            {
                quota = viaVpn
                    ? await QuotaThroughTunnelAsync(client)
                    : await client.QuotaAsync(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex) when (TransportErrors.IsTransport(ex) && !triedVpn && !viaVpn && Shield.IsConfigured)
            {
                // A cloud the panel says is not behind the tunnel nevertheless timed out or
                // was refused. The tunnel can still fix the path, so it gets its fallback
                // here; a timeout from a tunnel that is already up still surfaces instead.
                if (!await BringUpVpnForLoginAsync()) throw;
                // The phase is reset because BringUpVpnForLoginAsync replaced it with the tunnel
                // message.
                LoginPhase = Loc.T("Conectando con tu nube…");
                quota = await QuotaThroughTunnelAsync(client);
            }

            // A different account on the same machine must not inherit the previous one's
            // caches.
            PurgeCachesIfAccountChanged(baseUrl, r.NextcloudUsername);

            // Only after the session provably works do we persist it.
            AppSettings.Set("serverURL", r.ServerUrl);
            AppSettings.Set("username", r.NextcloudUsername);
            AppSettings.Set("api_key", r.ApiKey);
            if (r.RequiresVpn is bool vpn) AppSettings.Set("requires_vpn", vpn);
            else AppSettings.Remove("requires_vpn");
            // The password goes to the credential store, never AppSettings; Restore reads it back
            // from there.
            CredentialStore.SaveString("nc_password", r.NextcloudPassword, r.NextcloudUsername);

            // The previous client is disposed only after the new session is proven; on failure the
            // catch keeps it in place.
            Client?.Dispose();
            Client = client;
            Username = r.NextcloudUsername;
            ServerUrl = baseUrl;
            QuotaUsed = quota.used;
            QuotaAvailable = quota.available;
            // Set last so listeners of OnIsLoggedInChanged see the user, address and quota already
            // filled in.
            IsLoggedIn = true;

            // A cloud that needs the tunnel gets it up the moment the session is real.
            // Launched, not awaited: login must not hang on it.
            if (Shield.IsConfigured && r.RequiresVpn == true && !Shield.Current.IsOn)
                _ = Shield.Current.EnsureUpForCloudAsync();
        }
        catch
        {
            // Never adopt a failed session's client; keep what is working.
            if (!ReferenceEquals(Client, client)) client.Dispose();
            // Rethrows after disposal so the caller sees the panel, address or transport error
            // unchanged.
            throw;
        }
        finally
        {
            // Cleared on success and failure alike, so the spinner text never outlives the
            // attempt.
            LoginPhase = null;
        }
    }

    /// <summary>
    /// Brings the tunnel up for a login, reporting it in the words the sign-in flow shows.
    /// True when the tunnel is up.
    /// </summary>
    private async Task<bool> BringUpVpnForLoginAsync()
    {
        if (Shield.Current.IsOn) return true;
        LoginPhase = Loc.T("Conectando la VPN…");
        return await Shield.Current.EnsureUpForCloudAsync();
    }

    /// <summary>
    /// The quota through a tunnel that may still be handshaking: one attempt per entry of
    /// <see cref="TunnelPauses"/>, each after its pause. Transport errors are retried; when
    /// every attempt fails the last one is thrown.
    /// </summary>
    private static async Task<(long, long)> QuotaThroughTunnelAsync(WebDavClient client)
    {
        // Only thrown if TunnelPauses is empty; otherwise every failed attempt replaces it.
        Exception last = new NetworkTimeoutException();
        foreach (var pause in TunnelPauses)
        {
            // Pauses add up: with 0, 2, 3, 5, 8 the fifth attempt starts 18 s after the first,
            // plus up to 10 s per failed try.
            if (pause > 0) await Task.Delay(TimeSpan.FromSeconds(pause));
            try { return await client.QuotaAsync(TimeSpan.FromSeconds(10)); }
            catch (Exception ex) when (TransportErrors.IsTransport(ex)) { last = ex; }
        }
        // Non-transport errors, such as a 401, never reach here; they leave the loop at once.
        throw last;
    }

    /// <summary>Restore the last session: fast path, just rebuild the client from stored credentials.</summary>
    private void Restore()
    {
        var urlString = AppSettings.GetString("serverURL");
        var user = AppSettings.GetString("username");
        // Any missing or unusable piece of the saved session leaves the app logged out, with no
        // error shown.
        if (urlString == null || !Uri.TryCreate(urlString, UriKind.Absolute, out var url)) return;
        if (string.IsNullOrEmpty(user)) return;
        var pass = CredentialStore.LoadString("nc_password");
        if (pass == null) return;

        // The session counts as logged in before the cloud is contacted; validation afterwards
        // only logs out on a 401.
        Client = new WebDavClient(new DavAuth(url, user, pass));
        Username = user;
        ServerUrl = url;
        IsLoggedIn = true;
        // Validate on the UI thread, after the current work there.
        UiThread.Post(() => _ = ValidateRestoredSessionAsync());
    }

    private async Task ValidateRestoredSessionAsync()
    {
        // Captured once so a logout or new login during the awaits cannot swap the client
        // mid-check.
        var client = Client;
        if (client == null) return;
        try
        {
            // A cloud that needs the tunnel is validated through it; a failure to reach the
            // cloud keeps the session, never a logout.
            var viaVpn = Shield.Current.IsOn;
            if (StoredRequiresVpn == true && !viaVpn)
                viaVpn = await Shield.Current.EnsureUpForCloudAsync();
            (long used, long available) quota;
            if (viaVpn)
            {
                quota = await QuotaThroughTunnelAsync(client);
            }
            else
            {
                quota = await client.QuotaAsync(TimeSpan.FromSeconds(12));
            }
            QuotaUsed = quota.used;
            QuotaAvailable = quota.available;
        }
        catch (WebDavException ex)
        {
            // Only a 401 ends the session; other HTTP errors keep it.
            if (ex.IsHttp(401))
            {
                LastError = Loc.T("Tu sesión ha caducado, vuelve a iniciar sesión");
                await LogoutAsync();
            }
        }
        catch (Exception ex) when (TransportErrors.IsTransport(ex))
        {
            await ConnectVpnIfServerUnreachableAsync();
        }
        catch (Exception) { /* transient — keep the session, refresh on next use */ }
    }

    /// <summary>Refresh the storage quota readout (toolbar). Errors keep the previous values.</summary>
    public async Task RefreshQuotaAsync()
    {
        var client = Client;
        if (client == null) return;
        try
        {
            var (used, available) = await client.QuotaAsync();
            QuotaUsed = used;
            QuotaAvailable = available;
        }
        catch (Exception) { /* keep previous values */ }
    }

    /// <summary>
    /// When the cloud does not answer at the transport, bring the tunnel up if it is down or
    /// repair it if it is up, then refresh the quota. Other errors are ignored and never log
    /// the session out.
    /// </summary>
    public async Task ConnectVpnIfServerUnreachableAsync()
    {
        var shield = Shield.Current;
        // A tunnel the user switched off is left alone, even when the cloud needs it.
        if (Client is not { } client || !IsLoggedIn || !Shield.IsConfigured || shield.UserOff)
            return;

        if (StoredRequiresVpn == true && !shield.IsOn)
        {
            // A cloud that needs the tunnel is unreachable without it: bring it up, then
            // retry the quota.
            if (await shield.EnsureUpForCloudAsync()) await RefreshQuotaAsync();
            return;
        }

        try
        {
            // A short probe only to tell a transport failure apart; its quota result is discarded.
            await client.QuotaAsync(TimeSpan.FromSeconds(8));
        }
        catch (Exception ex) when (TransportErrors.IsTransport(ex))
        {
            // An up tunnel that cannot reach the cloud is repaired; a down one is brought up.
            if (shield.IsOn) shield.Repair();
            else if (await shield.EnsureUpForCloudAsync()) await RefreshQuotaAsync();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Clear the derived caches (albums, places, thumbnails, photo library) when the login's
    /// account differs from the one they were built under. The marker is the server address
    /// plus the username; when no marker was stored yet it is only recorded.
    /// </summary>
    private static void PurgeCachesIfAccountChanged(Uri baseUrl, string user)
    {
        var identity = baseUrl.AbsoluteUri.TrimEnd('/') + "|" + user;
        var previous = AppSettings.GetString("cache_owner_identity");
        // Written before comparing, so the first login on a machine only records the marker and
        // purges nothing.
        AppSettings.Set("cache_owner_identity", identity);
        if (previous == null || previous == identity) return;

        // None of the derived caches belong to this account.
        AlbumStore.Shared.ClearAllForAccountChange();
        GeoIndexService.Shared.ClearAll();
        ThumbnailService.Shared.ClearAll();
        PhotoLibraryStore.Shared.Reset();
        // Raised after the purge so views reload from empty caches.
        AppServices.RaiseAccountChanged();
    }

    public async Task LogoutAsync()
    {
        // Let listeners end this account's work before its data is gone.
        AppServices.RaiseSessionEnded();
        // A failing tunnel sign-out must not stop the local logout.
        try { await Shield.Current.SignOutAsync(); } catch { }
        PhotoLibraryStore.Shared.Reset();
        ThumbnailService.Shared.ClearAll();
        DriveIndexService.Shared.Clear();
        AppSettings.Remove("serverURL");
        AppSettings.Remove("username");
        AppSettings.Remove("api_key");
        AppSettings.Remove("requires_vpn");
        // The cache_owner_identity marker is kept, so logging back in as the same account keeps
        // the album and place caches.
        CredentialStore.Delete("nc_password");
        Client?.Dispose();
        Client = null;
        Username = "";
        ServerUrl = null;
        IsLoggedIn = false;
        // The Login screen reads IsLoggedIn and shows itself — no window created here.
    }

    partial void OnIsLoggedInChanged(bool value)
    {
        if (!value) return;
        UiThread.Post(() =>
        {
            // Rechecked on the UI thread because a logout may have happened between the change and
            // this post.
            if (IsLoggedIn) AppServices.RaiseSessionStarted(this);
        });
    }

    /// <summary>Hook for a test environment; does nothing in this build.</summary>
    private static void ApplyTestEnvironmentIfPresent()
    {
    }
}
