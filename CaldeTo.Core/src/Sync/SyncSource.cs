namespace CaldeTo.Core.Sync;

/// <summary>One thing this PC keeps in the cloud: the photo library, filed by month under
/// <see cref="RemoteFolder"/>, or a PC folder mirrored under <see cref="PcFolders.RemoteRoot"/>.
/// Changed with <c>with</c> and handed back to <see cref="SyncCenter.Update"/>.</summary>
public sealed record SyncSource
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; init; }
    public SyncSourceKind Kind { get; init; }
    public bool IsPhotos => Kind == SyncSourceKind.Photos;
    /// <summary>The PC folder; empty for the photo library.</summary>
    public string LocalPath { get; init; } = "";
    public required string RemoteFolder { get; init; }
    public bool Enabled { get; init; } = true;
    public bool IncludeSubfolders { get; init; } = true;
    public bool IncludeVideos { get; init; } = true;
    public SyncMode Mode { get; init; }
    /// <summary>The folders the photo library is read from; null means the default ones.</summary>
    public IReadOnlyList<string>? PhotoFolders { get; init; }
}
