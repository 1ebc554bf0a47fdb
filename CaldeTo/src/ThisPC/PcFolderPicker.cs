using CaldeTo.Core.Localization;
using CaldeTo.Core.Sync;

namespace CaldeTo.Views.ThisPC;

/// <summary>Picks folders of this PC and adds each one as a folder that syncs to the cloud.</summary>
public static class PcFolderPicker
{
    public static void Choose(string? start = null)
    {
        var folders = SystemPicker.Choose(chooseFolders: true, actionText: Loc.T("Añadir"),
            subtitle: Loc.T("Elige una carpeta del PC para guardarla en tu nube"), start);
        if (folders is null || folders.Count == 0) return;
        SyncCenter.Shared.AddFolders(folders);
    }
}
