/*
 * Turns SVG path data into subpaths of anchor nodes with optional Bezier handles, and can either
 * normalise them into a unit box or flatten them into point lists with detected corners. Tokenize
 * splits the string into command letters and numbers. ParseAll walks those tokens and feeds a
 * State object that holds the current point, subpath start, closed flag and the last control point
 * for smooth curves. Quadratics become cubics and elliptical arcs become runs of straight nodes,
 * so every node carries at most cubic handles. Parsing stops at the first token where a command
 * letter is expected but something else is found, keeping what was built so far.
 */
using System.Globalization;
using System.Text;

namespace BriroLia.NativeCore;

/// <summary>
/// SVG path parsing and flattening.
/// </summary>
internal static class SvgPathCore {
    /// <summary>
    /// Any character in this set ends the current number token. 'e' and 'E' are not in it, so
    /// exponents such as 1e-3 stay inside one number.
    /// </summary>
    private static readonly HashSet<char> Commands = new("MmZzLlHhVvCcSsQqTtAa");

    /// <summary>
    /// Returns null when no subpath has two nodes, or when the bounding box has zero width or zero
    /// height, so a purely horizontal or vertical line yields null.
    /// </summary>
    public static CutPathCore? ParsePathData(string d) {
        var valid = ParseAll(d).Where(sp => sp.Nodes.Count >= 2).ToList();
        if (valid.Count == 0) return null;

        // The bounding box covers every point each node reports through Points(), not only the
        // anchors.
        var all = valid.SelectMany(sp => sp.Nodes.SelectMany(n => n.Points())).ToList();
        double minX = all.Min(p => p.X), minY = all.Min(p => p.Y);
        double maxX = all.Max(p => p.X), maxY = all.Max(p => p.Y);
        double w = maxX - minX, h = maxY - minY;
        if (w <= 0 || h <= 0) return null;

        // Each axis is scaled on its own, so the aspect ratio is not kept. For example, with minX
        // 10 and width 20, x = 20 maps to 0.5.
        Pt Normalize(Pt p) => new((p.X - minX) / w, (p.Y - minY) / h);
        // Nodes are rewritten in place, so the parsed subpaths themselves end up in unit
        // coordinates.
        foreach (var sp in valid)
            foreach (var n in sp.Nodes) {
                n.Point = Normalize(n.Point);
                if (n.InHandle is { } ih) n.InHandle = Normalize(ih);
                if (n.OutHandle is { } oh) n.OutHandle = Normalize(oh);
            }
        return new CutPathCore { Subpaths = valid };
    }

    /// <summary>
    /// CornerPoints holds anchors from the parsed nodes, in the original path coordinates, for
    /// matching against the flattened points.
    /// </summary>
    public sealed record FlattenedSubpath(List<Pt> Points, HashSet<Pt> CornerPoints);

    /// <summary>
    /// Each subpath is flattened on its own by wrapping it in a one-subpath CutPathCore. Nothing is
    /// normalised here, so coordinates stay as written in the path data.
    /// </summary>
    public static List<FlattenedSubpath> FlattenPathData(string d) {
        var result = new List<FlattenedSubpath>();
        foreach (var sp in ParseAll(d)) {
            var cut = new CutPathCore { Subpaths = new List<SubpathCore> { sp } };
            // Flattened lists with fewer than two points are dropped because they cannot form a
            // segment.
            foreach (var pts in cut.FlattenedSubpaths(0.08).Where(sp => sp.Count >= 2)) {
                // For a closed subpath, the first point is repeated at the end unless it is
                // already there, so the polyline visibly closes.
                if (sp.Closed && Pt.Distance(pts[0], pts[^1]) > 1e-9) pts.Add(pts[0]);
                // The same corner set is attached to every flattened list produced from this
                // subpath.
                var corners = CornerPoints(sp);
                result.Add(new FlattenedSubpath(pts, corners));
            }
        }
        return result;
    }

