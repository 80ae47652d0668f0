using System.Globalization;
using System.Text;
using System.Text.Json;
using BriroLia.Models;
using BriroLia.NativeCore;

namespace BriroLia;

/// <summary>
/// The sheet's cut lines as the SVG that PltEncoderCore reads: width and height in millimetres,
/// coordinates in millimetres, one path per resolved cut. A kiss cut is stroked black, a
/// perforation #ff8800 and a die cut #D00000 with data-cut-mode="die"; each placement's cuts share
/// one data-cut-group, so the encoder cuts a sticker's lines together and splices its peel tab.
/// A placement's cuts are its visible cut layers resolved by the placement cut resolver
/// (corner rounding, cut margin, peel tab), as the sheet view draws them.
/// </summary>
internal static class CutSvgBuilder
{
    private const string KissCutColor = "#000000";
    private const string PerfCutColor = "#ff8800";
    private const string DieCutColor = "#D00000";
    // A cut this close to the safety margin still counts as inside it.
    private const double BoundsToleranceMm = 0.01;

    private readonly record struct ResolvedCut(CutPathCore Path, bool PerfCut, bool DieCut, Guid? SourceLayerId);

    /// <summary>
    /// The layer as it cuts: with "single outline" on and a merged outline computed, the merged
    /// outline is its path.
    /// </summary>
    public static CutLayerDto EffectiveCutLayer(CutLayerDto layer)
    {
        if (!layer.MergeSingleOutline || layer.MergedOutlinePath is not { ValueKind: not JsonValueKind.Undefined } merged)
            return layer;
        var effective = CopyOf(layer);
        effective.Path = merged;
        return effective;
    }

    /// <summary>
    /// The placement's visible cut layers as they cut. A unified outline, once traced, stands for
    /// all of them: one layer (the first one's identity) along the union, which already holds the
    /// layers' margins and rounding.
    /// </summary>
    public static List<CutLayerDto> EffectiveCutLayers(PlacementItem placement)
    {
        var layers = placement.CutLayers.Where(layer => layer.Visible).Select(EffectiveCutLayer).ToList();
        if (layers.Count > 0 && placement.UnifiedOutline &&
            placement.UnifiedOutlinePath is { ValueKind: not JsonValueKind.Undefined } unified)
        {
            var union = CopyOf(layers[0]);
            union.Path = unified;
            union.MergeSingleOutline = false;
            union.MergedOutlinePath = null;
            union.CutMarginMM = 0;
            union.CornerRadiusMM = 0;
            return [union];
        }
        return layers;
    }

