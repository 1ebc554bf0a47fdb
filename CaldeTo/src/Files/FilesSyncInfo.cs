using CaldeTo.Core.Sync;

namespace CaldeTo.Views.Files;

public static partial class FilesSyncInfo
{
    /// <summary>Every change of the sources' status (the sync center's Overall) reaches the rows through Changed.</summary>
    static FilesSyncInfo() => SyncCenter.Shared.PropertyChanged += (_, e) =>
    {
        if (e.PropertyName == nameof(SyncCenter.Overall)) NotifyChanged();
    };

    /// <summary>
    /// A folder that is no source's cloud folder leaves info untouched, so the caller sees null.
    /// </summary>
    private static void SourceForPartial(string remoteFolder, ref SyncFolderInfo? info)
    {
        var sources = SyncCenter.Shared;
        var source = sources.SourceForRemoteFolder(remoteFolder);
        if (source is null) return;

        // Paused (the app's, or this source's own switch off) reads as paused, not as its own status.
        var status = sources.Paused || !source.Enabled
            ? SyncStatus.PausedStatus
            : sources.Status(source.Id);
        // Only an active status gets the Active glyph and only a Paused phase the Paused glyph;
        // every other status falls back to Small.
        var kind = status.IsActive ? SyncGlyphKind.Active
            : status.Phase.Kind == SyncPhaseKind.Paused
                ? SyncGlyphKind.Paused
                : SyncGlyphKind.Small;
        // A Photos source shows no local path.
        info = new(source.Id, source.Name, source.IsPhotos ? null : source.LocalPath,
            kind, ThisPC.SyncUi.Symbol(status), ThisPC.SyncUi.TintColor(status), status.Headline);
    }

    /// <summary>
    /// Reads the root from PcFolders each time, so a changed root shows on the next read.
    /// </summary>
    private static void RemoteRootPartial(ref string? root)
        => root = PcFolders.RemoteRoot;
}
