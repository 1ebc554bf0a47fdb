/*
 * Checks the gallery and album logic on in-memory items with a fixed Now, then the album store and
 * the sort setting against a temporary data folder. The first class builds DavItem lists through
 * Item and At and compares sections, smart-album members and the albums home with results counted
 * by hand. The second class runs in the app-data collection, so only one test at a time moves
 * AppPaths.Root. It polls the store's file with CoreInfraHost.Until instead of reading it straight
 * away.
 */
using CaldeTo.Core.Albums;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Photos;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Albums;
using CaldeTo.Views.Gallery;

namespace CaldeTo.Tests;

/// <summary>The Albums and Gallery screens' own logic, linked from the app: the timeline's
/// sections, smart albums, memories, the albums home and album sorting.</summary>
public sealed class AlbumsGalleryTests
{
    /// <summary>
    /// The DateTime has unspecified kind, so the offset comes from the machine's local zone; the
    /// hour defaults to noon.
    /// </summary>
    internal static DateTimeOffset At(int y, int m, int d, int h = 12) => new(new DateTime(y, m, d, h, 0, 0));

    internal static DavItem Item(string path, DateTimeOffset? modified, bool video = false) => new()
    {
        RelPath = path, Name = Path.GetFileName(path), Modified = modified,
        ContentType = video ? "video/mp4" : "image/jpeg",
    };

    private static readonly DateTimeOffset Now = At(2026, 4, 15);

    [Fact]
    public void The_timeline_filters_then_groups_newest_first_with_undated_last()
    {
        var items = new[]
        {
            Item("Photos/a.jpg", At(2026, 4, 10)), Item("Photos/clip.mp4", At(2026, 4, 11), video: true),
            Item("Photos/b.jpg", At(2026, 4, 12)), Item("Photos/c.jpg", At(2026, 3, 2)),
            Item("Photos/a.jpg", At(2026, 4, 10)), Item("Photos/u.jpg", null),
        };

        // The Photos filter drops clip.mp4, and the repeated a.jpg shows once in the newest month.
        // u.jpg has no Modified value, so it lands in the last section, "Sin fecha".
        var months = GallerySectionBuilder.Make(GalleryFilter.Photos.Apply(items).ToList(), GalleryGrouping.Month, default);
        Assert.Equal(["abril 2026", "marzo 2026", "Sin fecha"], months.Select(s => s.Title));
        Assert.Equal(["Photos/b.jpg", "Photos/a.jpg"], months[0].Items.Select(i => i.RelPath));

        // The day ids read as year, month and day digits, newest first: clip.mp4, then the a.jpg
        // that is added back after the Videos filter. "semana" is not a known grouping, and the
        // test expects Month for it.
        var days = GallerySectionBuilder.Make(GalleryFilter.Videos.Apply(items).Concat(items.Take(1)).ToList(), GalleryGrouping.Day, default);
        Assert.Equal([20260411, 20260410], days.Select(s => s.Id));
        Assert.Equal(GalleryGrouping.Month, GalleryModelExtensions.ParseGrouping("semana"));
    }

    [Fact]
    public void Smart_and_content_albums_pick_their_members()
    {
        var all = new[]
        {
            Item("Photos/fav.jpg", Now.AddDays(-100)), Item("Photos/new.jpg", Now.AddDays(-2)),
            Item("Photos/clip.mp4", Now.AddDays(-10), video: true), Item("Photos/old.jpg", At(2019, 6, 1)),
            Item("Photos/shore.jpg", At(2024, 7, 1)),
        };
        var favorites = new HashSet<string> { "Photos/fav.jpg" };
        var index = new AlbumIndex();
        index.Categories[ContentCategory.Beach] = new() { ["Photos/shore.jpg"] = 0.9f };

        // Recents takes new.jpg at 2 days and clip.mp4 at 10 days, but not fav.jpg at 100 days.
        // Pets has no entry in the index, so its album is empty.
        string[] Of(SmartAlbum album) => AlbumResolver.Items(album, all, favorites, index, Now).Select(i => i.Name).ToArray();
        Assert.Equal(["fav.jpg"], Of(SmartAlbum.Favorites));
        Assert.Equal(["new.jpg", "clip.mp4"], Of(SmartAlbum.Recents));
        Assert.Equal(["clip.mp4"], Of(SmartAlbum.Videos));
        Assert.Equal(["old.jpg"], Of(SmartAlbum.ForYear(2019)));
        Assert.Equal(["shore.jpg"], Of(SmartAlbum.ForContent(ContentCategory.Beach)));
        Assert.Empty(Of(SmartAlbum.ForContent(ContentCategory.Pets)));
        // A classifier label names the first category that lists it; an unknown one names none.
        Assert.Equal(ContentCategory.Kids, ContentCategories.Category("child"));
        Assert.Null(ContentCategories.Category("galaxy"));
    }

