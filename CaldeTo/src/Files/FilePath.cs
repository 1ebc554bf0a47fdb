using CaldeTo.Core.Localization;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Files;

/// <summary>The remote side is always forward-slash.</summary>
public static class RemotePath
{
    /// A dragged folder moves with everything in it — the exact name, then the slash.
    public static bool IsInside(string child, string folder) => child == folder || child.StartsWith(folder + "/", StringComparison.Ordinal);

    /// "name copia" for the first attempt, "name copia 2", … after that (copia = copy, keeps the extension).
    public static string CopyName(string name, int attempt)
    {
        var extension = Extension(name);
        // Strips the dot and extension: "a.txt" gives stem "a".
        var stem = extension.Length is 0 ? name : name[..^(extension.Length + 1)];
        var label = Loc.T("copia");
        var copy = attempt <= 1 ? $"{stem} {label}" : $"{stem} {label} {attempt}";
        return extension.Length is 0 ? copy : copy + "." + extension;
    }

    public static string Extension(string name)
    {
        var dot = name.LastIndexOf('.');
        // A leading dot (".env") or a trailing one ("a.") gives no extension, so those names are
        // kept whole.
        return dot > 0 && dot != name.Length - 1 ? name[(dot + 1)..] : "";
    }

    public static string[] Segments(string relPath) => relPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
}

/// <summary>
/// Folder listings kept in memory, so going back to a folder answers from the table
/// instead of the network. It belongs to the server and the account (Check); entries can
/// be thrown away one folder or one subtree at a time.
/// </summary>
public static class FolderListingCache
{
    private static readonly Dictionary<string, List<DavItem>> Entries = new();

    private static string _owner = "";

    private static void Check(WebDavClient client)
    {
        // A different server or user empties the table, so one account never sees another's
        // listings.
        var owner = client.Auth.Base.AbsoluteUri + "|" + client.Auth.User;
        if (owner == _owner)
        {
            return;
        }
        _owner = owner;
        // Clearing happens before the lookup, so a switch of account always misses on the first
        // read.
        Entries.Clear();
    }

    public static List<DavItem>? Get(string rel, WebDavClient client)
    {
        Check(client);
        return Entries.GetValueOrDefault(rel);
    }

    public static void Set(string rel, List<DavItem> items, WebDavClient client)
    {
        Check(client);
        // Past 300 folders the whole table is dropped at once rather than evicting one entry.
        if (Entries.Count > 300) // bounded — forgotten folders cost memory, not network
        {
            Entries.Clear();
        }
        Entries[rel] = items;
    }

    public static void Invalidate(string rel) => Entries.Remove(rel);

    /// A folder and everything under it — rename, move and delete change the subtree's paths.
    public static void InvalidateTree(string rel)
    {
        // Keys are copied to a list first, since removing while enumerating the dictionary would
        // throw.
        foreach (var key in Entries.Keys.Where(k => RemotePath.IsInside(k, rel)).ToList())
        {
            Entries.Remove(key);
        }
    }
}

public static class FilesRevealRequest
{
    public static string? Pending { get; set; }
}
