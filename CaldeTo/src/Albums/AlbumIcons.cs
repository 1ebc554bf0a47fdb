using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CaldeTo.Views.Albums;

/// <summary>
/// Draws an <see cref="AlbumIcon"/> with the Segoe Fluent Icons glyph closest to its symbol. The
/// symbols with no glyph in the font get a blank placeholder of the same size.
/// </summary>
internal static class AlbumIcons
{
    public static FrameworkElement Create(AlbumIcon icon, double size, Brush foreground) => Glyph(icon) is { } glyph
        ? Ui.Glyph(glyph, size, foreground)
        : new Grid { Width = size, Height = size, IsHitTestVisible = false };

    private static string? Glyph(AlbumIcon icon) => icon switch
    {
        AlbumIcon.AlbumAdd => "\uECC8",
        AlbumIcon.Buildings => "\uE825",
        AlbumIcon.Calendar => "\uE787",
        AlbumIcon.Car => "\uE804",
        AlbumIcon.Chip => "\uE9F5",
        AlbumIcon.Clock => "\uE823",
        AlbumIcon.DocumentText => "\uE8A5",
        AlbumIcon.Family => "\uE716",
        AlbumIcon.Heart => "\uEB52",
        AlbumIcon.History => "\uE81C",
        AlbumIcon.Leaf => "\uE8BE",
        AlbumIcon.Map => "\uE707",
        AlbumIcon.MoreCircle => "\uE712",
        AlbumIcon.Panorama => "\uE799",
        AlbumIcon.People => "\uE77B",
        AlbumIcon.Phone => "\uE8EA",
        AlbumIcon.Sparkle => "\uE734",
        AlbumIcon.SubtractCircle => "\uECC9",
        AlbumIcon.VideoClip => "\uE714",
        // Balloon, Beach, Food, Mountain, Paw, Snowflake and SunsetLow have no glyph in the font.
        _ => null,
    };
}
