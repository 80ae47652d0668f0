/*
 * Settings for one design shape: its kind, size in millimetres, kind-specific geometry parameters,
 * and fill, gradient and stroke styling. The defaults give a 50.8 by 50.8 shape with an opaque
 * black fill, and stroke opacity and width start at zero. DefaultSize gives a starting size for
 * each kind.
 */
namespace BriroLia.NativeCore;

internal sealed class DesignShapeConfig
{
    public DesignShapeKind Kind { get; set; }
    public string Text { get; set; } = "Text";
    public string FontFamily { get; set; } = "System";
    public double WidthMm { get; set; } = 50.8;
    public double HeightMm { get; set; } = 50.8;
    public double CornerRadiusMm { get; set; } = 2d;
    public int PolygonSides { get; set; } = 6;
    public int StarPoints { get; set; } = 5;
    public double InnerScale { get; set; } = 0.48;
    public double SecondaryStarScale { get; set; } = 0.76;
    public double SquareStarCapScale { get; set; } = 0.20;
    public double TrapezoidTopScale { get; set; } = 0.58;
    public double ArrowHeadScale { get; set; } = 0.34;
    public double TextArcDegrees { get; set; }
    /// <summary>
    /// With the default start of -120 and sweep of 280 degrees, the slice ends at 160 degrees.
    /// </summary>
    public double PieStartDegrees { get; set; } = -120;
    public double PieSweepDegrees { get; set; } = 280;
    public int CogTeeth { get; set; } = 10;
    public double CogToothSize { get; set; } = 0.18;
    public double CogNotchSize { get; set; } = 0.12;
    public int CloudBulbs { get; set; } = 7;
    public double CrescentOffset { get; set; } = 0.26;
    public double CalloutTailScale { get; set; } = 0.22;
    public bool ArrowDoubleEnded { get; set; }
    public bool CloudRound { get; set; }
    public double CloudLean { get; set; }
    public string FillColorHex { get; set; } = "#000000";
    public double FillOpacity { get; set; } = 1d;
    public bool UsesGradientFill { get; set; }
    public bool UsesRadialGradient { get; set; }
    public string GradientColorHex { get; set; } = "#FFFFFF";
    public double GradientAngleDegrees { get; set; }
    public double GradientOpacity { get; set; } = 1d;
    public string StrokeColorHex { get; set; } = "#000000";
    public double StrokeOpacity { get; set; }
    public double StrokeWidthPx { get; set; }
    /// <summary>
    /// The pattern is negated, so only the seven listed kinds report false and every other kind
    /// reports true.
    /// </summary>
    public bool SupportsCornerRadius => Kind is not (DesignShapeKind.Text
        or DesignShapeKind.Ellipse or DesignShapeKind.Donut or DesignShapeKind.Crescent
        or DesignShapeKind.Cloud or DesignShapeKind.Tear or DesignShapeKind.Heart);

    /// <summary>
    /// Star, DoubleStar and SquareStar share one size, and any kind without its own arm, such as
    /// Ellipse or Donut, gets 50.8 by 50.8, the same as the WidthMm and HeightMm defaults.
    /// </summary>
    public static (double Width, double Height) DefaultSize(DesignShapeKind kind) => kind switch
    {
        DesignShapeKind.Text => (50.8, 25.4),
        DesignShapeKind.Rectangle => (50.8, 38.1),
        DesignShapeKind.Triangle => (50.8, 45.7),
        DesignShapeKind.Trapezoid => (55.9, 38.1),
        DesignShapeKind.Star or DesignShapeKind.DoubleStar or DesignShapeKind.SquareStar => (55.9, 55.9),
        DesignShapeKind.Arrow => (63.5, 30.5),
        DesignShapeKind.Crescent => (45.7, 50.8),
        DesignShapeKind.Cloud => (61, 40.6),
        DesignShapeKind.Callout => (61, 45.7),
        DesignShapeKind.Tear => (40.6, 55.9),
        DesignShapeKind.Heart => (50.8, 48.3),
        _ => (50.8, 50.8)
    };
}
