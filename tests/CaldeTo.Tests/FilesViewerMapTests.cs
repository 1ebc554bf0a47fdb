/*
 * Checks place lookup in two ways. PlaceNames turns a coordinate into town, region and country
 * parts. GeoIndexService reads a photo's GPS tags from the cloud and records the coordinate in
 * geoindex.json under the app's caches folder. The second test writes a real JPEG into the test
 * cloud and also lists an item that was never written, so one read succeeds and the other fails.
 */
using ImageMagick;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Photos;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Map;

namespace CaldeTo.Tests;

/// <summary>
/// Tests in one xUnit collection don't run in parallel with each other, so this class doesn't
/// overlap the others that share app data.
/// </summary>
[Collection(AppDataCollection.Name)]
public class FilesViewerMapTests
{
    [Fact]
    public async Task Place_names_come_from_the_shipped_table_by_distance()
    {
        // In town: city, region and country.
        Assert.Equal("Almería, Andalusia, España", await PlaceNames.DescribeAsync(36.84, -2.46));
        // Between 25 and 250 km from the nearest town: no town, region and country still apply.
        Assert.Equal(["Andalusia", "España"], await PlaceNames.PartsAsync(36.3, -3.6));
        // Open sea, far from any town.
        Assert.Null(await PlaceNames.DescribeAsync(30, -40));
    }

    [Fact]
    public async Task A_photo_gets_its_place_from_its_first_bytes_and_one_that_could_not_be_read_is_not_stored_as_placeless()
    {
        using var host = new CoreInfraHost();
        // The random suffix keeps the paths unique, because GeoIndexService.Shared and its saved
        // file outlive a single test.
        var name = "gps-" + Guid.NewGuid().ToString("N");
        using (var image = new MagickImage(MagickColors.SeaGreen, 64, 64))
        {
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.GPSLatitudeRef, "N");
            // 36 + 50/60 + 24/3600 = 36.84. With "W" on the longitude, 2 + 27/60 + 36/3600 = 2.46
            // becomes −2.46. These are the values asserted below.
            exif.SetValue(ExifTag.GPSLatitude, [new Rational(36, 1), new Rational(50, 1), new Rational(24, 1)]);
            exif.SetValue(ExifTag.GPSLongitudeRef, "W");
            exif.SetValue(ExifTag.GPSLongitude, [new Rational(2, 1), new Rational(27, 1), new Rational(36, 1)]);
            image.SetProfile(exif);
            image.Write(Path.Combine(host.Cloud.Root, name + ".jpg"));
        }
        var located = new DavItem { RelPath = name + ".jpg", Name = name + ".jpg" };
        // Listed, but gone from the server by the time its bytes are asked for.
        var unread = new DavItem { RelPath = name + "-b.jpg", Name = name + "-b.jpg" };
        var geo = GeoIndexService.Shared;

        await geo.EnsureIndexedAsync(host.Client(), [located, unread]);

        Assert.Equal(36.84, geo.Coordinate(located)!.Value.Latitude, 2);
        Assert.Equal(-2.46, geo.Coordinate(located)!.Value.Longitude, 2);
        var saved = Path.Combine(AppPaths.Caches, "geoindex.json");
        // Waits until the save includes the located photo, so the absence of the unread one is
        // checked in a file that has really been written.
        await CoreInfraHost.Until(() => File.Exists(saved) && File.ReadAllText(saved).Contains(located.RelPath));
        Assert.DoesNotContain(unread.RelPath, File.ReadAllText(saved));
    }
}
