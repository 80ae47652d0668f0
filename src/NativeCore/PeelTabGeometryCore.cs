/*
 * Builds a peel tab on the largest closed subpath of a cut path. The outline is flattened, scaled
 * to millimetres and turned into an arc-length table. BestAttachmentCandidate then scans evenly
 * spaced perimeter positions, drops those whose tab would overlap the shape or crowd other parts
 * of the cut, and scores the rest. Resolve shifts the winner by the lateral offset, picks the
 * outward side, samples a U-shaped tab with SampleUTab and splices it into the outline in place of
 * the attachment window. Perimeter distances wrap modulo the perimeter length, every point lookup
 * goes through PointAtDistance, and results are divided back by width and height into unit
 * coordinates.
 */
using System.Numerics;

namespace BriroLia.NativeCore;

internal static class PeelTabGeometryCore
{
    /// <summary>
    /// Probe offsets across the chord, in multiples of radius, used by OutsideScoreForTabSide; the
    /// five values are symmetric around the chord midpoint.
    /// </summary>
    private static readonly double[] SideWidths = { -0.72, -0.36, 0.0, 0.36, 0.72 };
    /// <summary>
    /// Probe offsets along the candidate normal, in multiples of radius; each value also serves as
    /// that probe's weight, so deeper probes count more.
    /// </summary>
    private static readonly double[] SideDepths = { 0.35, 0.8, 1.25, 1.8, 2.35 };

