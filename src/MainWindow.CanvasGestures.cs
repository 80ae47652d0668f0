/*
 * Routes pointer gestures on the sheet canvas and its side panels: moving, resizing and rotating
 * placements, panning or scaling the raster inside a placement, dragging path nodes, panning and
 * zooming the view, and resizing the library and inspector columns. Each gesture keeps its own
 * start-of-drag fields, which are filled on press, read on every move and cleared on release.
 * CanvasHost_PointerMoved and CanvasHost_PointerReleased check those fields in a fixed priority
 * order and hand the event to the first active gesture. Moves write positions, sizes and offsets
 * onto the model objects and invalidate the canvas, while releases mark the document dirty, notify
 * State and re-render. Placement, image and node presses push an undo snapshot before anything
 * changes, and the view lives in zoom, panX and panY, with zoom clamped to MinZoom..MaxZoom.
 */
using System;
using System.Linq;
using System.Xml.Schema;
using System.Text.Json;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics.Display;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;
using Windows.UI;
using BriroLia.Models;
using Microsoft.UI.Input;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Dispatching;
using Microsoft.Graphics.Canvas.UI;

using Microsoft.UI.Xaml.Navigation;
using System.Xml.Serialization;
using Microsoft.Win32;
using Windows.UI.Core;
using Microsoft.UI.Xaml.Media.Imaging;

namespace BriroLia
{
    public sealed partial class MainWindow : Window
    {
        // Placement resize/rotate handle drag (Handle_PointerPressed .. release).
        private ResizeHandle _activeResizeHandle;
        /// <summary>
        /// Placement under a placement-handle drag, or null when none is active; the canvas
        /// forwards moves to Handle_PointerMoved only while this and _activeResizeHandle are both
        /// set.
        /// </summary>
        private PlacementItem? _resizePlacement;
        /// <summary>
        /// Pressed pointer in world space; both the resize delta and the rotate start angle are
        /// measured from it.
        /// </summary>
        private Point _resizePointerStart;
        /// <summary>
        /// Size in millimetres and centre X/Y at press. Every move recomputes from these rather
        /// than from the previous move, so the 5 mm floor and rounding do not build up over a drag.
        /// </summary>
        private double _resizeStartWidthMm;
        private double _resizeStartHeightMm;
        private double _resizeStartX;
        private double _resizeStartY;
        /// <summary>
        /// The rotation pivot is the placement's X/Y, which is its centre; the node-dot code
        /// subtracts half the size from X/Y to find the top-left.
        /// </summary>
        private Point _rotatePlacementCenter;
        private double _rotateStartAngle;

        // Image (raster inside its placement) resize/rotate handle drag.
        private ResizeHandle _activeImageHandle;
        /// <summary>
        /// Placement under an image-handle drag, or null when none is active.
        /// </summary>
        private PlacementItem? _imageResizePlacement;
        private Point _imageResizePointerStart;
        /// <summary>
        /// Crop scales at press; a non-positive RasterScale is read as 1, and a non-positive
        /// RasterScaleY is read as the X scale.
        /// </summary>
        private double _imageResizeStartScale;
        private double _imageResizeStartScaleY;
        /// <summary>
        /// Effective image size at press from ImageEffectiveSize, the base for the width and height
        /// ratios.
        /// </summary>
        private double _imageResizeStartWidth;
        private double _imageResizeStartHeight;
        /// <summary>
        /// Raster offsets at press; offsets are fractions of the placement's width and height in
        /// DIPs, because the move code divides DIP deltas by those sizes.
        /// </summary>
        private double _imageResizeStartOffsetX;
        private double _imageResizeStartOffsetY;
        /// <summary>
        /// World-space centre of the image art at press, used as the pivot of an image rotate.
        /// </summary>
        private Point _imageRotateCenter;
        private double _imageRotateStartAngle;

        // Image move (raster pan inside the placement).
        private bool imageMoveActive;
        private PlacementItem? imageMovePlacement;
        private Point imageMoveDragStart;
        private double imageMoveStartOffsetX;
        private double imageMoveStartOffsetY;
        /// <summary>
        /// Becomes true once the pointer passes the drag slop; until then the offsets are left
        /// unchanged.
        /// </summary>
        private bool imageMoveMoved;

        // Node dot drag on the node editor layer.
        private CutPathNodeItem? _draggingNode;
        private Ellipse? _draggingNodeDot;
        /// <summary>
        /// Press position in SheetView coordinates, then the node's normalized (0..1) X and Y at
        /// press.
        /// </summary>
        private Point _nodeDragStart;
        private double _nodeDragStartX;
        private double _nodeDragStartY;

        // Library / inspector panel resize grips.
        private bool _isResizingLibrary;
        private double _gripDragStartX;
        private double _gripDragStartWidth;

        /// <summary>
        /// Hands a canvas move to the first active gesture in this order: path-edit gestures, edit
        /// bounding-box handle, placement handle, image handle, image move, view pan, marquee,
        /// raster pan, then placement drag. Each branch returns, so at most one gesture acts per
        /// event, and the order decides which one wins if more than one flag is left set.
        /// </summary>
        private void CanvasHost_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            // In path-editing mode the path gestures take every move, and nothing below runs even
            // when no path gesture is active.
            if (State.IsPathEditing)
            {
                Point editPointer = WorldPoint(e);
                if (_freehandDrawing)
                {
                    // Continue the stroke: append a new path point once the pointer has travelled a
                    // small distance, so we don't record a vertex per pixel of jitter.
                    double ddx = editPointer.X - _freehandLastPoint.X;
                    double ddy = editPointer.Y - _freehandLastPoint.Y;
                    // The spacing is 2.5 screen pixels converted to world units, for example 1.25
                    // at zoom 2. Below MinZoom the divisor stays at 0.1, so the spacing tops out
                    // at 25. Comparing squared lengths avoids a square root.
                    double thr = 2.5 / Math.Max(MinZoom, zoom);
                    if (ddx * ddx + ddy * ddy >= thr * thr)
                    {
                        AppendDrawPathPoint(editPointer, false);
                        _freehandLastPoint = editPointer;
                    }
                    SheetCanvasControl?.Invalidate();
                    return;
                }

                // Within path editing the priority is freehand stroke, bbox handle, edit marquee,
                // group drag, then single node drag.
                if (_bboxHandle >= 0)
                {
                    DragEditBBox(editPointer);
                    SheetCanvasControl?.Invalidate();
                    return;
                }

                if (_editMarquee)
                {
                    _editMarqueeCur = editPointer;
                    SheetCanvasControl?.Invalidate();
                    return;
                }

                if (_groupSnap != null)
                {
                    DragGroup(editPointer);
                    SheetCanvasControl?.Invalidate();
                    return;
                }

                if (_editNode != null)
                {
                    DragEditNode(editPointer);
                    SheetCanvasControl?.Invalidate();
                }
                return;
            }

            // A bounding-box handle drag can also run outside path-editing mode, and it is checked
            // before the placement handles.
            if (_bboxHandle >= 0)
            {
                DragEditBBox(WorldPoint(e));
                SheetCanvasControl?.Invalidate();
                return;
            }

