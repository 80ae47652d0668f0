// Stand-in for Win2D's Microsoft.Graphics.Canvas namespace (devices, bitmaps, render targets, drawing
// sessions), compiled off Windows where the Win2D package isn't available; Windows builds use the real
// Microsoft.Graphics.Win2D package. Only the members the app calls. It keeps what callers give it
// (sizes, DPI, pixel buffers) and draws nothing: a render target stays blank (transparent).
using System.Numerics;
using OpenCvSharp;
using Rect = Windows.Foundation.Rect;
using Size = Windows.Foundation.Size;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.Effects;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Svg;
using Microsoft.Graphics.Canvas.Text;

namespace Microsoft.Graphics.Canvas;

public interface ICanvasResourceCreator { }

public interface ICanvasImage : IGraphicsEffectSource, IDisposable { }

public enum CanvasAlphaMode { Premultiplied }

public enum CanvasBitmapFileFormat { Png }

public enum CanvasImageInterpolation { HighQualityCubic }

public sealed class CanvasDevice : ICanvasResourceCreator
{
    private static readonly CanvasDevice Shared = new();

    public static CanvasDevice GetSharedDevice() => Shared;
}

/// <summary>A bitmap: its pixel size, DPI and B,G,R,A premultiplied pixel bytes.</summary>
public partial class CanvasBitmap : ICanvasImage
{
    private readonly byte[] _pixels;
    private readonly int _width, _height;
    private readonly float _dpi;

    private protected CanvasBitmap(byte[] pixels, int width, int height, float dpi)
    {
        _pixels = pixels;
        _width = width;
        _height = height;
        _dpi = dpi;
    }

    /// <summary>The bitmap's extent in DIPs.</summary>
    public Rect Bounds => new(0, 0, _width * 96.0 / _dpi, _height * 96.0 / _dpi);

    public BitmapSize SizeInPixels => new() { Width = (uint)_width, Height = (uint)_height };

    public byte[] GetPixelBytes() => (byte[])_pixels.Clone();

    /// <summary>
    /// The format and alpha arguments are ignored, and the bytes are kept as given and read later
    /// as B,G,R,A premultiplied; Win2D interprets them by the pixel format passed.
    /// </summary>
    public static CanvasBitmap CreateFromBytes(ICanvasResourceCreator resourceCreator, byte[] bytes, int widthInPixels, int heightInPixels,
        DirectXPixelFormat format, float dpi, CanvasAlphaMode alpha)
        => new((byte[])bytes.Clone(), widthInPixels, heightInPixels, dpi);

    public static IAsyncOperation<CanvasBitmap> LoadAsync(ICanvasResourceCreator resourceCreator, IRandomAccessStream stream)
        => Task.Run(async () =>
        {
            using var buffer = new MemoryStream();
            await stream.AsStreamForRead().CopyToAsync(buffer);
            return Decode(buffer.ToArray());
        }).AsAsyncOperation();

    public static IAsyncOperation<CanvasBitmap> LoadAsync(ICanvasResourceCreator resourceCreator, string fileName)
        => Task.Run(async () => Decode(await File.ReadAllBytesAsync(fileName))).AsAsyncOperation();

    public IAsyncAction SaveAsync(IRandomAccessStream stream, CanvasBitmapFileFormat fileFormat)
        => Task.Run(async () =>
        {
            var output = stream.AsStreamForWrite();
            await output.WriteAsync(EncodePng());
            await output.FlushAsync();
        }).AsAsyncAction();

    public IAsyncAction SaveAsync(string fileName, CanvasBitmapFileFormat fileFormat)
        => File.WriteAllBytesAsync(fileName, EncodePng()).AsAsyncAction();

    /// <summary>
    /// Dispose does nothing here, so the bitmap stays usable afterwards; in Win2D a disposed bitmap
    /// throws ObjectDisposedException when it is used.
    /// </summary>
    public void Dispose() { }

    // Any image OpenCV reads, as 8-bit B,G,R,A premultiplied at 96 DPI (Win2D's default for loaded files).
    private static CanvasBitmap Decode(byte[] file)
    {
        using var decoded = Cv2.ImDecode(file, ImreadModes.Unchanged);
        if (decoded.Empty()) throw new ArgumentException("The image could not be decoded.");
        using var eight = new Mat();
        decoded.ConvertTo(eight, MatType.MakeType(MatType.CV_8U, decoded.Channels()), decoded.Depth() == MatType.CV_16U ? 1 / 257.0 : 1);
        using var bgra = eight.Channels() == 4 ? eight.Clone() : new Mat();
        if (eight.Channels() != 4) Cv2.CvtColor(eight, bgra, eight.Channels() == 1 ? ColorConversionCodes.GRAY2BGRA : ColorConversionCodes.BGR2BGRA);
        var pixels = new byte[bgra.Rows * bgra.Cols * 4];
        System.Runtime.InteropServices.Marshal.Copy(bgra.Data, pixels, 0, pixels.Length);
        for (int i = 0; i < pixels.Length; i += 4)
            for (int c = 0; c < 3; c++)
                pixels[i + c] = (byte)((pixels[i + c] * pixels[i + 3] + 127) / 255);
        return new CanvasBitmap(pixels, bgra.Cols, bgra.Rows, 96f);
    }