    /// <summary>
    /// Returns null whenever a size, length or lookup check fails, so callers get either a complete
    /// tab or nothing.
    /// </summary>
    public static ResolvedPeelTabCore? Resolve(
        CutPathCore perfPath,
        double widthMm, double heightMm,
        double radiusMm,
        double lateralOffsetMm)
    {
        double radius = radiusMm;
        // Any dimension of 0.5 mm or less rejects the request before any geometry is built.
        if (radius <= 0.5 || widthMm <= 0.5 || heightMm <= 0.5) return null;

        // Because radius exceeds 0.5 here, radius + 0.4 is always larger than radius * 0.86, so
        // chordHalf is radius + 0.4; for example radius 2 gives 2.4 mm on each side of the
        // attachment point.
        double chordHalf = Math.Max(radius * 0.86, radius + 0.4);
        // Closed subpaths with at least three nodes are ranked by the area of the LocalBounds each
        // reports when wrapped alone in a path; MaxBy yields null when none qualify.
        var largestPerf = perfPath.Subpaths
            .Where(sp => sp.Closed && sp.Nodes.Count >= 3)
            .MaxBy(sp =>
            {
                var p = new CutPathCore { Subpaths = new List<SubpathCore> { sp } };
                return p.LocalBounds(widthMm, heightMm).Area;
            });
        if (largestPerf == null) return null;

        var largestPerfPath = new CutPathCore();
        largestPerfPath.Subpaths.Add(largestPerf);
        // Only the chosen subpath is flattened, and its points are then scaled by width and height
        // into millimetres.
        var local = largestPerfPath.FlattenedSubpaths(0.0015).FirstOrDefault();
        List<Pt>? poly = local?.Select(p => new Pt(p.X * widthMm, p.Y * heightMm)).ToList();
        // Four points are required before the closing duplicate is dropped, so at least three
        // distinct vertices remain afterwards.
        if (poly == null || poly.Count < 4) return null;
        // The closing point is removed because edges are formed with modulo indexing, which
        // already joins the last vertex to the first.
        if (Pt.Distance(poly[0], poly[^1]) < 0.01) poly.RemoveAt(poly.Count - 1);

        int n = poly.Count;
        var edgeLen = new List<double>(n);
        // Edge i runs from poly[i] to poly[(i + 1) % n], so there are exactly n edges, including
        // the closing edge.
        for (int i = 0; i < n; i++) edgeLen.Add(Pt.Distance(poly[i], poly[(i + 1) % n]));
        double totalLen = edgeLen.Sum();
        // The outline must be longer than three full chords; with chordHalf 2.4 the perimeter has
        // to exceed 14.4 mm.
        if (totalLen <= chordHalf * 6.0) return null;

        var bounds = Bounds(poly);
        var cumulative = new List<double>(n);
        double accum = 0;
        // cumulative[i] holds the perimeter distance at which edge i starts, so cumulative[0] is
        // 0; PointAtDistance searches this table.
        foreach (var len in edgeLen) { cumulative.Add(accum); accum += len; }

        var perimeter = new Perimeter(poly, edgeLen, cumulative, totalLen, bounds);
        AttachmentCandidate? candidate = BestAttachmentCandidate(perimeter, chordHalf, radius);
        if (candidate == null) return null;

        // The lateral offset slides the attachment along the perimeter and wraps around, so the
        // offset point's side and sharpness are recomputed below.
        double normalizedAttach = NormalizeDistance(candidate.Value.Distance + lateralOffsetMm, totalLen);

        double attachStart = normalizedAttach - chordHalf;
        double attachEnd = normalizedAttach + chordHalf;

        Pt attachLeft, attachRight;
        // The positional pattern fails when PointAt returns null, which rejects the whole tab.
        if (perimeter.PointAt(attachStart) is var (_, al)) attachLeft = al; else return null;
        if (perimeter.PointAt(attachEnd) is var (_, ar)) attachRight = ar; else return null;

        Pt chordVec = attachRight - attachLeft;
        double chordLength = chordVec.Length;
        // A chord of 0.5 mm or less means the window folds back on itself too tightly to anchor a
        // tab.
        if (chordLength <= 0.5) return null;

        Pt chordDir = chordVec / chordLength;
        Pt chordMid = (attachLeft + attachRight) * 0.5;

        Pt? outwardOpt = OutwardNormalForTab(chordMid, chordDir, radius, perimeter);
        if (outwardOpt == null) return null;
        Pt outward = outwardOpt.Value;

        double sharpness = CandidateSharpness(perimeter, normalizedAttach, chordHalf);
        // The push grows with the sharpness at the shifted point, on top of the push chosen for
        // the candidate.
        double outwardPush = candidate.Value.OutwardPush + radius * 0.45 * sharpness;
        double tabDepth = radius * (1.65 + 0.55 * sharpness);
        // The estimate sits on the normal through the chord midpoint, at the pushed base height.
        Pt tabTipEstimate = chordMid + outward * outwardPush;

        // Ten samples produce 49 points: two cubics of 10, two segments of 5 and an arc of 20,
        // with the last point dropped.
        var tabCurve = SampleUTab(chordMid, chordDir, outward, chordLength, tabDepth, radius, outwardPush, 10);
        // Walking forward from attachEnd to attachStart covers the rest of the outline outside the
        // attachment window.
        var interior = InteriorPointsBetween(perimeter, attachEnd, attachStart);
        var tab = new List<Pt> { attachLeft };
        tab.AddRange(tabCurve);
        tab.Add(attachRight);
        // The order is left anchor, tab curve, right anchor, then the remaining vertices, which
        // keeps the closed polygon in perimeter order with the window replaced by the tab.
        tab.AddRange(interior);

        // Coordinates are divided back by width and height so the result matches the unit space of
        // the input path.
        var tabPath = CutPathCore.FromPoints(
            tab.Select(p => new Pt(p.X / widthMm, p.Y / heightMm)).ToList(), closed: true);

        // The lifted path is the open stretch of original outline that the tab replaces.
        var lifted = SegmentBetween(perimeter, attachStart, attachEnd);
        var liftedPath = CutPathCore.FromPoints(
            lifted.Select(p => new Pt(p.X / widthMm, p.Y / heightMm)).ToList(), closed: false);

        // The tip height, push + 0.58 * depth, matches the crown probe height used by
        // TabHasSafeClearance.
        Pt tip = tabTipEstimate + outward * tabDepth * 0.58;

        // The final flag is true when the chord midpoint lies in the left half of the width.
        return new ResolvedPeelTabCore(
            tabPath, liftedPath,
            new Pt(tip.X / widthMm, tip.Y / heightMm),
            new Pt(chordLength * 0.62, tabDepth * 0.42),
            Math.Atan2(chordDir.Y, chordDir.X),
            Math.Atan2(outward.Y, outward.X),
            chordMid.X / widthMm < 0.5);
    }

    // MARK: - Attachment selection

    private sealed record Perimeter(
        List<Pt> Poly,
        List<double> EdgeLen,
        List<double> Cumulative,
        double TotalLen,
        RectD Bounds)
    {
        /// <summary>
        /// Delegates to PointAtDistance with this record's tables and returns the edge index
        /// together with the interpolated point.
        /// </summary>
        public (int Edge, Pt Point)? PointAt(double distance) =>
            PointAtDistance(distance, Poly, EdgeLen, Cumulative, TotalLen);
    }

    /// <summary>
    /// Distance is the sampled perimeter position, Score its ranking value and OutwardPush the base
    /// height computed for that sample.
    /// </summary>
    private readonly record struct AttachmentCandidate(
        double Distance,
        double Score,
        double OutwardPush);

