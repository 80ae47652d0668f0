/*
 * Turns an on-screen XAML element into a print-ready JPEG. RenderToJpegAsync rasterizes the
 * element at 300 dpi and passes the BGRA pixels to EncodeWithMarginsAsync. That method adds a
 * white printer margin and calls EncodeJpegAsync at falling quality until the file fits in 1 MiB.
 */
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Buffer = System.Buffer;

namespace BriroLia;

internal static class SheetRenderer
{
    private const double TargetDpi = 300.0;

    private const double ScreenDpi = 96.0;

    /// <summary>
    /// Equals TargetDpi / ScreenDpi (300 / 96) and converts device-independent pixels to 300-dpi
    /// pixels.
    /// </summary>
    private const double Scale = 3.125;

    /// <summary>
    /// These margins are in output pixels on each side, so a 1000x600 source becomes 1016x628.
    /// </summary>
    private const int PrinterMarginX = 8;

    private const int PrinterMarginY = 14;

    private const int MaxJpegBytes = 1048576;

    private const float InitialJpegQuality = 0.92f;

    private const float MinimumJpegQuality = 0.45f;

    private const float JpegQualityStep = 0.05f;

    public static async Task<byte[]> RenderToJpegAsync(UIElement element, int widthDip, int heightDip)
    {
        // A zero or NaN size means the element has not been laid out, so rendering would give
        // nothing usable; inputs that are not a FrameworkElement skip this check.
        if (element is FrameworkElement frameworkElement && (frameworkElement.ActualWidth <= 0.0 || frameworkElement.ActualHeight <= 0.0 || double.IsNaN(frameworkElement.ActualWidth) || double.IsNaN(frameworkElement.ActualHeight)))
        {
            throw new InvalidOperationException(L10n.Text("Print.sheetRenderFailed", "The sheet could not be rendered for printing. Close and reopen the document, then try again."));
        }

        RenderTargetBitmap rendered = new RenderTargetBitmap();
        // The cast truncates: widthDip 100 gives 312.5, which becomes 312 pixels.
        int pixelW = (int)((double)widthDip * Scale);
        int pixelH = (int)((double)heightDip * Scale);
        await rendered.RenderAsync(element, pixelW, pixelH);
        byte[] pixels = (await rendered.GetPixelsAsync()).ToArray();
        // Uses the bitmap's reported size instead of pixelW and pixelH, because the pixel array is
        // laid out by that size.
        return await EncodeWithMarginsAsync(pixels, rendered.PixelWidth, rendered.PixelHeight);
    }

    public static async Task<byte[]> EncodeWithMarginsAsync(byte[] sourcePixels, int sourceW, int sourceH)
    {
        int paddedW = sourceW + 2 * PrinterMarginX;
        int paddedH = sourceH + 2 * PrinterMarginY;
        // Expects sourcePixels at 4 bytes per pixel with rows of sourceW*4 bytes; the buffer
        // starts opaque white so the margins print blank.
        byte[] pixels = new byte[paddedW * paddedH * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            pixels[i] = 255;
            pixels[i + 1] = 255;
            pixels[i + 2] = 255;
            pixels[i + 3] = 255;
        }
        for (int row = 0; row < sourceH; row++)
        {
            int sourceOffset = row * sourceW * 4;
            int paddedOffset = ((row + PrinterMarginY) * paddedW + PrinterMarginX) * 4;
            Buffer.BlockCopy(sourcePixels, sourceOffset, pixels, paddedOffset, sourceW * 4);
        }
        byte[] bytes = null;
        // Tries 0.92, 0.87 and so on down to 0.47, at most ten encodes; the first result at or
        // under 1 MiB is returned, otherwise the exception below is thrown.
        for (float quality = InitialJpegQuality; quality >= MinimumJpegQuality; quality -= JpegQualityStep)
        {
            bytes = await EncodeJpegAsync(pixels, paddedW, paddedH, quality);
            if (bytes.Length <= MaxJpegBytes)
            {
                return bytes;
            }
        }
        if (bytes != null && bytes.Length <= MaxJpegBytes)
        {
            return bytes;
        }
        throw new InvalidOperationException(L10n.Text("Job.jpgTooLarge", "Rendered JPG exceeds 1 MiB - reduce sticker count or sheet size."));
    }

    private static async Task<byte[]> EncodeJpegAsync(byte[] pixels, int width, int height, float quality)
    {
        InMemoryRandomAccessStream stream = new InMemoryRandomAccessStream();
        BitmapPropertySet encoding = new BitmapPropertySet { { "ImageQuality", new BitmapTypedValue(quality, Windows.Foundation.PropertyType.Single) } };
        BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream, encoding);
        // Alpha is ignored, so the pixels must already be composited; 300 dpi is stored as
        // metadata only and does not resize the image.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)width, (uint)height, TargetDpi, TargetDpi, pixels);
        encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
        await encoder.FlushAsync();
        stream.Seek(0uL);
        MemoryStream output = new MemoryStream();
        await stream.AsStreamForRead().CopyToAsync(output);
        return output.ToArray();
    }
}
