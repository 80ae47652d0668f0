/*
 * Turns SVG markup into one path-data string of absolute M, L, C and Z commands, with coordinates
 * mapped into the unit square. XDocument parses the markup. SvgDocumentParser then walks the
 * element tree, composing each element's transform with its ancestors', and turns path data and
 * rect, circle, ellipse, line, polyline and polygon elements into Subpath lists of CutNode points
 * with optional Bezier handles. Path data goes through PathParser, which tokenizes it and drives a
 * State that converts quadratics to cubics and flattens arcs into short straight segments. The
 * reference box is the first usable viewBox or width/height on an svg element, else the geometry's
 * tight bounds. AspectFitRect can letterbox that box before each point is normalized and written
 * out.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace BriroLia.NativeCore;

/// <summary>
/// Parses SVG markup into one normalized absolute-path string (0..1, Y-down).
/// Returns null when there are no drawable shapes.
/// </summary>
public static class SvgPathParser
{
    private readonly record struct PointD(double X, double Y);
    private readonly record struct RectD(double X, double Y, double Width, double Height)
    {
        public static RectD Zero => new(0, 0, 0, 0);
    }
    /// <summary>
    /// One vertex of a subpath. InHandle is the second control point of the segment arriving here
    /// and OutHandle the first control point of the segment leaving. A null handle means that side
    /// of the segment uses the vertex itself, and when both sides are null the segment is straight.
    /// </summary>
    private readonly record struct CutNode(PointD Point, PointD? InHandle = null, PointD? OutHandle = null);
    /// <summary>
    /// A run of nodes drawn in order. When IsClosed is set, an extra segment runs from the last
    /// node back to the first; it is drawn as a curve if either seam handle exists, and otherwise Z
    /// alone draws it as a line.
    /// </summary>
    private readonly record struct Subpath(List<CutNode> Nodes, bool IsClosed);

    /// <summary>
    /// Pass the knife's natural box aspect (width / height) as <paramref name="targetAspect"/> to fit
    /// the normalized shape into the knife aspect, centered.
    /// </summary>
    public static string? ParseToNormalizedPathData(string svg, double? targetAspect = null)
    {
        if (string.IsNullOrWhiteSpace(svg)) return null;

        XDocument doc;
        // Malformed markup makes XDocument.Parse throw; the exception is swallowed so callers see
        // null, just as for empty input or a document with no shapes.
        try { doc = XDocument.Parse(svg, LoadOptions.PreserveWhitespace); }
        catch { return null; }
        if (doc.Root == null) return null;

        var parser = new SvgDocumentParser();
        parser.Parse(doc.Root);

        // Keeps only subpaths with a start point and at least one segment, so the emit loop below
        // can always write an M followed by something.
        var subpaths = parser.Subpaths.Where(s => s.Nodes.Count >= 2).ToList();
        if (subpaths.Count == 0) return null;

        // A viewBox or size box from an svg element takes precedence over the geometry, so shapes
        // drawn outside it normalize to values outside 0..1. Only when neither exists is the box
        // computed from the shapes themselves.
        var box = parser.ViewBox ?? Bounds(subpaths);
        // A degenerate box cannot be divided by. For example, a single horizontal line from (0,0)
        // to (10,0) with no viewBox has bounds of height 0, and the result is null.
        if (box.Width <= 0 || box.Height <= 0) return null;
        var fit = AspectFitRect(box.Width, box.Height, targetAspect);

        // Maps box coordinates into the fit rect. Example: box (0,0,200,100) with targetAspect 1
        // gives fit (0,0.25,1,0.5), so the point (100,50) becomes x = 100/200*1+0 = 0.5 and y =
        // 50/100*0.5+0.25 = 0.5.
        PointD Normalize(PointD at) => new(
            (at.X - box.X) / box.Width * fit.Width + fit.X,
            (at.Y - box.Y) / box.Height * fit.Height + fit.Y);

        var sb = new StringBuilder();
        foreach (var sub in subpaths)
        {
            var nodes = sub.Nodes;
            if (nodes.Count < 2) continue;

            AppendCommandPoint(sb, 'M', Normalize(nodes[0].Point));
            for (var k = 1; k < nodes.Count; k++)
            {
                var prev = nodes[k - 1];
                var node = nodes[k];
                // A segment becomes a cubic if either end has a handle. The missing side falls
                // back to the node's own point, so a curve-to-line join still stays a single C
                // command.
                if (prev.OutHandle != null || node.InHandle != null)
                {
                    var c1 = Normalize(prev.OutHandle ?? prev.Point);
                    var c2 = Normalize(node.InHandle ?? node.Point);
                    var end = Normalize(node.Point);
                    AppendCommandPoint(sb, 'C', c1);
                    AppendPoint(sb, c2);
                    AppendPoint(sb, end);
                }
                else
                {
                    AppendCommandPoint(sb, 'L', Normalize(node.Point));
                }
            }

            // The closing seam needs an explicit C only when a handle sits on it, as with rounded
            // rects or ellipses. Z then closes with zero length. Without handles, Z alone draws
            // the straight closing edge.
            if (sub.IsClosed)
            {
                var last = nodes[^1];
                var first = nodes[0];
                if (last.OutHandle != null || first.InHandle != null)
                {
                    var c1 = Normalize(last.OutHandle ?? last.Point);
                    var c2 = Normalize(first.InHandle ?? first.Point);
                    var end = Normalize(first.Point);
                    AppendCommandPoint(sb, 'C', c1);
                    AppendPoint(sb, c2);
                    AppendPoint(sb, end);
                }
                sb.Append(" Z");
            }
        }

        var result = sb.ToString().Trim();
        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    /// <summary>Fits the source box into the unit square at the target aspect, centered on the shorter side.</summary>
    private static RectD AspectFitRect(double sourceWidth, double sourceHeight, double? targetAspect)
    {
        // Without a usable target aspect, the source box is stretched over the whole unit square.
        // Otherwise the result is a centered rect that keeps the file's own proportions once the
        // unit square is scaled to a box of the target aspect.
        if (targetAspect is null or <= 0 || sourceWidth <= 0 || sourceHeight <= 0)
            return new RectD(0, 0, 1, 1);
        var fileAspect = sourceWidth / sourceHeight;
        if (fileAspect <= 0)
            return new RectD(0, 0, 1, 1);
        // The file is wider than the target, so it keeps full width and is letterboxed vertically.
        // Example: source 200x100 (aspect 2) with target 1 gives height 1/2 = 0.5 and y = 0.25,
        // which is rect (0,0.25,1,0.5).
        if (fileAspect > targetAspect.Value)
        {
            var height = targetAspect.Value / fileAspect;
            var y = (1 - height) / 2;
            return new RectD(0, y, 1, height);
        }

        // The file is narrower than or equal to the target, so it keeps full height and is
        // pillarboxed. Example: source 200x100 (aspect 2) with target 4 gives width 2/4 = 0.5 and
        // x = 0.25, which is rect (0.25,0,0.5,1).
        var width = fileAspect / targetAspect.Value;
        var x = (1 - width) / 2;
        return new RectD(x, 0, width, 1);
    }

    /// <summary>
    /// Computes the tight axis-aligned bounds of every segment, including the seam of closed
    /// subpaths. It uses the segment endpoints plus any interior extreme of the cubic on each axis,
    /// so bulging curves are not clipped by the endpoint box.
    /// </summary>
    private static RectD Bounds(IReadOnlyList<Subpath> subpaths)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;

        void Include(PointD point)
        {
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }

        // Roots of the cubic's derivative along one coordinate axis — the extremes,
        // which lie within [0,1] in t and can poke outside the endpoint box.
        void IncludeAxisExtrema(double p0, double p1, double p2, double p3, Func<double, PointD> pointAt)
        {
            // These are the coefficients of the derivative divided by 3, written as ca*t^2 + cb*t
            // + cc. For example, p0=0, p1=10, p2=20, p3=30 gives ca=0 and cb=0, so the coordinate
            // is monotone and there is nothing to add.
            var ca = -p0 + 3 * p1 - 3 * p2 + p3;
            var cb = 2 * (p0 - 2 * p1 + p2);
            var cc = p1 - p0;

            if (Math.Abs(ca) < 1e-12)
            {
                if (Math.Abs(cb) < 1e-12) return;
                // The derivative is linear here. Example: p0=0, p1=10, p2=10, p3=0 gives ca=0,
                // cb=-20, cc=10, so t=0.5, and Cubic evaluates the coordinate there to 7.5, beyond
                // both endpoints.
                var t = -cc / cb;
                // Roots at or outside 0 and 1 are skipped because the endpoints were already
                // included and the curve does not exist beyond them.
                if (t > 0 && t < 1) Include(pointAt(t));
                return;
            }

            // A negative discriminant means the derivative never reaches zero, so this coordinate
            // moves monotonically between the endpoints.
            var disc = cb * cb - 4 * ca * cc;
            if (disc < 0) return;
            var sqrt = Math.Sqrt(disc);
            var t1 = (-cb + sqrt) / (2 * ca);
            var t2 = (-cb - sqrt) / (2 * ca);
            if (t1 > 0 && t1 < 1) Include(pointAt(t1));
            if (t2 > 0 && t2 < 1) Include(pointAt(t2));
        }

        foreach (var sub in subpaths)
        {
            // A closed subpath gets one extra segment, whose end index wraps to node 0 through the
            // modulo below.
            int span = sub.IsClosed ? sub.Nodes.Count : sub.Nodes.Count - 1;
            for (var seg = 0; seg < span; seg++)
            {
                var a = sub.Nodes[seg];
                var b = sub.Nodes[(seg + 1) % sub.Nodes.Count];
                PointD p0 = a.Point;
                // A missing handle collapses onto its endpoint. For a straight segment the exact
                // derivative roots then fall at t=0 and t=1, which the strict bounds reject, so
                // only the endpoints count.
                PointD p1 = a.OutHandle ?? p0;
                PointD p2 = b.InHandle ?? b.Point;
                PointD p3 = b.Point;

                Include(p0);
                Include(p3);
                IncludeAxisExtrema(p0.X, p1.X, p2.X, p3.X, t => Cubic(t, p0, p1, p2, p3));
                IncludeAxisExtrema(p0.Y, p1.Y, p2.Y, p3.Y, t => Cubic(t, p0, p1, p2, p3));
            }
        }

        // If no point was included, the infinities would give a nonsense rect. Zero lets the
        // caller's width/height check reject it instead.
        if (double.IsPositiveInfinity(minX)) return RectD.Zero;
        return new RectD(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Evaluates the cubic Bezier in Bernstein form, with u = 1 - t weighting the start side.
    /// </summary>
    private static PointD Cubic(double t, PointD p0, PointD p1, PointD p2, PointD p3)
    {
        var u = 1 - t;
        return new PointD(
            p0.X * u * u * u + 3 * p1.X * u * u * t + 3 * p2.X * u * t * t + p3.X * t * t * t,
            p0.Y * u * u * u + 3 * p1.Y * u * u * t + 3 * p2.Y * u * t * t + p3.Y * t * t * t);
    }

    private static void AppendCommandPoint(StringBuilder sb, char command, PointD p)
    {
        // A space is placed only between commands, so the string never starts with a separator.
        // The space written after the letter stops AppendPoint from adding a second one.
        if (sb.Length > 0) sb.Append(' ');
        sb.Append(command);
        sb.Append(' ');
        AppendPoint(sb, p);
    }

    private static void AppendPoint(StringBuilder sb, PointD p)
    {
        if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
        // The invariant culture keeps '.' as the decimal separator whatever the host locale. The
        // format keeps at most six fractional digits and drops trailing zeros, so 0.25 prints as
        // "0.25" and 1/3 as "0.333333".
        sb.AppendFormat(CultureInfo.InvariantCulture, "{0:0.######} {1:0.######}", p.X, p.Y);
    }

    /// <summary>
    /// Looks up an attribute by exact name first. If none is found, it takes the first attribute
    /// whose local name matches regardless of case or namespace, so "viewbox" or a prefixed
    /// attribute still resolves.
    /// </summary>
    private static string? Attr(XElement el, string name)
    {
        var attr = el.Attribute(name);
        if (attr != null) return attr.Value;
        var match = el.Attributes().FirstOrDefault(a =>
            string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
        return match?.Value;
    }

    // ---------------------------------------------------------------
    // Document walker: recurses through the element tree, composes
    // transforms, and turns path and basic shape elements
    // (rect/circle/ellipse/line/polyline/polygon) into subpaths.
    // Image/text and definition elements are skipped.
    // ---------------------------------------------------------------

    private sealed class SvgDocumentParser
    {
        /// <summary>
        /// Geometry accumulates here in document pre-order, already transformed into root user
        /// space by ApplyTransform.
        /// </summary>
        public List<Subpath> Subpaths { get; } = [];
        /// <summary>
        /// Set by the first svg element, in walk order, that yields a viewBox or size box; the ??=
        /// keeps nested svg elements from replacing it.
        /// </summary>
        public RectD? ViewBox { get; private set; }

        private static readonly HashSet<string> GroupTags = new(StringComparer.OrdinalIgnoreCase) { "svg", "g", "a", "symbol" };

        /// <summary>
        /// A match here returns before recursion, so the whole subtree, including any shapes
        /// inside, is ignored.
        /// </summary>
        private static readonly HashSet<string> SkippedTags = new(StringComparer.OrdinalIgnoreCase)
        {
            "defs", "clipPath", "mask", "filter", "style", "script", "image",
            "use", "text", "tspan", "textPath", "linearGradient", "radialGradient", "stop",
            "pattern", "marker", "metadata", "title", "desc", "foreignObject"
        };

        public void Parse(XElement root) => Walk(root, MatrixD.Identity);

        private void Walk(XElement element, MatrixD inherited)
        {
            var name = element.Name.LocalName;
            // Svg elements are handled before the skip check, so they are always walked and their
            // own transform attribute still applies.
            if (name.Equals("svg", StringComparison.OrdinalIgnoreCase))
            {
                ViewBox ??= SvgNumber.ParseViewBox(Attr(element, "viewBox")) ?? SvgNumber.ParseSizeBox(element);
            }
            else if (SkippedTags.Contains(name))
            {
                return;
            }

            var local = SvgTransform.Parse(Attr(element, "transform"));
            // The element's own transform is applied to points before the inherited one. Example:
            // a parent translate(10,0) and a child scale(2) send (1,1) to (2,2) and then to
            // (12,2).
            var world = inherited.Multiply(local);

            // Each factory returns null for unusable attributes, which skips the when-guarded case
            // so nothing is added, while children are still walked below.
            switch (name.ToLowerInvariant())
            {
                case "path":
                    if (Attr(element, "d") is { } d)
                        foreach (var sub in PathParser.ParseAll(d).Where(s => s.Nodes.Count >= 2))
                            Subpaths.Add(ApplyTransform(world, sub));
                    break;
                case "rect" when MakeRect(element) is { } r: Subpaths.Add(ApplyTransform(world, r)); break;
                case "circle" when MakeCircle(element) is { } c: Subpaths.Add(ApplyTransform(world, c)); break;
                case "ellipse" when MakeEllipse(element) is { } e: Subpaths.Add(ApplyTransform(world, e)); break;
                case "line" when MakeLine(element) is { } l: Subpaths.Add(ApplyTransform(world, l)); break;
                case "polyline" when MakePolyline(element, false) is { } p: Subpaths.Add(ApplyTransform(world, p)); break;
                case "polygon" when MakePolyline(element, true) is { } pg: Subpaths.Add(ApplyTransform(world, pg)); break;
            }

            foreach (var child in element.Elements())
                Walk(child, world);
        }

        private static Subpath? MakeRect(XElement el)
        {
            double x = SvgNumber.Parse(Attr(el, "x")) ?? 0;
            double y = SvgNumber.Parse(Attr(el, "y")) ?? 0;
            double? w = SvgNumber.Parse(Attr(el, "width"));
            double? h = SvgNumber.Parse(Attr(el, "height"));
            if (w is null or <= 0 || h is null or <= 0) return null;

            // Each radius falls back to the other when missing and is clamped to 0 through half of
            // its side. Example: width 10, height 4, rx=3 and no ry gives rx = min(3,5) = 3 and ry
            // = min(3,2) = 2.
            double rxIn = Math.Min(Math.Max(0, SvgNumber.Parse(Attr(el, "rx")) ?? SvgNumber.Parse(Attr(el, "ry")) ?? 0), w.Value / 2);
            double ryIn = Math.Min(Math.Max(0, SvgNumber.Parse(Attr(el, "ry")) ?? SvgNumber.Parse(Attr(el, "rx")) ?? 0), h.Value / 2);

            // A zero on either radius gives a square corner, so the rect becomes four
            // straight-edged nodes.
            if (rxIn <= 0 || ryIn <= 0)
            {
                // Plain rect as 4 corners.
                return new Subpath(
                [
                    new CutNode(new PointD(x, y)),
                    new CutNode(new PointD(x + w.Value, y)),
                    new CutNode(new PointD(x + w.Value, y + h.Value)),
                    new CutNode(new PointD(x, y + h.Value))
                ], true);
            }

            // This factor scales each radius into a handle length, so every corner becomes one
            // cubic between the two nodes that bound it.
            double k = 0.5522847498307936;
            double ox = rxIn * k, oy = ryIn * k;
            double right = x + w.Value, bottom = y + h.Value;
            // There are eight nodes, two per edge. Each straight edge joins a pair with no handles
            // between them, and each corner is a cubic from a node's OutHandle to the next node's
            // InHandle. The top-left corner is the closing seam from the last node to the first.
            var nodes = new List<CutNode>
            {
                new(new PointD(x + rxIn, y)),
                new(new PointD(right - rxIn, y), OutHandle: new PointD(right - rxIn + ox, y)),
                new(new PointD(right, y + ryIn), InHandle: new PointD(right, y + ryIn - oy)),
                new(new PointD(right, bottom - ryIn), OutHandle: new PointD(right, bottom - ryIn + oy)),
                new(new PointD(right - rxIn, bottom), InHandle: new PointD(right - rxIn + ox, bottom)),
                new(new PointD(x + rxIn, bottom), OutHandle: new PointD(x + rxIn - ox, bottom)),
                new(new PointD(x, bottom - ryIn), InHandle: new PointD(x, bottom - ryIn + oy)),
                new(new PointD(x, y + ryIn), OutHandle: new PointD(x, y + ryIn - oy)),
            };
            // Closing corner: the first node's incoming handle.
            nodes[0] = nodes[0] with { InHandle = new PointD(x + rxIn - ox, y) };
            return new Subpath(nodes, true);
        }

        private static Subpath? MakeCircle(XElement el)
        {
            double cx = SvgNumber.Parse(Attr(el, "cx")) ?? 0;
            double cy = SvgNumber.Parse(Attr(el, "cy")) ?? 0;
            double? r = SvgNumber.Parse(Attr(el, "r"));
            // The pattern rejects a missing radius as well as zero and negative ones.
            if (r is not > 0) return null;
            return EllipsePath(cx, cy, r.Value, r.Value);
        }

        private static Subpath? MakeEllipse(XElement el)
        {
            double cx = SvgNumber.Parse(Attr(el, "cx")) ?? 0;
            double cy = SvgNumber.Parse(Attr(el, "cy")) ?? 0;
            double? rx = SvgNumber.Parse(Attr(el, "rx"));
            double? ry = SvgNumber.Parse(Attr(el, "ry"));
            if (rx is not > 0 || ry is not > 0) return null;
            return EllipsePath(cx, cy, rx.Value, ry.Value);
        }

        /// <summary>
        /// Builds four nodes at the top, right, bottom and left of the ellipse, each with handles
        /// along the tangent. The closed subpath gives four quarter-ellipse cubics, the last being
        /// the seam from left back to top.
        /// </summary>
        private static Subpath EllipsePath(double cx, double cy, double rx, double ry)
        {
            double k = 0.5522847498307936;
            double ox = rx * k, oy = ry * k;
            return new Subpath(
            [
                new CutNode(new PointD(cx, cy - ry), InHandle: new PointD(cx - ox, cy - ry), OutHandle: new PointD(cx + ox, cy - ry)),
                new(new PointD(cx + rx, cy), InHandle: new PointD(cx + rx, cy - oy), OutHandle: new PointD(cx + rx, cy + oy)),
                new(new PointD(cx, cy + ry), InHandle: new PointD(cx + ox, cy + ry), OutHandle: new PointD(cx - ox, cy + ry)),
                new(new PointD(cx - rx, cy), InHandle: new PointD(cx - rx, cy + oy), OutHandle: new PointD(cx - rx, cy - oy))
            ], true);
        }

        private static Subpath? MakeLine(XElement el)
        {
            double x1 = SvgNumber.Parse(Attr(el, "x1")) ?? 0;
            double y1 = SvgNumber.Parse(Attr(el, "y1")) ?? 0;
            double x2 = SvgNumber.Parse(Attr(el, "x2")) ?? 0;
            double y2 = SvgNumber.Parse(Attr(el, "y2")) ?? 0;
            // A zero-length line has nothing to draw. Missing coordinates default to 0, so a line
            // with only x2 set still runs from the origin.
            if (x1 == x2 && y1 == y2) return null;
            return new Subpath([new CutNode(new PointD(x1, y1)), new CutNode(new PointD(x2, y2))], false);
        }

        private static Subpath? MakePolyline(XElement el, bool closed)
        {
            var pts = SvgNumber.ParsePoints(Attr(el, "points") ?? "");
            // A polygon needs three points to enclose anything; a polyline needs two. ParsePoints
            // drops an odd trailing number.
            if (pts.Count < (closed ? 3 : 2)) return null;
            return new Subpath(pts.Select(p => new CutNode(p)).ToList(), closed);
        }

        private static Subpath ApplyTransform(MatrixD transform, Subpath subpath)
        {
            // With an identity transform the same Subpath, and therefore the same node list, is
            // returned with no copy.
            if (transform.IsIdentity) return subpath;
            // Tangent handles transform with the same matrix as their points.
            return new Subpath(subpath.Nodes.Select(n => new CutNode(
                Point: transform.Apply(n.Point),
                InHandle: n.InHandle == null ? null : transform.Apply(n.InHandle.Value),
                OutHandle: n.OutHandle == null ? null : transform.Apply(n.OutHandle.Value))).ToList(), subpath.IsClosed);
        }
    }

    // ---------------------------------------------------------------
    // Coordinate / transform / path primitives
    // ---------------------------------------------------------------

    private readonly struct MatrixD
    {
        /// <summary>
        /// The affine matrix in SVG matrix(a,b,c,d,e,f) order: x' = a*x + c*y + tx and y' = b*x +
        /// d*y + ty.
        /// </summary>
        private readonly double a, b, c, d, tx, ty;

        private MatrixD(double a, double b, double c, double d, double tx, double ty)
        {
            this.a = a;
            this.b = b;
            this.c = c;
            this.d = d;
            this.tx = tx;
            this.ty = ty;
        }

        public static MatrixD Identity => new(1, 0, 0, 1, 0, 0);
        public bool IsIdentity => a == 1 && b == 0 && c == 0 && d == 1 && tx == 0 && ty == 0;
        public PointD Apply(PointD p) => new(a * p.X + c * p.Y + tx, b * p.X + d * p.Y + ty);

        /// <summary>
        /// Returns this * rhs, so the composite applies rhs to a point first and this second. Walk
        /// and SvgTransform.Parse both rely on that order.
        /// </summary>
        public MatrixD Multiply(MatrixD rhs) => new(a * rhs.a + c * rhs.b, b * rhs.a + d * rhs.b,
            a * rhs.c + c * rhs.d, b * rhs.c + d * rhs.d,
            a * rhs.tx + c * rhs.ty + tx, b * rhs.tx + d * rhs.ty + ty);

        public static MatrixD Matrix(double a, double b, double c, double d, double tx, double ty) => new(a, b, c, d, tx, ty);
        public static MatrixD Translate(double x, double y) => new(1, 0, 0, 1, x, y);
        public static MatrixD Scale(double x, double y) => new(x, 0, 0, y, 0, 0);
        /// <summary>
        /// In a Y-down coordinate system, positive angles turn points clockwise on screen.
        /// </summary>
        public static MatrixD Rotate(double radians)
        {
            var cos = Math.Cos(radians);
            var sin = Math.Sin(radians);
            return new MatrixD(cos, sin, -sin, cos, 0, 0);
        }

        /// <summary>
        /// SkewX shifts x by tan(angle) * y; SkewY below shifts y by tan(angle) * x.
        /// </summary>
        public static MatrixD SkewX(double radians) => new(1, 0, Math.Tan(radians), 1, 0, 0);
        public static MatrixD SkewY(double radians) => new(1, Math.Tan(radians), 0, 1, 0, 0);
    }

    private static class SvgNumber
    {
        /// <summary>
        /// Parses one SVG length/number. A trailing alphabetic unit suffix (px/pt/in/cm/mm/em…) or percent
        /// sign is discarded — geometry is always taken in user units here.
        /// </summary>
        public static double? Parse(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var trimmed = raw.Trim();
            int end = trimmed.Length;
            // Only trailing letters and '%' are stripped, so "10px" gives 10 and "50%" gives 50
            // without being resolved against anything. Stray letters elsewhere make the parse fail
            // and return null.
            while (end > 0 && (char.IsLetter(trimmed[end - 1]) || trimmed[end - 1] == '%'))
                end--;
            return double.TryParse(trimmed[..end], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
        }

        /// <summary>
        /// Pairs the numbers in order as x,y. A trailing unpaired number is ignored.
        /// </summary>
        public static List<PointD> ParsePoints(string s)
        {
            var nums = NumberList(s);
            var pts = new List<PointD>();
            for (int i = 0; i + 1 < nums.Count; i += 2)
                pts.Add(new PointD(nums[i], nums[i + 1]));
            return pts;
        }

        public static RectD? ParseViewBox(string? raw)
        {
            var nums = NumberList(raw ?? "");
            // Requires exactly four numbers with positive width and height. For example, "0 0 24
            // 24" gives rect (0,0,24,24), while "0 0 24" or a zero width gives null, and the
            // caller then tries width/height.
            if (nums.Count != 4 || nums[2] <= 0 || nums[3] <= 0) return null;
            return new RectD(nums[0], nums[1], nums[2], nums[3]);
        }

        /// <summary>
        /// Used as the reference box only when both root dimensions convert to positive pixel
        /// values. A percent value fails the regex and yields null.
        /// </summary>
        public static RectD? ParseSizeBox(XElement el)
        {
            double? width = ParseRootLength(Attr(el, "width"));
            double? height = ParseRootLength(Attr(el, "height"));
            return width is > 0 && height is > 0
                ? new RectD(0, 0, width.Value, height.Value)
                : null;
        }

        private static double? ParseRootLength(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var match = System.Text.RegularExpressions.Regex.Match(
                raw.Trim(),
                @"^([+-]?(?:\d+\.?\d*|\.\d+)(?:[eE][+-]?\d+)?)\s*([a-zA-Z]*)$");
            if (!match.Success || !double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                return null;
            var unit = match.Groups[2].Value.ToLowerInvariant();
            // These are the fixed CSS ratios of 96 pixels per inch. For example, "2in" gives 192
            // and "72pt" gives 96. Relative units such as em map to 0 and make the length null.
            var factor = unit switch
            {
                "" or "px" => 1.0,
                "pt" => 1.3333333333333333,
                "pc" => 16.0,
                "in" => 96.0,
                "cm" => 37.79527559055118,
                "mm" => 3.7795275590551185,
                _ => 0.0
            };
            return factor > 0 ? value * factor : null;
        }

        /// <summary>
        /// Splits a number list by whitespace, commas, unary signs and repeated decimal points. For
        /// example, "10-5.5.5" gives 10, -5.5 and 0.5. A chunk that fails to parse is dropped
        /// without error.
        /// </summary>
        public static List<double> NumberList(string s)
        {
            var nums = new List<double>();
            var cur = new StringBuilder();
            void Flush()
            {
                if (cur.Length > 0 && double.TryParse(cur.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    nums.Add(v);
                cur.Clear();
            }
            foreach (var ch in s)
            {
                if (char.IsWhiteSpace(ch) || ch == ',')
                {
                    Flush();
                    continue;
                }
                // Unary sign begins a number; inside a number it ends the current one (exponent excepted).
                if (ch is '+' or '-')
                {
                    bool inExponent = cur.Length > 0 && (cur[^1] == 'e' || cur[^1] == 'E');
                    if (!inExponent) Flush();
                    cur.Append(ch);
                    continue;
                }
                if (ch == '.')
                {
                    if (cur.ToString().Contains('.')) Flush();
                    cur.Append(ch);
                    continue;
                }
                cur.Append(ch);
            }
            Flush();
            return nums;
        }
    }

    private static class SvgTransform
    {
        /// <summary>
        /// Functions are multiplied left to right, so the rightmost applies to points first.
        /// Example: "translate(10,0) scale(2)" maps (1,1) to (12,2). Unknown names or unusable
        /// argument counts contribute identity.
        /// </summary>
        public static MatrixD Parse(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return MatrixD.Identity;
            var result = MatrixD.Identity;
            var text = raw;
            int pos = 0;
            while (pos < text.Length)
            {
                while (pos < text.Length && (char.IsWhiteSpace(text[pos]) || text[pos] == ','))
                    pos++;
                if (pos >= text.Length) break;

                int nameStart = pos;
                while (pos < text.Length && char.IsLetter(text[pos]))
                    pos++;
                var name = text[nameStart..pos].ToLowerInvariant();

                while (pos < text.Length && char.IsWhiteSpace(text[pos]))
                    pos++;
                // A name not followed by '(' ends parsing, keeping only the functions already
                // composed.
                if (pos >= text.Length || text[pos] != '(') break;
                pos++;
                int argStart = pos;
                // An unclosed parenthesis takes the rest of the string as arguments.
                while (pos < text.Length && text[pos] != ')')
                    pos++;
                var nums = SvgNumber.NumberList(text[argStart..Math.Min(pos, text.Length)]);
                if (pos < text.Length) pos++;

                var m = Function(name, nums);
                result = result.Multiply(m);
            }
            return result;
        }

        /// <summary>
        /// Angles are in degrees. One scale argument scales uniformly, and a missing translate y is
        /// 0. Rotate with three arguments turns about (cx,cy) by moving that point to the origin,
        /// rotating and moving back, while with two arguments the second is ignored. A matrix with
        /// fewer than six numbers gives identity.
        /// </summary>
        private static MatrixD Function(string name, List<double> args) => name switch
        {
            "matrix" when args.Count >= 6 => MatrixD.Matrix(args[0], args[1], args[2], args[3], args[4], args[5]),
            "translate" => MatrixD.Translate(args.Count > 0 ? args[0] : 0, args.Count > 1 ? args[1] : 0),
            "scale" => MatrixD.Scale(args.Count > 0 ? args[0] : 1, args.Count > 1 ? args[1] : (args.Count > 0 ? args[0] : 1)),
            "rotate" when args.Count >= 1 && args.Count < 3
                => MatrixD.Rotate(args[0] * Math.PI / 180.0),
            "rotate" when args.Count >= 3
                => MatrixD.Translate(args[1], args[2])
                    .Multiply(MatrixD.Rotate(args[0] * Math.PI / 180.0))
                    .Multiply(MatrixD.Translate(-args[1], -args[2])),
            "skewx" when args.Count >= 1 => MatrixD.SkewX(args[0] * Math.PI / 180.0),
            "skewy" when args.Count >= 1 => MatrixD.SkewY(args[0] * Math.PI / 180.0),
            _ => MatrixD.Identity
        };
    }

    private static class PathParser
    {
        /// <summary>
        /// Letters that start a path command and split tokens. The letters e and E are absent, so
        /// exponents stay inside number literals.
        /// </summary>
        private static readonly HashSet<char> CommandSet = new("MmZzLlHhVvCcSsQqTtAa");
        /// <summary>
        /// Records the previous command's curve type, so S and T reflect a control point only after
        /// a matching curve.
        /// </summary>
        private enum CmdKind { Cubic, Quad, Other }

        private readonly record struct ArcArgs(double Rx, double Ry, double XRot, bool LargeArc, bool Sweep, double X, double Y);

        /// <summary>
        /// One subpath under construction. Cur is the pen position, Start is where Z returns, and
        /// LastCubicC2 and LastQuadCtrl hold the controls that S and T reflect. ParseAll keeps it
        /// in one local variable, mutates it in place and replaces it wholesale on each flush.
        /// </summary>
        private struct State
        {
            public List<CutNode> Nodes = [];
            public PointD Cur; public PointD Start; public bool HasStart; public bool IsClosed;
            public PointD? LastCubicC2; public PointD? LastQuadCtrl; public CmdKind LastKind = CmdKind.Other;

            /// <summary>
            /// Declaring this constructor is what makes the field initializers run for new State().
            /// A default(State) would leave Nodes null and LastKind as Cubic, the enum's zero
            /// value.
            /// </summary>
            public State() { }

            /// <summary>
            /// A node is added only when the subpath is empty; otherwise only the pen and Start
            /// move.
            /// </summary>
            public void MoveTo(PointD p)
            {
                if (Nodes.Count == 0)
                    Nodes.Add(new CutNode(p));
                Cur = p; Start = p; HasStart = true;
                ResetSmooth();
            }

            public void LineTo(PointD p)
            {
                AppendNode(p, null);
                Cur = p; ResetSmooth();
            }

            /// <summary>
            /// The first control becomes the previous node's OutHandle and the second the new
            /// node's InHandle, so the segment is split across the two nodes. With no previous
            /// node, c1 has nowhere to go.
            /// </summary>
            public void CubicTo(PointD c1, PointD c2, PointD end)
            {
                if (Nodes.Count > 0)
                {
                    var last = Nodes[^1];
                    Nodes[^1] = last with { OutHandle = c1 };
                }
                AppendNode(end, c2);
                Cur = end; LastCubicC2 = c2; LastQuadCtrl = null; LastKind = CmdKind.Cubic;
            }

            public void QuadTo(PointD q, PointD end)
            {
                // The quadratic is raised to a cubic with controls two thirds of the way toward q.
                // Example: Cur (0,0), q (3,3) and end (6,0) give c1 (2,2) and c2 (4,2). The
                // original q is kept for T reflection.
                var c1 = new PointD(Cur.X + (2.0 / 3.0) * (q.X - Cur.X), Cur.Y + (2.0 / 3.0) * (q.Y - Cur.Y));
                var c2 = new PointD(end.X + (2.0 / 3.0) * (q.X - end.X), end.Y + (2.0 / 3.0) * (q.Y - end.Y));
                if (Nodes.Count > 0)
                {
                    var last = Nodes[^1];
                    Nodes[^1] = last with { OutHandle = c1 };
                }
                AppendNode(end, c2);
                Cur = end; LastQuadCtrl = q; LastCubicC2 = null; LastKind = CmdKind.Quad;
            }

            public void ArcTo(double rxIn, double ryIn, double xRotDeg, bool largeArc, bool sweep, PointD end)
            {
                // A zero-length arc adds nothing, and a zero radius degenerates to a straight
                // line.
                if (Cur.Equals(end)) return;
                if (rxIn == 0 || ryIn == 0) { LineTo(end); return; }

                double rx = Math.Abs(rxIn), ry = Math.Abs(ryIn);
                double phi = xRotDeg * Math.PI / 180.0;
                double cosPhi = Math.Cos(phi), sinPhi = Math.Sin(phi);

                // Moves half the chord into the ellipse's rotated frame, where the center solution
                // is computed.
                double dX = (Cur.X - end.X) / 2, dY = (Cur.Y - end.Y) / 2;
                double x1p = cosPhi * dX + sinPhi * dY;
                double y1p = -sinPhi * dX + cosPhi * dY;

                // If the radii cannot span the chord, they are scaled up uniformly until they just
                // do. Example: rx=ry=1 from (0,0) to (4,0) gives x1p=-2 and lambda=4, so both
                // radii become 2 and the center lands at the chord midpoint (2,0).
                double lambda = (x1p * x1p) / (rx * rx) + (y1p * y1p) / (ry * ry);
                if (lambda > 1) { var s = Math.Sqrt(lambda); rx *= s; ry *= s; }

                double rxSq = rx * rx, rySq = ry * ry, x1pSq = x1p * x1p, y1pSq = y1p * y1p;
                double top = rxSq * rySq - rxSq * y1pSq - rySq * x1pSq;
                double bottom = rxSq * y1pSq + rySq * x1pSq;
                // Rounding can push top slightly below zero when the radii were just scaled to
                // fit; clamping keeps the square root real.
                if (top < 0) top = 0;
                double k = bottom == 0 ? 0 : Math.Sqrt(top / bottom);
                // Equal flags pick the center on the other side of the chord, which selects
                // between the two candidate ellipses.
                if (largeArc == sweep) k = -k;

                double cxp = k * (rx * y1p) / ry;
                double cyp = -k * (ry * x1p) / rx;
                double cx = cosPhi * cxp - sinPhi * cyp + (Cur.X + end.X) / 2;
                double cy = sinPhi * cxp + cosPhi * cyp + (Cur.Y + end.Y) / 2;

                // Returns the signed angle between two vectors, with the sign taken from the 2D
                // cross product. The cosine is clamped so rounding cannot push Acos outside its
                // domain.
                double Angle(double ux, double uy, double vx, double vy)
                {
                    double dot = ux * vx + uy * vy;
                    double len = Math.Sqrt(ux * ux + uy * uy) * Math.Sqrt(vx * vx + vy * vy);
                    double q = len == 0 ? 0 : dot / len;
                    q = Math.Clamp(q, -1, 1);
                    return (ux * vy - uy * vx < 0 ? -1 : 1) * Math.Acos(q);
                }

                double startAngle = Angle(1, 0, (x1p - cxp) / rx, (y1p - cyp) / ry);
                double sweepAngle = Angle((x1p - cxp) / rx, (y1p - cyp) / ry, (-x1p - cxp) / rx, (-y1p - cyp) / ry);

                // The sweep flag fixes the direction of travel, so the angle is wrapped by a full
                // turn when its sign disagrees.
                if (!sweep && sweepAngle > 0) sweepAngle -= 2 * Math.PI;
                if (sweep && sweepAngle < 0) sweepAngle += 2 * Math.PI;

                // The arc is flattened into straight nodes with no handles, at no more than 4
                // degrees each. A half circle of pi radians gives 45 nodes.
                double maxStep = Math.PI / 45.0; // 4 degrees
                int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweepAngle) / maxStep));
                double delta = sweepAngle / steps;

                for (int i = 1; i <= steps; i++)
                {
                    double t = startAngle + i * delta;
                    double cosT = Math.Cos(t), sinT = Math.Sin(t);
                    double ex = cosPhi * rx * cosT - sinPhi * ry * sinT + cx;
                    double ey = sinPhi * rx * cosT + cosPhi * ry * sinT + cy;
                    AppendNode(new PointD(ex, ey), null);
                    Cur = new PointD(ex, ey);
                }
                // snap final node onto the exact endpoint
                if (Nodes.Count > 0)
                {
                    // The last computed point can drift from the endpoint through rounding.
                    // Snapping it makes the next relative command start from the exact endpoint.
                    var last = Nodes[^1];
                    Nodes[^1] = last with { Point = end };
                }
                Cur = end;
                ResetSmooth();
            }

            public void ClosePath()
            {
                // No node is added. The closing segment comes from IsClosed when the output is
                // written, and Cur returns to Start so that commands after Z measure from the
                // subpath's start.
                IsClosed = true;
                if (HasStart) Cur = Start;
                ResetSmooth();
            }

            public List<CutNode> Finish()
            {
                // A closed subpath whose last node repeats the first is trimmed so the closing
                // segment is not doubled; the removed node's in-handle moves to the first node,
                // keeping the curve that led back to the start. A loop of one curve keeps both of
                // its nodes, as one node alone is no subpath.
                if (IsClosed && Nodes.Count > 2)
                {
                    var last = Nodes[^1];
                    if (last.Point.Equals(Nodes[0].Point))
                    {
                        // The duplicate's incoming handle becomes the closing curve handle.
                        if (Nodes[0].InHandle == null)
                            Nodes[0] = Nodes[0] with { InHandle = last.InHandle };
                        Nodes.RemoveAt(Nodes.Count - 1);
                    }
                }
                return Nodes;
            }

            private void AppendNode(PointD point, PointD? inHandle)
            {
                if (Nodes.Count > 0)
                {
                    var last = Nodes[^1];
                    // A straight segment landing exactly on the previous point is merged into it
                    // rather than added, but only when that node has no in-handle yet, so an
                    // incoming curve handle is never overwritten. A curve always adds its own
                    // node, so a loop keeps its shape.
                    if (inHandle == null && last.Point.Equals(point) && last.InHandle == null)
                    {
                        Nodes[^1] = last with { InHandle = inHandle };
                        return;
                    }
                }
                Nodes.Add(new CutNode(point, InHandle: inHandle));
            }

            private void ResetSmooth()
            {
                // After a line, arc or move, a following S or T has nothing to reflect and uses
                // the current point as its first control.
                LastCubicC2 = null;
                LastQuadCtrl = null;
                LastKind = CmdKind.Other;
            }
        }

        /// <summary>
        /// Each command letter consumes as many complete argument groups as follow it, which gives
        /// implicit repetition. Parsing stops at the first token where a command letter is expected
        /// but not found. Example: in "M0 0 L10 10 5 Z", the lone "5" ends parsing, so Z is never
        /// applied and the subpath stays open.
        /// </summary>
        public static List<Subpath> ParseAll(string d)
        {
            var tokens = Tokenize(d);
            int i = 0;
            var results = new List<Subpath>();
            var state = new State();

            void FlushCurrent()
            {
                // The pen position is carried over so that a relative m after this subpath
                // measures from where drawing stopped.
                var keep = state.Cur;
                var nodes = state.Finish();
                if (nodes.Count >= 2)
                    results.Add(new Subpath(nodes, state.IsClosed));
                state = new State { Cur = keep };
            }

            while (i < tokens.Count)
            {
                // The list pattern accepts only one-character tokens, so a number token here, such
                // as a leftover argument, also stops parsing.
                if (tokens[i] is not [var first] || !CommandSet.Contains(first))
                    break;
                char cmd = first;
                i++;

                // Drawing after a closepath without a moveto starts a new subpath at the closed
                // subpath's start point.
                if (state.IsClosed && cmd is not ('M' or 'm' or 'Z' or 'z'))
                {
                    var start = state.Cur;
                    FlushCurrent();
                    state.MoveTo(start);
                }

                switch (cmd)
                {
                    case 'M' or 'm':
                    {
                        bool rel = cmd == 'm';
                        // A moveto without coordinates ends all parsing and returns what was
                        // collected.
                        if (!ReadPoint(tokens, i, out var p, out int next)) return Finalize(state, results);
                        // A subpath holding a lone move point has one node, and FlushCurrent's
                        // two-node check drops it.
                        if (state.Nodes.Count > 0) FlushCurrent();
                        // Before any drawing Cur is (0,0), so a leading m acts like M.
                        var abs = rel ? new PointD(state.Cur.X + p.X, state.Cur.Y + p.Y) : p;
                        state.MoveTo(abs);
                        i = next;
                        // Extra coordinate pairs after a moveto are implicit linetos, relative for
                        // m.
                        while (ReadPoint(tokens, i, out var p2, out int next2))
                        {
                            var abs2 = rel ? new PointD(state.Cur.X + p2.X, state.Cur.Y + p2.Y) : p2;
                            state.LineTo(abs2);
                            i = next2;
                        }
                        break;
                    }
                    case 'L' or 'l':
                    {
                        bool rel = cmd == 'l';
                        while (ReadPoint(tokens, i, out var p, out int next))
                        {
                            var abs = rel ? new PointD(state.Cur.X + p.X, state.Cur.Y + p.Y) : p;
                            state.LineTo(abs);
                            i = next;
                        }
                        break;
                    }
                    case 'H' or 'h':
                    {
                        bool rel = cmd == 'h';
                        // H and V take single numbers and keep the other coordinate from the pen.
                        while (i < tokens.Count && double.TryParse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var x))
                        {
                            state.LineTo(rel ? new PointD(state.Cur.X + x, state.Cur.Y) : new PointD(x, state.Cur.Y));
                            i++;
                        }
                        break;
                    }
                    case 'V' or 'v':
                    {
                        bool rel = cmd == 'v';
                        while (i < tokens.Count && double.TryParse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                        {
                            state.LineTo(rel ? new PointD(state.Cur.X, state.Cur.Y + y) : new PointD(state.Cur.X, y));
                            i++;
                        }
                        break;
                    }
                    case 'C' or 'c':
                    {
                        bool rel = cmd == 'c';
                        while (ReadPoint(tokens, i, out var a, out int n1) &&
                               ReadPoint(tokens, n1, out var b, out int n2) &&
                               ReadPoint(tokens, n2, out var c, out int n3))
                        {
                            var c1 = rel ? Add(state.Cur, a) : a;
                            var c2 = rel ? Add(state.Cur, b) : b;
                            var end = rel ? Add(state.Cur, c) : c;
                            state.CubicTo(c1, c2, end);
                            i = n3;
                        }
                        break;
                    }
                    case 'S' or 's':
                    {
                        bool rel = cmd == 's';
                        while (ReadPoint(tokens, i, out var a, out int n1) &&
                               ReadPoint(tokens, n1, out var c, out int n2))
                        {
                            // The first control mirrors the previous cubic's second control
                            // through the pen. Example: Cur (10,0) with a last c2 of (8,-2) gives
                            // c1 (12,2).
                            PointD c1 = state.LastKind is CmdKind.Cubic && state.LastCubicC2 is { } lastC2
                                ? new PointD(2 * state.Cur.X - lastC2.X, 2 * state.Cur.Y - lastC2.Y)
                                : state.Cur;
                            var c2 = rel ? Add(state.Cur, a) : a;
                            var end = rel ? Add(state.Cur, c) : c;
                            state.CubicTo(c1, c2, end);
                            i = n2;
                        }
                        break;
                    }
                    case 'Q' or 'q':
                    {
                        bool rel = cmd == 'q';
                        while (ReadPoint(tokens, i, out var ctrl, out int n1) &&
                               ReadPoint(tokens, n1, out var end, out int n2))
                        {
                            var q = rel ? Add(state.Cur, ctrl) : ctrl;
                            var e = rel ? Add(state.Cur, end) : end;
                            state.QuadTo(q, e);
                            i = n2;
                        }
                        break;
                    }
                    case 'T' or 't':
                    {
                        bool rel = cmd == 't';
                        while (ReadPoint(tokens, i, out var endRaw, out int n1))
                        {
                            // The control mirrors the previous quadratic's control through the
                            // pen, and that reflected control is stored again, so chained T
                            // commands keep reflecting.
                            PointD ctrl = state.LastKind == CmdKind.Quad && state.LastQuadCtrl is { } lastQ
                                ? new PointD(2 * state.Cur.X - lastQ.X, 2 * state.Cur.Y - lastQ.Y)
                                : state.Cur;
                            var e = rel ? Add(state.Cur, endRaw) : endRaw;
                            state.QuadTo(ctrl, e);
                            i = n1;
                        }
                        break;
                    }
                    case 'A' or 'a':
                    {
                        bool rel = cmd == 'a';
                        // The seven arc parameters must be separate tokens, and any nonzero flag
                        // value counts as true.
                        while (ReadArc(tokens, i, out var arc, out int n1))
                        {
                            var end = rel ? Add(state.Cur, new PointD(arc.X, arc.Y)) : new PointD(arc.X, arc.Y);
                            state.ArcTo(arc.Rx, arc.Ry, arc.XRot, arc.LargeArc, arc.Sweep, end);
                            i = n1;
                        }
                        break;
                    }
                    case 'Z' or 'z':
                        state.ClosePath();
                        break;
                }
            }

            return Finalize(state, results);
        }

        /// <summary>
        /// Used both at the end of the data and on the early exit for a bare moveto, so the last
        /// subpath is kept either way.
        /// </summary>
        private static List<Subpath> Finalize(State state, List<Subpath> results)
        {
            var nodes = state.Finish();
            if (nodes.Count >= 2) results.Add(new Subpath(nodes, state.IsClosed));
            return results;
        }

        private static PointD Add(PointD a, PointD b) => new(a.X + b.X, a.Y + b.Y);

        private static bool ReadPoint(List<string> tokens, int i, out PointD point, out int next)
        {
            point = default;
            next = i;
            // Needs two consecutive numeric tokens. On failure, next stays at i so the caller's
            // loop ends without consuming anything.
            if (i + 1 >= tokens.Count ||
                !double.TryParse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
                !double.TryParse(tokens[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                return false;
            point = new PointD(x, y);
            next = i + 2;
            return true;
        }

        private static bool ReadArc(List<string> tokens, int i, out ArcArgs arc, out int next)
        {
            arc = default;
            next = i;
            // Needs seven tokens starting at i, meaning indices i through i+6.
            if (i + 6 >= tokens.Count ||
                !double.TryParse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var rx) ||
                !double.TryParse(tokens[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out var ry) ||
                !double.TryParse(tokens[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out var xr) ||
                !double.TryParse(tokens[i + 3], NumberStyles.Float, CultureInfo.InvariantCulture, out var la) ||
                !double.TryParse(tokens[i + 4], NumberStyles.Float, CultureInfo.InvariantCulture, out var sw) ||
                !double.TryParse(tokens[i + 5], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
                !double.TryParse(tokens[i + 6], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                return false;
            arc = new ArcArgs(rx, ry, xr, la != 0, sw != 0, x, y);
            next = i + 7;
            return true;
        }

        /// <summary>
        /// Splits path data into command letters and number literals. SVG numbers may sit hard
        /// against their neighbors: "3.14159.2653" is two values (3.14159 and 0.2653),
        /// "1-2" is 1 and -2, "1e+2" is one.
        /// </summary>
        private static List<string> Tokenize(string d)
        {
            var tokens = new List<string>();
            var cur = new StringBuilder();
            void Flush() { if (cur.Length > 0) tokens.Add(cur.ToString()); cur.Clear(); }
            foreach (var ch in d)
            {
                // A command letter is a token of its own and also ends any literal in progress, so
                // "10L" splits into "10" and "L".
                if (CommandSet.Contains(ch))
                {
                    Flush();
                    tokens.Add(ch.ToString());
                }
                else if (char.IsWhiteSpace(ch) || ch == ',')
                {
                    Flush();
                }
                else if (ch is '+' or '-')
                {
                    // A sign starts a new literal unless it follows an exponent marker.
                    bool inExponent = cur.Length > 0 && (cur[^1] == 'e' || cur[^1] == 'E');
                    if (!inExponent) Flush();
                    cur.Append(ch);
                }
                else if (ch == '.')
                {
                    // A second decimal point closes the current literal.
                    if (cur.ToString().Contains('.'))
                        Flush();
                    cur.Append(ch);
                }
                else
                {
                    cur.Append(ch);
                }
            }
            Flush();
            return tokens;
        }
    }
}