    // The pixels as a PNG, alpha made straight again.
    private byte[] EncodePng()
    {
        var straight = (byte[])_pixels.Clone();
        for (int i = 0; i < straight.Length; i += 4)
            for (int c = 0; c < 3; c++)
                straight[i + c] = straight[i + 3] == 0 ? (byte)0 : (byte)Math.Min(255, (straight[i + c] * 255 + straight[i + 3] / 2) / straight[i + 3]);
        using var mat = Mat.FromPixelData(_height, _width, MatType.CV_8UC4, straight);
        return mat.ImEncode(".png");
    }
}

/// <summary>A bitmap that can be drawn into; it starts transparent and stays so.</summary>
public sealed class CanvasRenderTarget : CanvasBitmap
{
    public CanvasRenderTarget(ICanvasResourceCreator resourceCreator, float width, float height, float dpi)
        : this((int)Math.Round(width * dpi / 96), (int)Math.Round(height * dpi / 96), dpi) { }

    private CanvasRenderTarget(int widthInPixels, int heightInPixels, float dpi)
        : base(new byte[widthInPixels * heightInPixels * 4], widthInPixels, heightInPixels, dpi) { }

    /// <summary>
    /// The session is not tied to this target, so drawing through it leaves GetPixelBytes all zero;
    /// in Win2D the session's calls write into the target's pixels.
    /// </summary>
    public CanvasDrawingSession CreateDrawingSession() => new();
}

/// <summary>What a drawing session's CreateLayer returns; closing it ends the layer.</summary>
public sealed class CanvasActiveLayer : IDisposable
{
    public void Dispose() { }
}

/// <summary>A drawing session: it keeps its transform and draws nothing.</summary>
public sealed class CanvasDrawingSession : ICanvasResourceCreator, IDisposable
{
    internal CanvasDrawingSession() { }

    public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;

    /// <summary>
    /// Clear leaves the target transparent here, where Win2D fills it with the colour.
    /// </summary>
    public void Clear(Color color) { }
    public CanvasActiveLayer CreateLayer(float opacity, CanvasGeometry clipGeometry) => new();
    public void DrawCircle(float x, float y, float radius, Color color, float strokeWidth) { }
    public void DrawGeometry(CanvasGeometry geometry, Color color, float strokeWidth) { }
    public void DrawGeometry(CanvasGeometry geometry, Color color, float strokeWidth, CanvasStrokeStyle strokeStyle) { }
    public void DrawImage(ICanvasImage image) { }
    public void DrawImage(ICanvasImage image, Vector2 offset) { }
    public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle) { }
    public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle, float opacity, CanvasImageInterpolation interpolation) { }
    public void DrawLine(float x0, float y0, float x1, float y1, Color color, float strokeWidth) { }
    public void DrawRectangle(Rect rect, Color color, float strokeWidth, CanvasStrokeStyle strokeStyle) { }
    public void DrawRectangle(float x, float y, float w, float h, Color color, float strokeWidth) { }
    public void DrawRectangle(float x, float y, float w, float h, Color color, float strokeWidth, CanvasStrokeStyle strokeStyle) { }
    public void DrawRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, Color color, float strokeWidth) { }
    public void DrawRoundedRectangle(Rect rect, float radiusX, float radiusY, Color color, float strokeWidth, CanvasStrokeStyle strokeStyle) { }
    public void DrawSvg(CanvasSvgDocument svgDocument, Size viewportSize) { }
    public void DrawSvg(CanvasSvgDocument svgDocument, Size viewportSize, Vector2 destinationOffset) { }
    public void DrawText(string text, Rect layoutRectangle, Color color, CanvasTextFormat format) { }
    public void FillCircle(float x, float y, float radius, Color color) { }
    public void FillGeometry(CanvasGeometry geometry, Color color) { }
    public void FillRectangle(Rect rect, Color color) { }
    public void FillRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, Color color) { }
    public void FillRectangle(float x, float y, float w, float h, Color color) { }
    public void FillRectangle(float x, float y, float w, float h, CanvasLinearGradientBrush brush) { }
    public void FillRoundedRectangle(Rect rect, float radiusX, float radiusY, Color color) { }

    public void Dispose() { }
}
