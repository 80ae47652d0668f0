/*
 * Draws the cut-line previews and node-editor overlays for the main window's sheet canvas, and
 * switches that canvas between its editing and print looks. Path data becomes XAML geometry
 * through BuildCutGeometry or, if that yields nothing, by loading it inside a XAML Path element.
 * Shapes are stretched to fill their box, so the data is scaled to the placement's size.
 * Node-editor helpers map normalized coordinates as origin + value × size and add non-hit-testable
 * children to NodeEditorLayer. Peel-marker placement calls the native core, whose handles must be
 * freed, and placement cut paths are cached per placement ID until their signature changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml.Linq;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using BriroLia.Models;
using Canvas = Microsoft.UI.Xaml.Controls.Canvas;
using Ellipse = Microsoft.UI.Xaml.Shapes.Ellipse;
using FormComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using Geometry = Microsoft.UI.Xaml.Media.Geometry;
using Line = Microsoft.UI.Xaml.Shapes.Line;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using UiColor = Windows.UI.Color;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    // The print pass animation's loop time in seconds.
    private const double PassDuration = 1.5;

    /// <summary>
    /// Draws a dashed box around all nodes, including their In/Out control handles, padded 6 DIP on
    /// each side, with a 9×9 square on each corner. For example, ox=100, w=200, minEx=0.25 and
    /// maxEx=0.75 give px=144 and pw=100+12=112. With null or empty nodes the box spans the whole
    /// 0..1 range.
    /// </summary>
    private void RenderEditBoundingBox(double ox, double oy, double w, double h, IReadOnlyCollection<CutPathNodeItem> nodes)
    {
        double minEx = 0, minEy = 0, maxEx = 1, maxEy = 1;
        if (nodes != null && nodes.Count > 0)
        {
            // A missing In/Out handle falls back to the node's own point, so an absent handle
            // never widens the box.
            minEx = nodes.Min(n => Math.Min(n.X, Math.Min(n.InX ?? n.X, n.OutX ?? n.X)));
            minEy = nodes.Min(n => Math.Min(n.Y, Math.Min(n.InY ?? n.Y, n.OutY ?? n.Y)));
            maxEx = nodes.Max(n => Math.Max(n.X, Math.Max(n.InX ?? n.X, n.OutX ?? n.X)));
            maxEy = nodes.Max(n => Math.Max(n.Y, Math.Max(n.InY ?? n.Y, n.OutY ?? n.Y)));
        }
        var px = ox + minEx * w - 6;
        var py = oy + minEy * h - 6;
        // Math.Max keeps the size at least 1 DIP even when all nodes share one coordinate.
        var pw = Math.Max(1, (maxEx - minEx) * w + 12);
        var ph = Math.Max(1, (maxEy - minEy) * h + 12);
        var border = new SolidColorBrush(HandleAccent);
        Rectangle edgeRect = new Rectangle { Width = pw, Height = ph, Stroke = border, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 }, Fill = new SolidColorBrush(Colors.Transparent), IsHitTestVisible = false };
        Canvas.SetLeft(edgeRect, px); Canvas.SetTop(edgeRect, py); NodeEditorLayer.Children.Add(edgeRect);
        // Corners run clockwise from the top-left, and each square is centred by subtracting half
        // its 9 DIP size.
        foreach (var c in new (double X, double Y)[] { (px, py), (px + pw, py), (px + pw, py + ph), (px, py + ph) })
        {
            var cr = new Rectangle { Width = 9, Height = 9, Fill = new SolidColorBrush(Colors.White), Stroke = border, StrokeThickness = 1.25, IsHitTestVisible = false };
            Canvas.SetLeft(cr, c.X - 4.5); Canvas.SetTop(cr, c.Y - 4.5); NodeEditorLayer.Children.Add(cr);
        }
    }


    /// <summary>
    /// Draws the editable layer's whole outline stretched to w×h at (ox, oy), so it lines up with
    /// nodes mapped into the same box. It returns without drawing if there is no path data or
    /// neither parser yields geometry.
    /// </summary>
    private void RenderEditPathOutline(double ox, double oy, double w, double h)
    {
        var layer = ResolveEditableCutLayer(true);
        var data = EffectivePathData(layer);
        if (string.IsNullOrWhiteSpace(data)) { return; }
        // BuildCutGeometry is tried first, and the XAML parse is the fallback.
        Geometry? geo = BuildCutGeometry(data) ?? TryLoadPathGeometry(data);
        if (geo == null) { return; }
        var pathOutline = new Path
        {
            Width = w,
            Height = h,
            Data = geo,
            Stroke = new SolidColorBrush(EditNodeColor),
            StrokeThickness = 2.0,
            Fill = new SolidColorBrush(Colors.Transparent),
            Stretch = Stretch.Fill,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(pathOutline, ox);
        Canvas.SetTop(pathOutline, oy);
        NodeEditorLayer.Children.Add(pathOutline);
    }

    /// <summary>
    /// XAttribute.ToString escapes quotes and ampersands, so the path data cannot break out of the
    /// attribute. Any load failure, or a root that is not a Path, returns null.
    /// </summary>
    private static Geometry? TryLoadPathGeometry(string pathData)
    {
        try
        {
            var attr = new XAttribute("Data", pathData).ToString();
            var xaml = $"<Path xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" {attr} Stretch=\"Fill\"/>";
            return XamlReader.Load(xaml) is Path p ? p.Data : null;
        }
        catch { return null; }
    }
    /// <summary>
    /// Draws a faint cyan line (alpha 120) from the node centre to a handle at normalized (hx, hy).
    /// A handle at exactly (0, 0) is treated as absent and nothing is drawn.
    /// </summary>
    private void RenderHandleLine(double ox, double oy, double w, double h, double nodeCx, double nodeCy, double hx, double hy)
    {
        if (hx == 0 && hy == 0) { return; }
        var line = new Line
        {
            X1 = nodeCx,
            Y1 = nodeCy,
            X2 = ox + hx * w,
            Y2 = oy + hy * h,
            Stroke = new SolidColorBrush(ColorHelper.FromArgb(120, 0, 229, 255)),
            StrokeThickness = 1.0,
            IsHitTestVisible = false
        };
        NodeEditorLayer.Children.Add(line);
    }

    /// <summary>
    /// Uses the same normalized mapping and the same (0, 0) skip as the handle line, and centres
    /// the dot by offsetting it by size/2 in both axes.
    /// </summary>
    private void RenderHandleDot(double ox, double oy, double w, double h, double hx, double hy, double size, UiColor fill, UiColor stroke, CutPathNodeItem node, bool isHandle)
    {
        if (hx == 0 && hy == 0) { return; }
        var dot = new Ellipse
        {
            Width = size,
            Height = size,
            Fill = new SolidColorBrush(fill),
            Stroke = new SolidColorBrush(stroke),
            StrokeThickness = 1.0,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(dot, ox + hx * w - size / 2);
        Canvas.SetTop(dot, oy + hy * h - size / 2);
        NodeEditorLayer.Children.Add(dot);
    }

    private void UpdateInspectorPanels()
    {
        // Does nothing while the inspector host is not yet set.
        InspectorViewHost?.UpdatePanels();
    }
    /// <summary>
    /// The Tag "PrintPeelMarker" is what SetPrintRenderMode uses to find this label among a block's
    /// children.
    /// </summary>
    private FrameworkElement? CreatePeelMarker(PlacementItem placement, double widthDip, double heightDip)
    {
        var text = new TextBlock
        {
            Text = T("Print.peelMarker", "PEEL"),
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 14, 14, 20)),
            FontFamily = new FontFamily("Consolas"),
            FontSize = 8,
            Padding = new Thickness(5, 2, 5, 2)
        };
        var border = new Border
        {
            Tag = "PrintPeelMarker",
            Background = new SolidColorBrush(ColorHelper.FromArgb(
                230,
                0,
                218,
                56)),
            Child = text,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            RenderTransformOrigin = new Point(0.5, 0.5)
        };
        var geometry = ResolvePeelMarkerGeometry(placement);
        // The defaults centre the label horizontally, 3 DIP below the bottom edge, and are used
        // when the native core gives no position.
        double markerCenterX = widthDip / 2d;
        double markerCenterY = heightDip + 3d;
        double markerRotation = 0d;
        if (geometry.HasValue)
        {
            markerCenterX = geometry.Value.CenterX * widthDip;
            markerCenterY = geometry.Value.CenterY * heightDip;
            markerRotation = geometry.Value.RotationDegrees;
        }

        // The margin shifts the label 20 DIP left and 8 up so the target point sits near its
        // middle. The rotation then turns it about its own centre because RenderTransformOrigin is
        // (0.5, 0.5). With widthDip=120 and no geometry, the left margin is 40.
        border.Margin = new Thickness(markerCenterX - 20, markerCenterY - 8, 0, 0);
        border.RenderTransform = new RotateTransform { Angle = markerRotation };
        return border;
    }

    /// <summary>
    /// Asks the native core where the peel tab lies on the target cut layer, as a normalized centre
    /// and a tangent angle. It returns null when the layer, its path or the PeelTab is missing,
    /// when the handle is not positive, when the output is blank, or when the native library or
    /// entry point cannot be found. Other exceptions, such as a missing JSON property, propagate to
    /// the caller.
    /// </summary>
    private (double CenterX, double CenterY, double RotationDegrees)? ResolvePeelMarkerGeometry(PlacementItem placement)
    {
        var targetLayerId = AppState.PeelTabTargetLayerId(placement);
        var layer = CutSvgBuilder.EffectiveCutLayers(placement).FirstOrDefault(l => l.Id == targetLayerId);
        if (layer == null || layer.Path is not { } pathElement || placement.PeelTab == null) { return null; }

        long baseHandle = 0;
        long perfHandle = 0;
        long kissChordHandle = 0;
        try
        {
            baseHandle = NativeCore.Core.CutPathFromJson(pathElement.GetRawText());
            if (baseHandle <= 0) { return null; }
            // The radius is clamped to 2..8 mm and the lateral offset to -250..250 mm before the
            // call.
            var outputJson = NativeCore.Core.MarshalAndFree(
                NativeCore.Core.PeelTabResolve(
                    baseHandle,
                    placement.WidthMm,
                    placement.HeightMm,
                    Math.Clamp(placement.PeelTab.RadiusMM, 2, 8),
                    Math.Clamp(placement.PeelTab.LateralOffsetMM, -250, 250)));
            if (string.IsNullOrWhiteSpace(outputJson)) { return null; }
            using var doc = JsonDocument.Parse(outputJson);
            // perfPath and kissChord are native handles owned by this method. They are read here
            // only so the finally block can free them.
            if (doc.RootElement.TryGetProperty("perfPath", out var perfHandleEl))
            {
                perfHandle = perfHandleEl.GetInt64();
            }
            if (doc.RootElement.TryGetProperty("kissChord", out var kissChordHandleEl))
            {
                kissChordHandle = kissChordHandleEl.GetInt64();
            }
            double centerX = doc.RootElement.GetProperty("contentCenterNormalizedX").GetDouble();
            double centerY = doc.RootElement.GetProperty("contentCenterNormalizedY").GetDouble();
            double tangentRad = doc.RootElement.GetProperty("tangentAngle").GetDouble();
            // Converts radians to degrees for RotateTransform; for example, π/2 becomes 90.
            return (centerX, centerY, tangentRad * 180d / Math.PI);
        }
        catch (DllNotFoundException) { return null; }
        catch (EntryPointNotFoundException) { return null; }
        finally
        {
            // Runs on every exit, including early returns and exceptions. A value of zero means
            // the handle was never allocated, so it is not freed.
            if (baseHandle > 0) { NativeCore.Core.CutPathFree(baseHandle); }
            if (perfHandle > 0) { NativeCore.Core.CutPathFree(perfHandle); }
            if (kissChordHandle > 0) { NativeCore.Core.CutPathFree(kissChordHandle); }
        }
    }

    /// <summary>
    /// Approximates area as the bounding box of the path's points, not the enclosed area. It
    /// returns 0 when there is no path data.
    /// </summary>
    private static double EstimatePathArea(CutLayerDto layer)
    {
        var path = EffectivePathData(layer);
        if (string.IsNullOrWhiteSpace(path)) { return 0; }
        var b = CutSvgBounds(path);
        return b.W * b.H;
    }

    /// <summary>
    /// Scans the SVG tokens. After each command letter it reads values through TryReadPoint until
    /// the next letter and folds every point into the running min/max.
    /// </summary>
    private static (double X, double Y, double W, double H) CutSvgBounds(string path)
    {
        var tokens = SvgTokens(path).ToList();
        int i = 0;
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        while (i < tokens.Count)
        {
            if (!char.IsLetter(tokens[i++][0])) { continue; }
            while (i + 1 < tokens.Count && !char.IsLetter(tokens[i][0]))
            {
                if (TryReadPoint(
                    tokens,
                    ref i,
                    out var point))
                {
                    minX = Math.Min(minX, point.x);
                    minY = Math.Min(minY, point.y);
                    maxX = Math.Max(maxX, point.x);
                    maxY = Math.Max(maxY, point.y);
                }
            }
        }
        // With no points the result is the unit box (0, 0, 1, 1). Width and height are floored at
        // 0.000001, so a flat path never reports zero size.
        return minX == double.MaxValue
            ? (0, 0, 1, 1)
            : (minX, minY, Math.Max(0.000001, maxX - minX), Math.Max(0.000001, maxY - minY));
    }
    /// <summary>
    /// Printing hides the sheet border, the grid rectangles and every overlay child of each
    /// placement block, and flattens the artwork border. Peel markers stay visible while printing
    /// unless State.PrintOnly is set. Leaving print mode re-renders placements to rebuild the
    /// normal look.
    /// </summary>
    private void SetPrintRenderMode(bool printing)
    {
        if (SheetView == null || PlacementLayer == null) { return; }
        SheetView.BorderThickness = printing ? new Thickness(0) : new Thickness(1);
        if (SheetView.Child is Grid g)
        {
            foreach (var r in g.Children.OfType<Rectangle>())
            {
                r.Visibility = printing ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        foreach (var block in PlacementLayer.Children.OfType<Grid>())
        {
            for (int k = 0; k < block.Children.Count; k++)
            {
                var child = block.Children[k];
                // Relies on the artwork Border being child 0 of each block. Artwork stays visible;
                // only its border and rounding are removed.
                if (k == 0 && child is Border art)
                {
                    art.BorderThickness = printing ? new Thickness(0) : new Thickness(1);
                    art.CornerRadius = printing ? new CornerRadius(0) : new CornerRadius(6);
                    continue;
                }
                if (child is FrameworkElement fe && fe.Tag as string == "PrintPeelMarker")
                {
                    child.Visibility = printing && State.PrintOnly ? Visibility.Collapsed : Visibility.Visible;
                    continue;
                }
                child.Visibility = printing ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        if (!printing) { RenderPlacements(); }
    }

    private FrameworkElement? CreateCutPreviewPath(CutLayerDto layer, bool selected)
    {
        // The layer's own CutMarginMM overrides the global State.CutMarginMm, and the margin is 0
        // when the layer does not apply a cut margin.
        var marginMm = layer.AppliesCutMargin ? layer.CutMarginMM ?? State.CutMarginMm : 0;
        // Rectangle layers skip path parsing entirely and draw a stretched rectangle.
        if (IsRectangleLayer(layer)) { return CreateRectangleCutPreview(layer.PerfCut, marginMm, selected); }
        var data = EffectivePathData(layer);
        if (string.IsNullOrWhiteSpace(data)) { return null; }
        Geometry? geo = BuildCutGeometry(data);
        if (geo == null)
        {
            try
            {
                var attr = new XAttribute("Data", data).ToString();
                var xaml = $"<Path xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" {attr} Stretch=\"Fill\"/>";
                if (XamlReader.Load(xaml) is Path p) { geo = p.Data; }
            }
            catch { }
        }
        if (geo == null) { return null; }
        // Die cuts are red and solid. Otherwise perf cuts are dashed 4,3 and kiss cuts are solid.
        // Die cut wins over perf for both colour and dash.
        var stroke = layer.DieCut ? Colors.Red : layer.PerfCut ? CutPerfColor : CutKissColor;
        var path = new Path
        {
            Data = geo,
            Stroke = new SolidColorBrush(stroke),
            StrokeThickness = selected ? 2.0 : 1.5,
            Fill = new SolidColorBrush(Colors.Transparent),
            Stretch = Stretch.Fill,
            StrokeDashArray = !layer.PerfCut || layer.DieCut ? null : new DoubleCollection { 4, 3 }
        };
        // The margin insets the stretched shape from the placement edges. A negative value is
        // clamped to 0.
        path.Margin = new Thickness(Math.Max(0, MmToDip(marginMm)));
        path.HorizontalAlignment = HorizontalAlignment.Stretch;
        path.VerticalAlignment = VerticalAlignment.Stretch;
        path.IsHitTestVisible = false;
        return path;
    }

    /// <summary>
    /// Same layout as the path preview, but with only kiss and perf styles; there is no die-cut
    /// colour here.
    /// </summary>
    private FrameworkElement? CreateRectangleCutPreview(bool perfCut, double marginMm, bool selected)
    {
        var rect = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Stroke = new SolidColorBrush(perfCut ? CutPerfColor : CutKissColor),
            StrokeThickness = selected ? 2.0 : 1.5,
            Fill = new SolidColorBrush(Colors.Transparent),
            StrokeDashArray = perfCut ? new DoubleCollection { 4, 3 } : null
        };
        rect.Margin = new Thickness(Math.Max(0, MmToDip(marginMm)));
        rect.HorizontalAlignment = HorizontalAlignment.Stretch;
        rect.VerticalAlignment = VerticalAlignment.Stretch;
        rect.IsHitTestVisible = false;
        return rect;
    }

    /// <summary>
    /// Clears all five caches. _cutGeometryLocalCache is cleared only here and is not keyed out per
    /// placement in RemoveCutPathCaches.
    /// </summary>
    private void ClearCutPathCaches()
    {
        cutPathCache.Clear();
        cutPathSelectionCache.Clear();
        cutPathSourceCache.Clear();
        _cutGeometryLocalCache.Clear();
        _cropGeometryCache.Clear();
    }

    private void RemoveCutPathCaches(Guid placementId)
    {
        cutPathCache.Remove(placementId);
        cutPathSelectionCache.Remove(placementId);
        cutPathSourceCache.Remove(placementId);
        _cropGeometryCache.Remove(placementId);
    }

    /// <summary>
    /// Each cache entry pairs a signature, built from the placement, w, h and the peel tab, with a
    /// list of path JSON strings. The paths are recomputed only when the entry is missing or the
    /// signature differs. The JSON is still parsed into local w×h geometry on every call.
    /// </summary>
    private List<(Geometry Geometry, bool IsPerf)> ResolvePlacementCutGeometries(PlacementItem placement, double w, double h)
    {
        var list = new List<(Geometry, bool)>();
        try
        {
            var sig = CutGeometrySignature(placement, w, h, includePeelTab: true);
            if (!cutPathCache.TryGetValue(placement.Id, out var cacheEntry) || cacheEntry.Fingerprint != sig)
            {
                cacheEntry = (sig, ResolvePlacementCutPaths(placement, includePeelTab: true));
                cutPathCache[placement.Id] = cacheEntry;
            }
            foreach (var (json, isPerf) in cacheEntry.Paths)
            {
                using var doc = JsonDocument.Parse(json);
                var geo = CutPathJsonToLocalGeometry(doc.RootElement, w, h);
                if (geo != null) { list.Add((geo, isPerf)); }
            }
        }
        catch (Exception ex) { Diag($"[cut-geometry] {ex}"); }
        return list;
    }
}