    /// <summary>
    /// Returns the highest-scoring sample that passes every rejection filter, or null when none
    /// does.
    /// </summary>
    private static AttachmentCandidate? BestAttachmentCandidate(Perimeter perimeter, double chordHalf, double radius)
    {
        if (perimeter.Poly.Count < 3) return null;
        double total = perimeter.TotalLen;
        // The sample count is perimeter / max(1.1, 0.45 * chordHalf), clamped to 56..160; a 100 mm
        // perimeter with chordHalf 2.4 gives 100 / 1.1 ≈ 90 samples.
        int samples = Math.Max(56, Math.Min(160, (int)(total / Math.Max(1.1, chordHalf * 0.45))));
        AttachmentCandidate? best = null;
        double bestX = double.NegativeInfinity;
        for (int i = 0; i < samples; i++)
        {
            double d = total * i / samples;
            // Each sample needs its centre point and the two window ends at d ± chordHalf; a
            // failed lookup skips the sample.
            if (perimeter.PointAt(d) is not var (_, center)) continue;
            if (perimeter.PointAt(d - chordHalf) is not var (_, tangentWindowStart)) continue;
            if (perimeter.PointAt(d + chordHalf) is not var (_, tangentWindowEnd)) continue;

            Pt chord = tangentWindowEnd - tangentWindowStart;
            double chordLength = chord.Length;
            if (chordLength <= 0.5) continue;
            Pt chordDir = chord / chordLength;
            // This is the ratio of chord to arc length, 1 for a straight window and lower as the
            // window curls; 0.42 or less is rejected.
            double directnessRaw = chordLength / Math.Max(chordHalf * 2.0, 0.001);
            if (directnessRaw <= 0.42) continue;

            Pt chordMid = (tangentWindowStart + tangentWindowEnd) * 0.5;
            Pt? outwardOpt = OutwardNormalForTab(chordMid, chordDir, radius, perimeter);
            if (outwardOpt == null) continue;
            Pt outward = outwardOpt.Value;

            // A negative dot means the outline bends away from the chosen outward side, so the
            // window bulges toward the tab; straight runs give a zero turn and are skipped by the
            // next check.
            double localTurnDot = Pt.Dot(LocalTurnDirection(perimeter, d, Math.Max(radius * 0.45, chordHalf * 0.35)), outward);
            if (localTurnDot >= -0.03) continue;

            double sharpness = CandidateSharpness(perimeter, d, chordHalf);
            // Sharpness is 1 - directness, so this keeps windows whose chord is at least 44% of
            // their arc length.
            if (sharpness > 0.56) continue;

            // For example radius 2 and sharpness 0.2 give a push of 2 * (0.15 + 0.13) = 0.56 mm.
            double outwardPushCandidate = radius * (0.15 + 0.65 * sharpness);
            // The three hard filters run in order: probes of the tab body must all lie outside the
            // polygon, probes near the legs must not, and no other part of the outline may sit
            // inside the tab envelope.
            if (!TabHasSafeClearance(chordMid, chordDir, outward, chordLength, radius, sharpness, outwardPushCandidate, perimeter)) continue;
            if (TabLikelyCrossesCut(chordMid, chordDir, outward, chordLength, radius, sharpness, outwardPushCandidate, perimeter)) continue;
            if (TabEnvelopeCrowdsNearbyCut(perimeter, d, chordHalf, chordMid, chordDir, outward, chordLength, radius, sharpness, outwardPushCandidate)) continue;

            // Unlike the hard filters, this is a soft penalty between 0 and 1 for outline passing
            // through a slightly larger footprint.
            double nearbyCutInsideFootprintPenalty = NearbyPathInsideTabFootprintScore(perimeter, d, chordHalf, chordMid, chordDir, outward, chordLength, radius, sharpness, outwardPushCandidate);
            double strongLocalClosure = Math.Min(1.0, Math.Max(0.0, -localTurnDot));
            double broadExteriorSupport = BroadExteriorSupportScore(perimeter, d, chordHalf, outward, radius);
            // This penalty is subtracted in the score, so it penalises tight local curls that lack
            // wide exterior support.
            double localnessPenalty = Math.Max(0.0, strongLocalClosure - broadExteriorSupport) * 0.72;

            double sourceDistance = Pt.Distance(center, chordMid) / Math.Max(chordHalf, 0.001);
            // This penalty is smallest at sharpness 0.22; at 0.32 it is 0.1^1.2 * 0.42 ≈ 0.027.
            double sharpnessPenalty = Math.Pow(Math.Abs(sharpness - 0.22), 1.2) * 0.42;
            double looseSharpnessPenalty = Math.Max(0.0, sharpness - 0.44) * 1.35;
            double overDirectPenalty = Math.Max(0.0, directnessRaw - 0.94) * 0.28;
            double festoonPenalty = Math.Max(0.0, 0.5 - directnessRaw) * 0.8;
            // Only turns almost exactly opposite the outward direction, beyond 0.94, are penalised
            // here.
            double farSidePenalty = Math.Max(0.0, -localTurnDot - 0.94) * 0.85;

            // Broad exterior support dominates the score, and the footprint penalty is weighted
            // most heavily among the deductions.
            double score = broadExteriorSupport * 1.08
                         + strongLocalClosure * 0.05
                         + sourceDistance * 0.02
                         - sharpnessPenalty
                         - looseSharpnessPenalty
                         - overDirectPenalty
                         - festoonPenalty
                         - farSidePenalty
                         - localnessPenalty
                         - nearbyCutInsideFootprintPenalty * 1.35;

            // Tiebreak: if scores are nearly equal (within 0.0005), prefer the candidate
            // with the larger X center.
            bool tied = best.HasValue && Math.Abs(score - best.Value.Score) < 0.0005;
            // A sample replaces the best only if it scores higher or ties with a larger centre X;
            // on an exact score tie with a smaller or equal X it is skipped.
            if (best.HasValue && score <= best.Value.Score && !(tied && center.X > bestX)) continue;

            best = new AttachmentCandidate(d, score, outwardPushCandidate);
            bestX = center.X;

            // A candidate this strong ends the scan early, so later samples are never scored.
            if (score >= 1.12 && broadExteriorSupport >= 0.78 && nearbyCutInsideFootprintPenalty <= 0.08 && directnessRaw >= 0.72) break;
        }

        return best;
    }

