/*
 * Opens a local path: an existing file goes to the preview window on the UI thread, and any other
 * path is handed to the shell, with launch failures ignored.
 */
using System.IO;
using Microsoft.UI.Xaml;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Views.Common;

public static class QuickPreview
{
    public static void Show(string localPath)
    {
        bool handled = false;
        ShowPartial(localPath, ref handled);
        if (!handled)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(localPath) { UseShellExecute = true }); } catch { }
        }
    }

    private static void ShowPartial(string localPath, ref bool handled)
    {
        if (!File.Exists(localPath)) return;
        UiThread.Run(() => QuickPreviewWindow.Present(localPath));
        handled = true;
    }
}
