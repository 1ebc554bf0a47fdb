/*
 * Loads string catalogs in the xcstrings JSON layout, picks one of the five supported languages,
 * and translates keys through T and F. Lookups fall back from the active language to Spanish and
 * then to the key text itself. Initialize must run first: it replaces the shared catalog and
 * language, and sets the culture used for number formatting and as the thread default. F chooses a
 * singular or plural form from the first integer argument and hands the chosen pattern to Format,
 * a small interpreter of printf-style %@, %d, %i, %u and %f placeholders with optional N$ indices.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace CaldeTo.Core.Localization;

/// <summary>Localización desde el catálogo nativo xcstrings. Clave = texto en español:
/// si falta la clave o la entrada, se muestra la clave (visible y corregible).</summary>
public static class Loc
{
    /// <summary>
    /// Resolve only accepts these codes; anything else ends in Spanish.
    /// </summary>
    public static readonly string[] Supported = new[] { "es", "ca", "gl", "eu", "en" };

    /// <summary>Entrada del catálogo nativo: texto por defecto + variaciones CLDR.</summary>
    private sealed record Entry(string? Value, string? One, string? Other);

    /// <summary>
    /// Maps each key to a language code and then to an entry; the comparison is ordinal, so keys
    /// must match the catalog text exactly, including case.
    /// </summary>
    private static Dictionary<string, Dictionary<string, Entry>> _catalog = new(StringComparer.Ordinal);
    private static string _language = "es";

    public static CultureInfo Culture { get; private set; } = new("es-ES");

    /// <summary>Idioma resuelto; "es" hasta inicializar.</summary>
    public static string Language => _language;

    public static void Initialize(Stream xcstrings, string preference, IEnumerable<string> systemLanguages)
        => Initialize([xcstrings], preference, systemLanguages);

    /// <summary>Combina catálogos propios de cada capa en orden (el último gana
    /// en cada clave) y fija la cultura activa.</summary>
    public static void Initialize(IEnumerable<Stream> catalogs, string preference, IEnumerable<string> systemLanguages)
    {
        // A new dictionary replaces the old one, so calling Initialize again drops keys from
        // earlier calls. When two catalogs share a key, the later one replaces that key's whole
        // language map rather than merging languages.
        _catalog = new Dictionary<string, Dictionary<string, Entry>>(StringComparer.Ordinal);
        foreach (var stream in catalogs)
            foreach (var (key, map) in Parse(stream))
                _catalog[key] = map;
        _language = Resolve(preference, systemLanguages);
        // Every language outside the four listed, in practice only "es", maps to es-ES.
        Culture = _language switch
        {
            "ca" => new CultureInfo("ca-ES"),
            "gl" => new CultureInfo("gl-ES"),
            "eu" => new CultureInfo("eu-ES"),
            "en" => new CultureInfo("en-US"),
            _ => new CultureInfo("es-ES"),
        };
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        CultureInfo.DefaultThreadCurrentCulture = Culture;
    }

    public static string Resolve(string preference, IEnumerable<string> systemLanguages)
    {
        if (Supported.Contains(preference)) return preference;
        foreach (var code in systemLanguages)
        {
            // Only the part before the first '-' or '_' counts, so "ca-ES" and "en_US" become "ca"
            // and "en". The preference, by contrast, must already be an exact lowercase code.
            var lang = code.Split('-', '_')[0].ToLowerInvariant();
            if (Supported.Contains(lang)) return lang;
        }
        return "es";
    }

    public static string T(string key)
    {
        var e = Lookup(key);
        // A plural-only entry shows its "other" form; with no entry the key itself is shown.
        return e?.Value ?? e?.Other ?? key;
    }

    /// <summary>Equivalente a String(format:), eligiendo la variante plural según el
    /// primer argumento entero.</summary>
    public static string F(string key, params object[] args)
    {
        var e = Lookup(key);
        var format = key;
        if (e != null)
        {
            if (e.One != null || e.Other != null)
            {
                // Only the first argument of one of these integer types decides the plural; a
                // double does not count, so with no integer argument the "other" form is used.
                var n = args.FirstOrDefault(a => a is int or long or uint or ulong or short);
                // A count of 1 selects One and 3 selects Other; a missing form falls back to the
                // other form, then Value, then the key.
                format = (n != null && Convert.ToInt64(n, CultureInfo.InvariantCulture) == 1 ? e.One : e.Other)
                    ?? e.Other ?? e.One ?? e.Value ?? key;
            }
            else
            {
                format = e.Value ?? key;
            }
        }
        return Format(format, args);
    }

    private static Entry? Lookup(string key) =>
        _catalog.TryGetValue(key, out var map)
            ? (map.TryGetValue(_language, out var e) ? e : (map.TryGetValue("es", out var es) ? es : null))
            : null;

    /// <summary>Motor de formato: recorre el formato una vez y solo formatea
    /// los argumentos que usa, reutilizando un único StringBuilder.</summary>
    public static string Format(string format, object[] args)
    {
        var spans = new ReadOnlySpan<char>(format.ToCharArray());
        var sb = new StringBuilder(format.Length + 16);
        // Índice del siguiente argumento posicional (sin "$")
        int positional = 0;

        int i = 0;
        while (i < spans.Length)
        {
            var ch = spans[i];
            // A lone '%' at the very end is copied as is.
            if (ch != '%' || i + 1 >= spans.Length) { sb.Append(ch); i++; continue; }
            if (spans[i + 1] == '%') { sb.Append('%'); i += 2; continue; }

            int j = i + 1;
            int? number = null;              // índice de argumento explícito (1-based en sintaxis "N$")
            int start = j;
            while (j < spans.Length && char.IsDigit(spans[j])) j++;
            // Digits count as an index only when followed by '$'. Otherwise j returns to them, the
            // spec check fails on the digit, and a width such as "%5d" is printed literally.
            if (j < spans.Length && spans[j] == '$' && j > start)
            {
                number = int.Parse(spans.Slice(start, j - start), NumberStyles.Integer, CultureInfo.InvariantCulture) - 1;
                j++;
            }
            else
            {
                j = start;
            }

            int? precision = null;
            if (j < spans.Length && spans[j] == '.')
            {
                j++;
                int pstart = j;
                while (j < spans.Length && char.IsDigit(spans[j])) j++;
                precision = int.Parse(spans.Slice(pstart, j - pstart), NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            while (j < spans.Length && spans[j] == 'l') j++;

            if (j >= spans.Length) { sb.Append(format, i, spans.Length - i); break; }
            char spec = spans[j];
            if (spec != 'd' && spec != 'i' && spec != 'u' && spec != 'f' && spec != '@')
            {
                // Unknown specs emit only the '%' and resume after it, so the rest of the text is
                // copied as ordinary characters.
                sb.Append(ch);
                i++;
                continue;
            }

            // Explicit N$ indices do not advance the positional counter: for "%2$@ de %1$d" with
            // args [3, "x"] the output is "x de 3".
            int arg = number ?? positional++;
            // A missing argument prints as empty text or 0.
            var value = arg < args.Length ? args[arg] : null;
            switch (spec)
            {
                case '@':
                    sb.Append(value?.ToString() ?? "");
                    break;
                case 'f':
                    // Decimals follow the active culture, so 2.5 with "%.1f" prints "2,5" under
                    // es-ES, while integers use invariant digits.
                    sb.Append(Convert.ToDouble(value ?? 0, CultureInfo.InvariantCulture)
                        .ToString($"F{precision ?? 6}", Culture));
                    break;
                default:
                    sb.Append(Convert.ToInt64(value ?? 0, CultureInfo.InvariantCulture)
                        .ToString(CultureInfo.InvariantCulture));
                    break;
            }
            i = j + 1;
        }
        return sb.ToString();
    }

    private static Dictionary<string, Dictionary<string, Entry>> Parse(Stream stream)
    {
        var catalog = new Dictionary<string, Dictionary<string, Entry>>(StringComparer.Ordinal);
        using var doc = JsonDocument.Parse(stream);
        if (!doc.RootElement.TryGetProperty("strings", out var strings)) return catalog;
        foreach (var entry in strings.EnumerateObject())
        {
            if (!entry.Value.TryGetProperty("localizations", out var locs)) continue;
            var map = new Dictionary<string, Entry>();
            foreach (var loc in locs.EnumerateObject())
            {
                var value = StringUnitValue(loc.Value);
                string? one = null, other = null;
                if (loc.Value.TryGetProperty("variations", out var vars) &&
                    vars.TryGetProperty("plural", out var plural))
                {
                    if (plural.TryGetProperty("one", out var on)) one = StringUnitValue(on);
                    if (plural.TryGetProperty("other", out var ot)) other = StringUnitValue(ot);
                }
                map[loc.Name] = new Entry(value, one, other);
            }
            catalog[entry.Name] = map;
        }
        return catalog;
    }

    internal static string? StringUnitValue(JsonElement e) =>
        e.TryGetProperty("stringUnit", out var su) && su.TryGetProperty("value", out var v)
            ? v.GetString() : null;
}
