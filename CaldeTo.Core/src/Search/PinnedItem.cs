using System.Text.Json.Serialization;
using CaldeTo.Core.WebDav;
using CaldeTo.Core.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaldeTo.Core.Search;

/// <summary>A user pin: a whole folder or a single file.</summary>
public sealed record PinnedItem
{
    [JsonPropertyName("relPath")]
    public required string RelPath { get; init; }

    [JsonPropertyName("isFolder")]
    public bool IsFolder { get; init; }

    /// <summary>Last level of the path, or the whole path when it has no last level.</summary>
    [JsonIgnore]
    public string Name => DavPath.NameOf(RelPath) is { Length: > 0 } n ? n : RelPath;

    /// <summary>Parent folder of the pinned path.</summary>
    [JsonIgnore]
    public string ParentFolder => DavPath.ParentOf(RelPath);
}

/// <summary>The user's pins on this computer, kept in the app settings.</summary>
public sealed partial class PinStore : ObservableObject
{
    private const string Key = "alsalix_pinned_items";
    public static PinStore Shared { get; } = new();

    [ObservableProperty]
    private IReadOnlyList<PinnedItem> _pins;

    /// <summary>
    /// A missing or unreadable settings value starts the store with no pins.
    /// </summary>
    private PinStore() => _pins = AppSettings.Get<List<PinnedItem>>(Key) ?? [];

    public bool IsPinned(string relPath) => Pins.Any(p => p.RelPath == relPath);

    public void Toggle(string relPath, bool isFolder)
    {
        // Works on a copy, so Pins is never mutated in place and assigning the new list raises the
        // change notification.
        var list = Pins.ToList();
        // Removes every entry with this path; only when none existed is a new pin added, so a
        // toggle never leaves duplicates.
        if (list.RemoveAll(p => p.RelPath == relPath) == 0) list.Add(new PinnedItem { RelPath = relPath, IsFolder = isFolder });
        Save(list);
    }

    /// <summary>
    /// Matches by path only, so an IsFolder difference does not keep a pin.
    /// </summary>
    public void Remove(PinnedItem pin) => Save(Pins.Where(p => p.RelPath != pin.RelPath).ToList());
    public void Clear() => Save([]);

    private void Save(List<PinnedItem> list)
    {
        // Set before persisting so listeners see the change even if writing the settings fails.
        Pins = list;
        AppSettings.SetObject(Key, list);
    }
}
