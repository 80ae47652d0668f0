namespace BriroLia.NativeCore;

/// <summary>The shapes DesignShapesCore draws; the design-shape dialog offers them in this order.</summary>
public enum DesignShapeKind
{
    Text,
    Rectangle,
    Ellipse,
    Triangle,
    Diamond,
    Trapezoid,
    Polygon,
    Star,
    DoubleStar,
    SquareStar,
    Arrow,
    Donut,
    Pie,
    Crescent,
    Cog,
    Cloud,
    Callout,
    Tear,
    Heart,
}