    /// <summary>
    /// Anchors whose turning angle is > 30 deg.
    /// </summary>
    internal static HashSet<Pt> CornerPoints(SubpathCore subpath) {
        // A node is a corner when the angle between the reversed incoming direction and the
        // outgoing direction is below 150 degrees. A straight run gives 180, and a right angle
        // gives 90.
        var nodes = subpath.Nodes;
        var corners = new HashSet<Pt>();
        if (nodes.Count < 3) return corners;

        // An open subpath skips its first and last anchors, which have only one side. A closed one
        // checks every anchor and wraps around the ends.
        int limit = subpath.Closed ? nodes.Count : nodes.Count - 1;
        int start = subpath.Closed ? 0 : 1;
        for (int i = start; i < limit; i++) {
            // The double modulo keeps the index non-negative, so for i = 0 on a closed path prev
            // is the last node.
            var prev = nodes[((i - 1) % nodes.Count + nodes.Count) % nodes.Count];
            var cur = nodes[i];
            var next = nodes[(i + 1) % nodes.Count];

            // Tangent directions prefer the node's own handle, then the neighbour's handle, then
            // the neighbouring anchor. A handle lying on the anchor is ignored because it gives no
            // direction.
            var inDir = cur.InHandle is { } inH && Pt.Distance(inH, cur.Point) > 1e-9
                ? cur.Point - inH
                : prev.OutHandle is { } prevOut && Pt.Distance(prevOut, cur.Point) > 1e-9
                    ? cur.Point - prevOut
                    : cur.Point - prev.Point;
            var outDir = cur.OutHandle is { } outH && Pt.Distance(outH, cur.Point) > 1e-9
                ? outH - cur.Point
                : next.InHandle is { } nextIn && Pt.Distance(nextIn, cur.Point) > 1e-9
                    ? nextIn - cur.Point
                    : next.Point - cur.Point;

            double lenIn = inDir.Length, lenOut = outDir.Length;
            if (lenIn <= 1e-9 || lenOut <= 1e-9) continue;
            // The clamp keeps rounding error from pushing the cosine past ±1, where Acos would
            // return NaN.
            double cos = Math.Clamp(-Pt.Dot(inDir, outDir) / (lenIn * lenOut), -1, 1);
            double turn = Math.Acos(cos) * 180 / Math.PI;
            if (turn < 150) corners.Add(cur.Point);
        }
        return corners;
    }

