using System.Net;
using ImageMagick;
using CaldeTo.Core.Photos;
using CaldeTo.Core.WebDav;
using CaldeTo.Stubs;
using CaldeTo.Views.Viewer;

namespace CaldeTo.Tests;

[Collection(AppDataCollection.Name)]
public class FilesViewerViewerTests
{
    [Fact]
    public async Task A_video_streams_through_the_loopback_proxy_by_range_and_only_under_its_token()
    {
        using var cloud = new WebDavCloud("ana" + Random.Shared.Next(100000), "app-pass-1");
        // Each byte equals its own offset, so a returned range can be checked by value.
        File.WriteAllBytes(Path.Combine(cloud.Root, "clip.mp4"), Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
        using var client = new WebDavClient(new DavAuth(cloud.BaseUrl, cloud.User, cloud.Password));
        // The item's name is the only link from the proxy URI to the file. The client carries the
        // credentials used on the cloud side.
        var uri = MediaStreamProxy.Shared.UriFor(client, new DavItem { RelPath = "clip.mp4", Name = "clip.mp4" });
        using var http = new HttpClient();

        // The player seeks: the range goes to the cloud and its partial answer comes back.
        using var seek = new HttpRequestMessage(HttpMethod.Get, uri) { Headers = { Range = new(10, 13) } };
        // HTTP ranges are inclusive, so 10–13 returns four bytes, 10 through 13.
        using var part = await http.SendAsync(seek);
        Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
        Assert.Equal([10, 11, 12, 13], await part.Content.ReadAsByteArrayAsync());

        // Another token on the same route, or the route after sign-out, gets nothing.
        var token = uri.Segments[1].TrimEnd('/');
        // The fake token keeps the real token's length and changes only its characters, so only
        // the token check can refuse it.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(uri.AbsoluteUri.Replace(token, new string('0', token.Length)))).StatusCode);
        MediaStreamProxy.Shared.ForgetAll();
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(uri)).StatusCode);
    }

    [Fact]
    public async Task Photo_details_come_from_the_first_128_KB_on_the_server()
    {
        using var cloud = new WebDavCloud("ana" + Random.Shared.Next(100000), "app-pass-1");
        using (var image = new MagickImage(MagickColors.SkyBlue, 400, 300))
        {
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.Make, "SONY");
            exif.SetValue(ExifTag.Model, "ILCE-7M3");
            // 28/10 shows as ƒ/2.8. Together with 1/250 s and ISO 400 it forms the exposure line
            // asserted below.
            exif.SetValue(ExifTag.FNumber, new Rational(28, 10));
            exif.SetValue(ExifTag.ExposureTime, new Rational(1, 250));
            exif.SetValue(ExifTag.ISOSpeedRatings, [(ushort)400]);
            exif.SetValue(ExifTag.GPSLatitudeRef, "N");
            exif.SetValue(ExifTag.GPSLatitude, [new Rational(36, 1), new Rational(50, 1), new Rational(24, 1)]);
            exif.SetValue(ExifTag.GPSLongitudeRef, "W");
            exif.SetValue(ExifTag.GPSLongitude, [new Rational(2, 1), new Rational(27, 1), new Rational(36, 1)]);
            // Orientation 6 is set both in the EXIF and on the image, so the written file carries
            // it. The stored 400 × 300 then reports as 300 × 400.
            exif.SetValue(ExifTag.Orientation, (ushort)6);
            image.Orientation = OrientationType.RightTop;
            image.SetProfile(exif);
            image.Write(Path.Combine(cloud.Root, "foto.jpg"));
        }
        using var client = new WebDavClient(new DavAuth(cloud.BaseUrl, cloud.User, cloud.Password));

        var details = (await ViewerFileDetails.ReadHeaderAsync(client, "foto.jpg", default))!;
        // Turned a quarter (orientation 6), the photo shows upright.
        Assert.Equal("300 × 400", details.Dimensions);
        Assert.Equal("SONY ILCE-7M3", details.Camera);
        Assert.Equal("ƒ/2.8  ·  1/250 s  ·  ISO 400", details.Exposure);
        // The same GPS tags as the map test, 36°50′24″ N and 2°27′36″ W, give 36.84 and −2.46.
        Assert.Equal(36.84, details.Coordinate!.Value.Lat, 2);
        Assert.Equal(-2.46, details.Coordinate!.Value.Lon, 2);
    }
}
