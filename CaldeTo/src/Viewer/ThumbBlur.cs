using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Thumbnails;
using CaldeTo.Core.WebDav;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace CaldeTo.Views.Viewer;

/// <summary>Builds the neutral placeholder each media page shows while its real content loads: the
/// ALREADY-cached preview decoded down to a tiny bitmap, which reads as heavily blurred once it is
/// stretched (upstream MediaImageFullscreen's <c>getBlurImage()</c>). Best-effort and
/// allocation-only — it never touches the network, so there is nothing to lose.</summary>
public static class ThumbBlur
{
    /// <summary>The preview-disk-cache read + decode run off-thread; only the
    /// <c>SoftwareBitmap</c> → image hop runs on the dispatcher (XAML types). Null when nothing is
    /// cached or anything fails; the caller must treat that as failure.</summary>
    public static async Task<ImageSource> CreateAsync(WebDavClient client, string relPath, int longSide = 28,
                                                      CancellationToken ct = default)
    {
        try
        {
            // The key must match the one the thumbnail pipeline wrote: same base, user, path, 256
            // long side and the same flag, or every lookup misses.
            var key = PreviewDiskCache.Key(client.Auth.Base, client.Auth.User, relPath, 256, true);
            var bytes = await Task.Run(() => Disk.Read(key), ct).ConfigureAwait(false);
            if (bytes == null) return null;
            SoftwareBitmap bitmap;
            using (var stream = new InMemoryRandomAccessStream())
            {
                await stream.WriteAsync(bytes.AsBuffer()).AsTask().ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                stream.Seek(0);
                var decoder = await BitmapDecoder.CreateAsync(stream).AsTask().ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                // Scale never exceeds 1, so a small preview is not enlarged; e.g. a 256×192
                // preview with longSide 28 gives scale 0.109 and a 28×21 bitmap.
                double scale = Math.Min(1.0, (double)longSide / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
                var transform = new BitmapTransform
                {
                    ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale)),
                    ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale)),
                    InterpolationMode = BitmapInterpolationMode.Fant,
                };
                // The bitmap is requested as premultiplied Bgra8 because SoftwareBitmapSource
                // accepts only that format.
                bitmap = await decoder.GetSoftwareBitmapAsync(
                    BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
                    ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb)
                    .AsTask().ConfigureAwait(false);
            }
            // From here on this method owns the bitmap, so every early exit disposes it.
            if (ct.IsCancellationRequested) { bitmap.Dispose(); return null; }
            // The image source is created on the dispatcher (the only thread where access is legal).
            try
            {
                // UiThread.RunAsync returns the inner task, so Unwrap waits for SetBitmapAsync
                // itself and not just for the enqueue.
                return await UiThread.RunAsync<Task<ImageSource>>(async () =>
                {
                    var source = new SoftwareBitmapSource();
                    await source.SetBitmapAsync(bitmap);
                    return (ImageSource)source;
                }).Unwrap().ConfigureAwait(false);
            }
            catch
            {
                bitmap.Dispose();   // the dispatcher never took the bitmap → we still own it
                return null;        // window closed
            }
        }
        catch
        {
            // Any failure, including cancellation, becomes null so the caller keeps its spinner
            // rather than crashing.
            return null;
        }
    }

    /// <summary>
    /// One shared cache instance serves every call, including concurrent calls from several pages.
    /// </summary>
    private static readonly PreviewDiskCache Disk = new();
}
