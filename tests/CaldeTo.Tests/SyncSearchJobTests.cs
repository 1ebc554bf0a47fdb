/*
 * Runs sync, photo upload, thumbnails, photo editing, content indexing and duplicate grouping end
 * to end against CoreInfraHost's local cloud. Jobs that expect the app's UI thread get one from
 * UiLoop, which the core's UiThread hooks post to. Tests reach SyncCenter and the engines through
 * ui.Run, and afterwards check ui.Error for exceptions thrown in posted work. Shared singletons
 * such as SyncCenter.Shared, ContentIndexStore.Shared and PhotoLibraryStore.Shared are reset or
 * stopped inside the test that uses them. Polling helpers wait for background work to settle.
 */
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.PhotoEdit;
using CaldeTo.Core.Photos;
using CaldeTo.Core.Search;
using CaldeTo.Core.Sync;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Core.WebDav;
using ImageMagick;

namespace CaldeTo.Tests;

/// <summary>The sync, thumbnail, photo editing, content search and duplicate jobs, one each,
/// through the core's classes as the app joins them.</summary>
[Collection(AppDataCollection.Name)]
public class SyncSearchJobTests
{
    [Fact]
    public async Task A_PC_folder_goes_to_the_cloud_and_follows_a_rename_a_deletion_and_a_cloud_folder_removed_meanwhile()
    {
        using var host = new CoreInfraHost();
        var session = await SignInAsync();
        using var ui = new UiLoop();
        var local = Directory.CreateTempSubdirectory("pc-folder-").FullName;
        var center = SyncCenter.Shared;
        // The returned date is kept to compare with the server's modification time. Write rounds
        // it to whole seconds.
        var aTime = Write(local, "a.txt", "uno", -60);
        Write(local, "sub/b.txt", "dos", -50);
        Write(local, "c.txt", "tres", -40);
        // Starting, adding and switching to Mirror run on the UI loop. The `with` copy carries the
        // new mode, and Update stores it.
        var source = await ui.Run(() =>
        {
            center.Start(session);
            center.AddFolders([local]);
            // Standardize gives the same path form that AddFolders stored, so Single finds the new
            // source.
            var added = center.FolderSources.Single(s => s.LocalPath == PcFolders.Standardize(local));
            center.Update(added with { Mode = SyncMode.Mirror });
            return added;
        });
        try
        {
            string Cloud(string rel) => Path.Combine(host.Cloud.Root, source.RemoteFolder, rel);
            // Waits until all three files are uploaded and nothing is pending.
            await Until(() => ui.Run(() => center.Status(source.Id) is { Pending: 0, Counts.Uploaded: 3 }));
            var client = host.Client();
            Assert.Equal("dos"u8.ToArray(), await client.GetBytesAsync(source.RemoteFolder + "/sub/b.txt"));
            // The server keeps the local modification time exactly, which needs the whole-second
            // date from Write.
            Assert.Equal(aTime, (await client.StatAsync(source.RemoteFolder + "/a.txt"))!.Modified);

            // The cloud loses the subfolder the lane had made (its PUT answers 409), while on the
            // PC a file changes, one is renamed and one is deleted.
            await client.DeleteAsync(source.RemoteFolder + "/sub");
            Write(local, "sub/b.txt", "dos, otra vez", -30);
            File.Move(Path.Combine(local, "a.txt"), Path.Combine(local, "a2.txt"));
            File.Delete(Path.Combine(local, "c.txt"));
            // Returns 0 only because Run needs a result type.
            await ui.Run(() => { center.SyncNow(source.Id); return 0; });

            // The run is done when a2 exists and a is gone (the rename), c is gone, and sub/b is
            // back although its folder was removed in the cloud. Two files are then counted: a2
            // and sub/b.
            await Until(() => ui.Run(() => File.Exists(Cloud("a2.txt")) && !File.Exists(Cloud("a.txt"))
                && !File.Exists(Cloud("c.txt")) && File.Exists(Cloud("sub/b.txt"))
                && center.Status(source.Id) is { Pending: 0, Counts.Files: 2 }));
            Assert.Equal("dos, otra vez", File.ReadAllText(Cloud("sub/b.txt")));
            var activity = await ui.Run(() => center.Activity.Where(a => a.SourceId == source.Id).Select(a => a.Kind).ToList());
            Assert.Contains(SyncActivityKind.Renamed, activity);
            Assert.Contains(SyncActivityKind.Deleted, activity);
        }
        finally
        {
            // Removes the folder source and stops the shared center even if an assertion failed.
            await ui.Run(() => { center.Remove(source.Id); center.Stop(); return 0; });
        }
        // Any exception thrown in work posted to the loop would be kept in Error.
        Assert.Null(ui.Error);
    }

