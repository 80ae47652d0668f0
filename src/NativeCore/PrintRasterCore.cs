using System.Numerics;
using System.Text.Json;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Svg;
using Microsoft.UI;
using Windows.Foundation;
using Windows.UI;

namespace BriroLia.NativeCore;

internal static class PrintRasterCore
{
    // How far the crop reaches past each cut layer (on top of its border), so the rasterized
    // artwork covers the bleed beyond the cut line.
    public const double CropBleedMm = 1;

    // The component frame's rigid rotation composed with its transform — the frame spins about its own
    // center (a label carries its angle across the sheet) before the sheet transform places it.
    public static Matrix3x2 FrameTransform(Placement p, Matrix3x2 prior)
    {
        // The frame is laid out with its top-left corner at the center minus half its size. A
        // frame centered at (50, 30) that is 20 × 10 starts at (40, 25). The rotation then turns
        // it about that same center, so rotating never moves the frame's middle.
        var toTopLeft = Matrix3x2.CreateTranslation((float)(p.CenterX - p.Width / 2), (float)(p.CenterY - p.Height / 2));
        return toTopLeft * Matrix3x2.CreateRotation((float)(p.RotationDegrees * Math.PI / 180), new Vector2((float)p.CenterX, (float)p.CenterY)) * prior;
    }

    public static void DrawPlacement(ICanvasResourceCreator rc, CanvasDrawingSession ds, Placement p, CanvasBitmap? bitmap, CanvasSvgDocument? svg)
    {
        // The incoming transform is kept so it can be restored on exit, whatever this placement
        // does to it in between.
        var prior = ds.Transform;
        ds.Transform = FrameTransform(p, prior);
        // The fill is painted before the crop layer opens, so the background follows the cut shape
        // itself and not the widened crop.
        if (p.FillHex is not null)
        {
            DrawShapes(rc, ds, p.CutPaths, p.Width, p.Height, ParseHex(p.FillHex), true);
        }
        // The crop is the cut path dilated by the border and the 1 mm bleed.
        using (var crop = p.CropPaths is null ? null : CropGeometry(rc, p.CropPaths, p.Width, p.Height))
        using (crop is null ? null : ds.CreateLayer(1f, crop))
        {
            // Only the artwork is clipped by the crop layer. The fill above and the cut-line
            // border below sit outside it and are never masked.
            if (svg is not null)
            {
                // The graphic is SVG — vector, so it stays crisp at every zoom.
                // The operator's framing moves the rectangle the document fills.
                var sourceW = p.SourceWidth > 0 ? p.SourceWidth : p.Width;
                var sourceH = p.SourceHeight > 0 ? p.SourceHeight : p.Height;
                var fit = ArtRect(p.Framing, sourceW, sourceH, p.Width, p.Height);
                // The artwork's own rotation rides on top of the frame's, about the artwork's center.
                var saved = ds.Transform;
                // The artwork rotation is multiplied in front of the frame transform, so it turns
                // in frame space about the artwork rectangle's center.
                ds.Transform = Matrix3x2.CreateRotation((float)(p.Framing.RotationDegrees * Math.PI / 180), new Vector2((float)(fit.X + fit.Width / 2), (float)(fit.Y + fit.Height / 2))) * saved;
                ds.DrawSvg(svg, new Size(fit.Width, fit.Height), new Vector2((float)fit.X, (float)fit.Y));
                // The frame transform is restored here so the border drawn after the layer is not
                // turned with the artwork.
                ds.Transform = saved;
            }
            else if (bitmap is not null)
            {
                var fit = ArtRect(p.Framing, bitmap.Bounds.Width, bitmap.Bounds.Height, p.Width, p.Height);
                var saved = ds.Transform;
                ds.Transform = Matrix3x2.CreateRotation((float)(p.Framing.RotationDegrees * Math.PI / 180), new Vector2((float)(fit.X + fit.Width / 2), (float)(fit.Y + fit.Height / 2))) * saved;
                // Only the "artwork" alignment builds a halo here. ShapeGeometries returns nothing
                // for that alignment, so the cut-path border at the end draws nothing extra.
                if (p.BorderAlignment == ArtworkBorderCore.Alignment && p.BorderWidth > 0)
                {
                    // The border hugs the silhouette — the stroke is drawn from the artwork's
                    // alpha, at the stroke's real thickness (not a fraction of the frame), so
                    // widening it grows the ring rather than re-fitting an outline between two
                    // fixed sizes.
                    var scale = new Vector2(ds.Transform.M11, ds.Transform.M12).Length();
                    var halo = ArtworkBorderCore.Build(rc, bitmap, ArtworkBorderCore.RadiusFraction(p.BorderWidth, fit.Width), ParseHex(p.BorderColorHex), ArtworkBorderCore.CanvasMaxDimension, Math.Max(fit.Width, fit.Height) * scale, p.BorderBleed, p.Adjust);
                    try
                    {
                        if (halo is not null)
                        {
                            // The halo is drawn before the bitmap, so the artwork sits on top of
                            // its own border ring.
                            ds.DrawImage(halo.Image, halo.RectFor(fit), halo.Image.Bounds);
                        }
                    }
                    finally
                    {
                        // The halo is released even if drawing throws. A null result simply draws
                        // no ring.
                        halo?.Dispose();
                    }
                }
                // An identity adjustment skips the effect and draws the bitmap directly.
                if (p.Adjust.IsIdentity)
                {
                    ds.DrawImage(bitmap, fit, bitmap.Bounds);
                }
                else
                {
                    using var filtered = Adjusted(bitmap, p.Adjust);
                    ds.DrawImage(filtered, fit, bitmap.Bounds);
                }
                ds.Transform = saved;
            }
        }
        // The cut-line border is drawn last and outside the crop layer, so the bleed mask never
        // trims it.
        if (p.BorderWidth > 0)
        {
            DrawShapes(rc, ds, p.CutPaths, p.Width, p.Height, ParseHex(p.BorderColorHex), false, p.BorderWidth, p.BorderAlignment);
        }
        ds.Transform = prior;
    }

