using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace CaldeTo.Views.Pdf;

/// <summary>
/// A signature image rasterised to straight (non-premultiplied) BGRA8 (`Bgra8`), with the source
/// <see cref="Png"/> kept alongside.
/// </summary>
internal sealed record SignatureImage(byte[] Png, byte[] Bgra, int Width, int Height)
{
    /// <summary>
    /// Decodes a PNG to BGRA8 via the OS codec. Returns <c>null</c> if the bytes don't decode
    /// rather than throwing.
    /// </summary>
    public static async Task<SignatureImage?> FromPngAsync(byte[] png)
    {
        try
        {
            using var ms = new InMemoryRandomAccessStream();
            await ms.WriteAsync(png.AsBuffer());
            // Writing leaves the stream position at the end; without rewinding, the decoder would
            // read from the end and fail to decode.
            ms.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(ms);

            // Straight alpha on purpose: the pixels are handed on as non-premultiplied BGRA8.
            var pixels = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Straight,
                new BitmapTransform(),
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage);

            // The pixel buffer is tightly packed at four bytes per pixel, so a 200x80 image gives
            // 64,000 bytes.
            return new SignatureImage(png, pixels.DetachPixelData(), (int)decoder.PixelWidth, (int)decoder.PixelHeight);
        }
        catch
        {
            // Any failure, including a null or undecodable input, yields null, so callers must
            // handle a missing image.
            return null;
        }
    }
}