    [Fact]
    public async Task The_photo_library_is_filed_by_month_in_the_cloud_and_another_device_does_not_send_it_again()
    {
        using var host = new CoreInfraHost();
        var session = await SignInAsync();
        using var ui = new UiLoop();
        var library = Directory.CreateTempSubdirectory("photos-").FullName;
        Image(Path.Combine(library, "IMG_1.jpg"), MagickColors.Red);
        Image(Path.Combine(library, "IMG_2.png"), MagickColors.Blue);
        // The dates pick the month folders: July 2023 goes to 2023/07 and August 2023 to 2023/08.
        File.SetLastWriteTimeUtc(Path.Combine(library, "IMG_1.jpg"), new DateTime(2023, 7, 14, 12, 0, 0, DateTimeKind.Utc));
        File.SetLastWriteTimeUtc(Path.Combine(library, "IMG_2.png"), new DateTime(2023, 8, 16, 12, 0, 0, DateTimeKind.Utc));
        var center = SyncCenter.Shared;
        var source = new SyncSource { Name = "Fotos", Kind = SyncSourceKind.Photos, RemoteFolder = "Photos" };
        var engine = new PhotosSyncEngine(source, center, new FolderPhotoProvider(library));
        // The same source with a new Id stands for a second device reading the same library.
        var other = new PhotosSyncEngine(source with { Id = Guid.NewGuid() }, center, new FolderPhotoProvider(library));
        var client = host.Client();
        try
        {
            await ui.Run(() => { center.Start(session); engine.ScanNow(); return 0; });
            // Tagged with their library ids once uploaded; the PNG went up as a JPEG.
            await Until(async () => Directory.Exists(Path.Combine(host.Cloud.Root, "Photos"))
                && (await client.ListRecursiveAsync("Photos")).Count(i => i.CloudId != null) == 2);
            // FF D8 is the JPEG start marker, showing the PNG was converted on the way up.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, (await client.GetBytesAsync("Photos/2023/08/IMG_2.jpg"))[..2]);
            Assert.True(File.Exists(Path.Combine(host.Cloud.Root, "Photos/2023/07/IMG_1.jpg")));
            Assert.Equal(2, await ui.Run(() => engine.Status.TotalThisRun));

            await ui.Run(() => { other.ScanNow(); return 0; });
            // The second engine finds both photos already in the cloud, counts them as from other
            // devices and uploads none.
            await Until(() => ui.Run(() => other.Status is { FromOtherDevices: 2, Phase.Kind: SyncPhaseKind.Idle }));
            Assert.Equal(0, await ui.Run(() => other.Status.TotalThisRun));
            Assert.Equal(2, (await SyncIndex.Shared.CountsAsync(other.Source.Id)).AlreadyThere);
        }
        finally
        {
            await ui.Run(() => { engine.Stop(); other.Stop(); center.Stop(); return 0; });
        }
        Assert.Null(ui.Error);
    }

