/*
 * Builds the Albums-grid map card: a map view that ignores pointer input, with a dark top
 * gradient, a headline, a subtitle and a round glyph pill stacked over it. Once loaded, the map
 * starts on fallback bounds. Update rewrites the subtitle on every call, but posts the places and
 * a fit message to the map only when a coarse signature of the places has changed. Release closes
 * the map view.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Localization;
using CaldeTo.Views.Albums;

namespace CaldeTo.Views.Map;

/// <summary>
/// The "Mapa" quick access for the Albums grid: a non-interactive map of the located photos under a
/// headline, the count of located photos and an open affordance.
/// </summary>
internal sealed class PlacesCard : Grid
{
    private readonly MapWebView _map = new("tarjeta") { IsHitTestVisible = false };
    private readonly TextBlock _subtitle;
    private string _signature = "";

    public PlacesCard()
    {
        RoundedClip.Apply(this, 22);
        Background = AlbumsPalette.Resource("SolidBackgroundFillColorSecondaryBrush");

        Children.Add(_map);
        Children.Add(new Border // headline legibility wash at the top
        {
            Background = AlbumsPalette.Vertical((0, AlbumsPalette.Black(0.55)), (0.5, Colors.Transparent)),
            IsHitTestVisible = false,
        });
        var content = new Grid { Padding = new Thickness(16), VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var copy = new StackPanel { Spacing = 2 };
        var headline = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        headline.Children.Add(AlbumIcons.Create(AlbumIcon.Map, 17, new SolidColorBrush(Colors.White)));
        headline.Children.Add(Ui.Text(Loc.T("Mapa"), 17, FontWeights.SemiBold, new SolidColorBrush(Colors.White), 1));
        copy.Children.Add(headline);
        _subtitle = Ui.Text("", 13, FontWeights.Medium, AlbumsPalette.Solid(Colors.White, 0.9), 1);
        copy.Children.Add(_subtitle);
        content.Children.Add(copy);
        var pill = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
            Background = MemoriesHero.DarkGlass(),
            Child = StackedAlbumCard.Center(Ui.Glyph("\uE8A7", 13, new SolidColorBrush(Colors.White), FontWeights.Bold)),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(pill, 1);
        content.Children.Add(pill);
        Children.Add(content);

        // Fit of an empty list yields the fixed MapRegion bounds, so the map opens on that region
        // until Update sends real places.
        Loaded += (_, _) => _map.Start(Fit([]));
    }

    public void Update(IReadOnlyList<AlbumsHomeData.Place> places, int locatedCount)
    {
        _subtitle.Text = locatedCount > 0
            ? Loc.F("%lld fotos con ubicación", locatedCount)
            : Loc.T("Aún no hay fotos con ubicación");
        // Coordinates are scaled by ten and truncated toward zero. For example, Count 3 at
        // 36.8381, -2.4597 gives "3@368,-24". Moves smaller than about a tenth of a degree
        // therefore keep the same signature and post nothing.
        var signature = string.Join("|", places.Select(p => p.Count + "@" + (int)(p.Latitude * 10) + "," + (int)(p.Longitude * 10)));
        // Returning here skips only the map messages; the subtitle above has already been
        // refreshed.
        if (signature == _signature) return;
        _signature = signature;
        // Bounds are computed from the same list just posted, so the fit frames exactly those
        // places.
        var bounds = Fit(places);
        _map.Post(new { Op = "places", Places = places.Select(p => new { Latitude = p.Latitude, Longitude = p.Longitude, Count = p.Count }) });
        _map.Post(new { Op = "fit", South = bounds.South, West = bounds.West, North = bounds.North, East = bounds.East, Animate = 0 });
    }

    /// <summary>
    /// With places, the bounds come from AlbumMapFit.Rect over their coordinates; with none, from
    /// the fixed fallback region.
    /// </summary>
    private static MapBounds Fit(IReadOnlyList<AlbumsHomeData.Place> places) => places.Count > 0
        ? AlbumMapFit.Rect(places.Select(p => (p.Latitude, p.Longitude)), 0.45, 0.18, 60000)
        : new MapRegion(40.2, -3.5, 9, 9).Bounds;

    public void Release() => _map.Close();
}
