using System.Globalization;
using System.IO.Compression;
using System.Text;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;

namespace CaldeTo.Views.Map;

/// <summary>
/// Names for a coordinate — "Almería, Andalucía, España" — looked up offline from a bundled table
/// (Views/Map/Content/places/places.tsv.gz: cities with their region and country, named in the app's
/// languages). Entirely local: no geocoding service, no stored place text to keep current.
/// </summary>
public static class PlaceNames
{
    private const double LocalityKm = 25;
    private const double RegionKm = 250;

    static readonly string[] Languages = ["es", "ca", "gl", "eu", "en"];
    private static Task<Table?>? _table;

    public static async Task<IReadOnlyList<string>> PartsAsync(double latitude, double longitude)
    {
        // Every caller shares one load task, so the table is read at most once. If the load fails,
        // the null result stays cached and every later lookup returns no parts.
        var table = await (_table ??= Task.Run(Load));
        // Non-finite coordinates would produce a NaN distance, so they return no parts instead.
        if (table is null || !double.IsFinite(latitude) || !double.IsFinite(longitude)) return [];

        (var city, var km) = Nearest(table, latitude, longitude);
        if (city is null || km > RegionKm) return [];

        // IndexOf gives -1 for a language outside Languages, and Max turns that into 0, so such
        // languages read as Spanish.
        var lang = Math.Max(0, Array.IndexOf(Languages, Loc.Language));
        var parts = new List<string>();
        // The city's own name is added only within 25 km. Region and country still apply out to
        // 250 km, so a remote photo gets "Andalucía, España" without a town.
        if (km <= LocalityKm) Add(Localized(city.Names, lang), parts);
        // Admin rows are keyed as "country.admin", matching the f[1] key of "A" lines in the
        // table.
        if (table.Admins.TryGetValue($"{city.Country}.{city.Admin}", out var region)) Add(Localized(region, lang), parts);
        // Country rows hold exactly one name per entry of Languages, so they are indexed directly,
        // with no fallback.
        if (table.Countries.TryGetValue(city.Country, out var country)) Add(country[lang], parts);
        return parts;
    }

    /// <summary>The parts joined — "Almería, Andalucía, España" — or null when there are none.</summary>
    public static async Task<string?> DescribeAsync(double latitude, double longitude)
    {
        var parts = await PartsAsync(latitude, longitude);
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    // Cities are bucketed in 1°×1° cells keyed by their floor indices; longitude wraps at ±180.

    /// <summary>
    /// The nearest city to (<paramref name="lat"/>, <paramref name="lon"/>): searches the surrounding
    /// cells ring by ring and stops once the best hit lies within the distance that the next ring is
    /// at least away (~111·cos(lat)·ring km).
    /// </summary>
    private static (City? City, double Km) Nearest(Table table, double lat, double lon)
    {
        City? best = null;
        var bestKm = double.MaxValue;
        var row = (int)Math.Floor(lat);
        var col = (int)Math.Floor(lon);
        const double kmPerRing = 111 * 1; // one degree
        // At most four rings (a 9×9-cell block) are searched. Past that the nearest hit found so
        // far is returned, or none if nothing was found.
        for (var ring = 0; ring <= 4; ring++)
        {
            for (var dr = -ring; dr <= ring; dr++)
                for (var dc = -ring; dc <= ring; dc++)
                {
                    // Only the cells on the ring's border are new; the inner cells were visited in
                    // earlier rings.
                    if (Math.Max(Math.Abs(dc), Math.Abs(dr)) != ring) continue;
                    // Column indices wrap into -180..179. For example, col 179 with dc 1 gives
                    // -180, so the cell across the antimeridian is found.
                    var key = (row + dr, ((col + dc + 180) % 360 + 360) % 360 - 180);
                    if (!table.Grid.TryGetValue(key, out var cell)) continue;
                    foreach (var city in cell)
                    {
                        var km = Haversine(lat, lon, city.Lat, city.Lon);
                        if (km < bestKm) { bestKm = km; best = city; }
                    }
                }
            // Everything beyond this ring is at least this far away; a winner inside it is final.
            var safe = ring * kmPerRing * Math.Max(0.2, Math.Cos(lat * Math.PI / 180));
            if (best is not null && bestKm <= safe) break;
        }
        return (best, bestKm);
    }

    private static double Haversine(double lat1, double lon1, double lat2, double lon2)
    {
        var dLat = (lat2 - lat1) * Math.PI / 180;
        var dLon = (lon2 - lon1) * Math.PI / 180;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // 12742.0176 km is twice the Earth's mean radius. Min(1) keeps rounding from pushing
        // Asin's argument past 1.
        return 12742.0176 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    private static string Localized(string[] names, int lang)
    {
        // names[0] is the default name, and languages start at names[1]. Missing or short columns
        // count as empty.
        string Pick(int i) => i + 1 < names.Length ? names[i + 1] : "";
        return Pick(lang) is { Length: >0 } language
            ? language
            : (lang is >= 1 and <= 3 ? Pick(0) is { Length: >0 } spanish ? spanish : names[0] : names[0]);
    }

    private static void Add(string? s, List<string> parts)
    {
        // Repeats are dropped, so a region named like its city or country appears only once.
        if (!string.IsNullOrWhiteSpace(s) && !parts.Contains(s)) parts.Add(s);
    }

    private sealed record City(double Lat, double Lon, string Country, string Admin, string[] Names);
    private sealed class Table
    {
        public required Dictionary<string, string[]> Countries;
        public required Dictionary<string, string[]> Admins;
        public required Dictionary<(int, int), List<City>> Grid;
    }

    private static Table? Load()
    {
        try
        {
            using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Views", "Map", "Content", "places", "places.tsv.gz"));
            using var reader = new StreamReader(new GZipStream(stream, CompressionMode.Decompress), Encoding.UTF8);
            var table = new Table
            {
                Countries = new Dictionary<string, string[]>(),
                Admins = new Dictionary<string, string[]>(),
                Grid = new Dictionary<(int, int), List<City>>(),
            };
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Blank lines and lines starting with '#' are skipped. Shorter or unrecognised
                // rows fall through every branch and are ignored.
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('\t');
                if (f[0] == "C" && f.Length >= 7) table.Countries[f[1]] = f[2..7];
                else if (f[0] == "A" && f.Length >= 8) table.Admins[f[1]] = f[2..8];
                else if (f.Length >= 10)
                {
                    // Coordinates are stored as integer ten-thousandths of a degree, so 368340
                    // becomes 36.834. A parse error aborts the whole load and the table becomes
                    // null.
                    var lat = int.Parse(f[0], CultureInfo.InvariantCulture) / 10000.0;
                    var lon = int.Parse(f[1], CultureInfo.InvariantCulture) / 10000.0;
                    var city = new City(lat, lon, f[2], f[3], f[4..10]);
                    // The cell key uses the same floor indices that Nearest probes.
                    var key = ((int)Math.Floor(lat), (int)Math.Floor(lon));
                    if (!table.Grid.TryGetValue(key, out var cell)) table.Grid[key] = cell = [];
                    cell.Add(city);
                }
            }
            return table;
        }
        catch (Exception ex)
        {
            // Any read or parse failure is logged, and place names are simply unavailable from
            // then on.
            Log.Write("Mapa", "tabla de lugares: " + ex.Message);
            return null;
        }
    }
}
