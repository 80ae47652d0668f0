/*
 * Merges a sticker's cut outlines into one traced outline and applies it to the document. The
 * paths are rendered into a shared raster frame (BuildUnionFrame, RenderUnionFramePngAsync),
 * traced with Tracer.TryUnionBytes, and the traced path is mapped back from normalized coordinates
 * with TransformUnionSvg. Three flows use this pipeline. A command replaces all visible layers
 * with one traced layer. The per-layer Single outline stores MergedOutlinePath, and the
 * sticker-wide unified outline stores UnifiedOutlinePath. The two async regenerations bump
 * sequence counters before awaiting, so a result is dropped if a newer run started meanwhile. The
 * same partial class also handles shape replacement, the crop toggle, undo and redo, placement
 * cloning and the launch device picker.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using BriroLia.Device;
using BriroLia.Models;
using BriroLia.NativeCore;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;

namespace BriroLia;

public sealed partial class MainWindow : Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    // Run counters: a trace that finishes after a newer run started is dropped.
    private int _unifiedRegenSeq;
    /// <summary>
    /// Kept separate from the unified counter, so rerunning a per-layer merge does not discard a
    /// pending unified trace, and the reverse.
    /// </summary>
    private int _mergeRegenSeq;
    // The device picker is offered at most once per launch.
    private bool _launchPickerShown;

    /// <summary>
    /// Traces the union of every visible cut layer into one layer and deletes the others. It does
    /// nothing, and leaves no undo entry, if tracing is unavailable, no layer is visible, no layer
    /// has a path or the trace comes back empty.
    /// </summary>
    public async void CmdUnionVisibleCutLayers()
    {
        EnsureStickerForSelectedPlacement();

        if (State.SelectedSticker is not { } sticker || !await EnsureTracingAvailableAsync())
            return;

        var selected = State.SelectedCutLayer;
        var candidates = sticker.CutLayers.Where(layer => layer.Visible).ToList();
        if (candidates.Count == 0)
            return;

        // A selected placement's size wins over the sticker's own size, so the bitmap aspect ratio
        // follows what is on the sheet.
        var width = State.SelectedPlacement?.WidthMm ?? sticker.WidthMm;
        var height = State.SelectedPlacement?.HeightMm ?? sticker.HeightMm;
        var pathData = BasePathData(candidates);
        if (pathData.Count == 0)
            return;

        var renderFrame = BuildUnionFrame(pathData, width, height, 3072);
        // If rendering fails, the tracer is skipped and null is passed on. This call passes 0.0 as
        // the last tracer argument, where the merge paths pass MergeBridgeFraction.
        byte[]? png = await RenderUnionFramePngAsync(pathData, renderFrame);
        var unionJson = png is not null
            ? Tracer.TryUnionBytes(png, 0.55, 0.5, 0.0)
            : null;
        var svg = TraceJsonToSvgPath(unionJson);
        if (string.IsNullOrWhiteSpace(svg))
            return;

        // Turns the tracer's normalized coordinates back into the coordinate space of the frame
        // the paths were rendered into.
        svg = TransformUnionSvg(svg, renderFrame);

        // The snapshot is taken only once a usable trace exists, so a failed attempt leaves the
        // undo stack untouched.
        PushUndoSnapshot();
        // Keeps the selected layer when it was one of the merged layers, otherwise the first
        // visible one. That way the surviving layer keeps its id and position in the list.
        var target = selected is not null && candidates.Contains(selected)
            ? selected
            : candidates[0];
        target.PathData = svg;
        target.SvgPathData = svg;
        target.Path = SvgPathToMacCutPath(svg, false);
        target.Kind = "imageTrace";
        target.AppliesCutMargin = true;
        // The old per-layer merged outline was built from the previous path, so it is dropped
        // along with its flag.
        target.MergeSingleOutline = false;
        target.MergedOutlinePath = null;
        target.PerfCut = false;
        target.DieCut = false;
        // The candidates list is a separate copy, so removing from sticker.CutLayers while
        // iterating it is fine.
        foreach (var layer in candidates.Where(l => !ReferenceEquals(l, target)).ToList())
            sticker.CutLayers.Remove(layer);
        State.SelectedCutLayer = target;
        State.DocumentModified = true;
        SaveAutoLibrary();
        SyncStickerPlacements(sticker);
        State.RefreshSelectedCutLayers();
        target.NotifyDisplayChanged();
        State.NotifyCutLayerSelection();
        RefreshCutPathNodes();
        RenderPlacements();

        // Runs in the background; if the sticker has the unified outline on, it is retraced from
        // the new layer set.
        _ = RegenerateUnifiedOutlineIfNeededAsync(sticker);
    }

    /// <summary>
    /// Enabling needs more than one subpath and a successful merge; if either fails, the method
    /// returns before any undo entry or state change. Disabling always succeeds and clears the
    /// cached merge.
    /// </summary>
    private async void CmdSetSingleOutline(CutLayerDto layer, bool enabled)
    {
        EnsureStickerForSelectedPlacement();
        if (StickerOwningLayer(layer) is not { } sticker)
            return;

        if (enabled)
        {
            if (CutLayerSubpathCount(layer) <= 1)
                return;
            var merged = await ComputeMergedOutlineAsync(sticker, layer);
            if (merged is null)
                return;
            // The snapshot comes after the await, so a merge that fails or returns null records no
            // undo step.
            PushUndoSnapshot();
            layer.MergeSingleOutline = true;
            layer.MergedOutlinePath = merged;
        }
        else
        {
            PushUndoSnapshot();
            layer.MergeSingleOutline = false;
            layer.MergedOutlinePath = null;
        }

        SyncStickerPlacements(sticker);
        ClearCutPathCaches();
        State.DocumentModified = true;
        SaveAutoLibrary();
        State.NotifySingleOutlineChanged();
        RenderPlacements();
    }

    public async void CmdSetUnifiedOutline(bool enabled)
    {
        EnsureStickerForSelectedPlacement();
        // The sticker is chosen from the selection, then the active sticker, then the sticker
        // behind the selected placement.
        var sticker = State.SelectedSticker
                      ?? State.ActiveSticker
                      ?? (State.SelectedPlacement is { } sp
                          ? State.Stickers.FirstOrDefault(s => s.Id == sp.StickerId)
                          : null);
        // A request matching the current state returns early, so no redundant undo entry is
        // pushed.
        if (sticker == null || sticker.UnifiedOutline == enabled)
            return;

        PushUndoSnapshot();
        sticker.UnifiedOutline = enabled;
        // Turning the outline on keeps any old UnifiedOutlinePath until the regeneration below
        // replaces it.
        if (!enabled)
            sticker.UnifiedOutlinePath = null;

        SyncStickerPlacements(sticker);
        ClearCutPathCaches();
        State.DocumentModified = true;
        SaveAutoLibrary();
        State.NotifySingleOutlineChanged();
        RenderPlacements();

        // The toggle is already saved at this point; the traced path arrives later through a
        // second save inside the regeneration.
        if (enabled)
            await RegenerateUnifiedOutlineIfNeededAsync(sticker);
    }

    /// <summary>
    /// Rebuilds the sticker-wide outline from every visible layer's effective path. It returns
    /// silently when the feature is off, tracing is unavailable, nothing traces, or a newer run or
    /// a toggle-off happened during the await.
    /// </summary>
    private async Task RegenerateUnifiedOutlineIfNeededAsync(StickerItem? sticker)
    {
        if (sticker == null || !sticker.UnifiedOutline)
            return;
        if (!await EnsureTracingAvailableAsync())
            return;

        var width = State.SelectedPlacement?.WidthMm ?? sticker.WidthMm;
        var height = State.SelectedPlacement?.HeightMm ?? sticker.HeightMm;

        // Union the same effective outlines shown by per-layer "Single outline".
        var svgParts = new List<string>();
        foreach (var layer in sticker.CutLayers.Where(l => l.Visible))
        {
            var json = ResolveSingleLayerPathJson(sticker, layer, width, height);
            // When the native resolve fails, the layer's raw path is used instead, so the layer
            // still contributes its shape.
            var part = json is { } j ? MacCutPathToSvg(j) : MacCutPathToSvg(layer.Path);
            if (!string.IsNullOrWhiteSpace(part))
                svgParts.Add(part);
        }
        if (svgParts.Count == 0)
            return;

        // The sequence number is taken before the await, so a later call bumps it and makes this
        // run's result stale.
        var seq = ++_unifiedRegenSeq;
        var renderFrame = BuildUnionFrame(svgParts, width, height, 3072);
        byte[]? png = await RenderUnionFramePngAsync(svgParts, renderFrame);
        var unionJson = png is not null
            ? Tracer.TryUnionBytes(png, 0.55, 0.5, MergeBridgeFraction)
            : null;
        var svg = TraceJsonToSvgPath(unionJson);
        if (string.IsNullOrWhiteSpace(svg))
            return;
        svg = TransformUnionSvg(svg, renderFrame);
        // Stale if the user toggled off or re-ran since this trace started.
        if (seq != _unifiedRegenSeq || !sticker.UnifiedOutline)
            return;

        // Only the newest run writes the path, so overlapping runs end with the last request's
        // result.
        sticker.UnifiedOutlinePath = SvgPathToMacCutPath(svg, false);
        SyncStickerPlacements(sticker);
        ClearCutPathCaches();
        State.DocumentModified = true;
        SaveAutoLibrary();
        State.NotifySingleOutlineChanged();
        RenderPlacements();
    }

    /// <summary>Effective path for one layer in per-layer Single outline.</summary>
    private JsonElement? ResolveSingleLayerPathJson(
        StickerItem sticker,
        CutLayerDto layer,
        double widthMm,
        double heightMm)
    {
        // Builds a one-layer placement payload, asks the native core to resolve its cuts, and
        // returns the first "path" in the resulting array. Null means no plan, no path, or an
        // exception.
        try
        {
            var effective = CutSvgBuilder.EffectiveCutLayer(layer);
            // The layer is always sent as visible; a layer without its own margin uses the
            // document-wide State.CutMarginMm.
            var placement = new
            {
                stickerID = Guid.Empty,
                placementID = sticker.Id,
                widthMM = widthMm,
                heightMM = heightMm,
                cutLayers = new[]
                {
                    new
                    {
                        // Any kind outside the listed set is sent as "imageTrace".
                        id = effective.Id,
                        name = effective.Name,
                        path = effective.Path,
                        visible = true,
                        perfCut = effective.PerfCut,
                        cutMarginMM = effective.CutMarginMM ?? State.CutMarginMm,
                        appliesCutMargin = effective.AppliesCutMargin,
                        cornerRadiusMM = effective.CornerRadiusMM,
                        kind = effective.Kind is "imageTrace" or "svg" or "rectangle" or "ellipse" or "shape" or "path"
                            ? effective.Kind
                            : "imageTrace",
                    },
                },
                peelTab = (PeelTabDto?)null,
            };

            var plan = NativeCore.Core.TryResolvePlacementCuts(
                JsonSerializer.Serialize(placement, CoreCutJsonOptions));
            if (string.IsNullOrWhiteSpace(plan))
                return null;

            using var doc = JsonDocument.Parse(plan);
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                if (element.TryGetProperty("path", out var resolved))
                    return resolved.Clone();
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed; the caller then falls back to the layer's raw
            // path.
            Diag($"[unified-resolve] {ex}");
        }
        return null;
    }

    /// <summary>
    /// Searches the selected sticker, then the active one, then the selected placement's sticker,
    /// and finally every sticker. The first one whose CutLayers contains the layer is returned, or
    /// null.
    /// </summary>
    private StickerItem? StickerOwningLayer(CutLayerDto layer)
    {
        if (State.SelectedSticker?.CutLayers.Contains(layer) ?? false)
            return State.SelectedSticker;
        if (State.ActiveSticker?.CutLayers.Contains(layer) ?? false)
            return State.ActiveSticker;
        if (State.SelectedPlacement is { } placement)
        {
            var sticker = State.Stickers.FirstOrDefault(s => s.Id == placement.StickerId);
            if (sticker?.CutLayers.Contains(layer) == true)
                return sticker;
        }
        return State.Stickers.FirstOrDefault(s => s.CutLayers.Contains(layer));
    }

    /// <summary>
    /// Drops every layer's cached merged path but leaves each MergeSingleOutline flag as it is. It
    /// runs synchronously and returns an already-completed task.
    /// </summary>
    private Task InvalidateMergedOutlineAsync(StickerItem? sticker)
    {
        if (sticker == null)
            return Task.CompletedTask;

        foreach (var layer in sticker.CutLayers)
            layer.MergedOutlinePath = null;
        SyncStickerPlacements(sticker);
        ClearCutPathCaches();
        SaveAutoLibrary();
        State.NotifySingleOutlineChanged();
        RenderPlacements();
        return Task.CompletedTask;
    }

    private async Task RegenerateMergedOutlineIfNeededAsync(StickerItem? sticker, CutLayerDto? layer)
    {
        // The unified outline is retraced first on every call, even when the layer checks below
        // return early.
        _ = RegenerateUnifiedOutlineIfNeededAsync(sticker);

        if (sticker == null || layer == null || !layer.MergeSingleOutline)
            return;
        // Only traced image and SVG layers are re-merged; shapes keep their geometry.
        if (layer.Kind != "imageTrace" && layer.Kind != "svg")
            return;
        if (CutLayerSubpathCount(layer) <= 1)
            return;

        // A result is discarded when a newer merge started, or Single outline was switched off,
        // while this one awaited.
        var seq = ++_mergeRegenSeq;
        var merged = await ComputeMergedOutlineAsync(sticker, layer);
        if (merged is null)
            return;
        if (seq != _mergeRegenSeq || !layer.MergeSingleOutline)
            return;
        layer.MergedOutlinePath = merged;
        SyncStickerPlacements(sticker);
        ClearCutPathCaches();
        SaveAutoLibrary();
        State.NotifySingleOutlineChanged();
        RenderPlacements();
    }

    /// <summary>
    /// Applies the user preference to a new sticker by merging its first visible image or SVG
    /// layer. This path pushes no undo snapshot.
    /// </summary>
    private async void ApplyDefaultSingleOutlineAsync(StickerItem sticker)
    {
        if (!AppPreferences.DefaultSingleOutline)
            return;

        // Prefer the main trace layer (first visible image/SVG layer).
        var layer = sticker.CutLayers.FirstOrDefault(l =>
            l.Visible && (l.Kind == "imageTrace" || l.Kind == "svg"));
        // A layer already merged, or with one subpath or none, has nothing to gain from a merge.
        if (layer == null || layer.MergeSingleOutline || CutLayerSubpathCount(layer) <= 1)
            return;

        var merged = await ComputeMergedOutlineAsync(sticker, layer);
        if (merged is null)
            return;

        layer.MergeSingleOutline = true;
        layer.MergedOutlinePath = merged;
        SyncStickerPlacements(sticker);
        ClearCutPathCaches();
        SaveAutoLibrary();
        State.NotifySingleOutlineChanged();
        State.RefreshSelectedCutLayers();
        RenderPlacements();
    }

    /// <summary>
    /// Renders one layer alone and traces its union, fusing its subpaths into one outline. The
    /// result is returned as a cut-path JSON element, or null at any failed step.
    /// </summary>
    private async Task<JsonElement?> ComputeMergedOutlineAsync(StickerItem sticker, CutLayerDto layer)
    {
        if (!await EnsureTracingAvailableAsync())
            return null;

        var width = State.SelectedPlacement?.WidthMm ?? sticker.WidthMm;
        var height = State.SelectedPlacement?.HeightMm ?? sticker.HeightMm;
        var pathData = BasePathData(new[] { layer });
        if (pathData.Count == 0)
            return null;

        var renderFrame = BuildUnionFrame(pathData, width, height, 3072);
        byte[]? png = await RenderUnionFramePngAsync(pathData, renderFrame);
        var unionJson = png is not null
            ? Tracer.TryUnionBytes(png, 0.55, 0.5, MergeBridgeFraction)
            : null;
        var svg = TraceJsonToSvgPath(unionJson);
        if (string.IsNullOrWhiteSpace(svg))
            return null;
        svg = TransformUnionSvg(svg, renderFrame);
        return SvgPathToMacCutPath(svg, false);
    }

    /// <summary>
    /// Each layer is normalized in place before its Path is read, so calling this mutates the
    /// layers. Layers with no path, or whose SVG conversion is blank, are skipped.
    /// </summary>
    private static List<string> BasePathData(IEnumerable<CutLayerDto> layers)
    {
        var parts = new List<string>();
        foreach (var layer in layers)
        {
            NormalizeCutLayer(layer);
            if (layer.Path is null)
                continue;

            var svg = MacCutPathToSvg(layer.Path);
            if (!string.IsNullOrWhiteSpace(svg))
                parts.Add(svg);
        }
        return parts;
    }

    private static int CutLayerSubpathCount(CutLayerDto layer)
    {
        // Returns 0 when Path is missing, is not a JSON object, or has no "subpaths" array.
        if (layer.Path is not { ValueKind: JsonValueKind.Object } path ||
            !path.TryGetProperty("subpaths", out var subpaths) ||
            subpaths.ValueKind != JsonValueKind.Array)
            return 0;

        return subpaths.GetArrayLength();
    }

    /// <summary>Shared bounds + bitmap size for union tracing. The bounds get a
    /// relative margin on every side and the bitmap size is capped.</summary>
    private static UnionFrame BuildUnionFrame(
        IReadOnlyList<string> pathData,
        double width,
        double height,
        double maxDimension = 1536)
    {
        // Example with width 100, height 50, maxDimension 3072: scale is 30.72 and the base bitmap
        // is 3072 by 1536.
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        var scale = maxDimension / Math.Max(width, height);
        var bitmapWidth = Math.Max(2, (int)Math.Round(width * scale));
        var bitmapHeight = Math.Max(2, (int)Math.Round(height * scale));

        // The frame always covers at least the unit square; path bounds can only widen it.
        var minX = 0.0;
        var minY = 0.0;
        var maxX = 1.0;
        var maxY = 1.0;
        var bounds = ComputeSvgBounds(pathData);
        if (bounds is { } b)
        {
            minX = Math.Min(minX, b.MinX);
            minY = Math.Min(minY, b.MinY);
            maxX = Math.Max(maxX, b.MaxX);
            maxY = Math.Max(maxY, b.MaxY);
        }

        // Relative (mm-independent) margin on every side.
        var padX = (maxX - minX) * 0.02;
        var padY = (maxY - minY) * 0.02;
        minX -= padX;
        minY -= padY;
        maxX += padX;
        maxY += padY;

        var rangeX = maxX - minX;
        var rangeY = maxY - minY;

        // Continuing the example: the ceiling is max(4096, 6144) = 6144, and safeWidth is
        // round(1.04 × 3072) = 3195. The ceiling only applies when paths reach well beyond the
        // unit square.
        var ceiling = Math.Max(4096, (int)(maxDimension * 2));
        var safeWidth = Math.Min(ceiling, Math.Max(2, (int)Math.Round(rangeX * bitmapWidth)));
        var safeHeight = Math.Min(ceiling, Math.Max(2, (int)Math.Round(rangeY * bitmapHeight)));
        return new UnionFrame(minX, minY, rangeX, rangeY, safeWidth, safeHeight);
    }

    /// <summary>
    /// Scans space-separated tokens and reads numbers as x,y pairs. A single-letter command resets
    /// the pairing, and other unparseable tokens are skipped without resetting it. For "M 0.1 0.2 L
    /// 0.5 0.9" the bounds are (0.1, 0.2) to (0.5, 0.9). A dangling x is ignored, and null is
    /// returned when no complete pair was seen.
    /// </summary>
    private static (double MinX, double MinY, double MaxX, double MaxY)? ComputeSvgBounds(IEnumerable<string> svgs)
    {
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        var seen = false;

        foreach (var svg in svgs)
        {
            var expectingX = false;
            var pendingX = 0.0;
            foreach (var token in svg.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.Length == 1 && char.IsLetter(token[0]))
                {
                    expectingX = false;
                    continue;
                }

                if (!double.TryParse(
                        token,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out var number))
                    continue;

                if (!expectingX)
                {
                    pendingX = number;
                    expectingX = true;
                    continue;
                }

                minX = Math.Min(minX, pendingX);
                maxX = Math.Max(maxX, pendingX);
                minY = Math.Min(minY, number);
                maxY = Math.Max(maxY, number);
                seen = true;
                expectingX = false;
            }
        }

        return seen ? (minX, minY, maxX, maxY) : null;
    }

    private static string TransformUnionSvg(string svg, UnionFrame frame)
    {
        var tokens = new List<string>();
        var expectingY = false;

        foreach (var token in svg.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (token.Length == 1 && char.IsLetter(token[0]))
            {
                tokens.Add(token);
                expectingY = false;
                continue;
            }

            if (!double.TryParse(
                    token,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var number))
            {
                tokens.Add(token);
                continue;
            }

            // Trace coordinates are normalized [0,1]; map them back through
            // the shared frame.
            number = expectingY
                ? frame.OriginY + number * frame.RangeY
                : frame.OriginX + number * frame.RangeX;

            tokens.Add(Fmt(number));
            expectingY = !expectingY;
        }

        return string.Join(" ", tokens);
    }

    /// <summary>
    /// Splits at every uppercase 'M' and trims each piece; lowercase 'm' is not a split point, and
    /// text before the first 'M' is dropped. For example, "M 0 0 L 1 1 M 2 2" gives "M 0 0 L 1 1"
    /// and "M 2 2".
    /// </summary>
    private static List<string> SplitSvgSubpaths(string svg)
    {
        var result = new List<string>();
        var start = -1;
        for (var i = 0; i < svg.Length; i++)
        {
            if (svg[i] != 'M')
                continue;
            if (start >= 0)
                result.Add(svg[start..i].Trim());
            start = i;
        }

        if (start >= 0)
            result.Add(svg[start..].Trim());
        return result;
    }

    /// <summary>
    /// Replaces a layer's geometry with a preset shape. When the old path had bounds, the new shape
    /// is refitted into them, so it keeps the layer's place and size.
    /// </summary>
    private void CmdSetCutLayerShape(CutLayerDto layer, CutShapeDto shape)
    {
        StickerItem? sticker = State.SelectedSticker ?? State.ActiveSticker;
        if (sticker == null)
            return;

        if (!sticker.CutLayers.Contains(layer))
            return;

        string pathData = CreateShapePath(shape);

        PushUndoSnapshot();

        EditableCutPath? existing = ParseCutPath(layer.Path);
        NormalizedBounds? existingBounds = existing is null ? null : NormalizedPathBounds(existing);

        layer.Kind = "shape";
        layer.Shape = shape;
        layer.Name = shape.Label;
        layer.PathData = pathData;
        layer.SvgPathData = pathData;
        // Each converter is tried in turn until one returns a non-null path.
        layer.Path = SvgPathToMacCutPath(pathData, true)
            ?? GeometryToMacCutPath(pathData)
            ?? BoundsToMacCutPath(pathData);

        // Refitting is skipped when the old path could not be parsed or had no bounds; the shape
        // then keeps its default placement.
        if (existingBounds is { } bounds)
        {
            EditableCutPath? normalized = ParseCutPath(layer.Path);
            if (normalized is not null)
            {
                NormalizedBounds? normalizedBounds = NormalizedPathBounds(normalized);
                if (normalizedBounds is not null)
                {
                    TransformCutPath(normalized, normalizedBounds.Value, bounds);
                    layer.Path = CutPathToJson(normalized);
                    string refitted = EditableCutPathToSvg(normalized);
                    layer.PathData = refitted;
                    layer.SvgPathData = refitted;
                }
            }
        }

        // Shape layers cut exactly on the shape, so the margin is zeroed and any merged outline is
        // dropped.
        layer.CutMarginMM = 0;
        layer.AppliesCutMargin = false;
        layer.MergeSingleOutline = false;
        layer.MergedOutlinePath = null;
        NormalizeCutLayer(layer);
        // The changed layer may be the first visible one, so the sticker's summary path is
        // recomputed.
        sticker.SvgPathData = FirstVisibleCutPath(sticker);
        SaveAutoLibrary();
        layer.NotifyDisplayChanged();
        State.NotifyCutLayerSelection();
        RefreshCutPathNodes();

        SyncStickerPlacements(sticker);
        RenderPlacements();
    }

    public void CmdSetCropRasterToCutLine(bool enabled)
    {
        StickerItem? sticker = State.SelectedSticker ?? State.ActiveSticker;
        // A request matching the current state returns early without an undo entry.
        if (sticker == null || sticker.CropRasterToCutLine == enabled)
            return;

        PushUndoSnapshot();
        sticker.CropRasterToCutLine = enabled;
        SyncStickerPlacements(sticker);
        SaveAutoLibrary();
        State.NotifyCutLayerSelection();
        State.NotifyActiveStickerChanged();
        RenderPlacements();
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (undoStack.Count == 0)
            return;

        // The current state is pushed onto the redo stack before the undo entry is restored, so
        // Redo can return to it.
        redoStack.Push(CapturePlacementSnapshot());
        RestorePlacementSnapshot(undoStack.Pop());
        UpdateCommandStates();
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        if (redoStack.Count == 0)
            return;

        // This mirrors Undo: the current state goes onto the undo stack first.
        undoStack.Push(CapturePlacementSnapshot());
        RestorePlacementSnapshot(redoStack.Pop());
        UpdateCommandStates();
    }

    private PlacementItem ClonePlacement(PlacementItem source, double offset)
    {
        // The offset position is clamped to at least 20 units inside the sheet edges; Math.Max
        // keeps the upper bound valid on a sheet narrower than 40.
        var copy = new PlacementItem
        {
            StickerId = source.StickerId,
            Name = source.Name,
            FilePath = source.FilePath,
            X = Math.Clamp(source.X + offset, 20, Math.Max(20, SheetView.Width - 20)),
            Y = Math.Clamp(source.Y + offset, 20, Math.Max(20, SheetView.Height - 20)),
            WidthMm = source.WidthMm,
            HeightMm = source.HeightMm,
            RotationDegrees = source.RotationDegrees,
            Quantity = source.Quantity,
            Visible = source.Visible,
            PerfCut = source.PerfCut,
            PeelTabEnabled = source.PeelTabEnabled,
            PeelTabLayerId = source.PeelTabLayerId,
            // Deep-copy so the duplicate gets its own peel tab.
            PeelTab = ClonePeelTab(source.PeelTab),
            SvgPathData = source.SvgPathData,
            CropRasterToCutLine = source.CropRasterToCutLine,
            UnifiedOutline = source.UnifiedOutline,
            UnifiedOutlinePath = source.UnifiedOutlinePath,
            RasterScale = source.RasterScale,
            RasterScaleY = source.RasterScaleY,
            RasterStretch = source.RasterStretch,
            RasterOffsetX = source.RasterOffsetX,
            RasterOffsetY = source.RasterOffsetY,
            RasterRotationDegrees = source.RasterRotationDegrees,
        };

        // The list holds the same CutLayerDto objects as the source, so editing a layer through
        // the copy changes the source too. The peel tab, by contrast, is deep-copied.
        copy.CutLayers.AddRange(source.CutLayers);
        return copy;
    }

    /// <summary>
    /// Copies Enabled, RadiusMM and LateralOffsetMM into a new object; null stays null.
    /// </summary>
    private static PeelTabDto? ClonePeelTab(PeelTabDto? src) => src is null
        ? null
        : new PeelTabDto { Enabled = src.Enabled, RadiusMM = src.RadiusMM, LateralOffsetMM = src.LateralOffsetMM };

    private async Task ShowDevicePickerOnLaunchAsync()
    {
        if (_launchPickerShown)
            return;
        // The flag is set before the target check, so a launch that skips the picker also never
        // shows it later.
        _launchPickerShown = true;

        // Skip the picker when print targets are already available.
        if (deviceManager.GetAvailablePrintTargets().Count > 0)
            return;

        await ShowDevicePickerAsync();
    }

    /// <summary>
    /// Tapping the status indicator opens the picker at any time, regardless of the launch flag.
    /// </summary>
    private async void DeviceStatus_Tapped(object sender, TappedRoutedEventArgs e) =>
        await ShowDevicePickerAsync();

    private void License_Click(object sender, RoutedEventArgs e) =>
        CmdShowLicense();

}