    [Fact]
    public void The_albums_home_holds_memories_collections_years_and_types_without_repeating_a_cover()
    {
        var all = new List<DavItem>
        {
            Item("Photos/fav.jpg", Now.AddDays(-100)), Item("Photos/new.jpg", Now.AddDays(-2)),
            Item("Photos/clip.mp4", Now.AddDays(-10), video: true), Item("Photos/old.jpg", At(2019, 6, 1)),
        };
        // A year ago today, and a two-day trip of twelve photos.
        for (int d = 14; d <= 16; d++) all.Add(Item($"Photos/aniv{d}.jpg", At(2025, 4, d)));
        // Twelve shots three hours apart start at 9:00 and end 33 hours later, on the next day.
        // That makes the two-day trip, and trip11, the newest, is its cover.
        for (int i = 0; i < 12; i++) all.Add(Item($"Photos/trip{i:00}.jpg", At(2025, 8, 1, 9).AddHours(i * 3)));

        var home = AlbumsHomeData.Build(all, new HashSet<string> { "Photos/fav.jpg" }, AlbumIndex.Empty,
            new Dictionary<string, GeoPoint> { ["Photos/old.jpg"] = new(40.4, -3.7) }, Now);

        Assert.Collection(home.Memories,
            m => Assert.True(m.OnThisDay && m.YearsAgo == 1 && m.Count == 3),
            m => Assert.True(!m.OnThisDay && m.Days == 2 && m.Count == 12 && m.CoverPath == "Photos/trip11.jpg"));
        Assert.Equal([(SmartKind.Favorites, 1), (SmartKind.Recents, 2)], home.Collections.Select(e => (e.Kind.Kind, e.Count)));
        Assert.Equal("Photos/new.jpg", home.Collections[1].Cover?.RelPath);
        // This year has fav, new and clip. Last year has the 3 anniversary photos plus the 12 trip
        // photos, which gives 15.
        Assert.Equal([(2026, 3), (2025, 15), (2019, 1)], home.Years.Select(y => (y.Year, y.Count)));
        // The trip's cover is taken by its memory, so its year shows another photo.
        Assert.Equal("Photos/trip10.jpg", home.Years[1].Cover.RelPath);
        // clip.mp4 is the only video, and no other type is expected.
        Assert.Equal([SmartKind.Videos], home.Types.Select(e => e.Kind.Kind));
        // Only old.jpg has a GeoPoint, so there is one place and one located item.
        Assert.Equal((1, 1), (home.Places.Single().Count, home.LocatedCount));
    }
}

/// <summary>The album store and the sort setting live in the app's data folder.</summary>
[Collection(AppDataCollection.Name)]
public sealed class AlbumsStoreTests
{
    [Fact]
    public async Task An_album_is_created_filled_emptied_renamed_and_deleted_and_its_file_follows()
    {
        using var host = new CoreInfraHost();
        var store = AlbumStore.Shared;
        var file = Path.Combine(AppPaths.Support, "user_albums.json");

        var album = store.CreateAlbum("Playa", ["Photos/a.jpg", "Photos/b.jpg"]);
        // b.jpg is already a member and c.jpg is listed twice, so only one path is added.
        Assert.Equal(1, store.Add(["Photos/b.jpg", "Photos/c.jpg", "Photos/c.jpg"], album.Id));
        store.SetCover(album.Id, "Photos/c.jpg");
        // Removing the member that is the cover also clears CoverPath.
        store.Remove(["Photos/c.jpg"], album.Id);
        Assert.Null(album.CoverPath);
        store.RenameAlbum(album.Id, "Playa 2025");
        store.ToggleFavorites(["Photos/a.jpg", "Photos/d.jpg"]);
        // Deleted from the server: out of every album and of the favourites.
        store.PathsDeleted(["Photos/a.jpg"]);
        Assert.Equal(["Photos/b.jpg"], album.Members);
        Assert.True(store.IsFavorite("Photos/d.jpg") && !store.IsFavorite("Photos/a.jpg"));
        // Polls every 50 ms, up to 200 times (about ten seconds), before the final assert.
        await CoreInfraHost.Until(() => File.Exists(file) && File.ReadAllText(file).Contains("Playa 2025"));

        store.DeleteAlbum(album.Id);
        Assert.Null(store.Album(album.Id));
        await CoreInfraHost.Until(() => !File.ReadAllText(file).Contains("Playa 2025"));
    }

    [Fact]
    public void Albums_sort_by_the_stored_order_and_show_their_cover_first()
    {
        using var host = new CoreInfraHost();
        var index = new[] { "x.jpg", "y.jpg", "z.jpg", "w.jpg" }
            .Select((p, i) => AlbumsGalleryTests.Item(p, AlbumsGalleryTests.At(2026, 1, 1 + i)))
            .ToDictionary(i => i.RelPath);
        var busy = new UserAlbum { Name = "B", Members = ["x.jpg", "y.jpg", "z.jpg", "w.jpg", "gone.jpg"], CoverPath = "x.jpg", Updated = DateTimeOffset.Now.AddDays(-3) };
        var recent = new UserAlbum { Name = "A", Members = ["x.jpg", "gone.jpg", "lost.jpg"] };

        // busy has five members and recent three, so busy comes first under Count.
        AlbumSorting.Current = AlbumSort.Count;
        Assert.Equal(AlbumSort.Count, AlbumSorting.Current);
        Assert.Equal([busy, recent], AlbumSorting.Current.Sorted([recent, busy], index));
        // The raw stored value changes AlbumSorting.Current without any call to AlbumSorting, and
        // the expected order flips.
        AppSettings.Set(AlbumSorting.StorageKey, "tamaño");
        Assert.Equal([recent, busy], AlbumSorting.Current.Sorted([busy, recent], index));

        // The chosen cover, then the two newest others; members missing from the library are left out.
        Assert.Equal(["x.jpg", "w.jpg", "z.jpg"], busy.CoverItems(index).Select(i => i.RelPath));
    }
}
