// Stand-in for Win2D's Microsoft.Graphics.Canvas.Geometry, compiled off Windows where the Win2D package
// isn't available; Windows builds use the real package. Only the members the app calls. A geometry keeps
// its path figures, its bounds and which points its fill covers, so bounds and hit tests answer as
// Win2D's do; drawing it draws nothing.
using System.Numerics;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;

namespace Microsoft.Graphics.Canvas.Geometry
{
    public enum CanvasArcSize { }
    public enum CanvasCapStyle { Round }
    public enum CanvasDashStyle { Dash }
    public enum CanvasFigureFill { }
    public enum CanvasFigureLoop { Open, Closed }
    public enum CanvasFigureSegmentOptions { }
    public enum CanvasFilledRegionDetermination { Alternate, Winding }
    public enum CanvasGeometryCombine { Union, Intersect, Exclude }
    public enum CanvasLineJoin { Round }
    public enum CanvasSweepDirection { }

    public interface ICanvasPathReceiver
    {
        void BeginFigure(Vector2 startPoint, CanvasFigureFill figureFill);
        void AddLine(Vector2 endPoint);
        void AddCubicBezier(Vector2 controlPoint1, Vector2 controlPoint2, Vector2 endPoint);
        void EndFigure(CanvasFigureLoop figureLoop);
        void SetFilledRegionDetermination(CanvasFilledRegionDetermination filledRegionDetermination);
    }

    public sealed class CanvasStrokeStyle : IDisposable
    {
        public CanvasCapStyle StartCap { get; set; }
        public CanvasCapStyle EndCap { get; set; }
        public CanvasLineJoin LineJoin { get; set; }
        public CanvasDashStyle DashStyle { get; set; }
        public float[] CustomDashStyle { get; set; } = Array.Empty<float>();

        public void Dispose() { }
    }

    /// <summary>Collects figures: each a start point and segments (a line end, or two controls and an end).</summary>
    public sealed class CanvasPathBuilder : IDisposable
    {
        internal readonly List<Figure> Figures = new();
        internal CanvasFilledRegionDetermination FillRule = CanvasFilledRegionDetermination.Alternate;
        private Figure? _open;

        public CanvasPathBuilder(ICanvasResourceCreator resourceCreator) { }

        public void SetFilledRegionDetermination(CanvasFilledRegionDetermination filledRegionDetermination) => FillRule = filledRegionDetermination;

        public void BeginFigure(Vector2 startPoint) => _open = new Figure(startPoint, new List<Vector2[]>(), false);

        public void AddLine(Vector2 endPoint) => _open?.Segments.Add(new[] { endPoint });

        public void AddCubicBezier(Vector2 controlPoint1, Vector2 controlPoint2, Vector2 endPoint)
            => _open?.Segments.Add(new[] { controlPoint1, controlPoint2, endPoint });

        public void EndFigure(CanvasFigureLoop figureLoop)
        {
            if (_open is not null) Figures.Add(_open with { Closed = figureLoop == CanvasFigureLoop.Closed });
            _open = null;
        }

        public void Dispose() { }
    }

    internal sealed record Figure(Vector2 Start, List<Vector2[]> Segments, bool Closed);

    public sealed class CanvasGeometry : IDisposable
    {
        /// <summary>
        /// Each cubic is cut into this many even chords for hit tests. Near a curved edge,
        /// FillContainsPoint and Stroke can therefore answer differently from Win2D, which flattens
        /// curves to a tolerance.
        /// </summary>
        private const int CurveSteps = 16;

        private readonly IReadOnlyList<Figure> _figures;
        private readonly CanvasFilledRegionDetermination _fillRule;
        private readonly Rect _bounds;
        private readonly Func<Vector2, bool> _fillContains;

        private CanvasGeometry(IReadOnlyList<Figure> figures, CanvasFilledRegionDetermination fillRule, Rect bounds, Func<Vector2, bool> fillContains)
        {
            _figures = figures;
            _fillRule = fillRule;
            _bounds = bounds;
            _fillContains = fillContains;
        }

        // The figures filled by the rule: a point is inside when the outlines (each closed for filling)
        // wind round it an odd number of times (Alternate) or a non-zero number (Winding).
        private static CanvasGeometry FromFigures(IReadOnlyList<Figure> figures, CanvasFilledRegionDetermination fillRule)
        {
            var outlines = figures.Select(f => Flatten(f, true)).ToList();
            bool Contains(Vector2 p)
            {
                int winding = 0, crossings = 0;
                foreach (var line in outlines)
                    for (int i = 0; i + 1 < line.Count; i++)
                    {
                        Vector2 a = line[i], b = line[i + 1];
                        if ((a.Y <= p.Y) == (b.Y <= p.Y)) continue;
                        float x = a.X + (p.Y - a.Y) / (b.Y - a.Y) * (b.X - a.X);
                        if (x <= p.X) continue;
                        crossings++;
                        winding += b.Y > a.Y ? 1 : -1;
                    }
                return fillRule == CanvasFilledRegionDetermination.Alternate ? crossings % 2 == 1 : winding != 0;
            }
            return new CanvasGeometry(figures, fillRule, TightBounds(figures), Contains);
        }

