using System;
using CaldeTo.Core.Sync;

namespace CaldeTo.Views.Files;

/// <summary>Describes one sync source as a Files row shows it: its <see cref="Id"/> and name,
/// its local folder, the glyph and tint of its status, and the status headline.</summary>
public sealed record SyncFolderInfo(
    Guid Id, string Name, string? LocalPath, SyncGlyphKind Kind, string Glyph, Windows.UI.Color? Tint, string Headline);

/// <summary>Tells the Files view which remote folders are sync roots and how to describe one.</summary>
public static partial class FilesSyncInfo
{
    /// <summary>The source whose synced copy is the folder at <paramref name="remoteFolder"/>, with
    /// the status it is in right now. Null when the folder isn't synced. Reads
    /// <see cref="SyncCenter.Shared"/>.</summary>
    public static SyncFolderInfo? SourceFor(string remoteFolder)
    {
        // Starts null so that when the partial method finds no source, the caller gets null for an
        // unsynced folder.
        SyncFolderInfo? info = null;
        SourceForPartial(remoteFolder, ref info);
        return info;
    }

    /// <summary>The drive's own remote root folder.</summary>
    public static string RemoteRoot
    {
        // The partial method is expected to always set the root; the null-forgiving return assumes
        // it did.
        get { string? root = null; RemoteRootPartial(ref root); return root!; }
    }

    /// <summary>Raised when the status of the sync sources changed.</summary>
    public static event Action Changed = null!;

    /// <summary>Raises <see cref="Changed"/>.</summary>
    public static void NotifyChanged() => Changed?.Invoke();
}
