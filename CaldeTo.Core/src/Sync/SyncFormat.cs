using System.Globalization;
using CaldeTo.Core.Localization;

namespace CaldeTo.Core.Sync;

/// <summary>Same-formatting helpers for the monitor's surfaces: relative age,
/// robust counts, in plain words.</summary>
public static class SyncFormat
{
    /// <summary>Relative age in the active language: “hace un momento”, “hace 3 años”,
    /// “fa 3 anys”, “duela 1 urte”. Null when there's no date — callers omit the
    /// sentence instead of showing a placeholder.</summary>
    public static string? Ago(DateTimeOffset? date)
    {
        // Null date yields null so callers can drop the whole sentence; there is no placeholder
        // text.
        if (date is not { } d) return null;
        var diff = DateTimeOffset.Now - d;
        // Anything under a minute, including future dates that give a negative diff, reads as "a
        // moment ago".
        if (diff.TotalSeconds < 60) return Loc.T("hace un momento");
        var now = DateTimeOffset.Now.LocalDateTime;
        var then = d.LocalDateTime;
        // Months are counted on local calendar fields rather than elapsed time, so month lengths
        // don't skew the result. Example: 31 Jan to 1 Mar gives 2, then drops to 1 on the next
        // line because day 1 is before day 31.
        var months = (now.Year - then.Year) * 12 + (now.Month - then.Month);
        // Steps back one month when the day-of-month and time haven't yet reached the earlier
        // date's, so a month counts only once it is complete.
        if (now.Day < then.Day || (now.Day == then.Day && now.TimeOfDay < then.TimeOfDay)) months--;
        if (months >= 12) return Relative(months / 12, "year");
        if (months >= 1) return Relative(months, "month");
        // Below one month the code switches to elapsed time; the cast truncates, so 13.9 days
        // gives 1 week.
        var days = (int)diff.TotalDays;
        if (days >= 7) return Relative(days / 7, "week");
        if (days >= 1) return Relative(days, "day");
        var hours = (int)diff.TotalHours;
        return hours >= 1 ? Relative(hours, "hour") : Relative((int)diff.TotalMinutes, "minute");
    }

    private static string Relative(int n, string unit)
    {
        // Basque keeps the unit word uninflected after a number, so its branch ignores this flag.
        var one = n == 1;
        var word = Loc.Language switch
        {
            "en" => unit switch { "year" => one ? "year" : "years", "month" => one ? "month" : "months",
                "week" => one ? "week" : "weeks", "day" => one ? "day" : "days", "hour" => one ? "hour" : "hours", _ => one ? "minute" : "minutes" },
            "ca" => unit switch { "year" => one ? "any" : "anys", "month" => one ? "mes" : "mesos",
                "week" => one ? "setmana" : "setmanes", "day" => one ? "dia" : "dies", "hour" => one ? "hora" : "hores", _ => one ? "minut" : "minuts" },
            "gl" => unit switch { "year" => one ? "ano" : "anos", "month" => one ? "mes" : "meses",
                "week" => one ? "semana" : "semanas", "day" => one ? "día" : "días", "hour" => one ? "hora" : "horas", _ => one ? "minuto" : "minutos" },
            "eu" => unit switch { "year" => "urte", "month" => "hilabete",
                "week" => "aste", "day" => "egun", "hour" => "ordu", _ => "minutu" },
            _ => unit switch { "year" => one ? "año" : "años", "month" => one ? "mes" : "meses",
                "week" => one ? "semana" : "semanas", "day" => one ? "día" : "días", "hour" => one ? "hora" : "horas", _ => one ? "minuto" : "minutos" },
        };
        // The number is printed with invariant digits so it never picks up culture grouping; the
        // values here stay small.
        var num = n.ToString(CultureInfo.InvariantCulture);
        return Loc.Language switch
        {
            "en" => $"{num} {word} ago",
            "ca" => $"fa {num} {word}",
            "gl" => $"hai {num} {word}",
            "eu" => $"duela {num} {word}",
            _ => $"hace {num} {word}",
        };
    }

    /// <summary>Robust count for the UI: real numbers only, with the active
    /// culture (“1.243” in es, “1,243” in en). Below ten thousand in es and gl, the plain
    /// digits. Bytes and timestamps bypass this helper: they're honest identifiers.</summary>
    public static string Count(long n)
    {
        var culture = Loc.Culture;
        // In es and gl, four-digit numbers are written without a group separator, so 1243 shows as
        // plain digits, while en still gets "1,243". Abs covers negatives; long.MinValue would
        // overflow Math.Abs.
        if (Math.Abs(n) < 10000 && Loc.Language is "es" or "gl") return n.ToString(CultureInfo.InvariantCulture);
        return n.ToString("N0", culture);
    }
}
