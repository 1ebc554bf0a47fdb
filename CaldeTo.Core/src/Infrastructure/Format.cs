using CaldeTo.Core.Localization;

namespace CaldeTo.Core.Infrastructure;

/// <summary>Sizes and dates as the screens show them, in the app's language.</summary>
public static class Format
{
    private static readonly string[] Units = { "KB", "MB", "GB", "TB", "PB" };

    /// <summary>"830 bytes", "12,4 MB": decimal units, one decimal from KB up.</summary>
    public static string Bytes(long bytes)
    {
        if (Math.Abs(bytes) < 1000) return Loc.F("%lld bytes", bytes);
        double value = bytes;
        int unit = -1;
        while (Math.Abs(value) >= 1000 && unit < Units.Length - 1)
        {
            value /= 1000;
            unit++;
        }
        return value.ToString("0.#", Loc.Culture) + " " + Units[unit];
    }

    /// <summary>"abril de 2026": the month and year in the app's language.</summary>
    public static string MonthTitle(DateTime date) => date.ToString("Y", Loc.Culture);
}