    // Contrast, brightness, saturation, and hue composed into one color matrix effect.
    public static ColorMatrixEffect Adjusted(ICanvasImage source, Adjustments a) => new()
    {
        Source = source,
        ColorMatrix = AdjustMatrix(a),
        ClampOutput = true,
    };

    // The four adjustments as ONE row-vector color matrix (rgb' = Mrgb·rgb + t): brightness and
    // contrast pivot across the midpoint (c(x-m)+m), folded onto contrast's rows as the constant
    // m(1-c); saturation and hue then run as matrices around that.
    public static Matrix5x4 AdjustMatrix(Adjustments a)
    {
        // Saturation matrix built from luma weights. At s = 1 each row reduces to the identity
        // (0.2125 + 0.7875 = 1). At s = 0 every row becomes the luma weights, giving grey.
        double[,] SaturationMatrix(double s) => new[,]
        {
            { 0.2125 + 0.7875 * s, 0.7154 - 0.7154 * s, 0.0721 - 0.0721 * s, 0, 0 },
            { 0.2125 - 0.2125 * s, 0.7154 + 0.2846 * s, 0.0721 - 0.0721 * s, 0, 0 },
            { 0.2125 - 0.2125 * s, 0.7154 - 0.7154 * s, 0.0721 + 0.9279 * s, 0, 0 },
            { 0, 0, 0, 1, 0 },
        };
        // later transforms apply first: rgb ← hue ∘ (contrast ∘ brightness) ∘ saturation
        static double[,] Multiply(double[,] x, double[,] y)
        {
            // Composes two affine 4×5 colour transforms, x after y. The 4×4 parts multiply, and
            // x's translation column (index 4) is added to the last column.
            var z = new double[4, 5];
            for (var i = 0; i < 4; i++)
            {
                for (var j = 0; j < 5; j++)
                {
                    var sum = 0.0;
                    for (var k = 0; k < 4; k++)
                    {
                        sum += x[i, k] * y[k, j];
                    }

                    if (j == 4)
                    {
                        sum += x[i, 4];
                    }

                    z[i, j] = sum;
                }
            }

            return z;
        }
        // Saturation and contrast are clamped to 0–4 and brightness to −1–1, so out-of-range
        // settings are capped rather than rejected.
        var saturation = SaturationMatrix(Math.Clamp(a.Saturation, 0, 4));
        var angle = a.HueDegrees * Math.PI / 180;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        var hue = new[,]
        {
            { 0.2125 + cos * 0.7875 + sin * -0.2125, 0.7154 + cos * -0.7154 + sin * -0.7154, 0.0721 + cos * -0.0721 + sin * 0.9279, 0, 0 },
            { 0.2125 + cos * -0.2125 + sin * 0.143, 0.7154 + cos * 0.2846 + sin * 0.140, 0.0721 + cos * -0.0721 + sin * -0.283, 0, 0 },
            { 0.2125 + cos * -0.2125 + sin * -0.7875, 0.7154 + cos * -0.7154 + sin * 0.7154, 0.0721 + cos * 0.9279 + sin * 0.0721, 0, 0 },
            { 0, 0, 0, 1, 0 },
        };
        var contrast = Math.Clamp(a.Contrast, 0, 4);
        var brightness = Math.Clamp(a.Brightness, -1, 1);
        // The result is c·x + c·b + 0.5(1 − c), which equals c(x + b − 0.5) + 0.5. With contrast 2
        // and brightness 0 the offset is −0.5, so 0.75 maps to 1.0 and 0.5 stays at 0.5.
        var offset = 0.5 * (1 - contrast) + contrast * brightness;
        var pivot = new double[,]
        {
            { contrast, 0, 0, 0, offset },
            { 0, contrast, 0, 0, offset },
            { 0, 0, contrast, 0, offset },
            { 0, 0, 0, 1, 0 },
        };
        // The order matters: saturation applies first, then brightness and contrast, then hue.
        var m = Multiply(hue, Multiply(pivot, saturation));
        // Matrix5x4 is laid out column-first relative to m. M{j}{i} takes m[i, j - 1], and row 5
        // carries the translation column.
        return new Matrix5x4
        {
            M11 = (float)m[0, 0], M12 = (float)m[1, 0], M13 = (float)m[2, 0], M14 = (float)m[3, 0],
            M21 = (float)m[0, 1], M22 = (float)m[1, 1], M23 = (float)m[2, 1], M24 = (float)m[3, 1],
            M31 = (float)m[0, 2], M32 = (float)m[1, 2], M33 = (float)m[2, 2], M34 = (float)m[3, 2],
            M41 = (float)m[0, 3], M42 = (float)m[1, 3], M43 = (float)m[2, 3], M44 = (float)m[3, 3],
            M51 = (float)m[0, 4], M52 = (float)m[1, 4], M53 = (float)m[2, 4], M54 = (float)m[3, 4],
        };
    }

