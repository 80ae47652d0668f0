/*
 * Turns cut-path data into Win2D geometry for drawing, loads sheet images lazily, and maps pointer
 * points between canvas, placement-local and normalized coordinates for selection and cut-node
 * editing. Cut paths arrive either as node lists or as JSON whose "subpaths" hold nodes with "p",
 * "i" and "o" points. These points are fractions of the placement size, scaled by width and height
 * and shifted by the rectangle's left and top. Bitmap and SVG getters return null on a cache miss,
 * mark the path in a shared loading set and queue a load on the dispatcher. The load then stores
 * the result and invalidates SheetCanvasControl, so a later draw finds it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using BriroLia.NativeCore;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Svg;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using BriroLia.Models;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace BriroLia;

public sealed partial class MainWindow
{
    // ── Interaction Controller ──────────────────────────────────────────────────

    private static CanvasGeometry BuildEditOutlineGeometry(ICanvasResourceCreator rc, List<CutPathNodeItem> nodes, double w, double h, double left, double top)
    {
        // Fewer than two nodes cannot form a segment, so null means there is nothing to draw.
        if (nodes.Count < 2) return null;
        using var b = new CanvasPathBuilder(rc);
        bool any = false;
        // Grouping by subpath and sorting by node index makes each group one figure, whatever
        // order the list has.
        foreach (var g in nodes.GroupBy(n => n.SubpathIndex).OrderBy(g => g.Key))
        {
            var sp = g.OrderBy(n => n.NodeIndex).ToList();
            if (sp.Count < 2) continue;
            // The closed flag is read from the subpath's first node only.
            bool closed = sp[0].IsClosed;
            b.BeginFigure(Anchor(sp[0]));
            // A closed subpath adds a wrap-around segment back to the first node, which the modulo
            // below supplies: 4 nodes give 4 segments when closed and 3 when open.
            int segs = closed ? sp.Count : sp.Count - 1;
            for (int i = 0; i < segs; i++)
            {
                var n = sp[i];
                var nx = sp[(i + 1) % sp.Count];
                // A missing handle falls back to its anchor, so a node with no handles gives a
                // segment with no curve bending from that end.
                b.AddCubicBezier(Out(n), In(nx), Anchor(nx));
            }
            b.EndFigure(closed ? CanvasFigureLoop.Closed : CanvasFigureLoop.Open);
            any = true;
        }
        // any stays false when every subpath had fewer than two nodes, so null is returned rather
        // than an empty geometry.
        return any ? CanvasGeometry.CreatePath(b) : null;

        // Coordinates are fractions of the placement: X 0.5 with w 200 and left 100 gives 200 DIP.
        Vector2 Anchor(CutPathNodeItem n) => new((float)(left + n.X * w), (float)(top + n.Y * h));
        Vector2 Out(CutPathNodeItem n) => n.OutX.HasValue && n.OutY.HasValue
            ? new Vector2((float)(left + n.OutX.Value * w), (float)(top + n.OutY.Value * h))
            : Anchor(n);
        Vector2 In(CutPathNodeItem n) => n.InX.HasValue && n.InY.HasValue
            ? new Vector2((float)(left + n.InX.Value * w), (float)(top + n.InY.Value * h))
            : Anchor(n);
    }

    /// <summary>
    /// 封閉 subpath 依覆切轉角（State.OvercutExtensionMm）切成 spans 逐段畫出，與 .plt 匯出一致；
    /// 開放 subpath 另外畫。回傳 true 表示已畫於 canvas。
    /// </summary>
    private bool DrawKissCutWithOvercut(CanvasControl sender, CanvasDrawingSession ds, string json, double w, double h, Windows.UI.Color color, float strokeWidth)
    {
        var core = CutPathCore.FromJson(json);
        // A false result tells the caller nothing was drawn, so it must draw the path another way.
        if (core == null || core.Subpaths.Count == 0) return false;
        // The overcut splitter works in millimetres, so the size is converted here and each
        // returned point is converted back to DIP when the figure is built.
        double wMm = DisplayMetrics.DipToMm(w);
        double hMm = DisplayMetrics.DipToMm(h);

        bool drewClosed = false;
        for (int spIdx = 0; spIdx < core.Subpaths.Count; spIdx++)
        {
            var sp = core.Subpaths[spIdx];
            // Only closed subpaths with at least three nodes are split at overcut corners; open
            // ones are drawn after the loop.
            if (!sp.Closed || sp.Nodes.Count < 3) continue;
            var spans = PltEncoderCore.SplitAtOvercutCorners(sp, wMm, hMm, State.OvercutExtensionMm);
            foreach (var span in spans)
            {
                if (span.Count < 2) continue;
                using var builder = new CanvasPathBuilder(sender);
                builder.BeginFigure(new Vector2((float)DisplayMetrics.MmToDip(span[0].X), (float)DisplayMetrics.MmToDip(span[0].Y)));
                foreach (var pt in span.Skip(1))
                    builder.AddLine(new Vector2((float)DisplayMetrics.MmToDip(pt.X), (float)DisplayMetrics.MmToDip(pt.Y)));
                // Each span is its own open figure, so separate spans are never joined to one
                // another.
                builder.EndFigure(CanvasFigureLoop.Open);
                using var geo = CanvasGeometry.CreatePath(builder);
                ds.DrawGeometry(geo, color, strokeWidth);
            }
            drewClosed = true;
        }
        // When no closed subpath qualified, open subpaths are not drawn here either, and all
        // drawing is left to the caller.
        if (!drewClosed) return false;

        // 開放 subpath 獨立畫。
        foreach (var sp in core.Subpaths.Where(sp => !sp.Closed))
        {
            // Each open subpath is wrapped in a one-subpath path and serialized again, so the
            // shared JSON-to-geometry routine can draw it alone.
            var single = new CutPathCore { Subpaths = new System.Collections.Generic.List<SubpathCore> { sp } };
            using var geo = CutPathJsonToCanvasGeometryLocal(sender, single.ToJson(), w, h, CanvasFilledRegionDetermination.Winding);
            if (geo != null) ds.DrawGeometry(geo, color, strokeWidth);
        }
        return true;
    }

    /// <summary>以 json 雜湊與尺寸為 key 快取 cut geometry。</summary>
    private static CanvasGeometry GetOrCreateCutGeometryLocal(ICanvasResourceCreator rc, string json, double w, double h, Dictionary<string, CanvasGeometry> cache)
    {
        // Width and height are rounded to two decimals, so sizes that differ by less than 0.005
        // reuse the same entry.
        string key = $"{json.GetHashCode()}|{w:F2}|{h:F2}";
        if (cache.TryGetValue(key, out var cgeo)) return cgeo;
        var geo = CutPathJsonToCanvasGeometryLocal(rc, json, w, h);
        // Null results are not cached, so a failed conversion is tried again on every call; cached
        // geometries stay in the dictionary and are shared by all callers.
        if (geo != null) cache[key] = geo;
        return geo;
    }

    private static CanvasGeometry CutPathJsonToCanvasGeometryLocal(ICanvasResourceCreator rc, string json, double w, double h, CanvasFilledRegionDetermination fillRule = CanvasFilledRegionDetermination.Winding)
        => BriroLia.NativeCore.PrintRasterCore.PathGeometry(rc, json, w, h, fillRule);


    private static CanvasGeometry CutPathJsonToCanvasGeometry(ICanvasResourceCreator rc, string json, double w, double h, double left, double top)
    {
        // JsonDocument.Parse throws on malformed JSON and nothing here catches it, so the caller
        // must.
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("subpaths", out var sps) || sps.ValueKind != JsonValueKind.Array) return null;
        Vector2 Local(double nx, double ny) => new((float)(left + nx * w), (float)(top + ny * h));
        CanvasGeometry result = null;
        foreach (var sp in sps.EnumerateArray())
        {
            if (!sp.TryGetProperty("n", out var nodes) || nodes.ValueKind != JsonValueKind.Array) continue;
            var list = nodes.EnumerateArray().ToList();
            if (list.Count < 2) continue;
            // A subpath with no "c" counts as closed; when present it must be a JSON boolean.
            bool closed = !sp.TryGetProperty("c", out var c) || c.GetBoolean();
            using var b = new CanvasPathBuilder(rc);
            b.SetFilledRegionDetermination(CanvasFilledRegionDetermination.Winding);
            // If the first node has no readable "p", the whole subpath is skipped before
            // BeginFigure.
            if (PointElement(list[0], "p") is not (double x0, double y0)) continue;
            b.BeginFigure(Local(x0, y0));
            int segs = closed ? list.Count : list.Count - 1;
            for (int i = 0; i < segs; i++)
            {
                var n = list[i];
                var next = list[(i + 1) % list.Count];
                // When either end of a segment has no "p", that segment is skipped and the next
                // one starts from the last point added.
                if (PointElement(n, "p") is not (double nx, double ny) ||
                    PointElement(next, "p") is not (double tx, double ty)) continue;
                // Missing "o" or "i" handles default to the segment's own endpoints.
                var c1 = PointElement(n, "o") ?? (nx, ny);
                var c2 = PointElement(next, "i") ?? (tx, ty);
                b.AddCubicBezier(Local(c1.X, c1.Y), Local(c2.X, c2.Y), Local(tx, ty));
            }
            b.EndFigure(closed ? CanvasFigureLoop.Closed : CanvasFigureLoop.Open);
            var sub = CanvasGeometry.CreatePath(b);
            if (result == null)
            {
                result = sub;
                continue;
            }
            // Subpaths are combined by union one at a time, so overlapping subpaths merge into one
            // area; the two inputs are disposed so that only the combined geometry stays alive.
            var combined = result.CombineWith(sub, Matrix3x2.Identity, CanvasGeometryCombine.Union);
            result.Dispose();
            sub.Dispose();
            result = combined;
        }
        // Null when no subpath produced a figure.
        return result;
    }

    private string ResolveEffectiveBackgroundPath()
    {
        string backgroundPath = State.SheetBackgroundImagePath;
        // The sheet's own image wins. Only when it is blank and the global-default flag is set
        // does the default path apply, then the baked fallback. Otherwise a blank value is
        // returned as is.
        if (State.BackgroundUsesGlobalDefault && string.IsNullOrWhiteSpace(backgroundPath))
            backgroundPath = !string.IsNullOrWhiteSpace(State.DefaultBackgroundPath) ? State.DefaultBackgroundPath : State.BackgroundBakedFallbackPath;
        return backgroundPath;
    }

    private CanvasBitmap GetCanvasBitmap(ICanvasResourceCreator rc, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (_canvasBitmaps.TryGetValue(path, out var bitmap)) return bitmap;
        // HashSet.Add returns false while a load for this path is pending, so at most one load
        // runs per path and callers keep getting null until it finishes.
        if (_canvasBitmapsLoading.Add(path))
            dispatcher.TryEnqueue(async () => await LoadCanvasBitmapAsync(rc, path));
        return null;
    }

    private CanvasSvgDocument GetCanvasSvgDocument(ICanvasResourceCreator rc, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (_canvasSvgDocuments.TryGetValue(path, out var svg)) return svg;
        // SVGs share the bitmap loading set, so a path marked by either kind blocks a load of the
        // other until the mark is removed.
        if (_canvasBitmapsLoading.Add(path))
            dispatcher.TryEnqueue(async () => await LoadCanvasSvgAsync(rc, path));
        return null;
    }

    private async Task LoadCanvasSvgAsync(ICanvasResourceCreator rc, string path)
    {
        Windows.Foundation.Size? sourceSize = null;
        // Reading the declared size is best effort: any failure leaves sourceSize null, and the
        // document still loads.
        try
        {
            var text = await File.ReadAllTextAsync(path);
            if (TryReadSvgSize(text, out var width, out var height))
                sourceSize = new Windows.Foundation.Size(width, height);
        }
        catch
        {
        }
        var svg = await LoadSvgDocumentAsync(rc, path);
        // Cache writes happen in a dispatcher callback, keeping dictionary updates on the
        // dispatcher thread.
        dispatcher.TryEnqueue(() =>
        {
            if (svg != null)
            {
                _canvasSvgDocuments[path] = svg;
                if (sourceSize.HasValue)
                    _canvasSvgSizes[path] = sourceSize.Value;
            }
            // 與 svg 寫入同一 tick 移除 loading 標記，避免標記殘留後不再重新載入。
            _canvasBitmapsLoading.Remove(path);
            // A redraw is requested only when a document was stored; a null result still clears
            // the mark, so the path is tried again on the next request.
            if (svg != null)
                SheetCanvasControl?.Invalidate();
        });
    }

    private async Task LoadCanvasBitmapAsync(ICanvasResourceCreator rc, string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var bmp = await CanvasBitmap.LoadAsync(rc, stream.AsRandomAccessStream());
            dispatcher.TryEnqueue(() =>
            {
                _canvasBitmaps[path] = bmp;
                SheetCanvasControl?.Invalidate();
            });
        }
        catch { }
        finally { _canvasBitmapsLoading.Remove(path); }
    }

    private IEnumerable<(ResizeHandle Handle, double X, double Y)> HandlePositions(double minX, double minY, double maxX, double maxY)
    {
        // Corners are yielded in the order TL, TR, BL, BR.
        yield return (ResizeHandle.TL, minX, minY);
        yield return (ResizeHandle.TR, maxX, minY);
        yield return (ResizeHandle.BL, minX, maxY);
        yield return (ResizeHandle.BR, maxX, maxY);
    }

    private Rect SelectionBoundsLocal(PlacementItem placement)
    {
        // The default bounds are the placement rectangle centred on X and Y.
        double w = MmToDip(placement.WidthMm), h = MmToDip(placement.HeightMm);
        double left = placement.X - w / 2, top = placement.Y - h / 2;
        double? minX = null, minY = null, maxX = null, maxY = null;
        // With cut overlays shown, bounds come from every anchor and handle point of every cut
        // path, so they can be larger or smaller than the placement rectangle.
        if (State.EffectiveShowCutOverlays)
        {
            foreach (var item in ResolveCutPathsCached(placement))
            {
                var json = item.Data;
                try
                {
                    using var document = JsonDocument.Parse(json);
                    if (!document.RootElement.TryGetProperty("subpaths", out var subpaths) || subpaths.ValueKind != JsonValueKind.Array) continue;
                    foreach (var subpath in subpaths.EnumerateArray())
                    {
                        if (!subpath.TryGetProperty("n", out var nodes) || nodes.ValueKind != JsonValueKind.Array) continue;
                        foreach (var node in nodes.EnumerateArray())
                            foreach (var key in new[] { "p", "i", "o" })
                            {
                                var point = PointElement(node, key);
                                if (point is null) continue;
                                // For example, a point at (1.1, 0.5) on a 100×50 placement with
                                // left 0 and top 0 lies at (110, 25), past the right edge.
                                double ax = left + point.Value.X * w, ay = top + point.Value.Y * h;
                                minX = Math.Min(minX ?? ax, ax);
                                minY = Math.Min(minY ?? ay, ay);
                                maxX = Math.Max(maxX ?? ax, ax);
                                maxY = Math.Max(maxY ?? ay, ay);
                            }
                    }
                }
                catch { /* skip malformed cut path */ }
            }
        }
        // Any side with no cut point falls back to the placement edge.
        var l = minX ?? left;
        var t = minY ?? top;
        var r = maxX ?? left + w;
        var b = maxY ?? top + h;
        // Width and height are clamped so they are never negative.
        return new Rect(l, t, Math.Max(0, r - l), Math.Max(0, b - t));
    }

    /// <summary>
    /// Raster offsets are fractions of the placement size: an offset of 0.1 on a 100 DIP wide
    /// placement moves the centre 10 DIP right.
    /// </summary>
    private static Point ImageCenterLocal(PlacementItem p) => new(p.X + p.RasterOffsetX * MmToDip(p.WidthMm), p.Y + p.RasterOffsetY * MmToDip(p.HeightMm));

    private static Point ImageCenterWorld(PlacementItem p) => PlacementPointToWorld(p, ImageCenterLocal(p));

    private (double w, double h) ImageEffectiveSize(PlacementItem p)
    {
        var sticker = State.Stickers.FirstOrDefault(item => item.Id == p.StickerId);
        // Placeholder stickers always report the placement size.
        if (sticker?.IsPlaceholder == true)
            return (MmToDip(p.WidthMm), MmToDip(p.HeightMm));
        double sourceWidth = sticker?.PixelWidth ?? 0;
        double sourceHeight = sticker?.PixelHeight ?? 0;
        // A loaded bitmap's bounds override the sticker's pixel size, and the SVG's declared size
        // is used only when both are still unknown.
        if (_canvasBitmaps.TryGetValue(p.FilePath, out var bitmap))
        {
            sourceWidth = bitmap.Bounds.Width;
            sourceHeight = bitmap.Bounds.Height;
        }
        if ((sourceWidth <= 0 || sourceHeight <= 0) && _canvasSvgSizes.TryGetValue(p.FilePath, out var svgSize))
        {
            sourceWidth = svgSize.Width;
            sourceHeight = svgSize.Height;
        }
        // 有影像尺寸 → 依 ArtFraming 算出 placement 內的影像矩形；
        // 沒有 → 以 placement 尺寸乘上 RasterScale 推算。
        if (sourceWidth > 0 && sourceHeight > 0)
        {
            var r = PrintRasterCore.ArtRect(ArtFraming(p), sourceWidth, sourceHeight, MmToDip(p.WidthMm), MmToDip(p.HeightMm));
            return (r.Width, r.Height);
        }
        // A scale of zero or below counts as 1, and a missing Y scale copies X.
        double scaleX = p.RasterScale <= 0 ? 1 : p.RasterScale;
        double scaleY = p.RasterScaleY <= 0 ? scaleX : p.RasterScaleY;
        return (MmToDip(p.WidthMm) * scaleX, MmToDip(p.HeightMm) * scaleY);
    }

    private static Point ImagePointToLocal(PlacementItem p, Point center, Point point)
    {
        // Rotating by the negative of the combined placement and raster angle puts the point in
        // the image's unrotated frame, relative to center; the result is not shifted back.
        double angle = -(p.RotationDegrees + p.RasterRotationDegrees) * Math.PI / 180.0;
        double x = point.X - center.X;
        double y = point.Y - center.Y;
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        return new Point(x * cos - y * sin, x * sin + y * cos);
    }

    private (CutPathNodeItem node, int part)? HitTestEditNode(Point pt)
    {
        var p = EditedPlacement();
        if (p is null) return default;
        pt = PlacementPointToLocal(p, pt);
        double w = MmToDip(p.WidthMm), h = MmToDip(p.HeightMm);
        double left = p.X - w / 2, top = p.Y - h / 2;
        // Hit radii are divided by zoom, clamped below by MinZoom, so they stay the same size on
        // screen; anchors first get the tighter 5.5 radius.
        double nodeHit = 9 / Math.Max(MinZoom, zoom), hitHit = 5.5 / Math.Max(MinZoom, zoom);
        (double x, double y) Pos(CutPathNodeItem n) => (left + n.X * w, top + n.Y * h);
        bool Near((double x, double y) anchor, double hit = 9) => Math.Abs(pt.X - anchor.x) <= hit && Math.Abs(pt.Y - anchor.y) <= hit;
        var all = EditDisplayNodes();
        var sel = State.SelectedCutPathNode;
        // Three passes in order: anchors within the tight radius, then handles of the selected
        // node, then anchors within the wider radius. A handle therefore beats a nearby anchor
        // unless the pointer is almost on it. Scanning from the end makes later nodes win.
        for (int i = all.Count - 1; i >= 0; i--)
        {
            var n = all[i];
            // Part 0 is the anchor, 1 the in-handle and 2 the out-handle; the returned node is
            // always the base node, never the displayed copy.
            if (Near(Pos(n), hitHit) && ResolveEditNode(n) is { } target) return (target, 0);
        }
        // 只有被選中的節點才接受點到它的 in / out handle。
        if (sel is not null)
        {
            var host = all.FirstOrDefault(x => x.SubpathIndex == sel.SubpathIndex && x.NodeIndex == sel.NodeIndex);
            if (host is not null)
            {
                if (host.InX is double ix && host.InY is double iy && Near((left + ix * w, top + iy * h), nodeHit) && ResolveEditNode(host) is { } tIn) return (tIn, 1);
                if (host.OutX is double ox && host.OutY is double oy && Near((left + ox * w, top + oy * h), nodeHit) && ResolveEditNode(host) is { } tOut) return (tOut, 2);
            }
        }
        for (int i = all.Count - 1; i >= 0; i--)
        {
            var n = all[i];
            if (Near(Pos(n), nodeHit) && ResolveEditNode(n) is { } target) return (target, 0);
        }
        // The default of a nullable tuple is null, meaning no hit.
        return default;
    }
    /// <summary>
    /// The base node a displayed node stands for (same subpath and index), so hits edit the base
    /// path; null when the base path no longer has it.
    /// </summary>
    private CutPathNodeItem? ResolveEditNode(CutPathNodeItem displayed) =>
        EditBaseNodes().FirstOrDefault(n => n.SubpathIndex == displayed.SubpathIndex && n.NodeIndex == displayed.NodeIndex);

    // 編輯節點的正規化座標 → 畫布座標（DIP）。
    private Point EditNormalizedToWorld(double nx, double ny)
    {
        var p = EditedPlacement();
        // With no edited placement the origin is returned.
        if (p is null) return new Point(0, 0);
        double w = MmToDip(p.WidthMm), h = MmToDip(p.HeightMm);
        var local = new Point(p.X - w / 2 + nx * w, p.Y - h / 2 + ny * h);
        return PlacementPointToWorld(p, local);
    }

    // 把畫布上的 DIP 點轉回 placement 矩形內的正規化座標，供拖曳使用。
    private (double x, double y) EditPointNormalized(Point pt)
    {
        var p = EditedPlacement();
        if (p is null) return (0, 0);
        pt = PlacementPointToLocal(p, pt);
        double w = MmToDip(p.WidthMm), h = MmToDip(p.HeightMm);
        double left = p.X - w / 2, top = p.Y - h / 2;
        // This is the inverse of EditNormalizedToWorld: a point at the rectangle's centre gives
        // (0.5, 0.5).
        return ((pt.X - left) / w, (pt.Y - top) / h);
    }
}
