/*
 * Builds vector outlines for a set of design shapes inside a unit square, fits them into a padded
 * pixel canvas, and writes them out as SVG path data and as a one-path SVG document with an
 * optional gradient. ShapePath picks a generator by kind. Most generators emit straight polygons
 * through FromPoints or chains of cubic Bézier arcs through the nested ArcPathBuilder, while text
 * goes through TextGeometryCore. MakeAsset runs shape generation, TransformToRect into the padded
 * frame, optional corner rounding and SvgDocument in that order, and SvgDocument in turn calls
 * SvgPathData. Coordinates stay in 0..1 until SvgPathData multiplies them by the pixel width and
 * height.
 */
using System.Globalization;

namespace BriroLia.NativeCore;

internal static class DesignShapesCore
{
    /// <summary>
    /// Returns null for text whose outline cannot be built and for any kind without an arm. The
    /// pie's end angle is start plus sweep, so a negative sweep runs the arc backward.
    /// </summary>
    public static CutPathCore? ShapePath(DesignShapeConfig config) => config.Kind switch
    {
        DesignShapeKind.Text => TextGeometryCore.BuildOutline(config.Text, config.FontFamily, config.TextArcDegrees, 700)?.Path,
        DesignShapeKind.Rectangle => CutPathCore.BoundingBox(),
        DesignShapeKind.Ellipse => UnitEllipsePath(),
        DesignShapeKind.Triangle => Polygon(new List<Pt> { new(0.5, 0.04), new(0.96, 0.92), new(0.04, 0.92) }),
        DesignShapeKind.Diamond => Polygon(new List<Pt> { new(0.5, 0.04), new(0.96, 0.5), new(0.5, 0.96), new(0.04, 0.5) }),
        DesignShapeKind.Trapezoid => TrapezoidPath(config.TrapezoidTopScale),
        DesignShapeKind.Polygon => RegularPolygonPath(config.PolygonSides),
        DesignShapeKind.Star => StarPath(config.StarPoints, config.InnerScale),
        DesignShapeKind.DoubleStar => DoubleStarPath(config.StarPoints, config.InnerScale, config.SecondaryStarScale),
        DesignShapeKind.SquareStar => SquareStarPath(config.StarPoints, config.InnerScale, config.SquareStarCapScale),
        DesignShapeKind.Arrow => ArrowPath(config.ArrowHeadScale, config.ArrowDoubleEnded),
        DesignShapeKind.Donut => DonutPath(config.InnerScale),
        DesignShapeKind.Pie => PiePath(config.PieStartDegrees, config.PieStartDegrees + config.PieSweepDegrees),
        DesignShapeKind.Crescent => CrescentPath(config.CrescentOffset, config.InnerScale),
        DesignShapeKind.Cog => CogPath(config.CogTeeth, config.CogToothSize, config.CogNotchSize),
        DesignShapeKind.Cloud => CloudPath(config.CloudBulbs, config.CloudRound, config.CloudLean),
        DesignShapeKind.Callout => CalloutPath(config.CalloutTailScale),
        DesignShapeKind.Tear => TearPath(),
        DesignShapeKind.Heart => HeartPath(),
        _ => null
    };

    /// <summary>
    /// Returns the unrounded normalized path, the SVG markup built from the possibly rounded path,
    /// and the clamped corner radius, or null when no shape path exists.
    /// </summary>
    public static (CutPathCore Normalized, string Svg, double CornerRadius)? MakeAsset(DesignShapeConfig config, double pixelSize = 720)
    {
        double naturalAspect = 0;
        CutPathCore? shapePath;
        if (config.Kind == DesignShapeKind.Text)
        {
            var outline = TextGeometryCore.BuildOutline(config.Text, config.FontFamily, config.TextArcDegrees, 700);
            if (outline == null) return null;
            shapePath = outline.Value.Path;
            // Text keeps the aspect of its own outline and ignores the frame's millimetre
            // proportions.
            naturalAspect = outline.Value.Aspect;
        }
        else shapePath = ShapePath(config);
        if (shapePath == null) return null;
        // Both frame sides are floored at 1 mm, so the aspect ratio is never a division by zero or
        // a negative value.
        var frameW = Math.Max(1, config.WidthMm);
        var frameH = Math.Max(1, config.HeightMm);
        var frameAspect = naturalAspect > 0 ? naturalAspect : frameW / frameH;
        var maxAspect = Math.Max(frameAspect, 1);
        // The longer side becomes pixelSize. A 40×20 mm frame gives aspect 2, so pxW is 720 and
        // pxH is 360. A 20×40 mm frame gives aspect 0.5 and maxAspect 1, so pxW is 360 and pxH is
        // 720.
        var pxW = Math.Max(2, pixelSize * frameAspect / maxAspect);
        var pxH = Math.Max(2, pixelSize / maxAspect);
        // The padding is at least 36 px and otherwise stroke width plus 24, so a stroke of 20
        // gives 44. SVG centres the stroke on the path, so a wider stroke needs a larger margin.
        var pad = Math.Max(36, config.StrokeWidthPx + 24);
        // A short side under twice the padding would leave a negative inner area; the padding
        // then shrinks to a quarter of that side.
        if (pad * 2 >= Math.Min(pxW, pxH)) pad = Math.Min(pxW, pxH) / 4;
        // After the clamp, an example: a 60 px short side with pad 36 gives 72 ≥ 60, so pad
        // becomes 15.
        var insetN = pad / pxW;
        // The shape's unit square is squeezed into the inset rectangle. The result is still in
        // 0..1, but relative to the whole canvas, so x runs from pad/pxW to 1 − pad/pxW.
        var normalized = TransformToRect(shapePath, insetN, pad / pxH, (pxW - pad * 2) / pxW, (pxH - pad * 2) / pxH);
        // Kinds without corner-radius support get 0, and negative radii clamp to 0.
        var cornerRadius = config.SupportsCornerRadius ? Math.Max(0, config.CornerRadiusMm) : 0;
        // Rounding runs only for a radius above 1e-9 and also receives the frame size in
        // millimetres.
        var cut = cornerRadius > 1e-9 ? normalized.RoundedCorners(cornerRadius, frameW, frameH) : normalized;
        // If rounding produces a path that is not finite and drawable, the SVG falls back to the
        // unrounded path.
        if (!cut.IsDrawableFinite) cut = normalized;
        return (normalized, SvgDocument(cut, pxW, pxH, config), cornerRadius);
    }

