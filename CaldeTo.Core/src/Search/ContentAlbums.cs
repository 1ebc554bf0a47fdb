namespace CaldeTo.Core.Search;

/// <summary>
/// The bridge through which the engine reads album compositions; the UI
/// registers the one implementation.
/// </summary>
public static class ContentAlbums
{
    /// <summary>
    /// Null until the UI registers its implementation.
    /// </summary>
    public static IContentAlbumSource? Source { get; set; }
}
