// Stand-in for Win2D's Microsoft.Graphics.Canvas.Effects, compiled off Windows where the Win2D package
// isn't available; Windows builds use the real package. Only the members the app calls. An effect keeps
// its settings and sources; drawing it draws nothing.
using Windows.Graphics.Effects;

namespace Microsoft.Graphics.Canvas.Effects;

/// <summary>A 5×4 colour matrix: rows 1-4 weigh R, G, B, A, row 5 is the offset.</summary>
public struct Matrix5x4
{
    public float M11, M12, M13, M14;
    public float M21, M22, M23, M24;
    public float M31, M32, M33, M34;
    public float M41, M42, M43, M44;
    public float M51, M52, M53, M54;
}

public enum BlendEffectMode { Multiply, LinearDodge }

public sealed partial class ColorMatrixEffect : ICanvasImage
{
    public IGraphicsEffectSource? Source { get; set; }
    public Matrix5x4 ColorMatrix { get; set; }
    public bool ClampOutput { get; set; }

    public void Dispose() { }
}

public sealed partial class AlphaMaskEffect : ICanvasImage
{
    public IGraphicsEffectSource? Source { get; set; }
    public IGraphicsEffectSource? AlphaMask { get; set; }

    public void Dispose() { }
}

/// <summary>A blend of two sources, as a Windows graphics effect (what a composition effect factory takes).</summary>
public sealed partial class BlendEffect : IGraphicsEffect
{
    public BlendEffectMode Mode { get; set; }
    public IGraphicsEffectSource? Background { get; set; }
    public IGraphicsEffectSource? Foreground { get; set; }

    public string Name { get; set; } = "";
}