        public static CanvasGeometry CreatePath(CanvasPathBuilder pathBuilder) => FromFigures(pathBuilder.Figures.ToList(), pathBuilder.FillRule);

        public static CanvasGeometry CreateRectangle(ICanvasResourceCreator resourceCreator, Rect rect)
        {
            float l = (float)rect.Left, t = (float)rect.Top, r = (float)rect.Right, b = (float)rect.Bottom;
            var segments = new List<Vector2[]> { new[] { new Vector2(r, t) }, new[] { new Vector2(r, b) }, new[] { new Vector2(l, b) } };
            return FromFigures(new[] { new Figure(new Vector2(l, t), segments, true) }, CanvasFilledRegionDetermination.Alternate);
        }

        // Corners are quarter ellipses (radii held to half the sides), each one cubic.
        public static CanvasGeometry CreateRoundedRectangle(ICanvasResourceCreator resourceCreator, float x, float y, float w, float h, float radiusX, float radiusY)
        {
            float rx = Math.Clamp(radiusX, 0, w / 2), ry = Math.Clamp(radiusY, 0, h / 2);
            float kx = rx * 0.5522848f, ky = ry * 0.5522848f, r = x + w, b = y + h;
            var s = new List<Vector2[]>
            {
                new[] { new Vector2(r - rx, y) },
                new[] { new Vector2(r - rx + kx, y), new Vector2(r, y + ry - ky), new Vector2(r, y + ry) },
                new[] { new Vector2(r, b - ry) },
                new[] { new Vector2(r, b - ry + ky), new Vector2(r - rx + kx, b), new Vector2(r - rx, b) },
                new[] { new Vector2(x + rx, b) },
                new[] { new Vector2(x + rx - kx, b), new Vector2(x, b - ry + ky), new Vector2(x, b - ry) },
                new[] { new Vector2(x, y + ry) },
                new[] { new Vector2(x, y + ry - ky), new Vector2(x + rx - kx, y), new Vector2(x + rx, y) },
            };
            return FromFigures(new[] { new Figure(new Vector2(x + rx, y), s, true) }, CanvasFilledRegionDetermination.Alternate);
        }

        /// <summary>Glyph outlines; the stand-in has no fonts, so the geometry is empty.</summary>
        public static CanvasGeometry CreateText(CanvasTextLayout textLayout)
            => new(Array.Empty<Figure>(), CanvasFilledRegionDetermination.Alternate, Rect.Empty, _ => false);

        public Rect ComputeBounds() => _bounds;

        public bool FillContainsPoint(Vector2 point) => _fillContains(point);

        /// <summary>The area a stroke of this width covers: every point within half the width of the outline.</summary>
        public CanvasGeometry Stroke(float strokeWidth, CanvasStrokeStyle strokeStyle)
        {
            var lines = _figures.Select(f => Flatten(f, f.Closed)).ToList();
            float half = strokeWidth / 2;
            // The strokeStyle argument is ignored. A point counts when it lies within half the
            // width of any flattened segment, which acts as round caps and joins with no dashes;
            // Win2D applies the style's caps, joins and dash pattern.
            bool Contains(Vector2 p) => lines.Any(line => Enumerable.Range(0, line.Count - 1).Any(i => DistanceToSegment(p, line[i], line[i + 1]) <= half));
            var bounds = _bounds.IsEmpty ? Rect.Empty : new Rect(_bounds.X - half, _bounds.Y - half, _bounds.Width + strokeWidth, _bounds.Height + strokeWidth);
            // The result keeps the original figures, so SendPathTo on it sends the centre line. In
            // Win2D the stroked geometry sends the outline of the stroke.
            return new CanvasGeometry(_figures, _fillRule, bounds, Contains);
        }

        /// <summary>The same filled area, as its outline.</summary>
        public CanvasGeometry Outline() => new(_figures, _fillRule, _bounds, _fillContains);

        public CanvasGeometry Transform(Matrix3x2 transformMatrix)
        {
            Matrix3x2.Invert(transformMatrix, out var inverse);
            var figures = _figures.Select(f => new Figure(Vector2.Transform(f.Start, transformMatrix),
                f.Segments.Select(s => s.Select(v => Vector2.Transform(v, transformMatrix)).ToArray()).ToList(), f.Closed)).ToList();
            var bounds = Rect.Empty;
            if (!_bounds.IsEmpty)
                foreach (var corner in new[] { (_bounds.Left, _bounds.Top), (_bounds.Right, _bounds.Top), (_bounds.Right, _bounds.Bottom), (_bounds.Left, _bounds.Bottom) })
                {
                    var v = Vector2.Transform(new Vector2((float)corner.Item1, (float)corner.Item2), transformMatrix);
                    bounds.Union(new Point(v.X, v.Y));
                }
            return new CanvasGeometry(figures, _fillRule, bounds, p => _fillContains(Vector2.Transform(p, inverse)));
        }