    /// <summary>
    /// The bounds (minX, minY, maxX, maxY) of the placement's resolved cuts, peel tab included, in
    /// its 0..1 box; null when nothing cuts.
    /// </summary>
    public static (double MinX, double MinY, double MaxX, double MaxY)? CutBoundsNormalized(PlacementItem placement, double? cutMarginMm)
    {
        var points = Resolve(placement, cutMarginMm).SelectMany(cut => cut.Path.FlattenedSubpaths()).SelectMany(p => p).ToList();
        if (points.Count == 0) return null;
        return (points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
    }

    /// <summary>The closed resolved cut contours, flattened, in the placement's 0..1 box.</summary>
    public static IEnumerable<List<Pt>> ResolvedClosedContours(PlacementItem placement, double? cutMarginMm) =>
        Resolve(placement, cutMarginMm)
            .SelectMany(cut => cut.Path.Subpaths.Where(subpath => subpath.Closed && subpath.Nodes.Count >= 2)
                .Select(subpath => new CutPathCore { Subpaths = [subpath] }.FlattenedSubpaths()[0]))
            .ToList();

    /// <summary>
    /// Null when every visible placement's cut lies on the sheet inside the safety margin;
    /// otherwise a message naming the first placement whose cut does not.
    /// </summary>
    public static string? ValidateCutBounds(IEnumerable<PlacementItem> placements, double sheetWidthPt, double sheetHeightPt,
        double? cutMarginMm, double safetyMarginMm)
    {
        double maxX = DisplayMetrics.DipToMm(sheetWidthPt) - safetyMarginMm;
        double maxY = DisplayMetrics.DipToMm(sheetHeightPt) - safetyMarginMm;
        foreach (var placement in placements.Where(p => p.Visible))
        {
            var toSheet = SheetTransform(placement);
            foreach (var cut in Resolve(placement, cutMarginMm))
            {
                foreach (var point in cut.Path.FlattenedSubpaths().SelectMany(p => p).Select(toSheet))
                {
                    if (point.X < safetyMarginMm - BoundsToleranceMm || point.Y < safetyMarginMm - BoundsToleranceMm ||
                        point.X > maxX + BoundsToleranceMm || point.Y > maxY + BoundsToleranceMm)
                    {
                        return L10n.Text("Print.cutOutsideSafeArea",
                            "The cut line of {name} runs outside the sheet's {margin} mm safety margin. Move it further in.",
                            ("name", placement.Name), ("margin", safetyMarginMm.ToString("0.#", CultureInfo.CurrentCulture)));
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The cut SVG of the visible placements on a sheet of the given size (DIPs), with
    /// <paramref name="cutMarginMm"/> for layers that set no margin of their own.
    /// </summary>
    public static string Build(IEnumerable<PlacementItem> placements, double sheetWidthPt, double sheetHeightPt, double? cutMarginMm)
    {
        var widthMm = Fmt(DisplayMetrics.DipToMm(sheetWidthPt));
        var heightMm = Fmt(DisplayMetrics.DipToMm(sheetHeightPt));
        var svg = new StringBuilder();
        svg.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{widthMm}mm\" height=\"{heightMm}mm\" viewBox=\"0 0 {widthMm} {heightMm}\">");
        foreach (var placement in placements.Where(p => p.Visible))
        {
            var toSheet = SheetTransform(placement);
            foreach (var cut in Resolve(placement, cutMarginMm))
            {
                var d = PathData(cut.Path, toSheet);
                if (d.Length == 0) continue;
                var stroke = cut.DieCut ? DieCutColor : cut.PerfCut ? PerfCutColor : KissCutColor;
                svg.Append($"<path d=\"{d}\" fill=\"none\" stroke=\"{stroke}\" stroke-width=\"0.1\" data-cut-group=\"{placement.Id:N}\"");
                if (cut.DieCut) svg.Append(" data-cut-mode=\"die\"");
                svg.Append("/>");
            }
        }
        svg.Append("</svg>");
        return svg.ToString();
    }

    /// <summary>
    /// The placement's cuts from the placement cut resolver (its request and reply contract), in
    /// the placement's 0..1 box. Empty when nothing cuts or the resolver fails.
    /// </summary>
    private static List<ResolvedCut> Resolve(PlacementItem placement, double? cutMarginMm)
    {
        var layers = EffectiveCutLayers(placement).Where(layer => layer.Path is { ValueKind: not JsonValueKind.Undefined }).ToList();
        if (layers.Count == 0) return [];
        var tab = placement.PeelTabEnabled ? placement.PeelTab ?? new PeelTabDto { Enabled = true } : null;
        var request = new
        {
            placementID = placement.Id,
            stickerID = placement.StickerId,
            widthMM = placement.WidthMm,
            heightMM = placement.HeightMm,
            peelTab = tab is null ? null : new { enabled = tab.Enabled, radiusMM = tab.RadiusMM, lateralOffsetMM = tab.LateralOffsetMM },
            peelTabLayerID = tab is null ? null : placement.PeelTabLayerId,
            cutLayers = layers.Select(layer => new
            {
                id = layer.Id,
                name = layer.Name,
                visible = true,
                path = layer.Path,
                kind = layer.Kind,
                perfCut = layer.PerfCut,
                dieCut = layer.DieCut,
                cutMarginMM = layer.CutMarginMM ?? cutMarginMm ?? 0,
                appliesCutMargin = layer.AppliesCutMargin,
                cornerRadiusMM = layer.CornerRadiusMM,
            }).ToList(),
        };
        var reply = Core.TryResolvePlacementCuts(JsonSerializer.Serialize(request));
        if (string.IsNullOrWhiteSpace(reply)) return [];
        try
        {
            using var document = JsonDocument.Parse(reply);
            var cuts = new List<ResolvedCut>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (!item.TryGetProperty("path", out var pathElement) ||
                    CutPathCore.FromJson(pathElement.GetRawText()) is not { IsDrawableFinite: true } path)
                    continue;
                bool Flag(string name) => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
                Guid? source = item.TryGetProperty("sourceLayerID", out var id) && id.ValueKind == JsonValueKind.String &&
                    Guid.TryParse(id.GetString(), out var layerId) ? layerId : null;
                cuts.Add(new ResolvedCut(path, Flag("perfCut"), Flag("dieCut"), source));
            }
            return cuts;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// Maps a point of the placement's 0..1 box to sheet millimetres: scaled to the placement's
    /// size, rotated about its centre, which sits at (X, Y) in DIPs.
    /// </summary>
    private static Func<Pt, Pt> SheetTransform(PlacementItem placement)
    {
        double w = DisplayMetrics.MmToDip(placement.WidthMm);
        double h = DisplayMetrics.MmToDip(placement.HeightMm);
        double radians = placement.RotationDegrees * Math.PI / 180.0;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        return point =>
        {
            double x = (point.X - 0.5) * w, y = (point.Y - 0.5) * h;
            return new Pt(
                DisplayMetrics.DipToMm(placement.X + x * cos - y * sin),
                DisplayMetrics.DipToMm(placement.Y + x * sin + y * cos));
        };
    }

    /// <summary>SVG path data of a cut path mapped to the sheet, keeping its Bézier handles.</summary>
    private static string PathData(CutPathCore path, Func<Pt, Pt> toSheet)
    {
        var d = new StringBuilder();
        foreach (var subpath in path.Subpaths.Where(s => s.Nodes.Count >= 2))
        {
            var nodes = subpath.Nodes;
            var start = toSheet(nodes[0].Point);
            d.Append($"M{Fmt(start.X)} {Fmt(start.Y)}");
            int segments = subpath.Closed ? nodes.Count : nodes.Count - 1;
            for (int index = 0; index < segments; index++)
            {
                var from = nodes[index];
                var to = nodes[(index + 1) % nodes.Count];
                var end = toSheet(to.Point);
                if (from.OutHandle is null && to.InHandle is null)
                {
                    d.Append($"L{Fmt(end.X)} {Fmt(end.Y)}");
                    continue;
                }
                var c1 = toSheet(from.OutHandle ?? from.Point);
                var c2 = toSheet(to.InHandle ?? to.Point);
                d.Append($"C{Fmt(c1.X)} {Fmt(c1.Y)} {Fmt(c2.X)} {Fmt(c2.Y)} {Fmt(end.X)} {Fmt(end.Y)}");
            }
            if (subpath.Closed) d.Append('Z');
        }
        return d.ToString();
    }

    private static string Fmt(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    private static CutLayerDto CopyOf(CutLayerDto layer) => new()
    {
        Id = layer.Id,
        Name = layer.Name,
        Kind = layer.Kind,
        Visible = layer.Visible,
        PathData = layer.PathData,
        SvgPathData = layer.SvgPathData,
        Path = layer.Path,
        PerfCut = layer.PerfCut,
        DieCut = layer.DieCut,
        MergeSingleOutline = layer.MergeSingleOutline,
        MergedOutlinePath = layer.MergedOutlinePath,
        CutMarginMM = layer.CutMarginMM,
        AppliesCutMargin = layer.AppliesCutMargin,
        CornerRadiusMM = layer.CornerRadiusMM,
        Shape = layer.Shape,
        Color = layer.Color,
        Raster = layer.Raster,
        WidthMM = layer.WidthMM,
        HeightMM = layer.HeightMM,
    };
}
