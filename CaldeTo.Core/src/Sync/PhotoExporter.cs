using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using CaldeTo.Core.Infrastructure;

namespace CaldeTo.Core.Sync;

/// <summary>
/// Error raised when a library photo cannot be exported or converted, carrying a
/// message ready for the user.
/// </summary>
public sealed class PhotoExportException(string message) : Exception(message)
{
    public static PhotoExportException NotFound() =>
        new(Localization.Loc.T("La foto ya no está en Fotos"));

    public static PhotoExportException NoResource() =>
        new(Localization.Loc.T("Fotos no da el original de esta foto"));
}

/// <summary>
/// Converts a photo into a JPEG no larger than MaxDimension on its longest edge,
/// with ImageMagick first and the Windows imaging codecs as fallback.
/// </summary>
public static class PhotoExporter
{
    /// <summary>
    /// Longest edge of a converted JPEG: 4 096 px by default, never below 1 024.
    /// Overridable with the "jpegMaxDimension" setting.
    /// </summary>
    public static int MaxDimension =>
        (int)Math.Max(1024, AppSettings.GetLong("jpegMaxDimension") ?? 4096);

    public static string ExportFolder =>
        AppPaths.Ensure(Path.Combine(AppPaths.Temp, "photo-export"));

    public static async Task<string> JpegAsync(string source, CancellationToken ct)
    {
        // The GUID prefix keeps two sources with the same file name from overwriting each other in
        // the shared export folder.
        string output = Path.Combine(
            ExportFolder,
            Guid.NewGuid().ToString("D").ToUpperInvariant() + "-"
            + Path.GetFileNameWithoutExtension(source) + ".converted.jpg");

        int max = MaxDimension;
        Exception first;

        try
        {
            // Cancellation is only observed before the task starts; a running Magick conversion
            // runs to completion.
            await Task.Run(() => WithMagick(source, output, max), ct).ConfigureAwait(false);
            return output;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // The first error is kept because its message is the one shown when both converters
            // fail.
            first = e;
            // A partial file from ImageMagick is removed so the fallback starts from a missing
            // output.
            try { File.Delete(output); } catch { }
        }

        try
        {
            await WithWic(source, output, max).ConfigureAwait(false);
            return output;
        }
        catch (Exception second) when (second is not OperationCanceledException)
        {
            try { File.Delete(output); } catch { }
            Log.Write("Sync", $"no se pudo convertir {Path.GetFileName(source)}: " +
                $"{first.Message} / {second.Message}");

            // HEIC failing in both converters usually means the decoder is absent, which gets its
            // own message.
            if (SyncRules.Extension(source) is "heic" or "heif")
                throw new PhotoExportException(
                    Localization.Loc.T(
                        "Este PC no puede convertir fotos HEIC (falta el decodificador)"));

            throw new PhotoExportException(first.Message);
        }
    }

    private static void WithMagick(string source, string output, int max)
    {
        var settings = new ImageMagick.MagickReadSettings
        {
            // Only the first frame is read.
            FrameIndex = 0,
            FrameCount = 1,
        };

        // FrameIndex and FrameCount limit multi-page or animated sources to one image, so a single
        // JPEG is written.
        using var image = new ImageMagick.MagickImage(source, settings);

        // When ImageMagick reports no orientation, take it from the EXIF profile,
        // so AutoOrient still turns the picture upright.
        if (image.Orientation == ImageMagick.OrientationType.Undefined &&
            image.GetExifProfile()?.GetValue(ImageMagick.ExifTag.Orientation)?.Value is
                { } stored && stored is >= 1 and <= 8)
            image.Orientation = (ImageMagick.OrientationType)stored;

        image.AutoOrient();

        // Greater keeps aspect ratio and fits within max by max; 6000x4000 with max 4096 becomes
        // 4096x2731.
        if (image.Width > (uint)max || image.Height > (uint)max)
            image.Resize(new ImageMagick.MagickGeometry((uint)max, (uint)max)
            {
                Greater = true,   // reduce only, never upsize
            });

        // JPEG has no alpha: transparency is flattened onto white.
        if (image.HasAlpha)
        {
            image.BackgroundColor = ImageMagick.MagickColors.White;
            image.Alpha(ImageMagick.AlphaOption.Remove);
        }

        var profile = image.GetExifProfile();
        if (profile is not null)
        {
            // The pixels are already upright after AutoOrient, so the tag is reset to 1 to stop
            // viewers rotating them again.
            profile.SetValue(ImageMagick.ExifTag.Orientation, (ushort)1);
            image.SetProfile(profile);
        }
        image.Orientation = ImageMagick.OrientationType.TopLeft;
        image.Quality = 100;
        image.Format = ImageMagick.MagickFormat.Jpeg;
        image.Write(output);
    }

    private static async Task WithWic(string source, string output, int max)
    {
        StorageFile file = await StorageFile.GetFileFromPathAsync(source);
        using IRandomAccessStreamWithContentType input = await file.OpenReadAsync();
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(input);

        uint width = decoder.OrientedPixelWidth;
        uint height = decoder.OrientedPixelHeight;
        // Oriented dimensions pick the scale; with max 4096 and a 8192-wide photo the scale is
        // 0.5, and never above 1.
        double scale = Math.Min(1.0, (double)max / Math.Max(width, height));
        var transform = new BitmapTransform
        {
            ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale)),
            ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale)),
            InterpolationMode = BitmapInterpolationMode.Fant,
        };

        using SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Ignore,
            transform,
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.ColorManageToSRgb);

        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(output)!);
        // GetFileFromPathAsync needs an existing file, so an empty one is created first.
        System.IO.File.Create(output).Dispose();
        StorageFile target = await StorageFile.GetFileFromPathAsync(output);
        using var stream = await target.OpenAsync(FileAccessMode.ReadWrite);

        // The pixels were decoded with RespectExifOrientation and are already upright,
        // so no orientation tag is written. ImageQuality 1.0 is the highest JPEG quality.
        var options = new BitmapPropertySet
        {
            { "ImageQuality", new BitmapTypedValue(1.0f, Windows.Foundation.PropertyType.Single) },
        };
        BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream, options);
        encoder.SetSoftwareBitmap(bitmap);
        await encoder.FlushAsync();
    }
}
