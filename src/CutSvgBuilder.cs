using System.Globalization;
using System.Text;
using System.Text.Json;
using BriroLia.Models;
using BriroLia.NativeCore;

namespace BriroLia;

/// <summary>
/// The sheet's cut lines as the printer-cutter gets them. Each placement's cut layers are resolved
/// by the core (corner rounding, cut margin, peel tab) and placed on the sheet at the placement's
/// position and rotation. Placement positions are sheet DIPs (the placement's centre, 96 per
/// inch); the SVG is in millimetres, in the form PltEncoderCore reads: perforation strokes
/// #ff8800, die cuts #D00000 with data-cut-mode="die", kiss cuts any other stroke, one
/// data-cut-group per placement.
/// </summary>
internal static class CutSvgBuilder
{
    private const string KissStroke = "#000000";
    private const string PerfStroke = "#ff8800";
    private const string DieStroke = "#D00000";

    /// <summary>
    /// The layer as it is cut: with its single outline switched on and traced, the merged outline
    /// stands in for the layer's own path.
    /// </summary>
    internal static CutLayerDto EffectiveCutLayer(CutLayerDto layer)
    {
        if (!layer.MergeSingleOutline || layer.MergedOutlinePath is not { } merged)
            return layer;
        return CopyWithPath(layer, merged);
    }

    /// <summary>
    /// The placement's layers as they are cut, hidden ones included (the resolver skips them).
    /// With the unified outline on and traced, one outline replaces every layer; it keeps the
    /// first visible layer's id and cut settings.
    /// </summary>
    internal static List<CutLayerDto> EffectiveCutLayers(PlacementItem placement)
    {
        if (placement.UnifiedOutline && placement.UnifiedOutlinePath is { } unified
            && placement.CutLayers.FirstOrDefault(l => l.Visible) is { } first)
            return [CopyWithPath(first, unified)];
        return placement.CutLayers.Select(EffectiveCutLayer).ToList();
    }

    /// <summary>
    /// The closed contours of the placement's resolved cuts, flattened, in the placement's
    /// normalized box (0..1 on each axis; margins and peel tabs can reach past it).
    /// </summary>
    internal static List<List<Pt>> ResolvedClosedContours(PlacementItem placement, double? cutMarginMm) =>
        Resolve(placement, cutMarginMm)
            .SelectMany(cut => cut.Path.Subpaths
                .Where(subpath => subpath.Closed && subpath.Nodes.Count >= 2)
                .Select(subpath => new CutPathCore { Subpaths = [subpath] }.FlattenedSubpaths()[0]))
            .ToList();

