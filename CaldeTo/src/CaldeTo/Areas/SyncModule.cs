using System.ComponentModel;
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Sync;
using CaldeTo.Shell;
using CaldeTo.Views.MenuBar;
using CaldeTo.Views.Settings;
using CaldeTo.Views.ThisPC;

namespace CaldeTo.Areas;

/// <summary>
/// This PC: its two tray sections and two settings sections, the sidebar's list of synced
/// sources and This PC line, folders dropped on This PC, and the sync engines running while a
/// session is open.
/// </summary>
public static class SyncModule
{
    /// <summary>Below Protect's card, which sits at the top of the tray panel.</summary>
    private const int TrayOrder = 10;
    private static bool _queued;

    public static void Register()
    {
        TrayPanelRegistry.Register(TrayOrder, () => new SyncTraySection());
        TrayPanelRegistry.Register(TrayOrder + 1, () => new SyncTrayActivity());
        SettingsRegistry.Register("uploads", SettingsRegistry.Order.UploadsUploads, SyncSettings.Uploads);
        SettingsRegistry.Register("uploads", SettingsRegistry.Order.UploadsThisPC, SyncSettings.ThisPC);

        var registry = SidebarRegistry.Shared;
        registry.ThisPCTitle = PcFolders.ComputerName;
        registry.DropFoldersOnThisPC = SyncCenter.Shared.AddFolders;
        SyncCenter.Shared.PropertyChanged += OnSyncChanged;

        AppServices.SessionStarted += SyncCenter.Shared.Start;
        AppServices.SessionEnded += SyncCenter.Shared.Stop;
    }

    /// <summary>Bursts of changes refill the sidebar once, on the UI thread.</summary>
    private static void OnSyncChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_queued) return;
        _queued = true;
        UiThread.Post(() => { _queued = false; FillSidebar(); });
    }

    private static void FillSidebar()
    {
        var sync = SyncCenter.Shared;
        var registry = SidebarRegistry.Shared;
        registry.ThisPCStatus = sync.Sources.Count == 0 ? null : SyncUi.Headline(sync, sync.Overall);

        var sources = sync.Sources;
        // The list is rebuilt only when sources come, go or move; titles and states change in place.
        if (!registry.SyncSources.Select(s => s.Id).SequenceEqual(sources.Select(s => s.Id)))
        {
            registry.SyncSources.Clear();
            foreach (var source in sources)
            {
                var entry = new SidebarSource { Id = source.Id, Glyph = source.IsPhotos ? "\uE91B" : "\uE8B7" };
                entry.ContextActions.AddRange(SourceDetailView.Actions(source.Id));
                Fill(entry, source, sync);
                registry.SyncSources.Add(entry);
            }
            return;
        }
        for (var i = 0; i < sources.Count; i++) Fill(registry.SyncSources[i], sources[i], sync);
    }

    private static void Fill(SidebarSource entry, SyncSource source, SyncCenter sync)
    {
        entry.Title = source.Name;
        entry.Status = (source.Enabled ? sync.Status(source.Id) : SyncStatus.PausedStatus).Headline;
    }
}
