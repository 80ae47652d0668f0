/*
 * Turns cut-layer outlines into a JSON form of "subpaths", each a list "n" of nodes plus a closed
 * flag "c". Each node has an anchor "p" and optional incoming and outgoing curve handles "i" and
 * "o". Outlines can come from existing JSON whose points are [x,y] arrays or {x,y} objects, from
 * SVG path strings, or from XAML PathGeometry objects. Both builders record a bounding box over
 * every anchor and control they see and then map coordinates into the 0..1 range of that box. The
 * SVG builder skips this mapping when asked to. SaveCutLayers and RuntimeCutLayer use these
 * converters to fill the Path fields of CutLayerDto objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Composition;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT.Interop;
using CoreDrawing = System.Drawing;
using Rect = Windows.Foundation.Rect;
using BriroLia.Models;
using BriroLia.Views;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns null when the node is not a JSON object or has no such property; otherwise the point
    /// is read in either accepted form.
    /// </summary>
    private static (double X, double Y)? PointElement(JsonElement node, string property)
    {
        return node.ValueKind == JsonValueKind.Object && node.TryGetProperty(property, out JsonElement point) ? ReadPointAny(point) : null;
    }

    private static (double X, double Y)? ReadPointAny(JsonElement point)
    {
        // The array form needs at least two numeric elements, and any extra elements are ignored.
        // Failing that, an object with numeric "x" and "y" is accepted. Anything else gives null.
        if (point.ValueKind == JsonValueKind.Array && point.GetArrayLength() >= 2 && point[0].ValueKind == JsonValueKind.Number && point[1].ValueKind == JsonValueKind.Number)
        {
            return (point[0].GetDouble(), point[1].GetDouble());
        }
        return point.ValueKind == JsonValueKind.Object
            && point.TryGetProperty("x", out JsonElement x)
            && point.TryGetProperty("y", out JsonElement y)
            && x.ValueKind == JsonValueKind.Number
            && y.ValueKind == JsonValueKind.Number
                ? (x.GetDouble(), y.GetDouble())
                : null;
    }

    /// <summary>
    /// Rebuilds the outline so every point is written as [x,y] when asArray is true, or as
    /// {"x","y"} otherwise. Subpaths without an "n" array are dropped, and so are nodes without a
    /// readable "p". Handles are kept only when readable. Other properties on the path, its
    /// subpaths or its nodes are not carried into the result.
    /// </summary>
    internal static JsonElement? ConvertCutPathPoints(JsonElement path, bool asArray)
    {
        // The boxed double[] serializes as a two-element JSON array, and the dictionary as an
        // object with keys x and y.
        static object MakePoint(double x, double y, bool asArrayValue)
            => asArrayValue ? (object)new[] { x, y } : new Dictionary<string, double> { ["x"] = x, ["y"] = y };

        // Input that is not an object with a "subpaths" array is handed back unchanged rather than
        // converted.
        if (path.ValueKind != JsonValueKind.Object || !path.TryGetProperty("subpaths", out JsonElement subpaths) || subpaths.ValueKind != JsonValueKind.Array)
        {
            return path;
        }

        var converted = new List<object?>();
        foreach (JsonElement subpath in subpaths.EnumerateArray())
        {
            if (!subpath.TryGetProperty("n", out JsonElement nodes) || nodes.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            var convertedNodes = new List<object>();
            foreach (JsonElement node in nodes.EnumerateArray())
            {
                (double X, double Y)? p = PointElement(node, "p");
                if (!p.HasValue) continue;
                var item = new Dictionary<string, object>
                {
                    ["p"] = MakePoint(p.Value.X, p.Value.Y, asArray)
                };
                (double X, double Y)? i = PointElement(node, "i");
                if (i.HasValue) item["i"] = MakePoint(i.Value.X, i.Value.Y, asArray);
                (double X, double Y)? o = PointElement(node, "o");
                if (o.HasValue) item["o"] = MakePoint(o.Value.X, o.Value.Y, asArray);
                convertedNodes.Add(item);
            }

            // Closed is the default: only a literal JSON false gives an open subpath. A missing
            // "c", true, or any other value kind, such as 0 or a string, counts as closed.
            bool closed = !subpath.TryGetProperty("c", out JsonElement closedElement) || closedElement.ValueKind != JsonValueKind.False;
            converted.Add(new Dictionary<string, object?>
            {
                ["n"] = convertedNodes,
                ["c"] = closed
            });
        }

        // The result has only the "subpaths" key, with each node holding "p" plus whichever of "i"
        // and "o" were present.
        return JsonSerializer.SerializeToElement(new Dictionary<string, object?> { ["subpaths"] = converted });
    }

    /// <summary>
    /// Copies each layer of the sticker into a DTO for saving, with path points written as arrays.
    /// The shape is kept only for layers whose normalized kind is "shape". Layers whose converted
    /// Path is null are filtered out after mapping, so they do not appear in the saved list.
    /// </summary>
    private static List<CutLayerDto> SaveCutLayers(StickerItem sticker)
    {
        return sticker.CutLayers
            .Select(layer =>
            {
                // NormalizeCutLayer runs before any field is read, so the copy takes its values
                // after normalization.
                NormalizeCutLayer(layer);
                return new CutLayerDto
            {
                Id = layer.Id,
                Name = layer.Name,
                Kind = NormalizeCutLayerKind(layer.Kind),
                Path = layer.Path is { } path ? ConvertCutPathPoints(path, true) : null,
                Visible = layer.Visible,
                PerfCut = layer.PerfCut,
                DieCut = layer.DieCut,
                CutMarginMM = layer.CutMarginMM,
                AppliesCutMargin = layer.AppliesCutMargin,
                CornerRadiusMM = layer.CornerRadiusMM,
                Shape = NormalizeCutLayerKind(layer.Kind) == "shape" ? layer.Shape : null,
                MergeSingleOutline = layer.MergeSingleOutline,
                MergedOutlinePath = layer.MergedOutlinePath is { } mergedOutlinePath
                    ? ConvertCutPathPoints(mergedOutlinePath, true)
                    : null
                };
            })
            .Where(layer => layer.Path.HasValue)
            .ToList();
    }

    /// <summary>
    /// Builds a visible layer straight from SVG path data, storing the same string in both PathData
    /// and SvgPathData and parsing it into Path. Blank or unparseable data leaves Path null. A
    /// shape-kind layer with no shape given gets CutShapeDto.Star(5, 0.48).
    /// </summary>
    private static CutLayerDto RuntimeCutLayer(
        string name,
        string kind,
        string? pathData,
        double? cutMarginMm,
        bool appliesCutMargin,
        bool perfCut = false,
        CutShapeDto? shape = null)
    {
        var layer = new CutLayerDto
        {
            Name = name,
            Kind = kind,
            Shape = NormalizeCutLayerKind(kind) == "shape"
                ? shape ?? CutShapeDto.Star(5, 0.48)
                : null,
            Visible = true,
            PathData = pathData,
            SvgPathData = pathData,
            Path = SvgPathToMacCutPath(
                pathData,
                normalizeToBounds: NormalizeCutPathToBounds(kind)),
            CutMarginMM = cutMarginMm,
            AppliesCutMargin = appliesCutMargin,
            PerfCut = perfCut
        };
        NormalizeCutLayer(layer);
        return layer;
    }

    /// <summary>
    /// Kinds whose normalized name is imageTrace, svg or path keep their raw SVG coordinates. Every
    /// other kind is mapped into the unit box.
    /// </summary>
    private static bool NormalizeCutPathToBounds(string kind)
    {
        var normalized = NormalizeCutLayerKind(kind);
        return normalized != "imageTrace" && normalized != "svg" && normalized != "path";
    }

    /// <summary>
    /// Walks the tokens as SVG path commands M, L, H, V, C, S, Q, T, A and Z, in upper or lower
    /// case. A command letter stays in force, so extra numbers repeat it. It returns null for blank
    /// input, numbers before any command, an unknown letter, a malformed or missing number, or a
    /// path that yields no nodes.
    /// </summary>
    private static JsonElement? SvgPathToMacCutPath(string? pathData, bool normalizeToBounds = true)
    {
        if (string.IsNullOrWhiteSpace(pathData)) return null;
        var subpaths = new List<(List<MacCutNode> Nodes, bool Closed)>();
        var nodes = new List<MacCutNode>();
        var tokens = SvgTokens(pathData).ToList();
        int index = 0;
        // The bounds start at opposite extremes; if no point ever updates them, the check after
        // parsing returns null.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        // cx and cy hold the current point, sx and sy the start of the subpath that Z returns to,
        // and lastControl the control point used by S and T reflections.
        double cx = 0, cy = 0, sx = 0, sy = 0, lastControlX = 0, lastControlY = 0;
        bool lastWasCurve = false, lastWasQuadratic = false;
        string command = "";
        // Any one-letter token counts as a command; numbers never take that form.
        bool IsCommand(string token) => token.Length == 1 && char.IsLetter(token[0]);

        try
        {
            while (index < tokens.Count)
            {
                if (IsCommand(tokens[index]))
                {
                    command = tokens[index++];
                }
                // A leading number with no command before it, or a number after Z, ends parsing
                // with null.
                if (string.IsNullOrEmpty(command)) return null;

                bool relative = char.IsLower(command[0]);
                char op = char.ToUpperInvariant(command[0]);
                switch (op)
                {
                    case 'M':
                    {
                        // A move flushes any nodes gathered so far as an open subpath before
                        // starting a new one.
                        Subpath();
                        double x = Number(), y = Number();
                        // A relative m adds the current point, which is (0,0) for the first move,
                        // so a leading m acts like M.
                        if (relative) { x += cx; y += cy; }
                        nodes.Add(new MacCutNode(x, y));
                        Bounds(x, y);
                        cx = sx = x; cy = sy = y;
                        lastWasCurve = lastWasQuadratic = false;
                        // Coordinate pairs after a move are implicit line-tos: "M 0 0 10 10" draws
                        // a line to (10,10).
                        command = relative ? "l" : "L";
                        break;
                    }
                    case 'L':
                    {
                        double x = Number(), y = Number();
                        if (relative) { x += cx; y += cy; }
                        nodes.Add(new MacCutNode(x, y));
                        Bounds(x, y);
                        cx = x; cy = y;
                        lastWasCurve = lastWasQuadratic = false;
                        break;
                    }
                    case 'H':
                    {
                        double x = Number();
                        if (relative) x += cx;
                        nodes.Add(new MacCutNode(x, cy));
                        Bounds(x, cy);
                        cx = x;
                        lastWasCurve = lastWasQuadratic = false;
                        break;
                    }
                    case 'V':
                    {
                        double y = Number();
                        if (relative) y += cy;
                        nodes.Add(new MacCutNode(cx, y));
                        Bounds(cx, y);
                        cy = y;
                        lastWasCurve = lastWasQuadratic = false;
                        break;
                    }
                    case 'C':
                    {
                        // The first control becomes the outgoing handle of the previous node, and
                        // the second becomes the incoming handle of the new end node.
                        double c1x = Number(), c1y = Number(), c2x = Number(), c2y = Number(), x = Number(), y = Number();
                        if (relative) { c1x += cx; c1y += cy; c2x += cx; c2y += cy; x += cx; y += cy; }
                        if (nodes.Count > 0)
                        {
                            int last = nodes.Count - 1;
                            MacCutNode node = nodes[^1];
                            node.o = new MacPoint(c1x, c1y);
                            nodes[last] = node;
                        }
                        nodes.Add(new MacCutNode(new MacPoint(x, y), new MacPoint(c2x, c2y)));
                        Bounds(c1x, c1y); Bounds(c2x, c2y); Bounds(x, y);
                        lastControlX = c2x; lastControlY = c2y; lastWasCurve = true; lastWasQuadratic = false;
                        cx = x; cy = y;
                        break;
                    }
                    case 'S':
                    {
                        double c2x = Number(), c2y = Number(), x = Number(), y = Number();
                        if (relative) { c2x += cx; c2y += cy; x += cx; y += cy; }
                        // The first control reflects the previous second control through the
                        // current point. At (10,10) with a previous control of (8,6), c1 is
                        // (12,14). After a non-C/S command it falls back to the current point.
                        double c1x = lastWasCurve ? 2 * cx - lastControlX : cx;
                        double c1y = lastWasCurve ? 2 * cy - lastControlY : cy;
                        if (nodes.Count > 0)
                        {
                            int last = nodes.Count - 1;
                            MacCutNode node = nodes[^1];
                            node.o = new MacPoint(c1x, c1y);
                            nodes[last] = node;
                        }
                        nodes.Add(new MacCutNode(new MacPoint(x, y), new MacPoint(c2x, c2y)));
                        Bounds(c1x, c1y); Bounds(c2x, c2y); Bounds(x, y);
                        lastControlX = c2x; lastControlY = c2y; lastWasCurve = true; lastWasQuadratic = false;
                        cx = x; cy = y;
                        break;
                    }
                    case 'Q':
                    {
                        double q1x = Number(), q1y = Number(), x = Number(), y = Number();
                        if (relative) { q1x += cx; q1y += cy; x += cx; y += cy; }
                        // The quadratic is raised to a cubic by moving two thirds toward the
                        // control point. From (0,0) to (6,0) with control (3,3), the out handle is
                        // (2,2) and the in handle (4,2).
                        MacPoint outControl = new MacPoint(cx + 2.0 / 3.0 * (q1x - cx), cy + 2.0 / 3.0 * (q1y - cy));
                        MacPoint inControl = new MacPoint(x + 2.0 / 3.0 * (q1x - x), y + 2.0 / 3.0 * (q1y - y));
                        if (nodes.Count > 0)
                        {
                            int last = nodes.Count - 1;
                            MacCutNode node = nodes[^1];
                            node.o = outControl;
                            nodes[last] = node;
                        }
                        nodes.Add(new MacCutNode(new MacPoint(x, y), inControl));
                        // The bounds take the quadratic control rather than the derived cubic
                        // handles, which lie between it and the endpoints.
                        Bounds(q1x, q1y); Bounds(x, y);
                        // The quadratic control is stored, not the cubic handles, because T
                        // reflects the quadratic control.
                        lastControlX = q1x; lastControlY = q1y; lastWasCurve = false; lastWasQuadratic = true;
                        cx = x; cy = y;
                        break;
                    }
                    case 'T':
                    {
                        double x = Number(), y = Number();
                        if (relative) { x += cx; y += cy; }
                        // T reflects the previous quadratic control, which is why Q and T keep it
                        // in lastControlX/lastControlY while C and S keep their second control
                        // there instead.
                        double qx = lastWasQuadratic ? 2 * cx - lastControlX : cx;
                        // Without a preceding Q or T the control is the current point, so the
                        // cubic handles collapse onto the segment and it draws straight.
                        double qy = lastWasQuadratic ? 2 * cy - lastControlY : cy;
                        MacPoint outControl = new MacPoint(cx + 2.0 / 3.0 * (qx - cx), cy + 2.0 / 3.0 * (qy - cy));
                        MacPoint inControl = new MacPoint(x + 2.0 / 3.0 * (qx - x), y + 2.0 / 3.0 * (qy - y));
                        if (nodes.Count > 0)
                        {
                            int last = nodes.Count - 1;
                            MacCutNode node = nodes[^1];
                            node.o = outControl;
                            nodes[last] = node;
                        }
                        nodes.Add(new MacCutNode(new MacPoint(x, y), inControl));
                        Bounds(qx, qy); Bounds(x, y);
                        lastControlX = qx; lastControlY = qy; lastWasCurve = false; lastWasQuadratic = true;
                        cx = x; cy = y;
                        break;
                    }
                    case 'A':
                    {
                        // Rotation and both flags are read only to consume their tokens. The arc
                        // is stored as a plain corner node at its endpoint.
                        double rx = Number(), ry = Number(), rotation = Number(), large = Number(), sweep = Number(), x = Number(), y = Number();
                        _ = rotation; _ = large; _ = sweep;
                        if (relative) { x += cx; y += cy; }
                        nodes.Add(new MacCutNode(x, y));
                        // The box is widened by rx and ry around both the start and the end, so
                        // that an arc bulging past its endpoints still fits.
                        Bounds(cx - rx, cy - ry); Bounds(cx + rx, cy + ry); Bounds(x - rx, y - ry); Bounds(x + rx, y + ry); Bounds(x, y);
                        cx = x; cy = y;
                        lastWasCurve = lastWasQuadratic = false;
                        break;
                    }
                    case 'Z':
                        // Z stores the gathered nodes as a closed subpath, and the pen returns to
                        // the subpath start.
                        Subpath(true);
                        cx = sx; cy = sy;
                        lastWasCurve = lastWasQuadratic = false;
                        // Numbers after Z need a new command letter; without one the path is
                        // invalid.
                        command = "";
                        break;
                    // Any letter outside the supported set makes the whole path invalid.
                    default:
                        return null;
                }
            }
        }
        catch
        {
            // Number() throws on a malformed token or on reading past the last token, as in "L 5",
            // and that failure becomes null here.
            return null;
        }

        // Flushes the last subpath when the path does not end with Z; such a subpath is marked
        // open.
        Subpath();
        if (subpaths.Count == 0 || minX == double.MaxValue) return null;
        // Clamping to 1e-9 prevents division by zero. For a flat horizontal line every y maps to
        // 0.
        double width = Math.Max(1e-9, maxX - minX), height = Math.Max(1e-9, maxY - minY);
        // Nodes without handles serialize i and o as null rather than leaving them out.
        return JsonSerializer.SerializeToElement(new
        {
            subpaths = subpaths.Select(s => new
            {
                n = s.Nodes.Select(node => new
                {
                    p = ScalePoint(node.p),
                    i = node.i is { } inPoint ? ScalePoint(inPoint) : (MacPoint?)null,
                    o = node.o is { } outPoint ? ScalePoint(outPoint) : (MacPoint?)null
                }),
                c = s.Closed
            })
        });

        void Bounds(double x, double y)
        {
            minX = Math.Min(minX, x); minY = Math.Min(minY, y); maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
        }
        void Subpath(bool closed = false)
        {
            // The nodes are copied and the list replaced, so a move straight after another move or
            // Z adds no empty subpath.
            if (nodes.Count > 0) subpaths.Add((nodes.ToList(), closed));
            nodes = new List<MacCutNode>();
        }
        // Invariant culture makes "1.5" parse the same in every locale.
        double Number() => double.Parse(tokens[index++], NumberStyles.Float, CultureInfo.InvariantCulture);
        // With minX 10 and width 20, an x of 20 maps to 0.5. When normalizeToBounds is false,
        // points pass through unchanged.
        MacPoint ScalePoint(MacPoint point) => normalizeToBounds
            ? new MacPoint((point.x - minX) / width, (point.y - minY) / height)
            : point;
    }

    /// <summary>
    /// Produces the same subpath JSON from a XAML geometry, built by BuildCutGeometry or else
    /// TryLoadPathGeometry. Anything other than a PathGeometry gives null. Unlike the SVG builder,
    /// it always maps into the unit bounding box.
    /// </summary>
    private static JsonElement? GeometryToMacCutPath(string? pathData)
    {
        if (string.IsNullOrWhiteSpace(pathData)) return null;
        PathGeometry? geometryUnwrapped = (BuildCutGeometry(pathData) ?? TryLoadPathGeometry(pathData)) as PathGeometry;
        if (geometryUnwrapped is null) return null;

        var subpaths = new List<(List<MacCutNode> Nodes, bool Closed)>();
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;

        void Bounds(Point point)
        {
            minX = Math.Min(minX, point.X); minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X); maxY = Math.Max(maxY, point.Y);
        }

        // Each figure seeds its node list with the start point and keeps its own IsClosed flag as
        // the subpath's closed state.
        foreach (PathFigure figure in geometryUnwrapped.Figures)
        {
            var nodes = new List<MacCutNode>();
            nodes.Add(new MacCutNode(figure.StartPoint.X, figure.StartPoint.Y));
            Bounds(figure.StartPoint);
            foreach (PathSegment segment in figure.Segments)
            {
                switch (segment)
                {
                    case LineSegment line:
                        nodes.Add(new MacCutNode(line.Point.X, line.Point.Y));
                        Bounds(line.Point);
                        break;
                    // Point1 is the outgoing handle of the previous node, Point2 the incoming
                    // handle of the new node, and Point3 its anchor.
                    case BezierSegment bezier:
                        if (nodes.Count > 0)
                        {
                            int last = nodes.Count - 1;
                            MacCutNode node = nodes[^1];
                            node.o = new MacPoint(bezier.Point1.X, bezier.Point1.Y);
                            nodes[last] = node;
                        }
                        nodes.Add(new MacCutNode(new MacPoint(bezier.Point3.X, bezier.Point3.Y), new MacPoint(bezier.Point2.X, bezier.Point2.Y)));
                        Bounds(bezier.Point1); Bounds(bezier.Point2); Bounds(bezier.Point3);
                        break;
                    // Each point becomes a corner node with no handles.
                    case PolyLineSegment poly:
                        foreach (Point point in poly.Points)
                        {
                            nodes.Add(new MacCutNode(point.X, point.Y));
                            Bounds(point);
                        }
                        break;
                    case PolyBezierSegment poly:
                        // Points are taken three at a time as control, control and end; one or two
                        // trailing points are ignored.
                        for (int i = 0; i + 2 < poly.Points.Count; i += 3)
                        {
                            Point c1 = poly.Points[i], c2 = poly.Points[i + 1], p = poly.Points[i + 2];
                            if (nodes.Count > 0)
                            {
                                int last = nodes.Count - 1;
                                MacCutNode node = nodes[^1];
                                node.o = new MacPoint(c1.X, c1.Y);
                                nodes[last] = node;
                            }
                            nodes.Add(new MacCutNode(new MacPoint(p.X, p.Y), new MacPoint(c2.X, c2.Y)));
                            Bounds(c1); Bounds(c2); Bounds(p);
                        }
                        break;
                    // An arc keeps only its endpoint as a corner, and here the bounds grow by that
                    // endpoint alone.
                    case ArcSegment arc:
                        nodes.Add(new MacCutNode(arc.Point.X, arc.Point.Y));
                        Bounds(arc.Point);
                        break;
                    case QuadraticBezierSegment quadratic:
                        // Uses the same two-thirds quadratic-to-cubic conversion as the SVG Q
                        // command, with the previous anchor as the start.
                        if (nodes.Count > 0)
                        {
                            int last = nodes.Count - 1;
                            MacPoint p0 = nodes[^1].p;
                            MacPoint c1 = new MacPoint(p0.x + 2.0 / 3.0 * (quadratic.Point1.X - p0.x), p0.y + 2.0 / 3.0 * (quadratic.Point1.Y - p0.y));
                            MacPoint c2 = new MacPoint(quadratic.Point2.X + 2.0 / 3.0 * (quadratic.Point1.X - quadratic.Point2.X), quadratic.Point2.Y + 2.0 / 3.0 * (quadratic.Point1.Y - quadratic.Point2.Y));
                            MacCutNode node = nodes[^1];
                            node.o = c1;
                            nodes[last] = node;
                            nodes.Add(new MacCutNode(new MacPoint(quadratic.Point2.X, quadratic.Point2.Y), c2));
                            // As in the SVG builder, the bounds use the quadratic control rather
                            // than the derived cubic handles.
                            Bounds(quadratic.Point1); Bounds(quadratic.Point2);
                        }
                        break;
                }
            }
            if (nodes.Count > 0)
            {
                subpaths.Add((nodes, figure.IsClosed));
            }
        }

        // Segment types not matched above add nothing, but every figure's start node still updates
        // the bounds.
        if (subpaths.Count == 0 || minX == double.MaxValue) return null;
        // The same 1e-9 clamp as in the SVG builder keeps flat outlines from dividing by zero.
        double width = Math.Max(1e-9, maxX - minX);
        double height = Math.Max(1e-9, maxY - minY);

        MacPoint SerializePoint(MacPoint point) => new MacPoint(
            (point.x - minX) / width,
            (point.y - minY) / height);
        return JsonSerializer.SerializeToElement(new
        {
            subpaths = subpaths.Select(subpath => new
            {
                n = subpath.Nodes.Select(node => new
                {
                    p = SerializePoint(node.p),
                    i = node.i is { } inControl ? SerializePoint(inControl) : (MacPoint?)null,
                    o = node.o is { } outControl ? SerializePoint(outControl) : (MacPoint?)null
                }),
                c = subpath.Closed
            })
        });
    }
}
