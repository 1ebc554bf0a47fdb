/*
 * Checks DavPath's segment encoding, its round trip, and parent lookup.
 */
using CaldeTo.Core.WebDav;

namespace CaldeTo.Tests;

public class WebDavPathTests
{
    [Fact]
    public void Segments_are_percent_encoded_byte_by_byte_and_decode_back()
    {
        string rel = "Fotos/Año 2024/a+b#1.jpg";
        string encoded = DavPath.EncodeSegments(rel);

        // ñ becomes two UTF-8 bytes, space and # are escaped, + and slashes stay.
        Assert.Equal("Fotos/A%C3%B1o%202024/a+b%231.jpg", encoded);
        Assert.Equal(rel, DavPath.PercentDecode(encoded));
        Assert.Equal("Fotos/Año 2024", DavPath.ParentOf(rel));
    }
}