        public CanvasGeometry CombineWith(CanvasGeometry otherGeometry, Matrix3x2 otherGeometryTransform, CanvasGeometryCombine combine)
        {
            var other = otherGeometryTransform.IsIdentity ? otherGeometry : otherGeometry.Transform(otherGeometryTransform);
            var bounds = _bounds;
            // Only the hit test is truly combined. Union joins both figure lists and both bounds.
            // Intersect and Exclude keep only this geometry's figures, with bounds that are the
            // two boxes' overlap or this box, which can be larger than the result. Win2D computes
            // the combined outline, so its SendPathTo and ComputeBounds follow the actual result.
            switch (combine)
            {
                case CanvasGeometryCombine.Union:
                    bounds.Union(other._bounds);
                    return new CanvasGeometry(_figures.Concat(other._figures).ToList(), _fillRule, bounds, p => _fillContains(p) || other._fillContains(p));
                case CanvasGeometryCombine.Intersect:
                    bounds.Intersect(other._bounds);
                    return new CanvasGeometry(_figures, _fillRule, bounds, p => _fillContains(p) && other._fillContains(p));
                default:
                    return new CanvasGeometry(_figures, _fillRule, bounds, p => _fillContains(p) && !other._fillContains(p));
            }
        }

        public void SendPathTo(ICanvasPathReceiver streamReader)
        {
            streamReader.SetFilledRegionDetermination(_fillRule);
            foreach (var figure in _figures)
            {
                streamReader.BeginFigure(figure.Start, default);
                foreach (var s in figure.Segments)
                {
                    if (s.Length == 1) streamReader.AddLine(s[0]);
                    else streamReader.AddCubicBezier(s[0], s[1], s[2]);
                }
                streamReader.EndFigure(figure.Closed ? CanvasFigureLoop.Closed : CanvasFigureLoop.Open);
            }
        }

        public void Dispose() { }

        // The figure as a polyline, curves cut into even steps; closed back to its start when asked.
        private static List<Vector2> Flatten(Figure figure, bool close)
        {
            var points = new List<Vector2> { figure.Start };
            foreach (var s in figure.Segments)
            {
                if (s.Length == 1) { points.Add(s[0]); continue; }
                var p0 = points[^1];
                for (int i = 1; i <= CurveSteps; i++)
                    points.Add(Cubic(p0, s[0], s[1], s[2], i / (float)CurveSteps));
            }
            if (close) points.Add(figure.Start);
            return points;
        }

        // Bounds of the curves themselves (not their control points): end points plus each cubic's
        // turning points, where its derivative is zero on an axis.
        private static Rect TightBounds(IEnumerable<Figure> figures)
        {
            var bounds = Rect.Empty;
            void Add(Vector2 v) => bounds.Union(new Point(v.X, v.Y));
            foreach (var figure in figures)
            {
                var current = figure.Start;
                Add(current);
                foreach (var s in figure.Segments)
                {
                    if (s.Length == 3)
                        foreach (var t in TurningPoints(current.X, s[0].X, s[1].X, s[2].X).Concat(TurningPoints(current.Y, s[0].Y, s[1].Y, s[2].Y)))
                            Add(Cubic(current, s[0], s[1], s[2], t));
                    current = s[^1];
                    Add(current);
                }
            }
            return bounds;
        }

        private static IEnumerable<float> TurningPoints(float p0, float p1, float p2, float p3)
        {
            // B'(t)/3 = a t² + b t + c
            float a = -p0 + 3 * p1 - 3 * p2 + p3, b = 2 * (p0 - 2 * p1 + p2), c = p1 - p0;
            var roots = new List<float>();
            if (Math.Abs(a) < 1e-9f)
            {
                if (Math.Abs(b) > 1e-9f) roots.Add(-c / b);
            }
            else
            {
                float d = b * b - 4 * a * c;
                if (d >= 0)
                {
                    float r = MathF.Sqrt(d);
                    roots.Add((-b + r) / (2 * a));
                    roots.Add((-b - r) / (2 * a));
                }
            }
            return roots.Where(t => t > 0 && t < 1);
        }

        private static Vector2 Cubic(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
        {
            float u = 1 - t;
            return u * u * u * p0 + 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t * p3;
        }

        private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            float lengthSquared = ab.LengthSquared();
            float t = lengthSquared == 0 ? 0 : Math.Clamp(Vector2.Dot(p - a, ab) / lengthSquared, 0, 1);
            return Vector2.Distance(p, a + ab * t);
        }
    }
}
