/*
 * Writes three JPEGs of one generated scene into a cloud folder, lets ContentIndexer index them
 * for a signed-in session, and checks what the duplicate pipeline makes of them. The indexer fills
 * ContentIndexStore with each file's original details. DuplicateDetector.UpdateAsync then groups
 * near copies, and KeepAdvisor.Rank orders the group's members from the one to keep down to the
 * last. Both stores are reset before the indexer starts, and the indexer is stopped in finally.
 */
using CaldeTo.Core.Photos;
using CaldeTo.Core.Search;
using ImageMagick;

namespace CaldeTo.Tests;

/// <summary>The duplicates' metadata scan, through the content indexer as the app joins it.</summary>
[Collection(AppDataCollection.Name)]
public class DuplicateMetadataTests
{
    [Fact]
    public async Task Indexed_copies_carry_their_originals_details_and_the_full_size_camera_copy_is_advised_to_keep()
    {
        using var host = new CoreInfraHost();
        var session = await SyncSearchJobTests.SignInAsync();
        SyncSearchJobTests.PlaceTinyModel();
        var folder = Path.Combine(host.Cloud.Root, "Photos/2024/05");
        Directory.CreateDirectory(folder);
        // The 1600×1200 scene gives two full-size copies at quality 92, one of them with camera
        // EXIF, and a 400-wide copy at quality 60.
        using (var scene = new MagickImage("plasma:fractal", new MagickReadSettings { Width = 1600, Height = 1200 }))
        {
            Copy(scene, Path.Combine(folder, "playa.jpg"), 1600, 92, camera: true);
            Copy(scene, Path.Combine(folder, "playa copia.jpg"), 1600, 92, camera: false);
            Copy(scene, Path.Combine(folder, "p.jpg"), 400, 60, camera: false);
        }
        await ContentIndexStore.Shared.ResetAsync();
        PhotoLibraryStore.Shared.Reset();
        var indexer = ContentIndexer.Shared;
        indexer.Start(session);
        try
        {
            string[] paths = ["Photos/2024/05/p.jpg", "Photos/2024/05/playa copia.jpg", "Photos/2024/05/playa.jpg"];
            // The wait ends only once the indexer has stopped and all three files carry their
            // Original details.
            await SyncSearchJobTests.Until(async () => !indexer.IsRunning
                && (await ContentIndexStore.Shared.DupInfoAsync(paths)).Values.Count(i => i.Original is not null) == 3);
            await DuplicateDetector.Shared.UpdateAsync();
            var items = PhotoLibraryStore.Shared.Items.ToDictionary(i => i.RelPath);
            var group = Assert.Single(await DuplicateDetector.Shared.GroupsAsync(DuplicateDetector.Level.Near, items.Keys.ToHashSet()));
            var infos = await ContentIndexStore.Shared.DupInfoAsync(group.Paths.ToList());
            // Each member pairs its library item with its dup info. The full-size camera copy must
            // rank first and the small low-quality copy last.
            var (ordered, _) = KeepAdvisor.Rank(group.Paths.Select(p => new DuplicateMember(items[p], infos[p], infos[p].Original)).ToList());

            var camera = infos["Photos/2024/05/playa.jpg"].Original!;
            Assert.Equal((1600, 1200, new FileInfo(Path.Combine(folder, "playa.jpg")).Length, "image/jpeg", "Canon EOS 80D"),
                (camera.Width, camera.Height, camera.FileSize, camera.FileType, camera.Camera));
            var small = infos["Photos/2024/05/p.jpg"].Original!;
            Assert.Equal((400, 300, (string?)null), (small.Width, small.Height, small.Camera));
            Assert.Equal("Photos/2024/05/playa.jpg", ordered[0].Path);
            Assert.Equal("Photos/2024/05/p.jpg", ordered[^1].Path);
        }
        finally
        {
            indexer.Stop();
        }
        // Off Windows no WinRT module is left for a finalizer to abort the process.
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    /// <summary>A JPEG copy of <paramref name="scene"/> at 4:3, with the camera in its EXIF if asked.</summary>
    private static void Copy(MagickImage scene, string path, uint width, uint quality, bool camera)
    {
        using var image = scene.Clone();
        // The height is width × 3 / 4, so 1600 gives 1200 and 400 gives 300, which matches the
        // sizes the test expects.
        image.Resize(width, width * 3 / 4);
        image.Quality = quality;
        if (camera)
        {
            var exif = new ExifProfile();
            // Make and Model are written as separate tags, and the indexer is expected to read
            // them back joined as a single camera string.
            exif.SetValue(ExifTag.Make, "Canon");
            exif.SetValue(ExifTag.Model, "EOS 80D");
            image.SetProfile(exif);
        }
        image.Write(path);
    }
}
