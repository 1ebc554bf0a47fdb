using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;

namespace CaldeTo.Core.Sync;

/// <summary>
/// Things the Mac can browse on the PC: the well-known folders of the user's profile.
/// They are a mirror — Alsalix watches them and they are never modified.
///
/// Only paths under our own user profile are accepted: to send anywhere else (the whole
/// disk, a full drive, a particular folder) there is the folder import, which puts a copy
/// inside the managed zone instead of asking the Mac to read the disk directly.
/// </summary>
public static class PcFolders
{
    /// <summary>
    /// The whole computer, for building Backup PC/&lt;nombre&gt;.
    /// 1 = ComputerNameDnsHostname: the DNS host name, which can disagree with COMPUTERNAME.
    /// Falls back to Environment.MachineName when the call fails.
    /// </summary>
    public static string ComputerName { get; } = ResolveComputerName();

    /// <summary>
    /// Value of the COMPUTER_NAME_FORMAT member passed to GetComputerNameEx; other values return
    /// NetBIOS or fully qualified names instead.
    /// </summary>
    private const int ComputerNameDnsHostname = 1;

    /// <summary>
    /// The remote folder where this computer's backup lives. Backup PC for everything copied
    /// from Windows; Backup Mac stays empty on the drive but its name is shared.
    /// </summary>
    public static readonly string[] BackupRoots = ["Backup PC", "Backup Mac"];

    /// <summary>
    /// Folder name for the Mac: the backup root followed by the sanitized computer name.
    /// </summary>
    public static string RemoteRoot => BackupRoots[0] + "/" + Sanitize(ComputerName);

    /// <summary>
    /// The well-known folders. From the Shell, not Environment.GetFolderPath, because
    /// Documents, Pictures and the others can have been moved to any drive, and they're
    /// exactly what's worth backing up: a copy on the C: drive would die with it.
    /// </summary>
    public static readonly Suggestion[] AllSuggestions =
    [
        Suggestion.Desktop, Suggestion.Documents, Suggestion.Pictures, Suggestion.Downloads
    ];

    /// <summary>
    /// The order matches AllSuggestions; PathOf maps any value it does not list explicitly to
    /// Downloads.
    /// </summary>
    public enum Suggestion
    {
        Desktop,
        Documents,
        Pictures,
        Downloads
    }

    /// <summary>Wide string only.</summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

    /// <summary>
    /// Layout must match the native SHFILEINFOW exactly, including the fixed 260 and 80 character
    /// buffers, or the Shell writes past the fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        [MarshalAs(UnmanagedType.U4)] public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    private const uint SHGFI_DISPLAYNAME = 0x200;