    // Where the artwork lands in the frame: centered, scaled (per axis) and nudged by the framing
    // transform, in the caller's pixel space.
    public static Rect ArtRect(Framing f, double bw, double bh, double frameW, double frameH)
    {
        // A source with no width or height cannot be fitted, so it simply fills the frame.
        if (bw <= 0 || bh <= 0)
        {
            return new Rect(0, 0, frameW, frameH);
        }
        // A scale of zero or less is treated as 1.
        var scaleX = f.Scale <= 0 ? 1.0 : f.Scale;
        // a layout saved before the vertical scale existed moves on both axes, as it always did
        var scaleY = f.ScaleY <= 0 ? scaleX : f.ScaleY;
        var aspect = bw / bh;
        // A frame with no height takes the artwork's own aspect, so it counts as the same shape.
        var frameAspect = frameH > 0 ? frameW / frameH : aspect;
        var same = Math.Abs(aspect - frameAspect) / aspect < 0.001;
        var nonUniform = Math.Abs(scaleX - scaleY) > 0.001;
        double w, h;
        // Aspect-preserving "cover" fit: the larger ratio wins, so the artwork fills the frame and
        // overflows on one axis. A 200×100 source in a 100×100 frame gets fit = max(0.5, 1) = 1.
        // That gives 200×100, placed at x = −50.
        if (!f.Stretch && (same || !nonUniform))
        {
            var fit = Math.Max(frameW / bw, frameH / bh);
            w = bw * fit * scaleX;
            h = bh * fit * scaleY;
        }
        else
        {
            // This branch is taken when Stretch is set, or when the shapes differ and the two
            // scales are unequal. The artwork is then sized from the frame per axis, and its
            // aspect is not kept.
            w = frameW * scaleX;
            h = frameH * scaleY;
        }
        // Offsets are fractions of the frame. An OffsetX of 0.25 in a 100-wide frame moves the
        // center 25 to the right.
        var x = frameW / 2 + f.OffsetX * frameW;
        var y = frameH / 2 + f.OffsetY * frameH;
        return new Rect(x - w / 2, y - h / 2, w, h);
    }

