using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.WebDav;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace CaldeTo.Views.Files;

/// <summary>
/// Dragging files out of the Files page to Explorer: the package is marked as this app's own (so
/// <see cref="FilesDrop"/> refuses it back) and offers storage items that are downloaded into
/// <see cref="AppPaths.DragTemp"/> only when the target asks for them. Folders are not dragged.
/// </summary>
public static class FileDragExport
{
    public static bool Fill(DataPackage data, IReadOnlyList<DavItem> items, WebDavClient? client)
    {
        var files = items.Where(i => !i.IsFolder).ToList();
        if (files.Count == 0 || client is null) return false;
        data.Properties["CaldeToDrag"] = true;
        data.RequestedOperation = DataPackageOperation.Copy;
        data.SetDataProvider(StandardDataFormats.StorageItems, request => _ = ProvideAsync(request, files, client));
        return true;
    }

    /// <summary>A path this app downloaded for a drag, which must not be uploaded again when dropped back.</summary>
    public static bool IsOwnExport(string path) =>
        Path.GetFullPath(path).StartsWith(Path.GetFullPath(AppPaths.DragTemp) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static async Task ProvideAsync(DataProviderRequest request, List<DavItem> files, WebDavClient client)
    {
        var deferral = request.GetDeferral();
        try
        {
            // One folder per drag, so two files of the same name from different folders don't clash.
            var folder = AppPaths.Ensure(Path.Combine(AppPaths.DragTemp, Guid.NewGuid().ToString("N")));
            var storage = new List<IStorageItem>();
            foreach (var item in files)
            {
                var path = Path.Combine(folder, FilesFormat.LocalName(item.Name));
                await NextcloudTunnel.WaitIfNeededAsync();
                await client.DownloadAsync(item.RelPath, path, null);
                if (item.Modified is { } modified) File.SetLastWriteTimeUtc(path, modified.UtcDateTime);
                storage.Add(await StorageFile.GetFileFromPathAsync(path));
            }
            request.SetData(storage);
        }
        catch (Exception ex) { Log.Write("Archivos", "arrastre: " + ex.Message); }
        finally { deferral.Complete(); }
    }
}
