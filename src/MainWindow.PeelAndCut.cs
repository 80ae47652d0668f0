/*
 * Handles three jobs in the main window: drag-and-drop reordering of library groups and stickers,
 * managing a sticker's cut layers, and structural edits to the nodes of the editable cut path. The
 * library and layer handlers change the shared `State`, call `SaveAutoLibrary`, and then notify,
 * refresh, sync placements or re-render. The path tools read `CurrentEditableCutPath`, rebuild its
 * subpaths, rewrite the `_selectedNodeIds` node selection, and finish with `CommitEditableCutPath`
 * naming the node to focus. Open, split and join push an undo snapshot before changing anything,
 * and the `Can…` predicates gate them. A final helper sends a cut path through the native core to
 * offset it by a margin.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using BriroLia.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Windows.Foundation;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The block's first child counts as its title row only when it is a `Border`. A null key
    /// restores `HairlineBrush` at thickness 1, and any other key applies that resource at
    /// thickness 2, so the same call both sets and clears the highlight.
    /// </summary>
    private static void SetLibraryGroupDropHighlight(StackPanel block, string? brushKey)
    {
        if (block.Children.ElementAtOrDefault(0) is Border titleRow)
        {
            titleRow.BorderBrush = (Brush)Application.Current.Resources[brushKey ?? "HairlineBrush"];
            titleRow.BorderThickness = new Thickness(brushKey is null ? 1 : 2);
        }
    }

    /// <summary>
    /// Places the bar at the block's top edge, or at its bottom edge when `after` is true, in
    /// `LibraryScroll` coordinates. Only the Y of an existing `TranslateTransform` is set, so with
    /// any other render transform the bar becomes visible at whatever offset it already had.
    /// </summary>
    private void ShowLibraryDropBar(FrameworkElement block, bool after)
    {
        try
        {
            // Compute block→scroller offset right now, while the block is still in the visual tree.
            var point = block
                .TransformToVisual(LibraryScroll)
                .TransformPoint(new Point(0, after ? block.ActualHeight : 0));
            if (LibraryDropBar.RenderTransform is TranslateTransform t) t.Y = point.Y;
            LibraryDropBar.Visibility = Visibility.Visible;
        }
        catch
        {
            // Block may have been removed from the visual tree during drag.
        }
    }

    /// <summary>
    /// Only the position changes; the group objects are the same. The decrement makes up for the
    /// removal shifting later items left. Example: groups [A,B,C,D], moving A (from 0) after C (to
    /// 2) gives insertAt 3, then 2; removing A leaves [B,C,D], and inserting gives [B,C,A,D].
    /// Unknown groups and no-op moves return before anything is saved.
    /// </summary>
    private void MoveGroup(StickerGroupItem moved, StickerGroupItem target, bool after)
    {
        if (ReferenceEquals(moved, target)) return;
        int from = State.LibraryGroups.IndexOf(moved);
        int to = State.LibraryGroups.IndexOf(target);
        if (from < 0 || to < 0) return;
        int insertAt = after ? to + 1 : to;
        if (insertAt > from) insertAt--;
        insertAt = Math.Clamp(insertAt, 0, State.LibraryGroups.Count - 1);
        if (insertAt == from) return;
        StickerGroupItem group = State.LibraryGroups[from];
        State.LibraryGroups.RemoveAt(from);
        State.LibraryGroups.Insert(insertAt, group);
        SaveAutoLibrary();
        State.NotifyLibraryChanged();
    }

    // The library sticker being dragged (to the sheet, another group or a position), null when none.
    private StickerItem? draggedLibrarySticker;

    /// <summary>
    /// The target group is read from the `ListView`'s `Tag`, and the sticker is appended at its
    /// end. The drag field is cleared only when a drop is handled here.
    /// </summary>
    private void LibrarySticker_Drop(object sender, DragEventArgs e)
    {
        if (draggedLibrarySticker == null || sender is not ListView { Tag: StickerGroupItem target }) return;
        MoveStickerToGroup(draggedLibrarySticker, target, target.Stickers.Count);
        draggedLibrarySticker = null;
    }

    /// <summary>
    /// The sticker is first removed from every group, the target included, so a move within one
    /// group is a reorder. The index is clamped against the target's count after that removal.
    /// Empty groups are pruned only after insertion, so the target survives.
    /// </summary>
    private void MoveStickerToGroup(StickerItem sticker, StickerGroupItem target, int insertIndex)
    {
        foreach (var group in State.LibraryGroups) group.Stickers.Remove(sticker);
        insertIndex = Math.Clamp(insertIndex, 0, target.Stickers.Count);
        target.Stickers.Insert(insertIndex, sticker);
        RemoveEmptyLibraryGroups();
        State.SelectedSticker = sticker;
        State.SelectedLibraryGroup = target;
        SaveAutoLibrary();
        State.NotifyLibraryChanged();
    }

    /// <summary>
    /// Changing the selected layer rebuilds the node list so it shows that layer's path.
    /// </summary>
    private void CutLayer_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is CutLayerDto layer)
        {
            State.SelectedCutLayer = layer;
            RefreshCutPathNodes();
        }
    }

    private void CutPathNode_ItemClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is CutPathNodeItem node)
            State.SelectedCutPathNode = node;
    }

    /// <summary>
    /// A cancelled prompt (null) or a blank entry leaves the name unchanged; otherwise the name is
    /// stored trimmed. The display notification comes before the save and the layer-list refresh,
    /// so bound views show the new name.
    /// </summary>
    private async void RenameCutLayer_Click(object sender, RoutedEventArgs e)
    {
        if (State.SelectedCutLayer is null) return;
        string? name = await PromptTextValueAsync(T("Library.renameCutLayer", "Rename cut layer"), State.SelectedCutLayer.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        State.SelectedCutLayer.Name = name.Trim();
        State.SelectedCutLayer.NotifyDisplayChanged();
        SaveAutoLibrary();
        State.RefreshSelectedCutLayers();
        SyncStickerPlacements(State.SelectedSticker);
        RenderPlacements();
    }

    private void DeleteCutLayer_Click(object sender, RoutedEventArgs e)
        => DeleteCutLayer(State.SelectedCutLayer);

    /// <summary>
    /// Needs a selected sticker, and removes the layer from that sticker's list. Peel tabs owned by
    /// the layer are cleared first. Selection then falls to the first remaining layer, or null.
    /// `SvgPathData` is recomputed from the layers that remain, and outline regeneration runs
    /// without being awaited.
    /// </summary>
    private void DeleteCutLayer(CutLayerDto? layer)
    {
        var sticker = State.SelectedSticker;
        if (sticker is null || layer is null) return;
        // A peel tab pinned to this layer must go too.
        State.ClearPeelTabsOwnedByDeletedLayer(layer.Id);
        sticker.CutLayers.Remove(layer);
        State.SelectedCutLayer = sticker.CutLayers.FirstOrDefault();
        sticker.SvgPathData = FirstVisibleCutPath(sticker);
        SaveAutoLibrary();
        SyncStickerPlacements(sticker);
        State.RefreshSelectedCutLayers();
        RefreshCutPathNodes();
        RenderPlacements();
        _ = RegenerateUnifiedOutlineIfNeededAsync(sticker);
    }

    /// <summary>
    /// Does nothing when tracing is unavailable. If the trace returns null, a rectangle path is
    /// used instead, and the last argument records whether the trace succeeded. The new layer uses
    /// the current `State.CutMarginMm`.
    /// </summary>
    private async void AddTraceCutLayer_Click(object sender, RoutedEventArgs e)
    {
        StickerItem? sticker = State.SelectedSticker;
        if (sticker is null) return;
        if (!await EnsureTracingAvailableAsync()) return;
        string? traced = await TraceImageCutPathAsync(sticker.FilePath);
        AddCutLayer(sticker, RuntimeCutLayer(NextCutLayerName(sticker), "imageTrace", traced ?? CreateRectanglePath(), State.CutMarginMm, traced is not null));
    }

    /// <summary>
    /// The layer is built first and added only if the size prompt returns true, so cancelling
    /// discards it.
    /// </summary>
    private async void AddRectangleCutLayer_Click(object sender, RoutedEventArgs e)
    {
        if (State.SelectedSticker is null) return;
        var layer = CreateRectangleCutLayer(State.SelectedSticker, NextCutLayerName(State.SelectedSticker));
        if (!await PromptInitialLayerSizeAsync(layer, State.SelectedSticker)) return;
        AddCutLayer(State.SelectedSticker, layer);
    }

    /// <summary>
    /// Same flow as the rectangle case: the layer is built, sized by the prompt, and added only if
    /// the prompt is confirmed.
    /// </summary>
    private async void AddEllipseCutLayer_Click(object sender, RoutedEventArgs e)
    {
        if (State.SelectedSticker is null) return;
        var layer = CreateEllipseCutLayer(State.SelectedSticker, NextCutLayerName(State.SelectedSticker));
        if (!await PromptInitialLayerSizeAsync(layer, State.SelectedSticker)) return;
        AddCutLayer(State.SelectedSticker, layer);
    }

    /// <summary>
    /// Replaces the selected layer's path with a fresh rectangle and tags it with the "rectangle"
    /// kind.
    /// </summary>
    private async void ResetCutLayerRectangle_Click(object sender, RoutedEventArgs e)
        => await ReplaceSelectedCutLayerAsync(CreateRectanglePath(), "rectangle");

    private async void ResetCutLayerEllipse_Click(object sender, RoutedEventArgs e)
        => await ReplaceSelectedCutLayerAsync(CreateEllipsePath(), "ellipse");

    /// <summary>
    /// The new value is not read here. The handler saves, rebuilds the node list, resyncs
    /// placements and re-renders, in the same order as the toggle handler.
    /// </summary>
    private void CutLayerNumber_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        SaveAutoLibrary();
        RefreshCutPathNodes();
        SyncStickerPlacements(State.SelectedSticker);
        RenderPlacements();
    }

    private void CutLayerToggle_Toggled(object sender, RoutedEventArgs e)
    {
        SaveAutoLibrary();
        RefreshCutPathNodes();
        SyncStickerPlacements(State.SelectedSticker);
        RenderPlacements();
    }

    private void CutPathNodeAnchor_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
    }

    private void CutPathNodeHandle_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
    }

    /// <summary>
    /// If the node has either handle, both are cleared, making it a corner. Otherwise both handles
    /// are laid along the direction from the previous node to the next. The path used is the one
    /// returned by `CurrentEditableCutPath` inside the callback.
    /// </summary>
    private void ToggleCutPathNodeSmooth_Click(object sender, RoutedEventArgs e)
    {
        CutPathNodeItem? selected = State.SelectedCutPathNode;
        if (selected is null) return;
        UpdateCutPathNode(selected.SubpathIndex, selected.NodeIndex, node =>
        {
            if (node.I is not null || node.O is not null)
            {
                node.I = null;
                node.O = null;
                return;
            }

            EditableCutPath? path = CurrentEditableCutPath();
            if (path is null || selected.SubpathIndex >= path.Subpaths.Count) return;
            List<EditableCutNode> nodes = path.Subpaths[selected.SubpathIndex].Nodes;
            if (nodes.Count < 2) return;
            // Neighbour indexes wrap on both open and closed subpaths. Example: node 0 of 5 uses
            // node 4 as prev and node 1 as next.
            PathPoint prev = nodes[((selected.NodeIndex - 1) + nodes.Count) % nodes.Count].P;
            PathPoint next = nodes[(selected.NodeIndex + 1) % nodes.Count].P;
            double dx = next.X - prev.X;
            double dy = next.Y - prev.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // When prev and next coincide, the direction is left near zero, so both handles
            // collapse onto the node.
            if (len > 1e-6) { dx /= len; dy /= len; }
            double dPrev = Distance(node.P, prev);
            double dNext = Distance(node.P, next);
            // Each handle is a third of the shorter neighbour distance, but never below 0.01 of
            // the sticker side. Example: dPrev=9 and dNext=12 give h=3.
            double h = Math.Max(0.01, Math.Min(dPrev, dNext) / 3);
            node.I = new PathPoint(node.P.X - dx * h, node.P.Y - dy * h);
            node.O = new PathPoint(node.P.X + dx * h, node.P.Y + dy * h);
        });
    }

    /// <summary>
    /// Splits the segment after the selected node at its midpoint. On an open subpath the last node
    /// has no following segment, so nothing happens. `SplitSegment` also returns reshaped handles
    /// for the two endpoints. The commit then focuses the new node.
    /// </summary>
    private void InsertCutPathNode_Click(object sender, RoutedEventArgs e)
    {
        CutPathNodeItem? selected = State.SelectedCutPathNode;
        EditableCutPath? path = CurrentEditableCutPath();
        if (selected is null || path is null || selected.SubpathIndex >= path.Subpaths.Count) return;
        List<EditableCutNode> nodes = path.Subpaths[selected.SubpathIndex].Nodes;
        if (nodes.Count < 2 || selected.NodeIndex >= nodes.Count) return;
        if (!path.Subpaths[selected.SubpathIndex].Closed && selected.NodeIndex == nodes.Count - 1) return;
        // nextIndex wraps to 0 for the last node, so on a closed subpath the segment back to the
        // first node can also be split.
        int nextIndex = (selected.NodeIndex + 1) % nodes.Count;
        EditableCutNode start = nodes[selected.NodeIndex];
        EditableCutNode end = nodes[nextIndex];
        EditableCutNode inserted = SplitSegment(start, end, 0.5, out PathPoint oStart, out PathPoint iEnd);
        start.O = oStart;
        end.I = iEnd;
        nodes.Insert(selected.NodeIndex + 1, inserted);
        CommitEditableCutPath(path, selected.SubpathIndex, selected.NodeIndex + 1);
    }

    /// <summary>
    /// Builds a new node object holding the same point and handles, so setting a handle on the copy
    /// leaves the source node unchanged.
    /// </summary>
    private static EditableCutNode CloneEditableCutNode(EditableCutNode node)
        => new()
        {
            P = node.P,
            I = node.I,
            O = node.O,
        };

    private static EditableSubpath CloneEditableSubpath(EditableSubpath source)
    {
        EditableSubpath clone = new()
        {
            Closed = source.Closed,
        };
        foreach (EditableCutNode node in source.Nodes)
            clone.Nodes.Add(CloneEditableCutNode(node));
        return clone;
    }

    private static EditableSubpath ReverseEditableSubpath(EditableSubpath source)
    {
        EditableSubpath reversed = new()
        {
            Closed = source.Closed,
        };
        foreach (EditableCutNode node in source.Nodes.AsEnumerable().Reverse())
        {
            reversed.Nodes.Add(new EditableCutNode
            {
                P = node.P,
                I = node.O,
                O = node.I,
            });
        }
        return reversed;
    }

    /// <summary>
    /// Sorting by subpath and then by node lets callers rely on `selected[0]` being the lowest id.
    /// </summary>
    private List<(int SubpathIndex, int NodeIndex)> SelectedPathNodeIds()
        => _selectedNodeIds
            .OrderBy(id => id.Subpath)
            .ThenBy(id => id.Node)
            .ToList();

    /// <summary>
    /// Requires exactly one selected node, in range. On a closed subpath any node works once the
    /// subpath has at least 3 nodes. On an open subpath both resulting halves must keep at least 2
    /// nodes: with 5 nodes, index 2 gives 2 and 3, while index 4 is refused.
    /// </summary>
    private bool CanOpenSelectedCutPath(EditableCutPath? path)
    {
        var selected = SelectedPathNodeIds();
        if (path is null || selected.Count != 1) return false;
        var id = selected[0];
        if (id.SubpathIndex < 0 || id.SubpathIndex >= path.Subpaths.Count) return false;
        EditableSubpath subpath = path.Subpaths[id.SubpathIndex];
        if (id.NodeIndex < 0 || id.NodeIndex >= subpath.Nodes.Count) return false;
        if (subpath.Closed) return subpath.Nodes.Count >= 3;
        return id.NodeIndex >= 2 && subpath.Nodes.Count - id.NodeIndex >= 2;
    }

    /// <summary>
    /// Requires two nodes on one closed subpath of at least 4 nodes. The two loops share both
    /// selected nodes. Example: with 6 nodes and nodes 1 and 3 selected, first=3 and second=5.
    /// Adjacent nodes give first=2 and are refused.
    /// </summary>
    private bool CanSplitSelectedCutPath(EditableCutPath? path)
    {
        var selected = SelectedPathNodeIds();
        if (path is null || selected.Count != 2 || selected[0].SubpathIndex != selected[1].SubpathIndex)
            return false;
        int subpathIndex = selected[0].SubpathIndex;
        if (subpathIndex < 0 || subpathIndex >= path.Subpaths.Count) return false;
        EditableSubpath subpath = path.Subpaths[subpathIndex];
        if (!subpath.Closed || subpath.Nodes.Count < 4) return false;
        int start = Math.Min(selected[0].NodeIndex, selected[1].NodeIndex);
        int end = Math.Max(selected[0].NodeIndex, selected[1].NodeIndex);
        if (start < 0 || end >= subpath.Nodes.Count || start == end) return false;
        int first = (end - start + 1);
        int second = subpath.Nodes.Count - end + start + 1;
        return first >= 3 && second >= 3;
    }

    /// <summary>
    /// Each selected node must be an end of an open subpath with at least 2 nodes. On the same
    /// subpath they must be its first and last node, which means closing it. Across two subpaths,
    /// any pair of ends is allowed.
    /// </summary>
    private bool CanJoinSelectedCutPath(EditableCutPath? path)
    {
        var selected = SelectedPathNodeIds();
        if (path is null || selected.Count != 2) return false;
        foreach (var id in selected)
        {
            if (id.SubpathIndex < 0 || id.SubpathIndex >= path.Subpaths.Count) return false;
            EditableSubpath subpath = path.Subpaths[id.SubpathIndex];
            if (subpath.Closed || subpath.Nodes.Count < 2) return false;
            if (id.NodeIndex != 0 && id.NodeIndex != subpath.Nodes.Count - 1) return false;
        }

        if (selected[0].SubpathIndex == selected[1].SubpathIndex)
            return selected[0].NodeIndex != selected[1].NodeIndex &&
                   new[] { selected[0].NodeIndex, selected[1].NodeIndex }.OrderBy(v => v).SequenceEqual(new[] { 0, path.Subpaths[selected[0].SubpathIndex].Nodes.Count - 1 });
        return true;
    }

    private void OpenCutPathAtSelectedNode_Click(object sender, RoutedEventArgs e)
    {
        EditableCutPath? path = CurrentEditableCutPath();
        if (!CanOpenSelectedCutPath(path) || path is null) return;
        var selected = SelectedPathNodeIds()[0];
        EditableSubpath source = path.Subpaths[selected.SubpathIndex];

        PushUndoSnapshot();
        // Open subpath: the nodes before the selected one go left, and the selected node and
        // everything after it go right. Example: 5 nodes at index 2 give [0,1] and [2,3,4]. The
        // handles at the break are cleared, and both new ends become selected.
        if (!source.Closed)
        {
            EditableSubpath left = new() { Closed = false };
            EditableSubpath right = new() { Closed = false };
            for (int i = 0; i < source.Nodes.Count; i++)
            {
                EditableSubpath target = i < selected.NodeIndex ? left : right;
                target.Nodes.Add(CloneEditableCutNode(source.Nodes[i]));
            }
            left.Nodes[^1].O = null;
            right.Nodes[0].I = null;
            path.Subpaths[selected.SubpathIndex] = left;
            path.Subpaths.Insert(selected.SubpathIndex + 1, right);
            _selectedNodeIds.Clear();
            _selectedNodeIds.Add((selected.SubpathIndex, left.Nodes.Count - 1));
            _selectedNodeIds.Add((selected.SubpathIndex + 1, 0));
            CommitEditableCutPath(path, selected.SubpathIndex, left.Nodes.Count - 1);
        }
        else
        {
            // Closed subpath: the nodes are rotated so the selected node comes first, and the
            // subpath is then left open, dropping the segment from its predecessor. Example: 4
            // nodes at index 2 give order 2,3,0,1 with segment 1→2 gone.
            EditableSubpath rotated = new() { Closed = false };
            for (int i = 0; i < source.Nodes.Count; i++)
            {
                int index = (selected.NodeIndex + i) % source.Nodes.Count;
                rotated.Nodes.Add(CloneEditableCutNode(source.Nodes[index]));
            }
            rotated.Nodes[0].I = null;
            rotated.Nodes[^1].O = null;
            path.Subpaths[selected.SubpathIndex] = rotated;
            _selectedNodeIds.Clear();
            _selectedNodeIds.Add((selected.SubpathIndex, 0));
            _selectedNodeIds.Add((selected.SubpathIndex, rotated.Nodes.Count - 1));
            CommitEditableCutPath(path, selected.SubpathIndex, 0);
        }
    }

    /// <summary>
    /// Both pieces keep the two selected nodes and are closed across the chord between them. Their
    /// end handles are cleared so that closing segment is straight. Example: 6 nodes with 1 and 3
    /// selected give arc [1,2,3] and rest [3,4,5,0,1]. The arc takes the original slot and the rest
    /// goes right after it.
    /// </summary>
    private void SplitCutPathBetweenSelectedNodes_Click(object sender, RoutedEventArgs e)
    {
        EditableCutPath? path = CurrentEditableCutPath();
        if (!CanSplitSelectedCutPath(path) || path is null) return;
        var selected = SelectedPathNodeIds();
        int subpathIndex = selected[0].SubpathIndex;
        EditableSubpath source = path.Subpaths[subpathIndex];
        int start = Math.Min(selected[0].NodeIndex, selected[1].NodeIndex);
        int end = Math.Max(selected[0].NodeIndex, selected[1].NodeIndex);

        PushUndoSnapshot();
        EditableSubpath arc = new() { Closed = true };
        for (int i = start; i <= end; i++)
            arc.Nodes.Add(CloneEditableCutNode(source.Nodes[i]));

        EditableSubpath rest = new() { Closed = true };
        for (int i = end; i < source.Nodes.Count; i++)
            rest.Nodes.Add(CloneEditableCutNode(source.Nodes[i]));
        for (int i = 0; i <= start; i++)
            rest.Nodes.Add(CloneEditableCutNode(source.Nodes[i]));

        arc.Nodes[0].I = null;
        arc.Nodes[^1].O = null;
        rest.Nodes[0].I = null;
        rest.Nodes[^1].O = null;

        path.Subpaths[subpathIndex] = arc;
        path.Subpaths.Insert(subpathIndex + 1, rest);
        _selectedNodeIds.Clear();
        _selectedNodeIds.Add((subpathIndex, 0));
        CommitEditableCutPath(path, subpathIndex, 0);
    }

    private void JoinCutPathEndpoints_Click(object sender, RoutedEventArgs e)
    {
        EditableCutPath? path = CurrentEditableCutPath();
        if (!CanJoinSelectedCutPath(path) || path is null) return;
        var selected = SelectedPathNodeIds();

        PushUndoSnapshot();
        // Same subpath: if the end points coincide within 1e-6, the duplicate last node is dropped
        // and its incoming handle moves to the first node when that node has none. The subpath is
        // then closed.
        if (selected[0].SubpathIndex == selected[1].SubpathIndex)
        {
            EditableSubpath source = path.Subpaths[selected[0].SubpathIndex];
            if (Distance(source.Nodes[0].P, source.Nodes[^1].P) <= 1e-6)
            {
                source.Nodes[0].I ??= source.Nodes[^1].I;
                source.Nodes.RemoveAt(source.Nodes.Count - 1);
            }
            source.Closed = true;
            _selectedNodeIds.Clear();
            _selectedNodeIds.Add((selected[0].SubpathIndex, 0));
            CommitEditableCutPath(path, selected[0].SubpathIndex, 0);
            return;
        }

        (int Subpath, int NodeIndex) a = selected[0];
        (int Subpath, int NodeIndex) b = selected[1];
        EditableSubpath subA = path.Subpaths[a.Subpath];
        EditableSubpath subB = path.Subpaths[b.Subpath];
        // Orients the two pieces so the selected ends meet. Left is reversed when its selected
        // node is its first, and right is reversed when its selected node is its last.
        EditableSubpath left = a.NodeIndex == 0 ? ReverseEditableSubpath(subA) : CloneEditableSubpath(subA);
        EditableSubpath right = b.NodeIndex == subB.Nodes.Count - 1 ? ReverseEditableSubpath(subB) : CloneEditableSubpath(subB);
        left.Closed = false;
        right.Closed = false;

        EditableSubpath merged = new() { Closed = false };
        foreach (EditableCutNode node in left.Nodes)
            merged.Nodes.Add(CloneEditableCutNode(node));
        // If the meeting points coincide, right's first node is folded into left's last, and only
        // its outgoing handle is kept.
        if (Distance(merged.Nodes[^1].P, right.Nodes[0].P) <= 1e-6)
        {
            merged.Nodes[^1].O = right.Nodes[0].O;
            for (int i = 1; i < right.Nodes.Count; i++)
                merged.Nodes.Add(CloneEditableCutNode(right.Nodes[i]));
        }
        else
        {
            foreach (EditableCutNode node in right.Nodes)
                merged.Nodes.Add(CloneEditableCutNode(node));
        }

        int low = Math.Min(a.Subpath, b.Subpath);
        int high = Math.Max(a.Subpath, b.Subpath);
        // The higher index is removed first so the lower one still points at the right subpath.
        // The merged subpath then takes the lower slot.
        path.Subpaths.RemoveAt(high);
        path.Subpaths.RemoveAt(low);
        path.Subpaths.Insert(low, merged);
        _selectedNodeIds.Clear();
        _selectedNodeIds.Add((low, merged.Nodes.Count - 1));
        CommitEditableCutPath(path, low, merged.Nodes.Count - 1);
    }

    /// <summary>
    /// Uses the multi-selection when there is one, otherwise the single selected node. Subpaths and
    /// the nodes within each are handled in descending index order, so earlier removals do not
    /// shift indexes still to be processed.
    /// </summary>
    private void DeleteCutPathNode_Click(object sender, RoutedEventArgs e)
    {
        EditableCutPath? path = CurrentEditableCutPath();
        if (path is null) return;
        HashSet<(int Subpath, int NodeIndex)> ids = _selectedNodeIds.Count > 0
            ? _selectedNodeIds
            : State.SelectedCutPathNode is { } single
                ? [(single.SubpathIndex, single.NodeIndex)]
                : [];
        if (ids.Count == 0) return;

        bool changed = false;
        foreach (var group in ids.GroupBy(id => id.Subpath).OrderByDescending(group => group.Key))
        {
            if (group.Key < 0 || group.Key >= path.Subpaths.Count) continue;
            EditableSubpath subpath = path.Subpaths[group.Key];
            var indexes = group.Select(id => id.NodeIndex).Distinct().OrderByDescending(index => index).ToList();
            // If fewer than 3 nodes would remain, the whole subpath is removed, unless it is the
            // only one, in which case it is left as it is. Example: a 4-node subpath with 2 nodes
            // selected is removed entirely.
            if (subpath.Nodes.Count - indexes.Count < 3)
            {
                if (path.Subpaths.Count > 1)
                {
                    path.Subpaths.RemoveAt(group.Key);
                    changed = true;
                }
                continue;
            }
            foreach (int index in indexes)
            {
                if (index < 0 || index >= subpath.Nodes.Count) continue;
                subpath.Nodes.RemoveAt(index);
                changed = true;
            }
        }
        if (!changed) return;
        _selectedNodeIds.Clear();
        CommitEditableCutPath(path, 0, 0);
    }

    /// <summary>
    /// Parses the path into a native handle, offsets it by the margin for the given size, and reads
    /// the result back as JSON. A non-positive handle, blank output, or output that is neither
    /// drawable nor empty yields null. Exceptions are logged and also give null. The `finally`
    /// frees whichever handles were allocated.
    /// </summary>
    private static JsonElement? OffsetCutPathViaCore(JsonElement path, double marginMm, double widthMm, double heightMm)
    {
        long inHandle = 0, outHandle = 0;
        try
        {
            inHandle = NativeCore.Core.CutPathFromJson(path.GetRawText());
            if (inHandle <= 0) return null;
            outHandle = NativeCore.Core.CutPathOffset(inHandle, marginMm, widthMm, heightMm);
            if (outHandle <= 0) return null;
            var json = NativeCore.Core.MarshalAndFree(NativeCore.Core.CutPathToJson(outHandle));
            if (string.IsNullOrWhiteSpace(json)) return null;
            using var doc = JsonDocument.Parse(json);
            // `Clone` is needed because the document is disposed when the `using` ends, and
            // elements of a disposed `JsonDocument` cannot be read.
            var clone = doc.RootElement.Clone();
            if (HasDrawableCutPath(clone) || IsEmptyCutPath(clone))
                return clone;
            return null;
        }
        catch (Exception ex) { Diag($"[bake-margin] {ex}"); return null; }
        finally
        {
            if (inHandle > 0) NativeCore.Core.CutPathFree(inHandle);
            if (outHandle > 0) NativeCore.Core.CutPathFree(outHandle);
        }
    }
}
