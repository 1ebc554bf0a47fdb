/*
 * Describes a smart album as a kind plus the one extra value its kind reads: Year for year albums,
 * Category for content albums and Memory for memory albums. Kinds that carry nothing come as
 * shared instances, and the For factories fill the right field. Id, Title, Icon and Tint each
 * switch on Kind, with content albums deferring to ContentCategories and memory albums to their
 * AlbumMemory.
 */
using System.Globalization;

namespace CaldeTo.Views.Albums;

/// What this album is built from: a kind, plus the year, content category or
/// memory that some kinds carry.
internal sealed record SmartAlbum(SmartKind Kind, int Year = 0, ContentCategory Category = ContentCategory.Beach, AlbumMemory? Memory = null)
{
    /// <summary>
    /// Being a record, a freshly built album of the same kind and fields compares equal to these
    /// shared instances, so comparisons work by value, not by reference.
    /// </summary>
    public static readonly SmartAlbum Favorites = new(SmartKind.Favorites);
    public static readonly SmartAlbum Recents = new(SmartKind.Recents);
    public static readonly SmartAlbum Videos = new(SmartKind.Videos);
    public static SmartAlbum ForYear(int y) => new(SmartKind.Year, y);
    public static readonly SmartAlbum Highlights = new(SmartKind.Highlights);
    public static readonly SmartAlbum People = new(SmartKind.People);
    public static readonly SmartAlbum Screenshots = new(SmartKind.Screenshots);
    public static readonly SmartAlbum Documents = new(SmartKind.Documents);
    public static readonly SmartAlbum Panoramas = new(SmartKind.Panoramas);
    /// <summary>
    /// Year stays 0 here; on other kinds Category keeps its Beach default, so unused fields are
    /// always the same and never spoil record equality.
    /// </summary>
    public static SmartAlbum ForContent(ContentCategory c) => new(SmartKind.Content, 0, c);
    /// <summary>
    /// Memory must not be null for this kind, because Id and Title dereference it with the
    /// null-forgiving operator and would throw.
    /// </summary>
    public static SmartAlbum ForMemory(AlbumMemory m) => new(SmartKind.Memory, Memory: m);

    /// <summary>
    /// Traced: ForYear(2021) gives "year-2021", ForContent(Pets) gives "content-pets", Favorites
    /// gives "favorites", and a memory gives "memory-" plus its start and end Unix seconds, so a
    /// new cover keeps the same id.
    /// </summary>
    public string Id => Kind switch
    {
        SmartKind.Year => $"year-{Year}",
        SmartKind.Content => "content-" + Category.Raw(),
        SmartKind.Memory => "memory-" + Memory!.Id,
        _ => Kind.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// The year is formatted with the invariant culture so its digits never change with the user's
    /// locale; the last arm covers memory albums.
    /// </summary>
    public string Title => Kind switch
    {
        SmartKind.Favorites => Core.Localization.Loc.T("Favoritos"),
        SmartKind.Recents => Core.Localization.Loc.T("Recientes"),
        SmartKind.Videos => Core.Localization.Loc.T("Vídeos"),
        SmartKind.Year => Year.ToString(CultureInfo.InvariantCulture),
        SmartKind.Highlights => Core.Localization.Loc.T("Destacadas"),
        SmartKind.People => Core.Localization.Loc.T("Con personas"),
        SmartKind.Screenshots => Core.Localization.Loc.T("Capturas de pantalla"),
        SmartKind.Documents => Core.Localization.Loc.T("Documentos"),
        SmartKind.Panoramas => Core.Localization.Loc.T("Panorámicas"),
        SmartKind.Content => Category.Title(),
        _ => Memory!.Title,
    };

    public AlbumIcon Icon => Kind switch
    {
        SmartKind.Favorites => AlbumIcon.Heart,
        SmartKind.Recents => AlbumIcon.Clock,
        SmartKind.Videos => AlbumIcon.VideoClip,
        SmartKind.Year => AlbumIcon.Calendar,
        SmartKind.Highlights => AlbumIcon.Sparkle,
        SmartKind.People => AlbumIcon.People,
        SmartKind.Screenshots => AlbumIcon.Phone,
        SmartKind.Documents => AlbumIcon.DocumentText,
        SmartKind.Panoramas => AlbumIcon.Panorama,
        SmartKind.Content => Category.Icon(),
        _ => AlbumIcon.History,
    };

    /// <summary>
    /// Year and Screenshots share gray, and Highlights shares orange with memory albums, so a tint
    /// alone does not identify a kind.
    /// </summary>
    public Tint Tint => Kind switch
    {
        SmartKind.Favorites => Tint.Pink,
        SmartKind.Recents => Tint.Blue,
        SmartKind.Videos => Tint.Red,
        SmartKind.Year => Tint.Gray,
        SmartKind.Highlights => Tint.Orange,
        SmartKind.People => Tint.Purple,
        SmartKind.Screenshots => Tint.Gray,
        SmartKind.Documents => Tint.Indigo,
        SmartKind.Panoramas => Tint.Green,
        SmartKind.Content => Category.Tint(),
        _ => Tint.Orange,
    };

    /// Whether this album needs the semantic index before it means anything.
    public bool UsesIndex => Kind is SmartKind.Highlights or SmartKind.People or SmartKind.Screenshots or SmartKind.Documents or SmartKind.Panoramas or SmartKind.Content;
}
