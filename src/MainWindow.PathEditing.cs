/*
 * Edits the cut lines of library stickers and their placements. It finds the cut layer being
 * edited, flattens its JSON path into a list of node items for selection, and applies node edits
 * to a freshly parsed copy of the path. Each edit is written back as JSON and SVG, copied to every
 * placement of the owning sticker, and the canvas is redrawn. The same partial class also holds
 * geometry helpers (scaling, smoothing, Bézier splitting), cut layer creation and replacement,
 * sticker reordering, deduplicated insertion and an initial size dialog. The shared State object
 * carries selection between these methods. The _pathEditLibraryDirty flag holds back the library
 * save during node edits until SavePendingPathEdits runs.
 */
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Xml.Linq;
using BriroLia.Models;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Composition;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    // MARK: - App State

    private bool _pathEditLibraryDirty;
    // MARK: - Mutations

    private StickerItem AddStickerDeduped(StickerItem sticker, string groupName, StickerGroupRole groupRole = StickerGroupRole.User)
    {
        // When IsDuplicateSticker matches an existing sticker, that instance is returned and
        // nothing is added, so callers must use the return value rather than their argument.
        var existing = State.Stickers.FirstOrDefault(s => IsDuplicateSticker(sticker, s));
        if (existing != null)
            return existing;

        // Avoid name collisions (e.g., both from a file named "sticker.png")
        var names = State.Stickers.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Rename when the name is already taken (case-insensitive), or when another sticker with a
        // different FilePath has the same source file name but a different SourceHash. The source
        // file name falls back to the file name of FilePath when SourceFileName is null.
        if (names.Contains(sticker.Name) || State.Stickers.Any(s =>
            s.FilePath != sticker.FilePath &&
            string.Equals(s.SourceFileName ?? Path.GetFileName(s.FilePath), sticker.SourceFileName ?? Path.GetFileName(sticker.FilePath), StringComparison.OrdinalIgnoreCase) &&
            s.SourceHash != sticker.SourceHash))
        {
            var baseName = sticker.Name;
            // Suffixes start at 2 and skip taken names: with "Cat" and "Cat 2" present, the new
            // sticker becomes "Cat 3".
            var n = 2;
            while (names.Contains($"{baseName} {n}")) n++;
            sticker.Name = $"{baseName} {n}";
        }

        // Only a non-duplicate reaches State.AddSticker, and it is the argument object itself,
        // carrying any rename.
        State.AddSticker(sticker, groupName, groupRole);
        return sticker;
    }

    // MARK: - Path editing state

    private void RefreshCutPathNodes()
    {
        // Failures while rebuilding nodes or computing the warning are logged through Diag and
        // swallowed, not thrown to the caller.
        try
        {
            RefreshCutPathNodesCore();
            UpdateMarginPreviewWarning();
        }
        catch (Exception exception)
        {
            Diag($"[refresh-cut-nodes] {exception}");
        }
    }

    /// Warn when the committed offset would change the path's node layout,
    /// so the offset result cannot be edited node by node.
    private void UpdateMarginPreviewWarning()
    {
        // Outside path-editing mode the warning is always off.
        if (!State.IsPathEditing)
        {
            State.MarginPreviewNonEditable = false;
            return;
        }
        // updateSelection is false so that checking the warning never changes the selected cut
        // layer.
        var layer = ResolveEditableCutLayer(updateSelection: false);
        // The layer's own margin wins; a null layer margin falls back to the global
        // State.CutMarginMm.
        var margin = layer?.CutMarginMM ?? State.CutMarginMm;
        // Margins under 0.001 mm count as zero, so there is no offset that could change the
        // layout.
        if (layer?.Path == null || Math.Abs(margin) < 0.001)
        {
            State.MarginPreviewNonEditable = false;
            return;
        }
        // Size comes from the selected placement, then the selected sticker, then 38 mm.
        var width = State.SelectedPlacement?.WidthMm ?? State.SelectedSticker?.WidthMm ?? 38;
        var height = State.SelectedPlacement?.HeightMm ?? State.SelectedSticker?.HeightMm ?? 38;
        // A null offset result leaves the flag false, because of the offset.HasValue check below.
        var offset = OffsetCutPathViaCore(layer.Path.Value, margin, width, height);
        // Subpath or node count changed -> non-editable.
        State.MarginPreviewNonEditable =
            offset.HasValue && !SameNodeLayout(layer.Path.Value, offset.Value);
    }

    /// Same number of subpaths and nodes — ignores exact coordinate drift.
    private static bool SameNodeLayout(JsonElement a, JsonElement b)
    {
        // If either path fails to parse, the layouts count as the same and no warning is shown.
        var parsedA = ParseCutPath(a);
        var parsedB = ParseCutPath(b);
        if (parsedA == null || parsedB == null) return true;
        // Only the counts are compared. For example, subpaths of 4 and 6 nodes against 4 and 7
        // nodes gives false; moved coordinates alone give true.
        if (parsedA.Subpaths.Count != parsedB.Subpaths.Count) return false;
        for (var s = 0; s < parsedA.Subpaths.Count; s++)
        {
            if (parsedA.Subpaths[s].Nodes.Count != parsedB.Subpaths[s].Nodes.Count)
                return false;
        }
        return true;
    }

    private void RefreshCutPathNodesCore()
    {
        // The default updateSelection is true, so this call may also move State.SelectedCutLayer
        // to the resolved layer.
        var layer = ResolveEditableCutLayer();
        State.SelectedCutPathNodes.Clear();
        var items = BuildCutPathNodeItems(layer);
        // No editable layer or an empty path clears the node selection and still sends the
        // notification.
        if (items.Count == 0)
        {
            State.SelectedCutPathNode = null;
            State.NotifyCutPathNodeSelection();
            return;
        }
        foreach (var item in items) State.SelectedCutPathNodes.Add(item);
        // Keep the node the user picked across path re-parses.
        var keep = State.SelectedCutPathNode;
        // The items are newly built objects, so the old pick is matched by subpath and node index.
        // If that index no longer exists, the selection becomes null.
        State.SelectedCutPathNode = keep == null
            ? null
            : State.SelectedCutPathNodes.FirstOrDefault(n =>
                n.SubpathIndex == keep.SubpathIndex && n.NodeIndex == keep.NodeIndex);
        // A single notification is sent after both the list and the selection are settled.
        State.NotifyCutPathNodeSelection();
    }

    /// <summary>
    /// Search order: the edited placement's sticker layers, then the placement's own layers, then
    /// the selected layer itself, then the active or selected sticker's layers. Only layers with a
    /// Path value qualify, and within each list the selected layer's id is preferred.
    /// </summary>
    private CutLayerDto? ResolveEditableCutLayer(bool updateSelection = true)
    {
        var selected = State.SelectedCutLayer;
        var placement = EditedPlacement();
        if (placement != null)
        {
            var sticker = State.Stickers.FirstOrDefault(s => s.Id == placement.StickerId);
            var inSticker = ResolveLayer(sticker?.CutLayers, selected?.Id);
            // The placement's own layers are searched only when its sticker is missing or offers
            // no editable layer.
            inSticker ??= ResolveLayer(placement.CutLayers, selected?.Id);
            if (inSticker != null)
            {
                if (updateSelection)
                    State.SelectedCutLayer = inSticker;
                return inSticker;
            }
        }
        // Reached when there is no edited placement, or when neither its sticker nor the placement
        // has an editable layer.
        if (LayerHasEditablePath(selected))
            return selected;

        var fallback = ResolveLayer((State.ActiveSticker ?? State.SelectedSticker)?.CutLayers, selected?.Id);
        if (fallback != null && updateSelection)
            State.SelectedCutLayer = fallback;
        return fallback;
    }

    /// The placement whose cut line is being edited: PathEditPlacementId pins
    /// it so the border follows the path even when a shape layer becomes
    /// active; otherwise the currently selected placement.
    private PlacementItem? EditedPlacement()
    {
        // A pinned id that matches no placement yields null; it does not fall back to the selected
        // placement.
        return State.PathEditPlacementId is Guid id
            ? State.Placements.FirstOrDefault(p => p.Id == id)
            : State.SelectedPlacement;
    }

    private static CutLayerDto? ResolveLayer(IEnumerable<CutLayerDto>? layers, Guid? selectedId)
    {
        if (layers == null) return null;
        // Materialized so that both searches below read the same snapshot of the sequence.
        var list = layers.ToList();
        // The layer with selectedId wins if it has a path. Otherwise the first layer with a path
        // is used, which is also the result when selectedId is null.
        return list.FirstOrDefault(layer => selectedId is Guid id && layer.Id == id && LayerHasEditablePath(layer))
            ?? list.FirstOrDefault(LayerHasEditablePath);
    }

    private static bool LayerHasEditablePath(CutLayerDto? layer)
    {
        if (layer == null) return false;
        // Only the presence of a Path counts, so an empty path such as EmptyCutPathJson still
        // qualifies.
        return layer.Path.HasValue;
    }

    // MARK: - Draw-a-path helpers

    private static bool IsRectangleLayer(CutLayerDto? layer) =>
        string.Equals(layer?.Kind, "rectangle", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(layer?.Kind, "rect", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null layer or path is passed on as null to MacCutPathToSvg.
    /// </summary>
    private static string EffectivePathData(CutLayerDto? layer)
    {
        return MacCutPathToSvg(layer?.Path);
    }

    /// The layer's cut path as relayout will apply it.
    private JsonElement? ModifiedPathForLayer(CutLayerDto? layer, double widthMm, double heightMm)
    {
        // Order of steps: the merged outline replaces the base path, then corners are rounded,
        // then the margin offset is applied. A core step that returns null keeps the previous
        // result.
        var path = layer?.Path;
        // A null or Undefined JsonElement means the layer has no path to modify.
        if (path is not { ValueKind: not JsonValueKind.Undefined }) return null;
        var result = path.Value;
        if (layer!.MergeSingleOutline && layer.MergedOutlinePath is { ValueKind: not JsonValueKind.Undefined } merged)
            result = merged;
        if (Math.Abs(layer.CornerRadiusMM) > 0.001)
            result = RoundCutPathViaCore(result, layer.CornerRadiusMM, widthMm, heightMm) ?? result;
        // Same fallback as the warning: the layer margin first, then the global margin.
        var margin = layer.CutMarginMM ?? State.CutMarginMm;
        if (Math.Abs(margin) > 0.001)
            result = OffsetCutPathViaCore(result, margin, widthMm, heightMm) ?? result;
        return result;
    }

    private static EditableCutPath? EditableCutPathFromLayer(CutLayerDto? layer)
    {
        return ParseCutPath(layer?.Path);
    }

    /// <summary>
    /// Subpaths are flattened in order, one item per node. For example, subpaths of 3 and 2 nodes
    /// give 5 items indexed (0,0)…(0,2),(1,0),(1,1). Missing handles become null coordinates, and
    /// every node repeats its subpath's Closed flag.
    /// </summary>
    private static List<CutPathNodeItem> BuildCutPathNodeItems(CutLayerDto? layer)
    {
        var path = EditableCutPathFromLayer(layer);
        if (path == null) return [];
        var items = new List<CutPathNodeItem>();
        for (var subpathIndex = 0; subpathIndex < path.Subpaths.Count; subpathIndex++)
        {
            var subpath = path.Subpaths[subpathIndex];
            for (var nodeIndex = 0; nodeIndex < subpath.Nodes.Count; nodeIndex++)
            {
                var node = subpath.Nodes[nodeIndex];
                items.Add(new CutPathNodeItem
                {
                    SubpathIndex = subpathIndex,
                    NodeIndex = nodeIndex,
                    X = node.P.X,
                    Y = node.P.Y,
                    InX = node.I?.X,
                    InY = node.I?.Y,
                    OutX = node.O?.X,
                    OutY = node.O?.Y,
                    IsClosed = subpath.Closed
                });
            }
        }
        return items;
    }

    // MARK: - Node editing

    private EditableCutPath? CurrentEditableCutPath()
    {
        // Each call parses the layer's JSON again, so changes to the returned object reach the
        // layer only through CommitEditableCutPath.
        return EditableCutPathFromLayer(ResolveEditableCutLayer());
    }

    private void UpdateCutPathNode(int subpathIndex, int nodeIndex, Action<EditableCutNode> update)
    {
        var path = CurrentEditableCutPath();
        // Index pairs past the end of the parsed path are ignored without any change or commit.
        if (path == null || subpathIndex >= path.Subpaths.Count || nodeIndex >= path.Subpaths[subpathIndex].Nodes.Count)
            return;
        // The callback mutates the parsed node in place. The whole path is then written back, not
        // just that node.
        update(path.Subpaths[subpathIndex].Nodes[nodeIndex]);
        CommitEditableCutPath(path, subpathIndex, nodeIndex);
    }

    private void CommitEditableCutPath(EditableCutPath path, int selectedSubpath, int selectedNode)
    {
        // The layer is resolved the same way CurrentEditableCutPath resolved it, but without
        // changing the selection.
        var layer = ResolveEditableCutLayer(updateSelection: false);
        if (layer == null) return;
        // Path, PathData and SvgPathData are all set from the same edited path so that the three
        // forms agree.
        layer.Path = CutPathToJson(path);
        var svg = EditableCutPathToSvg(path);
        layer.PathData = svg;
        layer.SvgPathData = svg;
        // Merged outline regeneration is started without being awaited; the rest of the commit
        // goes on at once.
        RegenerateMergedOutlineIfNeededAsync(StickerOwningLayer(layer) ?? State.SelectedSticker, layer);
        // Cleared first, so the refresh below does not restore the old pick; the node selection is
        // set explicitly right after it.
        State.SelectedCutPathNode = null;
        // Persist once on path mode exit; do not SaveAutoLibrary per node edit.
        _pathEditLibraryDirty = true;
        State.RefreshSelectedCutLayers();
        RefreshCutPathNodes();
        // The edited node is reselected by its indices. If it is missing, the first node is
        // selected, or null when the path has no nodes.
        State.SelectedCutPathNode = State.SelectedCutPathNodes.FirstOrDefault(n =>
            n.SubpathIndex == selectedSubpath && n.NodeIndex == selectedNode)
            ?? State.SelectedCutPathNodes.FirstOrDefault();
        // Placements copy the updated layers before transforms are notified and the canvas is
        // redrawn.
        SyncStickerPlacements(StickerOwningLayer(layer) ?? State.SelectedSticker);
        State.NotifyTransformChanged();
        RenderPlacements();
    }

    private void SavePendingPathEdits()
    {
        // This does nothing unless a node commit happened since the last save. The flag is cleared
        // only after SaveAutoLibrary returns.
        if (!_pathEditLibraryDirty)
            return;
        SaveAutoLibrary();
        _pathEditLibraryDirty = false;
    }

    private static void ScaleCutPath(EditableCutPath path, double factor)
    {
        // Points and handles are changed in place on the given path object.
        foreach (var subpath in path.Subpaths)
        {
            foreach (var node in subpath.Nodes)
            {
                // Handles are scaled with their node, so curve shapes keep their proportions.
                node.P = ScalePoint(node.P, factor);
                if (node.I != null) node.I = ScalePoint(node.I, factor);
                if (node.O != null) node.O = ScalePoint(node.O, factor);
            }
        }
    }

    private static PathPoint ScalePoint(PathPoint point, double factor)
    {
        // Scales about the point (0.5, 0.5). For example, factor 0.5 moves (1, 0.5) to (0.75,
        // 0.5), and factor 2 moves (0.75, 0.5) to (1, 0.5).
        return new PathPoint(
            0.5 + (point.X - 0.5) * factor,
            0.5 + (point.Y - 0.5) * factor
        );
    }

    /// <summary>
    /// Only closed subpaths with at least three nodes are changed. Each node gets symmetric handles
    /// along the direction from its previous to its next neighbour, which makes the corner smooth.
    /// Open or shorter subpaths are left as they are.
    /// </summary>
    private static void SmoothCutPathProgressively(EditableCutPath path)
    {
        foreach (var subpath in path.Subpaths)
        {
            var n = subpath.Nodes.Count;
            if (!subpath.Closed || n < 3) continue;
            // Reads come from these new node objects, so handles written into subpath.Nodes for
            // earlier indices do not change the neighbours or ratios used for later ones.
            var source = subpath.Nodes.Select(node => new EditableCutNode
            {
                P = node.P,
                I = node.I,
                O = node.O
            }).ToList();
            for (var index = 0; index < n; index++)
            {
                // Indices wrap around, so node 0's previous node is the last node and the last
                // node's next node is node 0.
                var prev = source[(index - 1 + n) % n].P;
                var center = source[index];
                var next = source[(index + 1) % n].P;
                var tangentX = next.X - prev.X;
                var tangentY = next.Y - prev.Y;
                var tangentLength = Math.Sqrt(tangentX * tangentX + tangentY * tangentY);
                var previousDistance = Distance(center.P, prev);
                var nextDistance = Distance(center.P, next);
                var neighbourDistance = Math.Min(previousDistance, nextDistance);
                // If the neighbours coincide, or the node sits on a neighbour, no direction
                // exists; both handles are removed and the node stays a sharp corner.
                if (tangentLength <= 0.000000001 || neighbourDistance <= 0.000000001)
                {
                    subpath.Nodes[index].I = null;
                    subpath.Nodes[index].O = null;
                    continue;
                }
                // Grow the existing handles a step, clamped between 16% and 40%
                // of the shorter neighbour distance.
                var existingRatio = Math.Max(
                    center.I == null ? 0 : Distance(center.P, center.I) / neighbourDistance,
                    center.O == null ? 0 : Distance(center.P, center.O) / neighbourDistance);
                // With no handles the ratio is 0.16. An existing ratio of 0.3 becomes 0.38, and
                // 0.35 is capped at 0.4, so repeated calls grow toward 0.4.
                var ratio = Math.Min(0.4, Math.Max(0.16, existingRatio + 0.08));
                var handle = neighbourDistance * ratio;
                var tangentUnitX = tangentX / tangentLength;
                var tangentUnitY = tangentY / tangentLength;
                // In points back along the unit tangent and Out points forward, both at the same
                // length, so the node is smooth.
                subpath.Nodes[index].I = new PathPoint(
                    center.P.X - tangentUnitX * handle,
                    center.P.Y - tangentUnitY * handle
                );
                subpath.Nodes[index].O = new PathPoint(
                    center.P.X + tangentUnitX * handle,
                    center.P.Y + tangentUnitY * handle
                );
            }
        }
    }

    /// <summary>
    /// Splits the cubic from a to b at t using de Casteljau's steps. A missing handle is replaced
    /// by its endpoint, which keeps a straight segment straight. The returned node lies on the
    /// curve and carries the inner handles.
    /// </summary>
    private static EditableCutNode SplitSegment(EditableCutNode a, EditableCutNode b, double t, out PathPoint aOut, out PathPoint bIn)
    {
        var p0 = a.P;
        var p1 = a.O ?? a.P;
        var p2 = b.I ?? b.P;
        var p3 = b.P;
        var p01 = Lerp(p0, p1, t);
        var p12 = Lerp(p1, p2, t);
        var p23 = Lerp(p2, p3, t);
        var p012 = Lerp(p01, p12, t);
        var p123 = Lerp(p12, p23, t);
        var p0123 = Lerp(p012, p123, t);

        // a and b are not modified; the caller must store aOut as a's new Out handle and bIn as
        // b's new In handle to keep the curve's shape.
        aOut = p01;
        bIn = p23;
        return new EditableCutNode
        {
            P = p0123,
            I = p012,
            O = p123
        };
    }

    /// <summary>
    /// t = 0 returns a's coordinates and t = 1 returns b's; 0.5 gives the midpoint.
    /// </summary>
    private static PathPoint Lerp(PathPoint a, PathPoint b, double t)
    {
        return new PathPoint(
            a.X + (b.X - a.X) * t,
            a.Y + (b.Y - a.Y) * t
        );
    }

    private static double Distance(PathPoint a, PathPoint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private void AddCutLayer(StickerItem sticker, CutLayerDto layer)
    {
        // The layer is normalized before it is stored, and the sticker's SvgPathData is recomputed
        // because the new layer may be the first visible one with a path.
        NormalizeCutLayer(layer);
        sticker.CutLayers.Add(layer);
        sticker.SvgPathData = FirstVisibleCutPath(sticker);
        State.SelectedSticker = sticker;
        State.SelectedCutLayer = layer;
        // Unlike node edits, adding a layer saves the library at once.
        SaveAutoLibrary();
        SyncStickerPlacements(sticker);
        State.RefreshSelectedCutLayers();
        RefreshCutPathNodes();
        RenderPlacements();
        // Recompute unified outline in background if needed
        RegenerateUnifiedOutlineIfNeededAsync(sticker);
    }

    /// Simple click-to-reorder: move the selected library sticker up/down within its
    /// existing group.
    private void MoveStickerUp_Click(object sender, RoutedEventArgs e)
    {
        MoveSelectedSticker(-1);
    }

    private void MoveStickerDown_Click(object sender, RoutedEventArgs e)
    {
        MoveSelectedSticker(1);
    }

    private void MoveSelectedSticker(int direction)
    {
        var sticker = State.SelectedSticker;
        if (sticker == null) return;
        // The group is the first one containing the sticker; a sticker in no group is not moved.
        var group = State.LibraryGroups.FirstOrDefault(g => g.Stickers.Contains(sticker));
        if (group == null) return;
        var oldIndex = group.Stickers.IndexOf(sticker);
        var newIndex = oldIndex + direction;
        // A move past either end of the group is ignored and nothing is saved.
        if (newIndex < 0 || newIndex >= group.Stickers.Count) return;
        group.Stickers.Move(oldIndex, newIndex);
        SaveAutoLibrary();
    }


    /// <summary>
    /// An undo snapshot is taken before any field of the selected layer changes.
    /// </summary>
    private async Task ReplaceSelectedCutLayerAsync(string pathData, string kind, bool? appliesCutMargin = null, CutShapeDto? shape = null)
    {
        var sticker = State.SelectedSticker;
        var selected = ResolveEditableCutLayer();
        if (sticker == null || selected == null)
            return;
        PushUndoSnapshot();

        var normalizedKind = NormalizeCutLayerKind(kind);
        // Read before MergeSingleOutline is reset below: the merged state can survive only for the
        // imageTrace and svg kinds.
        var keepMerged = selected.MergeSingleOutline && normalizedKind is "imageTrace" or "svg";
        // Switching into imageTrace picks up the global margin; a layer that was already
        // imageTrace keeps its own margin.
        if (normalizedKind == "imageTrace" && selected.Kind != "imageTrace")
            selected.CutMarginMM = State.CutMarginMm;
        selected.Kind = normalizedKind;
        // Only the "shape" kind keeps a shape: the argument, then the existing shape, then a
        // default 5-point star. Every other kind drops its shape.
        selected.Shape = normalizedKind == "shape" ? shape ?? selected.Shape ?? CutShapeDto.Star(5, 0.48) : null;
        if (selected.Shape != null)
            selected.Name = selected.Shape.Label;
        selected.PathData = pathData;
        selected.SvgPathData = pathData;
        // The first non-null conversion wins: SVG parsing, then geometry, then a path built from
        // the bounds.
        selected.Path =
            SvgPathToMacCutPath(pathData, NormalizeCutPathToBounds(selected.Kind)) ??
            GeometryToMacCutPath(pathData) ??
            BoundsToMacCutPath(pathData);
        if (appliesCutMargin != null)
            selected.AppliesCutMargin = appliesCutMargin.Value;
        // Every kind except imageTrace ends with a zero margin, whatever was set above.
        if (normalizedKind != "imageTrace")
            selected.CutMarginMM = 0;
        NormalizeCutLayer(selected);
        // The merge is cleared here and turned back on below only when a merge is actually
        // computed.
        selected.MergeSingleOutline = false;
        selected.MergedOutlinePath = null;
        // A swapped-in multi-subpath path (manual SVG cut line) merges straight
        // away; a single path gains nothing from the toggle.
        if (keepMerged && CutLayerSubpathCount(selected) > 1)
        {
            // The method yields here, so the saving and UI refresh below run only after the merge
            // completes.
            var mergedOutline = await ComputeMergedOutlineAsync(sticker, selected);
            if (mergedOutline != null)
            {
                selected.MergeSingleOutline = true;
                selected.MergedOutlinePath = mergedOutline;
            }
        }
        sticker.SvgPathData = FirstVisibleCutPath(sticker);
        SaveAutoLibrary();
        selected.NotifyDisplayChanged();
        State.NotifyCutLayerSelection();
        RefreshCutPathNodes();
        SyncStickerPlacements(sticker);
        RenderPlacements();
    }

    /// <summary>
    /// Turns the selected layer into an empty "path" layer ready for drawing, with no margin and no
    /// merge; an undo snapshot is pushed first.
    /// </summary>
    private void ReplaceSelectedCutLayerWithDrawPath()
    {
        var sticker = State.SelectedSticker;
        var selected = ResolveEditableCutLayer();
        if (sticker == null || selected == null)
            return;
        PushUndoSnapshot();

        selected.Kind = "path";
        selected.Shape = null;
        selected.Name = L10n.Text("CutKind.drawPath", "Draw Path");
        selected.Path = EmptyCutPathJson();
        selected.PathData = "";
        selected.SvgPathData = "";
        selected.CutMarginMM = 0;
        selected.AppliesCutMargin = false;
        selected.MergeSingleOutline = false;
        selected.MergedOutlinePath = null;
        sticker.SvgPathData = FirstVisibleCutPath(sticker);
        SaveAutoLibrary();
        selected.NotifyDisplayChanged();
        State.NotifyCutLayerSelection();
        RefreshCutPathNodes();
        SyncStickerPlacements(sticker);
        RenderPlacements();
    }

    /// <summary>
    /// Each placement of the sticker has its layer list replaced by the sticker's layers and takes
    /// its flags from the sticker.
    /// </summary>
    private void SyncStickerPlacements(StickerItem? sticker)
    {
        if (sticker == null) return;
        foreach (var placement in State.Placements.Where(p => p.StickerId == sticker.Id))
        {
            placement.SvgPathData = FirstVisibleCutPath(sticker) ?? sticker.SvgPathData;
            placement.CutLayers.Clear();
            placement.CutLayers.AddRange(sticker.CutLayers);
            // PerfCut is on when any visible layer has it, even if the first layer does not.
            placement.PerfCut = sticker.CutLayers.Any(layer => layer.Visible && layer.PerfCut);
            placement.CropRasterToCutLine = sticker.CropRasterToCutLine;
            placement.MergeSingleOutline = false;
            placement.MergedOutlinePath = null;
            // Carry the precomputed unified outline; nothing is recomputed here.
            placement.UnifiedOutline = sticker.UnifiedOutline;
            placement.UnifiedOutlinePath = sticker.UnifiedOutlinePath;
        }
    }

    /// <summary>
    /// Returns the SVG of the first visible layer whose path is not blank, or null when there is
    /// none.
    /// </summary>
    private static string? FirstVisibleCutPath(StickerItem sticker)
    {
        return sticker.CutLayers
            .Where(layer => layer.Visible)
            .Select(EffectivePathData)
            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
    }

    private double DefaultCutMarginForKind(string kind)
    {
        var normalized = NormalizeCutLayerKind(kind);
        // Only imageTrace defaults to the global margin; every other kind defaults to 0.
        return normalized == "imageTrace" ? State.CutMarginMm : 0;
    }

    private CutLayerDto CreateRectangleCutLayer(StickerItem sticker, string name)
    {
        var path = CreateRectanglePath();
        return RuntimeCutLayer(name, "rectangle", path, 0, false, false, null);
    }

    private CutLayerDto CreateEllipseCutLayer(StickerItem sticker, string name)
    {
        var path = CreateEllipsePath();
        return RuntimeCutLayer(name, "ellipse", path, 0, false, false, null);
    }

    private CutLayerDto CreateShapeCutLayer(StickerItem sticker, CutShapeDto shape)
    {
        // The new shape layer inherits PerfCut from the sticker's first layer, or false when the
        // sticker has no layers.
        return RuntimeCutLayer(
            shape.Label,
            "shape",
            CreateShapePath(shape),
            0,
            false,
            sticker.CutLayers.FirstOrDefault()?.PerfCut ?? false,
            shape
        );
    }

    private static CutLayerDto CreateDrawPathCutLayer(StickerItem sticker)
    {
        // Uses the same field values that ReplaceSelectedCutLayerWithDrawPath sets, so a new draw
        // layer and a reset one start out alike.
        return new CutLayerDto
        {
            Name = L10n.Text("CutKind.drawPath", "Draw Path"),
            Kind = "path",
            Visible = true,
            Path = EmptyCutPathJson(),
            PathData = "",
            SvgPathData = "",
            CutMarginMM = 0,
            AppliesCutMargin = false,
            PerfCut = sticker.CutLayers.FirstOrDefault()?.PerfCut ?? false
        };
    }

    private static JsonElement EmptyCutPathJson()
    {
        // Serializes an object with an empty subpaths array, giving a path that has a value but no
        // nodes.
        return JsonSerializer.SerializeToElement(new
        {
            subpaths = Array.Empty<object>()
        }, JsonOptions());
    }

    /// <summary>
    /// The theme's "{name}FillColorDefaultBrush" (Accent gives AccentFillColorDefaultBrush); null
    /// when the theme has none, which leaves the element's default.
    /// </summary>
    private static Brush? GetBrush(string name) =>
        Application.Current.Resources.TryGetValue($"{name}FillColorDefaultBrush", out var value) ? value as Brush : null;

    /// Opens the sticker's own size so the prompt matches the preview: siblings
    /// keep the width-to-height ratio, so only the typed dimension can differ.
    private async Task<bool> PromptInitialLayerSizeAsync(CutLayerDto layer, StickerItem? sticker)
    {
        // Width and height are linked by the sticker's width-to-height ratio and capped at 1000. A
        // null sticker starts at 100 by 100.
        const double max = 1000;
        var widthMm = sticker?.WidthMm ?? 100;
        var heightMm = sticker?.HeightMm ?? 100;
        // The 0.1 floor avoids dividing by zero. For example, 50 × 25 gives a ratio of 2.
        var ratio = widthMm / Math.Max(heightMm, 0.1);
        var grid = new Grid { RowSpacing = 8, ColumnSpacing = 10, Width = 260 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var widthBox = new NumberBox { Minimum = 0.1, Maximum = max, Value = widthMm, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var heightBox = new NumberBox { Minimum = 0.1, Maximum = max, Value = heightMm, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        // The ratio box shows the ratio capped at 1, so a ratio of 2 displays as 1.
        var ratioBox = new NumberBox { Minimum = 0, Maximum = 1, Value = Math.Min(ratio, 1), SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
        var lockIcon = new TextBlock { Text = "🔒", VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Foreground = GetBrush("Accent"), FontSize = 16 };
        AddSizePromptRow(grid, 0, L10n.Text("Label.Width", "Width"), widthBox);
        AddSizePromptRow(grid, 1, L10n.Text("Label.Height", "Height"), heightBox);
        AddSizePromptRow(grid, 2, L10n.Text("Label.AspectRatio", "Aspect Ratio"), ratioBox);
        Grid.SetRow(lockIcon, 3);
        Grid.SetColumn(lockIcon, 0);
        Grid.SetColumnSpan(lockIcon, 2);
        grid.Children.Add(lockIcon);
        // Shows the current width-to-height ratio with the same 0.1 floor and cap at 1.
        void SyncRatio()
        {
            ratioBox.Value = Math.Min(widthBox.Value / Math.Max(heightBox.Value, 0.1), 1);
        }
        // While one handler sets the other box's Value, this flag stops the second handler from
        // firing back.
        bool applying = false;
        widthBox.ValueChanged += (_, _) =>
        {
            if (applying)
                return;
            applying = true;
            // With a ratio of 2, typing a width of 60 sets the height to 30.
            heightBox.Value = Math.Min(widthBox.Value / ratio, max);
            SyncRatio();
            applying = false;
        };
        heightBox.ValueChanged += (_, _) =>
        {
            if (applying)
                return;
            applying = true;
            // With a ratio of 2, typing a height of 30 sets the width to 60, capped at 1000.
            widthBox.Value = Math.Min(heightBox.Value * ratio, max);
            SyncRatio();
            applying = false;
        };
        // Fresh StackPanel per ContentDialog: a control can have only one parent.
        var content = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = L10n.Text("Message.InitialShapeSizeInfo",
                        "This shape will set the cut line size for all stickers. You can edit their size afterwards."),
                    TextWrapping = TextWrapping.Wrap
                },
                grid
            }
        };
        // XamlRoot ties the dialog to this window's content tree, which a ContentDialog needs in
        // order to show.
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = L10n.Text("Title.AddCutLayer", "Add Cut Layer"),
            Content = content,
            PrimaryButtonText = L10n.Text("ShapeKind.Action", "Cut"),
            CloseButtonText = L10n.Text("Action.Cancel", "Cancel"),
            DefaultButton = ContentDialogButton.Primary
        };
        // Cancel returns false with the layer unchanged; only the primary button writes the chosen
        // size to the layer.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return false;
        layer.WidthMM = widthBox.Value;
        layer.HeightMM = heightBox.Value;
        return true;
    }

    /// <summary>
    /// Puts the label in column 0 and the box in column 1 of the given row.
    /// </summary>
    private static void AddSizePromptRow(Grid grid, int row, string labelText, NumberBox box)
    {
        var label = new TextBlock { Text = labelText, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        Grid.SetRow(box, row);
        Grid.SetColumn(box, 1);
        grid.Children.Add(label);
        grid.Children.Add(box);
    }
}
