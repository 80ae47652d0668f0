/*
 * Draws the main window's Win2D canvases: the animated dot grid, the sheet with its placements,
 * the rulers and the mini sheet preview. The sheet draw sets a view transform (optional quarter
 * turn, then zoom, then pan) and makes two passes over the placements. The first pass draws
 * artwork: sticker fill or artwork ring, placeholder, SVG or bitmap clipped to the crop geometry,
 * then any cut-line border. The second pass draws overlays: cut lines, peel icon, selection
 * handles, the cut-layer bounding box and the path editor. The per-placement routines save the
 * session transform, rotate about the placement centre and restore the saved transform on return.
 * Bitmaps, SVG documents, print-colour bitmaps and artwork halos come from caches keyed by file
 * path or placement id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Xml.Dom;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Svg;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using BriroLia.Models;
using PointerUpdateKind = Microsoft.UI.Input.PointerUpdateKind;
using WinRT.Interop;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    private void DrawPlacementRaster(CanvasControl sender, CanvasDrawingSession ds, PlacementItem placement)
    {
        // Hidden placements draw no artwork and no border; overlays are handled separately by
        // DrawPlacementOverlay.
        if (!placement.Visible) return;
        // X and Y are the placement centre in sheet DIP, so left and top are the unrotated
        // top-left corner. For example, a box 200 DIP wide centred at X=300 has left=200.
        double w = MmToDip(placement.WidthMm);
        double h = MmToDip(placement.HeightMm);
        double left = placement.X - w / 2;
        double top = placement.Y - h / 2;
        // The rotation is multiplied before the canvas transform, so it turns the placement about
        // its centre in sheet space before zoom and pan apply. The saved canvas transform is
        // restored on every return.
        var canvasTransform = ds.Transform;
        ds.Transform = Matrix3x2.CreateRotation((float)(placement.RotationDegrees * Math.PI / 180),
            new Vector2((float)placement.X, (float)placement.Y)) * canvasTransform;
        // Later steps compose from this rotated base, never from a transform that already carries
        // a translation.
        var rotatedTransform = ds.Transform;
        // The placement's own sticker matches; failing that, the first sticker drawn from the
        // placement's file.
        var matchingSticker = State.Stickers.FirstOrDefault(s => s.Id == placement.StickerId)
            ?? State.Stickers.FirstOrDefault(s => s.FilePath == placement.FilePath);
        // The fill pass runs when the sticker has a background colour, or when its border is
        // artwork-aligned with a positive width.
        if (matchingSticker?.BackgroundFillColorHex != null
            || matchingSticker is { BorderAlignment: "artwork", BorderWidthMm: > 0 })
        {
            // The fill, and an artwork-hugging border ring, are drawn before the artwork so the
            // artwork paints over them. The translation
            // makes (0,0) the placement's top-left corner in rotated local space.
            ds.Transform = Matrix3x2.CreateTranslation((float)left, (float)top) * rotatedTransform;
            DrawStickerBorder(sender, ds, placement, matchingSticker, w, h, isFill: true);
            // Reset to the rotated base so the artwork branches below can add their own
            // translation once.
            ds.Transform = rotatedTransform;
        }
        // A placeholder sticker shows only the grey placeholder inside the crop shape, and skips
        // the artwork and the border pass entirely.
        if (matchingSticker?.IsPlaceholder == true)
        {
            ds.Transform = Matrix3x2.CreateTranslation((float)left, (float)top) * rotatedTransform;
            var placeholderCrop = GetOrCreateCropGeometryLocal(sender, placement, w, h);
            // With no crop geometry the layer is null, and a using statement on null does nothing,
            // so the placeholder draws unclipped.
            using (var placeholderLayer = placeholderCrop != null ? ds.CreateLayer(1f, placeholderCrop) : null)
                DrawTemplatePlaceholder(ds, new Rect(0, 0, w, h));
            // Restore before the early return so the next placement starts from the canvas
            // transform.
            ds.Transform = canvasTransform;
            return;
        }
        // The extension test ignores case, so ".SVG" also takes the vector branch.
        if (Path.GetExtension(placement.FilePath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
        {
            // While no SVG document is available, the artwork is skipped but the border pass below
            // still runs.
            if (GetCanvasSvgDocument(sender, placement.FilePath) is { } svg)
            {
                // Local (0,0) becomes the placement's top-left corner, which is the space the crop
                // geometry is built in.
                var transform = Matrix3x2.CreateTranslation((float)left, (float)top) * ds.Transform;
                ds.Transform = transform;
                var cropGeometry = GetOrCreateCropGeometryLocal(sender, placement, w, h);
                var clipLayer = cropGeometry != null ? ds.CreateLayer(1f, cropGeometry) : null;
                try
                {
                    // Without a recorded intrinsic size, the SVG is treated as having the
                    // placement's own size.
                    var svgSize = _canvasSvgSizes.TryGetValue(placement.FilePath, out var size) ? size : new Size(w, h);
                    var dest = new Rect(0, 0, w, h);
                    var destRect = RasterDestRect(placement, svgSize.Width, svgSize.Height, dest);
                    // The raster rotation turns the artwork about the centre of its destination
                    // rect, inside the placement rotation. Composing with transform applies the
                    // top-left translation exactly once.
                    ds.Transform = Matrix3x2.CreateRotation(
                        (float)(placement.RasterRotationDegrees * Math.PI / 180),
                        new Vector2((float)(destRect.X + destRect.Width / 2), (float)(destRect.Y + destRect.Height / 2))) * transform;
                    ds.DrawSvg(svg, new Size(destRect.Width, destRect.Height),
                        new Vector2((float)destRect.X, (float)destRect.Y));
                }
                finally
                {
                    // The clip layer is closed in finally, so a drawing failure does not leave the
                    // layer open on the session.
                    clipLayer?.Dispose();
                }
                // Return to the rotated base so the border pass can add its own translation.
                ds.Transform = rotatedTransform;
            }
        }
        else
        {
            // This may be the print-colour version of the bitmap. Null means the file has not
            // loaded yet, and the artwork is skipped for this frame.
            var bmp = GetCanvasBitmapForDisplay(sender, placement.FilePath);
            if (bmp != null)
            {
                // Crop the bitmap using the cut geometry path so image aligns exactly with cut line.
                var cropGeometry = GetOrCreateCropGeometryLocal(sender, placement, w, h);
                // The bitmap branch keeps the rotated transform without a translation and draws at
                // (left, top). The local crop geometry is therefore moved by left and top instead
                // of by the transform.
                CanvasGeometry? edgeLocal = null;
                if (cropGeometry != null)
                    edgeLocal = cropGeometry.Transform(Matrix3x2.CreateTranslation((float)left, (float)top));
                var destRect = RasterDestRect(placement,
                    bmp.Bounds.Width, bmp.Bounds.Height,
                    new Rect(left, top, w, h));
                if (edgeLocal != null)
                {
                    // edgeLocal is a new geometry made by Transform, so it is disposed here; the
                    // cached crop geometry it came from is left alone.
                    using (edgeLocal)
                    using (var layer = ds.CreateLayer(1f, edgeLocal))
                        DrawRasterWithPlacementFilters(ds, placement, bmp, destRect);
                }
                else
                {
                    DrawRasterWithPlacementFilters(ds, placement, bmp, destRect);
                }
            }
        }
        // Sticker border: drawn after the image.
        if (matchingSticker != null && matchingSticker.BorderWidthMm > 0)
        {
            // With isFill false, DrawStickerBorder draws only cut-line borders. An artwork-aligned
            // ring returns early there, because it was already drawn under the artwork.
            ds.Transform = Matrix3x2.CreateTranslation((float)left, (float)top) * rotatedTransform;
            DrawStickerBorder(sender, ds, placement, matchingSticker, w, h, isFill: false);
        }
        ds.Transform = canvasTransform;
    }

    /// <summary>
    /// Every size is proportional to the shorter side. For example, a 200×100 box gives minDim 100,
    /// inset 4, corner radius 5, dash width 1.2, icon size 24 and label size 7.
    /// </summary>
    private void DrawTemplatePlaceholder(CanvasDrawingSession ds, Rect bounds)
    {
        var minDim = Math.Min(bounds.Width, bounds.Height);
        var inset = minDim * 0.04;
        ds.FillRoundedRectangle(bounds, (float)(minDim * 0.05), (float)(minDim * 0.05),
            ColorHelper.FromArgb(255, 230, 230, 230));
        using var dash = new CanvasStrokeStyle { DashStyle = CanvasDashStyle.Dash };
        ds.DrawRoundedRectangle(
            new Rect(bounds.X + inset, bounds.Y + inset, Math.Max(1, bounds.Width - 2 * inset), Math.Max(1, bounds.Height - 2 * inset)),
            (float)(minDim * 0.05), (float)(minDim * 0.05),
            ColorHelper.FromArgb(255, 158, 158, 158), Math.Max(1, (float)(minDim * 0.012)), dash);
        // The upper 55% of the box holds the centred icon, and the label starts 4% of minDim below
        // it.
        double labelTop = bounds.Height * 0.55;
        var iconColor = ColorHelper.FromArgb(255, 140, 140, 140);
        using var iconFmt = new CanvasTextFormat
        {
            FontFamily = "Segoe MDL2 Assets",
            FontSize = (float)(minDim * 0.24),
            HorizontalAlignment = CanvasHorizontalAlignment.Center,
            VerticalAlignment = CanvasVerticalAlignment.Center,
        };
        ds.DrawText("\uE91B", new Rect(bounds.X, bounds.Y, bounds.Width, labelTop), iconColor, iconFmt);
        using var labelFmt = new CanvasTextFormat
        {
            FontFamily = "Segoe UI",
            FontSize = (float)(minDim * 0.07),
            HorizontalAlignment = CanvasHorizontalAlignment.Center,
            VerticalAlignment = CanvasVerticalAlignment.Top,
            WordWrapping = CanvasWordWrapping.WholeWord,
        };
        // The label rect is inset by 8% of minDim on each side and wraps at whole words.
        ds.DrawText(T("Canvas.clickToReplace", "Double-click to add image"),
            new Rect(bounds.X + minDim * 0.08, bounds.Y + labelTop + minDim * 0.04,
                bounds.Width - minDim * 0.16, bounds.Height - labelTop),
            iconColor, labelFmt);
    }

    private void DrawPlacementOverlay(CanvasControl sender, CanvasDrawingSession ds, PlacementItem placement)
    {
        var w = MmToDip(placement.WidthMm);
        var h = MmToDip(placement.HeightMm);
        var left = placement.X - w / 2;
        var top = placement.Y - h / 2;
        var selected = State.IsPlacementSelected(placement.Id);
        // Path editing counts only for the placement being edited; every other placement keeps its
        // normal overlays.
        var pathEditing = State.IsPathEditing && State.PathEditPlacementId == placement.Id;

        // Overlay sizes are multiplied by invZoom so strokes and handles keep a constant on-screen
        // size. At zoom 2, a 2.0 stroke is 1 DIP in sheet space. MinZoom bounds the divisor.
        float invZoom = (float)(1.0 / Math.Max(MinZoom, zoom));

        // Rotate the context around the placement center so all overlay geometry is local-space.
        var canvasTransform = ds.Transform;
        ds.Transform = Matrix3x2.CreateRotation((float)(placement.RotationDegrees * Math.PI / 180),
            new Vector2((float)placement.X, (float)placement.Y)) * canvasTransform;

        // The placement being path-edited skips this pass, because the editor draws its own
        // outline, ghost layers and nodes.
        if (State.EffectiveShowCutOverlays && !pathEditing && placement.Visible)
        {
            // A non-null result from ValidateCutBounds marks this placement's cut lines as out of
            // bounds, and every one of them is drawn red.
            var invalidCutSeams = CutSvgBuilder.ValidateCutBounds(new[] { placement }, SheetView.Width, SheetView.Height,
                State.CutMarginMm, State.SafetyMarginMm) != null;
            // Only the selected cut layer of a selected placement in cut-layer transform mode gets
            // the thicker stroke and the live drag preview.
            Guid? perSelectedLayerId = selected && !pathEditing && IsCutLayerTransformTarget(placement)
                ? State.SelectedCutLayer?.Id : null;
            foreach (var (cachePathData, isPerforation, sourceLayerId) in ResolveCutPathsWithSourceCached(placement, includePeelTab: true))
            {
                // Cut paths are matched to die-cut layers by their source layer id; a path with no
                // source id is never treated as die cut.
                var isDieCutLayer = sourceLayerId != null && placement.CutLayers.Any(l => l.Id == sourceLayerId && l.DieCut);
                var isSelectedCutLayer = perSelectedLayerId != null && sourceLayerId == perSelectedLayerId;
                // Perforations get a 4-on, 3-off dash. Die-cut perforation layers stay solid,
                // because they are drawn red as die cuts.
                CanvasStrokeStyle? cutStyle = isPerforation && !isDieCutLayer
                    ? new CanvasStrokeStyle { CustomDashStyle = new[] { 4f, 3f } }
                    : null;

                var drawAsInvalid = invalidCutSeams || isDieCutLayer;
                var savedT = ds.Transform;
                // While a bounding-box handle drag is under way and has moved, the uncommitted
                // live transform previews the layer's new position.
                Matrix3x2 bboxDrag = isSelectedCutLayer && _bboxHandle >= 0 && _editDragMoved
                    ? _bboxLiveTransform : Matrix3x2.Identity;
                // The drag matrix is applied after the top-left translation and before the
                // placement rotation. It therefore acts on the layer in the placement's unrotated
                // sheet coordinates.
                ds.Transform = Matrix3x2.CreateTranslation((float)left, (float)top) * bboxDrag * savedT;
                var color = drawAsInvalid ? Colors.Red : (isPerforation ? CutPerfColor : CutKissColor);
                // Stroke width is 2.5 for the selected cut layer, 2.0 for any selected placement
                // and 1.25 otherwise, all in screen units.
                var strokeThickness = (isSelectedCutLayer ? 2.5f : (selected ? 2.0f : 1.25f)) * invZoom;
                // Overcut drawing applies only to plain kiss cuts. When DrawKissCutWithOvercut
                // reports that it drew the path, the ordinary stroke is skipped.
                if (!isPerforation && !isDieCutLayer && State.OvercutExteriorCorners &&
                    DrawKissCutWithOvercut(sender, ds, cachePathData, w, h, color, strokeThickness))
                {
                    ds.Transform = savedT;
                    continue;
                }
                CanvasGeometry? edgeGeo;
                try
                {
                    // A path whose geometry cannot be built is logged and skipped, so one bad path
                    // does not stop the rest of the overlay.
                    edgeGeo = GetOrCreateCutGeometryLocal(sender, cachePathData, w, h, _cutGeometryLocalCache);
                }
                catch (Exception gex)
                {
                    Diag($"[draw-cut-geo] {gex}");
                    continue;
                }
                if (edgeGeo != null)
                    ds.DrawGeometry(edgeGeo, color, strokeThickness, cutStyle);
                ds.Transform = savedT;
            }
        }

        // Selection bounds are in the placement's unrotated local frame, because the session is
        // still rotated about the placement centre.
        var selBounds = SelectionBoundsLocal(placement);
        var bL = selBounds.Left; var bT = selBounds.Top; var bR = selBounds.Right; var bB = selBounds.Bottom;

        // The peel icon is hidden in print-only mode.
        if (!State.PrintOnly && placement.PeelTabEnabled && placement.Visible)
            DrawPeelIcon(sender, ds, placement, w, h, left, top);

        // Standard move, resize and rotate handles appear only when neither image transform mode
        // nor cut-layer transform mode is active, since those modes draw their own boxes.
        if (selected && !pathEditing && !IsImageTransformTarget(placement) && !IsCutLayerTransformTarget(placement))
        {
            float handleSize = 9f * invZoom;
            float half = handleSize / 2;
            // Math.Max(0, …) keeps the dashed outline from getting a negative size if the bounds
            // are inverted.
            ds.DrawRectangle((float)bL, (float)bT, (float)Math.Max(0, bR - bL), (float)Math.Max(0, bB - bT), SelectColor, (1f * invZoom),
                new CanvasStrokeStyle { CustomDashStyle = new[] { 4f, 3f } });
            foreach (var (_, hx, hy) in HandlePositions(bL, bT, bR, bB))
            {
                ds.FillRectangle((float)(hx - half), (float)(hy - half), handleSize, handleSize, Colors.White);
                ds.DrawRectangle((float)(hx - half), (float)(hy - half), handleSize, handleSize, SelectColor, (1f * invZoom));
            }
            double cx = (bL + bR) / 2;
            // The rotation knob sits 24 screen units above the top edge, joined to it by a line
            // from the top centre.
            double topY = bT - 24 * invZoom;
            ds.DrawLine((float)cx, (float)bT, (float)cx, (float)topY, SelectColor, (1f * invZoom));
            const float rotR = 6f;
            ds.FillCircle((float)cx, (float)topY, rotR * invZoom, Colors.White);
            ds.DrawCircle((float)cx, (float)topY, rotR * invZoom, SelectColor, 1.5f * invZoom);
        }
        if (selected && !pathEditing && IsImageTransformTarget(placement))
            DrawImageTransformOverlay(ds, placement, invZoom);
        if (selected && !pathEditing && IsCutLayerTransformTarget(placement))
        {
            // The box colour follows the selected layer type: red for die cut, then perforation,
            // else kiss cut.
            var bboxColor = State.SelectedCutLayer?.DieCut == true ? Colors.Red : (State.SelectedCutLayer?.PerfCut == true ? CutPerfColor : CutKissColor);
            DrawEditBBox(ds, placement, invZoom, bboxColor);
        }
        if (pathEditing)
        {
            // Ghost layers are drawn first so the edited layer's outline and nodes sit above them.
            DrawGhostCutLayers(sender, ds, placement, w, h, left, top, invZoom);
            DrawEditNodes(sender, ds, placement, w, h, left, top);
        }

        // Restore the canvas transform so the next placement's overlay starts unrotated.
        ds.Transform = canvasTransform;
    }

    private void DrawGhostCutLayers(CanvasControl sender, CanvasDrawingSession ds, PlacementItem placement,
        double w, double h, double left, double top, float s)
    {
        // Draws the placement's other cut layers faintly while one layer is being path-edited, for
        // reference.
        var selectedLayerId = State.SelectedCutLayer?.Id;
        foreach (var layer in placement.CutLayers)
        {
            // Skips hidden layers, the layer being edited, and layers with no path (null or an
            // Undefined JsonElement).
            if (!layer.Visible || layer.Id == selectedLayerId || layer.Path is not { ValueKind: not JsonValueKind.Undefined } origPath) continue;
            // The modified path for this layer is drawn when ModifiedPathForLayer returns one,
            // otherwise the stored path.
            var used = ModifiedPathForLayer(layer, placement.WidthMm, placement.HeightMm) ?? origPath;
            CanvasGeometry? geo;
            try
            {
                geo = GetOrCreateCutGeometryLocal(sender, used.GetRawText(), w, h, _cutGeometryLocalCache);
            }
            catch (Exception ex)
            {
                Diag($"[draw-ghost-cut] {ex}");
                continue;
            }
            if (geo == null) continue;
            var col = layer.DieCut ? Colors.Red : (layer.PerfCut ? CutPerfColor : CutKissColor);
            // An alpha of 72 out of 255 keeps the ghost layers well below the edited layer's
            // full-strength outline.
            var ghost = ColorHelper.FromArgb(72, col.R, col.G, col.B);
            // Perforation ghosts use a tighter 4-on, 2-off dash. Die-cut layers stay solid even if
            // they are also marked as perforations.
            CanvasStrokeStyle? gdash = layer.PerfCut && !layer.DieCut
                ? new CanvasStrokeStyle { CustomDashStyle = new[] { 4f, 2f } }
                : null;
            var savedT = ds.Transform;
            // The geometry is in placement-local space with its origin at the top-left corner, so
            // it is translated there only for this draw.
            ds.Transform = Matrix3x2.CreateTranslation((float)left, (float)top) * savedT;
            ds.DrawGeometry(geo, ghost, (1.25f * s), gdash);
            ds.Transform = savedT;
        }
    }

    private void CaptureEditUndoIfNeeded()
    {
        // Pushes at most one snapshot until _editUndoCaptured is cleared, so repeated calls within
        // one edit record a single undo step.
        if (_editUndoCaptured) return;
        PushUndoSnapshot();
        _editUndoCaptured = true;
    }

    /// <summary>Nodes for hit testing / drawing — always base path so editing targets the base vector.</summary>
    private List<CutPathNodeItem> EditBaseNodes()
    {
        // A non-empty node selection is copied with ToList, so callers get their own list rather
        // than the state's.
        if (State.SelectedCutPathNodes.Count > 0)
            return State.SelectedCutPathNodes.ToList();
        // Otherwise nodes are built from the editable layer without changing which layer is
        // selected.
        return BuildCutPathNodeItems(ResolveEditableCutLayer(updateSelection: false));
    }

    /// <summary>
    /// Returns the base nodes unchanged, so drawing and hit testing work on the same coordinates.
    /// </summary>
    private List<CutPathNodeItem> EditDisplayNodes() => EditBaseNodes();

    // Apply uniform inward offset (stroke/margin) to path anchors while preserving curve shape.
    private static List<(double X, double Y)> SameLayoutOffsetAnchors(
        List<CutPathNodeItem> nodes,
        bool closed,
        double marginMm,
        double wMm,
        double hMm)
    {
        // Node coordinates are fractions of the box. They are scaled to millimetres so the margin
        // is the same distance on both axes, then scaled back on return. Open paths and paths with
        // fewer than three nodes come back unchanged.
        var n = nodes.Count;
        if (!closed || n < 3)
            return nodes.Select(n2 => (n2.X, n2.Y)).ToList();

        var px = new double[n];
        var py = new double[n];
        for (var i = 0; i < n; i++)
        {
            px[i] = nodes[i].X * wMm;
            py[i] = nodes[i].Y * hMm;
        }

        // Sums (x2−x1)(y2+y1) over every edge, which is twice the signed polygon area; only its
        // sign is used.
        double Area(double[] xs, double[] ys)
        {
            double sum = 0;
            for (var i = 0; i < n; i++)
            {
                var j = (i + 1) % n;
                sum += (xs[j] - xs[i]) * (ys[j] + ys[i]);
            }
            return sum;
        }

        // Tracing the unit square (0,0),(1,0),(1,1),(0,1) gives −2, so sign is +1. The first edge
        // then shifts to y=margin, towards the square's interior; a positive margin moves edges
        // inward.
        var area2 = Area(px, py);
        // Positive shoelace area is clockwise in screen coordinates.
        var sign = area2 > 0 ? -1.0 : 1.0;

        // An edge shifted by the margin towards the inside: the edge's left-hand normal, turned
        // by the winding sign, scaled to the margin and added to both end points.
        (double ox, double oy, double nx, double ny) Inward(double x1, double y1, double x2, double y2)
        {
            var ex = x2 - x1;
            var ey = y2 - y1;
            var len = Math.Sqrt(ex * ex + ey * ey);
            // A zero-length edge from repeated nodes is returned unshifted, which avoids dividing
            // by zero.
            if (len < 1e-12) return (x1, y1, x2, y2);
            var ux = -ey / len * sign * marginMm;
            var uy = ex / len * sign * marginMm;
            return (x1 + ux, y1 + uy, x2 + ux, y2 + uy);
        }

        // The miter cap limits how far any anchor may move to four times the margin, so sharp
        // corners do not shoot out into long spikes.
        var miterCap = Math.Abs(marginMm) * 4;
        var result = new List<(double X, double Y)>(n);
        for (var i = 0; i < n; i++)
        {
            // Each anchor moves to where its two neighbouring edges meet after both are shifted.
            var prev = (i - 1 + n) % n;
            var next = (i + 1) % n;
            var a = Inward(px[prev], py[prev], px[i], py[i]);
            var b = Inward(px[i], py[i], px[next], py[next]);
            double ox, oy;
            // det is the cross product of the two edge directions. Near zero the edges are
            // parallel, so the midpoint of the two shifted copies of the node is used instead of
            // an intersection.
            var det = (a.nx - a.ox) * (b.ny - b.oy) - (a.ny - a.oy) * (b.nx - b.ox);
            if (Math.Abs(det) < 1e-9)
            {
                ox = (a.nx + b.ox) / 2;
                oy = (a.ny + b.oy) / 2;
            }
            else
            {
                // Intersection of A(t)=aOrigin+t*aDir and B(u)=bOrigin+u*bDir.
                var t = ((a.ox - b.ox) * (b.oy - b.ny) - (a.oy - b.oy) * (b.ox - b.nx)) / det;
                ox = a.ox + t * (a.nx - a.ox);
                oy = a.oy + t * (a.ny - a.oy);
            }
            var dx = ox - px[i];
            var dy = oy - py[i];
            var len = Math.Sqrt(dx * dx + dy * dy);
            // For example, with a 1 mm margin the cap is 4 mm. An intersection 10 mm from the
            // anchor gives r=0.4 and is pulled back to 4 mm along the same direction. A zero
            // margin turns the cap off.
            if (len > miterCap && miterCap > 0)
            {
                var r = miterCap / len;
                ox = px[i] + dx * r;
                oy = py[i] + dy * r;
            }
            // Dividing by the box size in millimetres returns the anchor to the same 0–1 fractions
            // as the input nodes.
            result.Add((ox / wMm, oy / hMm));
        }
        return result;
    }

    private void DrawEditNodes(CanvasControl sender, CanvasDrawingSession ds, PlacementItem placement,
        double w, double h, double left, double top)
    {
        var nodes = EditDisplayNodes();
        var editLayer = ResolveEditableCutLayer(updateSelection: false);
        // The editor's colour follows the edited layer type: red for die cut, then perforation,
        // else kiss cut.
        var editColor = editLayer?.DieCut == true ? Colors.Red : (editLayer?.PerfCut == true ? CutPerfColor : CutKissColor);
        float invZoom = (float)(1.0 / Math.Max(MinZoom, zoom));

        // The pattern requires a non-null edit layer; a layer with a null path gets no
        // modified-path ghost.
        if (editLayer is { Path: var origPath } && origPath != null)
        {
            var modPath = ModifiedPathForLayer(editLayer, placement.WidthMm, placement.HeightMm);
            // The dashed modified-path ghost is drawn only when its JSON text differs from the
            // stored path, so an unchanged layer shows a single outline.
            if (modPath != null && modPath.Value.GetRawText() != origPath.Value.GetRawText())
            {
                CanvasGeometry? ghostCut = null;
                try { ghostCut = GetOrCreateCutGeometryLocal(sender, modPath.Value.GetRawText(), w, h, _cutGeometryLocalCache); }
                catch (Exception ex) { Diag($"[draw-edit-ghost] {ex}"); }
                if (ghostCut != null)
                {
                    var ghost = Windows.UI.Color.FromArgb(96, editColor.R, editColor.G, editColor.B);
                    var saved = ds.Transform;
                    ds.Transform = Matrix3x2.CreateTranslation((float)left, (float)top) * saved;
                    ds.DrawGeometry(ghostCut, ghost, (2.5f * invZoom),
                        new CanvasStrokeStyle { CustomDashStyle = new[] { 7f, 4f } });
                    ds.Transform = saved;
                }
            }
        }

        // Draw geometry directly in canvas space.
        var edgeGeo = BuildEditOutlineGeometry(sender, nodes, w, h, left, top);
        // The outline geometry is built fresh every frame and disposed straight after drawing;
        // unlike the cut geometries, it is not cached.
        if (edgeGeo != null) { ds.DrawGeometry(edgeGeo, editColor, (1.5f * invZoom)); edgeGeo.Dispose(); }

        // With no nodes there are no handles, node markers or bounding box to draw.
        if (nodes.Count == 0) return;

        // Draw control-handle lines for the primary selected node only.
        var selectedNode = State.SelectedCutPathNode;
        if (selectedNode != null)
        {
            // The primary selected node is matched by subpath and node index, and only that node
            // shows its control handles.
            var selectedDisplayNode = nodes.FirstOrDefault(n => n.SubpathIndex == selectedNode.SubpathIndex && n.NodeIndex == selectedNode.NodeIndex);
            if (selectedDisplayNode != null)
            {
                // Node coordinates are fractions of the box. X=0.25 on a 200 DIP box whose left is
                // 100 gives x=150.
                float ax = (float)(left + selectedDisplayNode.X * w);
                float ay = (float)(top + selectedDisplayNode.Y * h);
                var handleColor = Color.FromArgb(115, editColor.R, editColor.G, editColor.B);
                const float ehMinDia = 7f;
                float ehDia = ehMinDia * invZoom;
                // A handle is drawn only when both of its coordinates are present; the out handle
                // below follows the same rule.
                if (selectedDisplayNode.InX != null && selectedDisplayNode.InY != null)
                {
                    float hx = (float)(left + selectedDisplayNode.InX.Value * w);
                    float hy = (float)(top + selectedDisplayNode.InY.Value * h);
                    ds.DrawLine(ax, ay, hx, hy, handleColor, (1f * invZoom));
                    ds.FillCircle(hx, hy, ehDia / 2, Colors.White);
                    ds.DrawCircle(hx, hy, ehDia / 2, editColor, (1f * invZoom));
                }
                if (selectedDisplayNode.OutX != null && selectedDisplayNode.OutY != null)
                {
                    float hx = (float)(left + selectedDisplayNode.OutX.Value * w);
                    float hy = (float)(top + selectedDisplayNode.OutY.Value * h);
                    ds.DrawLine(ax, ay, hx, hy, handleColor, (1f * invZoom));
                    ds.FillCircle(hx, hy, ehDia / 2, Colors.White);
                    ds.DrawCircle(hx, hy, ehDia / 2, editColor, (1f * invZoom));
                }
            }
        }

        foreach (var n in nodes)
        {
            float x = (float)(left + n.X * w);
            float y = (float)(top + n.Y * h);
            // A node with no in or out X handle is a sharp corner and is drawn as a square; curve
            // nodes are drawn as circles.
            bool isSharp = n.InX == null && n.OutX == null;
            // Because && binds tighter than ||, a node counts as selected when it is the primary
            // node or when it is in the multi-selection.
            bool isThisNodeSelected = selectedNode != null
                && selectedNode.SubpathIndex == n.SubpathIndex
                && selectedNode.NodeIndex == n.NodeIndex
                || IsNodeMultiSelected(n);

            // Unselected nodes are 8 DIPs across and selected nodes 12.5, before zoom scaling.
            float diameter = (float)((isThisNodeSelected ? 12.5 : 8) * invZoom);
            float radius = diameter / 2;

            var fillColor = isThisNodeSelected ? editColor : Colors.White;
            float strokeW = (isThisNodeSelected ? 2f : 1.5f) * invZoom;

            if (isSharp)
            {
                ds.FillRectangle(x - radius, y - radius, diameter, diameter, fillColor);
                ds.DrawRectangle(x - radius, y - radius, diameter, diameter, editColor, strokeW);
            }
            else
            {
                ds.FillCircle(x, y, radius, fillColor);
                ds.DrawCircle(x, y, radius, editColor, strokeW);
            }
        }

        // Bounding box drawn last so it always sits above cut geometry and path nodes.
        DrawEditBBox(ds, placement, invZoom, editColor);
    }

    private void DrawEditBBox(CanvasDrawingSession ds, PlacementItem placement, float s, Color color)
    {
        // Without edit bounds, no box, handles, rotation knob or centre marker is drawn.
        if (!TryEditBoundsLocal(placement, out var editL, out var editT, out var editR, out var editB)) return;

        // The box is padded by 6 screen units outside the edit bounds, so it does not cover nodes
        // lying on the edge.
        const double bboxPad = 6;
        var bL = editL - bboxPad * s;
        var bT = editT - bboxPad * s;
        var bR = editR + bboxPad * s;
        var bB = editB + bboxPad * s;

        ds.DrawRectangle((float)bL, (float)bT, (float)(bR - bL), (float)(bB - bT), color,
            (1f * s),
            new CanvasStrokeStyle { CustomDashStyle = new[] { 4f, 3f } });

        const float handleSize = 9f;
        float handleHalf = handleSize / 2 * s;
        // Handle positions come from BBoxHandlePoints using the unpadded bounds plus the same
        // padding, so they fall on the padded box.
        foreach (var (_, hx, hy) in BBoxHandlePoints(editL, editT, editR, editB, bboxPad * s))
        {
            ds.FillRectangle((float)(hx - handleHalf), (float)(hy - handleHalf), handleSize * s, handleSize * s, Colors.White);
            ds.DrawRectangle((float)(hx - handleHalf), (float)(hy - handleHalf), handleSize * s, handleSize * s, color, 1.25f * s);
        }

        // Rotation handle.
        {
            double rx = (bL + bR) / 2;
            // The rotation knob sits 26 screen units above the padded top edge.
            double ry = bT - 26 * s;
            ds.DrawLine((float)rx, (float)bT, (float)rx, (float)ry, color, (1f * s));
            ds.FillCircle((float)rx, (float)ry, 5 * s, Colors.White);
            ds.DrawCircle((float)rx, (float)ry, 5 * s, color, 1.25f * s);
        }

        // Center marker.
        {
            // The centre of the unpadded bounds is the same as the centre of the padded box,
            // because the padding is equal on every side.
            double mx = (editL + editR) / 2;
            double my = (editT + editB) / 2;
            float centerR = 6f * s;
            ds.FillCircle((float)mx, (float)my, centerR, Colors.White);
            ds.DrawCircle((float)mx, (float)my, centerR, color, 1.25f * s);
        }
    }
    // Row spread of the dot grid's colour wave (a fraction of the CMY cycle per row).
    private const double DotGridYSpread = 0.01;

    /// <summary>
    /// The workspace dot grid behind the sheet: a 20-pixel grid whose CMY colour wave runs on the
    /// launch clock; once the clock stops, the last pass stays.
    /// </summary>
    private void DotGridCanvas_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        float w = (float)sender.ActualWidth, h = (float)sender.ActualHeight;
        if (w <= 0 || h <= 0) return;

        // The colour phase advances by 0.5 per second of the launch clock.
        double t = _dotGridClock.Elapsed.TotalSeconds * 0.5;
        // Dots sit every 20 pixels from the origin, stopping before the far edge. A height of 50
        // gives rows at 0, 20 and 40.
        for (int row = 0; row * 20f < h; row++)
        for (int col = 0; col * 20f < w; col++)
        {
            // The phase grows along both columns and rows, so the colour wave runs diagonally
            // across the grid and moves over time.
            var c = CmySample(col * DotGridXSpread + row * DotGridYSpread + t);
            ds.FillCircle(col * 20f, row * 20f, 1.8f, Color.FromArgb(90, c.R, c.G, c.B));
        }
    }

    /// <summary>
    /// The sheet canvas: the sheet (background colour or image, or a checkerboard when the
    /// background is hidden), every placement's artwork, then their cut lines, handles and path
    /// editor, the node marquee and the rulers. Drawing is in sheet DIP through the view transform
    /// (landscape quarter turn, zoom, pan), the inverse of ScreenToWorld.
    /// </summary>
    private void SheetCanvasControl_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        if (SheetView is null) return;
        double sw = SheetView.Width, sh = SheetView.Height;
        // Writing the test as !(x > 0) also rejects NaN sizes.
        if (!(sw > 0) || !(sh > 0)) return;

        // In landscape, a point (x, y) maps to (sh−y, x), a quarter turn. The sheet's top-left
        // corner lands at (sh, 0), and the shown sheet is sh wide and sw tall.
        var view = State.CanvasLandscape
            ? new Matrix3x2(0, 1, -1, 0, (float)sh, 0)
            : Matrix3x2.Identity;
        // Transforms apply left to right: the landscape turn, then zoom, then pan in screen
        // pixels.
        ds.Transform = view * Matrix3x2.CreateScale((float)zoom) * Matrix3x2.CreateTranslation((float)panX, (float)panY);
        float invZoom = (float)(1.0 / Math.Max(MinZoom, zoom));
        var sheetRect = new Rect(0, 0, sw, sh);

        DrawSheetBackground(sender, ds, sheetRect);
        ds.DrawRectangle(0, 0, (float)sw, (float)sh, Color.FromArgb(64, 0, 0, 0), 1f * invZoom);

        // Iterating a ToList snapshot protects the loop from changes to the collection. A failure
        // in one placement is logged and the others still draw. All artwork is drawn before any
        // overlay, so handles never hide under another placement's picture.
        foreach (var placement in State.Placements.ToList())
        {
            try { DrawPlacementRaster(sender, ds, placement); }
            catch (Exception ex) { Diag($"[draw-raster] {ex}"); }
        }
        foreach (var placement in State.Placements.ToList())
        {
            try { DrawPlacementOverlay(sender, ds, placement); }
            catch (Exception ex) { Diag($"[draw-overlay] {ex}"); }
        }
        DrawEditMarquee(ds);

        // Rulers are drawn in screen pixels, so the view transform is cleared first.
        ds.Transform = Matrix3x2.Identity;
        if (State.ShowRulers)
            DrawRulers(ds, (float)sender.ActualWidth, (float)sender.ActualHeight);
    }

    private void DrawSheetBackground(CanvasControl sender, CanvasDrawingSession ds, Rect sheetRect)
    {
        // When the background is hidden, a checkerboard stands in for the sheet.
        if (!State.ShowSheetBackground)
        {
            // Transparent preview: an 8-DIP checkerboard.
            const double cell = 8;
            ds.FillRectangle(sheetRect, Colors.White);
            var dark = Color.FromArgb(255, 224, 224, 224);
            for (int row = 0; row * cell < sheetRect.Height; row++)
            for (int col = row % 2; col * cell < sheetRect.Width; col += 2)
            {
                ds.FillRectangle((float)(col * cell), (float)(row * cell),
                    (float)Math.Min(cell, sheetRect.Width - col * cell), (float)Math.Min(cell, sheetRect.Height - row * cell), dark);
            }
            return;
        }

        // Same order as the print render: the background image (aspect-filled and clipped to the
        // sheet), else the SVG scene, else the sheet colour. A file still loading shows the colour.
        ds.FillRectangle(sheetRect, ParseColor(State.SheetBackgroundColor));
        // The colour is filled first, so it stays visible when there is no background path or its
        // file is not loaded yet.
        var backgroundPath = ResolveEffectiveBackgroundPath();
        if (string.IsNullOrWhiteSpace(backgroundPath)) return;
        if (Path.GetExtension(backgroundPath).Equals(".svg", StringComparison.OrdinalIgnoreCase))
        {
            if (GetCanvasSvgDocument(sender, backgroundPath) is { } svg)
                ds.DrawSvg(svg, new Size(sheetRect.Width, sheetRect.Height));
        }
        else if (GetCanvasBitmap(sender, backgroundPath) is { } bitmap)
        {
            // Aspect fill can overflow the sheet on one axis, so the image is drawn inside a layer
            // clipped to the sheet rect.
            var dest = AspectFillRect(bitmap.Bounds.Width, bitmap.Bounds.Height, sheetRect);
            using var clip = CanvasGeometry.CreateRectangle(sender, sheetRect);
            using (ds.CreateLayer(1f, clip))
                ds.DrawImage(bitmap, dest, bitmap.Bounds);
        }
    }

    /// <summary>
    /// Rulers along the top and left of the canvas, in screen pixels, measuring the sheet as shown
    /// from its top-left corner in the document's unit: inches with quarter-inch ticks, or
    /// millimetres with 1 mm ticks (5 mm when they would crowd).
    /// </summary>
    private void DrawRulers(CanvasDrawingSession ds, float width, float height)
    {
        if (width <= 0 || height <= 0) return;
        const float band = 18f;
        // Ruler ink and paper colours follow the window content's current theme.
        bool isDark = Content is FrameworkElement { ActualTheme: ElementTheme.Dark };
        var ink = isDark ? Colors.White : Colors.Black;
        var paper = isDark ? Color.FromArgb(255, 32, 32, 32) : Color.FromArgb(255, 248, 248, 248);
        ds.FillRectangle(0, 0, width, band, WithRulerAlpha(paper, 0.92));
        ds.FillRectangle(0, 0, band, height, WithRulerAlpha(paper, 0.92));

        bool metric = State.ResolvedDimensionUnit == DimensionUnit.Millimeters;
        // unitDip is the number of DIP per displayed unit: one millimetre or one inch.
        double unitDip = metric ? DipPerInch / MmPerInch : DipPerInch;
        // Metric rulers use 1 mm ticks while a millimetre spans at least 4 screen pixels,
        // otherwise 5 mm ticks; inch rulers always tick every quarter inch.
        double minorUnits = metric ? (unitDip * zoom >= 4 ? 1 : 5) : 0.25;
        // Labelled major ticks fall every 10 mm (every 10th 1 mm tick or every 2nd 5 mm tick) or
        // every inch (every 4th quarter tick).
        int majorEvery = metric ? (int)Math.Round(10 / minorUnits) : 4;
        double stepPx = minorUnits * unitDip * zoom;
        // Ticks closer together than half a pixel are not drawn at all.
        if (stepPx <= 0.5) return;

        using var format = new CanvasTextFormat
        {
            FontFamily = "Segoe UI",
            FontSize = 9,
            HorizontalAlignment = CanvasHorizontalAlignment.Left,
            VerticalAlignment = CanvasVerticalAlignment.Top,
            WordWrapping = CanvasWordWrapping.NoWrap,
        };
        var tick = WithRulerAlpha(ink, 0.55);
        var label = WithRulerAlpha(ink, 0.8);

        void Axis(double origin, float length, bool horizontal)
        {
            // Tick index 0 sits at the sheet origin, which is the pan offset. For example, origin
            // −30, step 10 and band 18 give first=5, drawn at p=20, just past the band.
            int first = (int)Math.Ceiling((band - origin) / stepPx);
            int last = (int)Math.Floor((length - origin) / stepPx);
            for (int i = first; i <= last; i++)
            {
                float p = (float)(origin + i * stepPx);
                // A negative index that is a multiple of majorEvery still gives 0 in C#, so major
                // ticks left of the origin get labels too.
                bool major = i % majorEvery == 0;
                float tickLen = major ? band * 0.6f : band * 0.3f;
                if (horizontal) ds.DrawLine(p, band - tickLen, p, band, tick, 1f);
                else ds.DrawLine(band - tickLen, p, band, p, tick, 1f);
                if (!major) continue;
                // The label is the distance in units; the 8th quarter-inch tick reads "2".
                string text = (i * minorUnits).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
                if (horizontal) ds.DrawText(text, new Rect(p + 2, 1, 40, band), label, format);
                else ds.DrawText(text, new Rect(1, p + 1, band, band), label, format);
            }
        }

        Axis(panX, width, horizontal: true);
        Axis(panY, height, horizontal: false);
        // The opaque corner square covers the spot where the two bands and their ticks overlap.
        ds.FillRectangle(0, 0, band, band, WithRulerAlpha(paper, 1));
    }

    /// <summary>
    /// The print-prep and completion mini sheets: the job's sheet thumbnail, fitted and centred.
    /// Nothing is drawn while no thumbnail is loaded.
    /// </summary>
    private void MiniSheetCanvas_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        double w = sender.ActualWidth, h = sender.ActualHeight;
        if (_miniSheetPreview is not CanvasBitmap preview || w <= 0 || h <= 0) return;
        var bounds = preview.Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        // The smaller scale fits the whole thumbnail. A 600×800 bitmap in a 300×200 canvas gets
        // scale 0.25, drawn 150×200 and centred at x=75.
        double scale = Math.Min(w / bounds.Width, h / bounds.Height);
        double dw = bounds.Width * scale, dh = bounds.Height * scale;
        ds.DrawImage(preview, new Rect((w - dw) / 2, (h - dh) / 2, dw, dh), bounds);
    }

    /// <summary>
    /// The placement's bitmap as the canvas shows it: as loaded, or with the CMY print-colour
    /// simulation when print colours are previewed. Null while the file is still loading.
    /// </summary>
    private CanvasBitmap? GetCanvasBitmapForDisplay(CanvasControl sender, string path)
    {
        var bitmap = GetCanvasBitmap(sender, path);
        // Without print-colour preview, the loaded bitmap is returned as is, and null is passed
        // through while loading.
        if (bitmap is null || !State.ShowPrintColors) return bitmap;
        // Converted bitmaps are cached by path, so the pixel conversion runs once per file.
        if (_printColorBitmaps.TryGetValue(path, out var printColors)) return printColors;
        try
        {
            var pixels = bitmap.GetPixelBytes();
            CMYPrintColors.ApplyInPlace(pixels);
            var size = bitmap.SizeInPixels;
            // The DPI keeps the converted bitmap at the original's DIP size. A 1000-pixel-wide
            // bitmap that is 500 DIP wide gives 192 DPI.
            float dpi = bitmap.Bounds.Width > 0 ? (float)(size.Width * 96.0 / bitmap.Bounds.Width) : 96f;
            printColors = CanvasBitmap.CreateFromBytes(sender, pixels, (int)size.Width, (int)size.Height,
                Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, dpi, CanvasAlphaMode.Premultiplied);
            _printColorBitmaps[path] = printColors;
            return printColors;
        }
        catch (Exception ex)
        {
            // If the conversion fails it is logged, and the unconverted bitmap is shown instead;
            // nothing is cached, so the next draw tries again.
            Diag($"[print-colors] {ex}");
            return bitmap;
        }
    }

    /// <summary>
    /// Where the artwork of a source of the given size lands in dest under the placement's framing
    /// (scale, offset, stretch), as the print render places it.
    /// </summary>
    private static Rect RasterDestRect(PlacementItem placement, double sourceWidth, double sourceHeight, Rect dest)
    {
        // ArtRect returns the art rect relative to the destination's origin, so the destination's
        // X and Y are added back.
        var art = BriroLia.NativeCore.PrintRasterCore.ArtRect(ArtFraming(placement), sourceWidth, sourceHeight, dest.Width, dest.Height);
        return new Rect(dest.X + art.X, dest.Y + art.Y, art.Width, art.Height);
    }

    /// <summary>
    /// Draws the bitmap into destRect, turned by the placement's raster rotation about the rect's
    /// centre, with its sticker's colour adjustments applied.
    /// </summary>
    private void DrawRasterWithPlacementFilters(CanvasDrawingSession ds, PlacementItem placement, CanvasBitmap bitmap, Rect destRect)
    {
        // The sticker is looked up by id alone. A placement without a matching sticker draws with
        // no adjustments.
        var sticker = State.Stickers.FirstOrDefault(s => s.Id == placement.StickerId);
        var adjust = sticker is null
            ? BriroLia.NativeCore.PrintRasterCore.Adjustments.None
            : new BriroLia.NativeCore.PrintRasterCore.Adjustments(sticker.RasterAdjustSaturation,
                sticker.RasterAdjustBrightness, sticker.RasterAdjustContrast, sticker.RasterAdjustHue);
        var saved = ds.Transform;
        ds.Transform = Matrix3x2.CreateRotation((float)(placement.RasterRotationDegrees * Math.PI / 180),
            new Vector2((float)(destRect.X + destRect.Width / 2), (float)(destRect.Y + destRect.Height / 2))) * saved;
        // When the adjustments are the identity, the bitmap is drawn directly and no filtered
        // image is created.
        if (adjust.IsIdentity)
        {
            ds.DrawImage(bitmap, destRect, bitmap.Bounds);
        }
        else
        {
            // The filtered image is disposed once it has been drawn.
            using var filtered = BriroLia.NativeCore.PrintRasterCore.Adjusted(bitmap, adjust);
            ds.DrawImage(filtered, destRect, bitmap.Bounds);
        }
        ds.Transform = saved;
    }

    /// <summary>
    /// The sticker's background fill (isFill) or border, drawn on the placement's cut outline as
    /// the print render draws it; the session's origin is the placement's top-left corner. An
    /// "artwork" border follows the picture's silhouette and is cached per placement.
    /// </summary>
    private void DrawStickerBorder(CanvasControl sender, CanvasDrawingSession ds, PlacementItem placement,
        StickerItem sticker, double w, double h, bool isFill)
    {
        // The shapes come from the placement's cut paths without the peel tab.
        var cutPaths = ResolveCutPathsCached(placement, false).Select(cut => cut.Data).ToList();
        double borderWidth = MmToDip(sticker.BorderWidthMm);
        bool artworkBorder = sticker.BorderAlignment == "artwork";
        // The background fill is drawn only in the fill pass, whatever the border alignment.
        if (isFill && sticker.BackgroundFillColorHex is { } fill)
        {
            BriroLia.NativeCore.PrintRasterCore.DrawShapes(sender, ds, cutPaths, w, h,
                BriroLia.NativeCore.PrintRasterCore.ParseHex(fill), true);
        }
        if (borderWidth <= 0) return;
        // A cut-line border goes over the artwork; an artwork ring covers the silhouette, so it
        // goes under the artwork, in the fill pass.
        if (!isFill && !artworkBorder)
        {
            BriroLia.NativeCore.PrintRasterCore.DrawShapes(sender, ds, cutPaths, w, h,
                BriroLia.NativeCore.PrintRasterCore.ParseHex(sticker.BorderColorHex), false, borderWidth, sticker.BorderAlignment);
            return;
        }
        // What is left is the artwork ring, which is drawn only in the fill pass so the artwork
        // covers its inner part.
        if (!isFill || !artworkBorder) return;

        // Only bitmap artwork has a silhouette to ring, as in the print render.
        if (Path.GetExtension(placement.FilePath).Equals(".svg", StringComparison.OrdinalIgnoreCase)) return;
        if (GetCanvasBitmap(sender, placement.FilePath) is not { } bitmap) return;
        var fit = RasterDestRect(placement, bitmap.Bounds.Width, bitmap.Bounds.Height, new Rect(0, 0, w, h));
        var adjust = new BriroLia.NativeCore.PrintRasterCore.Adjustments(sticker.RasterAdjustSaturation,
            sticker.RasterAdjustBrightness, sticker.RasterAdjustContrast, sticker.RasterAdjustHue);
        // A cached halo is reused only when both the fingerprint (file and pixel size) and the key
        // (border width, fitted width, colour, bleed, adjustments) match. Changing any of them
        // rebuilds the halo.
        string fingerprint = $"{placement.FilePath}|{bitmap.SizeInPixels.Width}x{bitmap.SizeInPixels.Height}";
        string key = $"{borderWidth:0.###}|{fit.Width:0.#}|{sticker.BorderColorHex}|{sticker.BorderBleed}|{adjust}";
        BriroLia.NativeCore.ArtworkBorderCore.Halo? halo;
        if (_artworkHaloCache.TryGetValue(placement.Id, out var cached) && cached.Fingerprint == fingerprint && cached.Key == key)
        {
            halo = cached.Halo;
        }
        else
        {
            // The old halo for this placement is disposed before it is replaced, so superseded
            // images are released.
            if (_artworkHaloCache.TryGetValue(placement.Id, out var stale)) stale.Halo?.Dispose();
            _artworkHaloCache.Remove(placement.Id);
            halo = BriroLia.NativeCore.ArtworkBorderCore.Build(sender, bitmap,
                BriroLia.NativeCore.ArtworkBorderCore.RadiusFraction(borderWidth, fit.Width),
                BriroLia.NativeCore.PrintRasterCore.ParseHex(sticker.BorderColorHex),
                bleed: sticker.BorderBleed, adjust: adjust);
            // When Build returns null, no ring is drawn and nothing is cached, so the next frame
            // tries again.
            if (halo is null) return;
            _artworkHaloCache[placement.Id] = (fingerprint, key, halo);
        }
        var saved = ds.Transform;
        // The ring turns with the artwork's raster rotation about the centre of the fitted rect,
        // so it stays aligned with the picture.
        ds.Transform = Matrix3x2.CreateRotation((float)(placement.RasterRotationDegrees * Math.PI / 180),
            new Vector2((float)(fit.X + fit.Width / 2), (float)(fit.Y + fit.Height / 2))) * saved;
        // RectFor gives where the halo image sits relative to the fitted art rect.
        ds.DrawImage(halo.Image, halo.RectFor(fit), halo.Image.Bounds);
        ds.Transform = saved;
    }
}
