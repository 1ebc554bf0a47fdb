using System.Text.Json.Serialization;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Search;

/// <summary>
/// One element of the search index, stripped down to what is needed to search
/// and to talk to the server afterwards. Deliberately not the full
/// <see cref="DavItem"/>: thousands of these are kept in memory and serialized to
/// disk.
///
/// <see cref="RelPath"/> is the vault-relative path with "/" separators and no
/// leading slash (and "" for the root). It is also what the cache identifies
/// entries by.
/// </summary>
public sealed record IndexedFile
{
    /// <summary>Vault-relative path, "" for the root.</summary>
    [JsonPropertyName("relPath")] public required string RelPath { get; init; }
    /// <summary>
    /// Display name from the server; search matches and ranks on this, not on RelPath.
    /// </summary>
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("isFolder")] public bool IsFolder { get; init; }
    /// <summary>Null for folders.</summary>
    [JsonPropertyName("size")] public long? Size { get; init; }
    /// <summary>
    /// Null when the server gave no modification time; such files sort last in recents.
    /// </summary>
    [JsonPropertyName("modified")] public DateTimeOffset? Modified { get; init; }
    [JsonPropertyName("contentType")] public string? ContentType { get; init; }

    /// <summary>Folder containing this element, derived from <see cref="RelPath"/>.</summary>
    [JsonIgnore] public string ParentFolder => DavPath.ParentOf(RelPath);

    /// <summary>Converts back to a <see cref="DavItem"/>; a missing size becomes 0.</summary>
    public DavItem ToDavItem() => new()
    {
        RelPath = RelPath,
        Name = Name,
        IsFolder = IsFolder,
        Size = Size ?? 0,
        Modified = Modified,
        ContentType = ContentType,
    };
}
