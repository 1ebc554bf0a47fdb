/*
 * Turns a WebDAV PROPFIND multistatus stream into a list of DavItem in a single forward pass with
 * XmlReader. Per-response fields live in locals that are reset when each response element opens.
 * Element text collects in one buffer and is consumed by End when the element closes. End on a
 * response builds the item if its href lies under the user's files prefix. Malformed XML surfaces
 * as WebDavException.Parse().
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace CaldeTo.Core.WebDav;

/// <summary>Hardened PROPFIND multistatus parser: DTDs prohibited and processing
/// instructions ignored (anti-XXE), GPS only inside metadata-photos-gps.</summary>
internal static class MultistatusParser
{
    /// <summary>
    /// Items come out in document order. A response is dropped if its href is not valid
    /// percent-encoded UTF8 or lies outside the user's prefix.
    /// </summary>
    public static List<DavItem> Parse(Stream xml, string user)
    {
        var items = new List<DavItem>();
        // For example, user "bob" gives "/remote.php/dav/files/bob/". If the user contains "%20",
        // the decoded prefix holds a space instead; if decoding fails, the raw prefix is used.
        string prefix = $"/remote.php/dav/files/{user}/";
        // The user part of the prefix may be percent-encoded: compare against the
        // decoded form too.
        string decodedPrefix = DavPath.PercentDecode(prefix) ?? prefix;
        // These locals are shared with the local function End and describe the response currently
        // being read.
        string href = "";
        bool isFolder = false;
        long size = 0;
        DateTimeOffset? modified = null;
        string? contentType = null;
        string? cloudId = null;
        double? lat = null, lon = null;
        bool inGps = false;
        var text = new StringBuilder(64);

        // Prohibiting DTDs makes a DOCTYPE raise XmlException, which the catch below turns into a
        // parse error.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            XmlResolver = null,
        };
        try
        {
            using var reader = XmlReader.Create(xml, settings);
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        // Clearing text at every element start drops whitespace that sits between
                        // a parent and its child, so only leaf text reaches End.
                        text.Clear();
                        string name = Local(reader.Name);
                        switch (name)
                        {
                            case "response":
                                href = ""; isFolder = false; size = 0; modified = null; contentType = null;
                                lat = lon = null; cloudId = null; inGps = false;
                                break;
                            case "collection": isFolder = true; break;
                            case "metadata-photos-gps": inGps = true; break;
                        }
                        // A self-closing tag produces no EndElement, so End runs here; for an
                        // empty getcontenttype or cloud-id the empty text leaves the earlier value
                        // untouched.
                        if (reader.IsEmptyElement) End(name);
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.SignificantWhitespace:
                        text.Append(reader.Value);
                        break;
                    case XmlNodeType.EndElement:
                        End(Local(reader.Name));
                        break;
                }
            }
        }
        catch (XmlException)
        {
            throw WebDavException.Parse();
        }
        return items;

        // Matching ignores namespaces: "d:href" and "oc:href" both become "href".
        string Local(string qualified)
        {
            int i = qualified.LastIndexOf(':');
            return i >= 0 ? qualified[(i + 1)..] : qualified;
        }

        void End(string name)
        {
            string t = text.ToString().Trim();
            text.Clear();
            switch (name)
            {
                case "href": href = t; break;
                case "getcontentlength":
                    // An unparseable or missing length leaves the size at 0.
                    size = long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out long s) ? s : 0; break;
                case "getlastmodified":
                    // "r" is the RFC 1123 pattern; any other shape yields null.
                    modified = DateTimeOffset.TryParseExact(t, "r", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out var d) ? d : null;
                    break;
                case "getcontenttype": if (t.Length > 0) contentType = t; break;
                // Latitude and longitude count only inside metadata-photos-gps, because inGps is
                // set and cleared by that element.
                case "latitude": if (inGps) lat = double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double la) ? la : null; break;
                case "longitude": if (inGps) lon = double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double lo) ? lo : null; break;
                case "metadata-photos-gps": inGps = false; break;
                case "cloud-id": if (t.Length > 0) cloudId = t; break;
                case "response":
                    {
                        string? decoded = DavPath.PercentDecode(href);
                        if (decoded is null) break;
                        string relative;
                        // For example, "/remote.php/dav/files/bob/Photos/a%20b.jpg" decodes and
                        // strips to "Photos/a b.jpg".
                        if (decoded.StartsWith(decodedPrefix, StringComparison.Ordinal))
                            relative = decoded[decodedPrefix.Length..];
                        else if (decoded.StartsWith(prefix, StringComparison.Ordinal))
                            relative = decoded[prefix.Length..];
                        else
                            break;
                        // Folder hrefs end in '/', so "Photos/" becomes "Photos".
                        if (relative.EndsWith('/')) relative = relative[..^1];
                        relative = DavPath.Normalize(relative); // NFD (APFS) == NFC (WebDAV)
                        var item = new DavItem
                        {
                            RelPath = relative,
                            Name = DavPath.NameOf(relative),
                            IsFolder = isFolder,
                            Size = size,
                            Modified = modified,
                            ContentType = contentType,
                            CloudId = cloudId,
                        };
                        // Coordinates are attached only when both parsed and
                        // DavItem.IsValidCoordinate accepts the pair.
                        if (lat is { } latitude && lon is { } longitude && DavItem.IsValidCoordinate(latitude, longitude))
                            item = item with { Latitude = latitude, Longitude = longitude };
                        items.Add(item);
                        break;
                    }
            }
        }
    }
}
