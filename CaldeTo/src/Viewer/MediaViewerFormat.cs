using System.Text.RegularExpressions;
using CaldeTo.Core.Localization;

namespace CaldeTo.Views.Viewer;

/// <summary>
/// Formatos de fecha y duración para el visor, con la cultura del idioma de la
/// app. El día se muestra con el patrón largo de la cultura, pasado por regex
/// para quitar el día de la semana.
/// </summary>
public static partial class MediaViewerFormat
{
    private static System.Globalization.CultureInfo Culture => Loc.Culture;

    /// <summary>"dddd, d 'de' MMMM 'de' y" → "d 'de' MMMM 'de' y"; en inglés
    /// "dddd, MMMM d, yyyy" → "MMMM d, yyyy"; en japonés "yyyy年M月d日dddd" →
    /// "yyyy年M月d日".</summary>
    [GeneratedRegex(@"dddd[,\s]*|[,\s]*dddd")]
    private static partial Regex WeekdayPart();

    public static string Day(DateTimeOffset? date)
    {
        if (date is null) return Loc.T("Sin fecha");
        // Removes the weekday with its neighbouring commas or spaces, then trims stray edges.
        var pat = WeekdayPart().Replace(Culture.DateTimeFormat.LongDatePattern, "").Trim(' ', ',');
        return date.Value.ToLocalTime().DateTime.ToString(pat, Culture);
    }

    /// <summary>"09:24  ·  " para el filmstrip; "" sin fecha.</summary>
    public static string Time(DateTimeOffset? date) =>
        date is null ? "" : date.Value.ToLocalTime().DateTime.ToString("HH:mm", Culture) + "  ·  ";

    public static string Full(DateTimeOffset? date)
    {
        if (date is null) return Loc.T("Sin fecha");
        var dt = date.Value.ToLocalTime().DateTime;
        // English reads "date at time"; every other language uses a comma.
        var sep = Loc.Language == "en" ? " at " : ", ";
        return dt.ToString("D", Culture) + sep + dt.ToString("t", Culture);
    }

    public static string Duration(double seconds)
    {
        // Rounds to whole seconds: 59.6 shows "1:00", 3725 shows "1:02:05"; minutes are not padded
        // below an hour.
        var s = (int)Math.Round(seconds);
        return s < 3600
            ? $"{s / 60}:{s % 60:00}"
            : $"{s / 3600}:{(s / 60) % 60:00}:{s % 60:00}";
    }
}