    [Fact]
    public async Task A_thumbnail_comes_from_the_server_once_and_then_from_memory_and_the_disk()
    {
        using var host = new CoreInfraHost();
        Image(Path.Combine(host.Cloud.Root, "Photos/a.jpg"), MagickColors.Orange, 800, 600);
        var client = host.Client();
        // Thumbnails are decoded here with PixelImage, with 4096 passed to its decode call.
        ThumbnailService.Decoder = async (bytes, _) =>
            await PixelImage.DecodeAsync(bytes, 4096) is { } p ? new DecodedImage(p, p.Width, p.Height) : null;
        // Clears the caches, so the first request must go to the server.
        ThumbnailService.Shared.ClearAll();

        var thumb = await ThumbnailService.Shared.ThumbnailAsync(client, "Photos/a.jpg");
        var viewer = await ThumbnailService.Shared.ViewerPreviewAsync(client, "Photos/a.jpg");

        // 800 × 600 scaled to 256 on the long side keeps 4:3, giving 256 × 192.
        Assert.Equal((256, 192), (thumb!.Width, thumb.Height));
        Assert.NotNull(viewer);
        Assert.Same(thumb, ThumbnailService.Shared.CachedInMemory("Photos/a.jpg"));
        // Gone from the cloud, the preview still comes from the disk cache to a fresh start.
        File.Delete(Path.Combine(host.Cloud.Root, "Photos/a.jpg"));
        // A new instance starts with empty memory, so the 256-wide result after deletion can only
        // come from the disk cache.
        Assert.Equal(256, (await new ThumbnailService().ThumbnailAsync(client, "Photos/a.jpg"))!.Width);
        // A path that is missing and was never cached gives null.
        Assert.Null(await ThumbnailService.Shared.ThumbnailAsync(client, "Photos/missing.jpg"));
    }

    [Fact]
    public void A_photo_is_brightened_rotated_cropped_and_saved_with_its_camera_data()
    {
        var dir = Directory.CreateTempSubdirectory("edit-").FullName;
        var original = Path.Combine(dir, "foto.jpg");
        using (var image = Gradient(300, 200, MagickColors.DarkBlue, MagickColors.Gray))
        {
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.Make, "Canon");
            image.SetProfile(exif);
            image.Write(original);
        }
        var pixels = PhotoFile.Load(original);
        var history = new PhotoEditHistory();
        history.Reset(PhotoAdjustments.None);

        // Both exposure changes carry the key "exposure". The comment on the assertion below
        // treats them as one step.
        history.Set(history.Current with { Exposure = 0.4 }, "exposure");
        history.Set(history.Current with { Exposure = 0.8 }, "exposure");
        history.Set(history.Current with { Geometry = PhotoGeometryMath.Rotate(history.Current.Geometry, 1) });
        history.Set(history.Current with { Geometry = history.Current.Geometry with { CropWidth = 0.5 } });
        // Two undos take back the crop and the rotation.
        history.Undo();
        history.Undo();
        Assert.Equal((0.8, PhotoGeometry.Identity), (history.Current.Exposure, history.Current.Geometry));   // the drag is one step
        history.Redo();
        history.Redo();
        var edited = new PhotoPipeline(pixels).Render(history.Current);
        var output = Path.Combine(dir, PhotoFile.EditedName("foto.jpg", "Editada", []));
        PhotoFile.SaveJpeg(original, edited, output);