            // A handle drag in progress keeps receiving its moves through the canvas.
            if (_activeResizeHandle != ResizeHandle.None && _resizePlacement != null)
            {
                Handle_PointerMoved(sender, e);
                return;
            }
            
            if (_activeImageHandle != ResizeHandle.None && _imageResizePlacement != null)
            {
                ImageHandle_PointerMoved(sender, e);
                return;
            }
            
            if (imageMoveActive)
            {
                ImageMove_PointerMoved(WorldPoint(e));
                return;
            }

            // View pan compares positions in CanvasHost pixels, so the new pan is the press-time
            // pan plus the screen offset with no zoom scaling; the rulers then follow the new pan.
            if (isPanning)
            {
                var currentPointer = e.GetCurrentPoint(CanvasHost).Position;

                panX = sheetStartLeft + (currentPointer.X - dragStart.X);
                panY = sheetStartTop + (currentPointer.Y - dragStart.Y);
                SheetCanvasControl?.Invalidate();
                UpdateRulers();
                return;
            }

            // The rubber band is placed at the smaller corner and given absolute sizes, so
            // dragging up or left still gives a positive width and height.
            if (isMarqueeSelecting && marqueeRect != null)
            {
                var current = e.GetCurrentPoint(CanvasHost).Position;
                Microsoft.UI.Xaml.Controls.Canvas.SetLeft(marqueeRect, Math.Min(marqueeStart.X, current.X));
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(marqueeRect, Math.Min(marqueeStart.Y, current.Y));
                marqueeRect.Width = Math.Abs(current.X - marqueeStart.X);
                marqueeRect.Height = Math.Abs(current.Y - marqueeStart.Y);
                return;
            }

            // Raster pan turns the world delta into the placement's unrotated frame, then divides
            // it by the placement size in DIPs so the offset is a fraction of the box. The
            // Max(1.0) keeps a zero-size placement from dividing by zero.
            if (rasterPanning && draggedPlacement != null)
            {
                Point wp = WorldPoint(e);
                double iw = Math.Max(1.0, MmToDip(draggedPlacement.WidthMm));
                double ih = Math.Max(1.0, MmToDip(draggedPlacement.HeightMm));
                double rp = -draggedPlacement.RotationDegrees * Math.PI / 180.0;
                double dx = wp.X - dragStart.X;
                double dy = wp.Y - dragStart.Y;
                // Ignore jitter until the pointer crosses the drag slop.
                if (!rasterPanMoved)
                {
                    if (!PastDragSlop(dx, dy)) { return; }
                    rasterPanMoved = true;
                }
                // Rotating by minus the placement angle undoes its rotation. For example, at 90° a
                // world move of (10, 0) gives a local (0, -10), so the picture slides along the
                // box's own negative Y axis.
                double lx = dx * Math.Cos(rp) - dy * Math.Sin(rp);
                double ly = dx * Math.Sin(rp) + dy * Math.Cos(rp);
                // Pan moves the picture inside its placement, not the viewport.
                draggedPlacement.RasterOffsetX = rasterPanStartX + lx / iw;
                draggedPlacement.RasterOffsetY = rasterPanStartY + ly / ih;
                SheetCanvasControl?.Invalidate();
                return;
            }

            // Only a placement drag is left; with no drag running or no dragged placement, the
            // move is ignored.
            if (!isDragging || draggedPlacement == null)
            {
                return;
            }

            Point currentPointerWorld = WorldPoint(e);
            double deltaX = currentPointerWorld.X - dragStart.X;
            double deltaY = currentPointerWorld.Y - dragStart.Y;
            // The slop check runs once per drag. After the first move past it, every later move
            // applies even if the pointer comes back near the start.
            if (!placementDragMoved)
            {
                if (!PastDragSlop(deltaX, deltaY)) { return; }
                placementDragMoved = true;
            }

            // With more than one recorded start position, each recorded placement moves by the
            // same delta from its own start, and no snap is applied. A single placement moves from
            // dragStartX/Y and then snaps.
            if (dragStartPositions.Count > 1)
            {
                // Multi-select drag
                foreach (var p in State.Placements.Where(p => dragStartPositions.ContainsKey(p.Id)))
                {
                    var start = dragStartPositions[p.Id];
                    p.X = start.X + deltaX;
                    p.Y = start.Y + deltaY;
                }
            }
            else
            {
                // Single placement drag
                draggedPlacement.X = dragStartX + deltaX;
                draggedPlacement.Y = dragStartY + deltaY;
                ApplySnap(draggedPlacement);
            }

            // Positions update live while dragging; MarkDirty and NotifyPlacementEdited wait for
            // the release.
            UpdateDraggedPlacementViews();
            State.NotifyTransformChanged();
        }

        /// <summary>
        /// Refreshes the view after a placement drag; it only invalidates the sheet canvas and
        /// leaves full re-rendering to the release.
        /// </summary>
        private void UpdateDraggedPlacementViews()
        {
            SheetCanvasControl?.Invalidate();
        }

        /// <summary>
        /// Ends whichever gesture is active, in the same priority order as CanvasHost_PointerMoved.
        /// The early branches finish one gesture and return; the last part handles click-collapse,
        /// marquee, pan and placement drag together and clears all of their flags.
        /// </summary>
        private void CanvasHost_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (State.IsPathEditing)
            {
                // Freehand release closes the last subpath when it is open, has at least four
                // nodes and ends within 12 screen pixels of its first node. Otherwise the stroke
                // is committed through its last node.
                if (_freehandDrawing)
                {
                    _freehandDrawing = false;
                    Point endWorld = WorldPoint(e);
                    // If the stroke ended on the start anchor, close the path into a loop instead of
                    // leaving a trailing open end.
                    bool closed = false;
                    var drawPath = CurrentEditableCutPath();
                    if (drawPath != null && drawPath.Subpaths != null && drawPath.Subpaths.Count > 0)
                    {
                        var drawSub = drawPath.Subpaths[drawPath.Subpaths.Count - 1];
                        if (!drawSub.Closed && drawSub.Nodes.Count >= 4)
                        {
                            var start = drawSub.Nodes[0];
                            var startWorld = EditNormalizedToWorld(start.P.X, start.P.Y);
                            // 12 screen pixels converted to world units, for example 6 at zoom 2,
                            // with zoom floored at MinZoom.
                            double closeRadius = 12.0 / Math.Max(MinZoom, zoom);
                            double ddx = endWorld.X - startWorld.X;
                            double ddy = endWorld.Y - startWorld.Y;
                            if (ddx * ddx + ddy * ddy <= closeRadius * closeRadius)
                                closed = CloseOpenDrawPath();
                        }
                    }
                    // When the stroke was not closed, or CloseOpenDrawPath returned false, the
                    // open path is committed with the last subpath's index and its final node
                    // index.
                    if (!closed && drawPath != null && drawPath.Subpaths != null && drawPath.Subpaths.Count > 0)
                    {
                        int drawSubIndex = drawPath.Subpaths.Count - 1;
                        CommitEditableCutPath(drawPath, drawSubIndex, drawPath.Subpaths[drawSubIndex].Nodes.Count - 1);
                    }
                }
                else if (_bboxHandle >= 0)
                {
                    // Node edits are written back to the layer only when the drag actually moved,
                    // so a plain click on a handle leaves the layer as it was.
                    if (_editDragMoved) CommitEditNodesToLayer();
                    _bboxHandle = -1;
                    _bboxSnap = null;
                }
                else if (_editMarquee)
                {
                    Point p = WorldPoint(e);
                    // The test uses the Manhattan distance scaled to screen pixels, and more than
                    // 4 pixels counts as a rubber-band drag. A shorter click first tries to insert
                    // a node on the path, then to append a draw point, and runs FinishMarquee only
                    // if both return false.
                    if ((Math.Abs(p.X - _editMarqueeStart.X) + Math.Abs(p.Y - _editMarqueeStart.Y)) * zoom > 4.0)
                        FinishMarquee(p);                          // a real drag selects by rubber band
                    else if (!InsertNodeAtPoint(p) && !AppendDrawPathPoint(p, true))
                        FinishMarquee(p);                          // a click that adds no node clears.
                    _editMarquee = false;
                }
                else if (_groupSnap != null)
                {
                    if (_editDragMoved) CommitEditNodesToLayer();
                    _groupSnap = null;
                }
                else if (_editNode != null)
                {
                    if (_editDragMoved) CommitEditNodesToLayer();
                    _editNode = null;
                }

                // These flags are reset on every path-edit release, so the next gesture starts
                // with no move recorded and a fresh undo capture.
                _editDragMoved = false;
                _editUndoCaptured = false;
                (CanvasHost).ReleasePointerCapture(e.Pointer);
                return;
            }

