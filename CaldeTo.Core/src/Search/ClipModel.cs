using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CaldeTo.Core.Search;

/// <summary>
/// The shared semantic model. CLIP ViT-B/32, image branch, int8 (~85 MB).
///
/// One 512-dimensional fingerprint per photo, compared by distance.
///
/// Two ways to load it, because the app is shipped two different ways: a copy
/// baked into the package under Assets/, and a lazy, verified download for the
/// single-file build. Either one produces the same vectors.
/// </summary>
public sealed partial class ClipModel
{
    /// <summary>
    /// One process-wide instance so the model is downloaded and loaded at most once.
    /// </summary>
    public static ClipModel Shared { get; } = new();
    public ClipModel() { }

    public const string FileName = "clip-vit-b32-vision-q8.onnx";

    /// <summary>Immutable <i>revision</i> — never <c>/resolve/main/</c>, which would
    /// change the bytes under our pin the day upstream retrains.</summary>
    public const string DownloadUrl =
        "https://huggingface.co/Xenova/clip-vit-base-patch32/resolve/"
        + "d15189d7028b43f1d3e65039190477f6af591c2a/onnx/vision_model_quantized.onnx";

    /// <summary>
    /// Lowercase hex, compared as an exact string against the lowercased digest of the downloaded
    /// bytes.
    /// </summary>
    public const string Sha256 = "583fd1110a514667812fee7d684952aaf82a99b959760c8d7dca7e0ab9839299";
    /// <summary>
    /// Locate accepts a file only at exactly this length, so a truncated or stale copy counts as
    /// absent.
    /// </summary>
    public const long FileSize = 89_117_001;

    /// <summary>
    /// Holds at most one caller inside EnsureAsync, so concurrent callers never start a second
    /// download or load.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public ClipLabels Labels => _labels ??= ClipLabels.Shared;

    /// <summary>Loaded and ready to embed with.</summary>
    public bool IsReady => Encoder != null;

    /// <summary>On disk and the right size — the UI uses it to tell "nothing to
    /// do" apart from "ready to download".</summary>
    public bool IsPresent => Locate() != null;

    private static string? Locate()
    {
        // The bundled copy wins over a downloaded one when both are the right size.
        foreach (var p in new[] { BundledPath, Path.Combine(ModelsDirectory, FileName) })
        {
            // An unreadable or malformed path is skipped rather than failing the lookup.
            try { var fi = new FileInfo(p); if (fi.Exists && fi.Length == FileSize) return p; } catch { }
        }
        return null;
    }

    /// <summary>
    /// Make sure the model is here and loaded. <paramref name="allowDownload"/>
    /// decides whether a missing model may be fetched.
    /// Serial, on purpose — at most one download and one load.
    /// </summary>
    public async Task<bool> EnsureAsync(
        bool allowDownload, IProgress<double> progress, CancellationToken ct)
    {
        // Fast path without the gate; the check is repeated under the gate because another caller
        // may have finished loading meanwhile.
        if (Encoder != null) return true;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (Encoder != null) return true;

            var path = Locate();
            if (path == null)
            {
                if (!allowDownload) return false;
                // A failed download returns false, so the next call tries again.
                if ((path = await DownloadAsync(progress, ct).ConfigureAwait(false)) == null)
                    return false;
            }

            try
            {
                _ = Labels; // Realize the labels before the load.
                // Loading maps hundreds of MB — never on the caller's thread.
                var encoder = await Task.Run(() => new ClipImageEncoder(path, 1), ct).ConfigureAwait(false);
                // Set only after construction succeeds, so IsReady never reports a half-built
                // encoder.
                Encoder = encoder;
                SearchLog.Info("[Index] Modelo de análisis cargado: " + path);
                return true;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                SearchLog.Info("❌ [Index] No se pudo cargar el modelo: " + e.Message);
                // The bundled copy is never deleted; only a downloaded file is removed so the next
                // call downloads it again.
                if (!string.Equals(path, BundledPath, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(path); } catch { } // Corrupt: fetch a fresh one next time.
                }
                return false;
            }
        }
        catch (OperationCanceledException) { return false; }
        finally
        {
            // Released on every path, including cancellation and failed loads; otherwise later
            // callers would wait forever.
            _gate.Release();
        }
    }

    /// <summary>
    /// Stream to a <c>.part</c> while hashing. Any mismatch deletes the file.
    /// </summary>
    private static async Task<string?> DownloadAsync(IProgress<double> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(ModelsDirectory);
        var target = Path.Combine(ModelsDirectory, FileName);
        // Bytes land in a separate file and reach the final name only after the hash matches, so
        // Locate never picks up a partial download.
        var part = target + ".part";

        try
        {
            using var http = Net.Http.CreateClient(null);
            using var req = new HttpRequestMessage(HttpMethod.Get, DownloadUrl);

            // Reads headers only, so the body streams to disk instead of being buffered whole in
            // memory.
            using var res = await Net.Http.SendAsync(http, req, null, ct, HttpCompletionOption.ResponseHeadersRead)
                                         .ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
            {
                SearchLog.Info($"❌ [Index] Descarga del modelo: HTTP {(int)res.StatusCode}");
                return null;
            }

            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Without a Content-Length header, progress is measured against the pinned size.
            var total = res.Content.Headers.ContentLength ?? FileSize;

            await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, true))
            await using (var stream = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            {
                var hashing = new HashingStream(file, sha);
                var last = -1.0;
                await Net.Http.CopyWithInactivityAsync(stream, hashing, n =>
                {
                    // Clamped to 1 in case more bytes arrive than expected; Max avoids dividing by
                    // zero when a zero length is announced.
                    var f = Math.Min(1.0, (double)n / Math.Max(total, 1));
                    // Reports only in steps of at least 1%, which keeps UI updates to about a
                    // hundred.
                    if (f - last >= 0.01) { last = f; progress?.Report(f); }
                }, null, ct).ConfigureAwait(false);
            }

            // The digest covers exactly the bytes written, because every write passes through
            // HashingStream.
            var hex = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
            if (hex != Sha256)
            {
                SearchLog.Info("❌ [Index] El modelo descargado no coincide (SHA-256 " + hex + ")");
                File.Delete(part);
                return null;
            }

            // Overwrites a leftover file of the wrong size at the target name.
            File.Move(part, target, overwrite: true);
            progress?.Report(1);
            return target;
        }
        catch (Exception e)
        {
            if (e is not OperationCanceledException)
                SearchLog.Info("❌ [Index] Descarga del modelo: " + e.Message);
            // Any failure, cancellation included, removes the partial file.
            try { File.Delete(part); } catch { }
            return null;
        }
    }

    /// <summary>Forwards every byte while feeding the hash.</summary>
    private sealed class HashingStream(Stream inner, IncrementalHash hash) : Stream
    {
        /// <summary>
        /// Write-only wrapper; reading or seeking would bypass the hash.
        /// </summary>
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }

        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            hash.AppendData(buffer, offset, count);
            inner.Write(buffer, offset, count);
        }

        /// <summary>
        /// Overridden so asynchronous copies hash too; the order, hash then write, matches Write.
        /// </summary>
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
        {
            hash.AppendData(buffer.Span);
            await inner.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        }
    }
}
