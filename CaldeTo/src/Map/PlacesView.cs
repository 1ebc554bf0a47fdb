using System.Text.Json;
using Microsoft.UI.Xaml;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Photos;
using CaldeTo.Views.Albums;
using CaldeTo.Views.Common;
using CaldeTo.Views.Viewer;

namespace CaldeTo.Views.Map;

/// <summary>
/// The "Lugares" map of the Albums tab: every located photo of the library, clustered for the
/// region the web map shows. Each move of the map posts its region back and the clusters are
/// computed again; a tapped cluster opens the photos around it in the viewer.
/// </summary>
internal sealed class PlacesView : AlbumsScreen
{
    private readonly MapWebView _map = new("lugares");
    private List<MapAnno> _annos = [];
    private List<MapCluster> _clusters = [];
    private (MapRegion Region, double Columns)? _shown;

    public PlacesView()
    {
        ScreenTitle = Loc.T("Lugares");
        // While the library is still loading or the albums home is still reading the photos' GPS, the map takes them in as they come.
        _annos = Located();
        if (_annos.Count == 0 && !GeoIndexService.Shared.Indexing && !PhotoLibraryStore.Shared.Loading)
        {
            Content = new EmptyState { Glyph = "\uE707", TitleKey = "Aún no hay fotos con ubicación" };
            return;
        }
        Content = _map;
        _map.Message += OnMessage;
        _map.Failed += _ => Content = new EmptyState { Glyph = "\uE707", TitleKey = "No se pudo cargar el mapa" };
        Loaded += (_, _) => _map.Start((AlbumMapFit.FitRegion(_annos) ?? MapRegion.Default).Bounds);
        GeoIndexService.Shared.PropertyChanged += OnGeoChanged;
        PhotoLibraryStore.Shared.PropertyChanged += OnGeoChanged;
    }

    protected internal override void OnRemoved()
    {
        GeoIndexService.Shared.PropertyChanged -= OnGeoChanged;
        PhotoLibraryStore.Shared.PropertyChanged -= OnGeoChanged;
        _map.Close();
    }

    private static List<MapAnno> Located() => GeoIndexService.Shared.Located(PhotoLibraryStore.Shared.Items)
        .Select(l => new MapAnno(l.Item, l.Lat, l.Lon)).ToList();

    private void OnGeoChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(GeoIndexService.Revision) or nameof(PhotoLibraryStore.Items))) return;
        _annos = Located();
        if (_shown is var (region, columns)) PostClusters(region, columns);
    }

    private void PostClusters(MapRegion region, double columns)
    {
        _shown = (region, columns);
        _clusters = MapClustering.Compute(_annos, region, columns);
        _map.Post(new
        {
            Op = "clusters",
            Clusters = _clusters.Select(c => new { c.Id, Latitude = c.Lat, Longitude = c.Lon, c.Count, Thumb = MapWebView.ThumbUrl(c.Representative.RelPath) }),
        });
    }

    private void OnMessage(JsonElement message)
    {
        switch (message.TryGetProperty("type", out var type) ? type.GetString() : null)
        {
            case "region":
                PostClusters(new MapRegion(message.GetProperty("Latitude").GetDouble(), message.GetProperty("Longitude").GetDouble(),
                    message.GetProperty("SpanLat").GetDouble(), message.GetProperty("SpanLon").GetDouble()), message.GetProperty("Columns").GetDouble());
                break;
            case "cluster":
                var id = message.GetProperty("Id").GetString();
                if (_clusters.FirstOrDefault(c => c.Id == id) is not { } cluster) return;
                // The photos around the cluster: every located photo in the region that fits its members.
                var members = cluster.Members.ToHashSet();
                var around = AlbumMapFit.FitRegion(_annos.Where(a => members.Contains(a.Item)).ToList());
                var items = around is { } r ? MapClustering.InRegion(_annos, r) : cluster.Members.ToList();
                MediaViewer.Open(items, Math.Max(0, items.IndexOf(cluster.Representative)));
                break;
        }
    }
}
