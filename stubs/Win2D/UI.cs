// Stand-in for Win2D's Microsoft.Graphics.Canvas.UI.Composition and .UI.Xaml, compiled off Windows where
// the Win2D package isn't available; Windows builds use the real package. Only the members the app calls.
// CanvasControl is a XAML control that raises Draw with a drawing session that draws nothing.
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Microsoft.Graphics.Canvas.UI.Composition
{
    public static class CanvasComposition
    {
        // A composition graphics device wraps a Direct3D device, which only Windows has.
        public static CompositionGraphicsDevice CreateCompositionGraphicsDevice(Compositor compositor, CanvasDevice canvasDevice)
            => throw new PlatformNotSupportedException("Win2D composition interop needs Windows.");

        public static CanvasDrawingSession CreateDrawingSession(CompositionDrawingSurface drawingSurface) => new();
    }
}

namespace Microsoft.Graphics.Canvas.UI.Xaml
{
    public sealed class CanvasDrawEventArgs
    {
        internal CanvasDrawEventArgs(CanvasDrawingSession drawingSession) => DrawingSession = drawingSession;

        public CanvasDrawingSession DrawingSession { get; }
    }

    public sealed partial class CanvasControl : UserControl, ICanvasResourceCreator
    {
        public event TypedEventHandler<CanvasControl, CanvasDrawEventArgs>? Draw;

        /// <summary>Asks for a redraw: Draw is raised on a later pass of the control's dispatcher.</summary>
        public void Invalidate() => DispatcherQueue.TryEnqueue(() =>
        {
            using var session = new CanvasDrawingSession();
            Draw?.Invoke(this, new CanvasDrawEventArgs(session));
        });
    }
}
