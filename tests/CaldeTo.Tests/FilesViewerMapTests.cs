using CaldeTo.Views.Map;

namespace CaldeTo.Tests;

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
}
