/*
 * Checks sync and search rules against a local test host, using two handlers that intercept only
 * PUT requests: one answers 507 while a flag is set, the other hangs until cancelled. Each sync
 * test starts the shared SyncCenter inside the UI loop and puts the fake handler into its
 * uploader's WebDAV client. It then adds a temporary folder holding one file. In finally it
 * removes that source and stops the shared center. The last two tests check how a photo with a
 * decomposed Unicode name is listed and exported, and how photo search ranks its hits.
 */
using System.Net;
using CaldeTo.Core.Search;
using CaldeTo.Core.Sync;
using CaldeTo.Core.Transfers;
using CaldeTo.Core.WebDav;

namespace CaldeTo.Tests;

/// <summary>The rules the sync and search jobs rest on.</summary>
[Collection(AppDataCollection.Name)]
public class SyncSearchRuleTests
{
    /// <summary>A cloud that refuses every PUT as full (507) until told otherwise.</summary>
    private sealed class FullCloud() : DelegatingHandler(new SocketsHttpHandler())
    {
        /// <summary>
        /// Volatile because the test clears it while the uploader may be sending on another thread;
        /// while true, every PUT is refused.
        /// </summary>
        public volatile bool Full = true;
        /// <summary>
        /// Counts refused PUTs, raised with Interlocked because sends can overlap.
        /// </summary>
        public int Refused;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Non-PUT requests, and every request once Full is cleared, go to the real server, so
            // listings and scans keep working.
            if (request.Method != HttpMethod.Put || !Full) return base.SendAsync(request, ct);
            Interlocked.Increment(ref Refused);
            return Task.FromResult(new HttpResponseMessage((HttpStatusCode)507));
        }
    }

    /// <summary>A cloud whose PUTs never answer; only cancelling one ends it.</summary>
    private sealed class StalledCloud() : DelegatingHandler(new SocketsHttpHandler())
    {
        public int Puts;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.Method != HttpMethod.Put) return await base.SendAsync(request, ct);
            // Counting started PUTs lets the test prove that a cancelled upload is not started
            // again.
            Interlocked.Increment(ref Puts);
            await Task.Delay(Timeout.Infinite, ct);
            throw new OperationCanceledException(ct);
        }
    }

    [Fact]
    public async Task A_full_cloud_stops_the_upload_lane_until_the_user_syncs_again()
    {
        using var host = new CoreInfraHost();
        var session = await SyncSearchJobTests.SignInAsync();
        using var ui = new SyncSearchJobTests.UiLoop();
        var local = Directory.CreateTempSubdirectory("pc-folder-").FullName;
        SyncSearchJobTests.Write(local, "a.txt", "uno", -60);
        var center = SyncCenter.Shared;
        var cloud = new FullCloud();
        var id = await ui.Run(() =>
        {
            center.Start(session);
            // Set after Start so that uploads go through the fake handler, reusing the signed-in
            // session's auth.
            center.Uploader.Client = new WebDavClient(session.Client!.Auth, cloud);
            center.AddFolders([local]);
            return center.FolderSources.Single(s => s.LocalPath == PcFolders.Standardize(local)).Id;
        });
        try
        {
            // The error's message is the text the center shows as its waiting reason and as the
            // error in its activity list.
            var full = new SyncUploadException(SyncUploadErrorKind.QuotaExceeded).Message;
            await SyncSearchJobTests.Until(() => ui.Run(() => center.WaitingReason == full));
            // Gives the lane time to retry; a single refused PUT then shows it stopped after the
            // first 507.
            await Task.Delay(500);
            Assert.Equal(1, cloud.Refused);
            Assert.True(await ui.Run(() => center.Overall.NeedsAttention));
            Assert.Equal(SyncPhase.Waiting(full), await ui.Run(() => center.Status(id).Phase));
            Assert.Contains(await ui.Run(() => center.Activity), a => a.Kind == SyncActivityKind.Error && a.Text == full);

            // The lane stays stopped until SyncNow; clearing the flag first lets the next PUT
            // reach the server.
            cloud.Full = false;
            await ui.Run(() => { center.SyncNow(); return 0; });
            // Uploaded now, or found there by the scan that SyncNow also starts.
            await SyncSearchJobTests.Until(() => ui.Run(() => center.Status(id) is { Pending: 0, Counts.Files: 1 }));
            // The file must now exist in the host's cloud root, under the remote folder the source
            // was given.
            Assert.True(File.Exists(Path.Combine(host.Cloud.Root, center.Sources.Single(s => s.Id == id).RemoteFolder, "a.txt")));
            Assert.Null(await ui.Run(() => center.WaitingReason));
        }
        finally
        {
            await ui.Run(() => { center.Remove(id); center.Stop(); return 0; });
        }
    }

    [Fact]
    public async Task An_upload_the_user_cancels_is_not_sent_again()
    {
        using var host = new CoreInfraHost();
        var session = await SyncSearchJobTests.SignInAsync();
        using var ui = new SyncSearchJobTests.UiLoop();
        var local = Directory.CreateTempSubdirectory("pc-folder-").FullName;
        SyncSearchJobTests.Write(local, "a.txt", "uno", -60);
        var center = SyncCenter.Shared;
        var cloud = new StalledCloud();
        var id = await ui.Run(() =>
        {
            center.Start(session);
            center.Uploader.Client = new WebDavClient(session.Client!.Auth, cloud);
            center.AddFolders([local]);
            return center.FolderSources.Single(s => s.LocalPath == PcFolders.Standardize(local)).Id;
        });
        try
        {
            // Waits until the single upload is in flight, so the cancel hits a running transfer.
            await CoreInfraHost.Until(() => cloud.Puts == 1);
            // What the cancel button on the upload's row in the transfers list does.
            await ui.Run(() => { TransferQueue.Shared.Transfers.First(t => t.Name == "a.txt").Cancel(); return 0; });
            await SyncSearchJobTests.Until(() => ui.Run(() => center.Uploader.PendingCount(id) == 0));
            // With nothing left pending, a count still at 1 shows the cancelled file was dropped,
            // not queued again.
            Assert.Equal(1, cloud.Puts);
        }
        finally
        {
            await ui.Run(() => { center.Remove(id); center.Stop(); return 0; });
        }
    }

    [Fact]
    public async Task A_photo_named_in_decomposed_unicode_is_listed_and_handed_over_from_its_own_path()
    {
        var pictures = Directory.CreateTempSubdirectory("pictures-").FullName;
        // The combining tilde keeps the name decomposed, and the export must hand back this exact
        // path.
        var path = Path.Combine(pictures, "Espan\u0303a.jpg");
        File.WriteAllBytes(path, [0xFF, 0xD8, 0xFF, 0xD9]);
        var provider = new PicturesPhotoProvider(() => [pictures], () => []);

        var asset = Assert.Single(provider.Details(provider.AssetList(includeVideos: false)));
        Assert.Equal((path, false), await provider.ExportOriginalAsync(asset, default));
    }

    [Fact]
    public async Task Photo_search_ranks_names_then_labels_through_the_curated_term_then_text()
    {
        using var host = new CoreInfraHost();
        var store = ContentIndexStore.Shared;
        await store.ResetAsync();
        // Only these five items can be hits, so gone.jpg's strong beach label is indexed but must
        // not show up.
        var library = new[] { "playa.jpg", "x1.jpg", "x2.jpg", "x3.jpg", "x4.jpg" }
            .Select(n => new DavItem { RelPath = "Photos/" + n, Name = n }).ToList();
        await Index("x1.jpg", [new("beach", 0.9f)]);
        await Index("x2.jpg", [new("ocean", 0.6f), new("dog", 0.95f)]);
        await Index("x3.jpg", [new("shore", 0.35f)]);
        await Index("x4.jpg", [], "Paseo por la playa de Riazor");
        await Index("gone.jpg", [new("beach", 0.99f)]);

        var hits = await PhotoSearch.SearchAsync("playa", library);

        // The name match comes first, then the beach label at 0.9 ahead of ocean at 0.6, then the
        // text match. x3's shore label at 0.35 is left out.
        Assert.Equal(["Photos/playa.jpg", "Photos/x1.jpg", "Photos/x2.jpg", "Photos/x4.jpg"], hits.Select(h => h.Id));
        Assert.IsType<PhotoSearch.Reason.Name>(hits[0].Reason);
        Assert.Equal(new PhotoSearch.Reason.Label(LabelVocabulary.Term("beach")!, "beach", 0.9f), hits[1].Reason);
        Assert.IsType<PhotoSearch.Reason.Text>(hits[3].Reason);

        // Stores each entry at the current analysis version with text marked done, so the index
        // treats it as complete.
        Task Index(string name, ContentIndexStore.Label[] labels, string? text = null) => store.UpsertAsync(new()
        {
            Path = "Photos/" + name, AnalysisVersion = ContentIndexer.AnalysisVersion, TextDone = true,
            Labels = labels, Text = text,
        });
    }
}
