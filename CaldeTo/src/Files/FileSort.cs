using System.Runtime.InteropServices;
using CaldeTo.Core.Files;
using CaldeTo.Core.Localization;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Files;

/// <summary>
/// What to list by, and in which direction. A missing date sorts as the earliest one.
/// </summary>
public readonly record struct FileSort(FileSortKey Key, bool Ascending)
{
    public static FileSort Default => new(FileSortKey.Name, true);

    public static string Title(FileSortKey key) => key switch
    {
        FileSortKey.Date => Loc.T("Fecha"),
        FileSortKey.Size => Loc.T("Tamaño"),
        FileSortKey.Type => Loc.T("Tipo"),
        _ => Loc.T("Nombre"),
    };

    /// <summary>Folders first, the Finder/Explorer convention.</summary>
    public int Compare(DavItem a, DavItem b)
    {
        // Folders lead in both directions; the direction is applied only after this check.
        if (a.IsFolder != b.IsFolder)
        {
            return a.IsFolder ? -1 : 1;
        }
        var by = Key switch
        {
            FileSortKey.Date => (a.Modified ?? DateTimeOffset.MinValue).CompareTo(b.Modified ?? DateTimeOffset.MinValue),
            FileSortKey.Size => a.Size.CompareTo(b.Size),
            FileSortKey.Type => NaturalCompare(KindName(a), KindName(b)),
            _ => NaturalCompare(a.Name, b.Name),
        };
        if (by != 0)
        {
            return Ascending ? by : -by;
        }
        // Unsigned equal keys fall back to name order, never reversed, so a descending list of
        // equal sizes still reads A to Z.
        return NaturalCompare(a.Name, b.Name); // ties read alphabetically, whatever the direction
    }

    public static string KindName(DavItem item) => FileKind.DisplayName(FileKind.Of(item));

    /// <summary>Windows' own filename collation, digit runs compared by value.</summary>
    public static int NaturalCompare(string a, string b) => Math.Sign(StrCmpLogicalW(a, b));

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int StrCmpLogicalW(string a, string b);
}
