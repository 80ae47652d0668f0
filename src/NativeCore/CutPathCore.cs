/*
 * Holds a cut outline as subpaths of cubic Bézier nodes whose coordinates are normalized, so that
 * a point times the item width and height gives millimetres. It loads from and saves to compact
 * JSON, flattens curves into polylines, computes bounds, smooths closed outlines, rounds corners
 * and offsets outlines. Rounding and offsetting scale the nodes into millimetres, do the geometry
 * there and divide back, so radii and margins stay physical on non-square items. Flattening
 * through FlattenSubpath and SubdivideCubic feeds the JSON export, the offset step and the
 * bounds-free outputs.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriroLia.NativeCore;

internal sealed class CutPathCore
{
    /// <summary>
    /// Extra inward distance in millimetres used to probe whether an inward offset that produced no
    /// polygon would give a usable one slightly deeper.
    /// </summary>
    private const double InwardOffsetStabilityLookaheadMm = 0.2;
    /// <summary>
    /// Vertices whose turn falls strictly between this and the upper threshold count as nearly
    /// straight and are not rounded.
    /// </summary>
    private const double CornerRadiusLowerAngleThresholdRadians = 2.9670597283903604; // 170 degrees.
    private const double CornerRadiusUpperAngleThresholdRadians = 3.3161255787892263; // 190 degrees.
    /// <summary>
    /// Nulls are left out on write, property names stay as declared or as set by attributes, and
    /// names match case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = null,
        PropertyNameCaseInsensitive = true
    };

    [JsonPropertyName("subpaths")]
    public List<SubpathCore> Subpaths { get; set; } = new();

    /// <summary>
    /// A closed unit square from (0,0) to (1,1), which covers the whole normalized frame.
    /// </summary>
    public static CutPathCore BoundingBox()
    {
        return FromPoints(new List<Pt>
        {
            new(0, 0),
            new(1, 0),
            new(1, 1),
            new(0, 1)
        }, true);
    }

    /// <summary>
    /// An empty list gives a path with no subpaths rather than one empty subpath; otherwise every
    /// point becomes a handle-less node of a single subpath.
    /// </summary>
    public static CutPathCore FromPoints(List<Pt> points, bool closed)
    {
        if (points.Count == 0)
        {
            return new CutPathCore();
        }

        return new CutPathCore
        {
            Subpaths = new List<SubpathCore>
            {
                new()
                {
                    Nodes = points.Select(p => new CutNodeCore { Point = p }).ToList(),
                    Closed = closed
                }
            }
        };
    }

    /// <summary>
    /// Any deserialization error, including malformed JSON, yields null instead of an exception.
    /// </summary>
    public static CutPathCore? FromJson(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<CutPathCore>(json, JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    public string ToJson()
    {
        return JsonSerializer.Serialize(this, JsonOptions);
    }

    /// <summary>
    /// Uses default serializer options, so the output is an array of subpaths, each an array of
    /// lowercase {x, y} objects.
    /// </summary>
    public string FlattenJson(double tolerance)
    {
        var result = FlattenedSubpaths(tolerance)
            .Select(sp => sp.Select(p => new { x = p.X, y = p.Y }).ToList())
            .ToList();
        return JsonSerializer.Serialize(result);
    }

    public IEnumerable<CutNodeCore> AllNodes => Subpaths.SelectMany(s => s.Nodes);

    /// <summary>
    /// Requires at least one subpath with two or more nodes, and every point each node's Points()
    /// yields must pass IsSaneNormalized.
    /// </summary>
    public bool IsDrawableFinite
    {
        get
        {
            if (!Subpaths.Any(sp => sp.Nodes.Count >= 2))
            {
                return false;
            }

            return AllNodes.All(n => n.Points().All(p => p.IsSaneNormalized));
        }
    }

    /// <summary>
    /// Returns bounds in a local frame centred on the item: normalized x maps to x*width - width/2.
    /// A path with no usable segments yields the full centred width by height rectangle.
    /// </summary>
    public RectD LocalBounds(double width, double height)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;

        void Include(Pt point)
        {
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }

        // Finds where one coordinate of a cubic has zero derivative: B'(t)/3 = a t² + b t + c with
        // the coefficients below, and includes each root strictly inside (0,1). For p0=0, p1=1,
        // p2=1, p3=0 the values are a=0, b=-2, c=1, so the linear branch gives t=0.5 and the curve
        // point at 0.75.
        void IncludeAxisExtrema(double p0, double p1, double p2, double p3, Func<double, Pt> pointAt)
        {
            var a = -p0 + 3 * p1 - 3 * p2 + p3;
            var b = 2 * (p0 - 2 * p1 + p2);
            var c = p1 - p0;

            // A near-zero quadratic term leaves a linear derivative with at most one root.
            if (Math.Abs(a) < 0.000000000001)
            {
                if (Math.Abs(b) >= 0.000000000001)
                {
                    var t = -c / b;
                    if (t > 0 && t < 1)
                    {
                        Include(pointAt(t));
                    }
                }
                return;
            }

            var disc = b * b - 4 * a * c;
            if (disc < 0)
            {
                return;
            }

            var sqrt = Math.Sqrt(disc);
            var t1 = (-b + sqrt) / (2 * a);
            var t2 = (-b - sqrt) / (2 * a);
            if (t1 > 0 && t1 < 1)
            {
                Include(pointAt(t1));
            }
            if (t2 > 0 && t2 < 1)
            {
                Include(pointAt(t2));
            }
        }

        foreach (var subpath in Subpaths.Where(sp => sp.Nodes.Count >= 2))
        {
            // Closed subpaths have an extra segment from the last node back to the first.
            var segmentCount = subpath.Closed ? subpath.Nodes.Count : subpath.Nodes.Count - 1;
            for (var index = 0; index < segmentCount; index++)
            {
                var from = subpath.Nodes[index];
                var to = subpath.Nodes[(index + 1) % subpath.Nodes.Count];
                var p0 = from.Point;
                // A missing handle falls back to its anchor, which makes a straight segment a
                // degenerate cubic with no interior extrema.
                var p1 = from.OutHandle ?? p0;
                var p2 = to.InHandle ?? to.Point;
                var p3 = to.Point;

                Include(p0);
                Include(p3);
                // pointAt evaluates the full 2D curve, so an x-extremum also contributes its y
                // value to the box.
                IncludeAxisExtrema(
                    p0.X, p1.X, p2.X, p3.X,
                    t =>
                    {
                        var mt = 1 - t;
                        return p0 * (mt * mt * mt) +
                               p1 * (3 * mt * mt * t) +
                               p2 * (3 * mt * t * t) +
                               p3 * (t * t * t);
                    });
                IncludeAxisExtrema(
                    p0.Y, p1.Y, p2.Y, p3.Y,
                    t =>
                    {
                        var mt = 1 - t;
                        return p0 * (mt * mt * mt) +
                               p1 * (3 * mt * mt * t) +
                               p2 * (3 * mt * t * t) +
                               p3 * (t * t * t);
                    });
            }
        }

        if (double.IsPositiveInfinity(minX))
        {
            return new RectD(-width / 2, -height / 2, width, height);
        }

        return new RectD(minX * width - width / 2, minY * height - height / 2, (maxX - minX) * width, (maxY - minY) * height);
    }

    /// <summary>
    /// Tolerance is in normalized units and is the largest allowed control-point distance from a
    /// chord.
    /// </summary>
    public List<List<Pt>> FlattenedSubpaths(double tolerance = 0.004)
    {
        return Subpaths.Select(sp => FlattenSubpath(sp, tolerance)).ToList();
    }

    /// <summary>
    /// Open subpaths are copied unchanged; closed ones are rebuilt from their anchor points alone,
    /// so any existing handles are discarded.
    /// </summary>
    public CutPathCore SmoothedClosedSubpaths()
    {
        return new CutPathCore
        {
            Subpaths = Subpaths.Select(sp =>
            {
                if (!sp.Closed)
                {
                    return sp.Clone();
                }

                var smoothed = SmoothedClosedPath(sp.Nodes.Select(n => n.Point).ToList());
                return new SubpathCore
                {
                    Nodes = smoothed.Subpaths.FirstOrDefault()?.Nodes ?? new List<CutNodeCore>(),
                    Closed = sp.Closed
                };
            }).ToList()
        };
    }

    /// <summary>
    /// Builds a smooth closed curve through the points while keeping sharp corners sharp.
    /// </summary>
    public static CutPathCore SmoothedClosedPath(List<Pt> points)
    {
        var anchors = new List<Pt>();
        // Consecutive points closer than 0.0001 collapse into one.
        foreach (var point in points)
        {
            if (anchors.Count == 0 || Pt.Distance(anchors[^1], point) > 0.0001)
            {
                anchors.Add(point);
            }
        }

        // Trailing points that repeat the first point are dropped, since the subpath closes back
        // to it anyway.
        while (anchors.Count >= 2 && Pt.Distance(anchors[0], anchors[^1]) <= 0.0001)
        {
            anchors.RemoveAt(anchors.Count - 1);
        }

        // With fewer than three anchors no curve is fitted; the result is a closed straight
        // polygon, or an empty path for no points.
        if (anchors.Count < 3)
        {
            return FromPoints(anchors, true);
        }

        var count = anchors.Count;
        // Corner flags are computed once from the original anchors so the handle rules below see a
        // consistent set.
        var corner = anchors.Select((p, i) => IsSharpCorner(anchors[(i - 1 + count) % count], p, anchors[(i + 1) % count])).ToList();
        var nodes = new List<CutNodeCore>();
        for (var i = 0; i < count; i++)
        {
            var p = anchors[i];
            Pt? inHandle = null;
            Pt? outHandle = null;
            // A smooth anchor gets handles along next-minus-prev scaled by 1/6, the usual
            // Catmull-Rom to Bézier conversion. Each handle is added only when the neighbour on
            // that side is also smooth, so a segment touching a sharp corner stays straight at
            // that end.
            if (!corner[i])
            {
                var prev = anchors[(i - 1 + count) % count];
                var next = anchors[(i + 1) % count];
                if (!corner[(i - 1 + count) % count])
                {
                    inHandle = ClampHandle(new Pt(p.X - (next.X - prev.X) / 6, p.Y - (next.Y - prev.Y) / 6), p, prev);
                }
                if (!corner[(i + 1) % count])
                {
                    outHandle = ClampHandle(new Pt(p.X + (next.X - prev.X) / 6, p.Y + (next.Y - prev.Y) / 6), p, next);
                }
            }
            nodes.Add(new CutNodeCore { Point = p, InHandle = inHandle, OutHandle = outHandle });
        }

        return new CutPathCore
        {
            Subpaths = new List<SubpathCore>
            {
                new() { Nodes = nodes, Closed = true }
            }
        };
    }

    /// <summary>
    /// A radius of about zero or a non-positive size returns a copy; otherwise each subpath is
    /// rounded independently.
    /// </summary>
    public CutPathCore RoundedCorners(double radiusMm, double widthMm, double heightMm)
    {
        if (radiusMm <= 0.000000001 || widthMm <= 0 || heightMm <= 0)
        {
            return Clone();
        }

        return new CutPathCore
        {
            Subpaths = Subpaths.Select(sp => RoundedSubpath(sp, radiusMm, widthMm, heightMm)).ToList()
        };
    }

    /// <summary>
    /// Offsets each subpath by marginMm, outward when positive and inward when negative, and
    /// returns null when the result cannot be trusted. Curves are flattened first, so every output
    /// node is a straight-segment vertex with no handles.
    /// </summary>
    public CutPathCore? OffsetBy(double marginMm, double widthMm, double heightMm)
    {
        if (Math.Abs(marginMm) <= 0.000000001 || widthMm <= 0 || heightMm <= 0)
        {
            return Clone();
        }

        var outputs = new List<SubpathCore>();
        var inspectedOffsetSubpaths = 0;
        var collapsedOffsetSubpaths = 0;
        foreach (var subpath in Subpaths)
        {
            if (subpath.Nodes.Count < 2)
            {
                continue;
            }

            // Flattening is finer here than the default so the offset follows curves closely.
            var points = FlattenSubpath(subpath, 0.0015);
            if (points.Count < 3)
            {
                // Subpaths too small to form a polygon are skipped and are not counted as
                // inspected.
                continue;
            }
            inspectedOffsetSubpaths++;

            var input = points.Select(p => new Pt(p.X * widthMm, p.Y * heightMm)).ToList();
            var originalArea = Math.Abs(SignedArea(input));
            // A candidate is usable when it has at least three finite points, its area moved in
            // the direction of the margin, and, once normalized, every coordinate stays within
            // ±100.
            bool IsUsablePolygon(List<Pt> candidate, out List<Pt> normalizedPoints)
            {
                normalizedPoints = new List<Pt>();
                if (candidate.Count < 3 || candidate.Any(p => !p.IsFinite))
                {
                    return false;
                }

                var area = Math.Abs(SignedArea(candidate));
                var preservesSubpath = marginMm < 0 ? area <= originalArea : area >= originalArea;
                if (!preservesSubpath)
                {
                    return false;
                }

                normalizedPoints = candidate.Select(p => new Pt(p.X / widthMm, p.Y / heightMm)).ToList();
                return normalizedPoints.All(p => Math.Abs(p.X) <= 100 && Math.Abs(p.Y) <= 100);
            }

            var offset = PolygonOffsetCore.Offset(input, marginMm);
            if (offset.Count < 3)
            {
                // An inward offset that gives no polygon is either a real collapse or an unstable
                // result. If going 0.2 mm deeper still yields a usable polygon, the whole offset
                // is rejected; otherwise the subpath counts as collapsed.
                if (marginMm < 0)
                {
                    var stabilityProbe = PolygonOffsetCore.Offset(input, marginMm - InwardOffsetStabilityLookaheadMm);
                    if (IsUsablePolygon(stabilityProbe, out _))
                    {
                        return null;
                    }
                    collapsedOffsetSubpaths++;
                }
                continue;
            }
            if (!IsUsablePolygon(offset, out var adjusted))
            {
                // A bad inward result fails the whole path, while a bad outward result just drops
                // that subpath.
                if (marginMm < 0)
                {
                    return null;
                }
                continue;
            }

            outputs.Add(new SubpathCore
            {
                Nodes = adjusted.Select(p => new CutNodeCore { Point = p }).ToList(),
                Closed = subpath.Closed
            });
        }

        // With nothing produced, an empty path is returned only when every inspected subpath
        // collapsed inward; any other case, including no inspected subpaths, is a failure.
        if (outputs.Count == 0)
        {
            // An inward offset can consume every subpath; that yields an empty path
            // instead of a failure.
            if (marginMm < 0 && inspectedOffsetSubpaths > 0 && collapsedOffsetSubpaths == inspectedOffsetSubpaths)
            {
                return new CutPathCore();
            }
            return null;
        }

        var result = new CutPathCore { Subpaths = outputs };
        return result.IsDrawableFinite ? result : null;
    }

    /// <summary>
    /// Shoelace formula over the closed polygon; the sign follows winding and the magnitude is the
    /// area. For (0,0),(1,0),(1,1),(0,1) it gives 1.
    /// </summary>
    private static double SignedArea(List<Pt> points)
    {
        var area = 0.0;
        for (var index = 0; index < points.Count; index++)
        {
            var a = points[index];
            var b = points[(index + 1) % points.Count];
            area += a.X * b.Y - a.Y * b.X;
        }
        return area * 0.5;
    }

    public CutPathCore Clone()
    {
        return new CutPathCore
        {
            Subpaths = Subpaths.Select(s => s.Clone()).ToList()
        };
    }

    /// <summary>
    /// Replaces each qualifying corner with two nodes joined by a circular-arc cubic. Open subpaths
    /// never round their first or last node, and fewer than three nodes are returned as a copy.
    /// </summary>
    private static SubpathCore RoundedSubpath(SubpathCore subpath, double radiusMm, double widthMm, double heightMm)
    {
        var nodes = subpath.Nodes;
        var count = nodes.Count;
        if (count < 3)
        {
            return subpath.Clone();
        }

        Pt AreaPoint(CutNodeCore node) => new Pt(node.Point.X * widthMm, node.Point.Y * heightMm);
        double NormalizeX(Pt p) => p.X / widthMm;
        double NormalizeY(Pt p) => p.Y / heightMm;
        // The sign of the polygon's area tells which turn direction is convex, so reflex corners
        // can be told apart below.
        var polygonOrientation = SignedArea(nodes.Select(AreaPoint).ToList());

        var output = new List<CutNodeCore>();
        for (var index = 0; index < count; index++)
        {
            (CutNodeCore A, CutNodeCore B)? generated = null;
            if (subpath.Closed || (index > 0 && index < count - 1))
            {
                generated = RoundedCornerNodes(index);
            }

            if (generated is { } newNodes)
            {
                output.Add(newNodes.A);
                output.Add(newNodes.B);
            }
            else
            {
                output.Add(nodes[index].Clone());
            }
        }

        return new SubpathCore { Nodes = output, Closed = subpath.Closed };

        (CutNodeCore A, CutNodeCore B)? RoundedCornerNodes(int index)
        {
            var node = nodes[index];
            if (!node.IsCorner)
            {
                return null;
            }

            var point = AreaPoint(node);
            var previous = AreaPoint(nodes[(index - 1 + count) % count]);
            var next = AreaPoint(nodes[(index + 1) % count]);
            var inVec = previous - point;
            var outVec = next - point;
            var inLength = inVec.Length;
            var outLength = outVec.Length;
            if (inLength <= 0.000001 || outLength <= 0.000001)
            {
                return null;
            }

            var inUnit = inVec / inLength;
            var outUnit = outVec / outLength;
            // geometricTurn is the angle between the edges at the vertex, from 0 to π; a right
            // angle gives π/2.
            var geometricTurn = Math.Acos(Math.Clamp(Pt.Dot(inUnit, outUnit), -1.0, 1.0));
            var incoming = point - previous;
            var outgoing = next - point;
            var cross = Pt.Cross(incoming, outgoing);
            // On a closed outline with real area, a vertex turning against the winding is reflex,
            // so its angle is measured as 2π minus the edge angle. This lets the 170–190 degree
            // window catch near-straight vertices from either side.
            var turn = subpath.Closed && Math.Abs(polygonOrientation) > 0.000000001
                ? (cross * polygonOrientation > 0 ? geometricTurn : Math.PI * 2 - geometricTurn)
                : geometricTurn;

            if (geometricTurn <= 0.0001 || !IsCornerRadiusAngle(turn))
            {
                return null;
            }

            // The tangent points lie r / tan(θ/2) from the vertex: a 90° corner with r = 2 mm
            // gives an inset of 2 mm. The inset is capped at 49% of the shorter edge so arcs of
            // neighbouring corners cannot overlap, and the radius is recomputed from the capped
            // inset.
            var requestedInset = radiusMm / Math.Tan(geometricTurn / 2);
            var maxInset = Math.Min(inLength, outLength) * 0.49;
            if (maxInset <= 0.000001)
            {
                return null;
            }

            var inset = Math.Min(requestedInset, maxInset);
            var actualRadius = inset * Math.Tan(geometricTurn / 2);
            // The arc sweeps π - θ, and 4/3·tan(sweep/4)·r is the standard cubic arc handle
            // length. For the 90° example that is about 1.105 mm.
            var bezierTurn = Math.PI - geometricTurn;
            var handle = 4 * Math.Tan(bezierTurn / 4) * actualRadius / 3;
            var a = point + inUnit * inset;
            var b = point + outUnit * inset;
            // inUnit points from the vertex toward the previous node, so subtracting it moves the
            // handle from the tangent point back toward the corner.
            var aHandle = a - inUnit * handle;
            var bHandle = b - outUnit * handle;

            return (new CutNodeCore { Point = NormalizePoint(a), OutHandle = NormalizePoint(aHandle) },
                    new CutNodeCore { Point = NormalizePoint(b), InHandle = NormalizePoint(bHandle) });
        }

        Pt NormalizePoint(Pt p) => new(NormalizeX(p), NormalizeY(p));
    }

    /// <summary>
    /// Accepts sharp turns up to 170° and reflex turns from 190°, leaving nearly straight vertices
    /// unrounded.
    /// </summary>
    private static bool IsCornerRadiusAngle(double angle)
    {
        return angle <= CornerRadiusLowerAngleThresholdRadians ||
               angle >= CornerRadiusUpperAngleThresholdRadians;
    }

    /// <summary>
    /// The output starts with the first node and adds each segment's end point after any interior
    /// points. Subpaths with fewer than two nodes return their raw points.
    /// </summary>
    private static List<Pt> FlattenSubpath(SubpathCore sp, double tolerance)
    {
        if (sp.Nodes.Count < 2)
        {
            return sp.Nodes.Select(n => n.Point).ToList();
        }

        var output = new List<Pt> { sp.Nodes[0].Point };
        var segmentCount = sp.Closed ? sp.Nodes.Count : sp.Nodes.Count - 1;
        for (var index = 0; index < segmentCount; index++)
        {
            var from = sp.Nodes[index];
            var to = sp.Nodes[(index + 1) % sp.Nodes.Count];
            var p0 = from.Point;
            var p1 = from.OutHandle ?? from.Point;
            var p2 = to.InHandle ?? to.Point;
            var p3 = to.Point;
            // A segment with no handles on either end is a straight line and needs only its
            // endpoint.
            if (from.OutHandle is null && to.InHandle is null)
            {
                output.Add(to.Point);
                continue;
            }
            SubdivideCubic(p0, p1, p2, p3, tolerance, output);
            output.Add(to.Point);
        }

        // The closing segment ends at the first node, so the repeated point is removed.
        if (sp.Closed && output.Count >= 2 && Pt.Distance(output[0], output[^1]) < 0.000000000001)
        {
            output.RemoveAt(output.Count - 1);
        }

        return output;
    }

    /// <summary>
    /// Recursively splits a cubic at t = 0.5 with de Casteljau midpoints until both control points
    /// lie within tolerance of the chord. Only interior points are written, in curve order; the
    /// caller adds the endpoint.
    /// </summary>
    private static void SubdivideCubic(Pt p0, Pt p1, Pt p2, Pt p3, double tolerance, List<Pt> output)
    {
        var baseVec = p3 - p0;
        var lengthSquared = baseVec.X * baseVec.X + baseVec.Y * baseVec.Y;
        double d1;
        double d2;
        // When both ends coincide there is no chord, so control-point distance from the start is
        // used instead.
        if (lengthSquared < 0.000000000001)
        {
            d1 = Pt.Distance(p1, p0);
            d2 = Pt.Distance(p2, p0);
        }
        else
        {
            var inverseLength = 1 / Math.Sqrt(lengthSquared);
            d1 = Math.Abs((p1.X - p0.X) * baseVec.Y - (p1.Y - p0.Y) * baseVec.X) * inverseLength;
            d2 = Math.Abs((p2.X - p0.X) * baseVec.Y - (p2.Y - p0.Y) * baseVec.X) * inverseLength;
        }
        if (Math.Max(d1, d2) <= tolerance)
        {
            return;
        }

        var p01 = Pt.Mid(p0, p1);
        var p12 = Pt.Mid(p1, p2);
        var p23 = Pt.Mid(p2, p3);
        var p012 = Pt.Mid(p01, p12);
        var p123 = Pt.Mid(p12, p23);
        var mid = Pt.Mid(p012, p123);
        SubdivideCubic(p0, p01, p012, mid, tolerance, output);
        output.Add(mid);
        SubdivideCubic(mid, p123, p23, p3, tolerance, output);
    }

    /// <summary>
    /// Angle between the edges to both neighbours under 115° is sharp: a square's 90° corner is
    /// sharp, a point on a straight run (180°) is not. A zero-length edge also counts as sharp.
    /// </summary>
    private static bool IsSharpCorner(Pt previous, Pt point, Pt next)
    {
        var inVec = previous - point;
        var outVec = next - point;
        var inLength = inVec.Length;
        var outLength = outVec.Length;
        if (inLength <= 0.000001 || outLength <= 0.000001)
        {
            return true;
        }

        var radians = Math.Acos(Math.Clamp(Pt.Dot(inVec, outVec) / (inLength * outLength), -1.0, 1.0));
        return radians * 180 / Math.PI < 115;
    }

    /// <summary>
    /// Shortens a handle to at most 40% of the distance from its anchor to the neighbour.
    /// Zero-length handles, and neighbours on top of the anchor, leave the handle as given.
    /// </summary>
    private static Pt ClampHandle(Pt handle, Pt anchor, Pt neighbor)
    {
        var vector = handle - anchor;
        var length = vector.Length;
        if (length <= 0.000000001)
        {
            return handle;
        }

        var maxLength = Pt.Distance(neighbor, anchor) * 0.4;
        return length > maxLength && maxLength > 0 ? anchor + vector * (maxLength / length) : handle;
    }
}

/// <summary>
/// One run of nodes in a path, serialized with the short keys n and c.
/// </summary>
internal sealed class SubpathCore
{
    [JsonPropertyName("n")]
    public List<CutNodeCore> Nodes { get; set; } = new();

    /// <summary>
    /// Defaults to true, so JSON that omits c loads as a closed subpath.
    /// </summary>
    [JsonPropertyName("c")]
    public bool Closed { get; set; } = true;

    /// <summary>
    /// Clones each node into a new list, so edits to the copy's node list do not affect the
    /// original.
    /// </summary>
    public SubpathCore Clone()
    {
        return new SubpathCore
        {
            Closed = Closed,
            Nodes = Nodes.Select(n => n.Clone()).ToList()
        };
    }
}
