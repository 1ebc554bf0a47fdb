using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Search;
using CaldeTo.Views.Files;

namespace CaldeTo.Views.Settings;

/// <summary>Where the app keeps what it can rebuild: thumbnails, cached originals and local indexes.</summary>
public static class CacheLocations
{
    public sealed class Entry
    {
        public required string Path { get; init; }
        /// <summary>The path under its root, or the file name for a root that is a file.</summary>
        public required string Name { get; init; }
        public long Size { get; init; }
        public DateTimeOffset? Date { get; init; }
    }

    public static string Thumbnails => AppPaths.Previews;

    /// <summary>The originals the quick preview, the viewer and the PDF editor download.</summary>
    public static IEnumerable<string> Originals =>
        [FilesTemp.Preview, AppPaths.ViewerTemp, FilesTemp.PdfEdit];

    public static IEnumerable<string> Indexes =>
        [SearchStorage.Directory, Path.Combine(AppPaths.Caches, "geoindex.json")];

    /// <summary>Every file under the roots, newest first; a root may be a folder or a single file,
    /// and a missing one adds nothing.</summary>
    public static List<Entry> Entries(IEnumerable<string> roots)
    {
        var entries = new List<Entry>();
        foreach (var root in roots)
        {
            IEnumerable<string> files = File.Exists(root) ? [root]
                : Directory.Exists(root) ? Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                : [];
            foreach (var file in files)
            {
                try
                {
                    var info = new FileInfo(file);
                    entries.Add(new Entry
                    {
                        Path = file,
                        Name = file == root ? info.Name : Path.GetRelativePath(root, file),
                        Size = info.Length,
                        Date = info.LastWriteTimeUtc,
                    });
                }
                catch (IOException) { } // gone between listing and reading
            }
        }
        return entries.OrderByDescending(e => e.Date).ToList();
    }
}

/// <summary>One titled group of rows in the cache window.</summary>
public sealed class DebugCacheGroup : List<DebugCacheRow>
{
    public string Header { get; init; } = "";
}

/// <summary>A row of the cache window: a file, or a note such as "empty" or "… n more".</summary>
public sealed class DebugCacheRow
{
    public string? Note { get; init; }
    public CacheLocations.Entry? Entry { get; init; }
    public bool Deletable { get; init; }
    /// <summary>Position among the group's file rows, for the alternating stripe.</summary>
    public int Index { get; init; }
    public bool IsMore { get; init; }

    public bool IsEntry => Entry is not null;
    public bool IsNote => Entry is null;
    public bool IsAlternate => IsEntry && Index % 2 == 1;
    public bool HasDate => Entry?.Date is not null;
    public double NoteFontSize => IsMore ? 12 : 13;
    public string Name => Entry?.Name ?? "";
    public string Date => Entry?.Date is { } d ? d.ToLocalTime().ToString("g", Loc.Culture) : "";
    public string SizeText => Entry is null ? "" : Format.Bytes(Entry.Size);
}