            // Outside path editing, the bbox handle release also resets the live transform to
            // identity, notifies State and re-renders the placements.
            if (_bboxHandle >= 0)
            {
                if (_editDragMoved) CommitEditNodesToLayer();
                _bboxHandle = -1;
                _bboxSnap = null;
                _bboxLiveTransform = System.Numerics.Matrix3x2.Identity;
                _editDragMoved = false;
                _editUndoCaptured = false;
                (CanvasHost).ReleasePointerCapture(e.Pointer);
                State.NotifyPlacementEdited();
                RenderPlacements();
                return;
            }

            // The placement-handle release marks the document dirty even when the handle never
            // moved.
            if (_activeResizeHandle != ResizeHandle.None)
            {
                _activeResizeHandle = ResizeHandle.None;
                _resizePlacement = null;
                State.MarkDirty();
                State.NotifyPlacementEdited();
                (CanvasHost).ReleasePointerCapture(e.Pointer);
                RenderPlacements();
                return;
            }
            
            if (_activeImageHandle != ResizeHandle.None)
            {
                ImageHandle_PointerReleased(sender, e);
                return;
            }
            
            // Image move releases the pointer capture here, because ImageMove_PointerReleased does
            // not touch the pointer.
            if (imageMoveActive)
            {
                ImageMove_PointerReleased();
                (CanvasHost).ReleasePointerCapture(e.Pointer);
                return;
            }

            // Raster pan uses draggedPlacement, so its release clears that field as well.
            if (rasterPanning)
            {
                rasterPanning = false;
                draggedPlacement = null;
                State.MarkDirty();
                State.NotifyPlacementEdited();
                (CanvasHost).ReleasePointerCapture(e.Pointer);
                RenderPlacements();
                return;
            }

            // Only a move past the drag slop counts as a drag.
            bool wasDragging = isDragging && placementDragMoved;

            // Click without drag on an already-selected placement collapses to single.
            // The pointer-down recorded the placement; the press left the set intact so
            // the user could still grab the whole group, but a release with no motion
            // means the user wanted to focus on this one and let go.
            if (!wasDragging && _pendingClickCollapse != null)
            {
                State.SelectPlacement(_pendingClickCollapse);
            }
            // The pending collapse is dropped on every release, drag or not, so it cannot carry
            // into the next gesture.
            _pendingClickCollapse = null;

            // The marquee is finished before isMarqueeSelecting is cleared, using the release
            // position in CanvasHost pixels.
            if (isMarqueeSelecting)
            {
                FinishMarqueeSelection(e.GetCurrentPoint(CanvasHost).Position);
            }

            // All drag, pan and marquee state is reset every time, including the start positions
            // of a multi-select drag and any snap guides.
            isDragging = false;
            placementDragMoved = false;
            isPanning = false;
            isMarqueeSelecting = false;
            draggedPlacement = null;
            dragStartPositions.Clear();
            ClearSnapGuides();

            (CanvasHost).ReleasePointerCapture(e.Pointer);

