/*
 * Maps each content category to a localized title, classifier labels, icon, tint and lowercase
 * key, and maps a classifier label back to its category. The reverse lookup and the label set are
 * built once from All by walking each category's label list. Every switch sends unlisted values to
 * its last arm, so any value besides the ten named ones gets the children's title, labels, icon
 * and tint.
 */
namespace CaldeTo.Views.Albums;

internal static class ContentCategories
{
    /// One familiar word for the category, localized.
    public static string Title(this ContentCategory c) => Core.Localization.Loc.T(
        c switch
        {
            ContentCategory.Beach => "Playa",
            ContentCategory.Mountain => "Montaña",
            ContentCategory.Snow => "Nieve",
            ContentCategory.Nature => "Naturaleza",
            ContentCategory.City => "Ciudad",
            ContentCategory.Sunset => "Atardeceres",
            ContentCategory.Food => "Comida",
            ContentCategory.Pets => "Mascotas",
            ContentCategory.Cars => "Coches",
            ContentCategory.Parties => "Fiestas",
            _ => "Niños",
        });

    /// The classifier labels that count as this category. Several synonyms each,
    /// because the classifier's label is whatever it was trained to say on that
    /// picture, not the word we wanted.
    public static string[] Identifiers(this ContentCategory c) => c switch
    {
        ContentCategory.Beach => ["beach", "shore", "ocean"],
        ContentCategory.Mountain => ["mountain", "hill", "hiking"],
        ContentCategory.Snow => ["snow"],
        ContentCategory.Nature => ["forest", "tree", "lake", "river", "waterfall", "park", "garden", "flower"],
        ContentCategory.City => ["cityscape", "building", "monument", "castle"],
        ContentCategory.Sunset => ["sunset_sunrise"],
        ContentCategory.Food => ["food", "cake"],
        ContentCategory.Pets => ["dog", "cat"],
        ContentCategory.Cars => ["car", "automobile"],
        ContentCategory.Parties => ["celebration", "birthday_cake", "christmas_tree", "concert"],
        _ => ["baby", "child"],
    };

    public static AlbumIcon Icon(this ContentCategory c) => c switch
    {
        ContentCategory.Beach => AlbumIcon.Beach,
        ContentCategory.Mountain => AlbumIcon.Mountain,
        ContentCategory.Snow => AlbumIcon.Snowflake,
        ContentCategory.Nature => AlbumIcon.Leaf,
        ContentCategory.City => AlbumIcon.Buildings,
        ContentCategory.Sunset => AlbumIcon.SunsetLow,
        ContentCategory.Food => AlbumIcon.Food,
        ContentCategory.Pets => AlbumIcon.Paw,
        ContentCategory.Cars => AlbumIcon.Car,
        ContentCategory.Parties => AlbumIcon.Balloon,
        _ => AlbumIcon.Family,
    };

    public static Tint Tint(this ContentCategory c) => c switch
    {
        ContentCategory.Beach => Albums.Tint.Cyan,
        ContentCategory.Mountain => Albums.Tint.Brown,
        ContentCategory.Snow => Albums.Tint.Teal,
        ContentCategory.Nature => Albums.Tint.Green,
        ContentCategory.City => Albums.Tint.Indigo,
        ContentCategory.Sunset => Albums.Tint.Orange,
        ContentCategory.Food => Albums.Tint.Red,
        ContentCategory.Pets => Albums.Tint.Mint,
        ContentCategory.Cars => Albums.Tint.Blue,
        ContentCategory.Parties => Albums.Tint.Pink,
        _ => Albums.Tint.Yellow,
    };

    /// <summary>
    /// Holds the enum's values in underlying-value order, which fixes the walk order for ByLabel
    /// and AllIdentifiers.
    /// </summary>
    public static readonly ContentCategory[] All = Enum.GetValues<ContentCategory>();

    /// Minimum classifier confidence to call a photo this category.
    public const float MinConfidence = 0.45f;

    /// <summary>
    /// Gives the lowercased enum name: Beach becomes "beach", which SmartAlbum uses in its content
    /// album ids.
    /// </summary>
    public static string Raw(this ContentCategory c) => c.ToString().ToLowerInvariant();

    /// <summary>
    /// Declared after All on purpose, because static initializers run in declaration order; moved
    /// above All, BuildByLabel would loop over a null array and throw.
    /// </summary>
    static readonly Dictionary<string, ContentCategory> ByLabel = BuildByLabel();

    static Dictionary<string, ContentCategory> BuildByLabel()
    {
        // Ordinal comparison is case-sensitive, so the classifier's label must match the lowercase
        // identifiers exactly: "dog" finds Pets, "Dog" finds nothing.
        var map = new Dictionary<string, ContentCategory>(StringComparer.Ordinal);
        // TryAdd keeps the first category seen, so a label listed under two categories would
        // resolve to the one earlier in All instead of throwing on the duplicate key.
        foreach (var c in All)
            foreach (var id in c.Identifiers())
                map.TryAdd(id, c);
        return map;
    }

    /// <summary>
    /// Returns null for any label outside every category's list: "cat" gives Pets, "tree" gives
    /// Nature, "sky" gives null.
    /// </summary>
    public static ContentCategory? Category(string label) => ByLabel.TryGetValue(label, out var c) ? c : null;

    /// Every classifier label that names a category.
    public static readonly HashSet<string> AllIdentifiers = All.SelectMany(c => c.Identifiers())
                                                               .ToHashSet(StringComparer.Ordinal);
}