    /// <summary>
    /// Writes M, L, C and Z commands scaled by width and height. A segment is a straight L only
    /// when both the previous node's out-handle and this node's in-handle are null. If just one of
    /// them is missing, its anchor point stands in, which gives a cubic with one control on its
    /// endpoint. Subpaths without nodes are skipped.
    /// </summary>
    public static string SvgPathData(CutPathCore path, double width, double height)
    {
        var commands = new List<string>();
        foreach (var sp in path.Subpaths)
        {
            if (sp.Nodes.Count == 0) continue;
            var first = sp.Nodes[0];
            commands.Add($"M {N(first.Point.X * width)} {N(first.Point.Y * height)}");
            for (var index = 1; index < sp.Nodes.Count; index++)
            {
                var prev = sp.Nodes[index - 1];
                var node = sp.Nodes[index];
                if (prev.OutHandle == null && node.InHandle == null)
                {
                    commands.Add($"L {N(node.Point.X * width)} {N(node.Point.Y * height)}");
                    continue;
                }
                var out1 = prev.OutHandle ?? prev.Point;
                var in2 = node.InHandle ?? node.Point;
                commands.Add($"C {N(out1.X * width)} {N(out1.Y * height)} {N(in2.X * width)} {N(in2.Y * height)} {N(node.Point.X * width)} {N(node.Point.Y * height)}");
            }
            // Z alone draws a straight line back to the start, so a curved closing segment is
            // written out as an explicit C to the first node before Z. A closed subpath with a
            // single node emits only its M.
            if (sp.Closed && sp.Nodes.Count > 1)
            {
                var last = sp.Nodes[^1];
                if (last.OutHandle != null || first.InHandle != null)
                {
                    var out1 = last.OutHandle ?? last.Point;
                    var in2 = first.InHandle ?? first.Point;
                    commands.Add($"C {N(out1.X * width)} {N(out1.Y * height)} {N(in2.X * width)} {N(in2.Y * height)} {N(first.Point.X * width)} {N(first.Point.Y * height)}");
                }
                commands.Add("Z");
            }
        }
        // Commands are joined by single spaces, and a path with no nodes yields an empty string.
        return string.Join(" ", commands);
    }

