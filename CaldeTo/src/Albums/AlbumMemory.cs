namespace CaldeTo.Views.Albums;

/// A date window worth remembering out loud: "on this day", or a stretch of days
/// that holds photographs.
internal sealed record AlbumMemory(bool OnThisDay, int YearsAgo, int Days, DateTimeOffset Start, DateTimeOffset End,
                                   int Count, string CoverPath, bool CoverIsVideo)
{
    /// Built from the window's bounds alone, so its cover can change without it
    /// becoming a different album.
    public string Id => $"{Start.ToUnixTimeSeconds()}-{End.ToUnixTimeSeconds()}";

    public string Kicker => Core.Localization.Loc.T(OnThisDay ? "Tal día como hoy" : "Recuerdo");
    /// <summary>
    /// A year ago is singular; two or more years use the counted format.
    /// </summary>
    public string Title => OnThisDay
        ? YearsAgo == 1 ? Core.Localization.Loc.T("Hace un año") : Core.Localization.Loc.F("Hace %lld años", YearsAgo)
        : AlbumFormat.Range(Start, End);
    public string Subtitle => OnThisDay
        ? AlbumFormat.DayMonthYear(Start) + " · " + Core.Localization.Loc.F("%lld fotos", Count)
        : Days <= 1 ? Core.Localization.Loc.F("%lld fotos", Count) : Core.Localization.Loc.F("%lld fotos · %lld días", Count, Days);
}
