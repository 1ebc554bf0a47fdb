using System.Runtime.CompilerServices;
using System.Threading.Channels;
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Tests;

/// <summary>
/// The Protect tests that use the app's process-wide state (settings, the shared shield, the pipe
/// name) run alone, with their own settings folder and provisioning stand-in, and with posted work
/// run in order as the app's UI thread runs it; the rest of the run gets its state back afterwards.
/// </summary>
[CollectionDefinition("Protect", DisableParallelization = true)]
public sealed class ProtectCollection : ICollectionFixture<ProtectFixture>;

public sealed class ProtectFixture : IDisposable
{
    private readonly string _root = AppPaths.Root;
    private readonly IShield _shield = Shield.Current;
    public string Dir { get; } = Directory.CreateTempSubdirectory("caldeto-protect-").FullName;
    internal ProvisionServer Panel { get; } = new();
    private readonly Channel<Action> _ui = Channel.CreateUnbounded<Action>(new() { SingleReader = true });

    public ProtectFixture()
    {
        UiThread.Register(() => true, action => _ui.Writer.TryWrite(action));
        _ = Task.Run(async () =>
        {
            await foreach (var action in _ui.Reader.ReadAllAsync()) action();
        });
        AppPaths.Root = Dir;
        AppSettings.Set("api_key", Panel.ApiKey);
        AppSettings.Set("provision_endpoint", Panel.Endpoint);
    }

    public void Dispose()
    {
        Panel.Dispose();
        AppSettings.Flush();
        AppPaths.Root = _root;
        Shield.Current = _shield;
        UiThread.Register(() => true, action => ThreadPool.QueueUserWorkItem(_ => action()));
        _ui.Writer.TryComplete();
        Directory.Delete(Dir, true);
    }
}

internal static class ProtectTempFolder
{
    /// <summary>
    /// Off Windows a named pipe is a socket named after the pipe in the temp folder, which .NET fixes
    /// at its first use; the shield only knows the service's one pipe name. A test run gets a temp
    /// folder of its own, so runs side by side, or a socket a killed run left behind, don't meet there.
    /// </summary>
    [ModuleInitializer]
    internal static void Use()
    {
        if (OperatingSystem.IsWindows()) return;
        var dir = Directory.CreateTempSubdirectory("caldeto-tests-").FullName;
        Environment.SetEnvironmentVariable("TMPDIR", dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
        };
    }
}
