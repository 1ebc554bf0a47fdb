/*
 * Dates an item by its modification time, or the earliest possible date when missing, which yields
 * year 1.
 */
using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Albums;

internal static class AlbumItemExtensions
{
    public static DateTimeOffset AlbumDate(this DavItem item) => item.Modified ?? DateTimeOffset.MinValue;

    public static int LocalYear(this DateTimeOffset d) => d == DateTimeOffset.MinValue ? 1 : d.ToLocalTime().Year;
}
