using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.WebDav;
using CaldeTo.Stubs;

namespace CaldeTo.Tests;

/// <summary>Tests that move the app's data folder (AppPaths.Root) and the state kept under it
/// (AppSettings, the credential store, AccountSession.Shared) run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppDataCollection
{
    public const string Name = "App data folder";
}

/// <summary>One test's world: a fresh data folder, a cloud with one user, and the panel (reached
/// through the setting panel_url) knowing that user's panel account.</summary>
internal sealed class CoreInfraHost : IDisposable
{
    public const string Email = "ana@example.com";
    public const string PanelPassword = "secreto";

    public string DataRoot { get; }
    public WebDavCloud Cloud { get; }
    public SignInPanel Panel { get; } = new();

    public CoreInfraHost(bool? requiresVpn = null)
    {
        DataRoot = Directory.CreateTempSubdirectory("caldeto-data-").FullName;
        AppPaths.Root = DataRoot;
        // A user of its own per test: the transfer queue remembers the folders it made per user.
        Cloud = new WebDavCloud("ana" + Random.Shared.Next(100000), "app-pass-1");
        Panel.Add(new(Email, PanelPassword, "key-1", Cloud.BaseUrl, Cloud.User, Cloud.Password, requiresVpn));
        AppSettings.Set("panel_url", Panel.Url);
    }

    public WebDavClient Client() => new(new DavAuth(Cloud.BaseUrl, Cloud.User, Cloud.Password));

    /// <summary>A file straight into the cloud's storage.</summary>
    public string Put(string rel, int size)
    {
        var path = Path.Combine(Cloud.Root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
        return path;
    }

    /// <summary>What the next start of the app sees: the settings written out, then read back from disk.</summary>
    public void Restart()
    {
        AppSettings.Flush();
        AppPaths.Root = Path.Combine(DataRoot, "elsewhere");
        AppSettings.GetString("language");
        AppPaths.Root = DataRoot;
    }

    public static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    public void Dispose()
    {
        AppSettings.Flush();
        Cloud.Dispose();
        Panel.Dispose();
        try { Directory.Delete(DataRoot, true); } catch { }
    }
}
