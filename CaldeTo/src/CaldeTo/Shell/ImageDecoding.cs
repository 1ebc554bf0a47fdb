/*
 * Decodes image bytes, or a file's bytes, into a DecodedImage holding a SoftwareBitmapSource and
 * its pixel size, returning null on any failure or cancellation. Also provides a XAML markup
 * extension that looks up strings through Loc.T.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace CaldeTo.Shell;

/// <summary>Decodes preview bytes into a SoftwareBitmapSource, created on the UI thread.</summary>
public static class ImageDecoding
{
    public static async Task<Core.Thumbnails.DecodedImage?> DecodeAsync(byte[] bytes, CancellationToken ct)
    {
        SoftwareBitmap bitmap;
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer()).AsTask().ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // Writing leaves the stream at its end, so it is rewound before the decoder reads it.
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream).AsTask().ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // Bgra8 with premultiplied alpha is the format SoftwareBitmapSource accepts; with EXIF
            // orientation respected, a photo stored sideways reports its rotated width and height.
            bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied, new BitmapTransform(), ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.ColorManageToSRgb).AsTask().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch
        {
            return null;
        }
        // A cancel arriving after decoding still frees the bitmap.
        if (ct.IsCancellationRequested) { bitmap.Dispose(); return null; }
        var width = bitmap.PixelWidth;
        var height = bitmap.PixelHeight;

        try
        {
            // The source must be built on the UI thread; Unwrap flattens the Task returned by the
            // async lambda.
            var source = await Core.Infrastructure.UiThread.RunAsync(async () =>
            {
                var s = new SoftwareBitmapSource();
                await s.SetBitmapAsync(bitmap);
                return s;
            }).Unwrap().ConfigureAwait(false);
            return new Core.Thumbnails.DecodedImage(source, width, height);
        }
        catch
        {
            // The bitmap is disposed here only when handing it to the UI thread fails.
            bitmap.Dispose();
            return null;
        }
    }

    public static async Task<Core.Thumbnails.DecodedImage?> DecodeFileAsync(string path, CancellationToken ct = default)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            return await DecodeAsync(bytes, ct).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// UI strings in XAML: <c>{loc:T Key=shell.foo}</c> resolves through Loc.
/// </summary>
[MarkupExtensionReturnType(ReturnType = typeof(string))]
public sealed class T : MarkupExtension
{
    public string Key { get; set; } = "";
    protected override object? ProvideValue() => Core.Localization.Loc.T(Key);
}
