using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CaldeTo.Core.Net;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Photos;

public sealed partial class PhotoLibraryStore : ObservableObject
{
    public static PhotoLibraryStore Shared { get; } = new();

    [ObservableProperty] private IReadOnlyList<DavItem> _items = Array.Empty<DavItem>();
    [ObservableProperty] private bool _loading;
    [ObservableProperty] private string? _lastError;

    partial void OnItemsChanged(IReadOnlyList<DavItem> value)
    {
        var d = new Dictionary<string, DavItem>();
        // TryAdd keeps the first item for a duplicate RelPath instead of throwing; Items is newest
        // first, so the newest copy wins.
        foreach (var i in value) d.TryAdd(i.RelPath, i);
        _index = d;
    }

    public DavItem? Item(string relPath) => _index.GetValueOrDefault(relPath);

    private bool _loadedOnce;
    private Dictionary<string, DavItem> _index = new();

    /// <summary>
    /// Reads the server once per process and then answers every later call from memory. The gallery,
    /// the map and the timelapse constructor all need the same set of photos, and re-reading ~20 000
    /// XML properties each time was the most expensive line of code in the block.
    /// </summary>
    public Task LoadIfNeededAsync(WebDavClient client) => _loadedOnce ? Task.CompletedTask : RefreshAsync(client);

    public async Task RefreshAsync(WebDavClient client)
    {
        // A refresh already running makes this return at once; callers are not told it skipped.
        if (Loading) return;
        Loading = true;
        try
        {
            var all = await client.ListRecursiveAsync("Photos");
            // IsMedia (not IsImage) so the video folder comes along too. The timelapse rules never see a
            // video — PhotosQuery.Apply narrows to stills first — but the movie maker's clips come out of
            // the same list, sorted newest first.
            Items = all.Where(i => i.IsMedia).OrderByDescending(i => i.Modified ?? default).ToList();
            // Set only on success, so after a failed first load LoadIfNeededAsync tries the server
            // again.
            _loadedOnce = true;
            LastError = null;
        }
        catch (Exception ex)
        {
            // Only shout if there is nothing on screen yet. A failed refresh after a delete (or a
            // momentary server hiccup) should not throw a scary banner over a library that is fine —
            // that is what read as "photos are gone".
            if (Items.Count == 0) LastError = TransportErrors.Describe(ex);
        }
        finally { Loading = false; }
    }

    /// <summary>Drops paths we just deleted from the current list, without another round trip.</summary>
    public void Remove(IEnumerable<string> paths)
    {
        var set = paths.ToHashSet();
        // Assigning a new list raises OnItemsChanged, which rebuilds the path index to match.
        Items = Items.Where(i => !set.Contains(i.RelPath)).ToList();
    }

    /// <summary>Forgets the cached list (map settings "reset").</summary>
    public void Reset()
    {
        // Clearing _loadedOnce makes the next LoadIfNeededAsync go back to the server.
        Items = Array.Empty<DavItem>();
        _loadedOnce = false;
        LastError = null;
    }
}
