/*
 * Keeps the user's albums and favorite paths in memory, loaded once from a JSON file when the
 * shared instance is created. Most mutating methods end in Changed, which bumps Revision and
 * schedules a debounced, atomic write of a snapshot taken at that moment. Paths are normalized on
 * load so that album and favorite membership compare consistently. An account switch clears
 * everything, cancels any pending save and deletes the file.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Albums;

/// <summary>User albums and favorites, persisted separately from view state.
/// Deletes remove members (<see cref="PathsDeleted"/>).</summary>
public sealed partial class AlbumStore : ObservableObject
{
    /// <summary>
    /// The constructor is private, so Load runs exactly once, when this instance is first
    /// initialized.
    /// </summary>
    public static AlbumStore Shared { get; } = new();

    public ObservableCollection<UserAlbum> Albums { get; } = new();
    /// <summary>
    /// The setter is private because Load and ClearAllForAccountChange replace the whole set; a
    /// caller that kept the old set keeps a detached copy.
    /// </summary>
    public HashSet<string> Favorites { get; private set; } = [];

    /// <summary>
    /// The generated Revision property raises change notifications, so observers can watch this one
    /// counter instead of every album and the favorites set.
    /// </summary>
    [ObservableProperty] private int _revision;

    private AlbumStore()
    {
        Load();
    }

    public UserAlbum? Album(Guid id) => Albums.FirstOrDefault(a => a.Id == id);

    public UserAlbum CreateAlbum(string name)
    {
        var a = new UserAlbum { Name = name };
        // Inserting at index 0 puts the newest album first.
        Albums.Insert(0, a);
        Changed();
        return a;
    }

    public UserAlbum CreateAlbum(string name, IEnumerable<string> paths)
    {
        var a = CreateAlbum(name);
        // Add calls Changed again when it adds anything, which cancels the save scheduled by
        // CreateAlbum, so only one write happens.
        Add(paths, a.Id);
        return a;
    }

    public void RenameAlbum(Guid id, string name)
    {
        var a = Album(id);
        if (a is null) return;
        a.Name = name;
        a.Updated = DateTimeOffset.UtcNow;
        Changed();
    }

    public void DeleteAlbum(Guid id)
    {
        var a = Album(id);
        if (a is null) return;
        Albums.Remove(a);
        Changed();
    }

    /// <summary>Returns how many were actually added (dedupe). Skips
    /// duplicates and updates the album's timestamp only on real
    /// change.</summary>
    public int Add(IEnumerable<string> paths, Guid id)
    {
        var a = Album(id);
        if (a is null) return 0;
        // For example, with members [a, b] and paths [b, c, c], only the first c is added and 1 is
        // returned.
        var set = a.Members.ToHashSet();
        int added = 0;
        foreach (var p in paths)
        {
            if (!set.Add(p)) continue;
            a.Members.Add(p);
            added++;
        }
        if (added > 0) { a.Updated = DateTimeOffset.UtcNow; Changed(); }
        return added;
    }

    public void Remove(IEnumerable<string> paths, Guid id)
    {
        var a = Album(id);
        if (a is null) return;
        var set = paths.ToHashSet();
        // Unlike Add, this always updates the timestamp and saves, even when no path matched.
        a.Members.RemoveAll(set.Contains);
        if (a.CoverPath is not null && set.Contains(a.CoverPath)) a.CoverPath = null;
        a.Updated = DateTimeOffset.UtcNow;
        Changed();
    }

    public void SetCover(Guid id, string? path)
    {
        var a = Album(id);
        if (a is null) return;
        a.CoverPath = path;
        a.Updated = DateTimeOffset.UtcNow;
        Changed();
    }

    public bool IsFavorite(string path) => Favorites.Contains(path);

    public void ToggleFavorite(string path)
    {
        // Remove returns false when the path was absent, and the path is then added.
        if (!Favorites.Remove(path)) Favorites.Add(path);
        Changed();
    }

    public void ToggleFavorites(IReadOnlyCollection<string> paths)
    {
        if (paths.Count == 0) return;
        // For example, if every selected path is already a favorite, all are removed; if even one
        // is missing, all are added.
        if (paths.All(Favorites.Contains)) Favorites.ExceptWith(paths);
        else Favorites.UnionWith(paths);
        Changed();
    }

    public void PathsDeleted(IEnumerable<string> paths)
    {
        var set = paths.ToHashSet();
        bool changed = false;
        foreach (var a in Albums)
        {
            // RemoveAll returns how many members it dropped, so a save is scheduled only when some
            // album or favorite actually changed.
            if (a.Members.RemoveAll(set.Contains) > 0) changed = true;
            if (a.CoverPath is not null && set.Contains(a.CoverPath)) { a.CoverPath = null; changed = true; }
        }
        var before = Favorites.Count;
        Favorites.ExceptWith(set);
        if (Favorites.Count != before) changed = true;
        if (changed) Changed();
    }

    /// <summary>Drop everything when switching to a different NAS account —
    /// nothing naming the previous NAS may outlive the switch. The pending
    /// debounced save is cancelled too, so a deferred write can't resurrect
    /// the old file.</summary>
    public void ClearAllForAccountChange()
    {
        _saveDebounce?.Cancel();
        Albums.Clear();
        Favorites = [];
        // Revision is bumped directly rather than through Changed, so no save of the empty state
        // is scheduled; the file is deleted instead, and a failed delete is ignored.
        Revision++;
        try { File.Delete(FilePath); } catch { }
    }

    // --- persistence ---------------------------------------------------------

    private static string FilePath => Path.Combine(AppPaths.Support, "user_albums.json");

    private CancellationTokenSource? _saveDebounce;

    private void Changed()
    {
        Revision++;
        // Each new change cancels the pending write, so a burst of changes within 400 ms produces
        // a single write of the last state.
        _saveDebounce?.Cancel();
        var cts = new CancellationTokenSource();
        _saveDebounce = cts;
        // Serialize now (on the calling thread) into a snapshot.
        var snapshot = Serialize();
        // ContinueWith runs even when the delay is cancelled, so the IsCanceled check is what
        // drops a superseded write; write errors are swallowed.
        Task.Delay(400, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            try { AppPaths.WriteAtomic(FilePath, snapshot); } catch { }
        }, TaskScheduler.Default);
    }

    private byte[] Serialize()
    {
        // Dates as Double (seconds since 2001-01-01).
        var model = new FileModel
        {
            Albums = Albums.Select(a => new FileAlbum
            {
                Id = a.Id.ToString().ToUpperInvariant(),
                Name = a.Name,
                Created = (a.Created - ReferenceDate).TotalSeconds,
                Members = [.. a.Members],
                CoverPath = a.CoverPath,
                Updated = a.Updated is { } u ? (u - ReferenceDate).TotalSeconds : null,
            }).ToList(),
            Favorites = [.. Favorites],
        };
        return JsonSerializer.SerializeToUtf8Bytes(model);
    }

    private void Load()
    {
        // This is applied to members, the cover path and favorites alike.
        static string NfcPath(string m) => DavPath.Normalize(m);
        try
        {
            // With no file, the store simply starts empty.
            if (!File.Exists(FilePath)) return;
            var m = JsonSerializer.Deserialize<FileModel>(File.ReadAllBytes(FilePath));
            if (m is null) return;

            foreach (var fa in m.Albums)
            {
                // NFC at the load boundary: album members key the dedupe set —
                // a decomposed on-disk path must not silently duplicate.
                Albums.Add(new UserAlbum
                {
                    Id = Guid.Parse(fa.Id),
                    Name = fa.Name,
                    Created = ReferenceDate.AddSeconds(fa.Created),
                    Members = [.. fa.Members.Select(NfcPath)],
                    CoverPath = fa.CoverPath is { } c ? NfcPath(c) : null,
                    Updated = fa.Updated is { } u ? ReferenceDate.AddSeconds(u) : null,
                });
            }
            Favorites = [.. m.Favorites.Select(NfcPath)];
        }
        catch
        {
            // Corrupt → start fresh.
            Albums.Clear();
            Favorites = [];
        }
    }

    private static readonly DateTimeOffset ReferenceDate = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private sealed class FileModel
    {
        /// <summary>
        /// The empty defaults stand in when either key is absent from the file.
        /// </summary>
        [JsonPropertyName("albums")] public List<FileAlbum> Albums { get; set; } = [];
        [JsonPropertyName("favorites")] public List<string> Favorites { get; set; } = [];
    }

    private sealed class FileAlbum
    {
        [JsonPropertyName("id")] public required string Id { get; set; }
        [JsonPropertyName("name")] public required string Name { get; set; }
        [JsonPropertyName("created")] public required double Created { get; set; }
        [JsonPropertyName("members")] public required List<string> Members { get; set; }
        /// <summary>
        /// Null values are left out when writing, and a missing key reads back as null.
        /// </summary>
        [JsonPropertyName("coverPath")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? CoverPath { get; set; }
        [JsonPropertyName("updated")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? Updated { get; set; }
    }
}
