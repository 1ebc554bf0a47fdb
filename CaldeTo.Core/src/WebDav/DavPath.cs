using System.Text;

namespace CaldeTo.Core.WebDav;

/// <summary>Pure path helpers for paths relative to the sync root.</summary>
public static class DavPath
{
    /// <summary>
    /// Sub-delims plus ':' and '@' stay raw in a path segment; '/' is left out so a name cannot add
    /// a segment.
    /// </summary>
    private const string PathAllowed = "-._~!$&'()*+,;=:@";
    private const string PreviewAllowed = "-._~/";

    /// <summary>macOS APFS stores UTF8 names as NFD; WebDAV/HTTP says NFC. Normalize
    /// EVERY name that comes from WebDAV (paths, CloudIds) so it matches the
    /// filesystem/DB.</summary>
    public static string Normalize(string s)
        => s.IsNormalized(NormalizationForm.FormC) ? s : s.Normalize(NormalizationForm.FormC);

    public static string Trim(string rel) => rel.Trim('/');

    public static string Join(string folder, string name)
    {
        folder = Trim(folder);
        // An empty or slash-only folder means the sync root, so no leading '/' is added.
        return folder.Length == 0 ? name : $"{folder}/{name}";
    }

    public static string NameOf(string rel)
    {
        rel = Trim(rel);
        int i = rel.LastIndexOf('/');
        return i >= 0 ? rel[(i + 1)..] : rel;
    }

    public static string ParentOf(string rel)
    {
        rel = Trim(rel);
        int i = rel.LastIndexOf('/');
        // A top-level name has the root "" as parent.
        return i >= 0 ? rel[..i] : "";
    }

    /// <summary>Encodes a single WebDAV segment (reserved chars *, spaces, non-ASCII...).</summary>
    public static string EncodeSegment(string segment) => Encode(segment, PathAllowed);

    /// <summary>Encodes each segment of a rel path.</summary>
    public static string EncodeSegments(string rel)
        => string.Join("/", rel.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(EncodeSegment));

    /// <summary>Encodes a preview path, keeping '/' raw.</summary>
    public static string EncodePreviewFile(string path) => Encode(path, PreviewAllowed);

    /// <summary>Conservative encoding: only letters/digits stay raw.</summary>
    public static string EncodeAlphanumeric(string s) => Encode(s, "");

    /// <summary>
    /// Works on UTF8 bytes, not chars, so non-ASCII text encodes byte by byte.
    /// </summary>
    private static string Encode(string s, string allowedPunctuation)
    {
        var sb = new StringBuilder(s.Length + 8);
        foreach (byte b in Encoding.UTF8.GetBytes(s))
        {
            char c = (char)b;
            // Only ASCII letters, digits and the allowed punctuation stay raw; every other byte,
            // including each byte of a multi-byte UTF8 character, becomes %XX. Example: "é" is C3
            // A9, so it encodes as "%C3%A9".
            if (b < 128 && (char.IsAsciiLetterOrDigit(c) || allowedPunctuation.IndexOf(c) >= 0))
                sb.Append(c);
            else
                sb.Append('%').Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    /// <summary>Decodes percent-encoding; null if it isn't valid UTF8 (item skipped).</summary>
    public static string? PercentDecode(string s)
    {
        // Strings without '%' are returned unchanged, even if they contain non-ASCII.
        if (s.IndexOf('%') < 0) return s;
        var bytes = new List<byte>(s.Length);
        byte[] raw = Encoding.UTF8.GetBytes(s); // non-ASCII input stays intact (ASCII bytes)
        for (int i = 0; i < raw.Length; i++)
        {
            if (raw[i] != '%') { bytes.Add(raw[i]); continue; }
            // A '%' needs two more bytes after it; "ab%4" is rejected rather than passed through.
            if (i + 2 >= raw.Length) return null; // truncated %
            static int Hex(byte b) => b switch
            {
                >= (byte)'0' and <= (byte)'9' => b - '0',
                >= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
                >= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
                _ => -1,
            };
            int hi = Hex(raw[i + 1]), lo = Hex(raw[i + 2]);
            if (hi < 0 || lo < 0) return null;
            bytes.Add((byte)(hi * 16 + lo));
            i += 2;
        }
        // Decoded bytes may form invalid UTF8, so the strict decoder throws and the item gets null
        // instead of replacement characters.
        try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString([.. bytes]); }
        catch (DecoderFallbackException) { return null; } // invalid UTF8
    }
}
