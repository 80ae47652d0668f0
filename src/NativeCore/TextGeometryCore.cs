/*
 * Turns a text string into a closed vector outline for cutting. The string is laid out and
 * converted to a glyph outline with Win2D, and a ContourReceiver captures it as lists of Node. The
 * Y axis is flipped so it points up, and the outlines are merged through ContourUnionCore. The
 * contours are then optionally bent along an arc and scaled into a 0..1 box before being returned
 * as a CutPathCore with its width-to-height ratio. Each step works on the shared Node lists in
 * place or replaces them, so the order flip, union, bend, normalize is what the coordinate math
 * below assumes.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.UI.Text;

namespace BriroLia.NativeCore;

internal static class TextGeometryCore
{
    /// <summary>
    /// Returns null when the trimmed text is empty, when Win2D throws, or when no contour or no
    /// nonzero-size box is left; otherwise Aspect is the outline's width divided by its height
    /// before normalizing.
    /// </summary>
    public static (CutPathCore Path, double Aspect)? BuildOutline(
        string text, string fontFamily, double arcDegrees, ushort fontWeight = 700)
    {
        var str = (text ?? "").Trim();
        if (str.Length == 0) return null;
        List<List<Node>> contours;
        try
        {
            var device = CanvasDevice.GetSharedDevice();
            // A blank family or the literal "System" falls back to Segoe UI.
            var family = string.IsNullOrWhiteSpace(fontFamily) || fontFamily == "System" ? "Segoe UI" : fontFamily;
            using var format = new CanvasTextFormat
            {
                FontFamily = family, FontSize = 160f,
                FontWeight = new FontWeight { Weight = fontWeight },
                HorizontalAlignment = CanvasHorizontalAlignment.Left,
                VerticalAlignment = CanvasVerticalAlignment.Top,
                WordWrapping = CanvasWordWrapping.NoWrap
            };
            using var layout = new CanvasTextLayout(device, str, format, 0f, 0f);
            using var geometry = CanvasGeometry.CreateText(layout);
            var receiver = new ContourReceiver();
            geometry.SendPathTo(receiver);
            contours = receiver.Contours;
        }
        catch
        {
            return null;
        }
        if (contours.Count == 0) return null;
        foreach (var contour in contours)
            foreach (var node in contour)
            {
                // Win2D reports Y growing downward; negating it makes Y grow upward, which
                // BendContours and the sorting in UnionContours rely on.
                node.Point = new Vector2(node.Point.X, -node.Point.Y);
                if (node.InHandle.HasValue) { var v = node.InHandle.Value; node.InHandle = new Vector2(v.X, -v.Y); }
                if (node.OutHandle.HasValue) { var v = node.OutHandle.Value; node.OutHandle = new Vector2(v.X, -v.Y); }
                if (node.QuadControl.HasValue) { var v = node.QuadControl.Value; node.QuadControl = new Vector2(v.X, -v.Y); }
            }
        contours = UnionContours(contours);
        if (contours.Count == 0) return null;
        BendContours(contours, arcDegrees);
        if (!Bounds(contours, out var minX, out var minY, out var maxX, out var maxY)) return null;
        var rangeX = maxX - minX;
        var rangeY = maxY - minY;
        // Maps X to 0..1 and flips Y back so 0 is the top of the outline; it is only called after
        // the range check below, so division by zero cannot occur.
        Vector2 Normalize(Vector2 p) => new((float)((p.X - minX) / rangeX), (float)(1 - (p.Y - minY) / rangeY));
        if (rangeX <= 1e-6 || rangeY <= 1e-6) return null;
        var subpaths = new List<SubpathCore>();
        foreach (var contour in contours)
        {
            var nodes = new List<CutNodeCore>(contour.Count);
            foreach (var node in contour)
            {
                var p = Normalize(node.Point);
                var cutNode = new CutNodeCore { Point = new Pt(p.X, p.Y) };
                cutNode.InHandle = node.InHandle.HasValue ? ToPt(Normalize(node.InHandle.Value)) : null;
                cutNode.OutHandle = node.OutHandle.HasValue ? ToPt(Normalize(node.OutHandle.Value)) : null;
                if (node.QuadControl.HasValue && nodes.Count > 0)
                {
                    var c = ToPt(Normalize(node.QuadControl.Value));
                    var prev = nodes[^1];
                    // Raises a quadratic segment to a cubic: each handle lies two thirds of the
                    // way from its end point toward the quadratic control. Normalize scales each
                    // axis linearly, so converting after normalizing gives the same curve.
                    prev.OutHandle = prev.Point + (c - prev.Point) * (2.0 / 3.0);
                    cutNode.InHandle = cutNode.Point + (c - cutNode.Point) * (2.0 / 3.0);
                }
                nodes.Add(cutNode);
            }
            // Every subpath is marked closed, so the edge from the last node back to the first is
            // implicit.
            if (nodes.Count >= 2) subpaths.Add(new SubpathCore { Nodes = nodes, Closed = true });
        }
        if (subpaths.Count == 0) return null;
        return (new CutPathCore { Subpaths = subpaths }, rangeX / rangeY);
    }

    private static Pt ToPt(Vector2 v) => new(v.X, v.Y);

    /// <summary>
    /// Turns each contour into line, quadratic or cubic segments and passes them to
    /// ContourUnionCore.Union. The loops it returns are rebuilt as Node lists in which quadratics
    /// are already raised to cubic handles, so QuadControl is never set on the result.
    /// </summary>
    private static List<List<Node>> UnionContours(List<List<Node>> contours)
    {
        static Vector2 V(Pt p) => new((float)p.X, (float)p.Y);
        var segsList = new List<List<ContourUnionCore.Seg>>();
        foreach (var contour in contours)
        {
            var segs = new List<ContourUnionCore.Seg>();
            for (var i = 1; i < contour.Count; i++)
            {
                var p0 = contour[i - 1]; var p1 = contour[i];
                if (p1.QuadControl.HasValue)
                    segs.Add(new ContourUnionCore.Seg(new[] { ToPt(p0.Point), ToPt(p1.QuadControl.Value), ToPt(p1.Point) }));
                else if (p0.OutHandle.HasValue || p1.InHandle.HasValue)
                    segs.Add(new ContourUnionCore.Seg(new[] {
                        ToPt(p0.Point), ToPt(p0.OutHandle ?? p0.Point), ToPt(p1.InHandle ?? p1.Point), ToPt(p1.Point) }));
                else
                    segs.Add(new ContourUnionCore.Seg(new[] { ToPt(p0.Point), ToPt(p1.Point) }));
            }
            // Adds a closing line when the contour does not end where it began, so every segment
            // list forms a loop.
            if (contour[^1].Point != contour[0].Point)
                segs.Add(new ContourUnionCore.Seg(new[] { ToPt(contour[^1].Point), ToPt(contour[0].Point) }));
            segsList.Add(segs);
        }
        var result = new List<List<Node>>();
        foreach (var loop in ContourUnionCore.Union(segsList)
                     .OrderByDescending(l => Math.Round(l.Max(s => s.Start.Y), 3))
                     .ThenBy(l => l.Min(s => s.Start.X)))
        {
            // Rotates the loop so that it begins just after its first line segment and ends with
            // it. For example [C, L, Q] becomes [Q, C, L]; the trailing line is then skipped,
            // since the closed subpath draws it implicitly.
            var start = loop.FindIndex(s => s.Degree == 1);
            if (start >= 0) loop.AddRange(loop.Take(start + 1).ToList());
            if (start >= 0) loop.RemoveRange(0, start + 1);
            var nodes = new List<Node> { new() { Point = V(loop[0].Start) } };
            for (var i = 0; i < loop.Count; i++)
            {
                var s = loop[i];
                if (i == loop.Count - 1 && s.Degree == 1) break;
                var node = new Node { Point = V(s.End) };
                if (s.Degree == 2)
                {
                    // A quadratic segment's single control P[1] becomes two cubic handles, each
                    // two thirds of the way from an end point toward it.
                    nodes[^1].OutHandle = V(s.P[0] + (s.P[1] - s.P[0]) * (2.0 / 3.0));
                    node.InHandle = V(s.P[2] + (s.P[1] - s.P[2]) * (2.0 / 3.0));
                }
                if (s.Degree == 3)
                {
                    nodes[^1].OutHandle = V(s.P[1]);
                    node.InHandle = V(s.P[2]);
                }
                nodes.Add(node);
            }
            if (nodes.Count >= 2) result.Add(nodes);
        }
        return result;
    }

    /// <summary>
    /// Wraps the outline around a circle centered on the horizontal middle. Arcs under one degree
    /// in magnitude leave the points unchanged. The radius is at least width/π, so the text never
    /// spans more than half a circle.
    /// </summary>
    private static void BendContours(List<List<Node>> contours, double arcDegrees)
    {
        if (Math.Abs(arcDegrees) < 1 || !Bounds(contours, out var minX, out var minY, out var maxX, out _)) return;
        var angle = arcDegrees * Math.PI / 180.0;
        var width = maxX - minX;
        if (width <= 1e-6) return;
        var radius = Math.Max(width / Math.Abs(angle), width / Math.PI);
        var midX = (minX + maxX) / 2.0;
        var direction = angle >= 0 ? 1.0 : -1.0;
        Vector2 Bend(Vector2 p)
        {
            var phi = (p.X - midX) / radius;
            var dy = p.Y - minY;
            // Example: width 100 and 90° give radius ≈ 63.66; the right edge has phi ≈ 0.785, so
            // it lands at x ≈ 45 and is lifted by ≈ 18.65. A negative angle lowers the ends
            // instead. X is recentered so the middle maps to 0, and Y is measured up from the old
            // minimum.
            var bulge = direction * (radius - Math.Cos(phi) * radius);
            return new Vector2((float)(Math.Sin(phi) * radius), (float)(dy + bulge));
        }
        foreach (var contour in contours)
            foreach (var node in contour)
            {
                node.Point = Bend(node.Point);
                if (node.InHandle.HasValue) node.InHandle = Bend(node.InHandle.Value);
                if (node.OutHandle.HasValue) node.OutHandle = Bend(node.OutHandle.Value);
                if (node.QuadControl.HasValue) node.QuadControl = Bend(node.QuadControl.Value);
            }
    }

    /// <summary>
    /// Computes the box over points and handles together, so it can be larger than the drawn curve;
    /// returns false when there are no nodes.
    /// </summary>
    private static bool Bounds(List<List<Node>> contours, out double minX, out double minY, out double maxX, out double maxY)
    {
        minX = minY = double.MaxValue; maxX = maxY = double.MinValue;
        var any = false;
        foreach (var contour in contours)
            foreach (var node in contour)
                foreach (var p in Points(node))
                {
                    minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                    maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
                    any = true;
                }
        return any;
    }

    private static IEnumerable<Vector2> Points(Node node)
    {
        yield return node.Point;
        if (node.InHandle is { } a) yield return a;
        if (node.OutHandle is { } b) yield return b;
        if (node.QuadControl is { } c) yield return c;
    }

    private sealed class Node
    {
        public Vector2 Point;
        public Vector2? InHandle;
        public Vector2? OutHandle;
        /// <summary>
        /// Set when the segment arriving at this node is quadratic; Point is that segment's end.
        /// </summary>
        public Vector2? QuadControl;
    }

    private sealed class ContourReceiver : ICanvasPathReceiver
    {
        public readonly List<List<Node>> Contours = new();
        private List<Node>? _current;
        /// <summary>
        /// The current pen position, which AddCubicBezier needs to recover a quadratic control
        /// point.
        /// </summary>
        private Vector2 _pos;

        public void BeginFigure(Vector2 startPoint, CanvasFigureFill figureFill)
        {
            _current = new List<Node> { new() { Point = startPoint } };
            _pos = startPoint;
        }

        public void AddLine(Vector2 endPoint)
        {
            _current?.Add(new Node { Point = endPoint });
            _pos = endPoint;
        }

        public void AddCubicBezier(Vector2 c1, Vector2 c2, Vector2 endPoint)
        {
            // A quadratic raised to a cubic has c1 = p0 + 2/3(Q − p0), so both estimates of Q
            // agree; when they match within 1e-3 the segment is stored as a quadratic.
            var quadA = _pos + 1.5f * (c1 - _pos);
            var quadB = endPoint + 1.5f * (c2 - endPoint);
            if (Vector2.Distance(quadA, quadB) <= 1e-3f)
            {
                AddQuadraticBezier((quadA + quadB) * 0.5f, endPoint);
                return;
            }
            // Null checks skip segments that arrive outside a figure.
            if (_current is { Count: > 0 }) _current[^1].OutHandle = c1;
            _current?.Add(new Node { Point = endPoint, InHandle = c2 });
            _pos = endPoint;
        }

        public void AddQuadraticBezier(Vector2 control, Vector2 endPoint)
        {
            _current?.Add(new Node { Point = endPoint, QuadControl = control });
            _pos = endPoint;
        }

        public void AddArc(Vector2 endPoint, float radiusX, float radiusY, float rotationAngle,
            CanvasSweepDirection sweepDirection, CanvasArcSize arcSize)
        {
            // Arcs are recorded as a straight line to their end point.
            AddLine(endPoint);
        }

        public void EndFigure(CanvasFigureLoop figureLoop)
        {
            // Figures with fewer than two nodes are discarded.
            if (_current is { Count: >= 2 }) Contours.Add(_current);
            _current = null;
        }

        public void SetFilledRegionDetermination(CanvasFilledRegionDetermination filledRegionDetermination) { }
        public void SetSegmentOptions(CanvasFigureSegmentOptions figureSegmentOptions) { }
    }
}