        // A quarter-turn makes 300 × 200 into 200 × 300, and CropWidth 0.5 halves the width to
        // 100.
        Assert.Equal((100, 300), (edited.Width, edited.Height));
        using var saved = new MagickImage(output);
        Assert.Equal((100u, 300u), (saved.Width, saved.Height));
        Assert.Equal("Canon", saved.GetExifProfile()!.GetValue(ExifTag.Make)!.Value);
        // The camera make from the original survives the save, and Software is set to CaldeTo.
        Assert.Equal("CaldeTo", saved.GetExifProfile()!.GetValue(ExifTag.Software)!.Value);
        // The same render with exposure 0. Exposure 0.8 must raise the mean byte value by more
        // than 10.
        var unexposed = new PhotoPipeline(pixels).Render(history.Current with { Exposure = 0 });
        Assert.True(Mean(edited.Rgb) > Mean(unexposed.Rgb) + 10);
    }

    [Fact]
    public async Task The_library_is_analysed_with_the_model_found_by_name_and_its_copies_grouped()
    {
        using var host = new CoreInfraHost();
        var session = await SignInAsync();
        // Puts the tiny model where ClipModel looks, so the indexer finds it by name instead of
        // downloading one.
        PlaceTinyModel();
        Image(Path.Combine(host.Cloud.Root, "Photos/2024/05/playa.jpg"), MagickColors.Red);
        // Same colour and size as playa.jpg, so the bytes match and the pair is an exact
        // duplicate.
        Image(Path.Combine(host.Cloud.Root, "Photos/2024/05/playa copia.jpg"), MagickColors.Red);
        Image(Path.Combine(host.Cloud.Root, "Photos/2024/05/monte.jpg"), MagickColors.Green);
        // Resets the index and library, so the counts below start from zero.
        await ContentIndexStore.Shared.ResetAsync();
        PhotoLibraryStore.Shared.Reset();
        var indexer = ContentIndexer.Shared;
        indexer.Start(session);
        try
        {
            // Indexing is done when all three photos are counted and the indexer has stopped
            // running.
            await CoreInfraHost.Until(() => indexer.IndexedCount == 3 && !indexer.IsRunning);
            Assert.Equal(AnalysisModelState.Ready, indexer.ModelState);
            var hits = await PhotoSearch.SearchAsync("playa", PhotoLibraryStore.Shared.Items);
            // Order() sorts the ids, so the assertion doesn't depend on search ranking.
            Assert.Equal(["Photos/2024/05/playa copia.jpg", "Photos/2024/05/playa.jpg"], hits.Select(h => h.Id).Order());
            Assert.All(hits, h => Assert.IsType<PhotoSearch.Reason.Name>(h.Reason));

            await DuplicateDetector.Shared.UpdateAsync();
            // Only paths still in the library take part in grouping.
            var alive = PhotoLibraryStore.Shared.Items.Select(i => i.RelPath).ToHashSet();
            var group = Assert.Single(await DuplicateDetector.Shared.GroupsAsync(DuplicateDetector.Level.Exact, alive));
            Assert.Equal(["Photos/2024/05/playa copia.jpg", "Photos/2024/05/playa.jpg"], group.Paths);
        }
        finally
        {
            indexer.Stop();
        }
    }

    [Fact]
    public async Task Copies_of_one_scene_are_grouped_and_the_camera_original_is_advised_to_keep()
    {
        using var host = new CoreInfraHost();
        var store = ContentIndexStore.Shared;
        await store.ResetAsync();
        var at = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero);
        var scene = Vector(1);
        // Every component moves 0.012 in alternating directions, so c stays near the scene vector
        // without being identical to it.
        var nudged = scene.Select((v, i) => v + (i % 2 == 0 ? 0.012f : -0.012f)).ToArray();
        // a and b share the vector and hash 30 s apart, and c shares the hash at 60 s. d has
        // another vector and hash and lies three days later.
        await Index("a.jpg", scene, at, 40, 0x0F0F_0F0F_0F0F_0F0F);
        await Index("b.jpg", scene, at.AddSeconds(30), 90, 0x0F0F_0F0F_0F0F_0F0F);
        await Index("c.jpg", nudged, at.AddSeconds(60), 60, 0x0F0F_0F0F_0F0F_0F0F);
        await Index("d.jpg", Vector(2), at.AddDays(3), 60, 0x3333_3333_3333_3333);
        // a is 12 MP in 5 MB and has a camera name. b and c are 1.92 MP in 400 KB and 300 KB.
        await store.SaveOriginalAsync("a.jpg", new() { Width = 4000, Height = 3000, FileSize = 5_000_000, FileType = "jpg", Camera = "Cámara" });
        await store.SaveOriginalAsync("b.jpg", new() { Width = 1600, Height = 1200, FileSize = 400_000, FileType = "jpg" });
        await store.SaveOriginalAsync("c.jpg", new() { Width = 1600, Height = 1200, FileSize = 300_000, FileType = "jpg" });

        await DuplicateDetector.Shared.UpdateAsync();
        var alive = new HashSet<string> { "a.jpg", "b.jpg", "c.jpg", "d.jpg" };
        var exact = Assert.Single(await DuplicateDetector.Shared.GroupsAsync(DuplicateDetector.Level.Exact, alive));
        var near = Assert.Single(await DuplicateDetector.Shared.GroupsAsync(DuplicateDetector.Level.Near, alive));
        var infos = await store.DupInfoAsync(near.Paths.ToList());
        // Rank orders the near group and returns the reasons for keeping the first member.
        var (ordered, reasons) = KeepAdvisor.Rank(near.Paths
            .Select(p => new DuplicateMember(new DavItem { RelPath = p, Name = p }, infos[p], infos[p].Original)).ToList());

        Assert.Equal(["a.jpg", "b.jpg"], exact.Paths);
        Assert.Equal(["a.jpg", "b.jpg", "c.jpg"], near.Paths);
        Assert.Equal("a.jpg", ordered[0].Path);
        // For a: 4000 × 3000 beats 1600 × 1200. It has the most bytes per pixel, 5,000,000 /
        // 12,000,000 ≈ 0.42 against about 0.21 and 0.16. It is the only one with a camera name.
        Assert.Equal([KeepReason.Resolution, KeepReason.LessCompressed, KeepReason.CameraData], reasons);

        // Each record uses the current AnalysisVersion, a fixed 512 × 384 size and a zero 48-byte
        // colour grid, so only the vector, date, sharpness and hash vary.
        Task Index(string path, float[] print, DateTimeOffset date, double sharpness, ulong hash) => store.UpsertAsync(new()
        {
            Path = path, CaptureDate = date, AnalysisVersion = ContentIndexer.AnalysisVersion, TextDone = true,
            Width = 512, Height = 384, FeaturePrint = FeaturePrint.Encode(print), Sharpness = sharpness, DHash = hash,
            ColorGrid = new byte[48],
        });
    }

    // MARK: - helpers

    /// <summary>The app's UI thread as the core sees it: one thread that runs posted work in
    /// order and where awaits come back. Registered for one test, then the core's default again.</summary>
    internal sealed class UiLoop : SynchronizationContext, IDisposable
    {
        /// <summary>
        /// Post adds to this queue, and the loop thread takes the work out in order.
        /// </summary>
        private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> _work = new();
        private readonly Thread _thread;
        public Exception? Error { get; private set; }

        public UiLoop()
        {
            // The thread sets this context on itself, so awaits started in posted work continue on
            // this thread.
            _thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                // Only the first exception is kept; later ones are dropped and the loop goes on.
                foreach (var (work, state) in _work.GetConsumingEnumerable())
                    try { work(state); } catch (Exception e) { Error ??= e; }
            }) { IsBackground = true };
            _thread.Start();
            // The predicate tells the core which thread counts as the UI thread, and actions are
            // posted through this loop's queue.
            UiThread.Register(() => Thread.CurrentThread == _thread, a => Post(_ => a(), null));
        }

        public override void Post(SendOrPostCallback d, object? state) => _work.Add((d, state));

        /// <summary>
        /// Delegates to UiThread.RunAsync, which dispatches through the registration above.
        /// </summary>
        public Task<T> Run<T>(Func<T> work) => UiThread.RunAsync(work);

        /// <summary>
        /// Puts thread-pool dispatch back. The loop thread stays blocked on its queue, and as a
        /// background thread it doesn't keep the process alive.
        /// </summary>
        public void Dispose() => UiThread.Register(() => true, a => ThreadPool.QueueUserWorkItem(_ => a()));
    }

    internal static async Task<AccountSession> SignInAsync()
    {
        var session = new AccountSession();
        // Signs in with the account that CoreInfraHost's panel knows.
        await session.LoginAsync(CoreInfraHost.Email, CoreInfraHost.PanelPassword);
        return session;
    }

    internal static async Task Until(Func<Task<bool>> condition)
    {
        // Polls up to 200 times, 50 ms apart (about 10 seconds), then asserts once more so a
        // timeout fails as an assertion.
        for (int i = 0; i < 200; i++)
        {
            if (await condition()) return;
            await Task.Delay(50);
        }
        Assert.True(await condition());
    }

    /// <summary>A text file dated <paramref name="minutes"/> from now; returns its date in whole seconds.</summary>
    internal static DateTimeOffset Write(string root, string rel, string text, int minutes)
    {
        var path = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        // Going through Unix seconds drops the sub-second part. The date set on the file then
        // equals the one a store keeping whole seconds gives back.
        var date = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.AddMinutes(minutes).ToUnixTimeSeconds());
        File.SetLastWriteTimeUtc(path, date.UtcDateTime);
        return date;
    }

    /// <summary>
    /// Uses ImageMagick's "gradient:" pseudo-image between two hex colours, at the given size.
    /// </summary>
    private static MagickImage Gradient(uint width, uint height, MagickColor from, MagickColor to)
        => new($"gradient:{from.ToHexString()}-{to.ToHexString()}", new MagickReadSettings { Width = width, Height = height });

    private static void Image(string path, MagickColor color, uint width = 96, uint height = 64)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A gradient to black rather than a flat fill, so the image has varied pixels.
        using var image = Gradient(width, height, color, MagickColors.Black);
        image.Write(path);
    }

    /// <summary>
    /// The plain average of the byte values in the buffer.
    /// </summary>
    private static double Mean(byte[] bytes) => bytes.Average(b => (double)b);

    private static float[] Vector(int seed)
    {
        // A fixed seed gives the same 512 values on every call, so Vector(1) repeats exactly.
        var random = new Random(seed);
        var v = Enumerable.Range(0, 512).Select(_ => (float)(random.NextDouble() - 0.5)).ToArray();
        ClipImageEncoder.Normalize(v);
        return v;
    }

    /// <summary>The content model where the app keeps a downloaded one: the tiny test model
    /// (pixel_values [1,3,224,224] → mean colour → image_embeds [1,512]) padded to the pinned size
    /// with an unknown protobuf field, which ONNX Runtime skips.</summary>
    internal static void PlaceTinyModel()
    {
        var model = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "tiny-clip.onnx"));
        byte[] tag = [0xC2, 0x3E];   // field 1000, length-delimited
        // The padding fills everything after the model, the two tag bytes and four length bytes,
        // up to ClipModel.FileSize.
        long padding = ClipModel.FileSize - model.Length - tag.Length - 4;
        var length = new byte[4];
        // Writes the padding as a varint forced to four bytes: seven bits per byte, low group
        // first, with the top bit set on the first three. Four bytes hold at most 2^28 − 1.
        for (int i = 0; i < 4; i++) length[i] = (byte)((padding >> (7 * i)) & 0x7F | (i < 3 ? 0x80 : 0));
        Directory.CreateDirectory(ClipModel.ModelsDirectory);
        using var file = File.Create(Path.Combine(ClipModel.ModelsDirectory, ClipModel.FileName));
        file.Write(model);
        file.Write(tag);
        file.Write(length);
        // SetLength extends the file with zero bytes, which become the unknown field's content,
        // and ends exactly at FileSize.
        file.SetLength(ClipModel.FileSize);
    }
}
