using System.Globalization;
using CaldeTo.Core.Localization;

namespace CaldeTo.Core.Search;

// Vocabulario de etiquetas de la búsqueda curada: términos en español que
// agrupan los identificadores de visión. Los identificadores son el contrato
// con el analizador.
public static class LabelVocabulary
{
    // (término curado en español, identificadores de visión).
    private static readonly (string Term, string[] Synonyms)[] Source =
    [
        ("Playa", ["beach", "shore", "ocean"]),
        ("Montaña", ["mountain", "hill", "hiking"]),
        ("Nieve", ["snow"]),
        ("Naturaleza", ["forest", "tree", "lake", "river", "waterfall", "park", "garden", "flower"]),
        ("Ciudad", ["cityscape", "building", "monument", "castle"]),
        ("Atardeceres", ["sunset_sunrise"]),
        ("Comida", ["food", "cake"]),
        ("Mascotas", ["dog", "cat"]),
        ("Coches", ["car", "automobile"]),
        ("Fiestas", ["celebration", "birthday_cake", "christmas_tree", "concert"]),
        ("Niños", ["baby", "child"]),
        ("Atardecer", ["sunset_sunrise"]),
        ("Amanecer", ["sunset_sunrise"]),
        ("Puesta de sol", ["sunset_sunrise"]),
        ("Cielo", ["sky", "blue_sky"]),
        ("Nubes", ["cloudy"]),
        ("Noche", ["night_sky"]),
        ("Estrellas", ["night_sky", "celestial_body"]),
        ("Luna", ["moon"]),
        ("Sol", ["sun"]),
        ("Mar", ["ocean", "water_body"]),
        ("Agua", ["water", "water_body", "waterways"]),
        ("Lago", ["lake"]),
        ("Río", ["river", "creek"]),
        ("Cascada", ["waterfall"]),
        ("Costa", ["shore", "cliff", "beach"]),
        ("Isla", ["island"]),
        ("Acantilado", ["cliff"]),
        ("Rocas", ["rocks"]),
        ("Cañón", ["canyon"]),
        ("Desierto", ["desert", "sand_dune"]),
        ("Dunas", ["sand_dune"]),
        ("Arena", ["sand", "sand_dune"]),
        ("Volcán", ["volcano", "lava"]),
        ("Glaciar", ["glacier", "iceberg"]),
        ("Hielo", ["ice", "frozen", "iceberg"]),
        ("Bosque", ["forest"]),
        ("Árbol", ["tree", "palm_tree", "evergreen"]),
        ("Flores", ["flower", "blossom", "flower_arrangement"]),
        ("Plantas", ["plant", "foliage", "vegetation", "decorative_plant"]),
        ("Hierba", ["grass"]),
        ("Jardín", ["garden"]),
        ("Parque", ["park"]),
        ("Campo", ["land", "agriculture", "wheat", "farm"]),
        ("Selva", ["jungle"]),
        ("Aurora", ["aurora"]),
        ("Arcoíris", ["rainbow"]),
        ("Tormenta", ["storm", "thunderstorm", "lightning"]),
        ("Niebla", ["haze"]),
        ("Paisaje", ["land", "mountain", "hill", "outdoor"]),
        ("Exterior", ["outdoor"]),
        ("Edificios", ["building", "skyscraper", "structure"]),
        ("Rascacielos", ["skyscraper"]),
        ("Puente", ["bridge"]),
        ("Calle", ["street", "alley", "sidewalk"]),
        ("Carretera", ["road", "highway", "dirt_road"]),
        ("Torre", ["tower", "belltower", "clock_tower"]),
        ("Monumento", ["monument", "statue", "ruins"]),
        ("Castillo", ["castle"]),
        ("Casa", ["house_single", "domicile"]),
        ("Interior", ["interior_room", "living_room"]),
        ("Cocina", ["kitchen", "kitchen_room"]),
        ("Puerto", ["harbour", "dock", "pier"]),
        ("Faro", ["lighthouse"]),
        ("Piscina", ["pool", "swimming"]),
        ("Museo", ["museum"]),
        ("Perro", ["dog", "canine"]),
        ("Gato", ["cat", "feline", "kitten"]),
        ("Pájaro", ["bird"]),
        ("Caballo", ["horse"]),
        ("Peces", ["fish"]),
        ("Animales", ["animal", "mammal"]),
        ("Personas", ["people", "adult", "crowd"]),
        ("Bebé", ["baby"]),
        ("Boda", ["wedding", "bride", "wedding_dress", "wedding_cake"]),
        ("Barco", ["boat", "watercraft", "sailboat", "yacht", "cruise_ship"]),
        ("Avión", ["airplane", "aircraft"]),
        ("Tren", ["train", "train_real", "railroad"]),
        ("Bicicleta", ["bicycle", "cycling"]),
        ("Moto", ["motorcycle"]),
        ("Coche", ["car", "automobile", "vehicle"]),
        ("Tarta", ["cake", "birthday_cake"]),
        ("Navidad", ["christmas_tree", "christmas_decoration"]),
        ("Fuegos artificiales", ["fireworks"]),
        ("Concierto", ["concert", "music"]),
        ("Deporte", ["sport", "sports_equipment"]),
        ("Fútbol", ["soccer"]),
        ("Esquí", ["skiing", "ski_equipment"]),
        ("Documento", ["document", "printed_page", "handwriting"]),
        ("Captura de pantalla", ["screenshot"]),
        ("Recibo", ["receipt"]),
        ("Libro", ["book"]),
        ("Ordenador", ["computer", "laptop"]),
        ("Bebida", ["drink", "wine", "beer", "coffee", "cocktail"]),
        ("Fruta", ["fruit"]),
        ("Arte", ["art", "painting", "illustrations"]),
        ("Ilustración", ["illustrations"]),
    ];