    /// <summary>
    /// Splits concatenated path data into subpaths.
    /// </summary>
    internal static List<SubpathCore> ParseAll(string d) {
        // Tokens are consumed command by command. A subpath is emitted only when it has at least
        // two nodes, so a lone moveto produces nothing.
        var tokens = Tokenize(d);
        var state = new State();
        var results = new List<SubpathCore>();

        // The current point is carried into the fresh State so that a relative moveto after this
        // subpath still measures from where drawing stopped.
        void FlushCurrent() {
            var current = state.Current;
            var nodes = state.Finish();
            if (nodes.Count >= 2)
                results.Add(new SubpathCore { Nodes = nodes, Closed = state.Closed });
            state = new State { Current = current };
        }

        int i = 0;
        while (i < tokens.Count) {
            string t = tokens[i];
            // A leftover number that no command can consume, such as the third number in "L 1 2
            // 3", also lands here and ends parsing.
            if (t.Length != 1 || !Commands.Contains(t[0])) break; // stop on garbage
            char cmd = t[0];
            i++;

            // Drawing after a closepath without a moveto starts a new subpath at the closed
            // subpath's start point.
            if (state.Closed && cmd is not ('M' or 'm' or 'Z' or 'z')) {
                // After Close, Current equals the subpath start, so the new subpath begins there.
                var start = state.Current;
                FlushCurrent();
                state.MoveTo(start);
            }

            switch (cmd) {
                case 'M':
                case 'm': {
                    bool rel = cmd == 'm';
                    // A moveto with no coordinate pair ends parsing and returns the subpaths built
                    // so far.
                    if (!TryXy(tokens, i, out double x, out double y, out int next)) return Finalize(state, results);
                    if (state.Nodes.Count > 0) FlushCurrent();
                    var p = rel ? state.Current + new Pt(x, y) : new Pt(x, y);
                    state.MoveTo(p);
                    i = next;
                    // Extra coordinate pairs after a moveto are treated as implicit linetos,
                    // relative when the command was lower case.
                    while (TryXy(tokens, i, out x, out y, out next)) {
                        state.LineTo(rel ? state.Current + new Pt(x, y) : new Pt(x, y));
                        i = next;
                    }
                    break;
                }
                case 'L':
                case 'l': {
                    bool rel = cmd == 'l';
                    while (TryXy(tokens, i, out double x, out double y, out int n)) {
                        state.LineTo(rel ? state.Current + new Pt(x, y) : new Pt(x, y));
                        i = n;
                    }
                    break;
                }
                case 'H':
                case 'h': {
                    bool rel = cmd == 'h';
                    // A command letter fails to parse as a number, which is what ends the run of
                    // values.
                    while (i < tokens.Count && double.TryParse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) {
                        // Absolute H keeps the current Y and replaces only X. Relative h adds the
                        // value to X.
                        state.LineTo(rel ? state.Current + new Pt(v, 0) : new Pt(v, state.Current.Y));
                        i++;
                    }
                    break;
                }
                case 'V':
                case 'v': {
                    bool rel = cmd == 'v';
                    while (i < tokens.Count && double.TryParse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) {
                        state.LineTo(rel ? state.Current + new Pt(0, v) : new Pt(state.Current.X, v));
                        i++;
                    }
                    break;
                }
                case 'C':
                case 'c': {
                    bool rel = cmd == 'c';
                    while (TryXy(tokens, i, out double x1, out double y1, out int n1) &&
                           TryXy(tokens, n1, out double x2, out double y2, out int n2) &&
                           TryXy(tokens, n2, out double x, out double y, out int n3)) {
                        var c1 = rel ? state.Current + new Pt(x1, y1) : new Pt(x1, y1);
                        var c2 = rel ? state.Current + new Pt(x2, y2) : new Pt(x2, y2);
                        var end = rel ? state.Current + new Pt(x, y) : new Pt(x, y);
                        state.CubicTo(c1, c2, end);
                        i = n3;
                    }
                    break;
                }
                case 'S':
                case 's': {
                    bool rel = cmd == 's';
                    while (TryXy(tokens, i, out double x2, out double y2, out int n1) &&
                           TryXy(tokens, n1, out double x, out double y, out int n2)) {
                        // The first control point mirrors the previous cubic's second control
                        // point through the current point. For example, current (10,10) and
                        // previous c2 (8,6) give (12,14). After any other command, including Q, it
                        // is the current point.
                        var c1 = state.LastKind == CommandKind.Cubic && state.LastCubicC2 is { } lc2
                            ? new Pt(2 * state.Current.X - lc2.X, 2 * state.Current.Y - lc2.Y)
                            : state.Current;
                        var c2 = rel ? state.Current + new Pt(x2, y2) : new Pt(x2, y2);
                        var end = rel ? state.Current + new Pt(x, y) : new Pt(x, y);
                        state.CubicTo(c1, c2, end);
                        i = n2;
                    }
                    break;
                }
                case 'Q':
                case 'q': {
                    bool rel = cmd == 'q';
                    while (TryXy(tokens, i, out double x1, out double y1, out int n1) &&
                           TryXy(tokens, n1, out double x, out double y, out int n2)) {
                        var q = rel ? state.Current + new Pt(x1, y1) : new Pt(x1, y1);
                        var end = rel ? state.Current + new Pt(x, y) : new Pt(x, y);
                        state.QuadTo(q, end);
                        i = n2;
                    }
                    break;
                }
                case 'T':
                case 't': {
                    bool rel = cmd == 't';
                    while (TryXy(tokens, i, out double x, out double y, out int n1)) {
                        // Reflection only follows a Q or T, because QuadTo sets LastKind to Quad
                        // after CubicTo has set it to Cubic.
                        var q = state.LastKind == CommandKind.Quad && state.LastQuad is { } lq
                            ? new Pt(2 * state.Current.X - lq.X, 2 * state.Current.Y - lq.Y)
                            : state.Current;
                        var end = rel ? state.Current + new Pt(x, y) : new Pt(x, y);
                        state.QuadTo(q, end);
                        i = n1;
                    }
                    break;
                }
                case 'A':
                case 'a': {
                    bool rel = cmd == 'a';
                    // Each arc needs seven numbers, and several arcs can follow one A.
                    while (TryArc(tokens, i, out var arc, out int n)) {
                        var end = rel ? state.Current + new Pt(arc.X, arc.Y) : new Pt(arc.X, arc.Y);
                        state.ArcTo(arc.Rx, arc.Ry, arc.Rot, arc.LargeArc, arc.Sweep, end);
                        i = n;
                    }
                    break;
                }
                case 'Z':
                case 'z':
                    // Close moves the current point back to the subpath start, so relative
                    // commands after Z measure from there.
                    state.Close();
                    break;
            }
        }
        return Finalize(state, results);
    }

