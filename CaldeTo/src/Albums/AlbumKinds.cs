namespace CaldeTo.Views.Albums;

/// <summary>
/// Order of the user's albums; persisted through <see cref="AlbumSorting.Raw"/>.
/// </summary>
internal enum AlbumSort { Recent, Name, Count }

/// <summary>
/// Content albums of the Explore section. Declaration order matters: the first category wins a
/// label shared by two, and the lowercase name forms the album id.
/// </summary>
internal enum ContentCategory { Beach, Mountain, Snow, Nature, City, Sunset, Food, Pets, Cars, Parties, Kids }

/// <summary>
/// What a smart album is built from; the lowercase name is the album id.
/// </summary>
internal enum SmartKind { Favorites, Recents, Videos, Year, Highlights, People, Screenshots, Documents, Panoramas, Content, Memory }

/// <summary>
/// The album symbols, drawn by <see cref="AlbumIcons"/>.
/// </summary>
internal enum AlbumIcon
{
    AlbumAdd, Balloon, Beach, Buildings, Calendar, Car, Chip, Clock, DocumentText, Family, Food, Heart, History,
    Leaf, Map, MoreCircle, Mountain, Panorama, Paw, People, Phone, Snowflake, Sparkle, SubtractCircle, SunsetLow, VideoClip,
}

/// <summary>
/// The system colours an album is tinted with; <see cref="AlbumsPalette.Resolve"/> holds their light
/// and dark values.
/// </summary>
internal enum Tint { Red, Orange, Yellow, Green, Mint, Teal, Cyan, Blue, Indigo, Purple, Pink, Brown, Gray }
