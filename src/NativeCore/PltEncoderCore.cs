/*
 * Turns an SVG of cut paths plus JSON settings into a Base64 string of space-separated plotter
 * commands, or null when anything fails. ParseSvgPaths reads stroked path elements into millimeter
 * polylines. Each is tagged as a plain cut, a perforation or a die cut, and grouped by
 * data-cut-group. EncodeSvg orders the groups and, within each, emits plain cuts first, then
 * perforation runs with any spliced tab block, then die cuts. Plain cuts can be split at sharp
 * exterior corners and overrun at their ends; perforations are split into top-down runs and
 * dashed. Every run becomes U/D coordinates through PltCoord, with a KP command and a short
 * up-move sequence whenever knife pressure changes.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace BriroLia.NativeCore;

/// <summary>
/// Holds no state besides constants: all data moves through parameters and return values.
/// </summary>
internal static class PltEncoderCore
{
    /// <summary>
    /// A stroke equal to this, compared case-insensitively, marks a path as a perforation; die-cut
    /// strokes are flagged as perforated too.
    /// </summary>
    private const string PerfCutColor = "#ff8800";
    /// <summary>
    /// Plotter units per millimeter used by PltCoord: 1 mm becomes 40 units, so 2.5 mm becomes 100.
    /// </summary>
    private const double Scale = 40.0;
    /// <summary>
    /// Tolerance handed to FlattenedSubpaths when the SubpathCore overload turns curves into
    /// polylines.
    /// </summary>
    private const double FlattenTolerance = 0.08;
    /// <summary>
    /// Sideways X offset, in millimeters, of the middle up-move sent before a knife-pressure
    /// change.
    /// </summary>
    private const double PressureSwitchNudgeMm = 0.1;

    // Shortest final dash allowed on a perforation run that normalization split.
    private const double MinimumSplitTerminalDashMm = 2;

    // Default length of the overrun at sharp corners.
    private const double DefaultOvercutExtensionMm = 0.8;

    // Corners whose interior angle is at or below this count as sharp
    // and get extended by overcutExtensionMm.
    private const double OvercutSharpAngleThresholdDegrees = 150.0;
    /// <summary>
    /// Vertices closer than this to the previously kept vertex are skipped when measuring corner
    /// turns, so near-duplicate samples never give zero-length directions.
    /// </summary>
    private const double OvercutMinSegmentMm = 0.05;

    // Turning within this distance of a vertex counts as part of the same
    // corner, so curved corners are not overcut.
    private const double OvercutCurveWindowMm = 2.0;

    // Segments whose x changes less than this count as vertical.
    private const double VerticalSegmentToleranceMm = 0.001;


    /// <summary>
    /// Decodes the Base64 SVG as UTF-8, reads the settings and returns the Base64 of the encoded
    /// command bytes. knifePressure, perfKnifePressure, perfDashMM and perfGapMM are required. A
    /// missing one, a wrong JSON type, bad Base64, malformed XML or any other exception makes it
    /// return null instead of throwing.
    /// </summary>
    public static string? Encode(string svgBase64, string settingsJson)
    {
        try
        {
            var svg = Encoding.UTF8.GetString(Convert.FromBase64String(svgBase64));
            using var doc = JsonDocument.Parse(settingsJson);
            var root = doc.RootElement;
            var knifePressure = root.GetProperty("knifePressure").GetInt32();
            var perfKnifePressure = root.GetProperty("perfKnifePressure").GetInt32();
            var dashMm = root.GetProperty("perfDashMM").GetDouble();
            var gapMm = root.GetProperty("perfGapMM").GetDouble();
            // Missing = normalize; false = the original path.
            var normalizePerf = !root.TryGetProperty("normalizePerfCutDirection", out var normProp) || normProp.GetBoolean();
            // Missing/false = no overcut.
            var overcut = root.TryGetProperty("overcutExteriorCorners", out var overcutProp) && overcutProp.GetBoolean();
            var overcutExt = root.TryGetProperty("overcutExtensionMM", out var overcutExtProp) ? overcutExtProp.GetDouble() : DefaultOvercutExtensionMm;
            // An absent kiss-cut length is 0, which disables it, because ExtendKissCutEnds and the
            // closing-run step both need a positive length.
            var kissExt = root.TryGetProperty("kissCutExtensionMM", out var kissExtProp) ? kissExtProp.GetDouble() : 0;
            // 1.0 = off.
            var verticalGapMultiplier = root.TryGetProperty("verticalGapMultiplier", out var vgProp) ? vgProp.GetDouble() : 1.0;
            return Convert.ToBase64String(EncodeSvg(svg, knifePressure, perfKnifePressure, dashMm, gapMm,
                normalizePerf, overcut, overcutExt, kissExt, verticalGapMultiplier));
        }
        catch
        {
            // Every failure becomes null, so the caller cannot tell a bad setting from a bad SVG.
            return null;
        }
    }

    /// <summary>
    /// Parses paths, turns subpaths into items, orders the groups, builds cut runs per group, and
    /// then translates runs into commands with pressure changes. The list always starts with the
    /// same header token and ends with the same two trailer tokens.
    /// </summary>
    private static byte[] EncodeSvg(string svg, int knifePressure, int perfKnifePressure, double dashMm, double gapMm,
        bool normalizePerfCutDirection, bool overcutExteriorCorners, double overcutExtensionMm = DefaultOvercutExtensionMm, double kissCutExtensionMm = 0.0,
        double verticalGapMultiplier = 1.0)
    {
        var (paths, sheetWidth, sheetHeight) = ParseSvgPaths(svg);

        var commands = new List<string> { "IN VER0.1.0" };
        var cutRuns = new List<CutRun>();
        var subPathItems = new List<SubPathItem>();

        // Counts every kept subpath in document order across all paths; it becomes Order, the
        // tie-breaker that preserves authored order.
        var subPathOrder = 0;
        foreach (var path in paths)
        {
            // Subpaths with fewer than two points are skipped, but index still comes from the
            // unfiltered list, so it lines up with CornerPointsBySubpath.
            foreach (var (subpath, subIndex) in path.Subpaths.Select((sub, index) => (sub, index)).Where(pair => pair.sub.Count >= 2))
            {
                // Die cuts are stored with Perf true as well, so later filters test DieCut to tell
                // them apart from real perforations.
                subPathItems.Add(new SubPathItem(subpath, path.CornerPointsBySubpath[subIndex], path.Perf || path.DieCut, path.DieCut, path.GroupId, subPathOrder++));
            }
        }

        // Groups run from the one reaching furthest down the sheet (largest Y) upward. Ties go to
        // the group whose horizontal center is nearest the sheet center, then to the earliest
        // authored subpath.
        var groups = subPathItems
            .GroupBy(item => item.GroupId)
            .OrderByDescending(group => group.Max(item => item.BottomY))
            .ThenBy(group => Math.Abs((group.SelectMany(item => item.Points).Min(point => point.X) + group.SelectMany(item => item.Points).Max(point => point.X)) / 2 - sheetWidth / 2))
            .ThenBy(group => group.Min(item => item.Order));

        foreach (var group in groups)
        {
            var groupItems = group.ToList();
            var groupMinX = groupItems.SelectMany(item => item.Points).Min(point => point.X);
            var groupMaxX = groupItems.SelectMany(item => item.Points).Max(point => point.X);
            // Horizontal center used to sort this group's perforation runs outward from the
            // middle.
            var groupCenterX = (groupMinX + groupMaxX) / 2.0;
            var groupTabRuns = new List<CutRun>();
            // Stays infinite unless a tab block is built; the block's top then decides where it is
            // inserted among the perforation runs.
            var tabBlockTopY = double.PositiveInfinity;

            // Look for a cut chord that joins two points of a closed perforation
            // and splice the two into one tab block.
            SubPathItem? chordItem = null;
            SubPathItem? perfItem = null;
            (List<Pt> Perf, List<Pt> Chord, List<Pt> CutExtension)? chordCutPlan = null;
            // Only plain cuts can act as a chord, and the first chord that matches any non-die-cut
            // perforation wins, so at most one splice is made per group.
            foreach (var candidateChord in groupItems.Where(item => !item.Perf))
            {
                var candidatePlan = groupItems
                    .Where(item => item.Perf && !item.DieCut)
                    .Select(candidate => (candidate, plan: TabChordSplice(candidateChord.Points, candidate.Points)))
                    .FirstOrDefault(pair => pair.plan is not null);
                if (candidatePlan.plan is null)
                {
                    continue;
                }

                chordItem = candidateChord;
                perfItem = candidatePlan.candidate;
                chordCutPlan = candidatePlan.plan.Value;
                break;
            }
            if (chordCutPlan is { } chordPlan)
            {
                var (chordPerfPlan, chordChordPlan, chordExtensionPlan) = chordPlan;
                // Half a dash is the minimum run length, so normalization merges any shorter piece
                // into a neighbor.
                var chordPerfRuns = normalizePerfCutDirection ? SplitPerfPathTopDown(chordPerfPlan, dashMm / 2.0) : new List<List<Pt>> { chordPerfPlan };
                var chordExtensionRuns = normalizePerfCutDirection ? SplitPerfPathTopDown(chordExtensionPlan, dashMm / 2.0) : new List<List<Pt>> { chordExtensionPlan };
                // Terminal dashes are protected only where normalization split a run.
                var chordRunsProtected = normalizePerfCutDirection && chordPerfRuns.Count > 1;
                var chordCutProtected = normalizePerfCutDirection && chordExtensionRuns.Count > 1;
                // Perforation and extension runs share one counter so their RunOrder follows the
                // splice sequence; the block itself is emitted in list order.
                var lastOrder = 0;
                foreach (var chordPerfRun in chordPerfRuns)
                {
                    groupTabRuns.Add(new CutRun(chordPerfRun, true, perfItem!.Order, lastOrder++, chordRunsProtected));
                }
                // The chord is a plain cut, so emitting it between perforated runs switches to
                // knifePressure and back.
                groupTabRuns.Add(new CutRun(chordChordPlan, false, chordItem!.Order, 0, false));
                foreach (var chordExtensionRun in chordExtensionRuns)
                {
                    groupTabRuns.Add(new CutRun(chordExtensionRun, true, perfItem!.Order, lastOrder++, chordCutProtected));
                }
                // Topmost point of the whole block, used to place it among the group's other
                // perforation runs.
                tabBlockTopY = groupTabRuns.Min(run => run.TopY);
                // Both spliced items are removed so they are not cut again as ordinary items
                // below.
                groupItems.Remove(chordItem!);
                groupItems.Remove(perfItem!);
            }
            // Within a group, plain cuts come first, in authored order, before any perforation.
            foreach (var item in groupItems.Where(item => !item.Perf).OrderBy(item => item.Order))
            {
                // With overcut on, a closed ring may become several runs; open paths come back as
                // one run.
                var splitRuns = overcutExteriorCorners ? SplitAtOvercutCorners(item.Points, overcutExtensionMm, item.CornerPoints) : new List<List<Pt>> { item.Points };
                // Closed means at least three points with first and last within 1e-6 mm.
                var isClosed = item.Points.Count >= 3 && Pt.Distance(item.Points[0], item.Points[^1]) < 1e-6;

                // Overcut runs of a closed ring are kept as they are, since their ends already
                // overrun corners; the ring's kiss-cut overlap is added once below instead. Every
                // other run gets its end extended, and a closed ring without overcut gets the
                // overlap appended.
                cutRuns.AddRange(splitRuns.Select((run, runOrder) =>
                    new CutRun(
                        (isClosed && overcutExteriorCorners) ? run : ExtendKissCutEnds(run, kissCutExtensionMm, sheetWidth, sheetHeight),
                        false,
                        item.Order,
                        runOrder,
                        false)
                ));

                // Closed overcut loop: add one closing run that overruns the
                // start point by the kiss-cut extension.
                if (isClosed && overcutExteriorCorners && kissCutExtensionMm > 0)
                {
                    // The overlap starts at the ring's first vertex; a RunOrder after the split
                    // runs places it last for this item.
                    var closingRun = ClosedKissCutOverlap(item.Points, kissCutExtensionMm);
                    if (closingRun.Count >= 2)
                    {
                        cutRuns.Add(new CutRun(closingRun, false, item.Order, splitRuns.Count, false));
                    }
                }
            }

            var tabRuns = new List<CutRun>();
            // Die cuts are left out here and emitted after everything else in the group.
            foreach (var item in groupItems.Where(item => item.Perf && !item.DieCut).OrderBy(item => item.Order))
            {
                var perfSubpaths = normalizePerfCutDirection ? SplitPerfPathTopDown(item.Points, dashMm / 2.0) : new List<List<Pt>> { item.Points };
                // Terminal-dash protection is on only when normalization actually produced more
                // than one run.
                var runProtected = normalizePerfCutDirection && perfSubpaths.Count > 1;
                tabRuns.AddRange(
                    perfSubpaths.Select((run, runOrder) =>
                        new CutRun(run, true, item.Order, runOrder, runProtected))
                );
            }

            // Perforation runs go from the top of the sheet (smallest Y) down, then outward from
            // the group center, then by authored order and split order.
            var final = tabRuns.OrderBy(run => run.TopY).ThenBy(run => Math.Abs(run.CenterX - groupCenterX)).ThenBy(run => run.Order).ThenBy(run => run.RunOrder).ToList();
            if (groupTabRuns.Count > 0)
            {
                // The block goes before the first run whose top is at or below its own top, or at
                // the end if there is none. Example: runs with TopY 5, 12 and 30 and a block TopY
                // of 12 give 5, block, 12, 30.
                var insertAt = final.FindIndex(run => run.TopY >= tabBlockTopY);
                final.InsertRange(insertAt < 0 ? final.Count : insertAt, groupTabRuns);
            }
            cutRuns.AddRange(final);
            // Die cuts carry Perf so they use perfKnifePressure, but their DieCut flag makes them
            // cut as one contiguous stroke.
            cutRuns.AddRange(groupItems.Where(item => item.DieCut)
                .OrderBy(item => item.Order)
                .Select(item => new CutRun(item.Points, true, item.Order, 0, false, true)));
        }

        // Null until the first run, so the first pressure is set without the reset moves.
        int? currentKnifePressure = null;
        foreach (var run in cutRuns)
        {
            var nextKnifePressure = run.Perf ? perfKnifePressure : knifePressure;
            if (nextKnifePressure != currentKnifePressure)
            {
                // On each later change, up-moves at the next run's start are sent before the new
                // KP value.
                if (currentKnifePressure is not null)
                {
                    var start = run.Points.FirstOrDefault();
                    commands.AddRange(PressureSwitchResetCommands(start, sheetHeight));
                }
                commands.Add($"KP{nextKnifePressure}");
                currentKnifePressure = nextKnifePressure;
            }

            // Only real perforations are dashed; protected runs get a final dash of at least
            // MinimumSplitTerminalDashMm.
            if (run.Perf && !run.DieCut)
                commands.AddRange(EncodeDashed(run.Points, dashMm, gapMm, sheetHeight, run.ProtectTerminalDash ? MinimumSplitTerminalDashMm : 0,
                    verticalGapMultiplier));
            else
                commands.AddRange(EncodeContiguous(run.Points, sheetHeight));
        }

        // Trailer appended once after all runs, whatever the sheet size.
        commands.Add("U6476,0");
        commands.Add("@");

        // Tokens are joined with single spaces and no trailing separator.
        return Encoding.UTF8.GetBytes(string.Join(" ", commands));
    }

    // Splits a closed ring at its sharp, isolated corners (only authored corner
    // points when cornerPoints is given). Each run ends by overrunning its
    // closing corner by extensionMm along the incoming heading, and the next
    // run starts extensionMm behind the corner in line with the outgoing
    // segment. Open paths and rings without such corners come back as one run.
    internal static List<List<Pt>> SplitAtOvercutCorners(List<Pt> points, double extensionMm = DefaultOvercutExtensionMm, IReadOnlySet<Pt>? cornerPoints = null)
    {
        // Needs a closed ring of at least three vertices plus the repeated closing point; anything
        // else is returned unchanged as the single run.
        if (points.Count < 4 || Pt.Distance(points[0], points[^1]) >= 1e-6)
        {
            return new List<List<Pt>> { points };
        }

        // Drops the repeated closing point so indices can wrap with modulo n.
        var ring = points.Take(points.Count - 1).ToList();
        var n = ring.Count;
        // A ring with near-zero area has no winding direction, so it is not split.
        var area = SignedRingArea(ring);
        if (n < 3 || Math.Abs(area) <= 1e-9)
        {
            return new List<List<Pt>> { points };
        }

        // Drop vertices closer than OvercutMinSegmentMm to the last kept one.
        var kept = new List<int>();
        for (var i = 0; i < n; i++)
        {
            if (kept.Count == 0 || Pt.Distance(ring[kept[^1]], ring[i]) >= OvercutMinSegmentMm)
            {
                kept.Add(i);
            }
        }
        // Also drops trailing kept vertices within the minimum distance of the first, because the
        // ring wraps back to it.
        while (kept.Count > 1 && Pt.Distance(ring[kept[^1]], ring[kept[0]]) < OvercutMinSegmentMm)
        {
            kept.RemoveAt(kept.Count - 1);
        }

        var m = kept.Count;
        // Multiplying by the area's sign makes convex corners positive whichever way the ring
        // winds, so concave corners turn negative and are never split.
        var areaSign = area > 0 ? 1.0 : -1.0;
        var turns = new double[m];
        for (var i = 0; i < m; i++)
        {
            var prev = ring[kept[(i - 1 + m) % m]];
            var cur = ring[kept[i]];
            var nextPoint = ring[kept[(i + 1) % m]];
            var d1 = cur - prev;
            var d2 = nextPoint - cur;
            // Signed turning angle in radians at each kept vertex; each corner of a square gives
            // π/2.
            turns[i] = areaSign * Math.Atan2(Pt.Cross(d1, d2), Pt.Dot(d1, d2));
        }

        // Threshold in radians: 180 − 150 = 30°, about 0.524. A vertex turning at least this much
        // has an interior angle at or below 150°.
        var sharpThreshold = (180.0 - OvercutSharpAngleThresholdDegrees) * Math.PI / 180.0;
        // Flags are indexed by ring position, not kept position, so vertices dropped as too close
        // are walked over as ordinary points.
        var isSplit = Enumerable.Repeat(false, n).ToList();
        // Rings with fewer than three kept vertices are never split.
        if (m >= 3)
        {
            for (var i = 0; i < m; i++)
            {
                var corner = kept[i];
                // When cornerPoints is given, only vertices found in it by exact equality can
                // split.
                var cornerIsEligible = cornerPoints is null || cornerPoints.Contains(ring[corner]);
                if (cornerIsEligible && !(turns[i] < sharpThreshold) && IsIsolatedCorner(i))
                {
                    isSplit[corner] = true;
                }
            }
        }

        var firstSplit = isSplit.IndexOf(true);
        if (firstSplit < 0)
        {
            return new List<List<Pt>> { points };
        }

        // The walk starts at the first split vertex, so it always opens a run first and never
        // begins mid-run.
        var walk = Enumerable.Range(0, n).Select(WalkIndex).ToList();

        var runs = new List<List<Pt>>();
        var current = new List<Pt>();
        foreach (var idx in walk)
        {
            if (isSplit[idx])
            {
                if (current.Count > 0)
                {
                    CloseRun(idx);
                }

                StartRun(idx);
            }
            else
            {
                current.Add(ring[idx]);
            }
        }

        // Closing on the first split vertex finishes the last run and wraps the ring. Example:
        // (0,0),(10,0),(10,10),(0,10),(0,0) with 0.8 mm gives four runs, the first
        // (-0.8,0),(0,0),(10,0),(10.8,0).
        CloseRun(walk[0]);

        return runs;

        // A sharp vertex is a corner only if the positive turning within the
        // curve window on both sides stays under half of its own turn.
        bool IsIsolatedCorner(int k)
        {
            double inArc = 0;
            foreach (var direction in new[] { 1, -1 })
            {
                double neighborhood = 0;
                var neighborIndex = k;
                // Steps at most m−1 vertices each way and stops once the summed edge length passes
                // the window; the vertex reached by the crossing edge is not counted.
                for (var neighbors = 1; neighbors < Math.Max(m, 2); neighbors++)
                {
                    var nextLocal = (neighborIndex + direction + m) % m;
                    neighborhood += Pt.Distance(ring[kept[neighborIndex]], ring[kept[nextLocal]]);
                    if (neighborhood > OvercutCurveWindowMm)
                    {
                        break;
                    }

                    neighborIndex = nextLocal;
                    if (turns[neighborIndex] > 0)
                    {
                        // The curve window is deliberately in millimeters, not
                        // vertex count: densely sampled inputs must not turn one
                        // curved corner into several independent cuts.
                        inArc += turns[neighborIndex];
                    }
                }
            }

            // Example: a vertex turning 40° with two 25° neighbors inside the window collects 50°,
            // which is not under 20°, so it is treated as part of a curve.
            return inArc < turns[k] * 0.5;
        }

        int WalkIndex(int k) => (firstSplit + k) % n;

        // Returns the point extensionMm from anchor along direction; a zero-length direction
        // leaves the anchor unchanged.
        Pt ExtendFrom(Pt anchor, Pt direction)
        {
            var length = direction.Length;
            if (length <= 1e-9)
            {
                return anchor;
            }

            return anchor + direction / length * extensionMm;
        }

        // Ends the current run at the split vertex and overruns it along the heading from the last
        // point added.
        void CloseRun(int vIndex)
        {
            if (current.Count == 0)
            {
                return;
            }

            var trailing = current[^1];
            var vertex = ring[vIndex];
            current.Add(vertex);
            current.Add(ExtendFrom(vertex, vertex - trailing));
            runs.Add(current);
        }

        // Opens a run extensionMm before the vertex, on the backward extension of the outgoing
        // edge, so the cut enters the corner already on its new heading.
        void StartRun(int vIndex)
        {
            var vertex = ring[vIndex];
            var leading = ring[(vIndex + 1) % n];
            current = new List<Pt>(2) { ExtendFrom(vertex, vertex - leading), vertex };
        }
    }

    // Scales a normalized subpath to millimeters, flattens it and splits it at
    // its authored corners.
    internal static List<List<Pt>> SplitAtOvercutCorners(SubpathCore subpath, double widthMm, double heightMm, double extensionMm)
    {
        // Node points and both handles are scaled per axis on new node objects, so the caller's
        // subpath is left unchanged.
        var copy = new SubpathCore
        {
            Closed = subpath.Closed,
            Nodes = subpath.Nodes.Select(node => new CutNodeCore
            {
                Point = new Pt(node.Point.X * widthMm, node.Point.Y * heightMm),
                InHandle = node.InHandle is { } inHandle ? new Pt(inHandle.X * widthMm, inHandle.Y * heightMm) : null,
                OutHandle = node.OutHandle is { } outHandle ? new Pt(outHandle.X * widthMm, outHandle.Y * heightMm) : null,
            }).ToList(),
        };
        var flattened = new CutPathCore { Subpaths = new List<SubpathCore> { copy } }.FlattenedSubpaths(FlattenTolerance)[0];
        if (subpath.Closed && flattened.Count > 0 && Pt.Distance(flattened[0], flattened[^1]) > 1e-9)
        {
            // Close the flattened ring so it is split as a closed loop.
            flattened.Add(flattened[0]);
        }

        // Corner points come from the scaled copy, so they are in the same millimeter coordinates
        // as the flattened points checked against them.
        return SplitAtOvercutCorners(flattened, extensionMm, SvgPathCore.CornerPoints(copy));
    }

    // Extends the end of an open cut by up to extensionMm along its last
    // heading, stopping at the sheet border. A closed ring gets its overlap
    // run appended instead.
    internal static List<Pt> ExtendKissCutEnds(List<Pt> points, double extensionMm, double sheetWidth, double sheetHeight)
    {
        // A non-positive extension or a path of fewer than two points returns the same list.
        if (extensionMm <= 0 || points.Count < 2)
        {
            return points;
        }

        Pt Extended(Pt point, Pt direction)
        {
            var length = direction.Length;
            if (length <= 1e-9)
            {
                return point;
            }

            var ux = direction.X / length;
            var uy = direction.Y / length;
            var available = extensionMm;
            // Shortens the step so the end stops at the first sheet edge the ray meets. Example:
            // from (100,50) heading +X with 2 mm on a 101.6 mm sheet, available becomes 1.6 and
            // the end lands at (101.6,50).
            if (ux > 0) available = Math.Min(available, (sheetWidth - point.X) / ux);
            if (ux < 0) available = Math.Min(available, (0 - point.X) / ux);
            if (uy > 0) available = Math.Min(available, (sheetHeight - point.Y) / uy);
            if (uy < 0) available = Math.Min(available, (0 - point.Y) / uy);
            // A point already past an edge gives a negative distance, which is clamped to zero so
            // the end stays put.
            return point + new Pt(ux, uy) * Math.Max(0, available);
        }

        // Closed paths are not clamped to the sheet; the overlap is appended without its first
        // point, which repeats the ring's start.
        if (Pt.Distance(points[0], points[^1]) < 1e-6)
        {
            var overlap = ClosedKissCutOverlap(points, extensionMm);
            if (overlap.Count < 2)
            {
                return points;
            }

            var closed = new List<Pt>();
            closed.AddRange(points);
            closed.AddRange(overlap.Skip(1));
            return closed;
        }

        // Works on a copy so the caller's list is not modified.
        var extended = points.ToList();
        // Extend only the final point.
        extended[^1] = Extended(points[^1], points[^1] - points[^2]);
        return extended;
    }

    // Walks forward along a closed ring from its first vertex for extensionMm,
    // so the cut overruns its own start.
    private static List<Pt> ClosedKissCutOverlap(List<Pt> points, double extensionMm)
    {
        // Drops the last point as the closing repeat. Rings of fewer than three vertices, or a
        // non-positive length, give an empty run.
        var ring = points.Take(points.Count - 1).ToList();
        if (extensionMm <= 0 || ring.Count < 3)
        {
            return new List<Pt>();
        }

        var run = new List<Pt> { ring[0] };
        var remaining = extensionMm;
        // Covers one lap at most, even when extensionMm is longer than the perimeter. Example: a
        // 10 mm square from (0,0) with 0.8 gives (0,0),(0.8,0); with 15 it gives
        // (0,0),(10,0),(10,5).
        for (var i = 0; i < ring.Count && remaining > 1e-9; i++)
        {
            var from = ring[i];
            var to = ring[(i + 1) % ring.Count];
            var segment = Pt.Distance(from, to);
            if (segment <= 1e-9)
            {
                continue;
            }

            var take = Math.Min(remaining, segment);
            run.Add(from + (to - from) * (take / segment));
            remaining -= take;
        }

        return run;
    }

    private static double SignedRingArea(List<Pt> ring)
    {
        // Shoelace sum with wraparound; callers use only its sign and whether it is near zero.
        double area = 0;
        for (var i = 0; i < ring.Count; i++)
        {
            var a = ring[i];
            var b = ring[(i + 1) % ring.Count];
            area += a.X * b.Y - a.Y * b.X;
        }

        return area * 0.5;
    }

    // When both ends of a cut chord lie on a closed perforation and split it into
    // two clearly unequal walks, returns the longer walk as the perforation run,
    // the chord oriented to start at that walk's end, and the reversed shorter
    // walk as the perforated extension. Otherwise returns null.
    internal static (List<Pt> Perf, List<Pt> Chord, List<Pt> CutExtension)? TabChordSplice(List<Pt> chordPoints, List<Pt> closedPerfPoints)
    {
        // A usable ring needs at least three samples plus the closing repeat.
        if (chordPoints.Count < 2 || closedPerfPoints.Count < 4)
        {
            return null;
        }

        var start = chordPoints[0];
        var end = chordPoints[^1];

        // Closure is looser here than in the other helpers: first and last must be within 0.001
        // mm.
        if (Pt.Distance(closedPerfPoints[0], closedPerfPoints[^1]) >= 0.001)
        {
            return null;
        }

        var ring = closedPerfPoints.Take(closedPerfPoints.Count - 1).ToList();
        var n = ring.Count;

        // Use the nearest closed-perf sample rather than exact coordinate equality.
        int? NearestIndex(Pt target)
        {
            var best = -1;
            var bestDistance = double.PositiveInfinity;
            for (var i = 0; i < n; i++)
            {
                var distance = Pt.Distance(ring[i], target);
                if (distance < bestDistance) { bestDistance = distance; best = i; }
            }
            // Chord ends more than 0.05 mm from every ring sample are treated as not on the
            // perforation.
            return best >= 0 && bestDistance <= 0.05 ? best : null;
        }

        int? startIdx = NearestIndex(start);
        int? endIdx = NearestIndex(end);
        // Both ends must snap to different samples; a chord whose ends land on the same sample is
        // rejected.
        if (startIdx is not { } s || endIdx is not { } e || s == e)
        {
            return null;
        }

        // Inclusive walk forward from one sample index to another, wrapping past the end of the
        // ring.
        List<Pt> ForwardSlice(int from, int to)
        {
            var slice = new List<Pt>();
            for (var i = from; ; i = (i + 1) % n)
            {
                slice.Add(ring[i]);
                if (i == to)
                {
                    break;
                }
            }

            return slice;
        }

        // The two walks cover the ring once between them and share both endpoint samples.
        var forward = ForwardSlice(s, e);
        var backward = ForwardSlice(e, s);
        var forwardLength = PolylineLength(forward);
        var backwardLength = PolylineLength(backward);

        // Near-equal walks, where the shorter is at least 90% of the longer, are rejected.
        // Example: walks of 30 and 70 mm give a ratio of 0.43 and are accepted.
        if (forwardLength <= 0 || backwardLength <= 0 ||
            Math.Min(forwardLength, backwardLength) / Math.Max(forwardLength, backwardLength) >= 0.9)
        {
            return null;
        }

        var otherWalk = forwardLength < backwardLength ? forward : backward;
        var perf = forwardLength < backwardLength ? backward : forward;
        var perfEnd = perf[^1];

        // The chord starts where the perforation run ends.
        var chord = Pt.Distance(start, perfEnd) <= 0.05
            ? chordPoints
            : chordPoints.AsEnumerable().Reverse().ToList();

        // The result forms one continuous path. Example: with samples 0–9, s=2, e=5 and 2→5 the
        // shorter side, perf runs 5→…→9→0→2, the chord goes 2→5, and the extension goes 5→4→3→2.
        var chordExtension = otherWalk.AsEnumerable().Reverse().ToList();
        return (perf, chord, chordExtension);
    }

    // Sum of the consecutive-point gaps of an open polyline.
    private static double PolylineLength(List<Pt> points)
    {
        return points.Zip(points.Skip(1), (a, b) => Pt.Distance(a, b)).Sum();
    }

    /// <summary>
    /// Splits wherever vertical direction reverses, merges runs shorter than minimumRunMm into a
    /// neighbor, then orients each run toward increasing Y. Example: (0,0),(0,5),(5,5),(5,0) splits
    /// into (0,0),(0,5),(5,5) and (5,5),(5,0); the second climbs 5 mm, so it becomes (5,0),(5,5).
    /// </summary>
    internal static List<List<Pt>> SplitPerfPathTopDown(List<Pt> points, double minimumRunMm = 0)
    {
        if (points.Count < 2)
        {
            // Empty input gives no runs; a single point comes back as the same list.
            return points.Count == 0 ? new List<List<Pt>>() : new List<List<Pt>> { points };
        }

        static int YSign(Pt a, Pt b)
        {
            // Y changes within 1e-6 count as flat and never cause a split.
            const double eps = 1e-6;
            var dy = b.Y - a.Y;
            if (dy > eps) return 1;
            if (dy < -eps) return -1;
            return 0;
        }

        var runs = new List<(List<Pt>, int)>();
        var currentRun = new List<Pt> { points[0] };
        var currentDirection = 0;
        for (var i = 1; i < points.Count; i++)
        {
            var segmentDirection = YSign(points[i - 1], points[i]);
            // Splits only when both the segment and the run so far have a definite direction and
            // they differ; flat segments join the current run.
            if (segmentDirection != 0 && currentDirection != 0 && segmentDirection != currentDirection)
            {
                runs.Add((currentRun, currentDirection));
                // The new run starts at the shared vertex so consecutive runs meet without a gap.
                currentRun = new List<Pt> { points[i - 1] };
                currentDirection = 0;
            }

            currentRun.Add(points[i]);
            if (segmentDirection != 0)
            {
                currentDirection = segmentDirection;
            }
        }
        runs.Add((currentRun, currentDirection));
        var result = runs.Select(run => run.Item1).ToList();

        while (result.Count > 1)
        {
            // Merges one short run per pass until none is short or only one run is left.
            var index = result.FindIndex(run => PolylineLength(run) < minimumRunMm - 1e-9);
            if (index < 0)
            {
                break;
            }
            if (index == 0)
            {
                // A short first run is prepended to the second; any other short run is appended to
                // its predecessor, dropping the duplicated shared point.
                result[1] = result[0].Concat(result[1].Skip(1)).ToList();
                result.RemoveAt(0);
            }
            else
            {
                result[index - 1].AddRange(result[index].Skip(1));
                result.RemoveAt(index);
            }
        }

        foreach (var run in result)
        {
            // Compares total downward and upward Y travel; ties keep their direction, and reversal
            // changes the result lists in place.
            var downwardLength = run.Zip(run.Skip(1), (a, b) => Math.Max(0, b.Y - a.Y)).Sum();
            var upwardLength = run.Zip(run.Skip(1), (a, b) => Math.Max(0, a.Y - b.Y)).Sum();
            if (upwardLength > downwardLength)
            {
                run.Reverse();
            }
        }
        return result;
    }

    private static (List<SvgPath> Paths, double Width, double Height) ParseSvgPaths(string svg)
    {
        // Missing width or height attributes default to 101.6 mm and 177.8 mm.
        var xdoc = XDocument.Parse(svg);
        var root = xdoc.Root!;
        var widthAttr = root.Attribute("width")?.Value ?? "101.6mm";
        var heightAttr = root.Attribute("height")?.Value ?? "177.8mm";
        var sheetWidth = ParseLengthMm(widthAttr, 101.6);
        var sheetHeight = ParseLengthMm(heightAttr, 177.8);
        // Points are converted to millimeters only when the height attribute ends in pt; the
        // width's unit is not checked for this.
        var coordToMm = heightAttr.EndsWith("pt", StringComparison.OrdinalIgnoreCase) ? 25.4 / 72.0 : 1.0;
        // Paths are matched in the root element's namespace only.
        XName pathName = root.Name.Namespace + "path";
        var paths = root.Descendants(pathName)
            .Select((el, index) =>
            {
                var d = el.Attribute("d")?.Value;
                var stroke = el.Attribute("stroke")?.Value;
                var cutMode = el.Attribute("data-cut-mode")?.Value;
                // Paths without path data or without a stroke attribute are skipped.
                if (string.IsNullOrWhiteSpace(d) || stroke is null)
                {
                    return null;
                }

                // Subpaths of fewer than two points are dropped, and corner points are scaled with
                // their polylines so set lookups still match.
                var subpaths = SvgPathCore.FlattenPathData(d).Where(sub => sub.Points.Count >= 2).Select(sub => coordToMm == 1 ? sub
                    : new SvgPathCore.FlattenedSubpath(
                        sub.Points.Select(p => new Pt(p.X * coordToMm, p.Y * coordToMm)).ToList(),
                        sub.CornerPoints.Select(p => p * coordToMm).ToHashSet()
                    )
                ).ToList();
                var groupId = el.Attribute("data-cut-group")?.Value;
                if (string.IsNullOrWhiteSpace(groupId))
                {
                    // The fallback id uses the element's position among all path elements, skipped
                    // ones included, so each ungrouped path forms its own group.
                    groupId = $"path-{index}";
                }

                return subpaths.Count == 0 ? null : new SvgPath(
                    subpaths.Select(sub => sub.Points).ToList(),
                    subpaths.Select(sub => sub.CornerPoints).ToList(),
                    stroke.Equals(PerfCutColor, StringComparison.OrdinalIgnoreCase) || IsDieCutStroke(stroke, cutMode),
                    IsDieCutStroke(stroke, cutMode),
                    groupId
                );
            })
            .Where(p => p != null)
            .Cast<SvgPath>()
            .ToList();

        return (paths, sheetWidth, sheetHeight);
    }

    /// <summary>
    /// Die cut when data-cut-mode is die or the stroke is one of two fixed colors, all compared
    /// case-insensitively.
    /// </summary>
    private static bool IsDieCutStroke(string stroke, string? mode) => string.Equals(mode, "die", StringComparison.OrdinalIgnoreCase) || string.Equals(stroke, "#D00000", StringComparison.OrdinalIgnoreCase) || string.Equals(stroke, "#ff0000", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts mm, pt (times 25.4/72) or a bare number taken as millimeters, parsed with invariant
    /// culture; anything else gives the fallback. Example: 288pt gives 101.6, while 4in falls back.
    /// </summary>
    private static double ParseLengthMm(string value, double fallback)
    {
        value = value.Trim();
        if (value.EndsWith("mm", StringComparison.OrdinalIgnoreCase) && double.TryParse(value[..^2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mm)) return mm;
        if (value.EndsWith("pt", StringComparison.OrdinalIgnoreCase) && double.TryParse(value[..^2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var pt)) return pt * 25.4 / 72.0;
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var unit) ? unit : fallback;
    }

    /// <summary>
    /// Moves up to the first point, then cuts straight through every later point.
    /// </summary>
    private static List<string> EncodeContiguous(List<Pt> points, double sheetHeight)
    {
        if (points.Count == 0)
        {
            return new List<string>();
        }

        var commands = new List<string> { $"U{PltCoord(points[0], sheetHeight)}" };
        commands.AddRange(points.Skip(1).Select(pt => $"D{PltCoord(pt, sheetHeight)}"));
        return commands;
    }

    /// <summary>
    /// Carries the remaining dash or gap length across vertices, so the pattern does not restart at
    /// corners. Example: a 10 mm line with a 3 mm dash and a 2 mm gap gives U at 0, D at 3, U at 5,
    /// D at 8, U at 10.
    /// </summary>
    private static List<string> EncodeDashed(List<Pt> points, double dashMm, double gapMm, double sheetHeight, double minimumTerminalDashMm = 0,
        double verticalGapMultiplier = 1.0)
    {
        if (points.Count < 2)
        {
            return new List<string>();
        }

        var commands = new List<string>();
        var remaining = dashMm;
        var down = true;
        var current = points[0];
        // Path length still to travel, used to spot a pattern that would end on a too-short dash.
        var totalRemaining = points.Zip(points.Skip(1), (a, b) => Pt.Distance(a, b)).Sum();
        commands.Add($"U{PltCoord(current, sheetHeight)}");

        var index = 1;
        while (index < points.Count)
        {
            var target = points[index];
            var distance = Pt.Distance(current, target);
            // Zero-length steps are skipped without affecting the pattern.
            if (distance < 1e-6)
            {
                index++;
                continue;
            }

            // Vertical is judged on the segment where the current dash ends, and only matters when
            // the multiplier is above 1.
            var verticalSegment = verticalGapMultiplier > 1 && Math.Abs(target.X - current.X) < VerticalSegmentToleranceMm;
            if (remaining >= distance)
            {
                remaining -= distance;
                totalRemaining -= distance;
                commands.Add((down ? "D" : "U") + PltCoord(target, sheetHeight));
                current = target;
                index++;
            }
            else
            {
                var used = remaining;
                var t = used / distance;
                var intermediate = new Pt(current.X + t * (target.X - current.X), current.Y + t * (target.Y - current.Y));
                commands.Add((down ? "D" : "U") + PltCoord(intermediate, sheetHeight));
                current = intermediate;
                totalRemaining -= used;
                // Example with a 2 mm minimum on that 10 mm line: at 8 mm only 2 mm remain, within
                // gap plus minimum, so the dash runs on to 10 and the output becomes U at 0, D at
                // 3, U at 5, D at 10.
                if (down && minimumTerminalDashMm > 0 && totalRemaining <= gapMm + minimumTerminalDashMm + 1e-9)
                {
                    // Keep cutting to the end instead of leaving a gap followed
                    // by a final dash shorter than the minimum.
                    remaining = totalRemaining;
                }
                else
                {
                    down = !down;
                    // A vertical segment stretches only the gap; dashes always use dashMm.
                    remaining = down ? dashMm : (verticalSegment ? (gapMm * verticalGapMultiplier) : gapMm);
                }
            }
        }

        return commands;
    }

    private static IEnumerable<string> PressureSwitchResetCommands(Pt point, double sheetHeight)
    {
        // Three up-moves at the run's start: onto it, 0.1 mm to the right in X, and back, so the
        // sequence ends at the start point.
        var nudge = new Pt(point.X + PressureSwitchNudgeMm, point.Y);

        yield return "U" + PltCoord(point, sheetHeight);
        yield return "U" + PltCoord(nudge, sheetHeight);
        yield return "U" + PltCoord(point, sheetHeight);
    }

    private static string PltCoord(Pt point, double sheetHeight)
    {
        // The first value is the distance up from Y = sheetHeight and the second is X, both times
        // Scale and rounded. Example: (10,20) on a 177.8 mm sheet gives 6312,400.
        return $"{(int)Math.Round((sheetHeight - point.Y) * Scale)},{(int)Math.Round(point.X * Scale)}";
    }

    /// <summary>
    /// Subpaths and CornerPointsBySubpath are parallel lists indexed by subpath.
    /// </summary>
    private sealed record SvgPath(List<List<Pt>> Subpaths, List<HashSet<Pt>> CornerPointsBySubpath, bool Perf, bool DieCut, string GroupId);
    private sealed record SubPathItem(List<Pt> Points, HashSet<Pt> CornerPoints, bool Perf, bool DieCut, string GroupId, int Order)
    {
        /// <summary>
        /// Largest Y of the item, recomputed on each access.
        /// </summary>
        public double BottomY => Points.Max(point => point.Y);
    }
    /// <summary>
    /// One contiguous or dashed stroke; Order names its source subpath and RunOrder its place among
    /// the runs split from it.
    /// </summary>
    private sealed record CutRun(List<Pt> Points, bool Perf, int Order, int RunOrder, bool ProtectTerminalDash, bool DieCut = false)
    {
        /// <summary>
        /// TopY and CenterX are recomputed from Points on each access and throw on an empty run.
        /// </summary>
        public double TopY => Points.Min(point => point.Y);
        public double CenterX => (Points.Min(point => point.X) + Points.Max(point => point.X)) / 2.0;
    }
}