    // MARK: - Tab generation (UTab style)

    private static Pt? OutwardNormalForTab(Pt chordMid, Pt chordDir, double radius, Perimeter perimeter)
    {
        // The two perpendiculars of the chord are tried as outward candidates.
        var left = new Pt(-chordDir.Y, chordDir.X);
        var right = new Pt(chordDir.Y, -chordDir.X);
        double sLeft = OutsideScoreForTabSide(chordMid, chordDir, left, radius, perimeter);
        double sRight = OutsideScoreForTabSide(chordMid, chordDir, right, radius, perimeter);
        // If neither side has a positive score, both sides are mostly inside the polygon and no
        // tab direction exists.
        if (sLeft <= 0 && sRight <= 0) return null;
        // When the scores are equal, the left perpendicular wins.
        return sLeft >= sRight ? left : right;
    }

    /// <summary>
    /// Scores one side with a 5 by 5 probe grid, where outside probes add their depth factor and
    /// inside probes subtract 1.8 times it; a fully outside grid scores 5 * 6.55 = 32.75.
    /// </summary>
    private static double OutsideScoreForTabSide(Pt chordMid, Pt chordDir, Pt normal, double radius, Perimeter perimeter)
    {
        double outside = 0, inside = 0;
        foreach (double wFactor in SideWidths)
            foreach (double dFactor in SideDepths)
            {
                Pt probe = chordMid + chordDir * (radius * wFactor) + normal * (radius * dFactor);
                if (PointInPolygon(probe, perimeter.Poly, perimeter.Bounds)) inside += dFactor;
                else outside += dFactor;
            }
        return outside - inside * 1.8;
    }

    /// <summary>
    /// Returns the unit difference of the incoming and outgoing unit tangents around distance,
    /// which points toward the side the outline turns to.
    /// </summary>
    private static Pt LocalTurnDirection(Perimeter perimeter, double distance, double probe)
    {
        // A failed lookup, a near-zero segment or an almost straight run each return Pt.Zero, and
        // callers then read the turn as neutral.
        if (perimeter.PointAt(distance - probe) is not var (_, a)) return Pt.Zero;
        if (perimeter.PointAt(distance) is not var (_, b)) return Pt.Zero;
        if (perimeter.PointAt(distance + probe) is not var (_, c)) return Pt.Zero;
        Pt previous = b - a;
        Pt next = c - b;
        double prevLen = previous.Length, nextLen = next.Length;
        if (prevLen <= 0.001 || nextLen <= 0.001) return Pt.Zero;
        Pt delta = next / nextLen - previous / prevLen;
        double deltaLen = delta.Length;
        if (deltaLen <= 0.001) return Pt.Zero;
        return delta / deltaLen;
    }

