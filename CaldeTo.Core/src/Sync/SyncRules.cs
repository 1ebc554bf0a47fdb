// Lo que el sync se salta — lista compartida por el motor, la ventana y los avisos.

namespace CaldeTo.Core.Sync;

public static class SyncRules
{
    // Paquetes de apps y bibliotecas: carpetas que se tratan como un todo y no se recorren.
    public static readonly HashSet<string> SkippedPackageExtensions = new (StringComparer.Ordinal) { "photoslibrary", "photolibrary", "migratedphotolibrary", "aplibrary", "photobooth", "musiclibrary", "tvlibrary", "imovielibrary", "theater", "fcpbundle", "logicx", "band", "app", "framework", "bundle", "plugin", "kext", "xcarchive", "dsym", "download" };
    public static readonly HashSet<string> SkippedDirectoryNames = new (StringComparer.Ordinal) { ".git", "node_modules", ".Trash" }; // repositorios, dependencias y la papelera, por nombre
    public static readonly HashSet<string> SkippedFileNames = new (StringComparer.Ordinal) { ".DS_Store", "Icon\r", ".localized" }; // Icon\r es el nombre del icono personalizado de Finder — 0x0D al final, que el filtro de carácter oculto no alcanza por sí solo
    /// <summary>
    /// Compared ignoring case, unlike the other sets, so "THUMBS.DB" matches too; this set is
    /// checked for both files and folders.
    /// </summary>
    public static readonly HashSet<string> SkippedWindowsNames = new (StringComparer.OrdinalIgnoreCase) { "desktop.ini", "Thumbs.db", "$RECYCLE.BIN" }; // las copias que Windows pone en CUALQUIER carpeta que abras — si suben, la nube las guarda
    public static readonly HashSet<string> SkippedExtensions = new (StringComparer.Ordinal) { "tmp", "part", "crdownload", "partial", "icloud", "swp" }; // restos de copia incompleta y basura de editor — icloud es el marcador de un archivo que solo está en iCloud

    /// <summary>
    /// Returns the text after the last dot in lower case, or empty when there is no dot or the dot
    /// is last; "Report.PDF" gives "pdf", "notes." gives "".
    /// </summary>
    public static string Extension(string name)
    {
        int lastDot = name.LastIndexOf('.');
        return lastDot >= 0 && lastDot < name.Length - 1
            ? name[(lastDot + 1)..].ToLowerInvariant()
            : "";
    }

    // Ficheros: lo oculto y lo temporal no.
    public static bool SkipsFileName(string name) => name.StartsWith('.') ||
                                                     name.StartsWith("~$", StringComparison.Ordinal) || // Office guarda su candado con este prefijo en cualquier extensión
                                                     SkippedFileNames.Contains(name) ||
                                                     SkippedWindowsNames.Contains(name) ||
                                                     SkippedExtensions.Contains(Extension(name));

    // No se entra: ocultas, repositorios internos, carpetas de sistema y los paquetes de apps.
    public static bool SkipsDirectory(string name) => name.StartsWith('.') ||
                                                      SkippedDirectoryNames.Contains(name) ||
                                                      SkippedWindowsNames.Contains(name) ||
                                                      SkippedPackageExtensions.Contains(Extension(name));

}