            // Only a real drag marks the document dirty and notifies State; a click leaves the
            // document clean.
            if (wasDragging)
            {
                State.MarkDirty();
                State.NotifyPlacementEdited();
                RenderPlacements();
            }
        }

        // Resize/Rotate scrub : pointer-down captures the pointer (so moves
        // keep flowing for the whole drag even off the thin handle glyph), records
        // the pointer point + placement size in world coordinates, and marks the
        // event handled so it doesn't also begin the body drag-to-move.
        private void Handle_PointerPressed(object sender, PointerRoutedEventArgs e, PlacementItem placement, ResizeHandle handle)
        {
            e.Handled = true;
            (CanvasHost).CapturePointer(e.Pointer);
            _activeResizeHandle = handle;
            _resizePlacement = placement;
            _resizePointerStart = WorldPoint(e);
            _resizeStartWidthMm = placement.WidthMm;
            _resizeStartHeightMm = placement.HeightMm;
            _resizeStartX = placement.X;
            _resizeStartY = placement.Y;
            if (handle == ResizeHandle.Rotate)
            {
                // Scrub-rotate : record the placement's centre and its rotation at press
                // time; a drag recomputes the rotation as start + the swept angle (see
                // Handle_PointerMoved).
                _rotatePlacementCenter = new Point(placement.X, placement.Y);
                _rotateStartAngle = placement.RotationDegrees;
            }
            // The undo snapshot is taken at press, before any move changes the placement, so a
            // single undo restores the pre-drag state. It is pushed even when the handle is
            // released without moving.
            PushUndoSnapshot();
        }

        // Resize/Rotate scrub : maps the pointer delta into the placement's UNROTATED
        // local frame so a handle keeps tracking the world corner/edge regardless
        // of the item rotation.
        private void Handle_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            // This handler is also reached through CanvasHost_PointerMoved after capture, and it
            // returns when no handle drag is active.
            if (_activeResizeHandle == ResizeHandle.None || _resizePlacement == null)
            {
                return;
            }
            e.Handled = true;

            Point currentPointerWorld = WorldPoint(e);
            
            // Handle rotation separately
            if (_activeResizeHandle == ResizeHandle.Rotate)
            {
                // Calculate angle from placement center to current pointer position
                double startAngle = Math.Atan2(_resizePointerStart.Y - _rotatePlacementCenter.Y, 
                                              _resizePointerStart.X - _rotatePlacementCenter.X);
                double currentAngle = Math.Atan2(currentPointerWorld.Y - _rotatePlacementCenter.Y, 
                                                currentPointerWorld.X - _rotatePlacementCenter.X);
                
                // Calculate rotation delta (in radians, convert to degrees)
                double rotationDelta = (currentAngle - startAngle) * (180.0 / Math.PI);
                _resizePlacement.RotationDegrees = _rotateStartAngle + rotationDelta;
            }
            else
            {
                // Both pointer positions are mapped into the placement's local frame, so the delta
                // runs along the box's own axes and the width and height changes can be read
                // straight from it.
                Point startLocal = PlacementPointToLocal(_resizePlacement, _resizePointerStart);
                Point currentLocal = PlacementPointToLocal(_resizePlacement, currentPointerWorld);

                double dxMm = DisplayMetrics.DipToMm(currentLocal.X - startLocal.X);
                double dyMm = DisplayMetrics.DipToMm(currentLocal.Y - startLocal.Y);

                double newWidthMm = _resizeStartWidthMm;
                double newHeightMm = _resizeStartHeightMm;
                // signX and signY record which side moves (+1 right or bottom, -1 left or top, 0
                // fixed). The three flags record whether a corner, a left/right edge or a
                // top/bottom edge is being dragged.
                int signX = 0, signY = 0;
                bool bothAxes = false, widthOnly = false, heightOnly = false;

                // Left and top handles subtract the delta, because dragging them outward moves the
                // pointer in the negative direction. Example: a BR drag of (10, 4) mm on a 50 × 30
                // mm box gives 60 × 34 mm, and a TL drag of the same amount gives 40 × 26 mm.
                switch (_activeResizeHandle)
                {
                    case ResizeHandle.BR: newWidthMm = _resizeStartWidthMm + dxMm; newHeightMm = _resizeStartHeightMm + dyMm; signX = 1; signY = 1; bothAxes = true; break;
                    case ResizeHandle.BL: newWidthMm = _resizeStartWidthMm - dxMm; newHeightMm = _resizeStartHeightMm + dyMm; signX = -1; signY = 1; bothAxes = true; break;
                    case ResizeHandle.TR: newWidthMm = _resizeStartWidthMm + dxMm; newHeightMm = _resizeStartHeightMm - dyMm; signX = 1; signY = -1; bothAxes = true; break;
                    case ResizeHandle.TL: newWidthMm = _resizeStartWidthMm - dxMm; newHeightMm = _resizeStartHeightMm - dyMm; signX = -1; signY = -1; bothAxes = true; break;
                    case ResizeHandle.MR: newWidthMm = _resizeStartWidthMm + dxMm; signX = 1; widthOnly = true; break;
                    case ResizeHandle.ML: newWidthMm = _resizeStartWidthMm - dxMm; signX = -1; widthOnly = true; break;
                    case ResizeHandle.BC: newHeightMm = _resizeStartHeightMm + dyMm; signY = 1; heightOnly = true; break;
                    case ResizeHandle.TC: newHeightMm = _resizeStartHeightMm - dyMm; signY = -1; heightOnly = true; break;
                }

                // Floor before the optional aspect hold.
                newWidthMm = Math.Max(5.0, newWidthMm);
                newHeightMm = Math.Max(5.0, newHeightMm);

                // The aspect hold is LockAspectRatio exclusive-or the Alt (Menu) key, read from
                // the thread's keyboard state. Alt turns the hold off when the lock is on, and on
                // when the lock is off.
                bool useAspectRatio = State.LockAspectRatio ^
                    InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Menu).HasFlag(CoreVirtualKeyStates.Down);

                if (useAspectRatio)
                {
                    // ALT toggles the aspect lock; corners pick the dominant-axis scale factor so
                    // small motion stays on-axis instead of snapping diagonally.
                    if (bothAxes)
                    {
                        // Corner example: 50 × 30 mm grown to 60 × 34 mm gives scales 1.2 and
                        // 1.133. Width changed more, so 1.2 is used for both axes and the result
                        // is 60 × 36 mm. The 5 mm floor is applied again, so a very small box can
                        // lose the exact ratio.
                        double scaleW = newWidthMm / _resizeStartWidthMm;
                        double scaleH = newHeightMm / _resizeStartHeightMm;
                        double dominant = Math.Abs(scaleW - 1.0) >= Math.Abs(scaleH - 1.0) ? scaleW : scaleH;
                        newWidthMm = Math.Max(5.0, _resizeStartWidthMm * dominant);
                        newHeightMm = Math.Max(5.0, _resizeStartHeightMm * dominant);
                    }
                    else if (widthOnly)
                    {
                        // An edge handle drives its own axis, and the other axis follows by the
                        // same ratio of its start size.
                        newHeightMm = Math.Max(5.0, _resizeStartHeightMm * (newWidthMm / _resizeStartWidthMm));
                    }
                    else if (heightOnly)
                    {
                        newWidthMm = Math.Max(5.0, _resizeStartWidthMm * (newHeightMm / _resizeStartHeightMm));
                    }
                }

                // Let the placement prepare its raster for the new size before the box changes.
                State.PrepareRasterStretch(_resizePlacement, newWidthMm, newHeightMm);

                _resizePlacement.WidthMm = newWidthMm;
                _resizePlacement.HeightMm = newHeightMm;

                // Anchor the opposite edge/corner so it stays fixed after the size change:
                // the world-space centre must shift by the signed half-delta along each
                // local axis, rotated back into world by the placement's rotation.
                double localOffsetX = signX * MmToDip(newWidthMm - _resizeStartWidthMm) / 2.0;
                double localOffsetY = signY * MmToDip(newHeightMm - _resizeStartHeightMm) / 2.0;
                var anchorWorld = PlacementVectorToWorld(_resizePlacement, localOffsetX, localOffsetY);
                _resizePlacement.X = _resizeStartX + anchorWorld.X;
                _resizePlacement.Y = _resizeStartY + anchorWorld.Y;
            }
            
            // NotifyTransformChanged and a canvas invalidate run on every rotate or resize move;
            // dirty marking waits for the release.
            State.NotifyTransformChanged();
            SheetCanvasControl?.Invalidate();
        }

        /// <summary>
        /// Starts an image-handle drag. It captures the pointer and records the raster's scales,
        /// effective size and offsets at press, plus the pivot for a rotate handle. It then pushes
        /// an undo snapshot before anything changes.
        /// </summary>
        private void ImageHandle_PointerPressed(object sender, PointerRoutedEventArgs e, PlacementItem placement, ResizeHandle handle)
        {
            e.Handled = true;
            (CanvasHost).CapturePointer(e.Pointer);
            _activeImageHandle = handle;
            _imageResizePlacement = placement;
            _imageResizePointerStart = WorldPoint(e);
            _imageResizeStartScale = placement.RasterScale <= 0 ? 1.0 : placement.RasterScale;
            _imageResizeStartScaleY = placement.RasterScaleY <= 0 ? _imageResizeStartScale : placement.RasterScaleY;
            var effSize = ImageEffectiveSize(placement);
            _imageResizeStartWidth = effSize.w;
            _imageResizeStartHeight = effSize.h;
            _imageResizeStartOffsetX = placement.RasterOffsetX;
            _imageResizeStartOffsetY = placement.RasterOffsetY;
            if (handle == ResizeHandle.Rotate)
            {
                _imageRotateCenter = ImageCenterWorld(placement);
                _imageRotateStartAngle = placement.RasterRotationDegrees;
            }
            PushUndoSnapshot();
        }

        private void ImageHandle_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (_activeImageHandle == ResizeHandle.None || _imageResizePlacement == null)
                return;

            e.Handled = true;

            Point currentPointerWorld = WorldPoint(e);

            if (_activeImageHandle == ResizeHandle.Rotate)
            {
                // The image art rotates about its own centre, so the angle sweeps around
                // that centre rather than the block origin.
                double startAngle = Math.Atan2(_imageResizePointerStart.Y - _imageRotateCenter.Y,
                    _imageResizePointerStart.X - _imageRotateCenter.X);
                double currentAngle = Math.Atan2(currentPointerWorld.Y - _imageRotateCenter.Y,
                    currentPointerWorld.X - _imageRotateCenter.X);
                _imageResizePlacement.RasterRotationDegrees = _imageRotateStartAngle + (currentAngle - startAngle) * (180.0 / Math.PI);
            }
            else
            {
                // The pointer is mapped into the image's own frame around its current centre, so
                // the drag delta runs along the image axes.
                Point center = ImageCenterWorld(_imageResizePlacement);
                Point startLocal = ImagePointToLocal(_imageResizePlacement, center, _imageResizePointerStart);
                Point currentLocal = ImagePointToLocal(_imageResizePlacement, center, currentPointerWorld);

                double dx = currentLocal.X - startLocal.X;
                double dy = currentLocal.Y - startLocal.Y;

                // Start sizes are floored at 20 DIP so the ratios below never divide by a
                // near-zero size; a 10 DIP image is treated as 20 DIP.
                const double MinImageSize = 20.0;
                double startWidth = Math.Max(MinImageSize, _imageResizeStartWidth);
                double startHeight = Math.Max(MinImageSize, _imageResizeStartHeight);
                double newWidth = startWidth;
                double newHeight = startHeight;

                switch (_activeImageHandle)
                {
                    case ResizeHandle.BR: newWidth = startWidth + dx; newHeight = startHeight + dy; break;
                    case ResizeHandle.BL: newWidth = startWidth - dx; newHeight = startHeight + dy; break;
                    case ResizeHandle.TR: newWidth = startWidth + dx; newHeight = startHeight - dy; break;
                    case ResizeHandle.TL: newWidth = startWidth - dx; newHeight = startHeight - dy; break;
                    case ResizeHandle.MR: newWidth = startWidth + dx; break;
                    case ResizeHandle.ML: newWidth = startWidth - dx; break;
                    case ResizeHandle.BC: newHeight = startHeight + dy; break;
                    case ResizeHandle.TC: newHeight = startHeight - dy; break;
                }

                // The ratios are relative to the floored start size. Example: a 200 DIP start
                // width with BR dragged 100 DIP right gives widthRatio 1.5, while a width-only
                // edge leaves heightRatio at 1.
                double widthRatio = newWidth / startWidth;
                double heightRatio = newHeight / startHeight;

                // Corners affect both axes, ML and MR affect only width, and TC and BC affect only
                // height; Rotate and None affect neither.
                bool affectsWidth = _activeImageHandle switch
                {
                    ResizeHandle.TL or ResizeHandle.TR or ResizeHandle.ML or ResizeHandle.MR or ResizeHandle.BL or ResizeHandle.BR => true,
                    _ => false
                };
                bool affectsHeight = _activeImageHandle switch
                {
                    ResizeHandle.TL or ResizeHandle.TC or ResizeHandle.TR or ResizeHandle.BL or ResizeHandle.BC or ResizeHandle.BR => true,
                    _ => false
                };
                // Alt here comes from the event's key modifiers and only turns the lock off; with
                // the lock already off, Alt changes nothing.
                bool altDown = (e.KeyModifiers & Windows.System.VirtualKeyModifiers.Menu) != 0;

                double guideScale = 1.0;
                double guideScaleY = 1.0;

                if (State.LockAspectRatio && !altDown)
                {
                    // Single uniform scale across both axes. Corners pick whichever axis moved more;
                    // edge handles keep the matching axis authoritative and the other axis follows.
                    double guideScaleAspect;
                    // Example: a corner with widthRatio 1.5 and heightRatio 1.1 uses 1.5 for both
                    // axes. The strict > means a tie picks heightRatio.
                    if (affectsWidth && affectsHeight)
                        guideScaleAspect = Math.Abs(widthRatio - 1.0) > Math.Abs(heightRatio - 1.0) ? widthRatio : heightRatio;
                    else if (affectsWidth)
                        guideScaleAspect = widthRatio;
                    else
                        guideScaleAspect = heightRatio;

                    guideScale = guideScaleAspect;
                    guideScaleY = guideScaleAspect;
                }
                else
                {
                    // Unlocked, each axis takes its own ratio only when the handle touches it;
                    // otherwise that guide scale stays at 1 and the axis keeps its start scale.
                    if (affectsWidth)
                        guideScale = widthRatio;
                    if (affectsHeight)
                        guideScaleY = heightRatio;
                }

                // Clamp the crop-scale factor (you can't usefully crop the source window to a sliver or
                // stretch it absurdly).
                double cropScale = System.Math.Clamp(_imageResizeStartScale * guideScale, 0.25, 4.0);
                double cropScaleY = System.Math.Clamp(_imageResizeStartScaleY * guideScaleY, 0.25, 4.0);

                // The size that the clamped scales actually give.
                double scaledWidth = startWidth * (cropScale / _imageResizeStartScale);
                double scaledHeight = startHeight * (cropScaleY / _imageResizeStartScaleY);

                // Anchor the opposite edge/corner so it stays fixed after the size change:
                // the centre shifts by the signed half-delta along each local axis, rotated
                // back into world by the placement's raster rotation.
                double localOffsetDipX = 0, localOffsetDipY = 0;
                // Right-side handles shift the centre by plus half the growth and left-side
                // handles by minus half; the second switch does the same on Y for bottom and top.
                // Example: 200 growing to 300 DIP on a right handle gives +50.
                switch (_activeImageHandle)
                {
                    case ResizeHandle.TR: case ResizeHandle.MR: case ResizeHandle.BR:
                        localOffsetDipX = (scaledWidth - startWidth) / 2.0;
                        break;
                    case ResizeHandle.TL: case ResizeHandle.ML: case ResizeHandle.BL:
                        localOffsetDipX = -(scaledWidth - startWidth) / 2.0;
                        break;
                }
                switch (_activeImageHandle)
                {
                    case ResizeHandle.BC: case ResizeHandle.BL: case ResizeHandle.BR:
                        localOffsetDipY = (scaledHeight - startHeight) / 2.0;
                        break;
                    case ResizeHandle.TC: case ResizeHandle.TL: case ResizeHandle.TR:
                        localOffsetDipY = -(scaledHeight - startHeight) / 2.0;
                        break;
                }

                // The local shift is turned into world axes using RasterRotationDegrees alone.
                double raster = _imageResizePlacement.RasterRotationDegrees * Math.PI / 180.0;
                double rCos = Math.Cos(raster);
                double rSin = Math.Sin(raster);
                double worldOffsetDipX = localOffsetDipX * rCos - localOffsetDipY * rSin;
                double worldOffsetDipY = localOffsetDipX * rSin + localOffsetDipY * rCos;

                // Offsets are stored as fractions of the placement box, so the DIP shift is
                // divided by the placement size, floored at 1 DIP. Example: +50 DIP on a 400 DIP
                // wide placement adds 0.125 to RasterOffsetX.
                double placementWidthDip = Math.Max(1.0, MmToDip(_imageResizePlacement.WidthMm));
                double placementHeightDip = Math.Max(1.0, MmToDip(_imageResizePlacement.HeightMm));

                // RasterScale / RasterScaleY is the SourceCrop-window multiplier; an edge handle changes
                // exactly one axis and leaves the scale on the opposite axis intact.
                _imageResizePlacement.RasterScale = cropScale;
                _imageResizePlacement.RasterScaleY = cropScaleY;
                _imageResizePlacement.RasterOffsetX = _imageResizeStartOffsetX + worldOffsetDipX / placementWidthDip;
                _imageResizePlacement.RasterOffsetY = _imageResizeStartOffsetY + worldOffsetDipY / placementHeightDip;
            }

            State.NotifyTransformChanged();
            SheetCanvasControl?.Invalidate();
        }

        /// <summary>
        /// Ends an image-handle drag and returns early when none is active, so a stray release does
        /// nothing. Unlike ImageMove_PointerReleased, it releases the capture itself.
        /// </summary>
        private void ImageHandle_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (_activeImageHandle == ResizeHandle.None)
                return;

            _activeImageHandle = ResizeHandle.None;
            _imageResizePlacement = null;
            (CanvasHost).ReleasePointerCapture(e.Pointer);
            State.MarkDirty();
            State.NotifyPlacementEdited();
            RenderPlacements();
        }

        /// <summary>
        /// Starts an image move from a world-space point and pushes the undo snapshot at press. It
        /// neither captures the pointer nor touches the event.
        /// </summary>
        private void ImageMove_PointerPressed(PlacementItem placement, Point worldPoint)
        {
            imageMoveActive = true;
            imageMovePlacement = placement;
            imageMoveDragStart = worldPoint;
            imageMoveStartOffsetX = placement.RasterOffsetX;
            imageMoveStartOffsetY = placement.RasterOffsetY;
            imageMoveMoved = false;
            PushUndoSnapshot();
        }

        // A move that stays within the slop radius is a click, not the start of a drag.
        private bool PastDragSlop(double dx, double dy)
        {
            // Example: zoom 2 gives a 2 DIP radius, and zoom 0.05 is floored to 0.1, giving 40
            // DIP. Because of the >=, a move of exactly the radius counts as a drag.
            double slopDips = 4.0 / Math.Max(MinZoom, zoom); // 4px client-pixel radius → content DIPs
            return (dx * dx + dy * dy) >= (slopDips * slopDips);
        }

        /// <summary>
        /// Uses the same mapping as the raster pan in CanvasHost_PointerMoved, but with its own
        /// state, and it notifies State of the transform change on every applied move.
        /// </summary>
        private void ImageMove_PointerMoved(Point worldPoint)
        {
            if (!imageMoveActive || imageMovePlacement == null)
                return;

            double placementWidthDip = MmToDip(imageMovePlacement.WidthMm);
            double placementHeightDip = MmToDip(imageMovePlacement.HeightMm);
            double rotationRadians = -imageMovePlacement.RotationDegrees * Math.PI / 180.0;

            double worldDeltaX = worldPoint.X - imageMoveDragStart.X;
            double worldDeltaY = worldPoint.Y - imageMoveDragStart.Y;

            if (!imageMoveMoved)
            {
                if (!PastDragSlop(worldDeltaX, worldDeltaY)) { return; }
                imageMoveMoved = true;
            }

            double localDeltaX = worldDeltaX * Math.Cos(rotationRadians) - worldDeltaY * Math.Sin(rotationRadians);
            double localDeltaY = worldDeltaX * Math.Sin(rotationRadians) + worldDeltaY * Math.Cos(rotationRadians);

            imageMovePlacement.RasterOffsetX = imageMoveStartOffsetX + (localDeltaX / placementWidthDip);
            imageMovePlacement.RasterOffsetY = imageMoveStartOffsetY + (localDeltaY / placementHeightDip);

            State.NotifyTransformChanged();
            SheetCanvasControl?.Invalidate();
        }

        /// <summary>
        /// Ends the move and marks the document dirty, even when the pointer never passed the slop.
        /// </summary>
        private void ImageMove_PointerReleased()
        {
            if (!imageMoveActive)
                return;

            imageMoveActive = false;
            imageMovePlacement = null;
            State.MarkDirty();
            State.NotifyPlacementEdited();
            RenderPlacements();
        }

        /// <summary>
        /// Starts a node-dot drag only when the sender is an Ellipse tagged with a CutPathNodeItem.
        /// The dot itself captures the pointer, and the node becomes the selected cut-path node.
        /// </summary>
        private void NodeDot_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Ellipse dot && dot.Tag is CutPathNodeItem node)
            {
                e.Handled = true;
                dot.CapturePointer(e.Pointer);
                _draggingNode = node;
                _draggingNodeDot = dot;
                State.SelectedCutPathNode = node;
                // The press is recorded in SheetView coordinates and the node at its normalized
                // position, so each move can work from the total delta.
                _nodeDragStart = e.GetCurrentPoint(SheetView).Position;
                _nodeDragStartX = node.X;
                _nodeDragStartY = node.Y;
                PushUndoSnapshot();
            }
        }

        private void NodeDot_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            // The selected placement supplies the size that turns the pointer delta into
            // normalized node units; with no selection the move is ignored.
            if (_draggingNode == null || _draggingNodeDot == null || State.SelectedPlacement == null)
                return;

            e.Handled = true;
            var pointerPos = e.GetCurrentPoint(SheetView).Position;
            var placement = State.SelectedPlacement;
            double wDip = MmToDip(placement.WidthMm);
            double hDip = MmToDip(placement.HeightMm);

            // Example: a 100 DIP wide placement and a 20 DIP move to the right give dx 0.2, and a
            // node at 0.9 is clamped to 1.0, which keeps nodes inside the box.
            double dx = (pointerPos.X - _nodeDragStart.X) / wDip;
            double dy = (pointerPos.Y - _nodeDragStart.Y) / hDip;

            _draggingNode.X = Math.Clamp(_nodeDragStartX + dx, 0.0, 1.0);
            _draggingNode.Y = Math.Clamp(_nodeDragStartY + dy, 0.0, 1.0);

            // A dot on the node editor layer is positioned in sheet space, so it is
            // offset by the placement's top-left corner.
            double placementLeft = placement.X - wDip / 2.0;
            double placementTop = placement.Y - hDip / 2.0;
            // A dot whose parent is not NodeEditorLayer is placed in the placement's own
            // coordinates, without the top-left offset. In both cases 8 DIP is subtracted on each
            // axis.
            if (_draggingNodeDot.Parent == NodeEditorLayer)
            {
                Microsoft.UI.Xaml.Controls.Canvas.SetLeft(_draggingNodeDot, placementLeft + _draggingNode.X * wDip - 8.0);
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(_draggingNodeDot, placementTop + _draggingNode.Y * hDip - 8.0);
            }
            else
            {
                Microsoft.UI.Xaml.Controls.Canvas.SetLeft(_draggingNodeDot, _draggingNode.X * wDip - 8.0);
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(_draggingNodeDot, _draggingNode.Y * hDip - 8.0);
            }
        }

        // On release the dragged node is written back to the cut path.
        private void NodeDot_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            // The event is marked handled and the capture released before the null check, so a
            // release on a dot with no drag is still consumed.
            e.Handled = true;
            if (sender is Ellipse dotEl)
                dotEl.ReleasePointerCapture(e.Pointer);
            var node = _draggingNode;
            _draggingNode = null;
            _draggingNodeDot = null;
            if (node == null) return;

            // The model node is found by its subpath and node index and updated through
            // UpdateCutPathNode. The in and out handles shift by the same delta as the anchor,
            // which keeps the curve's shape around it. Example: an anchor moved from (0.2, 0.3) to
            // (0.25, 0.3) moves an in-handle at (0.1, 0.3) to (0.15, 0.3).
            UpdateCutPathNode(node.SubpathIndex, node.NodeIndex, n =>
            {
                double dx = node.X - n.P.X;
                double dy = node.Y - n.P.Y;
                n.P = new PathPoint(node.X, node.Y);
                // The node's handles move along with it.
                if (n.I != null) n.I = new PathPoint(n.I.X + dx, n.I.Y + dy);
                if (n.O != null) n.O = new PathPoint(n.O.X + dx, n.O.Y + dy);
            });

            // Redraw from the (updated) model so the node and its trailing lines stay in sync.
            RenderNodeEditor();
        }

        // View limits; the canvas code also floors zoom at MinZoom for its screen-constant sizes.
        private const double MinZoom = 0.1;
        private const double MaxZoom = 8.0;
        // Set while the zoom slider is moved to follow the zoom, so its ValueChanged is not a user zoom.
        private bool _syncingZoomSlider;
        // Inspector resize grip drag.
        private bool _isResizingInspector;
        /// <summary>
        /// Pointer X in window coordinates and the inspector column width at press.
        /// </summary>
        private double _inspectorGripStartX;
        private double _inspectorGripStartWidth;

        /// <summary>
        /// Centre of CanvasHost in its own pixels, the anchor for button and slider zooms.
        /// </summary>
        private Point CanvasHostCenter => new(CanvasHost.ActualWidth / 2, CanvasHost.ActualHeight / 2);

        /// <summary>
        /// Zooms to newZoom (clamped to 10 %–800 %) about an anchor in CanvasHost pixels: the sheet
        /// point under the anchor stays under it.
        /// </summary>
        private void SetZoom(double newZoom, Point anchor)
        {
            newZoom = Math.Clamp(newZoom, MinZoom, MaxZoom);
            // Keeps the sheet point under the anchor fixed, since that point is (anchor - pan) /
            // zoom both before and after. Example: zoom 1, panX 100, anchor 300 and newZoom 2 give
            // panX -100, and sheet point 200 stays under the anchor. The clamped zoom is used, so
            // the pan matches the zoom actually applied.
            panX = anchor.X - (anchor.X - panX) * newZoom / zoom;
            panY = anchor.Y - (anchor.Y - panY) * newZoom / zoom;
            zoom = newZoom;
            OnViewChanged();
        }

        /// <summary>
        /// Shared refresh after any zoom or pan: sync the zoom controls, redraw the canvas and
        /// update the rulers.
        /// </summary>
        private void OnViewChanged()
        {
            SyncZoomControls();
            SheetCanvasControl?.Invalidate();
            UpdateRulers();
        }

        /// <summary>The zoom label shows the zoom in percent; the slider's value is the zoom itself.</summary>
        private void SyncZoomControls()
        {
            if (ZoomLabelText is not null)
                ZoomLabelText.Text = $"{Math.Round(zoom * 100)}%";
            // The slider is written only when it differs by more than 0.005, and the guard flag
            // stops its ValueChanged from calling SetZoom again.
            if (ZoomSlider is not null && Math.Abs(ZoomSlider.Value - zoom) > 0.005)
            {
                _syncingZoomSlider = true;
                ZoomSlider.Value = zoom;
                _syncingZoomSlider = false;
            }
        }

        /// <summary>
        /// Each button step multiplies or divides the zoom by 1.25 about the canvas centre, and
        /// SetZoom clamps the result.
        /// </summary>
        private void ZoomIn_Click(object sender, RoutedEventArgs e) => SetZoom(zoom * 1.25, CanvasHostCenter);

        private void ZoomOut_Click(object sender, RoutedEventArgs e) => SetZoom(zoom / 1.25, CanvasHostCenter);

        /// <summary>100 %: one sheet DIP per screen DIP, so the sheet shows at its printed size.</summary>
        private void ActualSize_Click(object sender, RoutedEventArgs e) => SetZoom(1.0, CanvasHostCenter);

        private void ZoomSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // Ignored while SyncZoomControls is setting the value, and before CanvasHost exists.
            if (_syncingZoomSlider || CanvasHost is null) return;
            SetZoom(e.NewValue, CanvasHostCenter);
        }

        /// <summary>
        /// Fits the whole sheet in the canvas, leaving the toolbar inset above and below and 24 DIP
        /// at the sides, and centres it.
        /// </summary>
        private void Fit_Click(object sender, RoutedEventArgs e)
        {
            if (CanvasHost is null || SheetView is null) return;
            // 48 is the 24 DIP side margin counted on both sides. The !(x > 0) tests also reject
            // NaN sheet sizes. The zoom is the smaller of the two axis fits, clamped, and
            // CenterSheet then places the sheet.
            double availableWidth = CanvasHost.ActualWidth - 48;
            double availableHeight = CanvasHost.ActualHeight - 2 * FitToolbarInset;
            if (availableWidth <= 0 || availableHeight <= 0 || !(ViewSheetWidth > 0) || !(ViewSheetHeight > 0)) return;
            zoom = Math.Clamp(Math.Min(availableWidth / ViewSheetWidth, availableHeight / ViewSheetHeight), MinZoom, MaxZoom);
            CenterSheet();
            SyncZoomControls();
        }

        /// <summary>
        /// Fits the selected placements' outlines (as shown, rotation included) in the canvas and
        /// centres them; with nothing selected it fits the sheet.
        /// </summary>
        private void FitSelection_Click(object sender, RoutedEventArgs e)
        {
            // With no selection, or before CanvasHost exists, this falls back to fitting the whole
            // sheet.
            var selected = SelectedPlacements().ToList();
            if (selected.Count == 0 || CanvasHost is null)
            {
                Fit_Click(sender, e);
                return;
            }
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var placement in selected)
            {
                // Each placement's local selection box is taken through its four corners into
                // world and then view coordinates. The min and max over all corners give an
                // axis-aligned box that includes rotation.
                Rect box = SelectionBoundsLocal(placement);
                foreach (var corner in new[] { new Point(box.Left, box.Top), new Point(box.Right, box.Top), new Point(box.Right, box.Bottom), new Point(box.Left, box.Bottom) })
                {
                    var world = PlacementPointToWorld(placement, corner);
                    var view = SheetToView(world.X, world.Y);
                    minX = Math.Min(minX, view.X); minY = Math.Min(minY, view.Y);
                    maxX = Math.Max(maxX, view.X); maxY = Math.Max(maxY, view.Y);
                }
            }
            double availableWidth = CanvasHost.ActualWidth - 48;
            double availableHeight = CanvasHost.ActualHeight - 2 * FitToolbarInset;
            if (availableWidth <= 0 || availableHeight <= 0) return;
            // A zero-size selection (a point) keeps the zoom and is only centred.
            double width = maxX - minX, height = maxY - minY;
            if (width > 0 && height > 0)
                zoom = Math.Clamp(Math.Min(availableWidth / width, availableHeight / height), MinZoom, MaxZoom);
            // The pan treats view coordinates as unscaled (screen = view × zoom + pan), so these
            // lines put the box's midpoint at the canvas centre.
            panX = CanvasHost.ActualWidth / 2 - (minX + width / 2) * zoom;
            panY = CanvasHost.ActualHeight / 2 - (minY + height / 2) * zoom;
            OnViewChanged();
        }

        /// <summary>
        /// Ctrl+wheel (and a touchpad pinch) zooms about the pointer; the wheel pans vertically,
        /// Shift+wheel and a horizontal wheel pan sideways.
        /// </summary>
        private void CanvasHost_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
        {
            // A zero delta returns without marking the event handled; every nonzero wheel event is
            // handled here.
            var point = e.GetCurrentPoint(CanvasHost);
            int delta = point.Properties.MouseWheelDelta;
            if (delta == 0) return;
            e.Handled = true;
            if (e.KeyModifiers.HasFlag(Windows.System.VirtualKeyModifiers.Control))
            {
                // One 120-unit notch zooms by 25 %.
                SetZoom(zoom * Math.Pow(1.25, delta / 120.0), point.Position);
                return;
            }
            // Panning uses the raw wheel delta as DIPs: a horizontal wheel subtracts it from panX,
            // Shift adds it to panX, and the plain wheel adds it to panY.
            if (point.Properties.IsHorizontalMouseWheel)
                panX -= delta;
            else if (e.KeyModifiers.HasFlag(Windows.System.VirtualKeyModifiers.Shift))
                panX += delta;
            else
                panY += delta;
            OnViewChanged();
        }

        // The toolbar toggles carry their own checked state (bound to State both ways); the canvas
        // context menu's plain items flip the current value.
        private static bool ToggledValue(object sender, bool current) => sender switch
        {
            ToggleButton button => button.IsChecked == true,
            ToggleMenuFlyoutItem item => item.IsChecked,
            _ => !current,
        };

        /// <summary>
        /// panMode is a field of this window, while the other toggles write their value to State.
        /// </summary>
        private void PanToggle_Click(object sender, RoutedEventArgs e) => panMode = ToggledValue(sender, panMode);

        private void CutToggle_Click(object sender, RoutedEventArgs e) =>
            State.ShowCutOverlays = ToggledValue(sender, State.ShowCutOverlays);

        private void BgToggle_Click(object sender, RoutedEventArgs e) =>
            State.ShowSheetBackground = ToggledValue(sender, State.ShowSheetBackground);

        private void PrintColorsToggle_Click(object sender, RoutedEventArgs e) =>
            State.ShowPrintColors = ToggledValue(sender, State.ShowPrintColors);

        private void ToggleRulers_Click(object sender, RoutedEventArgs e) =>
            State.ShowRulers = ToggledValue(sender, State.ShowRulers);

        /// <summary>The canvas turns a quarter; State's change refits the sheet.</summary>
        private void LandscapeToggle_Click(object sender, RoutedEventArgs e) =>
            State.CanvasLandscape = ToggledValue(sender, State.CanvasLandscape);

        // Inspector resize grip (drag to set the Inspector panel width), like the library grip; the
        // inspector sits on the right, so dragging left widens it.
        private void InspectorGrip_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            // During a grip drag the pointer can leave the thin grip, so the exit handler keeps
            // the resize cursor while _isResizingInspector is set.
            InspectorResizeGrip.SetCursor(_resizeCursor);
        }

        private void InspectorGrip_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (!_isResizingInspector)
                InspectorResizeGrip.SetCursor(_defaultCursor);
        }

        private void InspectorGrip_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Positions are taken relative to the window through GetCurrentPoint(null), so the
            // delta is not affected by the grip moving as the column resizes.
            _isResizingInspector = true;
            _inspectorGripStartX = e.GetCurrentPoint(null).Position.X;
            _inspectorGripStartWidth = InspectorColumn.ActualWidth;
            ((UIElement)sender).CapturePointer(e.Pointer);
        }

        private void InspectorGrip_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (!_isResizingInspector) return;
            // Example: a 300 DIP start width and a pointer moved 40 DIP left give 340 DIP.
            double x = e.GetCurrentPoint(null).Position.X;
            // The width stays within the column's own limits, as at start-up.
            double newWidth = Math.Clamp(_inspectorGripStartWidth - (x - _inspectorGripStartX),
                InspectorColumn.MinWidth, InspectorColumn.MaxWidth);
            InspectorColumn.Width = new GridLength(newWidth);
        }

        private void InspectorGrip_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            _isResizingInspector = false;
            ((UIElement)sender).ReleasePointerCapture(e.Pointer);
            // The final width is saved to AppPreferences on release, not on every move.
            AppPreferences.InspectorColumnWidth = InspectorColumn.ActualWidth;
        }

        // Library resize grip (drag to set the Library panel width).
        private void LibraryGrip_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            LibraryResizeGrip.SetCursor(_resizeCursor);
        }

        private void LibraryGrip_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (!_isResizingLibrary)
                LibraryResizeGrip.SetCursor(_defaultCursor);
        }

        private void LibraryGrip_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            _isResizingLibrary = true;
            _gripDragStartX = e.GetCurrentPoint(null).Position.X;
            _gripDragStartWidth = LibraryColumn.ActualWidth;
            ((UIElement)sender).CapturePointer(e.Pointer);
        }

        private void LibraryGrip_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (!_isResizingLibrary) return;
            double x = e.GetCurrentPoint(null).Position.X;
            // Dragging right widens the library, and the width is clamped to 180..800 DIP.
            // Example: a 250 DIP start and a 100 DIP move right give 350 DIP.
            double newWidth = Math.Clamp(_gripDragStartWidth + (x - _gripDragStartX), 180, 800);
            LibraryColumn.Width = new GridLength(newWidth);
        }

        private void LibraryGrip_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            _isResizingLibrary = false;
            ((UIElement)sender).ReleasePointerCapture(e.Pointer);
            // As with the inspector, the width is saved to AppPreferences only on release.
            AppPreferences.LibraryColumnWidth = LibraryColumn.ActualWidth;
        }
    }
}