    /// <summary>
    /// Built on first use and then kept, so terms stay in the interface language active at that
    /// moment.
    /// </summary>
    private static (string Term, string Folded, string[] Synonyms)[]? _folded;

    /// <summary>
    /// A new list copy on each read.
    /// </summary>
    public static IReadOnlyList<(string Term, string[] Synonyms)> Terms =>
        Folded.Select(e => (e.Term, e.Synonyms)).ToList();

    /// <summary>
    /// ??= is not locked: two threads may both build the array, and the last write is kept.
    /// </summary>
    private static (string Term, string Folded, string[] Synonyms)[] Folded =>
        _folded ??= Source.Select(e =>
        {
            var term = Loc.T(e.Term);
            return (term, SearchText.SearchFolded(term), e.Synonyms);
        }).ToArray();

    // Término curado del primer grupo que contiene el identificador.
    public static string? Term(string identifier) =>
        Folded.FirstOrDefault(e => e.Synonyms.Contains(identifier)).Term;

    /// <summary>
    /// Only underscores change; case is left as it is, e.g. "blue_sky" becomes "blue sky".
    /// </summary>
    public static string Humanized(string identifier) => identifier.Replace('_', ' ');

    // Identificadores que encajan con la consulta (cualquier idioma de la
    // interfaz), cada uno con su término curado — o, si el identificador no
    // tiene término, su forma humanizada (inglés).
    public static Dictionary<string, string> Identifiers(string query, IReadOnlyList<string> known)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Folding makes the query comparable with the folded terms and raw identifiers, so "Río"
        // and "rio" match alike.
        var q = SearchText.SearchFolded(query).Trim(' ', '\t');
        // Solo consultas con sentido: con una sola letra casaría casi todo.
        // Grafemas, no `char`: un emoji de dos `char` cuenta como uno.
        if (new StringInfo(q).LengthInTextElements < 2) return result;
        // Plurales ingenuos: "coches" busca también "coch" y "coche".
        var potentialPlurals = new List<string>();
        // The length guards keep a stem of at least three chars: "coches" (6) yields "coch" and
        // "coche", while "mes" (3) yields nothing.
        if (q.EndsWith("es", StringComparison.Ordinal) && q.Length > 4)
            potentialPlurals.Add(q[..^2]);
        if (q.EndsWith('s') && q.Length > 3)
            potentialPlurals.Add(q[..^1]);
        // La consulta misma también cuenta como candidata (french → french_fries).
        var candidates = new List<string> { q };
        candidates.AddRange(potentialPlurals);

        // Curated groups are filled first and TryAdd keeps the first group's term, so
        // "sunset_sunrise" stays labelled by "Atardeceres", the earlier entry, even when
        // "Amanecer" also matches.
        foreach (var entry in Folded.Where(e => match(e.Folded)))
            foreach (var s in entry.Synonyms)
                result.TryAdd(s, entry.Term);
        // Identifiers already seen in the index but outside any matching group are tested against
        // the query too; Term gives them the first group listing them, else the underscore-free
        // English form.
        foreach (var id in known)
            if (!result.ContainsKey(id) && match(id))
                result[id] = Term(id) ?? Humanized(id);
        return result;

        // Igualdad del texto entero o raíz por palabra; por debajo de 3 letras,
        // solo igualdad exacta (no casar "ca" con "cat").
        bool match(string text)
        {
            // El guion bajo separa palabras en los identificadores (airport_terminal):
            // partir por él y por el espacio para que "terminal" case.
            var words = text.Split([' ', '_'], StringSplitOptions.RemoveEmptyEntries);
            // A candidate under three chars must equal the whole text; longer ones may be a prefix
            // of the text or of any word, so "terminal" matches "airport_terminal".
            return candidates.Any(c =>
                text == c || (c.Length >= 3 && (text.StartsWith(c, StringComparison.Ordinal)
                                                || words.Any(w => w.StartsWith(c, StringComparison.Ordinal)))));
        }
    }
}
