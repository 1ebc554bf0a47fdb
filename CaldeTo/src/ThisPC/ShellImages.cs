using Microsoft.UI.Xaml.Controls;
using CaldeTo.Views.Files;

namespace CaldeTo.Views.ThisPC;

/// <summary>
/// Windows' own icons for a local folder or file, and for the computer, drawn into an Image at the
/// screen's scale (through the shell icon cache of the file views). A path the shell can't resolve
/// leaves the image empty.
/// </summary>
public static class ShellImages
{
    /// <summary>The shell's "This PC" item.</summary>
    private const string ComputerFolder = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";

    public static void LoadComputerInto(Image image, int px) => LoadInto(image, ComputerFolder, px);

    public static void LoadInto(Image image, string path, int px) =>
        image.Source = string.IsNullOrEmpty(path) ? null : FileIconCache.LocalIcon(path, px, image.XamlRoot?.RasterizationScale ?? 1);
}
