// Stand-in for Win2D's Microsoft.Graphics.Canvas.Text, compiled off Windows where the Win2D package isn't
// available; Windows builds use the real package. Only the members the app calls. The stand-in has no
// fonts: it lists no system font families, and a text layout's geometry is empty.
using Windows.UI.Text;

namespace Microsoft.Graphics.Canvas.Text;

public enum CanvasHorizontalAlignment { Left, Center }

public enum CanvasVerticalAlignment { Top, Center, Bottom }

public enum CanvasWordWrapping { WholeWord, NoWrap }

public sealed class CanvasTextFormat : IDisposable
{
    public string FontFamily { get; set; } = "Segoe UI";
    public float FontSize { get; set; } = 20f;
    public FontWeight FontWeight { get; set; } = new() { Weight = 400 };
    public CanvasHorizontalAlignment HorizontalAlignment { get; set; }
    public CanvasVerticalAlignment VerticalAlignment { get; set; }
    public CanvasWordWrapping WordWrapping { get; set; }

    public static string[] GetSystemFontFamilies() => Array.Empty<string>();

    public void Dispose() { }
}

public sealed class CanvasTextLayout : IDisposable
{
    public CanvasTextLayout(ICanvasResourceCreator resourceCreator, string textString, CanvasTextFormat textFormat, float requestedWidth, float requestedHeight) { }

    public void Dispose() { }
}