    /// <summary>The normalized bounds of all of the placement's resolved cuts, or null when it has none.</summary>
    internal static (double MinX, double MinY, double MaxX, double MaxY)? CutBoundsNormalized(PlacementItem placement, double? cutMarginMm)
    {
        var points = Resolve(placement, cutMarginMm)
            .SelectMany(cut => cut.Path.FlattenedSubpaths().SelectMany(p => p))
            .Where(p => p.IsFinite)
            .ToList();
        if (points.Count == 0) return null;
        return (points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
    }

    /// <summary>The cut SVG of the visible placements on a sheet of the given DIP size.</summary>
    internal static string Build(IEnumerable<PlacementItem> placements, double sheetWidthDip, double sheetHeightDip, double? cutMarginMm)
    {
        var widthMm = DisplayMetrics.DipToMm(sheetWidthDip);
        var heightMm = DisplayMetrics.DipToMm(sheetHeightDip);
        var svg = new StringBuilder();
        svg.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(Fmt(widthMm)).Append("mm\" height=\"")
            .Append(Fmt(heightMm)).Append("mm\" viewBox=\"0 0 ").Append(Fmt(widthMm)).Append(' ').Append(Fmt(heightMm)).Append("\">");
        foreach (var placement in placements.Where(p => p.Visible))
        {
            var toSheet = SheetTransform(placement);
            foreach (var cut in Resolve(placement, cutMarginMm))
            {
                var d = PathData(cut.Path, toSheet);
                if (d.Length == 0) continue;
                var stroke = cut.DieCut ? DieStroke : cut.PerfCut ? PerfStroke : KissStroke;
                svg.Append("<path d=\"").Append(d).Append("\" fill=\"none\" stroke=\"").Append(stroke).Append('"');
                if (cut.DieCut) svg.Append(" data-cut-mode=\"die\"");
                svg.Append(" data-cut-group=\"").Append(placement.Id.ToString("N")).Append("\"/>");
            }
        }
        svg.Append("</svg>");
        return svg.ToString();
    }

    /// <summary>
    /// Null when every visible placement's cuts lie on the sheet inside the safety margin;
    /// otherwise a message naming the placements whose cuts run past it.
    /// </summary>
    internal static string? ValidateCutBounds(IEnumerable<PlacementItem> placements, double sheetWidthDip, double sheetHeightDip, double? cutMarginMm, double safetyMarginMm)
    {
        const double Tolerance = 1e-6;
        var widthMm = DisplayMetrics.DipToMm(sheetWidthDip);
        var heightMm = DisplayMetrics.DipToMm(sheetHeightDip);
        var outside = new List<string>();
        foreach (var placement in placements.Where(p => p.Visible))
        {
            var toSheet = SheetTransform(placement);
            bool crosses = Resolve(placement, cutMarginMm)
                .SelectMany(cut => cut.Path.FlattenedSubpaths().SelectMany(p => p))
                .Select(toSheet)
                .Any(p => p.X < safetyMarginMm - Tolerance || p.Y < safetyMarginMm - Tolerance
                          || p.X > widthMm - safetyMarginMm + Tolerance || p.Y > heightMm - safetyMarginMm + Tolerance);
            if (crosses) outside.Add(placement.Name);
        }
        if (outside.Count == 0) return null;
        return L10n.Text("Print.cutOutsideSafetyMargin",
            "The cut lines of {names} run past the {margin} mm safety margin. Move them inside the sheet and try again.",
            ("names", string.Join(", ", outside.Distinct())),
            ("margin", safetyMarginMm.ToString("0.##", CultureInfo.InvariantCulture)));
    }

    private sealed record ResolvedCut(bool PerfCut, bool DieCut, CutPathCore Path);

    /// <summary>The placement's cuts as PlacementCutResolverCore resolves them; empty when it has no layers or the core fails.</summary>
    private static List<ResolvedCut> Resolve(PlacementItem placement, double? cutMarginMm)
    {
        var layers = EffectiveCutLayers(placement);
        if (layers.Count == 0) return [];
        var input = new
        {
            placementID = placement.Id,
            stickerID = placement.StickerId,
            widthMM = placement.WidthMm,
            heightMM = placement.HeightMm,
            peelTab = placement.PeelTabEnabled ? placement.PeelTab ?? new PeelTabDto { Enabled = true } : null,
            peelTabLayerID = placement.PeelTabEnabled ? placement.PeelTabLayerId : null,
            cutLayers = layers.Select(layer => new
            {
                id = layer.Id,
                name = layer.Name,
                visible = layer.Visible,
                path = layer.Path,
                kind = layer.Kind,
                perfCut = layer.PerfCut,
                dieCut = layer.DieCut,
                cutMarginMM = layer.CutMarginMM ?? cutMarginMm ?? 0,
                appliesCutMargin = layer.AppliesCutMargin,
                cornerRadiusMM = layer.CornerRadiusMM,
            }),
        };
        var json = Core.TryResolvePlacementCuts(JsonSerializer.Serialize(input));
        if (string.IsNullOrWhiteSpace(json)) return [];
        var cuts = new List<ResolvedCut>();
        using var document = JsonDocument.Parse(json);
        foreach (var item in document.RootElement.EnumerateArray())
        {
            if (!item.TryGetProperty("path", out var pathElement)) continue;
            if (CutPathCore.FromJson(pathElement.GetRawText()) is not { } path) continue;
            cuts.Add(new ResolvedCut(
                item.TryGetProperty("perfCut", out var perf) && perf.ValueKind == JsonValueKind.True,
                item.TryGetProperty("dieCut", out var die) && die.ValueKind == JsonValueKind.True,
                path));
        }
        return cuts;
    }

    /// <summary>
    /// Maps a normalized point of the placement's box to sheet millimetres: scaled to the
    /// placement's size, centred on its position and turned by its rotation.
    /// </summary>
    private static Func<Pt, Pt> SheetTransform(PlacementItem placement)
    {
        var centerX = DisplayMetrics.DipToMm(placement.X);
        var centerY = DisplayMetrics.DipToMm(placement.Y);
        var angle = placement.RotationDegrees * Math.PI / 180.0;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        return p =>
        {
            var dx = (p.X - 0.5) * placement.WidthMm;
            var dy = (p.Y - 0.5) * placement.HeightMm;
            return new Pt(centerX + dx * cos - dy * sin, centerY + dx * sin + dy * cos);
        };
    }

    /// <summary>SVG path data of a cut path; curved segments stay cubic Béziers.</summary>
    private static string PathData(CutPathCore path, Func<Pt, Pt> map)
    {
        var d = new StringBuilder();
        foreach (var subpath in path.Subpaths.Where(s => s.Nodes.Count >= 2))
        {
            var nodes = subpath.Nodes;
            var start = map(nodes[0].Point);
            d.Append('M').Append(Fmt(start.X)).Append(' ').Append(Fmt(start.Y));
            int segments = subpath.Closed ? nodes.Count : nodes.Count - 1;
            for (int i = 0; i < segments; i++)
            {
                var from = nodes[i];
                var to = nodes[(i + 1) % nodes.Count];
                var end = map(to.Point);
                if (from.OutHandle is null && to.InHandle is null)
                {
                    d.Append(" L").Append(Fmt(end.X)).Append(' ').Append(Fmt(end.Y));
                    continue;
                }
                var c1 = map(from.OutHandle ?? from.Point);
                var c2 = map(to.InHandle ?? to.Point);
                d.Append(" C").Append(Fmt(c1.X)).Append(' ').Append(Fmt(c1.Y)).Append(' ')
                    .Append(Fmt(c2.X)).Append(' ').Append(Fmt(c2.Y)).Append(' ')
                    .Append(Fmt(end.X)).Append(' ').Append(Fmt(end.Y));
            }
            if (subpath.Closed) d.Append(" Z");
            d.Append(' ');
        }
        return d.ToString().TrimEnd();
    }

    private static CutLayerDto CopyWithPath(CutLayerDto layer, JsonElement path) => new()
    {
        Id = layer.Id,
        Name = layer.Name,
        Kind = layer.Kind,
        Visible = layer.Visible,
        Path = path,
        PerfCut = layer.PerfCut,
        DieCut = layer.DieCut,
        CutMarginMM = layer.CutMarginMM,
        AppliesCutMargin = layer.AppliesCutMargin,
        CornerRadiusMM = layer.CornerRadiusMM,
        Shape = layer.Shape,
    };

    private static string Fmt(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);
}
