namespace CaldeTo.Views.Albums;

/// How navigation requests an album: a user album by id, or a smart album.
internal sealed record AlbumRoute(Guid? User, SmartAlbum? Smart)
{
    /// <summary>
    /// Exactly one of User or Smart is set when built through these factories.
    /// </summary>
    public static AlbumRoute ForUser(Guid id) => new(id, null);
    public static AlbumRoute ForSmart(SmartAlbum s) => new(null, s);
}
