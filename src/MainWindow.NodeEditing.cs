/*
 * Edits the cut path of the placement being edited: dragging one node or one of its handles,
 * dragging a group of multi-selected nodes, inserting a node on a curve, freehand drawing and
 * closing subpaths, arrow-key nudges, and setting the path's box from inch values. Node
 * coordinates are normalized to the placement's unrotated box, and EditPointNormalizedRaw maps
 * pointer positions into that space. Drags store a start snapshot and apply the pointer's offset
 * from the press point, sharing _editDragMoved and _editUndoCaptured. Edited node items reach the
 * layer's JSON path through CommitEditNodesToLayer. Nudges take one undo snapshot per burst and
 * commit when the 180 ms timer fires.
 */
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using UICanvas = Microsoft.UI.Xaml.Controls.Canvas;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.Activation;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.AccessCache;
using Windows.Storage.Pickers;
using Windows.UI;
using Windows.Graphics.Imaging;
using BriroLia.Models;
using WinUI = Microsoft.UI.Colors;
using WinRT.Interop;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Recomputes the dragged part from _editNodeStart plus the offset from _editDragOrigin on
    /// every move, so positions do not drift. Example: origin X 0.40 and pointer now at 0.45 give
    /// dnx 0.05, so an anchor that started at 0.30 moves to 0.35.
    /// </summary>
    private void DragEditNode(Point pt)
    {
        if (_editNode is null)
        {
            return;
        }

        // Raw coordinates are not clamped, so a node can be dragged outside the placement box.
        var (nx, ny) = EditPointNormalizedRaw(pt);
        var dnx = nx - _editDragOrigin.X;
        var dny = ny - _editDragOrigin.Y;

        // The slop test runs only until the first real move, with the normalized offset scaled
        // back to DIPs by the placement size; after that, small movements near the origin still
        // apply.
        if (!_editDragMoved)
        {
            var placement = EditedPlacement();
            if (!PastDragSlop(
                    dnx * MmToDip(placement?.WidthMm ?? 0),
                    dny * MmToDip(placement?.HeightMm ?? 0)))
            {
                return;
            }
        }

        _editDragMoved = true;
        // This point is reached only once the slop is passed, so a press without movement never
        // captures undo here.
        CaptureEditUndoIfNeeded();

        var o = _editNodeStart;
        switch (_editPart)
        {
            case 0:
                _editNode.X = o.X + dnx;
                _editNode.Y = o.Y + dny;
                // Handles follow the anchor only if they existed at drag start; InY is assumed set
                // whenever InX is.
                if (o.InX is not null) { _editNode.InX = o.InX + dnx; _editNode.InY = o.InY! + dny; }
                if (o.OutX is not null) { _editNode.OutX = o.OutX + dnx; _editNode.OutY = o.OutY! + dny; }
                break;
            case 1:
                _editNode.InX = o.InX + dnx;
                _editNode.InY = o.InY! + dny;
                break;
            // Part 0 is the anchor and part 1 the in-handle; any other value moves the out-handle.
            default:
                _editNode.OutX = o.OutX + dnx;
                _editNode.OutY = o.OutY! + dny;
                break;
        }

        SheetCanvasControl?.Invalidate();
    }

    /// <summary>
    /// Finds the nearest point on the curve by sampling each cubic segment in the placement's local
    /// DIPs, then splits that segment there. Returns false if there is no editable path or
    /// placement, no subpath has two nodes, or the nearest sample is beyond the threshold.
    /// </summary>
    private bool InsertNodeAtPoint(Point pt)
    {
        var path = CurrentEditableCutPath();
        var placement = EditedPlacement();
        if (path is null || placement is null)
        {
            return false;
        }
        // Moves the point into the placement's unrotated local frame, the same frame Screen
        // produces.
        pt = PlacementPointToLocal(placement, pt);

        var w = MmToDip(placement.WidthMm);
        var h = MmToDip(placement.HeightMm);
        var left = placement.X - w / 2;
        var top = placement.Y - h / 2;

        // Maps a normalized path point to local DIPs within the placement box.
        System.Numerics.Vector2 Screen(PathPoint p) => new(
            (float)(left + p.X * w),
            (float)(top + p.Y * h));

        // Cubic Bernstein evaluation; at t = 0.5 the weights are 0.125, 0.375, 0.375 and 0.125.
        static System.Numerics.Vector2 Bezier(
            System.Numerics.Vector2 p0,
            System.Numerics.Vector2 c1,
            System.Numerics.Vector2 c2,
            System.Numerics.Vector2 p3,
            double t)
        {
            var mt = 1d - t;
            var k0 = mt * mt * mt;
            var k1 = 3d * mt * mt * t;
            var k2 = 3d * mt * t * t;
            var k3 = t * t * t;
            return new(
                (float)(k0 * p0.X + k1 * c1.X + k2 * c2.X + k3 * p3.X),
                (float)(k0 * p0.Y + k1 * c1.Y + k2 * c2.Y + k3 * p3.Y));
        }

        var click = new System.Numerics.Vector2((float)pt.X, (float)pt.Y);
        // A 14-pixel pick radius turned into local units; at zoom 2 it is 7, and MinZoom caps how
        // large it can become.
        var threshold = 14.0 / Math.Max(MinZoom, zoom);
        var best = double.MaxValue;
        var bestSi = -1;
        var bestNi = -1;
        var bestT = 0.0;

        for (var si = 0; si < path.Subpaths.Count; si++)
        {
            var sub = path.Subpaths[si];
            var nodes = sub.Nodes;
            var n = nodes.Count;
            if (n < 2)
            {
                continue;
            }

            // A closed subpath has one more segment, wrapping to node 0; four closed nodes give
            // segments 0-1, 1-2, 2-3 and 3-0.
            var segCount = sub.Closed ? n : n - 1;
            for (var ni = 0; ni < segCount; ni++)
            {
                var a = nodes[ni];
                var b = nodes[(ni + 1) % n];
                var p0 = Screen(a.P);
                // A missing handle puts the control point on its anchor, so a segment with neither
                // handle is straight.
                var c1 = a.O is not null ? Screen(a.O) : p0;
                var c2 = b.I is not null ? Screen(b.I) : Screen(b.P);
                var p3 = Screen(b.P);

                // Twenty-five samples at steps of 1/24, both ends included, so bestT is one of
                // those values rather than an exact nearest parameter.
                for (var s = 0; s <= 24; s++)
                {
                    var u = s / 24d;
                    var p = Bezier(p0, c1, c2, p3, u);
                    // The strict comparison keeps the first sample found when distances tie.
                    var d = Math.Sqrt((p.X - click.X) * (p.X - click.X) + (p.Y - click.Y) * (p.Y - click.Y));
                    if (d < best)
                    {
                        best = d;
                        bestSi = si;
                        bestNi = ni;
                        bestT = u;
                    }
                }
            }
        }

        if (bestSi < 0 || best > threshold)
        {
            return false;
        }

        var segmentNodes = path.Subpaths[bestSi].Nodes;
        var from = segmentNodes[bestNi];
        var to = segmentNodes[(bestNi + 1) % segmentNodes.Count];
        // The split replaces the out-handle of the start node and the in-handle of the end node,
        // so the two new segments follow the old curve.
        var inserted = SplitSegment(from, to, bestT, out var fromOut, out var toIn);
        from.O = fromOut;
        to.I = toIn;
        // For the wrap-around segment of a closed subpath, bestNi + 1 equals the count, so the
        // node is appended after the last node, which still lies between the last node and node 0.
        segmentNodes.Insert(bestNi + 1, inserted);
        CommitEditableCutPath(path, bestSi, bestNi + 1);
        return true;
    }

    /// <summary>
    /// Allows freehand drawing in new-subpath mode on any editable layer; otherwise only on a path
    /// layer that is empty or whose last subpath is still open.
    /// </summary>
    private bool CanStartFreehandDraw()
    {
        var layer = ResolveEditableCutLayer();
        if (layer is null)
        {
            return false;
        }

        if (State.IsDrawingNewSubpath)
        {
            return true;
        }

        if (!string.Equals(NormalizeCutLayerKind(layer.Kind), "path", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var path = CurrentEditableCutPath();
        if (path is null || path.Subpaths.Count == 0)
        {
            return true;
        }

        return !path.Subpaths[^1].Closed;
    }

    /// <summary>Appends a freehand point. When <paramref name="commit"/> is false, updates the layer in memory only without committing.</summary>
    private bool AppendDrawPathPoint(Point pt, bool commit = true)
    {
        var layer = ResolveEditableCutLayer();
        // A non-path layer accepts points only in new-subpath mode, and it is then turned into a
        // path layer.
        var wasPath = layer is not null &&
            string.Equals(NormalizeCutLayerKind(layer.Kind), "path", StringComparison.OrdinalIgnoreCase);
        if (layer is null || (!wasPath && !State.IsDrawingNewSubpath))
        {
            return false;
        }

        // The conversion clears the shape and merged-outline fields so the layer is treated as a
        // plain path.
        if (!wasPath)
        {
            layer.Kind = "path";
            layer.Shape = null;
            layer.MergeSingleOutline = false;
            layer.MergedOutlinePath = null;
        }

        // With no existing path, drawing starts from an empty one.
        var path = CurrentEditableCutPath() ?? new EditableCutPath();
        var (nx, ny) = EditPointNormalizedRaw(pt);
        EditableSubpath openSub;
        int si;
        // Points extend the trailing open subpath; if the last subpath is closed, or none exists,
        // a new open subpath is added after the others.
        if (path.Subpaths.Count > 0 && !path.Subpaths[^1].Closed)
        {
            openSub = path.Subpaths[^1];
            si = path.Subpaths.Count - 1;
        }
        else
        {
            openSub = new EditableSubpath { Closed = false };
            path.Subpaths.Add(openSub);
            si = path.Subpaths.Count - 1;
        }

        // Freehand nodes have no handles, so the drawn segments are straight.
        openSub.Nodes.Add(new EditableCutNode { P = new PathPoint(nx, ny) });

        if (commit)
        {
            CommitEditableCutPath(path, si, openSub.Nodes.Count - 1);
        }
        else
        {
            // Live drawing feedback without committing — refresh the editing copy only.
            layer.Path = CutPathToJson(path);
            var svg = EditableCutPathToSvg(path);
            layer.PathData = svg;
            layer.SvgPathData = svg;
            _pathEditLibraryDirty = true;
            // The layer library is only marked dirty here, not saved.
            RemoveCutPathCaches(EditedPlacement()?.Id ?? Guid.Empty);
        }

        return true;
    }

    private bool CloseOpenDrawPath()
    {
        var layer = ResolveEditableCutLayer();
        if (layer is null || !string.Equals(NormalizeCutLayerKind(layer.Kind), "path", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var path = CurrentEditableCutPath();
        if (path is null || path.Subpaths.Count == 0)
        {
            return false;
        }

        var sub = path.Subpaths[^1];
        // A subpath needs at least three nodes to close, and one that is already closed is left
        // alone.
        if (sub.Closed || sub.Nodes.Count < 3)
        {
            return false;
        }

        sub.Closed = true;
        // Closing also ends new-subpath mode, so the next drawn point starts a new subpath only if
        // that mode is turned on again.
        State.IsDrawingNewSubpath = false;
        CommitEditableCutPath(path, path.Subpaths.Count - 1, sub.Nodes.Count - 1);
        return true;
    }

    /// <summary>
    /// Rebuilds the layer's whole path JSON from the node items, so the list must hold every node;
    /// a node missing from it, or a subpath with no items, is left out of the written path.
    /// </summary>
    private void CommitEditNodesToLayer()
    {
        var layer = ResolveEditableCutLayer();
        if (layer is null)
        {
            return;
        }

        var nodes = State.SelectedCutPathNodes.ToList();
        if (nodes.Count == 0)
        {
            return;
        }

        // Subpaths are ordered by SubpathIndex and nodes by NodeIndex, so gaps in the indexes
        // close up; each subpath's closed flag comes from its first node.
        var subpaths = nodes
            .GroupBy(n => n.SubpathIndex)
            .OrderBy(g => g.Key)
            .Select(g => new
            {
                n = g.OrderBy(n => n.NodeIndex).Select(node => new
                {
                    p = new { x = node.X, y = node.Y },
                    i = node.InX.HasValue && node.InY.HasValue ? new { x = node.InX.Value, y = node.InY.Value } : null,
                    o = node.OutX.HasValue && node.OutY.HasValue ? new { x = node.OutX.Value, y = node.OutY.Value } : null,
                }),
                c = g.First().IsClosed,
            });

        // The shape is { subpaths: [ { n: [ { p, i, o } ], c } ] }, and a handle is written as
        // null unless both of its coordinates are set.
        layer.Path = JsonSerializer.SerializeToElement(new { subpaths });
        NormalizeCutLayer(layer);
        var sticker = StickerOwningLayer(layer) ?? State.SelectedSticker;
        InvalidateMergedOutlineAsync(sticker);
        _pathEditLibraryDirty = true;
        // While path editing is active the save is deferred and the dirty flag stays set; outside
        // editing the library is saved at once.
        if (!State.IsPathEditing)
        {
            SaveAutoLibrary();
            _pathEditLibraryDirty = false;
        }
        SyncStickerPlacements(sticker);
        RemoveCutPathCaches(EditedPlacement()?.Id ?? Guid.Empty);
        SheetCanvasControl?.Invalidate();
    }

    /// <summary>
    /// Turns each point into world space, offsets it, and maps it back through
    /// EditPointNormalizedRaw, so dx and dy are in the same frame as pointer positions. Handles get
    /// the same offset and keep their place relative to the anchor.
    /// </summary>
    private void NudgeNodePoints(IEnumerable<CutPathNodeItem> nodes, double dx, double dy)
    {
        Point Offset(Point p, double ox, double oy) => new(p.X + ox, p.Y + oy);

        foreach (var node in nodes)
        {
            var next = Offset(EditNormalizedToWorld(node.X, node.Y), dx, dy);
            var norm = EditPointNormalizedRaw(next);
            node.X = norm.X;
            node.Y = norm.Y;

            if (node.InX is not null && node.InY is not null)
            {
                var hi = Offset(EditNormalizedToWorld(node.InX.Value, node.InY.Value), dx, dy);
                var hiNorm = EditPointNormalizedRaw(hi);
                node.InX = hiNorm.X;
                node.InY = hiNorm.Y;
            }

            if (node.OutX is not null && node.OutY is not null)
            {
                var ho = Offset(EditNormalizedToWorld(node.OutX.Value, node.OutY.Value), dx, dy);
                var hoNorm = EditPointNormalizedRaw(ho);
                node.OutX = hoNorm.X;
                node.OutY = hoNorm.Y;
            }
        }
    }

    // Arrow-key nudges of cut-path nodes: one undo snapshot per burst, committed by the flush timer.
    private bool _nudgeUndoCaptured;
    /// <summary>
    /// Created on first use; the Tick handler is attached only once.
    /// </summary>
    private DispatcherTimer? _nudgeFlushTimer;

    /// <summary>
    /// Moves only the multi-selected nodes, and only the first nudge of a burst pushes an undo
    /// snapshot.
    /// </summary>
    private void NudgeSelectedPathNodes(double dx, double dy)
    {
        // Only the multi-selected cut-path nodes.
        var selectedNodes = State.SelectedCutPathNodes.Where(IsNodeMultiSelected).ToList();
        if (selectedNodes.Count == 0)
        {
            return;
        }

        if (!_nudgeUndoCaptured)
        {
            PushUndoSnapshot();
            _nudgeUndoCaptured = true;
        }

        NudgeNodePoints(selectedNodes, dx, dy);
        SheetCanvasControl?.Invalidate();
        RestartNudgeFlushTimer();
    }

    /// <summary>
    /// Moves every node of the layer, which shifts the whole cut layer within its placement.
    /// </summary>
    private void NudgeActiveCutLayer(double dx, double dy)
    {
        var nodes = State.SelectedCutPathNodes.ToList();
        if (nodes.Count == 0)
        {
            return;
        }

        if (!_nudgeUndoCaptured)
        {
            PushUndoSnapshot();
            _nudgeUndoCaptured = true;
        }

        NudgeNodePoints(nodes, dx, dy);
        SheetCanvasControl?.Invalidate();
        RestartNudgeFlushTimer();
    }

    /// <summary>
    /// Stopping and restarting resets the countdown, so the flush runs 180 ms after the last nudge;
    /// a held key keeps putting it off.
    /// </summary>
    private void RestartNudgeFlushTimer()
    {
        if (_nudgeFlushTimer is null)
        {
            _nudgeFlushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            _nudgeFlushTimer.Tick += (_, _) =>
            {
                _nudgeFlushTimer?.Stop();
                FlushNudgeActiveCutLayer();
            };
        }

        _nudgeFlushTimer.Stop();
        _nudgeFlushTimer.Start();
    }

    /// <summary>
    /// Does nothing when no nudge is pending.
    /// </summary>
    private void FlushNudgeActiveCutLayer()
    {
        _nudgeFlushTimer?.Stop();
        if (!_nudgeUndoCaptured)
        {
            return;
        }

        CommitEditNodesToLayer();
        State.NotifyTransformChanged();
        RenderPlacements();
        // Clearing the flag makes the next nudge start a new undo step.
        _nudgeUndoCaptured = false;
    }

    /// <summary>Moves the placement's local image offset by a screen-space delta, rotated into the
    /// placement's frame and normalized by its size.</summary>
    private void NudgeRasterOffset(PlacementItem placement, double dx, double dy)
    {
        // A 1-DIP floor keeps the divisions from using a zero size.
        var w = Math.Max(1, MmToDip(placement.WidthMm));
        var h = Math.Max(1, MmToDip(placement.HeightMm));
        // Example: at 90 degrees, dx 10 and dy 0 give localDx 0 and localDy -10, which is then
        // divided by the height.
        var r = -placement.RotationDegrees * Math.PI / 180.0;
        var localDx = dx * Math.Cos(r) - dy * Math.Sin(r);
        var localDy = dx * Math.Sin(r) + dy * Math.Cos(r);
        placement.RasterOffsetX += localDx / w;
        placement.RasterOffsetY += localDy / h;
    }

    /// <summary>
    /// Unlike node nudges, each call pushes its own undo snapshot.
    /// </summary>
    private void NudgePlacements(double dx, double dy)
    {
        var placements = SelectedPlacements().ToList();
        if (placements.Count == 0)
        {
            return;
        }

        PushUndoSnapshot();
        // With the layout locked, the image moves within each placement and the placements stay in
        // place.
        if (State.LayoutLocked)
        {
            foreach (var placement in placements)
            {
                NudgeRasterOffset(placement, dx, dy);
            }
        }
        else
        {
            foreach (var placement in placements)
            {
                placement.X += dx;
                placement.Y += dy;
            }
        }

        State.NotifyTransformChanged();
        State.MarkDirty();
        State.NotifyPlacementEdited();
        RenderPlacements();
    }

    /// <summary>
    /// The first matching target wins: multi-selected path nodes while editing, then the
    /// placement's image layer, then its cut layer, and otherwise the selected placements.
    /// </summary>
    private void NudgeSelection(double dx, double dy)
    {
        if (State.IsPathEditing && _selectedNodeIds.Count > 0)
        {
            NudgeSelectedPathNodes(dx, dy);
            return;
        }

        if (State.SelectedPlacement is { } placement)
        {
            if (State.ImageLayerSelected && IsImageTransformTarget(placement))
            {
                PushUndoSnapshot();
                NudgeRasterOffset(placement, dx, dy);
                State.NotifyTransformChanged();
                State.MarkDirty();
                State.NotifyPlacementEdited();
                RenderPlacements();
                return;
            }

            if (State.LayerExplicitlySelected && IsCutLayerTransformTarget(placement))
            {
                NudgeActiveCutLayer(dx, dy);
                return;
            }
        }

        NudgePlacements(dx, dy);
    }

    /// <summary>
    /// Sets the X, Y, width or height of the box around all node anchors and handles, then maps
    /// every point linearly into the new box. The inch value measures the cut outline including the
    /// margin.
    /// </summary>
    private void SetEditPathTransform(char field, double inches)
    {
        var placement = EditedPlacement();
        var nodes = State.SelectedCutPathNodes;
        if (placement is null || nodes.Count == 0)
        {
            return;
        }

        var w = MmToDip(placement.WidthMm);
        var h = MmToDip(placement.HeightMm);
        var left = placement.X - w / 2;
        var top = placement.Y - h / 2;
        // The selected layer's margin is used when present, else the global one; negative margins
        // count as zero.
        var marginDip = MmToDip(Math.Max(0, State.SelectedCutLayer?.CutMarginMM ?? State.CutMarginMm));
        var valueDip = inches * DipPerInch;

        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        void Acc(double x, double y)
        {
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }

        foreach (var node in nodes)
        {
            Acc(node.X, node.Y);
            if (node.InX is not null && node.InY is not null)
            {
                Acc(node.InX.Value, node.InY.Value);
            }

            if (node.OutX is not null && node.OutY is not null)
            {
                Acc(node.OutX.Value, node.OutY.Value);
            }
        }

        var bw = maxX - minX;
        var bh = maxY - minY;
        // A box with zero width or height cannot be scaled, so straight horizontal or vertical
        // paths are left unchanged.
        if (bw <= 1e-9 || bh <= 1e-9)
        {
            return;
        }
        var newMinX = minX;
        var newMinY = minY;
        var newW = bw;
        var newH = bh;
        switch (field)
        {
            case 'X':
                // Example: left 100, width 200, margin 10 and a value of 150 DIP give newMinX (150
                // - 100 + 10) / 200 = 0.3.
                newMinX = (valueDip - left + marginDip) / w;
                break;
            case 'Y':
                newMinY = (valueDip - top + marginDip) / h;
                break;
            case 'W':
                // The width value includes the margin on both sides; with width 200 and margin 10,
                // a value of 120 DIP gives newW 0.5.
                newW = Math.Max(1e-6, (valueDip - 2 * marginDip) / w);
                // Without the aspect lock, only the chosen axis is scaled.
                if (State.LockAspectRatio)
                {
                    newH = bh * (newW / bw);
                }

                break;
            case 'H':
                newH = Math.Max(1e-6, (valueDip - 2 * marginDip) / h);
                if (State.LockAspectRatio)
                {
                    newW = bw * (newH / bh);
                }

                break;
            // An unknown field returns before any undo snapshot is pushed.
            default:
                return;
        }

        var sx = newW / bw;
        var sy = newH / bh;
        double MapX(double x) => newMinX + (x - minX) * sx;
        double MapY(double y) => newMinY + (y - minY) * sy;

        // The undo snapshot is taken only after all inputs have passed their checks.
        PushUndoSnapshot();
        foreach (var node in nodes)
        {
            node.X = MapX(node.X);
            node.Y = MapY(node.Y);
            if (node.InX is not null && node.InY is not null)
            {
                node.InX = MapX(node.InX.Value);
                node.InY = MapY(node.InY.Value);
            }

            if (node.OutX is not null && node.OutY is not null)
            {
                node.OutX = MapX(node.OutX.Value);
                node.OutY = MapY(node.OutY.Value);
            }
        }

        CommitEditNodesToLayer();
        State.NotifyTransformChanged();
        RenderPlacements();
    }

    /// <summary>
    /// Membership is keyed by the (subpath, node) index pair.
    /// </summary>
    private bool IsNodeMultiSelected(CutPathNodeItem n) =>
        _selectedNodeIds.Contains((n.SubpathIndex, n.NodeIndex));

    /// <summary>Normalized placement coords (0..1) from a pointer position, without clamping, so a
    /// dragged node can move past the edges.</summary>
    private (double X, double Y) EditPointNormalizedRaw(Point pt)
    {
        var placement = EditedPlacement();
        if (placement is null)
        {
            return (0, 0);
        }
        // Example: a placement centred at X 300 and 200 DIP wide has left 200, so a local X of 250
        // maps to 0.25.
        pt = PlacementPointToLocal(placement, pt);

        var w = MmToDip(placement.WidthMm);
        var h = MmToDip(placement.HeightMm);
        var left = placement.X - w / 2;
        var top = placement.Y - h / 2;
        return ((pt.X - left) / w, (pt.Y - top) / h);
    }

    // Multi-node drag: the normalized press point and each selected node as it was, by (subpath, node).
    private (double X, double Y) _groupOrigin;
    /// <summary>
    /// Values are captured as tuples at press time, so later edits to the items do not change the
    /// snapshot.
    /// </summary>
    private Dictionary<(int, int), (double X, double Y, double? InX, double? InY, double? OutX, double? OutY)>? _groupSnap;

    /// <summary>
    /// Resets the drag flags it shares with single-node drags and snapshots only the multi-selected
    /// nodes.
    /// </summary>
    private void BeginGroupDrag(Point pt)
    {
        _groupOrigin = EditPointNormalizedRaw(pt);
        _editDragMoved = false;
        _editUndoCaptured = false;
        _groupSnap = State.SelectedCutPathNodes
            .Where(IsNodeMultiSelected)
            .ToDictionary(
                n => (n.SubpathIndex, n.NodeIndex),
                n => (n.X, n.Y, n.InX, n.InY, n.OutX, n.OutY));
    }

    /// <summary>
    /// Applies the same press-point offset to every snapshotted node and its handles, using the
    /// same slop rule as single-node drags.
    /// </summary>
    private void DragGroup(Point pt)
    {
        if (_groupSnap is null)
        {
            return;
        }

        var (nx, ny) = EditPointNormalizedRaw(pt);
        var dnx = nx - _groupOrigin.X;
        var dny = ny - _groupOrigin.Y;

        // Once past the slop, the test is skipped for the rest of the drag.
        if (!_editDragMoved)
        {
            var placement = EditedPlacement();
            if (!PastDragSlop(
                    dnx * MmToDip(placement?.WidthMm ?? 0),
                    dny * MmToDip(placement?.HeightMm ?? 0)))
            {
                return;
            }
        }

        _editDragMoved = true;
        CaptureEditUndoIfNeeded();

        foreach (var node in State.SelectedCutPathNodes)
        {
            // Nodes that were not selected when the drag began are left unchanged.
            if (!_groupSnap.TryGetValue((node.SubpathIndex, node.NodeIndex), out var o))
            {
                continue;
            }

            node.X = o.X + dnx;
            node.Y = o.Y + dny;
            if (o.InX is not null)
            {
                node.InX = o.InX + dnx;
                node.InY = o.InY! + dny;
            }

            if (o.OutX is not null)
            {
                node.OutX = o.OutX + dnx;
                node.OutY = o.OutY! + dny;
            }
        }

        SheetCanvasControl?.Invalidate();
    }
}
