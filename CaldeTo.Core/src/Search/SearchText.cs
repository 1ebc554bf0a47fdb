using System.Globalization;
using System.Text;

namespace CaldeTo.Core.Search;

/// <summary>Matching of human-entered queries against names: case-, accent- and width-insensitive
/// comparison, folding and splitting into alphanumeric tokens.</summary>
public static class SearchText
{
    /// <summary>The same text in a folded comparison form — decomposed (NFKD), non-spacing marks dropped,
    /// composed again (NFC), lowercased with the invariant culture.</summary>
    public static string SearchFolded(this string s)
    {
        if (s.Length == 0) return s;
        // Compatibility decomposition also folds width and ligature forms, e.g. fullwidth "Ａ"
        // becomes "A", before accents are split off as marks.
        var decomposed = s.Normalize(NormalizationForm.FormKD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
        // Recomposing after the marks are gone keeps the folded form in NFC.
        return sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
    }

    /// <summary>Case-, accent- and width-insensitive containment using the current culture.</summary>
    public static bool LocalizedStandardContains(this string text, string query) =>
        CultureInfo.CurrentCulture.CompareInfo.IndexOf(text, query,
            CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreWidth) >= 0;

    /// <summary>Letters, marks and numbers of any script count as alphanumeric; everything else is a separator.</summary>
    public static bool IsAlphanumeric(Rune r)
    {
        var cat = Rune.GetUnicodeCategory(r);
        // Relies on UnicodeCategory ordering: values 0–10 are the letter, mark and number
        // categories, so one comparison covers them all.
        return cat is <= UnicodeCategory.OtherNumber; // letters, marks and numbers (categories 0–10)
    }

    /// <summary>Alphanumeric runs of a name, in order: "ret74-e" → ret74, e.</summary>
    public static List<string> AlphanumericTokens(string text)
    {
        var list = new List<string>();
        var cur = new StringBuilder();
        foreach (var r in text.EnumerateRunes())
        {
            // Runes keep surrogate pairs together, so letters outside the BMP stay whole inside
            // one token.
            if (IsAlphanumeric(r)) cur.Append(r.ToString());
            else if (cur.Length > 0) { list.Add(cur.ToString()); cur.Clear(); }
        }
        // Flushes the final run when the text ends with an alphanumeric; empty text gives an empty
        // list.
        if (cur.Length > 0) list.Add(cur.ToString());
        return list;
    }
}