    // Every cut layer grown by its border width plus the 1 mm bleed along its outer normal;
    // a layer that cannot be grown keeps its own outline.
    public static List<string> CropPaths(IEnumerable<(string Json, double BorderWidth)> layers, double widthMm, double heightMm)
        => layers.Select(layer => OffsetPath(layer.Json, layer.BorderWidth + CropBleedMm, widthMm, heightMm) ?? layer.Json).ToList();

    private static string? OffsetPath(string json, double marginMm, double widthMm, double heightMm)
    {
        // A handle of zero or less means none was made. Only positive handles are released in the
        // finally block, and each is released exactly once.
        long source = 0, grown = 0;
        try
        {
            source = Core.CutPathFromJson(json);
            if (source <= 0)
            {
                return null;
            }
            grown = Core.CutPathOffset(source, marginMm, widthMm, heightMm);
            return grown <= 0 ? null : Core.MarshalAndFree(Core.CutPathToJson(grown));
        }
        catch
        {
            // Any failure yields null, and CropPaths then keeps the layer's unmodified outline.
            return null;
        }
        finally
        {
            if (source > 0)
            {
                Core.CutPathFree(source);
            }
            if (grown > 0)
            {
                Core.CutPathFree(grown);
            }
        }
    }

    // The artwork is masked by the union of the crop layers' subpaths, so artwork that runs
    // across two of them is masked by both.
    public static CanvasGeometry? CropGeometry(ICanvasResourceCreator rc, IReadOnlyList<string> cropPaths, double w, double h)
    {
        CanvasGeometry? clip = null;
        // Each subpath becomes its own geometry and is unioned in, so overlapping subpaths add to
        // the mask instead of cancelling as even-odd holes.
        foreach (var sub in cropPaths.SelectMany(SubpathsOf))
        {
            var path = PathGeometry(rc, new[] { sub }, w, h);
            if (path is null)
            {
                continue;
            }
            if (clip is null)
            {
                clip = path;
            }
            else
            {
                // The combine makes a new geometry, so both inputs are disposed. Only the running
                // union survives the loop.
                var next = clip.CombineWith(path, Matrix3x2.Identity, CanvasGeometryCombine.Union);
                clip.Dispose();
                path.Dispose();
                clip = next;
            }
        }
        // This is null when no subpath produced a figure. DrawPlacement then opens no layer and
        // the artwork is left unclipped.
        return clip;
    }
    public static void DrawShapes(ICanvasResourceCreator rc, CanvasDrawingSession ds, IEnumerable<string> cutPaths, double w, double h, Color color, bool fill, double width = 0, string alignment = "centered")
    {
        // Each geometry the iterator yields is owned here and disposed after painting.
        foreach (var g in ShapeGeometries(rc, cutPaths, w, h, fill, width, alignment))
        {
            using (g)
            {
                ds.FillGeometry(g, color);
            }
        }
    }

