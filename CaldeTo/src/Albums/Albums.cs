/*
 * Defines the album sort options, which are saved in app settings, along with helpers that count
 * albums, order them and pick their cover items, plus localized count strings. Counting and cover
 * selection look up each member path in a path-to-item index. Members whose path is not a key in
 * that index are skipped, so album counts and covers only reflect items the index currently holds.
 */
namespace CaldeTo.Views.Albums;
internal static class AlbumSorting
{
    public const string StorageKey = "albums.sort";
    /// <summary>
    /// Lists each sort value once, with Recent first.
    /// </summary>
    public static readonly AlbumSort[] All = [AlbumSort.Recent, AlbumSort.Name, AlbumSort.Count];

    /// <summary>
    /// Current's getter parses these same strings back, so the two mappings must change together.
    /// Every value other than Name or Count, including undefined enum values, is written as
    /// "recent".
    /// </summary>
    public static string Raw(this AlbumSort s) => s switch { AlbumSort.Name => "name", AlbumSort.Count => "count", _ => "recent" };
    public static string Title(this AlbumSort s) => CaldeTo.Core.Localization.Loc.T(s switch { AlbumSort.Name => "Nombre", AlbumSort.Count => "Más fotos", _ => "Recientes" });

    public static AlbumSort Current
    {
        // A missing or unrecognized stored string falls back to Recent.
        get => CaldeTo.Core.Infrastructure.AppSettings.GetString(StorageKey) switch { "name" => AlbumSort.Name, "count" => AlbumSort.Count, _ => AlbumSort.Recent };
        set => CaldeTo.Core.Infrastructure.AppSettings.Set(StorageKey, value.Raw());
    }

    /// <summary>
    /// Always returns a new list. LINQ ordering is stable, so albums that tie keep their input
    /// order. Count sorts by members found in the index, most first, and the default sorts by
    /// LastActivity, newest first.
    /// </summary>
    public static List<CaldeTo.Core.Albums.UserAlbum> Sorted(this AlbumSort sort, IEnumerable<CaldeTo.Core.Albums.UserAlbum> albums,
        IReadOnlyDictionary<string, CaldeTo.Core.WebDav.DavItem> index)
        => sort switch
        {
            AlbumSort.Name => albums.OrderBy(a => a.Name, NaturalComparer.Instance).ToList(),
            AlbumSort.Count => albums.OrderByDescending(a => a.ResolvedCount(index)).ToList(),
            _ => albums.OrderByDescending(a => a.LastActivity).ToList()
        };

    /// <summary>
    /// Counts each member path that is a key in the index, and counts duplicate paths every time.
    /// For example, members [a, b, c] with only a and c indexed give 2.
    /// </summary>
    public static int ResolvedCount(this CaldeTo.Core.Albums.UserAlbum album, IReadOnlyDictionary<string, CaldeTo.Core.WebDav.DavItem> index)
        => album.Members.Count(index.ContainsKey);

    public static List<CaldeTo.Core.WebDav.DavItem> CoverItems(this CaldeTo.Core.Albums.UserAlbum album,
        IReadOnlyDictionary<string, CaldeTo.Core.WebDav.DavItem> index)
    {
        // GetValueOrDefault yields null for unindexed paths and OfType drops those nulls; the rest
        // are ordered newest first by AlbumDate.
        var resolved = album.Members.Select(p => index.GetValueOrDefault(p)).OfType<CaldeTo.Core.WebDav.DavItem>()
            .OrderByDescending(i => i.AlbumDate()).ToList();
        // An album with no resolved members gets no cover at all, even if CoverPath is set.
        if (resolved.Count == 0) return resolved;
        // CoverPath wins only when it resolves in the index, and it does not have to be a member;
        // otherwise the newest resolved member is the cover.
        var cover = album.CoverPath is { } coverPath && index.TryGetValue(coverPath, out var hit) ? hit : resolved[0];
        var result = new List<CaldeTo.Core.WebDav.DavItem> { cover };
        // Adds at most two more items and leaves out the cover by RelPath, so the result holds one
        // to three items. For example, with five members where the cover is the third newest, the
        // result is cover, newest, second newest.
        result.AddRange(resolved.Where(i => i.RelPath != cover.RelPath).Take(2));
        return result;
    }
}

/// <summary>
/// Compares strings with the Windows StrCmpLogicalW function, which compares runs of digits by
/// their numeric value, so "2" sorts before "10". Null is treated as an empty string. It works only
/// where shlwapi.dll is available.
/// </summary>
internal sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();
    [System.Runtime.InteropServices.DllImport("shlwapi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
    private static extern int StrCmpLogicalW(string a, string b);
    public int Compare(string? x, string? y) => StrCmpLogicalW(x ?? "", y ?? "");
}

internal static class AlbumText
{
    /// <summary>
    /// Only exactly one uses the singular form; zero uses the plural.
    /// </summary>
    public static string Photos(int n) => n == 1 ? CaldeTo.Core.Localization.Loc.T("1 foto") : CaldeTo.Core.Localization.Loc.F("%lld fotos", n);
    public static string Videos(int n) => n == 1 ? CaldeTo.Core.Localization.Loc.T("1 vídeo") : CaldeTo.Core.Localization.Loc.F("%lld vídeos", n);
    public static string Elements(int n) => CaldeTo.Core.Localization.Loc.F("%lld elementos", n);
}