    /// <summary>
    /// Builds a single-path SVG. The fill is either the gradient reference or the fill colour
    /// string. The stroke is "none" unless both stroke width and stroke opacity are positive.
    /// Colour strings are inserted as given.
    /// </summary>
    private static string SvgDocument(CutPathCore path, double pxW, double pxH, DesignShapeConfig config)
    {
        var fill = config.UsesGradientFill ? "url(#fillGradient)" : config.FillColorHex;
        var stroke = config.StrokeWidthPx > 0 && config.StrokeOpacity > 0 ? config.StrokeColorHex : "none";
        // Donut is the only kind that uses evenodd, so its inner ellipse punches a hole even
        // though both ellipses wind the same way. All other kinds fill as nonzero.
        var rule = config.Kind == DesignShapeKind.Donut ? "evenodd" : "nonzero";
        var defs = "";
        if (config.UsesGradientFill)
        {
            if (config.UsesRadialGradient)
            {
                defs = $"<defs><radialGradient id=\"fillGradient\" cx=\"50%\" cy=\"50%\" r=\"70%\">" +
                       $"<stop offset=\"0%\" stop-color=\"{config.FillColorHex}\" stop-opacity=\"{N(config.FillOpacity)}\"/>" +
                       $"<stop offset=\"100%\" stop-color=\"{config.GradientColorHex}\" stop-opacity=\"{N(config.GradientOpacity)}\"/>" +
                       "</radialGradient></defs>";
            }
            else
            {
                var radians = config.GradientAngleDegrees * Math.PI / 180;
                // Gradient endpoints sit at 50% ± 50% along the angle's direction, in percent of
                // the bounding box. At 0° the gradient runs from x 0% to 100% at y 50%. At 90° it
                // runs from top to bottom, because SVG y grows downward.
                var dx = Math.Cos(radians) * 50; var dy = Math.Sin(radians) * 50;
                defs = $"<defs><linearGradient id=\"fillGradient\" x1=\"{N(50 - dx)}%\" y1=\"{N(50 - dy)}%\" x2=\"{N(50 + dx)}%\" y2=\"{N(50 + dy)}%\">" +
                       $"<stop offset=\"0%\" stop-color=\"{config.FillColorHex}\" stop-opacity=\"{N(config.FillOpacity)}\"/>" +
                       $"<stop offset=\"100%\" stop-color=\"{config.GradientColorHex}\" stop-opacity=\"{N(config.GradientOpacity)}\"/>" +
                       "</linearGradient></defs>";
            }
        }
        var sb = new System.Text.StringBuilder();
        sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{N(pxW)}\" height=\"{N(pxH)}\" viewBox=\"0 0 {N(pxW)} {N(pxH)}\">");
        sb.Append(defs);
        // With a gradient, fill-opacity is fixed at 1 because each stop carries its own opacity.
        // Stroke opacity and width are written even when the stroke is "none".
        sb.Append($"<path d=\"{SvgPathData(path, pxW, pxH)}\" fill=\"{fill}\" fill-opacity=\"{N(config.UsesGradientFill ? 1 : config.FillOpacity)}\" fill-rule=\"{rule}\" stroke=\"{stroke}\" stroke-opacity=\"{N(config.StrokeOpacity)}\" stroke-width=\"{N(config.StrokeWidthPx)}\" stroke-linejoin=\"round\"/>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Finds the bounding box over every point that each node's Points() yields, maps it onto 0..1
    /// and then into the target rectangle. The path comes back unchanged when it has no points,
    /// when the target size is not positive, or when the box is flatter than 1e-9 on either axis,
    /// such as a horizontal line.
    /// </summary>
    public static CutPathCore FitToRect(CutPathCore path, double x, double y, double w, double h)
    {
        var all = path.AllNodes.SelectMany(n => n.Points()).ToList();
        if (all.Count == 0 || w <= 0 || h <= 0) return path;
        var minX = all.Min(p => p.X); var maxX = all.Max(p => p.X);
        var minY = all.Min(p => p.Y); var maxY = all.Max(p => p.Y);
        if (maxX - minX < 1e-9 || maxY - minY < 1e-9) return path;
        return TransformToRect(NormalizePath(path, minX, minY, maxX - minX, maxY - minY), x, y, w, h);
    }

    /// <summary>
    /// Uses at most four decimals, with the invariant culture so the separator is always a period,
    /// and drops trailing zeros: 0.5 becomes "0.5", 1/3 becomes "0.3333" and 2.0 becomes "2".
    /// </summary>
    private static string N(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    private static CutPathCore Polygon(List<Pt> points) => CutPathCore.FromPoints(points, closed: true);

    /// <summary>
    /// Angle 0 points right. Because y grows downward, increasing angles move clockwise on screen,
    /// and −π/2 is the top.
    /// </summary>
    private static Pt OnCircle(double angle, double radius) => new(0.5 + Math.Cos(angle) * radius, 0.5 + Math.Sin(angle) * radius);

    /// <summary>
    /// Maps unit coordinates linearly into the rectangle, so (0.5, 0.5) becomes (x + w/2, y + h/2).
    /// It builds fresh nodes and leaves null handles null.
    /// </summary>
    private static CutPathCore TransformToRect(CutPathCore path, double x, double y, double w, double h) => new()
    {
        Subpaths = path.Subpaths.Select(sp => new SubpathCore
        {
            Closed = sp.Closed,
            Nodes = sp.Nodes.Select(n => new CutNodeCore
            {
                Point = new Pt(x + n.Point.X * w, y + n.Point.Y * h),
                InHandle = n.InHandle is Pt ih ? new Pt(x + ih.X * w, y + ih.Y * h) : null,
                OutHandle = n.OutHandle is Pt oh ? new Pt(x + oh.X * w, y + oh.Y * h) : null
            }).ToList()
        }).ToList()
    };

    private static CutPathCore UnitEllipsePath()
    {
        // Half of the well-known 0.5523 factor for approximating a quarter circle with a cubic
        // Bézier, halved because the radius here is 0.5.
        var k = 0.5 * 0.5522847498307936;
        // Four nodes sit at the top, right, bottom and left edge midpoints of the unit square and
        // trace clockwise on screen.
        return new CutPathCore
        {
            Subpaths = new List<SubpathCore>
            {
                new()
                {
                    Closed = true,
                    Nodes = new List<CutNodeCore>
                    {
                        new() { Point = new Pt(0.5, 0), InHandle = new Pt(0.5 - k, 0), OutHandle = new Pt(0.5 + k, 0) },
                        new() { Point = new Pt(1, 0.5), InHandle = new Pt(1, 0.5 - k), OutHandle = new Pt(1, 0.5 + k) },
                        new() { Point = new Pt(0.5, 1), InHandle = new Pt(0.5 + k, 1), OutHandle = new Pt(0.5 - k, 1) },
                        new() { Point = new Pt(0, 0.5), InHandle = new Pt(0, 0.5 + k), OutHandle = new Pt(0, 0.5 - k) }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Builds the unit ellipse and maps every anchor and handle into the rectangle with the local
    /// P.
    /// </summary>
    private static CutPathCore EllipsePath(RectD rect)
    {
        var unit = UnitEllipsePath().Subpaths[0];
        return new CutPathCore { Subpaths = new List<SubpathCore> { new()
        {
            Closed = true,
            Nodes = unit.Nodes.Select(n => new CutNodeCore
            {
                Point = P(n.Point),
                InHandle = n.InHandle is Pt ih ? P(ih) : null,
                OutHandle = n.OutHandle is Pt oh ? P(oh) : null
            }).ToList()
        } } };
        Pt P(Pt p) => new(rect.X + p.X * rect.Width, rect.Y + p.Y * rect.Height);
    }

    private static CutPathCore TrapezoidPath(double topScale)
    {
        // The top edge's width equals topScale clamped to 0.1..0.96 and is centred, while the
        // bottom edge stays at 0.04..0.96. For example, topScale 0.5 gives an inset of 0.25, so
        // the top runs from 0.25 to 0.75.
        var inset = (1 - Math.Min(0.96, Math.Max(0.1, topScale))) / 2;
        return Polygon(new List<Pt> { new(inset, 0.1), new(1 - inset, 0.1), new(0.96, 0.9), new(0.04, 0.9) });
    }

    private static CutPathCore RegularPolygonPath(int sides)
    {
        // Fewer than three sides falls back to a triangle. The first vertex is at the top, and all
        // vertices lie on radius 0.46.
        var count = Math.Max(3, sides);
        return Polygon(Enumerable.Range(0, count).Select(i => OnCircle(-Math.PI / 2 + i / (double)count * Math.PI * 2, 0.46)).ToList());
    }

    private static CutPathCore StarPath(int points, double innerScale)
    {
        // Even indices are tips at radius 0.46 and odd indices are valleys at 0.46 × innerScale.
        // Five points give 10 vertices spaced 36° apart.
        var count = Math.Max(3, points) * 2;
        return Polygon(Enumerable.Range(0, count).Select(i => OnCircle(-Math.PI / 2 + i / (double)count * Math.PI * 2, i % 2 == 0 ? 0.46 : 0.46 * innerScale)).ToList());
    }

    private static CutPathCore DoubleStarPath(int points, double innerScale, double secondaryScale)
    {
        // Vertices repeat in groups of four. Index % 4 == 0 is a full tip, any other even index is
        // a shorter tip at 0.46 × secondary (clamped to 0.2..1), and odd indices are valleys. Five
        // points give 20 vertices.
        var count = Math.Max(3, points) * 4;
        var secondary = Math.Min(1.0, Math.Max(0.2, secondaryScale));
        return Polygon(Enumerable.Range(0, count).Select(i => OnCircle(-Math.PI / 2 + i / (double)count * Math.PI * 2,
            i % 4 == 0 ? 0.46 : i % 2 == 0 ? 0.46 * secondary : 0.46 * innerScale)).ToList());
    }

    private static CutPathCore SquareStarPath(int points, double innerScale, double capScale)
    {
        // Each point becomes a flat cap of two outer vertices, followed by one valley vertex
        // halfway to the next point.
        var pointCount = Math.Max(3, points);
        var cap = Math.Min(0.45, Math.Max(0.08, capScale));
        var projected = new List<Pt>();
        for (var i = 0; i < pointCount; i++)
        {
            var center = -Math.PI / 2 + i / (double)pointCount * Math.PI * 2;
            // The cap's half-width is cap times half the angular gap. With 5 points and cap 0.2,
            // the half gap is 36°, so span is 7.2° and each cap edge covers 14.4°.
            var span = Math.PI / pointCount * cap;
            projected.Add(OnCircle(center - span, 0.46));
            projected.Add(OnCircle(center + span, 0.46));
            projected.Add(OnCircle(center + Math.PI / pointCount, 0.46 * innerScale));
        }
        return Polygon(projected);
    }

    private static CutPathCore ArrowPath(double headScale, bool doubleEnded)
    {
        // Head length is clamped to 0.16..0.7. The single arrow's shaft runs from x 0.1 to 1 −
        // head, with y from 0.4 to 0.6, and the barbs reach 0.2..0.8 before meeting at the tip
        // (0.94, 0.5). Head 0.3 puts the head's base at x 0.7.
        var head = Math.Min(0.7, Math.Max(0.16, headScale));
        var tail = 1 - head;
        // The double arrow has tips at 0.06 and 0.94, with head bases at x = head and x = 1 −
        // head.
        if (doubleEnded) return Polygon(new List<Pt> { new(0.06, 0.5), new(head, 0.2), new(head, 0.4), new(1 - head, 0.4), new(1 - head, 0.2), new(0.94, 0.5), new(1 - head, 0.8), new(1 - head, 0.6), new(head, 0.6), new(head, 0.8) });
        return Polygon(new List<Pt> { new(0.1, 0.4), new(tail, 0.4), new(tail, 0.2), new(0.94, 0.5), new(tail, 0.8), new(tail, 0.6), new(0.1, 0.6) });
    }

    private static CutPathCore DonutPath(double innerScale)
    {
        // The outer ellipse spans 0.05..0.95. The inner one is concentric with diameter scale ×
        // 0.9, with scale clamped to 0.08..0.82 so a ring always remains.
        var scale = Math.Min(0.82, Math.Max(0.08, innerScale));
        var outer = EllipsePath(new RectD(0.05, 0.05, 0.9, 0.9));
        var inner = EllipsePath(new RectD(0.5 - scale * 0.45, 0.5 - scale * 0.45, scale * 0.9, scale * 0.9));
        return new CutPathCore { Subpaths = outer.Subpaths.Concat(inner.Subpaths).ToList() };
    }

    /// <summary>
    /// Goes from the centre with a line to the start angle on radius 0.45, arcs to the end angle,
    /// and closes straight back to the centre. A sweep under 1e-6 adds no arc, leaving only the two
    /// straight nodes.
    /// </summary>
    private static CutPathCore PiePath(double startDegrees, double endDegrees)
    {
        var start = startDegrees * Math.PI / 180;
        var end = endDegrees * Math.PI / 180;
        var center = new Pt(0.5, 0.5);
        var builder = new ArcPathBuilder();
        builder.Move(center);
        builder.Line(new Pt(center.X + Math.Cos(start) * 0.45, center.Y + Math.Sin(start) * 0.45));
        builder.Arc(center, 0.45, start, end);
        return builder.ClosedPath();
    }

    private static CutPathCore CrescentPath(double offset, double innerScale)
    {
        var center = new Pt(0.5, 0.5);
        // The clamps keep radius2 strictly between 0.46 − shift and 0.46 + shift, so the bite
        // circle always crosses the main disc at two points.
        var shift = Math.Min(0.45, Math.Max(0.08, offset * 0.9));
        var radius2 = 0.46 * Math.Min(1.25, Math.Max(0.55, innerScale + 0.45));
        radius2 = Math.Min(radius2, 0.46 + shift - 0.02);
        radius2 = Math.Max(radius2, 0.46 - shift + 0.04);
        var c2 = new Pt(center.X + shift, center.Y);
        // Subtracting x² + y² = 0.2116 (which is 0.46²) from (x − shift)² + y² = radius2² gives
        // the crossing's x. With shift 0.2 and radius2 0.4, x = (0.04 + 0.2116 − 0.16) / 0.4 =
        // 0.229, and y = √(0.2116 − 0.0524) ≈ 0.399.
        var intersectionX = (shift * shift + 0.2116 - radius2 * radius2) / (2 * shift);
        // The 0.0001 floor keeps the square root real when rounding pushes the difference below
        // zero.
        var intersectionY = Math.Sqrt(Math.Max(0.0001, 0.2116 - intersectionX * intersectionX));
        var top = new Pt(center.X + intersectionX, center.Y - intersectionY);
        var bottom = new Pt(center.X + intersectionX, center.Y + intersectionY);
        var startTop = Math.Atan2(top.Y - center.Y, top.X - center.X);
        var endBottom = Math.Atan2(bottom.Y - center.Y, bottom.X - center.X);
        var biteStartAngle = Math.Atan2(bottom.Y - c2.Y, bottom.X - c2.X);
        var biteEndAngle = Math.Atan2(top.Y - c2.Y, top.X - c2.X);
        var builder = new ArcPathBuilder();
        // Subtracting 2π makes the sweep negative. The outer arc therefore runs from the top
        // crossing around the left, away from the bite, to the bottom crossing.
        builder.Arc(center, 0.46, startTop, endBottom - Math.PI * 2);
        // Seen from c2, the bottom crossing is at about +86° and the top at about −86°. Adding 2π
        // makes the bite arc sweep upward through 180°, which is the part of the bite circle
        // inside the disc, so the inner edge is concave.
        if (biteEndAngle < biteStartAngle) biteEndAngle += Math.PI * 2;
        builder.Arc(c2, radius2, biteStartAngle, biteEndAngle);
        return builder.ClosedPath();
    }

    private static CutPathCore CogPath(int teeth, double toothSize, double notchSize)
    {
        // Teeth are floored at 6. Tooth and notch sizes are clamped to 0.04..0.3 and 0.03..0.3,
        // and the root radius never drops below 0.16.
        var count = Math.Max(6, teeth);
        var toothClearance = Math.Min(0.3, Math.Max(0.04, toothSize));
        var notchClearance = Math.Min(0.3, Math.Max(0.03, notchSize));
        var rootRadius = Math.Max(0.16, 0.47 - toothClearance);
        var spacing = Math.PI * 2 / count;
        // With 12 teeth the spacing is 30°. A notch of 0.1 gives a factor of 0.2, so the half-gap
        // at the root is 3°. sideInset is then max(1.2°, (15° − 3°) × 0.55) = 6.6°.
        var rootGapHalfWidth = spacing / 2 * Math.Min(0.8, Math.Max(0.12, notchClearance * 2));
        var sideInset = Math.Max(spacing * 0.04, (spacing / 2 - rootGapHalfWidth) * 0.55);
        var projected = new List<Pt>();
        // Each tooth adds four vertices: two on the outer radius 0.47 around its centre, then two
        // on the root circle around the midpoint to the next tooth.
        for (var i = 0; i < count; i++)
        {
            var center = -Math.PI / 2 + i * spacing;
            projected.Add(OnCircle(center - sideInset, 0.47));
            projected.Add(OnCircle(center + sideInset, 0.47));
            projected.Add(OnCircle(center + spacing / 2 - rootGapHalfWidth, rootRadius));
            projected.Add(OnCircle(center + spacing / 2 + rootGapHalfWidth, rootRadius));
        }
        return Polygon(projected);
    }

    /// <summary>
    /// A circle that the cloud outline follows in part.
    /// </summary>
    private readonly record struct CloudBulb(Pt Center, double Radius);

    /// <summary>
    /// Intersection of two bulb circles, chosen to match the arc loops' traversal convention.
    /// Preferring the upper crossing carries the arc loop through the top of the cloud; choosing by distance
    /// to <paramref name="outerFrom"/> carries it around the outside instead.
    /// </summary>
    private static Pt? BulbIntersection(CloudBulb b1, CloudBulb b2, bool preferUpper, Pt outerFrom)
    {
        var dx = b2.Center.X - b1.Center.X;
        var dy = b2.Center.Y - b1.Center.Y;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        // Returns null when the centres coincide, when the circles are disjoint or touch from
        // outside, or when one circle lies inside the other.
        if (distance < 1e-6 || distance >= b1.Radius + b2.Radius || distance <= Math.Abs(b1.Radius - b2.Radius)) return null;
        // a is the distance from b1's centre along the line of centres to the chord's midpoint,
        // and h is half the chord length. The two candidates lie perpendicular to that line on
        // either side.
        var a = (distance * distance + b1.Radius * b1.Radius - b2.Radius * b2.Radius) / (2 * distance);
        var h = Math.Sqrt(Math.Max(0, b1.Radius * b1.Radius - a * a));
        var mid = new Pt(b1.Center.X + a * dx / distance, b1.Center.Y + a * dy / distance);
        var candidate1 = new Pt(mid.X - h * dy / distance, mid.Y + h * dx / distance);
        var candidate2 = new Pt(mid.X + h * dy / distance, mid.Y - h * dx / distance);
        if (preferUpper) return candidate1.Y < candidate2.Y ? candidate1 : candidate2;
        return Pt.Distance(candidate1, outerFrom) > Pt.Distance(candidate2, outerFrom) ? candidate1 : candidate2;
    }

    private static CutPathCore CloudPath(int bulbs, bool round, double lean) => round ? RoundCloudPath(bulbs, lean) : FlatCloudPath(bulbs, lean);

    /// <summary>Round cloud: bulbs ringing the center, with the lean biased toward the chosen side.</summary>
    private static CutPathCore RoundCloudPath(int bulbs, double lean)
    {
        // Bulb count is clamped to 5..16.
        var count = Math.Max(5, Math.Min(16, bulbs));
        var center = new Pt(0.5, 0.5);
        // Neighbouring centres on the 0.32 ring are 2 × 0.32 × sin(π/n) apart. The radius is 0.85
        // of that distance, so neighbours overlap. With 8 bulbs the distance is 0.245 and the
        // radius is 0.208.
        var chordRadius = 0.64 * Math.Sin(Math.PI / count);
        var bulbRadius = Math.Min(0.22, Math.Max(0.05, chordRadius * 0.85));
        // Lean, clamped to ±1, rotates the favoured direction away from the top by up to 0.9
        // radians.
        var leanAngle = -Math.PI / 2 + Math.Min(1, Math.Max(-1, lean)) * 0.9;
        var bulbList = new List<CloudBulb>();
        for (var i = 0; i < count; i++)
        {
            var angle = -Math.PI / 2 + i / (double)count * Math.PI * 2;
            // Bulbs facing the lean grow by up to 35%, and bulbs on the far side shrink by the
            // same amount. Alternating bulbs then add +6% or −5%.
            var side = Math.Cos(angle - leanAngle) * Math.Abs(lean);
            var jitter = i % 2 == 0 ? 0.06 : -0.05;
            var r = bulbRadius * (1 + 0.35 * side + jitter);
            bulbList.Add(new CloudBulb(new Pt(center.X + Math.Cos(angle) * 0.32, center.Y + Math.Sin(angle) * 0.32), r));
        }
        var intersections = new List<Pt>();
        for (var i = 0; i < count; i++)
        {
            var b1 = bulbList[i];
            var b2 = bulbList[(i + 1) % count];
            // Picks the crossing farther from the centre, which is the outer notch between two
            // bulbs. Bulbs that do not cross fall back to the midpoint of their centres.
            intersections.Add(BulbIntersection(b1, b2, false, center) ?? new Pt((b1.Center.X + b2.Center.X) / 2, (b1.Center.Y + b2.Center.Y) / 2));
        }
        var builder = new ArcPathBuilder();
        for (var i = 0; i < count; i++)
        {
            var bulb = bulbList[i];
            // The double modulo maps i = 0 to the last intersection, closing the ring.
            var inPoint = intersections[((i - 1) % count + count) % count];
            var outPoint = intersections[i];
            var inAngle = Math.Atan2(inPoint.Y - bulb.Center.Y, inPoint.X - bulb.Center.X);
            var outAngle = Math.Atan2(outPoint.Y - bulb.Center.Y, outPoint.X - bulb.Center.X);
            while (outAngle <= inAngle) outAngle += Math.PI * 2;
            // Only the first bulb needs a Move. Each later arc starts at the previous bulb's out
            // point, because Arc treats the builder's last node as its start.
            if (builder.Nodes.Count == 0) builder.Move(new Pt(bulb.Center.X + Math.Cos(inAngle) * bulb.Radius, bulb.Center.Y + Math.Sin(inAngle) * bulb.Radius));
            builder.Arc(bulb.Center, bulb.Radius, inAngle, outAngle);
        }
        // Arc handles overshoot the bulb bounds; renormalize the bounding box into the unit frame.
        var closed = builder.ClosedPath();
        // Uses the Points() of every node, so this bounding box is measured from those points
        // rather than from the drawn curve.
        var allPoints = closed.AllNodes.SelectMany(n => n.Points()).ToList();
        if (allPoints.Count > 0)
        {
            var bMinX = allPoints.Min(p => p.X); var bMaxX = allPoints.Max(p => p.X);
            var bMinY = allPoints.Min(p => p.Y); var bMaxY = allPoints.Max(p => p.Y);
            // The cloud is stretched independently on each axis into the 0.05..0.95 frame.
            if (bMaxX - bMinX > 1e-6 && bMaxY - bMinY > 1e-6) closed = TransformToRect(NormalizePath(closed, bMinX, bMinY, bMaxX - bMinX, bMaxY - bMinY), 0.05, 0.05, 0.9, 0.9);
        }
        return closed;
    }

    /// <summary>
    /// Inverse of TransformToRect. It maps the box with origin (minX, minY) and the given ranges
    /// onto 0..1. Both callers check that the ranges are positive before calling.
    /// </summary>
    private static CutPathCore NormalizePath(CutPathCore path, double minX, double minY, double rangeX, double rangeY)
    {
        Pt P(Pt p) => new((p.X - minX) / rangeX, (p.Y - minY) / rangeY);

        return new CutPathCore
        {
            Subpaths = path.Subpaths.Select(sp => new SubpathCore
            {
                Closed = sp.Closed,
                Nodes = sp.Nodes.Select(n => new CutNodeCore
                {
                    Point = P(n.Point),
                    InHandle = n.InHandle is Pt ih ? P(ih) : null,
                    OutHandle = n.OutHandle is Pt oh ? P(oh) : null
                }).ToList()
            }).ToList()
        };
    }

    /// <summary>Flat cloud: an arch of bulbs resting on the baseline y=0.76.</summary>
    private static CutPathCore FlatCloudPath(int bulbs, double lean)
    {
        // Finds the x where the bulb circle meets the baseline at y 0.76, on the left or right
        // side. A bulb that does not reach the baseline gets the 0.0001 floor, which places the
        // point 0.01 from its centre's x.
        Pt BaselineCrossing(CloudBulb bulb, bool left)
        {
            var t = 0.76 - bulb.Center.Y;
            var ax = Math.Sqrt(Math.Max(0.0001, bulb.Radius * bulb.Radius - t * t));
            return new Pt(bulb.Center.X + (left ? -ax : ax), 0.76);
        }

        double AngleOn(CloudBulb bulb, Pt point) => Math.Atan2(point.Y - bulb.Center.Y, point.X - bulb.Center.X);

        // Centres span x 0.13..0.87. With 6 bulbs the spacing is 0.148 and the base radius is
        // min(0.15, 0.107) = 0.107.
        var count = Math.Max(5, Math.Min(16, bulbs));
        var spacing = 0.74 / (count - 1);
        var bulbR = Math.Min(0.15, Math.Max(0.055, spacing * 0.72));
        // The peak moves to between 0.25 and 0.75 depending on lean.
        var peak = 0.5 + 0.25 * Math.Min(1, Math.Max(-1, lean));
        // This piecewise map sends 0 and 1 to 0 and the peak to sin(π/2) = 1. With zero lean,
        // Arch(at) is simply sin(at·π).
        double Arch(double at) => Math.Sin((at < peak ? at / (2 * peak) : 0.5 + (at - peak) / (2 * (1 - peak))) * Math.PI);
        var bulbList = new List<CloudBulb>();
        for (var i = 0; i < count; i++)
        {
            var at = i / (double)(count - 1);
            var arch = Arch(at);
            var archRadius = bulbR * (1 + 0.5 * arch);
            var jitter = bulbR * (i % 2 == 0 ? 0.1 : -0.07);
            var radius = archRadius + jitter;
            var cx = 0.13 + at * 0.74;
            double cy;
            // End bulbs sit low and cut the baseline. Interior bulbs rise by arch × (0.34 − 1.3 ×
            // bulbR).
            if (i == 0 || i == count - 1) cy = 0.76 - radius * 0.42;
            else cy = 0.76 - radius * 0.55 - (0.34 - bulbR * 1.3) * arch;
            bulbList.Add(new CloudBulb(new Pt(cx, cy), radius));
        }
        var intersections = new List<Pt>();
        for (var i = 0; i < count - 1; i++)
        {
            // The upper crossing is chosen, and outerFrom is not read when preferUpper is true.
            // The fallback point sits midway in x and 0.02 below the higher of the two bulb tops.
            intersections.Add(BulbIntersection(bulbList[i], bulbList[i + 1], true, Pt.Zero)
                             ?? new Pt((bulbList[i].Center.X + bulbList[i + 1].Center.X) / 2,
                                       Math.Min(bulbList[i].Center.Y - bulbList[i].Radius, bulbList[i + 1].Center.Y - bulbList[i + 1].Radius) + 0.02));
        }
        var builder = new ArcPathBuilder();
        // The outline starts on the baseline left of the first bulb and arcs clockwise over each
        // bulb. It ends at the last bulb's right baseline crossing, and closing adds the straight
        // baseline.
        var startPoint = BaselineCrossing(bulbList[0], true);
        builder.Move(startPoint);
        for (var i = 0; i < count; i++)
        {
            var bulb = bulbList[i];
            var inPoint = i == 0 ? startPoint : intersections[i - 1];
            var outPoint = i == count - 1 ? BaselineCrossing(bulb, false) : intersections[i];
            var inAngle = AngleOn(bulb, inPoint);
            var outAngle = AngleOn(bulb, outPoint);
            while (outAngle <= inAngle) outAngle += Math.PI * 2;
            builder.Arc(bulb.Center, bulb.Radius, inAngle, outAngle);
        }
        return builder.ClosedPath();
    }

    private static CutPathCore CalloutPath(double tailScale)
    {
        // A box from 0.05..0.95 across and 0.05..0.78 down, with a tail whose base runs along the
        // bottom edge from 0.34 to 0.34 + tail. Tail is clamped to 0.08..0.36, and the tip sits at
        // (0.2, 0.97).
        var tail = Math.Min(0.36, Math.Max(0.08, tailScale));
        return Polygon(new List<Pt> { new(0.05, 0.05), new(0.95, 0.05), new(0.95, 0.78), new(0.34 + tail, 0.78), new(0.2, 0.97), new(0.34, 0.78), new(0.05, 0.78) });
    }

    private static CutPathCore TearPath()
    {
        var center = new Pt(0.5, 0.63);
        var top = new Pt(0.5, 0.03);
        var rx = 0.32;
        var ry = center.Y - top.Y;
        // acos(r/d) is the angle at the centre between the direction to the apex and the direction
        // to a tangent point. Here it is acos(0.32/0.6) ≈ 57.8°. The cap at 0.99 keeps acos
        // defined if rx reaches ry.
        var offset = Math.Acos(Math.Min(0.99, rx / ry));
        // Start is the right tangent point at about −32.2°, and end is the left one at about 212°.
        // The arc therefore wraps clockwise around the bottom, and both sides of the tip are
        // straight lines.
        var start = -Math.PI / 2 + offset;
        var end = -Math.PI / 2 - offset + Math.PI * 2;
        var builder = new ArcPathBuilder();
        builder.Move(top);
        builder.Line(new Pt(center.X + Math.Cos(start) * rx, center.Y + Math.Sin(start) * rx));
        if (end <= start) end += Math.PI * 2;
        builder.Arc(center, rx, start, end);
        return builder.ClosedPath();
    }

    private static CutPathCore HeartPath()
    {
        // Six cubic nodes, mirror-symmetric about x = 0.5, run from the dip at (0.5, 0.2) over the
        // right lobe to the tip at (0.5, 0.94) and back over the left lobe.
        return new CutPathCore
        {
            Subpaths = new List<SubpathCore>
            {
                new()
                {
                    Closed = true,
                    Nodes = new List<CutNodeCore>
                    {
                        new() { Point = new Pt(0.5, 0.2), InHandle = new Pt(0.42, 0.1), OutHandle = new Pt(0.58, 0.1) },
                        new() { Point = new Pt(0.78, 0.06), InHandle = new Pt(0.66, 0.02), OutHandle = new Pt(0.92, 0.1) },
                        new() { Point = new Pt(0.94, 0.32), InHandle = new Pt(0.96, 0.2), OutHandle = new Pt(0.92, 0.46) },
                        new() { Point = new Pt(0.5, 0.94), InHandle = new Pt(0.74, 0.7), OutHandle = new Pt(0.26, 0.7) },
                        new() { Point = new Pt(0.06, 0.32), InHandle = new Pt(0.08, 0.46), OutHandle = new Pt(0.04, 0.2) },
                        new() { Point = new Pt(0.22, 0.06), InHandle = new Pt(0.08, 0.1), OutHandle = new Pt(0.34, 0.02) }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Accumulates one open list of nodes. Move and Line both just append a node without handles.
    /// </summary>
    private sealed class ArcPathBuilder
    {
        public List<CutNodeCore> Nodes { get; } = new();
        public void Move(Pt p) => Nodes.Add(new CutNodeCore { Point = p });
        public void Line(Pt p) => Nodes.Add(new CutNodeCore { Point = p });

        /// <summary>
        /// Splits the sweep into segments of at most 90° and draws each as a cubic whose handles
        /// lie along the tangent, each of length radius × 4/3 × tan(step/4). A full circle gives 4
        /// segments with handles of 0.5523 × radius. A negative sweep gives a negative step and
        /// handle length, so the handles flip with the direction.
        /// </summary>
        public void Arc(Pt center, double radius, double start, double end)
        {
            Pt PointAt(double a) => new(center.X + Math.Cos(a) * radius, center.Y + Math.Sin(a) * radius);
            Pt Tangent(double a) => new(-Math.Sin(a), Math.Cos(a));
            var delta = end - start;
            // Sweeps or radii below 1e-6 add nothing.
            if (Math.Abs(delta) < 1e-6 || radius < 1e-6) return;
            var segments = Math.Max(1, (int)Math.Ceiling(Math.Abs(delta) / (Math.PI / 2)));
            var step = delta / segments;
            var k = 1.3333333333333333 * Math.Tan(step / 4);
            // On an empty builder the start point is added. Otherwise the last node is taken as
            // the arc's start.
            if (Nodes.Count == 0) Nodes.Add(new CutNodeCore { Point = PointAt(start) });
            for (var i = 0; i < segments; i++)
            {
                var a1 = start + step * i;
                var a2 = a1 + step;
                var p1 = PointAt(a1);
                var p2 = PointAt(a2);
                // Changes the previous node in place, which is how consecutive arcs share their
                // joining nodes.
                Nodes[^1].OutHandle = new Pt(p1.X + Tangent(a1).X * radius * k, p1.Y + Tangent(a1).Y * radius * k);
                Nodes.Add(new CutNodeCore { Point = p2, InHandle = new Pt(p2.X - Tangent(a2).X * radius * k, p2.Y - Tangent(a2).Y * radius * k) });
            }
        }

        /// <summary>
        /// Works on clones, so the builder's nodes are left as they are. The result is always one
        /// closed subpath.
        /// </summary>
        public CutPathCore ClosedPath()
        {
            var nodes = Nodes.Select(n => n.Clone()).ToList();
            // When the last node lands within 1e-4 of the first, it is dropped and its in-handle
            // moves to the first node. SvgPathData's explicit closing curve then redraws the final
            // arc without a duplicate node.
            if (nodes.Count > 1 && Pt.Distance(nodes[0].Point, nodes[^1].Point) < 0.0001)
            {
                nodes[0].InHandle = nodes[^1].InHandle;
                nodes.RemoveAt(nodes.Count - 1);
            }
            return new CutPathCore { Subpaths = new List<SubpathCore> { new() { Nodes = nodes, Closed = true } } };
        }
    }
}