    // The union of the shapes DrawShapes paints, in canvas pixel coordinates; null when
    // nothing would be drawn.
    public static Rect? ShapesBounds(ICanvasResourceCreator rc, IEnumerable<string> cutPaths, double w, double h, bool fill, double width = 0, string alignment = "centered")
    {
        Rect? bounds = null;
        foreach (var g in ShapeGeometries(rc, cutPaths, w, h, fill, width, alignment))
        {
            using (g)
            {
                var b = g.ComputeBounds();
                if (b.IsEmpty)
                {
                    continue;
                }
                // Rect is a struct, so the union is made on a copy and has to be written back.
                if (bounds is { } acc)
                {
                    acc.Union(b);
                    bounds = acc;
                }
                else
                {
                    bounds = b;
                }
            }
        }
        return bounds;
    }

    // Fills or strokes each cut path. Open subpaths are always stroked, never filled as wedges;
    // closed subpaths are filled even-odd, or stroked centered on the line, or keep the half of
    // a doubled stroke that lies inside or outside the shape.
    private static IEnumerable<CanvasGeometry> ShapeGeometries(ICanvasResourceCreator rc, IEnumerable<string> cutPaths, double w, double h, bool fill, double width, string alignment)
    {
        // the artwork border is drawn from the artwork itself, not from the cut path
        if (!fill && alignment == ArtworkBorderCore.Alignment)
        {
            // Nothing is produced for the artwork alignment when stroking.
            yield break;
        }
        var style = new CanvasStrokeStyle { LineJoin = CanvasLineJoin.Round, StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round };
        foreach (var json in cutPaths)
        {
            var closed = new List<JsonElement>();
            foreach (var sub in SubpathsOf(json))
            {
                // A subpath with no "c" entry counts as closed.
                if (!sub.TryGetProperty("c", out var c) || c.GetBoolean())
                {
                    closed.Add(sub);
                    continue;
                }
                if (fill)
                {
                    continue;
                }
                using var open = PathGeometry(rc, new[] { sub }, w, h);
                if (open is not null)
                {
                    yield return open.Stroke((float)width, style);
                }
            }
            if (closed.Count == 0)
            {
                continue;
            }
            // The alternate (even-odd) rule makes inner closed subpaths cut holes in the fill.
            var geo = PathGeometry(rc, closed, w, h, CanvasFilledRegionDetermination.Alternate);
            if (geo is null)
            {
                continue;
            }
            if (fill)
            {
                yield return geo;
                continue;
            }
            // Centered: the full stroke. Outside and inside stroke the line at twice the width
            // and keep the part of its outline beyond or within the shape, so the border is
            // exactly the chosen width on the cut line's outer or inner side.
            using var line = geo;
            if (alignment == "centered")
            {
                yield return geo.Stroke((float)width, style);
                continue;
            }
            using var wide = geo.Stroke((float)width * 2, style);
            using var half = wide.Outline();
            // Intersecting keeps the inner half of the doubled stroke, and excluding keeps the
            // outer half. Either way the result is exactly the chosen width.
            yield return alignment == "inside"
                ? half.CombineWith(geo, Matrix3x2.Identity, CanvasGeometryCombine.Intersect)
                : half.CombineWith(geo, Matrix3x2.Identity, CanvasGeometryCombine.Exclude);
        }
    }

    public static CanvasGeometry? PathGeometry(ICanvasResourceCreator rc, string json, double w, double h, CanvasFilledRegionDetermination fillRule = CanvasFilledRegionDetermination.Winding)
        => PathGeometry(rc, SubpathsOf(json), w, h, fillRule);

