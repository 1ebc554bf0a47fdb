using System.Runtime.InteropServices;

namespace CaldeTo.Views.ThisPC;

/// <summary>
/// The system's own file and folder picker (IFileOpenDialog), modal over the main window. Several
/// items can be chosen; null when the picker is dismissed.
/// </summary>
public static class SystemPicker
{
    public static IReadOnlyList<string>? Choose(bool pickFolders, string button) =>
        Choose(chooseFolders: pickFolders, actionText: button, subtitle: null, startPath: null);

    public static IReadOnlyList<string>? Choose(bool chooseFolders, string actionText, string? subtitle, string? startPath)
    {
        var dialog = (IFileOpenDialog)new FileOpenDialog();
        try
        {
            dialog.GetOptions(out var options);
            options |= FOS_ALLOWMULTISELECT | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST;
            if (chooseFolders) options |= FOS_PICKFOLDERS;
            dialog.SetOptions(options);
            dialog.SetOkButtonLabel(actionText);
            if (subtitle is not null) dialog.SetTitle(subtitle);
            if (!string.IsNullOrEmpty(startPath) && Directory.Exists(startPath))
            {
                var iid = typeof(IShellItem).GUID;
                if (SHCreateItemFromParsingName(startPath, IntPtr.Zero, ref iid, out var folder) == 0)
                    dialog.SetFolder(folder);
            }
            // Cancel comes back as an error HRESULT, the same as any failure to show.
            if (dialog.Show(App.Current.MainWindow?.Hwnd ?? IntPtr.Zero) != 0) return null;
            dialog.GetResults(out var items);
            items.GetCount(out var count);
            var paths = new List<string>((int)count);
            for (uint i = 0; i < count; i++)
            {
                items.GetItemAt(i, out var item);
                item.GetDisplayName(SIGDN_FILESYSPATH, out var path);
                paths.Add(path);
            }
            return paths;
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }

    private const uint FOS_PICKFOLDERS = 0x20, FOS_FORCEFILESYSTEM = 0x40, FOS_ALLOWMULTISELECT = 0x200, FOS_PATHMUSTEXIST = 0x800;
    private const uint SIGDN_FILESYSPATH = 0x80058000;

    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    private class FileOpenDialog { }

    // Only the called members are typed; the others hold their vtable slots.
    [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [PreserveSig] int Show(IntPtr owner);
        void SetFileTypes(); void SetFileTypeIndex(); void GetFileTypeIndex(); void Advise(); void Unadvise();
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder();
        void SetFolder(IShellItem item);
        void GetFolder(); void GetCurrentSelection(); void SetFileName(); void GetFileName();
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel(); void GetResult(); void AddPlace(); void SetDefaultExtension(); void Close();
        void SetClientGuid(); void ClearClientData(); void SetFilter();
        void GetResults(out IShellItemArray items);
    }

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(); void GetParent();
        void GetDisplayName(uint kind, [MarshalAs(UnmanagedType.LPWStr)] out string name);
    }

    [ComImport, Guid("b63ea76d-1f85-456f-a19c-48159efa858b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemArray
    {
        void BindToHandler(); void GetPropertyStore(); void GetPropertyDescriptionList(); void GetAttributes();
        void GetCount(out uint count);
        void GetItemAt(uint index, out IShellItem item);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext, ref Guid riid, out IShellItem item);
}
