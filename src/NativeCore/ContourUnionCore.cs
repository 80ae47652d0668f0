/*
 * Merges closed Bézier contours into the outline of their union under the nonzero winding rule.
 * Union flattens all segments, collects the cut parameters of each segment through Intersect,
 * which hands off to LineLine, LineCurve or CurveCurve, and splits each segment at those cuts.
 * Classify, using Winding, keeps a piece when exactly one of its sides is inside. Kept pieces get
 * vertex indices by merging endpoints within PointEps, duplicates are dropped, Link chains them
 * into loops by index and Simplify rejoins neighbours. segs and boxes are parallel by index, and
 * Classify may reverse a piece in place, so vertex indices are assigned only after it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriroLia.NativeCore;

/// <summary>
/// 輪郭（ベジエ曲線の閉路）の和集合。
///
/// すべての輪郭を互いの交点で切断し、一方の側だけが図形の内側になる小片を残す。
/// 残した小片は内側が左に来る向きに揃え、端点をたどって閉路に繋ぎ直す。
/// </summary>
internal static class ContourUnionCore
{
    // ───────────────────────────────────────────────── 幾何

    private const double ParamEps = 1e-9;
    /// <summary>
    /// Points closer than this count as one vertex; the same value pads box overlap tests and
    /// bounds the offset allowed for collinear lines and for accepted curve hits.
    /// </summary>
    private const double PointEps = 1e-6;
    private const double SideEps  = 1.0 / 1000.0;     // 「内側か」を判定する法線方向の距離

    /// <param name="contours">1 件 = 1 本の閉じた輪郭（ベジエ片の列）</param>
    public static List<List<Seg>> Union(List<List<Seg>> contours)
    {
        // Straight segments no longer than PointEps are dropped before any cutting, whereas curves
        // are kept whatever their size. From here on an index into segs identifies a segment, and
        // boxes[i] is the control-point box of segs[i].
        var segs = contours.SelectMany(c => c).Where(s => s.Degree > 1 || Pt.Distance(s.Start, s.End) > PointEps).ToList();
        var boxes = segs.Select(s => s.Box()).ToList();

        // ── 交点 ──────────────┈┈┈┈┈┈┈┈┈┈┈┈
        // 各セグメントにつき、そこで切られるパラメータを集める。
        var cuts = segs.Select(_ => new List<(double t, Pt p)>()).ToList();
        // Each unordered pair is tested once, so the work grows with the square of the segment
        // count; the box test prunes pairs that cannot meet.
        for (int i = 0; i < segs.Count; i++)
        for (int k = i + 1; k < segs.Count; k++)
        {
            if (!Overlap(boxes[i], boxes[k])) continue;
            foreach (var (t, s, p) in Intersect(segs[i], segs[k]))
            {
                // Each hit is recorded on both segments, each with its own parameter, so both are
                // cut at the same shared point p.
                cuts[i].Add((t, p));
                cuts[k].Add((s, p));
            }
        }

        // 端点のインデックス。これが頂点の同一性判定に使われる。
        var points = new List<Pt>();
        // Linear search in which the first stored point within PointEps wins, so the index a point
        // gets depends on insertion order.
        int PointIndex(Pt p)
        {
            for (int i = 0; i < points.Count; i++)
                if (Pt.Distance(points[i], p) <= PointEps) return i;
            points.Add(p); return points.Count - 1;
        }

        // ── 切断 ──────────────┈┈┈┈┈┈┈┈┈┈┈
        var pieces = new List<Piece>();
        for (int i = 0; i < segs.Count; i++)
        {
            // Cuts at the very ends are ignored because the ends are added explicitly; the rest
            // are sorted so that consecutive entries bound pieces.
            var ts = cuts[i].Where(s => s.t > ParamEps && s.t < 1 - ParamEps)
                            .OrderBy(s => s.t).ToList();
            var cut = new List<(double t, Pt p)> { (0, segs[i].Start) };
            // A cut within ParamEps of the previous kept one is dropped, which collapses repeated
            // hits from several segments at one crossing.
            foreach (var c in ts)
                if (c.t - cut[^1].t > ParamEps) cut.Add(c);
            // A last cut lying almost at t = 1 gives way to the true end, so no sliver is
            // produced. Example: cuts at 0.3 and 0.3+5e-10 give the list 0, 0.3, 1 and two pieces.
            if (1 - cut[^1].t <= ParamEps) cut.RemoveAt(cut.Count - 1);
            cut.Add((1, segs[i].End));

            for (int k = 0; k + 1 < cut.Count; k++)
            {
                var geo = segs[i].Sub(cut[k].t, cut[k + 1].t);
                // Neighbouring pieces from different segments then share the very same endpoint
                // values, which PointIndex merges into one vertex.
                geo.P[0] = cut[k].p; geo.P[^1] = cut[k + 1].p;          // 交点を厳密に
                // Source and the T0/T1 range let Simplify cut a longer span of the same original
                // segment again later.
                var piece = new Piece { Source = i, Src = segs[i], T0 = cut[k].t, T1 = cut[k + 1].t, Geo = geo };
                if (Classify(piece, segs, boxes)) pieces.Add(piece);
            }
        }
        // Indices are taken only after classification, because a reversal swaps which end is
        // Start.
        foreach (var p in pieces) { p.A = PointIndex(p.Geo.Start); p.B = PointIndex(p.Geo.End); }
        // A curve whose two ends merge is still kept, since it can enclose area on its own.
        pieces = pieces.Where(p => p.A != p.B || p.Geo.Degree > 1).ToList();   // 潰れた小片

        // ── 同じ場所にある二重線 ──────────────┈┈┈┈┈┈┈┈┈┈┈┈
        // 端点も中点も一致する小片は一本だけ残す。
        {
            var kept = new List<Piece>();
            // Pieces are compared only when A and B match in the same order, so two coincident
            // pieces running in opposite directions both survive; the midpoint test separates
            // different curves that share both endpoints.
            foreach (var piece in pieces)
                if (!kept.Any(u => u.A == piece.A && u.B == piece.B &&
                                   Pt.Distance(u.Geo.At(0.5), piece.Geo.At(0.5)) <= PointEps))
                    kept.Add(piece);
            return Link(kept).Select(Simplify).Where(loop => loop.Count > 0).ToList();
        }
    }

    /// <summary>
    /// 小片の両側をわずかに押した点で巻き数を調べ、片側だけが内側なら境界として残す。
    /// 両側とも内側（重なっている所）か両側とも外側なら捨てる。
    /// </summary>
    private static bool Classify(Piece piece, List<Seg> segs, List<(double, double, double, double)> boxes)
    {
        // Pieces lie between intersections, so the sides at the midpoint stand for the sides of
        // the whole piece.
        var mid  = piece.Geo.At(0.5);
        var t    = piece.Geo.Tangent(0.5).Normalized();
        if (t == Pt.Zero)                      // 中点で接線が潰れている
            t = (piece.Geo.End - piece.Geo.Start).Normalized();
        if (t == Pt.Zero) return false;
        // 水平なレイが線分の端点をちょうど通らないよう、両側の点をわずかに上へずらす
        var n = new Pt(-t.Y, t.X) * SideEps + new Pt(0, 3.1e-7);
        // n is the tangent turned by +90 degrees, (-t.Y, t.X), scaled to SideEps; inP tests the
        // point on that side.
        bool inP = Winding(mid + n, segs, boxes) != 0;
        // Adding 6.2e-7 cancels the subtracted 3.1e-7 lift, so both probes sit 3.1e-7 higher.
        // Example: for tangent (1,0), n = (0, 0.00100031), and the probes are mid + (0,
        // 0.00100031) and mid + (0, -0.00099969).
        bool inM = Winding(mid - n + new Pt(0, 6.2e-7), segs, boxes) != 0;
        if (inP == inM) return false;                      // 重なっている ＝ 二重の境界
        // When only the minus side is inside, the piece is turned round so that every kept piece
        // has the inside on its +n side; swapping T0 and T1 keeps the source range matching the
        // new direction.
        if (inM)
        {
            var r = piece.Geo.Reversed();
            (piece.T0, piece.T1) = (piece.T1, piece.T0);
            for (int i = 0; i < r.P.Length; i++) piece.Geo.P[i] = r.P[i];
        }
        // 内側が左に来る向きに揃えてある
        return true;
    }

    /// <summary>点 q（水平に真東へ撃つレイ）を横切る向きつき巻き数。</summary>
    private static int Winding(Pt q, List<Seg> segs, List<(double, double, double, double)> boxes)
    {
        // Counts signed crossings of the ray from q toward +x: an upward crossing adds one, a
        // downward one subtracts one, and a crossing with dy == 0 adds nothing.
        int winding = 0;
        for (int i = 0; i < segs.Count; i++)
        {
            var b = boxes[i];
            // A segment wholly above, below or left of q is skipped, using its control-point box,
            // which contains the curve.
            if (q.Y < b.Item2 || q.Y > b.Item4 || b.Item3 < q.X) continue;
            var s = segs[i];
            // Subtracting q.Y from each control point's Y gives the Bernstein coefficients of y(t)
            // - q.Y, whose roots are where the segment reaches the ray's height.
            foreach (var t in BezierRoots(s.P.Select(p => p.Y - q.Y).ToArray()))
            {
                if (s.At(t).X <= q.X) continue;
                double dy = s.Tangent(t).Y;
                if (dy > 0) winding++;
                else if (dy < 0) winding--;
            }
        }
        return winding;
    }

    // ───────────────────────────────────────────────── 交点

    private static bool Overlap((double, double, double, double) a, (double, double, double, double) b) =>
        a.Item1 <= b.Item3 + PointEps && b.Item1 <= a.Item3 + PointEps &&
        a.Item2 <= b.Item4 + PointEps && b.Item2 <= a.Item4 + PointEps;

    /// <summary>
    /// Hits are tuples (parameter on a, parameter on b, point), and the helpers append to the list
    /// in that order.
    /// </summary>
    private static List<(double t, double s, Pt p)> Intersect(Seg a, Seg b)
    {
        var hits = new List<(double t, double s, Pt p)>();
        // LineCurve is called with the line first in both branches, and swap tells it whether a's
        // parameter must come first in the tuple.
        if (a.Degree == 1 && b.Degree == 1) LineLine(a, b, hits);
        else if (a.Degree == 1)             LineCurve(a, b, hits, swap: false);
        else if (b.Degree == 1)             LineCurve(b, a, hits, swap: true);
        else if (!SameCurve(a, b)) CurveCurve(a, b, a, 0, 1, b, 0, 1, hits, 0);
        return hits;
    }

    /// <summary>同じ次数で制御点が（順向きか逆向きに）一致する曲線か。</summary>
    private static bool SameCurve(Seg a, Seg b)
    {
        // A match needs equal degree and every control point within PointEps of its partner; fwd
        // and rev check both orders in one pass, and Intersect reports no cuts for such a pair.
        if (a.Degree != b.Degree) return false;
        bool fwd = true, rev = true;
        for (int i = 0; i < a.P.Length; i++)
        {
            fwd &= Pt.Distance(a.P[i], b.P[i]) <= PointEps;
            rev &= Pt.Distance(a.P[i], b.P[^(i + 1)]) <= PointEps;
        }
        return fwd || rev;
    }
    /// <summary>
    /// Parameters within ParamEps of an end become exactly 0 or 1, which EndpointOr then recognises
    /// by equality.
    /// </summary>
    private static double Snap(double t) => t < ParamEps ? 0 : t > 1 - ParamEps ? 1 : t;   // 0,1 に吸う
    /// <summary>
    /// Allows an overshoot of 1e-9 so that hits just past an end are kept and then snapped.
    /// </summary>
    private static bool InRange(double t) => t >= -1e-9 && t <= 1 + 1e-9;

    /// <summary>t がちょうど 0 か 1 なら元の端点を返し、それ以外は fallback を返す。</summary>
    private static Pt EndpointOr(Seg s, double t, Pt fallback) => t == 0 ? s.Start : t == 1 ? s.End : fallback;

    private static void LineLine(Seg a, Seg b, List<(double, double, Pt)> hits)
    {
        var d1 = a.End - a.Start; var d2 = b.End - b.Start; var r = b.Start - a.Start;
        double cross = Pt.Cross(d1, d2);
        // The parallel test is scaled by both lengths, so it does not depend on the size of the
        // drawing.
        if (Math.Abs(cross) <= 1e-12 * d1.Length * d2.Length)
        {
            if (Math.Abs(Pt.Cross(r, d1)) > PointEps * d1.Length) return;   // 平行だがずれている
            // 共線：端点は他方の上にあるかで拾う
            double l1 = Pt.Dot(d1, d1), l2 = Pt.Dot(d2, d2);
            // For collinear lines each endpoint of b is projected onto a, and only projections
            // strictly inside a become cuts, with b's own 0 or 1 as its parameter; the second loop
            // swaps the roles, so overlapping lines are cut at each other's ends.
            foreach (var (p, s) in new[] { (b.Start, 0.0), (b.End, 1.0) })
            {
                double t = Pt.Dot(p - a.Start, d1) / l1;
                if (t > ParamEps && t < 1 - ParamEps) hits.Add((t, s, p));
            }
            foreach (var (p, t) in new[] { (a.Start, 0.0), (a.End, 1.0) })
            {
                double s = Pt.Dot(p - b.Start, d2) / l2;
                if (s > ParamEps && s < 1 - ParamEps) hits.Add((t, s, p));
            }
            return;
        }
        // Cramer's rule. Example: a runs from (0,0) to (2,0) and b from (1,-1) to (1,1), so
        // d1=(2,0), d2=(0,2), r=(1,-1), cross=4, u=2/4=0.5 and v=2/4=0.5, which gives the hit
        // (1,0).
        double u = Pt.Cross(r, d2) / cross, v = Pt.Cross(r, d1) / cross;
        if (!InRange(u) || !InRange(v)) return;
        u = Snap(u); v = Snap(v);
        // If u or v snapped to an end, that segment's exact endpoint replaces the computed point,
        // with a's endpoint taken first.
        var pt = EndpointOr(a, u, EndpointOr(b, v, a.Start + d1 * u));
        hits.Add((u, v, pt));
    }

    /// <summary>
    /// 直線vsベジエ．曲線の制御点を直線の法線へ射影した多項式の実根 t を求め，
    /// そこから直線のパラメータ s を求める．
    /// </summary>
    private static void LineCurve(Seg line, Seg curve, List<(double, double, Pt)> hits, bool swap)
    {
        var dir = line.End - line.Start;
        var n = new Pt(-dir.Y, dir.X);
        double dd = Pt.Dot(dir, dir);
        // Dotting each control point's offset with the unnormalised normal gives the Bernstein
        // coefficients of the curve's signed distance from the infinite line, scaled by the line
        // length.
        foreach (double t in BezierRoots(curve.P.Select(p => Pt.Dot(p - line.Start, n)).ToArray()))
        {
            double tt = Snap(t);
            var pc = curve.At(tt);
            // Projecting onto dir and dividing by its squared length gives the line parameter s;
            // roots whose s falls outside the segment are skipped.
            double s = Pt.Dot(pc - line.Start, dir) / dd;
            if (!InRange(s)) continue;
            s = Snap(s);
            var p = EndpointOr(curve, tt, EndpointOr(line, s, pc));
            hits.Add(swap ? (tt, s, p) : (s, tt, p));
        }
    }

    /// <summary>
    /// ベジエvsベジエ．バウンディングボックスの分割統治で細かくし，最後に
    /// Newton 法で詰める．
    /// </summary>
    private static void CurveCurve(Seg a, Seg b, Seg sa, double a0, double a1,
                                   Seg sb, double b0, double b1, List<(double, double, Pt)> hits, int depth)
    {
        // Sub-curve pairs whose padded boxes are disjoint cannot intersect and are pruned.
        if (!Overlap(sa.Box(), sb.Box())) return;
        var ba = sa.Box(); var bb = sb.Box();
        double da = Math.Max(ba.Item3 - ba.Item1, ba.Item4 - ba.Item2);
        double db = Math.Max(bb.Item3 - bb.Item1, bb.Item4 - bb.Item2);
        // Recursion stops once both boxes are under 1e-4 across, or after 48 splits along this
        // path. Newton then starts from the centres of the current parameter ranges on the full
        // curves a and b, not on the sub-curves.
        if (depth > 48 || (da < 1e-4 && db < 1e-4))
        {
            var (sIn, tIn) = Refine(a, b, (a0 + a1) / 2, (b0 + b1) / 2);
            // Newton results outside [0,1], or whose two points are more than PointEps apart, are
            // rejected.
            if (!InRange(sIn) || !InRange(tIn) || Pt.Distance(a.At(sIn), b.At(tIn)) > PointEps) return;
            sIn = Snap(sIn); tIn = Snap(tIn);
            // Neighbouring leaf boxes can converge on the same crossing, so a hit within 1e-7 of
            // an existing one in both parameters is skipped.
            if (hits.Any(h => Math.Abs(h.Item1 - sIn) < 1e-7 && Math.Abs(h.Item2 - tIn) < 1e-7)) return;
            hits.Add((sIn, tIn, EndpointOr(a, sIn, EndpointOr(b, tIn, a.At(sIn)))));
            return;
        }
        // The larger box is halved, and a0..a1 and b0..b1 keep tracking the original parameter
        // span that sa and sb cover.
        if (da >= db)
        {
            double am = (a0 + a1) / 2;
            CurveCurve(a, b, sa.Sub(0, .5), a0, am, sb, b0, b1, hits, depth + 1);
            CurveCurve(a, b, sa.Sub(.5, 1), am, a1, sb, b0, b1, hits, depth + 1);
        }
        else
        {
            double bm = (b0 + b1) / 2;
            CurveCurve(a, b, sa, a0, a1, sb.Sub(0, .5), b0, bm, hits, depth + 1);
            CurveCurve(a, b, sa, a0, a1, sb.Sub(.5, 1), bm, b1, hits, depth + 1);
        }
    }

    /// <summary>P_a(s)=P_b(t) の Newton 反復．J=[Ta -Tb]，ΔP=P_a-P_b．</summary>
    private static (double, double) Refine(Seg a, Seg b, double s, double t)
    {
        // Each step solves J·(ds, dt) = -dp with J's columns ta and -tb. Iteration stops after 20
        // steps, on a near-singular J (parallel tangents) or once both steps fall below 1e-14; the
        // result is not clamped.
        for (int iter = 0; iter < 20; iter++)
        {
            var dp = a.At(s) - b.At(t);
            var ta = a.Tangent(s); var tb = b.Tangent(t);
            double det = Pt.Cross(ta, tb * -1);
            if (Math.Abs(det) < 1e-18) break;
            double ds = Pt.Cross(dp * -1, tb * -1) / det;
            double dt = Pt.Cross(ta, dp * -1) / det;
            s += ds; t += dt;
            if (Math.Abs(ds) < 1e-14 && Math.Abs(dt) < 1e-14) break;
        }
        return (s, t);
    }

    /// <summary>
    /// ベルンシュタイン係数 c で表される多項式の [0,1] 内の実根．
    /// 導関数の根で単調な区間に分け，符号が変わる区間を二分法で詰める．
    /// </summary>
    private static List<double> BezierRoots(double[] c)
    {
        // D(t) = Σ c[i]·Bernstein(i, n, t)
        double[] poly = c.Length switch
        {
            2 => new[] { c[0], c[1] - c[0] },
            3 => new[] { c[0], 2 * (c[1] - c[0]), c[0] - 2 * c[1] + c[2] },
            _ => new[] { c[0], 3 * (c[1] - c[0]), 3 * (c[0] - 2 * c[1] + c[2]), -c[0] + 3 * c[1] - 3 * c[2] + c[3] },
        };
        // poly holds power-basis coefficients from the constant term up, converted from the
        // Bernstein form, and Eval is Horner's rule. Any length other than 2 or 3 takes the cubic
        // form and reads c[0] to c[3].
        double Eval(double t) { double v = 0; for (int i = poly.Length - 1; i >= 0; i--) v = v * t + poly[i]; return v; }

        // Adding the zeros of the derivative to the interval ends makes the polynomial monotone
        // between consecutive candidates, so each interval holds at most one root.
        var candidates = new List<double> { 0, 1 };
        if (poly.Length == 3 && poly[2] != 0) candidates.Add(-poly[1] / (2 * poly[2]));
        if (poly.Length == 4)
        {
            double A = 3 * poly[3], B = 2 * poly[2], C = poly[1];
            if (Math.Abs(A) < 1e-300)                    { if (B != 0) candidates.Add(-C / B); }
            else { double D = B * B - 4 * A * C; if (D >= 0) { double r = Math.Sqrt(D); candidates.Add((-B + r) / (2 * A)); candidates.Add((-B - r) / (2 * A)); } }
        }
        candidates = candidates.Where(t => t >= 0 && t <= 1).Distinct().OrderBy(t => t).ToList();

        // 隣り合う候補の間で符号変化する所だけに二分法をかける
        var roots = new List<double>();
        for (int k = 0; k + 1 < candidates.Count; k++)
        {
            double lo = candidates[k], hi = candidates[k + 1];
            double vlo = Eval(lo), vhi = Eval(hi);
            // A root that lands exactly on a candidate is taken as it is. A root where the graph
            // only touches zero lies at a critical point, and it is reported only if Eval there is
            // exactly 0.
            if (vlo == 0) roots.Add(lo);
            else if (k + 2 == candidates.Count && vhi == 0) roots.Add(hi);   // 最後の候補は末端 t=1 の根
            else if (Math.Sign(vlo) != Math.Sign(vhi))
            {
                // Eighty halvings take the interval below double precision. Example: c = {-1, 1}
                // gives poly {-1, 2}, values -1 at 0 and 1 at 1, and bisection settles on 0.5.
                for (int i = 0; i < 80; i++)
                {
                    double m = (lo + hi) / 2;
                    if (Math.Sign(Eval(m)) == Math.Sign(vlo)) lo = m; else hi = m;
                }
                roots.Add((lo + hi) / 2);
            }
        }
        return roots;
    }

    // ───────────────────────────────────────────────── 鎖

    private static List<List<Piece>> Link(List<Piece> pieces)
    {
        // Starting from each unused piece, the walk steps to an unused piece that begins at the
        // current end vertex until it gets back to the start vertex.
        var loops = new List<List<Piece>>();
        var used = new HashSet<Piece>();
        foreach (var start in pieces)
        {
            if (used.Contains(start)) continue;
            var loop = new List<Piece> { start };
            used.Add(start);
            var cur = start;
            while (cur.B != start.A)
            {
                var dir = cur.Geo.Tangent(1);
                Piece? best = null; double bestAng = double.MinValue;
                foreach (var p in pieces)
                {
                    if (p.A != cur.B || used.Contains(p)) continue;
                    var d = p.Geo.Tangent(0);
                    // This is the signed angle from the current end tangent to the candidate's
                    // start tangent. The largest angle wins, which is the sharpest turn toward the
                    // +90-degree side, where Classify put the inside.
                    double ang = Math.Atan2(Pt.Cross(dir, d), Pt.Dot(dir, d));   // 左回り
                    if (ang > bestAng) { bestAng = ang; best = p; }
                }
                // At a dead end the partial chain is abandoned, and its pieces stay marked as
                // used.
                if (best == null) break;
                loop.Add(best); used.Add(best);
                cur = best;
            }
            if (cur.B == start.A) loops.Add(loop);
        }
        return loops;
    }

    /// <summary>
    /// 閉路を簡約する．
    /// 同じ元曲線から続けて切り出された小片は一つの区間として切り出し直し，
    /// 同じ向きに共線で続く線分は一本の線分にまとめる．
    /// </summary>
    private static List<Seg> Simplify(List<Piece> loop)
    {
        // The list is treated as cyclic, so the last entry can merge with the first.
        var segs = loop.Select(p => (p.Source, p.Src, p.T0, p.T1, p.Geo)).ToList();
        bool changed = true;
        while (changed && segs.Count > 1)
        {
            changed = false;
            for (int i = 0; i < segs.Count && segs.Count > 1; i++)
            {
                int j = (i + 1) % segs.Count;
                var (si, Ci, a0, a1, G) = segs[i];
                var (sj, Cj, b0, b1, H) = segs[j];
                (int s, Seg c, double t0, double t1, Seg g)? merged = null;
                // Merging by source needs the same segment, touching ranges and the same
                // direction. Example: [0.2,0.5] and [0.5,0.8] become Sub(0.2,0.8), and a reversed
                // pair [0.8,0.5],[0.5,0.2] becomes Sub(0.8,0.2), which comes back reversed.
                if (si >= 0 && si == sj && Math.Abs(a1 - b0) <= ParamEps && Math.Sign(a1 - a0) == Math.Sign(b1 - b0))
                {
                    // 元曲線の [a0,b1] を切り出し直し，端点は隣の小片と厳密に合わせる
                    var c = Ci.Sub(a0, b1);
                    c.P[0] = G.Start; c.P[^1] = H.End;
                    merged = (si, Ci, a0, b1, c);
                }
                else if (G.Degree == 1 && H.Degree == 1)
                {
                    var d = G.End - G.Start; var e = H.End - H.Start;
                    // Two lines merge when they are nearly parallel relative to their lengths and
                    // point the same way; the result gets source -1, so it is never merged by
                    // source again.
                    if (Math.Abs(Pt.Cross(d, e)) <= ParamEps * d.Length * e.Length && Pt.Dot(d, e) > 0)
                        merged = (-1, Ci, 0, 1, new Seg(new[] { G.Start, H.End }));
                }
                if (merged is { } m)
                {
                    segs[i] = m; segs.RemoveAt(j);
                    // Removing the wrap-around neighbour at index 0 shifts every entry down by
                    // one, and i follows the merged entry.
                    if (j < i) i--;
                    changed = true;
                }
            }
        }
        return segs.Select(s => s.Item5).ToList();
    }

    // ───────────────────────────────────────────────── 補助

    /// <summary>
    /// 次数 n のベジエ曲線．次数 1 は線分として扱う．
    /// </summary>
    internal sealed class Seg
    {
        public readonly Pt[] P;
        public Seg(Pt[] p) => P = p;
        public int Degree => P.Length - 1;
        public Pt Start => P[0];
        public Pt End => P[^1];

        public Pt At(double t)
        {
            // De Casteljau evaluation on a copy, so P is left as it is.
            var q = P.ToArray();
            for (int i = q.Length - 1; i > 0; i--)
                for (int j = 0; j < i; j++)
                    q[j] = q[j] + (q[j + 1] - q[j]) * t;
            return q[0];
        }

        public Pt Tangent(double t)
        {
            if (Degree == 1) return End - Start;           // 線分
            var d = new Pt[Degree];
            // The derivative of a degree-n curve has the n control points n·(P[i+1]-P[i]),
            // evaluated here with At.
            for (int i = 0; i < Degree; i++) d[i] = (P[i + 1] - P[i]) * Degree;
            return new Seg(d).At(t);
        }

        /// <summary>[t0,t1] の区間を図形として抜き出す．t0 &gt; t1 なら逆向きに返す．</summary>
        public Seg Sub(double t0, double t1)
        {
            if (t0 > t1) return Sub(t1, t0).Reversed();
            var right = SplitRight(P, t0);
            // After taking the part from t0 to 1, t1 is rescaled into that part's own [0,1].
            // Example: for Sub(0.25, 0.75), the left part is kept up to (0.75-0.25)/0.75 = 2/3.
            double t = t0 >= 1 ? 0 : (t1 - t0) / (1 - t0);
            return new Seg(SplitLeft(right, t));
        }

        public Seg Reversed() => new Seg(P.Reverse().ToArray());

        private static Pt[] SplitLeft(Pt[] p, double t)
        {
            var q = (Pt[])p.Clone();
            var left = new Pt[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                // Each de Casteljau level gives its first point to the left part's control points.
                left[i] = q[0];
                for (int j = 0; j < p.Length - 1 - i; j++)
                    q[j] = q[j] + (q[j + 1] - q[j]) * t;
            }
            return left;
        }
        /// <summary>
        /// The right part is the left part of the reversed curve at 1 - t, reversed back.
        /// </summary>
        private static Pt[] SplitRight(Pt[] p, double t) => SplitLeft(p.Reverse().ToArray(), 1 - t).Reverse().ToArray();

        /// <summary>
        /// Box of the control points as (minX, minY, maxX, maxY); it contains the curve but can be
        /// larger than it.
        /// </summary>
        public (double, double, double, double) Box()
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            foreach (var p in P) { x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); }
            return (x0, y0, x1, y1);
        }
    }

    /// <summary>切断の単位．元曲線 Src 上の区間 T0/T1 を添える．</summary>
    private sealed class Piece
    {
        public required int Source;
        public required Seg Src;
        /// <summary>
        /// Range on Src in travel order; T0 &gt; T1 once Classify has reversed the piece.
        /// </summary>
        public required double T0, T1;
        public required Seg Geo;
        /// <summary>
        /// Vertex indices of Geo's start and end, set by PointIndex after classification.
        /// </summary>
        public int A, B;
    }
}
