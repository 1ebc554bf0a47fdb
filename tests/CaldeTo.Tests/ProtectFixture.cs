using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Tests;

/// <summary>
/// The Protect tests that use the app's process-wide state (settings, the shared shield, the pipe
/// name) run alone, with their own settings folder, temp folder (where the pipe's socket lives off
/// Windows) and provisioning stand-in; the rest of the run gets its state back afterwards.
/// </summary>
[CollectionDefinition("Protect", DisableParallelization = true)]
public sealed class ProtectCollection : ICollectionFixture<ProtectFixture>;

public sealed class ProtectFixture : IDisposable
{
    private readonly string? _tmp = Environment.GetEnvironmentVariable("TMPDIR");
    private readonly string _root = AppPaths.Root;
    private readonly IShield _shield = Shield.Current;
    public string Dir { get; } = Directory.CreateTempSubdirectory("caldeto-protect-").FullName;
    internal ProvisionServer Panel { get; } = new();

    public ProtectFixture()
    {
        AppPaths.Root = Dir;
        Environment.SetEnvironmentVariable("TMPDIR", Dir);
        AppSettings.Set("api_key", Panel.ApiKey);
        AppSettings.Set("provision_endpoint", Panel.Endpoint);
    }

    public void Dispose()
    {
        Panel.Dispose();
        Environment.SetEnvironmentVariable("TMPDIR", _tmp);
        AppSettings.Flush();
        AppPaths.Root = _root;
        Shield.Current = _shield;
        Directory.Delete(Dir, true);
    }
}
