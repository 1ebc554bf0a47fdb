using System.Globalization;
using System.IO;
using CaldeTo.Core.Files;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Files;

/// <summary>Display text and local names for the file list.</summary>
public static class FilesFormat
{
    public static string Modified(DateTimeOffset? date)
    {
        if (date is not { } d)
        {
            return "—";
        }
        // Shown in local time; the pattern follows the language, the month names the culture.
        var local = d.ToLocalTime().DateTime;
        var culture = Loc.Culture;
        var pattern = Loc.Language switch
        {
            "en" => "MMM d, yyyy 'at' h:mm tt",
            "eu" => "yyyy('e')'ko' MMM d('a'), H:mm",
            _ => "d MMM yyyy, H:mm",
        };
        return local.ToString(pattern, culture);
    }

    /// Windows refuses some characters, and trailing dots/spaces — they are replaced or trimmed.
    public static string LocalName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Trimming follows the replacement, so a name like "a. " becomes "a" and one of only dots
        // or spaces becomes empty.
        var cleaned = new string(name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).TrimEnd(' ', '.');
        // An emptied name becomes "_" so every segment stays a usable file name.
        return cleaned.Length is 0 ? "_" : cleaned;
    }

    /// The local path of a remote path under root, each segment made a legal file name.
    public static string LocalPath(string root, string relPath) => Path.Combine([root, ..RemotePath.Segments(relPath).Select(LocalName)]);
}

/// <summary>Temporary previews and exports, under the app's temporary folder.</summary>
public static class FilesTemp
{
    public static string Preview => Path.Combine(AppPaths.Temp, "CaldeToPreview");

    public static string PdfEdit => Path.Combine(AppPaths.Temp, "CaldeToPDFEdit");

    /// A path under the system's or the app's temporary folder.
    public static bool IsTemporary(string path)
    {
        // Both sides are made full paths first, so relative paths and ".." steps are resolved
        // before the prefix test.
        var full = Path.GetFullPath(path);
        return full.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(Path.GetFullPath(AppPaths.Temp), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Case-insensitive containment, compared in the current language's culture.</summary>
public static class TextMatch
{
    public static bool Contains(string text, string query)
        => Loc.Culture.CompareInfo.IndexOf(text, query, CompareOptions.IgnoreCase) >= 0;
}