    /// <summary>
    /// Measures curl over the window d ± chordHalf as 1 - chord/arc, clamped to 0..1; a straight
    /// window gives 0 and a chord half the arc gives 0.5.
    /// </summary>
    private static double CandidateSharpness(Perimeter perimeter, double distance, double chordHalf)
    {
        if (perimeter.PointAt(distance - chordHalf) is not var (_, a)) return 0;
        if (perimeter.PointAt(distance + chordHalf) is not var (_, b)) return 0;
        double directness = Pt.Distance(a, b) / Math.Max(chordHalf * 2.0, 0.001);
        return Math.Min(1, Math.Max(0, 1 - directness));
    }

    /// <summary>
    /// Places seven probes in the tab's local frame (x along the chord, y outward): two just above
    /// the base, three at crown height and two near the top, and requires every probe to be outside
    /// the polygon.
    /// </summary>
    private static bool TabHasSafeClearance(Pt chordMid, Pt chordDir, Pt outward,
        double chordLength, double radius, double sharpness, double outwardPush, Perimeter perimeter)
    {
        // This depth formula matches the one Resolve uses for the final tab, so the probes follow
        // the shape that would be built.
        double depth = radius * (1.65 + 0.55 * sharpness);
        // The base probes sit at least 0.35 mm above the pushed base.
        double edgeClearance = Math.Max(0.35, radius * 0.12);
        double sideInset = Math.Max(chordLength * 0.31, radius * 0.55);
        double baseOutward = outwardPush + edgeClearance;
        double crownOutward = outwardPush + depth * 0.58;
        double shoulderOutward = outwardPush + depth * 0.9;

        Pt[] probes = {
            new(-sideInset, baseOutward), new(sideInset, baseOutward),
            new(-sideInset * 0.72, crownOutward), new(0, crownOutward), new(sideInset * 0.72, crownOutward),
            new(-sideInset * 0.46, shoulderOutward), new(sideInset * 0.46, shoulderOutward)
        };
        return probes.All(local =>
        {
            Pt p = chordMid + chordDir * local.X + outward * local.Y;
            return !PointInPolygon(p, perimeter.Poly, perimeter.Bounds);
        });
    }

    /// <summary>
    /// Checks six probes near the tab legs, at ±source across and at 22%, 48% and 72% of depth
    /// above the push, and returns true on the first probe that lands inside the polygon.
    /// </summary>
    private static bool TabLikelyCrossesCut(Pt chordMid, Pt chordDir, Pt outward,
        double chordLength, double radius, double sharpness, double outwardPush, Perimeter perimeter)
    {
        double depth = radius * (1.65 + 0.55 * sharpness);
        double half = chordLength / 2.0;
        // For example radius 2 and chord 4.6 give half 2.3, allowance min(max(0.68, 0.46), 0.83) =
        // 0.68 and source max(1.62, 1.20) = 1.62.
        double bridgeAllowance = Math.Min(Math.Max(radius * 0.34, chordLength * 0.10), half * 0.36);
        double source = Math.Max(half - bridgeAllowance, half * 0.52);

        foreach (double outwardY in new[] { outwardPush + depth * 0.22, outwardPush + depth * 0.48, outwardPush + depth * 0.72 })
            foreach (double sourceX in new[] { -source, source })
            {
                Pt probe = chordMid + chordDir * sourceX + outward * outwardY;
                if (PointInPolygon(probe, perimeter.Poly, perimeter.Bounds)) return true;
            }
        return false;
    }

