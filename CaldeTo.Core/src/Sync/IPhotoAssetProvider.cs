using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CaldeTo.Core.Sync
{
    // Access to the photo library: permission, change notifications, the asset
    // list, asset details, cloud identifiers and exporting an original.
    public interface IPhotoAssetProvider
    {
        /// <summary>
        /// Limited means access to only part of the library.
        /// </summary>
        PhotoAuthorization Authorization { get; }

        Task<PhotoAuthorization> RequestAccessAsync();

        /// <summary>
        /// Registers a handler to run when the photo library changes.
        /// </summary>
        void ObserveChanges(Action handler);

        List<AssetStub> AssetList(bool includeVideos);

        /// <summary>
        /// Turns the stubs from AssetList into full library assets.
        /// </summary>
        List<LibraryAsset> Details(IReadOnlyList<AssetStub> stubs);

        /// <summary>
        /// Maps local asset identifiers to their cloud identifiers.
        /// </summary>
        Dictionary<string, string> CloudIdentifiers(IReadOnlyList<string> ids);

        /// <summary>
        /// Exports the asset's original to a local file and returns its path with a flag, under the
        /// given cancellation token.
        /// </summary>
        Task<(string Path, bool IsTemporary)> ExportOriginalAsync(LibraryAsset asset, CancellationToken ct);
    }

    public enum PhotoAuthorization
    {
        NotDetermined,
        Restricted,
        Denied,
        Authorized,
        Limited
    }

    /// <summary>
    /// Values are set explicitly; reordering members would change the numbers behind them.
    /// </summary>
    public enum SyncActivityKind
    {
        Uploaded = 0,
        Renamed = 1,
        Deleted = 2,
        Skipped = 3,
        Failed = 4,
        Info = 5,
        // Sync = a file arrived or was uploaded; Conflict = one was set aside next to its
        // partner; Error = it could not be resolved.
        Sync = Uploaded,
        Conflict = 6,
        Error = Failed,
        Connect = 7,
        Disconnect = 8,
    }

    /// <summary>
    /// Numbered from one, so a zero stored value matches no state.
    /// </summary>
    public enum SyncEntryState
    {
        // Uploaded and the three reasons a sync left a photo out. Values start
        // at 1.
        Uploaded = 1,
        AlreadyThere = 2,
        Skipped = 3,
        Failed = 4
    }

    public enum SyncMode
    {
        Backup,
        Mirror
    }

    public enum SyncPhaseKind
    {
        Idle,
        Scanning,
        Syncing,
        Paused,
        Waiting,
        NeedsAccess,
        Error,
        // The names the views use for the same phases.
        UpToDate = Idle,
        Synced = Idle,
        Checking = Scanning,
        Attention = NeedsAccess,
        Warning = Waiting
    }

    public enum SyncSourceKind
    {
        Photos,
        Folder
    }
}
