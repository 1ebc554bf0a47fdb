/*
 * Lists the top-level photos and videos of a single folder and serves them as library assets. The
 * asset Id is the bare file name, and dates come only from file write times. Export copies the
 * file into a fresh temporary folder. Access is always reported as granted, and change observation
 * does nothing.
 */
using System.IO;

namespace CaldeTo.Core.Sync;

/// <summary>Origen de fotos de una carpeta normal: filtra por extensión, ordena por fecha descendente.</summary>
public sealed class FolderPhotoProvider : IPhotoAssetProvider
{
    private string _root;
    public FolderPhotoProvider(string root) { _root = root; }

    public PhotoAuthorization Authorization => PhotoAuthorization.Authorized;

    public Task<PhotoAuthorization> RequestAccessAsync() => Task.FromResult(PhotoAuthorization.Authorized);

    /// <summary>
    /// No watcher is created, so the handler is never called.
    /// </summary>
    public void ObserveChanges(Action handler) { }

    public List<AssetStub> AssetList(bool includeVideos)
    {
        List<AssetStub> result = new();
        IEnumerable<FileInfo> entries;
        // If the folder can't be opened, an empty list is returned. Only top-level files are
        // listed, not subfolders.
        try { entries = new DirectoryInfo(_root).EnumerateFiles(); } catch { return result; }
        foreach (FileInfo info in entries)
        {
            string ext = SyncRules.Extension(info.Name);
            bool video = ext is "mov" or "mp4";
            // Only these extensions count as photos here, and only "mov" and "mp4" count as
            // videos.
            if (!video && ext is not ("jpg" or "jpeg" or "heic" or "png")) continue;
            if (video && !includeVideos) continue;
            // The Id is the bare name, not the full path. ExportOriginalAsync later joins it back
            // onto _root.
            result.Add(new AssetStub(info.Name, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero), video));
        }
        // Newest write time first.
        return result.OrderByDescending(s => s.CreationDate).ToList();
    }

    /// <summary>
    /// The Id is reused as the filename, since both are the bare name.
    /// </summary>
    public List<LibraryAsset> Details(IReadOnlyList<AssetStub> stubs) =>
        stubs.Select(s => new LibraryAsset(s.Id, s.CreationDate, s.Id, s.IsVideo)).ToList();

    /// <summary>
    /// Each id maps to itself with "test-" in front. Duplicate ids make ToDictionary throw.
    /// </summary>
    public Dictionary<string, string> CloudIdentifiers(IReadOnlyList<string> ids) => ids.ToDictionary(id => id, id => "test-" + id);

    public Task<(string Path, bool IsTemporary)> ExportOriginalAsync(LibraryAsset asset, CancellationToken ct)
    {
        // The random uppercase GUID prefix keeps exports of the same name from colliding. The copy
        // is reported as temporary.
        string destination = Path.Combine(Infrastructure.AppPaths.Ensure(Path.Combine(Infrastructure.AppPaths.Temp, "photo-export")), Guid.NewGuid().ToString().ToUpperInvariant() + "-" + asset.Filename);
        File.Copy(Path.Combine(_root, asset.Id), destination);
        return Task.FromResult((destination, true));
    }
}