    /// <summary>
    /// Samples the whole outline, skipping points inside the attachment window itself, and returns
    /// true at the first point inside the box spanning the tab's width plus a margin and its height
    /// plus a margin.
    /// </summary>
    private static bool TabEnvelopeCrowdsNearbyCut(Perimeter perimeter, double centerDistance, double chordHalf,
        Pt chordMid, Pt chordDir, Pt outward, double chordLength, double radius, double sharpness, double outwardPush)
    {
        double depth = radius * (1.65 + 0.55 * sharpness);
        double half = chordLength / 2.0;
        double bridgeAllowance = Math.Min(Math.Max(radius * 0.34, chordLength * 0.10), half * 0.34);
        double source = Math.Max(half - bridgeAllowance, half * 0.54);
        double allowedEndpointSpan = Math.Max(radius * 0.2, 0.45);
        double outwardMargin = Math.Max(radius * 0.16, 0.35);
        double start = centerDistance - chordHalf;
        double chordSpan = chordHalf * 2.0;
        double total = perimeter.TotalLen;
        // The sample count is perimeter / max(0.45 * radius, 0.75), clamped to 72..220.
        int sampleCount = Math.Max(72, Math.Min(220, (int)(total / Math.Max(radius * 0.45, 0.75))));

        for (int i = 0; i < sampleCount; i++)
        {
            double d = total * i / sampleCount;
            double spanDistance = ForwardDistance(start, d, total);
            // ForwardDistance from the window start places points of the window itself within 0..2
            // * chordHalf, so they are excluded, with a small tolerance.
            if (spanDistance >= -0.001 && spanDistance <= chordSpan + 0.001) continue;
            if (perimeter.PointAt(d) is not var (_, p)) continue;

            Pt delta = p - chordMid;
            double along = Pt.Dot(delta, chordDir);
            double outwardDistance = Pt.Dot(delta, outward);

            if (outwardDistance <= -outwardMargin || outwardDistance >= outwardPush + depth + outwardMargin) continue;
            if (Math.Abs(along) >= source + allowedEndpointSpan) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the same sampling idea as TabEnvelopeCrowdsNearbyCut over a slightly wider box, but
    /// returns the worst risk instead of a yes or no; no hit gives 0.
    /// </summary>
    private static double NearbyPathInsideTabFootprintScore(Perimeter perimeter, double centerDistance, double chordHalf,
        Pt chordMid, Pt chordDir, Pt outward, double chordLength, double radius, double sharpness, double outwardPush)
    {
        double depth = radius * (1.65 + 0.55 * sharpness);
        double half = chordLength / 2.0;
        double bridgeAllowance = Math.Min(Math.Max(radius * 0.34, chordLength * 0.10), half * 0.34);
        double source = Math.Max(half - bridgeAllowance, half * 0.54);
        double start = centerDistance - chordHalf;
        double chordSpan = chordHalf * 2.0;
        double total = perimeter.TotalLen;
        double step = Math.Max(radius * 0.3, 0.5);
        int sampleCount = Math.Max(36, Math.Min(80, (int)(total / step)));
        double worstRisk = 0;

        for (int i = 0; i < sampleCount; i++)
        {
            double d = total * i / sampleCount;
            double spanDistance = ForwardDistance(start, d, total);
            if (spanDistance >= -0.001 && spanDistance <= chordSpan + 0.001) continue;
            if (perimeter.PointAt(d) is not var (_, p)) continue;

            Pt delta = p - chordMid;
            double along = Pt.Dot(delta, chordDir);
            double outwardDistance = Pt.Dot(delta, outward);

            if (outwardDistance <= -radius * 0.35 || outwardDistance >= outwardPush + depth * 1.18) continue;
            if (Math.Abs(along) >= source + radius * 0.55) continue;

            double lateralRisk = 1 - Math.Min(1, Math.Abs(along) / Math.Max(source + radius * 0.55, 0.001));
            double heightRisk = 1 - Math.Min(1, Math.Abs(outwardDistance - outwardPush - depth * 0.55) / Math.Max(depth * 0.75, 0.001));
            // Any hit scores at least 0.35, rising to 1 for a point on the centre line at 55% of
            // the depth above the push.
            worstRisk = Math.Max(worstRisk, 0.35 + lateralRisk * 0.45 + heightRisk * 0.2);
        }
        return Math.Min(1, worstRisk);
    }

    /// <summary>
    /// Averages outward support at five positions spread across lateralSpan around the centre and
    /// blends that average with the single best support.
    /// </summary>
    private static double BroadExteriorSupportScore(Perimeter perimeter, double centerDistance, double chordHalf, Pt outward, double radius)
    {
        double lateralSpan = Math.Max(chordHalf * 0.92, radius * 0.95);
        double weightedSupport = 0, totalWeight = 0, bestSupport = 0;
        for (int i = 0; i < 5; i++)
        {
            // The normalized offsets are -1, -0.5, 0, 0.5 and 1, with weights 0.65, 0.825, 1,
            // 0.825 and 0.65.
            double normalized = (i / 4.0 - 0.5) * 2.0;
            double distance = centerDistance + normalized * lateralSpan;
            Pt localTurn = LocalTurnDirection(perimeter, distance, Math.Max(radius * 0.3, chordHalf * 0.2));
            // Support is positive only where the outline turns away from the outward side, and is
            // capped by the unit lengths at 1.
            double support = Math.Max(0, -Pt.Dot(localTurn, outward));
            double weight = 1.0 - Math.Abs(normalized) * 0.35;
            weightedSupport += support * weight;
            totalWeight += weight;
            bestSupport = Math.Max(bestSupport, support);
        }
        double average = totalWeight > 0 ? weightedSupport / totalWeight : 0;
        // If every position has support 1, the result is 0.82 + 0.18 = 1.
        return Math.Min(1, average * 0.82 + bestSupport * 0.18);
    }

    /// <summary>
    /// Builds the tab in a local frame with x along the chord and y outward, then maps it through
    /// midpoint, tangent and outward.
    /// </summary>
    private static List<Pt> SampleUTab(Pt midpoint, Pt tangent, Pt outward,
        double chordLength, double depth, double radius, double outwardPush, int samples)
    {
        int localSamples = Math.Max(5, samples);
        double half = chordLength / 2.0;
        double sourceInset = Math.Min(Math.Max(radius * 0.34, chordLength * 0.10), half * 0.34);
        double source = Math.Max(half - sourceInset, half * 0.54);
        // For example radius 2 and chord 4.6 give source 1.62 and bend max(0.84, min(1.26, 1.10))
        // = 1.10.
        double bend = Math.Max(radius * 0.42, Math.Min(source * 0.78, chordLength * 0.24));
        double bendY = outwardPush + Math.Max(radius * 0.22, bend * 0.45);
        // The crown centre is placed so the arc's top, crownY + bend, is at least outwardPush +
        // depth.
        double crownY = Math.Max(bendY + bend * 1.1, outwardPush + depth - bend);
        double shoulderY = Math.Max(outwardPush * 0.45, bendY - bend * 0.55);

        var local = new List<Pt>();

        // CubicBezier, Segment and Arc all start at i = 1, so each piece skips its start point and
        // no point is duplicated at the joins.
        void CubicBezier(Pt p0, Pt p1, Pt p2, Pt p3, int segs)
        {
            for (int i = 1; i <= segs; i++)
            {
                double t = (double)i / segs;
                double u = 1 - t;
                local.Add(new Pt(
                    u * u * u * p0.X + 3 * u * u * t * p1.X + 3 * u * t * t * p2.X + t * t * t * p3.X,
                    u * u * u * p0.Y + 3 * u * u * t * p1.Y + 3 * u * t * t * p2.Y + t * t * t * p3.Y));
            }
        }
        void Segment(Pt start, Pt end, int segs)
        {
            for (int i = 1; i <= segs; i++)
            {
                double t = (double)i / segs;
                local.Add(new Pt(start.X + (end.X - start.X) * t, start.Y + (end.Y - start.Y) * t));
            }
        }
        void Arc(Pt center, double r, double start, double end, int segs)
        {
            for (int i = 1; i <= segs; i++)
            {
                double t = (double)i / segs;
                double angle = start + (end - start) * t;
                local.Add(new Pt(center.X + Math.Cos(angle) * r, center.Y + Math.Sin(angle) * r));
            }
        }

        // sourceLeft and sourceRight are the chord ends, which map back onto attachLeft and
        // attachRight in Resolve.
        var sourceLeft = new Pt(-half, 0);
        var leftBase = new Pt(-source, bendY);
        var leftCrown = new Pt(-bend, crownY);
        var rightCrown = new Pt(bend, crownY);
        var rightBase = new Pt(source, bendY);
        var sourceRight = new Pt(half, 0);

        double shoulderRadius = Math.Max(radius * 0.18, outwardPush * 0.25);
        CubicBezier(sourceLeft, new Pt(-half + bend * 0.42, shoulderRadius), new Pt(-source, shoulderY), leftBase, localSamples);
        Segment(leftBase, leftCrown, Math.Max(1, localSamples / 2));
        // The half-circle of radius bend runs from angle π to 0, passing over the top at (0,
        // crownY + bend) and joining both crown segment ends.
        Arc(new Pt(0, crownY), bend, Math.PI, 0, localSamples * 2);
        Segment(rightCrown, rightBase, Math.Max(1, localSamples / 2));
        CubicBezier(rightBase, new Pt(source, shoulderY), new Pt(half - bend * 0.42, shoulderRadius), sourceRight, localSamples);
        // The last point is sourceRight, which Resolve adds itself as attachRight, so it is
        // removed here to avoid a duplicate.
        if (local.Count > 0) local.RemoveAt(local.Count - 1);

        return local.Select(p =>
            new Pt(midpoint.X + tangent.X * p.X + outward.X * p.Y,
                   midpoint.Y + tangent.Y * p.X + outward.Y * p.Y)).ToList();
    }

    // MARK: - Geometry helpers

    private static List<Pt> SegmentBetween(Perimeter perimeter, double start, double end)
    {
        // Returns the start point, the vertices strictly between, and the end point, or an empty
        // list if either end cannot be located.
        if (perimeter.PointAt(start) is not var (_, s)) return new List<Pt>();
        if (perimeter.PointAt(end) is not var (_, e)) return new List<Pt>();
        var result = new List<Pt> { s };
        result.AddRange(InteriorPointsBetween(perimeter, start, end));
        result.Add(e);
        return result;
    }

    /// <summary>
    /// Collects polygon vertices whose forward distance from start lies strictly inside the span,
    /// with 0.001 of slack at each end, walking at most n vertices.
    /// </summary>
    private static List<Pt> InteriorPointsBetween(Perimeter perimeter, double start, double end)
    {
        double total = perimeter.TotalLen;
        double span = ForwardDistance(start, end, total);
        if (span <= 0.001) return new List<Pt>();
        if (perimeter.PointAt(start) is not var (startEdge, _)) return new List<Pt>();

        int n = perimeter.Poly.Count;
        var pts = new List<Pt>();
        // Vertex ei starts edge ei, so the walk begins at the end of the edge that contains start.
        int ei = (startEdge + 1) % n;
        for (int step = 0; step < n; step++)
        {
            double d = ForwardDistance(start, perimeter.Cumulative[ei], total);
            if (d > 0.001 && d < span - 0.001) pts.Add(perimeter.Poly[ei]);
            // The loop stops once the walk has passed the end of the span, so a wrap-around span
            // still visits vertex 0 at the right point.
            if (d >= span) break;
            ei = (ei + 1) % n;
        }
        return pts;
    }

    /// <summary>
    /// Binary-searches the edge whose [start, start + length] range contains the wrapped distance,
    /// then interpolates along it.
    /// </summary>
    private static (int Edge, Pt Point)? PointAtDistance(double distance, List<Pt> poly,
        List<double> edgeLen, List<double> cumulative, double totalLen)
    {
        int n = poly.Count;
        if (n < 2 || totalLen <= 0) return null;
        double d = NormalizeDistance(distance, totalLen);
        int lo = 0, hi = n - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            double len = edgeLen[mid];
            double start = cumulative[mid];
            double end = start + len;
            if (d < start) { hi = mid - 1; continue; }
            if (d > end) { lo = mid + 1; continue; }
            // A near-zero edge cannot be interpolated, so a distance landing on one yields null.
            if (len <= 0.0001) return null;
            Pt a = poly[mid], b = poly[(mid + 1) % n];
            double t = (d - start) / len;
            return (mid, new Pt(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
        }
        // If no range contains d, for example through rounding in the summed lengths, it returns
        // the first vertex as if on the closing edge.
        return (n - 1, poly[0]);
    }

    /// <summary>
    /// Wraps any distance into [0, totalLen); -1 with a total of 10 becomes 9, and a non-positive
    /// total gives 0.
    /// </summary>
    private static double NormalizeDistance(double distance, double totalLen)
    {
        if (totalLen <= 0) return 0;
        double v = distance % totalLen;
        if (v < 0) v += totalLen;
        return v;
    }

    /// <summary>
    /// Returns the forward distance along the loop; with a total of 10, going from 8 to 2 gives 10
    /// - 8 + 2 = 4, and equal points give 0.
    /// </summary>
    private static double ForwardDistance(double from, double to, double totalLen)
    {
        double start = NormalizeDistance(from, totalLen);
        double end = NormalizeDistance(to, totalLen);
        return end >= start ? end - start : totalLen - start + end;
    }

    private static RectD Bounds(List<Pt> points)
    {
        double minX = points.Min(p => p.X), minY = points.Min(p => p.Y);
        double maxX = points.Max(p => p.X), maxY = points.Max(p => p.Y);
        return new RectD(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// The bounding box is checked first, and points on its max edges count as outside; after that
    /// an even-odd ray toward +X decides.
    /// </summary>
    private static bool PointInPolygon(Pt p, List<Pt> polygon, RectD bounds)
    {
        if (p.X < bounds.MinX || p.X >= bounds.MaxX || p.Y < bounds.MinY || p.Y >= bounds.MaxY) return false;
        bool inside = false;
        int count = polygon.Count;
        int previous = count - 1;
        for (int i = 0; i < count; i++)
        {
            Pt pi = polygon[i], pj = polygon[previous];
            // The crossing test only passes when the edge spans p.Y, which also guarantees pj.Y
            // differs from pi.Y before the division.
            if ((pi.Y > p.Y) != (pj.Y > p.Y))
            {
                double xIntersect = (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X;
                if (p.X < xIntersect) inside = !inside;
            }
            previous = i;
        }
        return inside;
    }
}
