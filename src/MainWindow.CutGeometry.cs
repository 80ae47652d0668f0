/*
 * Turns a placement's cut layers into drawable cut outlines and builds the handles, undo steps and
 * menu states used while editing. To resolve cuts, the placement's effective cut layers are
 * serialized to JSON and passed to NativeCore.Core.TryResolvePlacementCuts, and each returned
 * entry with a drawable path is kept. Those JSON paths become XAML geometry through
 * CutPathJsonToLocalGeometry, SVG path strings become geometry through BuildCutGeometry, and
 * MakeCutStroke wraps either kind in a stroke that ignores the pointer. CutGeometrySignature
 * builds a text key from every input that changes the cut. Border edits share the undo stack
 * through PushUndoSnapshot, and repeated edits to the same border are merged into one step.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Animation;
using BriroLia.Models;
using System.IO;
using Windows.Storage.Pickers;
using Windows.Storage;
using System.Runtime.InteropServices;
using System.Text;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs ResolvePlacementCutPathsWithSource and drops the source layer id, keeping the same
    /// order and returning an empty list in the same cases.
    /// </summary>
    private List<(string d, bool perfCut)> ResolvePlacementCutPaths(PlacementItem placement, bool includePeelTab = true)
    {
        var result = ResolvePlacementCutPathsWithSource(placement, includePeelTab);
        return result.Select(cut => (cut.d, cut.perfCut)).ToList();
    }

    /// <summary>
    /// Builds a key that changes whenever size, peel tab or any cut layer field changes. For
    /// example, w=50 and h=30.5 start the key with "50x30.5". Numbers use the invariant culture so
    /// the key does not depend on locale. Path JSON is reduced to string.GetHashCode, which .NET
    /// randomizes per process, so keys can only be compared within one run.
    /// </summary>
    private string CutGeometrySignature(PlacementItem placement, double w, double h, bool includePeelTab = true)
    {
        var signature = new StringBuilder();
        signature.Append(w.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))
            .Append('x')
            .Append(h.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        // The flag is '1' only when the peel tab is both requested and enabled on the placement.
        signature.Append("|peel=")
            .Append(includePeelTab && placement.PeelTabEnabled ? '1' : '0');
        // The tab's layer id and geometry go into the key whenever includePeelTab is true, even if
        // the tab is disabled.
        if (includePeelTab)
        {
            signature.Append(':').Append(placement.PeelTabLayerId?.ToString() ?? "none");
            if (placement.PeelTab is { } tab)
                signature.Append(':').Append(tab.RadiusMM).Append(',').Append(tab.LateralOffsetMM);
        }

        // This loop reads placement.CutLayers, not the effective layers that the resolver sends to
        // the core.
        foreach (var layer in placement.CutLayers)
        {
            // A layer with no margin of its own uses State.CutMarginMm, so changing the global
            // margin changes the key for exactly those layers.
            signature.Append('|')
                .Append(layer.Id).Append(';')
                .Append(layer.Visible ? '1' : '0').Append(';')
                .Append(layer.PerfCut ? '1' : '0').Append(';')
                .Append(layer.DieCut ? '1' : '0').Append(';')
                .Append((layer.CutMarginMM ?? State.CutMarginMm).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(';')
                .Append(layer.CornerRadiusMM.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(';')
                .Append(layer.Kind).Append(';')
                .Append(layer.MergeSingleOutline ? '1' : '0').Append(';')
                .Append(layer.MergedOutlinePath?.GetRawText().GetHashCode() ?? 0).Append(';')
                .Append((layer.Path is { ValueKind: not JsonValueKind.Undefined } ? layer.Path.Value.GetRawText().GetHashCode() : 0));
        }

        return signature.ToString();
    }

    /// <summary>
    /// Returns an empty list when there are no effective layers, when the core returns nothing, or
    /// on any error. The list is never partly filled.
    /// </summary>
    private List<(string d, bool perfCut, Guid? sourceLayerId)> ResolvePlacementCutPathsWithSource(PlacementItem placement, bool includePeelTab = true)
    {
        var result = new List<(string d, bool perfCut, Guid? sourceLayerId)>();
        var effectiveLayers = CutSvgBuilder.EffectiveCutLayers(placement);
        if (effectiveLayers.Count == 0)
            return result;

        try
        {
            // A kind outside the listed six is sent as "imageTrace". An enabled peel tab with no
            // stored settings is sent as a new PeelTabDto with Enabled set.
            var input = new
            {
                placementID = placement.Id,
                stickerID = placement.StickerId,
                widthMM = placement.WidthMm,
                heightMM = placement.HeightMm,
                cutLayers = effectiveLayers.Select(layer => new
                {
                    id = layer.Id,
                    name = layer.Name,
                    path = layer.Path,
                    visible = layer.Visible,
                    perfCut = layer.PerfCut,
                    dieCut = layer.DieCut,
                    cutMarginMM = layer.CutMarginMM ?? State.CutMarginMm,
                    appliesCutMargin = layer.AppliesCutMargin,
                    cornerRadiusMM = layer.CornerRadiusMM,
                    kind = layer.Kind is "imageTrace" or "svg" or "rectangle" or "ellipse" or "shape" or "path" ? layer.Kind : "imageTrace",
                }),
                peelTab = (includePeelTab && placement.PeelTabEnabled) ? placement.PeelTab ?? new PeelTabDto { Enabled = true } : null,
                peelTabLayerID = includePeelTab && placement.PeelTabEnabled ? placement.PeelTabLayerId : null,
            };
            var json = System.Text.Json.JsonSerializer.Serialize(input, CoreCutJsonOptions);
            // The core's reply is read as a JSON array. A null or whitespace reply leaves the list
            // empty.
            var coreJson = NativeCore.Core.TryResolvePlacementCuts(json);
            if (!string.IsNullOrWhiteSpace(coreJson))
            {
                using var document = JsonDocument.Parse(coreJson);
                foreach (var item in document.RootElement.EnumerateArray())
                {
                    // The path is kept as its raw JSON text, and CutPathJsonToLocalGeometry can
                    // read that shape. Entries with no path, or a path that fails
                    // HasDrawableCutPath, are skipped.
                    if (item.TryGetProperty("path", out var pathEl) && HasDrawableCutPath(pathEl))
                    {
                        // A missing perfCut means a kiss cut. A value that is not a boolean throws
                        // and falls into the catch below.
                        var perf = item.TryGetProperty("perfCut", out var pc) && pc.GetBoolean();
                        Guid? sourceLayerId = null;
                        // The source layer stays null unless sourceLayerID is a string that parses
                        // as a Guid.
                        if (item.TryGetProperty("sourceLayerID", out var sl) && sl.ValueKind == JsonValueKind.String
                            && Guid.TryParse(sl.GetString(), out var slg))
                        {
                            sourceLayerId = slg;
                        }
                        result.Add((pathEl.GetRawText(), perf, sourceLayerId));
                    }
                }
                if (result.Count > 0)
                    return result;
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as invalid JSON, a root that is not an array, or an exception from
            // the core, is logged. Entries already collected are discarded.
            Diag($"[cut-resolve-core] {ex}");
            result.Clear();
        }
        return result;
    }

    /// <summary>
    /// Appends one timestamped line to brirolia-diag.log in the temp folder.
    /// </summary>
    private static void Diag(string message)
    {
        try
        {
            System.IO.File.AppendAllText(
                System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brirolia-diag.log"),
                $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never break the UI
        }
    }


    /// <summary>
    /// Reads {"subpaths":[{"n":[{"p","i","o"}],"c"}]}, where the points are fractions of the
    /// placement size. For example, p=(0.5,0.25) with w=80 and h=40 gives (40,10). Returns null
    /// when the JSON has no subpaths array or no usable figure.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Geometry? CutPathJsonToLocalGeometry(
        System.Text.Json.JsonElement cutPath, double w, double h)
    {
        if (!cutPath.TryGetProperty("subpaths", out var subpaths)
            || subpaths.ValueKind != System.Text.Json.JsonValueKind.Array)
            return null;

        var geometry = new Microsoft.UI.Xaml.Media.PathGeometry();

        foreach (var subpath in subpaths.EnumerateArray())
        {
            if (!subpath.TryGetProperty("n", out var nodes)
                || nodes.ValueKind != System.Text.Json.JsonValueKind.Array)
                continue;

            var values = nodes.EnumerateArray().ToList();
            // A subpath needs at least two nodes and a readable first point, or it adds no figure.
            if (values.Count < 2) continue;
            var firstPoint = PointElement(values[0], "p");
            if (firstPoint is null) continue;

            // When "c" is absent, the subpath counts as closed.
            var isClosed = !subpath.TryGetProperty("c", out var closedElement)
                || closedElement.GetBoolean();
            var figure = new Microsoft.UI.Xaml.Media.PathFigure
            {
                StartPoint = new Windows.Foundation.Point(firstPoint.Value.X * w, firstPoint.Value.Y * h),
                IsClosed = isClosed,
            };

            // A closed subpath gets one more segment that wraps from the last node back to the
            // first through the modulo. With 4 nodes, closed gives 4 segments and open gives 3.
            var segmentCount = isClosed ? values.Count : values.Count - 1;
            for (var i = 0; i < segmentCount; i++)
            {
                var currentNode = values[i];
                var nextNode = values[(i + 1) % values.Count];
                var point = PointElement(currentNode, "p");
                var nextPoint = PointElement(nextNode, "p");
                // A node with no point is skipped, so no segment is drawn to or from it.
                if (point is null || nextPoint is null) continue;

                // Each segment uses the current node's outgoing handle "o" and the next node's
                // incoming handle "i". A missing handle falls back to its anchor, which makes the
                // cubic a straight line.
                var before = PointElement(currentNode, "o") ?? point.Value;
                var after = PointElement(nextNode, "i") ?? nextPoint.Value;
                figure.Segments.Add(new Microsoft.UI.Xaml.Media.BezierSegment
                {
                    Point1 = new Windows.Foundation.Point(before.X * w, before.Y * h),
                    Point2 = new Windows.Foundation.Point(after.X * w, after.Y * h),
                    Point3 = new Windows.Foundation.Point(nextPoint.Value.X * w, nextPoint.Value.Y * h),
                });
            }

            geometry.Figures.Add(figure);
        }

        return geometry.Figures.Count > 0 ? geometry : null;
    }

    /// <summary>
    /// A perf cut is drawn dashed, 4 on and 3 off, and a selected cut is drawn thicker. Stretch
    /// None keeps the geometry's own coordinates. The stroke ignores the pointer, so clicks reach
    /// the placement underneath.
    /// </summary>
    private FrameworkElement MakeCutStroke(Microsoft.UI.Xaml.Media.Geometry geo, bool perfCut, bool selected)
    {
        return new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = geo,
            Stroke = new SolidColorBrush(perfCut
                ? CutPerfColor
                : CutKissColor),
            StrokeThickness = selected ? 2.0 : 1.25,
            StrokeDashArray = perfCut ? new DoubleCollection { 4.0, 3.0 } : null,
            Fill = new SolidColorBrush(Colors.Transparent),
            Stretch = Microsoft.UI.Xaml.Media.Stretch.None,
            IsHitTestVisible = false,
        };
    }

    /// <summary>
    /// Parses only the M, L, H, V, C, S and Z commands, in both absolute and relative form. Any
    /// other letter returns null, and so does any token or parse error, because the catch returns
    /// null.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Geometry? BuildCutGeometry(string data)
    {
        if (string.IsNullOrWhiteSpace(data)) return null;
        try
        {
            var toks = SvgTokens(data).ToList();
            if (toks.Count == 0) return null;

            var group = new Microsoft.UI.Xaml.Media.PathGeometry();
            Microsoft.UI.Xaml.Media.PathFigure? figure = null;
            // cx and cy hold the current point, and sx and sy hold the start of the current
            // subpath, which Z returns to.
            double cx = 0, cy = 0, sx = 0, sy = 0;
            // 曲线镜像用的前一个三次锚控制点（S 命令）
            double ppx = 0, ppy = 0;
            char prevC = ' ';
            string cmd = "";
            int i = 0;

            // A command is a single letter, so this depends on SvgTokens splitting letters away
            // from numbers.
            bool IsCmd(string t) => t.Length == 1 && char.IsLetter(t[0]);
            double Num() => double.Parse(toks[i++], System.Globalization.CultureInfo.InvariantCulture);

            // A number token with no letter before it repeats the last command, so "L 1 2 3 4"
            // gives two line segments.
            while (i < toks.Count)
            {
                if (IsCmd(toks[i])) cmd = toks[i++];
                var rel = cmd.Length == 1 && char.IsLower(cmd[0]);
                // When no command has been seen yet, c is a space and the default case returns
                // null, so a path that starts with a number is rejected.
                var c = char.ToUpperInvariant(cmd.Length > 0 ? cmd[0] : ' ');
                switch (c)
                {
                    case 'M':
                    {
                        double x = Num(), y = Num();
                        if (rel) { x += cx; y += cy; }
                        // A new M stores the previous figure as it stands, open unless Z closed
                        // it.
                        if (figure != null) group.Figures.Add(figure);
                        figure = new Microsoft.UI.Xaml.Media.PathFigure { StartPoint = new Windows.Foundation.Point(x, y), IsClosed = false };
                        cx = sx = x;
                        cy = sy = y;
                        // 规范：MoveTo 后若跟多组参数，按 LineTo 处理
                        cmd = rel ? "l" : "L";
                        break;
                    }
                    case 'L':
                    {
                        double x = Num(), y = Num();
                        if (rel) { x += cx; y += cy; }
                        // Before any M there is no figure, so the segment is dropped but the
                        // current point still moves.
                        figure?.Segments.Add(new Microsoft.UI.Xaml.Media.LineSegment { Point = new Windows.Foundation.Point(x, y) });
                        cx = x; cy = y;
                        break;
                    }
                    case 'H':
                    {
                        double x = Num();
                        if (rel) x += cx;
                        figure?.Segments.Add(new Microsoft.UI.Xaml.Media.LineSegment { Point = new Windows.Foundation.Point(x, cy) });
                        cx = x;
                        break;
                    }
                    case 'V':
                    {
                        double y = Num();
                        if (rel) y += cy;
                        figure?.Segments.Add(new Microsoft.UI.Xaml.Media.LineSegment { Point = new Windows.Foundation.Point(cx, y) });
                        cy = y;
                        break;
                    }
                    case 'C':
                    {
                        double x1 = Num(), y1 = Num(), x2 = Num(), y2 = Num(), x = Num(), y = Num();
                        // In relative form, every coordinate is offset from the point where the
                        // segment starts.
                        if (rel) { x1 += cx; y1 += cy; x2 += cx; y2 += cy; x += cx; y += cy; }
                        figure?.Segments.Add(new Microsoft.UI.Xaml.Media.BezierSegment
                        {
                            Point1 = new Windows.Foundation.Point(x1, y1),
                            Point2 = new Windows.Foundation.Point(x2, y2),
                            Point3 = new Windows.Foundation.Point(x, y),
                        });
                        // Stores the second control point so that a following S can mirror it.
                        ppx = x2; ppy = y2;
                        cx = x; cy = y;
                        break;
                    }
                    case 'S':
                    {
                        // 第一控制点 = 当前点关于上一个三次控制点的镜像
                        double x2 = Num(), y2 = Num(), x = Num(), y = Num();
                        if (rel) { x2 += cx; y2 += cy; x += cx; y += cy; }
                        // After a cubic, the first control point mirrors the previous cubic's
                        // second control point about the current point (with cx=10 and ppx=6,
                        // x1=14); after any other command it is the current point.
                        bool afterCubic = prevC is 'C' or 'S';
                        double x1 = afterCubic ? 2 * cx - ppx : cx, y1 = afterCubic ? 2 * cy - ppy : cy;
                        figure?.Segments.Add(new Microsoft.UI.Xaml.Media.BezierSegment
                        {
                            Point1 = new Windows.Foundation.Point(x1, y1),
                            Point2 = new Windows.Foundation.Point(x2, y2),
                            Point3 = new Windows.Foundation.Point(x, y),
                        });
                        ppx = x2; ppy = y2;
                        cx = x; cy = y;
                        break;
                    }
                    case 'Z':
                        // After Z, the current point goes back to the subpath start, so a
                        // following relative m is measured from there.
                        if (figure != null) figure.IsClosed = true;
                        cx = sx; cy = sy;
                        // Numbers after Z need a new command letter; without one the path is
                        // invalid.
                        cmd = "";
                        break;
                    default:
                        return null; // Unsupported command
                }
                // Stores the command in upper case, so relative and absolute cubics both count as
                // a previous cubic for S.
                prevC = c;
            }
            // The last figure is added here because only a following M would otherwise add it.
            if (figure != null) group.Figures.Add(figure);
            return group.Figures.Count > 0 ? group : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Each corner handle is 9 px wide, and the -4.5 margins, half that width, center the square on
    /// the placement's corner.
    /// </summary>
    private static IEnumerable<(ResizeHandle tag, HorizontalAlignment ha, VerticalAlignment va, Thickness margin)> HandleLayout()
    {
        return
        [
            (ResizeHandle.TL, HorizontalAlignment.Left, VerticalAlignment.Top, new Thickness(-4.5, -4.5, 0, 0)),
            (ResizeHandle.TR, HorizontalAlignment.Right, VerticalAlignment.Top, new Thickness(0, -4.5, -4.5, 0)),
            (ResizeHandle.BL, HorizontalAlignment.Left, VerticalAlignment.Bottom, new Thickness(-4.5, 0, 0, -4.5)),
            (ResizeHandle.BR, HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0, 0, -4.5, -4.5)),
        ];
    }

    private FrameworkElement MakeHandle(ResizeHandle tag, HorizontalAlignment ha, VerticalAlignment va, Thickness margin, PlacementItem placement)
    {
        var r = new Microsoft.UI.Xaml.Shapes.Rectangle
        {
            Width = 9, Height = 9,
            Fill = new SolidColorBrush(Colors.White),
            Stroke = new SolidColorBrush(HandleAccent),
            StrokeThickness = 1,
            HorizontalAlignment = ha, VerticalAlignment = va,
            Margin = margin,
            Tag = tag,
            IsHitTestVisible = true,
        };
        // The handler captures this placement and corner, so a press starts a resize of that
        // placement.
        r.PointerPressed += (s, ev) => Handle_PointerPressed(s, ev, placement, tag);
        return r;
    }

    /// <summary>
    /// The negative top margin of 26 places the 11 px circle above the placement's top edge,
    /// centered across it.
    /// </summary>
    private FrameworkElement MakeRotateKnob(PlacementItem placement)
    {
        // 旋转钮用整圆。
        var knob = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = 11, Height = 11,
            Fill = new SolidColorBrush(Colors.White),
            Stroke = new SolidColorBrush(HandleAccent),
            StrokeThickness = 1.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -26, 0, 0),
            Tag = ResizeHandle.Rotate,
            IsHitTestVisible = true,
        };
        knob.PointerPressed += (s, ev) => Handle_PointerPressed(s, ev, placement, ResizeHandle.Rotate);
        return knob;
    }

    /// <summary>
    /// A new action clears the redo stack, and clearing _borderUndoKey makes the next border edit
    /// start its own step.
    /// </summary>
    private void PushUndoSnapshot()
    {
        _borderUndoKey = null;
        undoStack.Push(CapturePlacementSnapshot());
        redoStack.Clear();
        UpdateCommandStates();
    }

    private void UpdateCommandStates()
    {
        // MenuCopy stands in for all the menu items; until it exists, nothing is updated.
        if (MenuCopy is null)
        {
            return;
        }

        var hasSelection = State.SelectedPlacement is not null || State.SelectionCount > 0;
        var hasPlacements = State.Placements.Count > 0;
        MenuCopy.IsEnabled = hasSelection;
        MenuDuplicate.IsEnabled = hasSelection;
        MenuDelete.IsEnabled = hasSelection;
        MenuPaste.IsEnabled = copiedPlacements.Count > 0;
        MenuSelectAll.IsEnabled = hasPlacements;
        MenuAutoPack.IsEnabled = State.LibraryStickerCount > 0 && !State.LayoutLocked;
        MenuShufflePack.IsEnabled = State.LibraryStickerCount > 0 && !State.LayoutLocked;
        // The pack label becomes "Pack Next" once any sticker in State.Stickers appears in
        // _autoPackedStickerIds.
        var nextActive = State.Stickers.Any(s => _autoPackedStickerIds.Contains(s.Id));
        State.PackActionLabel = nextActive
            ? T("AppMenu.packNextSheet", "Pack Next")
            : T("AppMenu.autoPackSheet", "Auto-Pack Sheet");
        MenuAutoPack.Text = State.PackActionLabel;
        MenuMoveForward.IsEnabled = hasSelection;
        MenuMoveBackward.IsEnabled = hasSelection;
        MenuExportPng.IsEnabled = hasPlacements;
        MenuExportPdf.IsEnabled = hasPlacements;
        MenuUndo.IsEnabled = undoStack.Count > 0;
        MenuRedo.IsEnabled = redoStack.Count > 0;
    }

    // The last border edit that pushed or joined an undo step, and when.
    private string? _borderUndoKey;
    /// <summary>
    /// _borderUndoAt is the UTC time of the last border edit, used for the one-second merge window.
    /// </summary>
    private DateTime _borderUndoAt;

    /// <summary>
    /// An edit with the same key within one second of the previous edit joins the existing undo
    /// step. The time is updated on every call, so a steady drag stays one step. Edits at 0 s, 0.8
    /// s and 1.5 s make one snapshot, while a gap of 1.2 s pushes a new one.
    /// </summary>
    private void OnStickerBorderEditing(string key)
    {
        var now = DateTime.UtcNow;
        if (key != _borderUndoKey || now - _borderUndoAt > TimeSpan.FromSeconds(1))
        {
            PushUndoSnapshot();
        }

        // Runs after PushUndoSnapshot, which clears the key, so the key is set again for the next
        // call.
        _borderUndoKey = key;
        _borderUndoAt = now;
    }

}
