/*
 * Maps a file name's extension to a category through a case-insensitive table filled once by the
 * static constructor, then turns a category into a localized name or an icon glyph. Folder items
 * skip the table, and an unknown or missing extension falls to Generic, which shares the default
 * name and glyph.
 */
using CaldeTo.Core.Localization;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Core.Files;

public enum FileCategory { Generic, Folder, Image, Video, Audio, Pdf, Text, Code }

/// <summary>A file's kind from its extension: the category, its name and its icon.</summary>
public static class FileKind
{
    private static readonly Dictionary<string, FileCategory> ByExtension = new(StringComparer.OrdinalIgnoreCase);

    static FileKind()
    {
        // Later calls overwrite an extension already present, so an extension listed twice ends in
        // its last category.
        void Add(FileCategory c, params string[] exts) { foreach (var e in exts) ByExtension[e] = c; }
        Add(FileCategory.Image, "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff", "webp", "heic", "heif", "dng", "svg");
        Add(FileCategory.Video, "mp4", "mov", "m4v", "avi", "mkv", "webm", "hevc");
        Add(FileCategory.Audio, "mp3", "m4a", "aac", "wav", "flac", "ogg", "aiff");
        Add(FileCategory.Pdf, "pdf");
        Add(FileCategory.Text, "txt", "md", "csv", "log", "rtf");
        Add(FileCategory.Code, "cs", "js", "json", "xml", "html", "css", "py", "java", "c", "cpp", "h",
            "sh", "ps1", "yml", "yaml", "sql", "swift", "kt", "go", "rs", "php", "rb");
    }

    public static FileCategory Of(string fileName)
    {
        var ext = Path.GetExtension(fileName);
        // GetExtension keeps the leading dot, so it is sliced off: "Photo.JPG" yields "JPG", which
        // matches "jpg" and gives Image, while "notes" with no extension gives Generic.
        return ext.Length > 1 && ByExtension.TryGetValue(ext[1..], out var c) ? c : FileCategory.Generic;
    }

    /// <summary>
    /// Folders are checked first, so a folder named like "x.pdf" still reads as Folder.
    /// </summary>
    public static FileCategory Of(DavItem item) => item.IsFolder ? FileCategory.Folder : Of(item.Name);

    public static bool IsPdf(DavItem item) => !item.IsFolder && Of(item.Name) == FileCategory.Pdf;

    public static string DisplayName(FileCategory category) => category switch
    {
        FileCategory.Folder => Loc.T("Carpeta"),
        FileCategory.Image => Loc.T("Imagen"),
        FileCategory.Video => Loc.T("Vídeo"),
        FileCategory.Audio => Loc.T("Audio"),
        FileCategory.Pdf => Loc.T("Documento PDF"),
        FileCategory.Text => Loc.T("Texto"),
        FileCategory.Code => Loc.T("Código"),
        _ => Loc.T("Archivo"),
    };

    /// <summary>The Segoe Fluent Icons glyph of a category.</summary>
    public static string Glyph(FileCategory category) => category switch
    {
        FileCategory.Folder => "\uE8B7",
        FileCategory.Image => "\uEB9F",
        FileCategory.Video => "\uE714",
        FileCategory.Audio => "\uE8D6",
        FileCategory.Pdf => "\uEA90",
        FileCategory.Text => "\uE8A5",
        FileCategory.Code => "\uE943",
        _ => "\uE7C3",
    };
}
