namespace CaldeTo.Core.Albums;

/// <summary>An album the user made: its members are paths of the cloud. Kept by <see cref="AlbumStore"/>.</summary>
public sealed class UserAlbum
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public DateTimeOffset Created { get; init; } = DateTimeOffset.UtcNow;
    public List<string> Members { get; init; } = [];
    public string? CoverPath { get; set; }
    public DateTimeOffset? Updated { get; set; }

    /// <summary>The last change, or the creation when it has none: albums sort by it.</summary>
    public DateTimeOffset LastActivity => Updated ?? Created;
}
