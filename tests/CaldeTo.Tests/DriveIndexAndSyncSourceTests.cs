/*
 * Covers two parts that work on a signed-in cloud. The first is the drive index, which fills from
 * the cloud into memory and into drive_index-* files under SearchStorage.Directory, drops entries
 * on Remove, and drops everything on logout. The second is SyncCenter's lookup from a remote
 * folder back to the synced source that owns it, with every SyncCenter call run through UiLoop.Run
 * on the loop's thread.
 */
using CaldeTo.Core.Search;
using CaldeTo.Core.Sync;

namespace CaldeTo.Tests;

/// <summary>The drive index through a delete and a sign-out, and which cloud folder counts as a
/// synced source's own.</summary>
[Collection(AppDataCollection.Name)]
public class DriveIndexAndSyncSourceTests
{
    [Fact]
    public async Task The_drive_index_drops_a_deleted_file_and_everything_when_the_session_ends()
    {
        using var host = new CoreInfraHost();
        host.Put("Docs/informe.txt", 10);
        host.Put("Docs/nota.txt", 10);
        var session = await SyncSearchJobTests.SignInAsync();
        var index = DriveIndexService.Shared;
        index.Refresh(session);
        // The index fills asynchronously, so the wait needs both a search hit and exactly one
        // index file on disk.
        await CoreInfraHost.Until(() => index.Search("nota").Count == 1 && Directory.GetFiles(SearchStorage.Directory, "drive_index-*").Length == 1);

        // What the delete actions hand over once the cloud removed the file.
        await host.Client().DeleteAsync("Docs/nota.txt");
        index.Remove(new HashSet<string> { "Docs/nota.txt" });
        Assert.Empty(index.Search("nota"));
        Assert.Single(index.Search("informe"));

        // Logging out empties the index and deletes its file.
        await session.LogoutAsync();

        Assert.Empty(index.Files);
        Assert.Empty(Directory.GetFiles(SearchStorage.Directory, "drive_index-*"));
    }

    [Fact]
    public async Task Only_the_synced_folder_itself_is_a_sources_folder_not_the_ones_inside_it()
    {
        using var host = new CoreInfraHost();
        using var ui = new SyncSearchJobTests.UiLoop();
        var local = Directory.CreateTempSubdirectory("pc-folder-").FullName;
        var center = SyncCenter.Shared;
        var source = await ui.Run(() =>
        {
            center.AddFolders([local]);
            // The source's LocalPath is compared in its PcFolders.Standardize form.
            return center.FolderSources.Single(s => s.LocalPath == PcFolders.Standardize(local));
        });
        try
        {
            Assert.Equal(source.Id, (await ui.Run(() => center.SourceForRemoteFolder(source.RemoteFolder)))?.Id);
            Assert.Null(await ui.Run(() => center.SourceForRemoteFolder(source.RemoteFolder + "/sub")));
        }
        finally
        {
            // Removing the source in finally keeps it out of the shared SyncCenter for later
            // tests.
            await ui.Run(() => { center.Remove(source.Id); return 0; });
        }
    }
}
