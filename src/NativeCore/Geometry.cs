using System.Text.Json.Serialization;

namespace BriroLia.NativeCore;

/// <summary>
/// A point or vector of the cut-path geometry. Serialised as lowercase <c>x</c>/<c>y</c>, the
/// names the UI reads back.
/// </summary>
public readonly record struct Pt([property: JsonPropertyName("x")] double X, [property: JsonPropertyName("y")] double Y)
{
    /// <summary>Normalized coordinates farther than this from the unit box are taken as garbage.</summary>
    private const double SaneNormalizedLimit = 100;

    public static Pt Zero => new(0, 0);

    [JsonIgnore] public double Length => Math.Sqrt(X * X + Y * Y);
    [JsonIgnore] public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y);
    [JsonIgnore] public bool IsSaneNormalized =>
        IsFinite && Math.Abs(X) <= SaneNormalizedLimit && Math.Abs(Y) <= SaneNormalizedLimit;

    /// <summary>The unit vector in this direction, or <see cref="Zero"/> for a zero-length vector.</summary>
    public Pt Normalized()
    {
        double length = Length;
        return length > 1e-12 && double.IsFinite(length) ? new Pt(X / length, Y / length) : Zero;
    }

    public static double Dot(Pt a, Pt b) => a.X * b.X + a.Y * b.Y;
    public static double Cross(Pt a, Pt b) => a.X * b.Y - a.Y * b.X;
    public static double Distance(Pt a, Pt b) => (a - b).Length;
    public static Pt Mid(Pt a, Pt b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);

    public static Pt operator +(Pt a, Pt b) => new(a.X + b.X, a.Y + b.Y);
    public static Pt operator -(Pt a, Pt b) => new(a.X - b.X, a.Y - b.Y);
    public static Pt operator -(Pt a) => new(-a.X, -a.Y);
    public static Pt operator *(Pt a, double s) => new(a.X * s, a.Y * s);
    public static Pt operator *(double s, Pt a) => new(a.X * s, a.Y * s);
    public static Pt operator /(Pt a, double s) => new(a.X / s, a.Y / s);
}

/// <summary>An axis-aligned rectangle: origin at its minimum corner, Y down.</summary>
public readonly record struct RectD(double X, double Y, double Width, double Height)
{
    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
    public double Area => Width * Height;
    public Pt Origin => new(X, Y);

    /// <summary>True when the two rectangles overlap in an area (touching edges do not count).</summary>
    public bool Intersects(RectD other) =>
        X < other.MaxX && other.X < MaxX && Y < other.MaxY && other.Y < MaxY;

    /// <summary>True when <paramref name="inner"/> lies wholly inside this rectangle (edges included).</summary>
    public bool Contains(RectD inner) =>
        inner.MinX >= MinX && inner.MinY >= MinY && inner.MaxX <= MaxX && inner.MaxY <= MaxY;
}
