using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Files;

/// <summary>
/// The shell's icons as image sources, cached: a remote item's by its extension (or the folder
/// icon), a local path's by the path itself. Sizes are in view units and drawn at the screen's
/// scale. An icon the shell can't give is an empty image.
/// </summary>
public static class FileIconCache
{
    private static readonly Dictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource Icon(DavItem item, int px, double scale)
    {
        // The shell draws a type's icon from a file of that type: an empty stand-in file (or
        // folder) per extension, kept in the temp folder.
        var ext = item.IsFolder ? "" : Path.GetExtension(item.Name);
        var stand = Path.Combine(AppPaths.Ensure(Path.Combine(AppPaths.Temp, "icons")), item.IsFolder ? "folder" : "file" + ext);
        return Get("type:" + (item.IsFolder ? "/" : ext), stand, px, scale, () =>
        {
            if (item.IsFolder) Directory.CreateDirectory(stand);
            else if (!File.Exists(stand)) File.WriteAllBytes(stand, []);
        });
    }

    public static ImageSource LocalIcon(string path, int px, double scale) => Get("path:" + path, path, px, scale, null);

    private static ImageSource Get(string key, string path, int px, double scale, Action? prepare)
    {
        int side = Math.Max(16, (int)Math.Round(px * scale));
        key += "|" + side;
        if (Cache.TryGetValue(key, out var cached)) return cached;
        ImageSource image = new BitmapImage();
        try
        {
            prepare?.Invoke();
            if (ShellIcon(path, side) is { } pixels)
            {
                var bitmap = new WriteableBitmap(side, side);
                using (var stream = bitmap.PixelBuffer.AsStream()) stream.Write(pixels, 0, pixels.Length);
                bitmap.Invalidate();
                image = bitmap;
            }
        }
        catch (Exception ex) { Log.Write("Archivos", "icono: " + ex.Message); }
        Cache[key] = image;
        return image;
    }

    /// <summary>Premultiplied BGRA rows, top-down, of the shell's icon for <paramref name="path"/>.</summary>
    private static byte[]? ShellIcon(string path, int side)
    {
        var iid = typeof(IShellItemImageFactory).GUID;
        if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var factory) != 0 || factory is null) return null;
        try
        {
            if (factory.GetImage(new SIZE { cx = side, cy = side }, SIIGBF_ICONONLY, out var hbitmap) != 0) return null;
            try
            {
                var info = new BITMAPINFOHEADER { biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = side, biHeight = -side, biPlanes = 1, biBitCount = 32 };
                var pixels = new byte[side * side * 4];
                var dc = GetDC(IntPtr.Zero);
                try { return GetDIBits(dc, hbitmap, 0, (uint)side, pixels, ref info, 0) == side ? pixels : null; }
                finally { ReleaseDC(IntPtr.Zero, dc); }
            }
            finally { DeleteObject(hbitmap); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    private const int SIIGBF_ICONONLY = 0x4;

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE { public int cx, cy; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(SIZE size, int flags, out nint bitmap);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, nint bindContext, ref Guid riid, out IShellItemImageFactory? item);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(nint dc, nint bitmap, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER info, uint usage);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    [DllImport("user32.dll")]
    private static extern nint GetDC(nint window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint window, nint dc);
}