    /// <summary>
    /// Adds the unfinished last subpath when it has at least two nodes. It is used both at the end
    /// of the tokens and when a moveto lacks coordinates.
    /// </summary>
    private static List<SubpathCore> Finalize(State state, List<SubpathCore> results) {
        var final = state.Finish();
        if (final.Count >= 2) results.Add(new SubpathCore { Nodes = final, Closed = state.Closed });
        return results;
    }

    /// <summary>
    /// Splits path data into command/number tokens.
    /// </summary>
    private static List<string> Tokenize(string d) {
        // For example, "M10-5.5.5" becomes M, 10, -5.5 and .5. A sign starts a new number unless
        // it follows an exponent letter, and a second decimal point starts another number.
        var tokens = new List<string>();
        var cur = new StringBuilder();
        void Flush() {
            if (cur.Length > 0) { tokens.Add(cur.ToString()); cur.Clear(); }
        }
        foreach (char c in d) {
            if (Commands.Contains(c)) { Flush(); tokens.Add(c.ToString()); continue; }
            if (char.IsWhiteSpace(c) || c == ',') { Flush(); continue; }
            if (c is '+' or '-') {
                if (cur.Length > 0 && cur[^1] is 'E' or 'e') cur.Append(c);
                else { Flush(); cur.Append(c); }
            } else if (c == '.') {
                if (cur.ToString().Contains('.')) Flush();
                cur.Append(c);
            } else {
                cur.Append(c);
            }
        }
        Flush();
        return tokens;
    }