    /// <summary>
    /// Name as Windows itself shows it: translated — “Imágenes” — or with the name the
    /// user gave it, not the internal “Pictures” that will be synced otherwise.
    /// </summary>
    public static string DisplayName(string path)
    {
        try
        {
            SHFILEINFO info = default;
            // A zero return means the Shell found nothing; a blank display name is treated the
            // same so the fallback below applies.
            if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_DISPLAYNAME)
                != IntPtr.Zero && !string.IsNullOrWhiteSpace(info.szDisplayName))
                return info.szDisplayName;
        }
        catch { }

        // Without a Shell name, the folder's own name, or the path itself.
        string folder = Path.GetFileName(path.TrimEnd('\\'));
        // A drive root such as "D:\" has no file name after trimming, so the path itself is
        // returned.
        return string.IsNullOrEmpty(folder) ? path : folder;
    }

    // Well-known folder ids (FOLDERID_*).
    private static readonly Guid FolderDesktop = new("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
    private static readonly Guid FolderDocuments = new("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
    private static readonly Guid FolderPictures = new("33E28130-4E1E-4676-835A-98395C3BC3BB");
    private static readonly Guid FolderDownloads = new("374DE290-123F-4565-9164-39C4925E467B");
    private static readonly Guid FolderCameraRoll = new("AB5FB87B-7CE2-4F83-915D-550846C9537B");

    /// <summary>
    /// Where a suggestion actually points right now, not where it pointed the first time:
    /// the user may have redirected it since.
    /// </summary>
    public static string PathOf(Suggestion s) => s switch
    {
        Suggestion.Desktop => KnownFolder(FolderDesktop),
        Suggestion.Documents => KnownFolder(FolderDocuments),
        Suggestion.Pictures => KnownFolder(FolderPictures),
        _ => KnownFolder(FolderDownloads),
    };

    /// <summary>Where the user's pictures actually live.</summary>
    public static string? PicturesPath => KnownFolder(FolderPictures);

    /// <summary>Windows' camera-import folder, when the machine has one.</summary>
    public static string? CameraRollPath => KnownFolder(FolderCameraRoll);

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetComputerNameEx(
        int type, StringBuilder buffer, ref uint size);

    /// <summary>
    /// Current path of a well-known folder, standardized, or null when the Shell cannot
    /// resolve it.
    /// </summary>
    private static string? KnownFolder(Guid id)
    {
        try
        {
            // Any non-zero HRESULT means the folder is not defined or not resolvable here, for
            // example Camera Roll on machines without it.
            if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out nint ptr) != 0)
                return null;

            // The Shell allocates the string with CoTaskMemAlloc, so it is freed here even when
            // Standardize throws.
            try { return Standardize(Marshal.PtrToStringUni(ptr) ?? ""); }
            finally { Marshal.FreeCoTaskMem(ptr); }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Canonical spelling of a local path: the full path, with trailing slashes cut.
    /// A drive root keeps its slash.
    /// </summary>
    public static string Standardize(string path)
    {
        // Null and empty pass through unchanged so callers can standardize optional paths.
        if (string.IsNullOrEmpty(path)) return path;
        // An invalid path keeps its original spelling instead of failing the whole call.
        try { path = Path.GetFullPath(path); } catch { }

        string? root = Path.GetPathRoot(path);
        // "C:\" equals its root and keeps the slash; trimming it to "C:" would mean the current
        // directory on that drive.
        if (root != null && string.Equals(path, root, System.StringComparison.OrdinalIgnoreCase))
            return path;
        return path.TrimEnd('\\', '/');
    }
    /// <summary>
    /// Appending a separator stops "C:\Users\Ann" from counting as inside "C:\Users\An"; a path
    /// equal to outer is not inside it.
    /// </summary>
    public static bool IsInside(string inner, string outer)
        => inner.StartsWith(outer.TrimEnd('\\') + "\\", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Case-insensitive ordinal comparison, as Windows paths are; both sides should already be
    /// standardized.
    /// </summary>
    public static bool SamePath(string a, string b)
        => string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>DNS host name of this computer, or the machine name when it cannot be read.</summary>
    private static string ResolveComputerName()
    {
        try
        {
            // In and out: on input the buffer capacity in characters, on success the length
            // written.
            uint size = 256;
            var buf = new StringBuilder((int)size);
            if (GetComputerNameEx(ComputerNameDnsHostname, buf, ref size) && buf.Length > 0)
                return buf.ToString();
        }
        catch { }

        // Also used when the call succeeds with an empty name.
        return System.Environment.MachineName;
    }

    /// <summary>
    /// Characters FileProvider folder paths cannot carry, replaced by '-'. An empty result
    /// becomes "PC". Normalised to NFC, so the same name always resolves to the same folder.
    /// </summary>
    public static string Sanitize(string name)
    {
        // Each invalid character becomes one '-', so "A:B" yields "A-B" and the length is
        // preserved before trimming.
        var sb = new StringBuilder(name.Length);
        const string invalid = "/\\:*?\"<>|";
        foreach (char c in name)
            sb.Append(invalid.IndexOf(c) >= 0 ? '-' : c);
        var s = sb.ToString().Trim();
        // Whitespace-only names become "PC" as well, since trimming happens first.
        return (s.Length == 0 ? "PC" : s).Normalize(System.Text.NormalizationForm.FormC);
    }
}