    private static CanvasGeometry? PathGeometry(ICanvasResourceCreator rc, IEnumerable<JsonElement> subpaths, double w, double h, CanvasFilledRegionDetermination fillRule = CanvasFilledRegionDetermination.Winding)
    {
        // Cut coordinates are fractions of the frame, scaled here to its size.
        Vector2 V((double X, double Y) p) => new((float)(p.X * w), (float)(p.Y * h));

        using var path = new CanvasPathBuilder(rc);
        path.SetFilledRegionDetermination(fillRule);
        var drawn = false;
        foreach (var sub in subpaths)
        {
            if (!sub.TryGetProperty("n", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
            {
                continue;
            }
            var list = nodes.EnumerateArray().ToList();
            // A figure needs at least two nodes, so shorter subpaths are skipped.
            if (list.Count < 2)
            {
                continue;
            }
            var closed = !sub.TryGetProperty("c", out var c) || c.GetBoolean();
            var anchor = Point(list[0], "p");
            if (anchor is null)
            {
                continue;
            }
            path.BeginFigure(V(anchor.Value));
            // A closed figure gets one more segment than an open one. The modulo at 404 wraps the
            // last node back to the first.
            var count = closed ? list.Count : list.Count - 1;
            for (var i = 0; i < count; i++)
            {
                var a = list[i];
                var b = list[(i + 1) % list.Count];
                var pa = Point(a, "p");
                var pb = Point(b, "p");
                if (pa is null || pb is null)
                {
                    continue;
                }
                // A missing handle falls back to its node's position. When both handles are
                // missing, the cubic is a straight segment.
                path.AddCubicBezier(V(Point(a, "o") ?? pa.Value), V(Point(b, "i") ?? pb.Value), V(pb.Value));
            }
            path.EndFigure(closed ? CanvasFigureLoop.Closed : CanvasFigureLoop.Open);
            drawn = true;
        }
        // This is null when no subpath produced a figure.
        return drawn ? CanvasGeometry.CreatePath(path) : null;
    }

    private static List<JsonElement> SubpathsOf(string json)
    {
        using var doc = JsonDocument.Parse(json);
        // Elements are cloned because the document is disposed when this method returns. Without
        // the clone, reading them later would fail.
        return doc.RootElement.TryGetProperty("subpaths", out var subs) && subs.ValueKind == JsonValueKind.Array
            ? subs.EnumerateArray().Select(s => s.Clone()).ToList()
            : new List<JsonElement>();
    }

    // A node stores its position under "p" as an [x, y] pair — its own handles live in
    // the "i"/"o" entries. Object forms ({x,y}) read as well.
    private static (double X, double Y)? Point(JsonElement node, string property)
    {
        if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(property, out var v))
        {
            return null;
        }
        if (v.ValueKind == JsonValueKind.Array && v.GetArrayLength() >= 2 && v[0].ValueKind == JsonValueKind.Number && v[1].ValueKind == JsonValueKind.Number)
        {
            return (v[0].GetDouble(), v[1].GetDouble());
        }
        return v.ValueKind == JsonValueKind.Object && v.TryGetProperty("x", out var x) && v.TryGetProperty("y", out var y) && x.ValueKind == JsonValueKind.Number && y.ValueKind == JsonValueKind.Number
            ? (x.GetDouble(), y.GetDouble())
            : null;
    }

    public static Color ParseHex(string value)
    {
        try
        {
            // This expects "#RRGGBB" and always makes the colour opaque. A short or non-hex value
            // falls back to white.
            return Microsoft.UI.ColorHelper.FromArgb(byte.MaxValue, Convert.ToByte(value[1..3], 16), Convert.ToByte(value[3..5], 16), Convert.ToByte(value[5..7], 16));
        }
        catch
        {
            return Microsoft.UI.Colors.White;
        }
    }

    internal sealed record Placement(
        double CenterX,
        double CenterY,
        double Width,
        double Height,
        double RotationDegrees,
        IReadOnlyList<string> CutPaths,
        IReadOnlyList<string>? CropPaths,
        string? FillHex,
        double BorderWidth,
        string BorderColorHex,
        string BorderAlignment,
        Framing Framing,
        Adjustments Adjust,
        double SourceWidth = 0,
        double SourceHeight = 0,
        bool BorderBleed = false);

    internal readonly record struct Framing(double Scale, double ScaleY, double OffsetX, double OffsetY, bool Stretch, double RotationDegrees = 0);

    internal readonly record struct Adjustments(double Saturation, double Brightness, double Contrast, double HueDegrees)
    {
        public static Adjustments None => new(1, 0, 1, 0);

        /// <summary>
        /// Hue counts as unchanged below half a degree. The other settings use a tolerance of
        /// 0.001.
        /// </summary>
        public bool IsIdentity => Math.Abs(Saturation - 1) < 0.001 && Math.Abs(Brightness) < 0.001 && Math.Abs(Contrast - 1) < 0.001 && Math.Abs(HueDegrees) < 0.5;
    }
}
