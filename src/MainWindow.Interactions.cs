/*
 * Handles pointer editing of cut-path nodes on the sheet canvas: marquee selection of nodes, a
 * bounding box whose corner, rotate and centre handles scale, rotate or move the selected nodes,
 * hit tests for the transform handles of other placements and image layers, drawing of the image
 * transform overlay, and conversion between screen, view and sheet coordinates. Node coordinates
 * are normalized 0..1 within the placement's box, whose top-left is the placement centre minus
 * half its converted size, so most methods first map them into placement-local DIP. A box drag
 * needs BeginBBoxDrag before DragEditBBox: the first fills the _bbox fields and the _bboxSnap
 * snapshot, and the second returns at once while _bboxSnap is null. Zoom and pan are shared by the
 * hit tests, which divide pixel sizes by zoom floored at MinZoom.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using BriroLia.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Windows.Foundation;
using Windows.System;
using Windows.UI;


namespace BriroLia;

public sealed partial class MainWindow
{
    /// <summary>
    /// Replaces the node selection with the selected-path nodes whose world position lies inside
    /// the marquee; with no edited placement nothing changes. Each normalized node is mapped to
    /// local DIP and then to world before the test. For example, width 200 DIP and placement.X 300
    /// give left 200, so node X 0.25 maps to local 250.
    /// </summary>
    private void FinishMarquee(Point end)
    {
        PlacementItem? placement = EditedPlacement();
        if (placement is null) return;
        double widthDip = MmToDip(placement.WidthMm);
        double heightDip = MmToDip(placement.HeightMm);
        double left = placement.X - widthDip / 2.0;
        double top = placement.Y - heightDip / 2.0;
        // Min and max make the test work whichever way the marquee was dragged; edges count as
        // inside.
        double minX = Math.Min(_editMarqueeStart.X, end.X);
        double minY = Math.Min(_editMarqueeStart.Y, end.Y);
        double maxX = Math.Max(_editMarqueeStart.X, end.X);
        double maxY = Math.Max(_editMarqueeStart.Y, end.Y);
        // Clearing first makes a marquee replace the selection rather than extend it.
        _selectedNodeIds.Clear();
        foreach (CutPathNodeItem n in State.SelectedCutPathNodes)
        {
            Point world = PlacementPointToWorld(placement,
                new Point(left + n.X * widthDip, top + n.Y * heightDip));
            if (world.X >= minX && world.X <= maxX && world.Y >= minY && world.Y <= maxY)
                _selectedNodeIds.Add((n.SubpathIndex, n.NodeIndex));
        }
        // The single selected node becomes the first caught node in SelectedCutPathNodes order, or
        // null when none was caught.
        State.SelectedCutPathNode = State.SelectedCutPathNodes.FirstOrDefault(n => _selectedNodeIds.Contains((n.SubpathIndex, n.NodeIndex)));
        SheetCanvasControl?.Invalidate();
    }

    private void DrawEditMarquee(CanvasDrawingSession ds)
    {
        // Draws only while a marquee is active, spanning from the start point to the current
        // pointer.
        if (!_editMarquee) return;
        double x = Math.Min(_editMarqueeStart.X, _editMarqueeCur.X);
        double y = Math.Min(_editMarqueeStart.Y, _editMarqueeCur.Y);
        double w = Math.Abs(_editMarqueeCur.X - _editMarqueeStart.X);
        double h = Math.Abs(_editMarqueeCur.Y - _editMarqueeStart.Y);
        var rect = new Rect(x, y, w, h);
        ds.FillRectangle(rect, Color.FromArgb(24, 246, 0, 195));
        // s is the inverse of zoom, with zoom floored at MinZoom. At zoom 2, s is 0.5, so the
        // stroke is 0.5 units and the dashes are 2 and 1.5 units.
        float s = (float)(1.0 / Math.Max(MinZoom, zoom));
        ds.DrawRectangle(rect, CutKissColor, s, new CanvasStrokeStyle { CustomDashStyle = [4f * s, 3f * s] });
    }

    // --- bounding box / transform --------------------------------------
    // Bounding-box drag state (BeginBBoxDrag .. release), in placement-local DIP.
    private Vector2 _bboxCenter;
    /// <summary>
    /// Pointer position at drag start, in placement-local DIP.
    /// </summary>
    private Point _bboxStartPointer;
    /// <summary>
    /// Starting position of the grabbed corner; set only for a corner drag when bounds resolve.
    /// </summary>
    private Point _bboxStartHandle;
    /// <summary>
    /// Corner opposite the grabbed one, kept fixed while a corner scales.
    /// </summary>
    private Point _bboxAnchor;
    /// <summary>
    /// Distance from the centre to the starting pointer, floored at 1; the denominator of the
    /// locked uniform scale.
    /// </summary>
    private double _bboxStartDist;
    /// <summary>
    /// Angle of the starting pointer around the centre; rotation subtracts it, so the drag starts
    /// at zero turn.
    /// </summary>
    private double _bboxStartAngle;
    // The selected nodes as they were when the drag began; null when no box drag runs.
    private List<(CutPathNodeItem Node, double X, double Y, double? InX, double? InY, double? OutX, double? OutY)>? _bboxSnap;

    // The handle set is in the selected object's local (rotation-corrected) frame.
    private bool TryEditBoundsLocal(BriroLia.Models.PlacementItem placement,
        out double l, out double t, out double r, out double b)
    {
        // Outside path editing, the selected cut layer's whole path gives the box. Otherwise the
        // box covers the selected nodes together with their in and out handles.
        if (!State.IsPathEditing
            && TryResolvedSelectedCutLayerBoundsLocal(placement, out l, out t, out r, out b))
            return true;

        double w = MmToDip(placement.WidthMm), h = MmToDip(placement.HeightMm);
        double left = placement.X - w / 2.0, top = placement.Y - h / 2.0;
        // Sentinels that the first point replaces. With no nodes they remain in the out values,
        // and the method returns false.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        bool any = false;
        // Maps a normalized point into local DIP and widens the running bounds.
        void Inc(double nx, double ny)
        {
            double x = left + nx * w, y = top + ny * h;
            minX = Math.Min(minX, x); minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
            any = true;
        }
        foreach (CutPathNodeItem n in State.SelectedCutPathNodes)
        {
            Inc(n.X, n.Y);
            if (n.InX.HasValue && n.InY.HasValue) Inc(n.InX.Value, n.InY.Value);
            if (n.OutX.HasValue && n.OutY.HasValue) Inc(n.OutX.Value, n.OutY.Value);
        }
        l = minX; t = minY; r = maxX; b = maxY;
        // Also false for a zero-width or zero-height box, such as a single node or nodes on one
        // vertical line; callers then show no box.
        return any && maxX > minX && maxY > minY;
    }

    private bool TryResolvedSelectedCutLayerBoundsLocal(
        BriroLia.Models.PlacementItem placement,
        out double l,
        out double t,
        out double r,
        out double b)
    {
        // Every failure returns false with all four bounds at zero.
        l = t = r = b = 0;
        Guid? selectedId = State.SelectedCutLayer?.Id;
        if (selectedId is null) return false;
        // The layer must belong to this placement; a selected layer from another placement gives
        // false.
        CutLayerDto? cutLayer = placement.CutLayers.FirstOrDefault(cutLayer => cutLayer.Id == selectedId);
        if (cutLayer is null) return false;
        JsonElement? path = ModifiedPathForLayer(cutLayer, placement.WidthMm, placement.HeightMm);
        if (path is null) return false;

        using JsonDocument doc = JsonDocument.Parse(path.Value.GetRawText());
        if (!TryCutPathNormalizedBounds(doc.RootElement, out double normalizedL, out double normalizedT,
            out double normalizedR, out double normalizedB))
            return false;

        double w = MmToDip(placement.WidthMm), h = MmToDip(placement.HeightMm);
        double left = placement.X - w / 2.0, top = placement.Y - h / 2.0;
        l = left + normalizedL * w;
        t = top + normalizedT * h;
        r = left + normalizedR * w;
        b = top + normalizedB * h;
        return r > l && b > t;
    }

    /// <summary>
    /// Reads an object with a "subpaths" array whose entries hold an "n" node array; each node's
    /// "p", "i" and "o" points widen the bounds. Entries without an "n" array and absent points are
    /// skipped. Returns false when "subpaths" is missing or no points were found, or when the
    /// extent is zero.
    /// </summary>
    private static bool TryCutPathNormalizedBounds(JsonElement path,
        out double minX, out double minY, out double maxX, out double maxY)
    {
        minX = double.MaxValue;
        minY = double.MaxValue;
        maxX = double.MinValue;
        maxY = double.MinValue;
        bool any = false;
        if (!path.TryGetProperty("subpaths", out JsonElement subpaths)
            || subpaths.ValueKind != JsonValueKind.Array)
            return false;

        foreach (JsonElement subpath in subpaths.EnumerateArray())
        {
            if (!subpath.TryGetProperty("n", out JsonElement nodes)
                || nodes.ValueKind != JsonValueKind.Array)
                continue;
            foreach (JsonElement node in nodes.EnumerateArray())
            {
                foreach (string prop in (string[])["p", "i", "o"])
                {
                    (double X, double Y)? point = PointElement(node, prop);
                    if (point is null) continue;
                    minX = Math.Min(minX, point.Value.X);
                    minY = Math.Min(minY, point.Value.Y);
                    maxX = Math.Max(maxX, point.Value.X);
                    maxY = Math.Max(maxY, point.Value.Y);
                    any = true;
                }
            }
        }
        return any && maxX > minX && maxY > minY;
    }

    /// <summary>
    /// Yields the four corners pushed outward by outset, numbered 0 to 3 clockwise from top-left;
    /// BeginBBoxDrag relies on this numbering to pick the grabbed and anchor corners.
    /// </summary>
    private static IEnumerable<(int Handle, double X, double Y)> BBoxHandlePoints(
        double l, double t, double r, double b, double outset)
    {
        l -= outset; t -= outset; r += outset; b += outset;
        yield return (0, l, t);
        yield return (1, r, t);
        yield return (2, r, b);
        yield return (3, l, b);
    }

    /// <summary>
    /// Returns 4 for the rotate knob, 5 for the centre move handle, 0 to 3 for corners, or -1. The
    /// knob is tested first, then the centre, then the corners, so overlapping tolerance squares
    /// resolve in that order. The pointer is mapped to local space first, so a rotated placement
    /// hit-tests in its own frame.
    /// </summary>
    private int HitTestBBoxHandle(Point pt, out Vector2 center)
    {
        center = default;
        BriroLia.Models.PlacementItem? placement = EditedPlacement();
        if (placement is null) return -1;
        pt = PlacementPointToLocal(placement, pt);
        if (!TryEditBoundsLocal(placement, out double l, out double t, out double r, out double b)) return -1;
        // The pixel sizes are divided by zoom; at zoom 2 the outset is 3 units, the tolerance 5
        // and the knob offset 13.
        double inv = 1 / Math.Max(MinZoom, zoom);
        double outset = 6.0 * inv;
        double tol = 10.0 * inv;
        center = new Vector2((float)((l + r) / 2), (float)((t + b) / 2));
        // This is simply (l + r) / 2. The knob sits the outset plus 26 / zoom above the box top.
        double midTopX = (l - outset + r + outset) / 2;
        double midTopY = t - outset - 26 * inv;
        if (Math.Abs(pt.X - midTopX) <= tol && Math.Abs(pt.Y - midTopY) <= tol) return 4;
        if (Math.Abs(pt.X - center.X) <= tol && Math.Abs(pt.Y - center.Y) <= tol) return 5;
        foreach (var (h, hx, hy) in BBoxHandlePoints(l, t, r, b, outset))
            if (Math.Abs(pt.X - hx) <= tol && Math.Abs(pt.Y - hy) <= tol) return h;
        return -1;
    }

    /// <summary>
    /// Like HitTestBBoxHandle but tests the plain box without outset, edges inclusive, and also
    /// returns its centre.
    /// </summary>
    private bool PointInCutLayerTransformBounds(Point pt, out Vector2 center)
    {
        center = default;
        PlacementItem? placement = EditedPlacement();
        if (placement is null) return false;
        pt = PlacementPointToLocal(placement, pt);
        if (!TryEditBoundsLocal(placement, out double l, out double t, out double r, out double b))
            return false;
        center = new Vector2((float)((l + r) / 2), (float)((t + b) / 2));
        return pt.X >= l && pt.X <= r && pt.Y >= t && pt.Y <= b;
    }

    // Snapshot the selected nodes once; the drag then scales/rotates from
    // that snapshot.
    private void BeginBBoxDrag(int handle, Vector2 center, Point pt)
    {
        // A transform grab on a blue cut: land any queued Arrow-nudge batch
        // first, so its move is its own undo step and the drag below records
        // from the post-nudge baseline instead of fusing into the batch.
        FlushNudgeActiveCutLayer();
        // Drag geometry lives in placement-local coordinates.
        PlacementItem? bboxPlacement = EditedPlacement();
        // Without an edited placement the pointer stays in world coordinates and the corner fields
        // keep their earlier values.
        if (bboxPlacement is not null) pt = PlacementPointToLocal(bboxPlacement, pt);
        _bboxHandle = handle;
        _bboxCenter = center;
        _bboxStartPointer = pt;
        // Anchor + bounds come from the selected object now.
        if (bboxPlacement is not null && TryEditBoundsLocal(
            bboxPlacement, out double l, out double t, out double r, out double b))
        {
            (Point H, Point A) pair = handle switch
            {
                0 => (new Point(l, t), new Point(r, b)), // TL drags, BR fixed
                1 => (new Point(r, t), new Point(l, b)),
                2 => (new Point(r, b), new Point(l, t)),
                3 => (new Point(l, b), new Point(r, t)),
                _ => (new Point(center.X, center.Y), new Point(center.X, center.Y)),
            };
            // For rotate and move both points are the centre; DragEditBBox reads them only for
            // corners.
            _bboxStartHandle = pair.H; _bboxAnchor = pair.A;
        }
        double gdx = pt.X - center.X, gdy = pt.Y - center.Y;
        // The floor of 1 stops a grab very near the centre from giving a huge scale for a small
        // move.
        _bboxStartDist = Math.Max(1, Math.Sqrt(gdx * gdx + gdy * gdy));
        _bboxStartAngle = Math.Atan2(gdy, gdx);
        // Each record keeps the node object plus its original coordinates. Every drag step
        // recomputes from these, so repeated moves never compound rounding or scale.
        _bboxSnap = State.SelectedCutPathNodes
            .Select(n => (n, n.X, n.Y, n.InX, n.InY, n.OutX, n.OutY)).ToList();
        // Resetting both flags defers the undo capture until the pointer passes the drag slop.
        _bboxLiveTransform = Matrix3x2.Identity;
        _editDragMoved = false;
        _editUndoCaptured = false;
    }

    private void DragEditBBox(Point pt)
    {
        // With no snapshot, no BeginBBoxDrag ran, so there is nothing to transform.
        if (_bboxSnap is null) return;
        PlacementItem? placement = EditedPlacement();
        if (placement is null) return;
        pt = PlacementPointToLocal(placement, pt);
        // Until the pointer leaves the slop, nodes stay put. The first real move captures undo
        // before any node changes.
        if (!_editDragMoved)
        {
            double mdx = pt.X - _bboxStartPointer.X, mdy = pt.Y - _bboxStartPointer.Y;
            if (!PastDragSlop(mdx, mdy)) return;
            _editDragMoved = true;
            CaptureEditUndoIfNeeded();
        }
        double w = MmToDip(placement.WidthMm);
        double h = MmToDip(placement.HeightMm);
        double left = placement.X - w / 2.0;
        double top = placement.Y - h / 2.0;

        // The pointer delta is normalized by the box size and added to each snapshot point; the
        // live transform is the same delta in DIP. For example, w 200 and a 50 DIP move give dx
        // 0.25 and a translation of 50.
        if (_bboxHandle == 5) // move
        {
            double dx = (pt.X - _bboxStartPointer.X) / w;
            double dy = (pt.Y - _bboxStartPointer.Y) / h;
            _bboxLiveTransform = Matrix3x2.CreateTranslation(
                (float)(dx * w), (float)(dy * h));
            foreach (var s in _bboxSnap)
            {
                var (n, sx, sy, six, siy, sox, soy) = s;
                n.X = sx + dx; n.Y = sy + dy;
                if (six.HasValue && siy.HasValue) { n.InX = six + dx; n.InY = siy + dy; }
                if (sox.HasValue && soy.HasValue) { n.OutX = sox + dx; n.OutY = soy + dy; }
            }
            SheetCanvasControl?.Invalidate();
            return;
        }

        // scale / rotate about the center, or about the fixed corner for corner handles
        double cx = _bboxCenter.X, cy = _bboxCenter.Y;
        double fx = 1, fy = 1, ang = 0;
        // The angle is measured around the box centre relative to the start, with the scale left
        // at 1.
        if (_bboxHandle == 4) // rotate
        {
            ang = Math.Atan2(pt.Y - cy, pt.X - cx) - _bboxStartAngle;
        }
        else if (_bboxHandle is >= 0 and <= 3)
        {
            // now is where the grabbed corner has moved. Spans measured from the anchor give
            // signed per-axis ratios, so a start span of 100 and a current span of 150 give fx
            // 1.5.
            Point now = new(_bboxStartHandle.X + pt.X - _bboxStartPointer.X,
                _bboxStartHandle.Y + pt.Y - _bboxStartPointer.Y);
            double spanStartX = _bboxStartHandle.X - _bboxAnchor.X;
            double spanStartY = _bboxStartHandle.Y - _bboxAnchor.Y;
            // Scale follows the drag freely on each axis; dragging past the
            // anchor mirrors the object.
            fx = ScaleRatio(now.X - _bboxAnchor.X, spanStartX);
            fy = ScaleRatio(now.Y - _bboxAnchor.Y, spanStartY);
            // XOR: with the lock on, Alt frees the axes; with it off, Alt makes the scale uniform.
            bool altSymmetric = (InputKeyboardSource.GetKeyStateForCurrentThread(
                VirtualKey.Menu) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
            if (State.LockAspectRatio ^ altSymmetric)
            {
                // The uniform factor is the anchor-to-corner distance over the starting diagonal,
                // clamped to 0.05..20, and has no sign, so it never mirrors. A span of (30, 40)
                // has length 50, and a current offset of (60, 80) gives factor 2.
                double srcLen = Math.Max(1e-9,
                    Math.Sqrt(spanStartX * spanStartX + spanStartY * spanStartY));
                double prjX = now.X - _bboxAnchor.X;
                double prjY = now.Y - _bboxAnchor.Y;
                fy = fx = Math.Clamp(Math.Sqrt(prjX * prjX + prjY * prjY) / srcLen,
                    0.05, 20.0);
            }
            // Corner scaling pivots on the anchor instead of the box centre.
            cx = _bboxAnchor.X; cy = _bboxAnchor.Y;
        }
        else
        {
            // Any other handle value scales about the centre: locked by the distance ratio,
            // unlocked per axis with denominators floored at 1.
            double uniform = Math.Sqrt((pt.X - cx) * (pt.X - cx) + (pt.Y - cy) * (pt.Y - cy));
            if (State.LockAspectRatio)
            {
                fy = fx = Math.Clamp(uniform / _bboxStartDist,
                    0.05, 20.0);
            }
            else
            {
                double denomX = Math.Max(1, Math.Abs(_bboxStartPointer.X - cx));
                double denomY = Math.Max(1, Math.Abs(_bboxStartPointer.Y - cy));
                fx = Math.Clamp(Math.Abs(pt.X - cx) / denomX, 0.05, 20.0);
                fy = Math.Clamp(Math.Abs(pt.Y - cy) / denomY, 0.05, 20.0);
            }
        }
        // ang is nonzero only for the rotate handle, so cos 1 and sin 0 leave scale-only drags
        // unrotated.
        double cosA = Math.Cos(ang), sinA = Math.Sin(ang);
        // Handle points change only when both of their coordinates exist, so half-set handles stay
        // as they are.
        foreach (var s in _bboxSnap)
        {
            var (n, sx, sy, six, siy, sox, soy) = s;
            (n.X, n.Y) = XP(sx, sy, cx, cy, fx, fy, cosA, sinA);
            if (six.HasValue && siy.HasValue)
            {
                var (ix, iy) = XP(six.Value, siy.Value, cx, cy, fx, fy, cosA, sinA);
                n.InX = ix; n.InY = iy;
            }
            if (sox.HasValue && soy.HasValue)
            {
                var (ox, oy) = XP(sox.Value, soy.Value, cx, cy, fx, fy, cosA, sinA);
                n.OutX = ox; n.OutY = oy;
            }
        }
        // Both cut-object resize and rotation use this same local node transform.
        _bboxLiveTransform = Matrix3x2.CreateTranslation((float)(-cx), (float)(-cy))
            * Matrix3x2.CreateScale((float)fx, (float)fy)
            * Matrix3x2.CreateRotation((float)ang)
            * Matrix3x2.CreateTranslation((float)cx, (float)cy);
        SheetCanvasControl?.Invalidate();

        // A normalized node point through the same transform as _bboxLiveTransform: to local DIP,
        // scale about (px, py), rotate, and back to the placement's 0..1 box.
        (double X, double Y) XP(double x, double y, double px, double py, double sx, double sy, double cos, double sin)
        {
            // Scales then rotates about the pivot in local DIP, then normalizes back. With w = h =
            // 100, left = top = 0, pivot (50, 50) and fx 2, x 0.75 gives dx 50 and a result of
            // 1.0.
            double dx = (left + x * w - px) * sx;
            double dy = (top + y * h - py) * sy;
            return ((px + dx * cos - dy * sin - left) / w, (py + dx * sin + dy * cos - top) / h);
        }
    }

    /// <summary>
    /// A near-zero starting span returns 1, so that axis stays unscaled. Ratios are clamped to ±20,
    /// and magnitudes below 0.05 are pushed out to ±0.05 keeping their sign; for example, -0.01
    /// becomes -0.05 and 0 becomes 0.05.
    /// </summary>
    private static double ScaleRatio(double current, double start)
    {
        if (Math.Abs(start) < 1e-9) return 1;
        double ratio = Math.Clamp(current / start, -20.0, 20.0);
        if (Math.Abs(ratio) >= 0.05) return ratio;
        return ratio < 0 ? -0.05 : 0.05;
    }

    // --- transform overlay -------------------------------------------------
    // Hit test the rotate and corner handles of selected placements that are
    // neither the image nor the cut-layer transform target.
    private (BriroLia.Models.PlacementItem Placement, ResizeHandle Handle)? HitTestHandle(Point point)
    {
        // Tolerance is 8 pixels divided by zoom. The first selected placement with a hit wins, and
        // its rotate knob, 24 / zoom above the top, is tested before its corners.
        double clampedZoom = Math.Max(MinZoom, zoom);
        double tolerance = 8 / clampedZoom;
        foreach (var placement in SelectedPlacements())
        {
            if (IsImageTransformTarget(placement) || IsCutLayerTransformTarget(placement)) continue;
            Point lp = PlacementPointToLocal(placement, point);
            Rect box = SelectionBoundsLocal(placement);
            double l = box.Left, t = box.Top, r = box.Right, b = box.Bottom;
            double midTopX = (l + r) / 2, midTopY = t - 24 / clampedZoom;
            if (Math.Abs(lp.X - midTopX) <= tolerance && Math.Abs(lp.Y - midTopY) <= tolerance)
                return (placement, ResizeHandle.Rotate);
            foreach (var (handle, hx, hy) in HandlePositions(l, t, r, b))
            {
                if (Math.Abs(lp.X - hx) > tolerance || Math.Abs(lp.Y - hy) > tolerance) continue;
                return (placement, handle);
            }
        }
        return null;
    }

    /// <summary>
    /// True only for the selected placement while its image layer is selected.
    /// </summary>
    private bool IsImageTransformTarget(BriroLia.Models.PlacementItem placement) =>
        State.ImageLayerSelected && placement.Id == State.SelectedPlacement?.Id;

    /// <summary>
    /// Requires an explicit layer selection with exactly one placement selected, and that placement
    /// must be the current one.
    /// </summary>
    private bool IsCutLayerTransformTarget(BriroLia.Models.PlacementItem placement) =>
        State.LayerExplicitlySelected
        && placement.Id == State.SelectedPlacement?.Id
        && State.SelectedPlacementIds.Count == 1;

    private void DrawImageTransformOverlay(CanvasDrawingSession ds, BriroLia.Models.PlacementItem placement, float s)
    {
        // Draws a dashed box, 9 * s corner squares and a rotate knob 24 * s above the top.
        var (width, height) = ImageEffectiveSize(placement);
        Point center = ImageCenterLocal(placement);
        // Conjugate by the raster rotation (center-pivoted, composed after the
        // placement transform already in the session).
        Matrix3x2 restore = ds.Transform;
        // The rotation about the image centre is multiplied before the existing transform, so it
        // applies in placement-local space. The transform is restored at the end so later drawing
        // is unaffected.
        ds.Transform = Matrix3x2.CreateRotation(
            (float)(placement.RasterRotationDegrees * Math.PI / 180.0),
            new System.Numerics.Vector2((float)center.X, (float)center.Y)) * restore;
        double l = center.X - width / 2, t = center.Y - height / 2;
        double r = center.X + width / 2, b = center.Y + height / 2;
        float handleSize = 9 * s;
        float half = handleSize / 2;
        ds.DrawRectangle(new Rect(l, t, width, height), ImageTransformColor, 1 * s,
            new CanvasStrokeStyle { CustomDashStyle = [4, 3] });
        foreach (var (_, hx, hy) in HandlePositions(l, t, r, b))
        {
            ds.FillRectangle((float)(hx - half), (float)(hy - half), handleSize, handleSize, Colors.White);
            ds.DrawRectangle((float)(hx - half), (float)(hy - half), handleSize, handleSize, ImageTransformColor, 1 * s);
        }
        double midTopX = (l + r) / 2, midTopY = t - 24 * s;
        ds.DrawLine((float)midTopX, (float)t, (float)midTopX, (float)midTopY, ImageTransformColor, 1 * s);
        ds.FillCircle((float)midTopX, (float)midTopY, 6 * s, Colors.White);
        ds.DrawCircle((float)midTopX, (float)midTopY, 6 * s, ImageTransformColor, 1.5f * s);
        ds.Transform = restore;
    }

    /// <summary>
    /// p is relative to the image centre, so the box is tested as half-sizes around zero, edges
    /// inclusive.
    /// </summary>
    private bool PointInImageTransformBounds(BriroLia.Models.PlacementItem placement, Point worldPoint)
    {
        // Hit-test in rotated local space so a spun bitmap's clickable box
        // matches its drawn box.
        Point p = ImagePointToLocal(placement, ImageCenterWorld(placement), worldPoint);
        var (width, height) = ImageEffectiveSize(placement);
        return Math.Abs(p.X) <= width / 2 && Math.Abs(p.Y) <= height / 2;
    }

    /// <summary>
    /// Works only when the selected placement is the image transform target. The box is centred on
    /// the origin because lp is measured from the image centre.
    /// </summary>
    private (BriroLia.Models.PlacementItem Placement, ResizeHandle Handle)? HitTestImageTransformHandle(Point point)
    {
        BriroLia.Models.PlacementItem? placement = State.SelectedPlacement;
        if (placement is null || !IsImageTransformTarget(placement)) return null;

        double clampedZoom = Math.Max(MinZoom, zoom);
        double tolerance = 8 / clampedZoom;
        var (width, height) = ImageEffectiveSize(placement);
        double l = -width / 2, t = -height / 2;
        double r = width / 2, b = height / 2;
        // Hit-test in rotated local space so handles match the spun drawn box
        // and drag locals (the drag handler uses the same local mapping).
        Point lp = ImagePointToLocal(placement, ImageCenterWorld(placement), point);
        double midTopX = (l + r) / 2, midTopY = t - 24 / clampedZoom;
        if (Math.Abs(lp.X - midTopX) <= tolerance && Math.Abs(lp.Y - midTopY) <= tolerance)
            return (placement, ResizeHandle.Rotate);
        foreach (var (handle, hx, hy) in HandlePositions(l, t, r, b))
        {
            if (Math.Abs(lp.X - hx) > tolerance || Math.Abs(lp.Y - hy) > tolerance) continue;
            return (placement, handle);
        }
        return null;
    }

    /// <summary>
    /// In landscape the sheet is turned a quarter turn. With a sheet height of 300, world (10, 20)
    /// maps to view (280, 10), and ViewToSheet maps it back.
    /// </summary>
    private Point SheetToView(double worldX, double worldY) =>
        State.CanvasLandscape
            ? new Point(SheetView.Height - worldY, worldX)
            : new Point(worldX, worldY);

    private Point ViewToSheet(double viewX, double viewY) =>
        State.CanvasLandscape
            ? new Point(viewY, SheetView.Height - viewX)
            : new Point(viewX, viewY);

    /// <summary>
    /// The view's width and height swap in landscape.
    /// </summary>
    private double ViewSheetWidth => State.CanvasLandscape ? SheetView.Height : SheetView.Width;
    private double ViewSheetHeight => State.CanvasLandscape ? SheetView.Width : SheetView.Height;

    /// <summary>
    /// Removes pan, then zoom, then maps view to sheet. At zoom 2 and pan (100, 50), screen (300,
    /// 250) becomes view (100, 100). WorldToScreen applies the same steps in reverse.
    /// </summary>
    private Point ScreenToWorld(Point screen)
    {
        Point view = new((screen.X - panX) / zoom, (screen.Y - panY) / zoom);
        return ViewToSheet(view.X, view.Y);
    }

    private Point WorldToScreen(double wx, double wy)
    {
        Point view = SheetToView(wx, wy);
        return new Point(view.X * zoom + panX, view.Y * zoom + panY);
    }

}
