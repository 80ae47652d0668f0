// Stand-in for Win2D's Microsoft.Graphics.Canvas.Brushes, compiled off Windows where the Win2D package
// isn't available; Windows builds use the real package. Only the members the app calls; nothing is painted.
using System.Numerics;
using Windows.UI;

namespace Microsoft.Graphics.Canvas.Brushes;

public struct CanvasGradientStop
{
    public float Position;
    public Color Color;
}

public sealed class CanvasLinearGradientBrush : IDisposable
{
    public CanvasLinearGradientBrush(ICanvasResourceCreator resourceCreator, CanvasGradientStop[] gradientStops) { }

    public Vector2 StartPoint { get; set; }
    public Vector2 EndPoint { get; set; }

    public void Dispose() { }
}
