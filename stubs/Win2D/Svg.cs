// Stand-in for Win2D's Microsoft.Graphics.Canvas.Svg, compiled off Windows where the Win2D package isn't
// available; Windows builds use the real package. Only the members the app calls. A document is loaded
// but drawing it draws nothing.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Microsoft.Graphics.Canvas.Svg;

public sealed class CanvasSvgDocument : IDisposable
{
    private CanvasSvgDocument() { }

    public static CanvasSvgDocument LoadFromXml(ICanvasResourceCreator resourceCreator, string xmlString) => new();

    public static IAsyncOperation<CanvasSvgDocument> LoadAsync(ICanvasResourceCreator resourceCreator, IRandomAccessStream stream)
        => Task.FromResult(new CanvasSvgDocument()).AsAsyncOperation();

    public void Dispose() { }
}
