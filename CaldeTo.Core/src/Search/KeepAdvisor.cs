namespace CaldeTo.Core.Search;

/// <summary>
/// Qué versión de un grupo duplicado merece conservarse: más resolución, más
/// nítida, menos comprimida o con datos de cámara.
///
/// No decide por el usuario: devuelve una sugerencia con sus motivos.
/// </summary>
public static class KeepAdvisor
{
    /// <summary>
    /// Orden mostrado, el primero es el sugerido para conservar, y los motivos
    /// por los que destaca. Puntaje de 0 a 1: resolución 40 %, nitidez 25 %,
    /// peso relativo por píxel 15 %, metadatos de cámara 15 %, estética 5 %.
    /// </summary>
    public static (List<DuplicateMember> ordered, List<KeepReason> reasons) Rank(
        IReadOnlyList<DuplicateMember> members)
    {
        // Zero or one member returns unchanged with no reasons, so callers must accept an empty
        // reason list.
        if (members.Count <= 1)
            return (members.ToList(), []);

        // Maxima normalise each factor to 0..1; a missing value counts as zero, and a factor whose
        // maximum is zero is skipped so the division never hits zero.
        double maxPixels = members.Select(m => m.Pixels ?? 0).DefaultIfEmpty(0).Max();
        double maxSharp = members.Where(m => m.Info is not null)
            .Select(m => m.Info!.Sharpness).DefaultIfEmpty(0).Max();
        double maxBpp = members.Select(m => m.BytesPerPixel ?? 0.0).DefaultIfEmpty(0).Max();

        var scores = members.ToDictionary(m => m, m =>
        {
            double s = 0;
            if (maxPixels > 0) s += 0.40 * (m.Pixels ?? 0) / maxPixels;
            if (maxSharp > 0) s += 0.25 * (m.Info?.Sharpness ?? 0) / maxSharp;
            if (maxBpp > 0) s += 0.15 * (m.BytesPerPixel ?? 0) / maxBpp;
            if (m.Original?.Camera is not null) s += 0.15;
            // Aesthetics is mapped from -1..1 to 0..1 before weighting, so -1 adds nothing and 1
            // adds the full 0.05.
            if (m.Info?.Aesthetics is { } a) s += 0.05 * ((a + 1f) / 2f);
            return s;
        });

        var ordered = members.ToList();
        ordered.Sort((x, y) =>
        {
            // A igual puntaje gana la más antigua; luego la ruta más corta.
            int byScore = scores[y].CompareTo(scores[x]);  // mayor primero
            // Scores within 1e-4 are treated as equal so float noise does not override the date
            // and path tie-breaks; the final ordinal path comparison keeps the order stable.
            if (Math.Abs(scores[x] - scores[y]) > 1e-4) return byScore;
            int byDate = x.Date.CompareTo(y.Date);
            if (byDate != 0) return byDate;
            int byLength = x.Path.Length.CompareTo(y.Path.Length);
            return byLength != 0 ? byLength : string.CompareOrdinal(x.Path, y.Path);
        });

        var best = ordered[0];
        var rest = ordered.Skip(1).ToList();
        var reasons = new List<KeepReason>();

        // Reasons are listed only when the winner clearly stands out: resolution needs every other
        // copy under 95 % of its pixels, e.g. 12,000,000 against anything below 11,400,000.
        if (best.Pixels is { } px && rest.All(m => (m.Pixels ?? 0) < px * 95 / 100))
            reasons.Add(KeepReason.Resolution);
        // Sharpness needs the others under 85 % of the winner, and a winner of zero sharpness
        // never claims it.
        if (best.Info?.Sharpness is { } sh && sh > 0 &&
            rest.All(m => (m.Info?.Sharpness ?? 0) < sh * 0.85))
            reasons.Add(KeepReason.Sharpness);
        if (best.BytesPerPixel is { } bpp &&
            rest.All(m => (m.BytesPerPixel ?? 0) < bpp * 0.8))
            reasons.Add(KeepReason.LessCompressed);
        if (best.Original?.Camera is not null &&
            rest.All(m => m.Original?.Camera is null))
            reasons.Add(KeepReason.CameraData);
        // When nothing stands out, the winner came from the tie-break or a mix of small leads, and
        // Oldest is reported.
        if (reasons.Count == 0)
            reasons.Add(KeepReason.Oldest);

        return (ordered, reasons);
    }
}
