using CaldeTo.Core.Localization;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Files;

namespace CaldeTo.Tests;

public class FilesViewerFilesTests
{
    static DavItem Item(string path, bool folder = false, long size = 0, int? year = null) => new()
    {
        RelPath = path, Name = path.Split('/')[^1], IsFolder = folder, Size = size,
        Modified = year is { } y ? new DateTimeOffset(y, 1, 1, 0, 0, 0, TimeSpan.Zero) : null,
    };

    [Fact]
    public void Sort_keeps_folders_first_and_orders_the_rest_by_key_in_the_chosen_direction()
    {
        // Keys differ in every pair, so no tie reaches the name collation (Windows' own).
        var folder = Item("Fotos", folder: true);
        var big = Item("big.bin", size: 900, year: 2024);
        var small = Item("small.txt", size: 10);

        var bySizeDown = new FileSort(FileSortKey.Size, Ascending: false);
        Assert.True(bySizeDown.Compare(folder, big) < 0);
        Assert.True(bySizeDown.Compare(big, small) < 0);
        Assert.True(bySizeDown.Compare(small, folder) > 0);
        // A missing date sorts as the earliest one.
        Assert.True(new FileSort(FileSortKey.Date, true).Compare(small, big) < 0);
    }

    [Fact]
    public void Duplicates_get_copy_names_and_a_move_drops_the_cached_listings_of_its_subtree()
    {
        var copy = Loc.T("copia");
        Assert.Equal($"informe {copy}.pdf", RemotePath.CopyName("informe.pdf", 1));
        Assert.Equal($"informe {copy} 3.pdf", RemotePath.CopyName("informe.pdf", 3));
        Assert.Equal($".env {copy}", RemotePath.CopyName(".env", 1));
        // A folder can't go into itself or below it; a sibling that shares the prefix is not inside.
        Assert.True(RemotePath.IsInside("Docs/2024", "Docs"));
        Assert.False(RemotePath.IsInside("Docs2", "Docs"));

        using var ana = new WebDavClient(new DavAuth(new Uri("http://127.0.0.1:1/"), "ana", "x"));
        using var luis = new WebDavClient(new DavAuth(new Uri("http://127.0.0.1:1/"), "luis", "x"));
        foreach (var rel in new[] { "Docs", "Docs/2024", "Docs2" }) FolderListingCache.Set(rel, [Item(rel + "/a.txt")], ana);
        FolderListingCache.InvalidateTree("Docs");
        Assert.Null(FolderListingCache.Get("Docs/2024", ana));
        Assert.NotNull(FolderListingCache.Get("Docs2", ana));
        // Another account never sees these listings.
        Assert.Null(FolderListingCache.Get("Docs2", luis));
    }
}