    /// <summary>
    /// It needs two numeric tokens starting at i. On failure, next stays at i so the caller's index
    /// is untouched.
    /// </summary>
    private static bool TryXy(List<string> tokens, int i, out double x, out double y, out int next) {
        x = y = 0; next = i;
        if (i + 1 >= tokens.Count) return false;
        if (!double.TryParse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return false;
        if (!double.TryParse(tokens[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return false;
        next = i + 2;
        return true;
    }

    private static bool TryArc(List<string> tokens, int i, out ArcArgs arc, out int next) {
        arc = default; next = i;
        // The check requires tokens i through i+6 to exist before parsing the seven arc values.
        if (i + 6 >= tokens.Count) return false;
        if (!double.TryParse(tokens[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double rx) ||
                 !double.TryParse(tokens[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double ry) ||
                 !double.TryParse(tokens[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out double rot) ||
                 !double.TryParse(tokens[i + 3], NumberStyles.Float, CultureInfo.InvariantCulture, out double laF) ||
                 !double.TryParse(tokens[i + 4], NumberStyles.Float, CultureInfo.InvariantCulture, out double swF) ||
                 !double.TryParse(tokens[i + 5], NumberStyles.Float, CultureInfo.InvariantCulture, out double ax) ||
                 !double.TryParse(tokens[i + 6], NumberStyles.Float, CultureInfo.InvariantCulture, out double ay)) {
            return false;
        }
        // Flags are read as numbers, and any nonzero value counts as set.
        arc = new ArcArgs(rx, ry, rot, laF != 0, swF != 0, ax, ay);
        next = i + 7;
        return true;
    }

    private enum CommandKind { Cubic, Quad, Other }

    private readonly record struct ArcArgs(double Rx, double Ry, double Rot, bool LargeArc, bool Sweep, double X, double Y);

    /// <summary>
    /// Holds one subpath's nodes while it is parsed, plus the pen position and the last control
    /// point needed by S and T.
    /// </summary>
    private sealed class State {
        public List<CutNodeCore> Nodes { get; } = new();
        public Pt Current { get; set; }
        public Pt Start { get; private set; }
        public bool HasStart { get; private set; }
        public bool Closed { get; private set; }
        public CommandKind LastKind { get; private set; } = CommandKind.Other;
        public Pt? LastCubicC2 { get; private set; }
        public Pt? LastQuad { get; private set; }

        /// <summary>
        /// The anchor is added only when the subpath has no nodes yet. Start is recorded for Close
        /// in every case.
        /// </summary>
        public void MoveTo(Pt p) {
            if (Nodes.Count == 0) Nodes.Add(new CutNodeCore { Point = p });
            Current = p; Start = p; HasStart = true; Reset();
        }

        public void LineTo(Pt p) {
            AppendNode(p, null);
            Current = p; Reset();
        }

        /// <summary>
        /// The first control point becomes the out handle of the previous node, and the second
        /// becomes the in handle of the new end node.
        /// </summary>
        public void CubicTo(Pt c1, Pt c2, Pt end) {
            if (Nodes.Count > 0) Nodes[^1].OutHandle = c1;
            AppendNode(end, c2);
            Current = end;
            LastCubicC2 = c2; LastQuad = null; LastKind = CommandKind.Cubic;
        }

        public void QuadTo(Pt q, Pt end) {
            // Converts the quadratic to an exact cubic by placing each control point two thirds of
            // the way toward q. For example, start (0,0), q (3,3) and end (6,0) give c1 (2,2) and
            // c2 (4,2).
            var c1 = Current + (q - Current) * (2.0 / 3);
            var c2 = end + (q - end) * (2.0 / 3);
            CubicTo(c1, c2, end);
            LastQuad = q; LastCubicC2 = null; LastKind = CommandKind.Quad;
        }

        public void ArcTo(double rxIn, double ryIn, double xRotDeg, bool largeArc, bool sweep, Pt end) {
            // An arc whose end equals the current point adds nothing and leaves the smooth-curve
            // memory as it was.
            if (Pt.Distance(Current, end) < 1e-12) return;
            // A zero radius degrades the arc to a straight line.
            if (rxIn == 0 || ryIn == 0) { LineTo(end); return; }
            double rx = Math.Abs(rxIn), ry = Math.Abs(ryIn);
            double phi = xRotDeg * Math.PI / 180;
            double cp = Math.Cos(phi), sp = Math.Sin(phi);

            // Halving the chord and rotating it by -phi puts the midpoint at the origin with the
            // ellipse axes aligned to x and y.
            double dx = (Current.X - end.X) / 2, dy = (Current.Y - end.Y) / 2;
            double x1p = cp * dx + sp * dy;
            double y1p = -sp * dx + cp * dy;

            double lambda = x1p * x1p / (rx * rx) + y1p * y1p / (ry * ry);
            // When the radii are too small to reach the end point, they are scaled up uniformly
            // until the ellipse just fits.
            if (lambda > 1) {
                double s = Math.Sqrt(lambda);
                rx *= s; ry *= s;
            }
            double rxs = rx * rx, rys = ry * ry;
            double num = rxs * rys - rxs * y1p * y1p - rys * x1p * x1p;
            double den = rxs * y1p * y1p + rys * x1p * x1p;
            // Rounding can leave num slightly negative after the radii are scaled, so it is
            // clamped to zero to keep the square root defined.
            if (num < 0) num = 0;
            double co = den == 0 ? 0 : Math.Sqrt(num / den);
            // The center lies on one side of the chord or the other. Equal flags pick the negative
            // root.
            if (largeArc == sweep) co = -co;

            double cxp = co * rx * y1p / ry;
            double cyp = -co * ry * x1p / rx;

            double cx = cp * cxp - sp * cyp + (Current.X + end.X) / 2;
            double cy = sp * cxp + cp * cyp + (Current.Y + end.Y) / 2;

            static double Angle(double ux, double uy, double vx, double vy) {
                double dot = ux * vx + uy * vy;
                double len = Math.Sqrt(ux * ux + uy * uy) * Math.Sqrt(vx * vx + vy * vy);
                double c = len == 0 ? 0 : Math.Clamp(dot / len, -1, 1);
                return (ux * vy - uy * vx < 0 ? -1 : 1) * Math.Acos(c);
            }
            // theta is the start angle on the unit circle of the normalised ellipse, and delta is
            // the signed sweep to the end point.
            double theta = Angle(1, 0, (x1p - cxp) / rx, (y1p - cyp) / ry);
            double delta = Angle((x1p - cxp) / rx, (y1p - cyp) / ry,
                                 (-x1p - cxp) / rx, (-y1p - cyp) / ry);
            // delta is forced to a negative sweep when the sweep flag is off and a positive one
            // when it is on, so for example a sweep of -π/2 with the flag on becomes 3π/2.
            if (!sweep && delta > 0) delta -= 2 * Math.PI;
            if (sweep && delta < 0) delta += 2 * Math.PI;

            // One straight step is taken per 4 degrees (π/45), so a half circle gives 45 nodes
            // without handles.
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(delta) / (Math.PI / 45)));
            for (int i = 1; i <= steps; i++) {
                double ang = theta + delta * i / steps;
                var p = new Pt(
                    cp * rx * Math.Cos(ang) - sp * ry * Math.Sin(ang) + cx,
                    sp * rx * Math.Cos(ang) + cp * ry * Math.Sin(ang) + cy);
                AppendNode(p, null);
                Current = p;
            }
            // The last generated node is snapped exactly onto the end point, so floating-point
            // drift from the trigonometry does not move the arc's end.
            if (Nodes.Count > 0) Nodes[^1].Point = end;
            Current = end;
            Reset();
        }

        /// <summary>
        /// Only the flag and pen position change here. Merging a final node that repeats the start
        /// is left to Finish.
        /// </summary>
        public void Close() {
            Closed = true;
            if (HasStart) Current = Start;
            Reset();
        }

        public List<CutNodeCore> Finish() {
            // A closed path may end exactly on its start point; merge them. A loop of one curve
            // keeps both of its nodes, as one node alone is no subpath.
            if (Closed && Nodes.Count > 2 && Pt.Distance(Nodes[^1].Point, Nodes[0].Point) < 1e-12) {
                // The removed duplicate's in handle moves to the first node, so the closing curve
                // keeps its incoming control point.
                if (Nodes[0].InHandle == null) Nodes[0].InHandle = Nodes[^1].InHandle;
                Nodes.RemoveAt(Nodes.Count - 1);
            }
            return Nodes;
        }

        private void AppendNode(Pt point, Pt? inHandle) {
            // A straight segment to a point that repeats the last anchor is merged into it rather
            // than added. A curve always adds its own node, so a loop keeps its shape.
            if (inHandle == null && Nodes.Count > 0 && Pt.Distance(Nodes[^1].Point, point) < 1e-12 && Nodes[^1].InHandle == null) {
                Nodes[^1].InHandle = inHandle;
                return;
            }
            Nodes.Add(new CutNodeCore { Point = point, InHandle = inHandle });
        }

        /// <summary>
        /// Clearing the smooth-curve memory makes a following S or T use the current point as its
        /// first control point.
        /// </summary>
        private void Reset() {
            LastCubicC2 = null; LastQuad = null; LastKind = CommandKind.Other;
        }
    }
}
