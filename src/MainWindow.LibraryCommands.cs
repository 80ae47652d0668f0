/*
 * Handles the sticker library, sheet background and placement commands of the main window, plus
 * helpers that send JSON cut paths through the native core. The core helpers turn a path's JSON
 * into a native handle, transform it, serialize the result back to JSON and free every handle they
 * created. The command handlers change the shared State collections and selection, then call
 * SaveAutoLibrary, raise State notifications and, where placements may have changed, call
 * RenderPlacements, in that order. Commands that edit the sheet layout push an undo snapshot
 * before their first change so the change can be undone.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using BriroLia.NativeCore;
using BriroLia.Models;
using BriroLia.Views;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Path = System.IO.Path;

namespace BriroLia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Set to null by ResetLibraryState, at the same time as that method can delete the file
    /// returned by ActiveLibraryPathFile.
    /// </summary>
    private string? activeLibraryPath;

    /// <summary>
    /// True only for an object whose "subpaths" is an array with no items; a missing property, a
    /// non-array or a non-object element all give false.
    /// </summary>
    private static bool IsEmptyCutPath(JsonElement path)
    {
        return path.ValueKind == JsonValueKind.Object &&
               path.TryGetProperty("subpaths", out var subpaths) &&
               subpaths.ValueKind == JsonValueKind.Array &&
               subpaths.GetArrayLength() == 0;
    }

    /// <summary>
    /// Returns null on any failure: a handle of zero or less, blank JSON, an exception, or a result
    /// that HasDrawableCutPath rejects. Only the rounded output is checked this way.
    /// </summary>
    private static JsonElement? RoundCutPathViaCore(JsonElement path, double radiusMm, double widthMm, double heightMm)
    {
        // Both handles start at 0 so the finally block frees only the handles that were actually
        // created.
        long sourceHandle = 0;
        long roundedHandle = 0;
        try
        {
            sourceHandle = BriroLia.NativeCore.Core.CutPathFromJson(path.GetRawText());
            if (sourceHandle <= 0) return null;
            roundedHandle = BriroLia.NativeCore.Core.CutPathRoundCorners(sourceHandle, radiusMm, widthMm, heightMm);
            if (roundedHandle <= 0) return null;
            // The rounded handle goes back to JSON text here and is parsed below.
            var roundedJson = BriroLia.NativeCore.Core.MarshalAndFree(BriroLia.NativeCore.Core.CutPathToJson(roundedHandle));
            if (string.IsNullOrWhiteSpace(roundedJson)) return null;
            using var doc = JsonDocument.Parse(roundedJson);
            // Clone is needed because doc is disposed when the method returns, and a JsonElement
            // read from it afterwards would be invalid.
            var rounded = doc.RootElement.Clone();
            return HasDrawableCutPath(rounded) ? rounded : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Runs on every exit, including the early returns, so a source handle is freed even
            // when rounding fails.
            if (sourceHandle > 0) BriroLia.NativeCore.Core.CutPathFree(sourceHandle);
            if (roundedHandle > 0) BriroLia.NativeCore.Core.CutPathFree(roundedHandle);
        }
    }

    /// <summary>
    /// Accepts a path as soon as one subpath has at least two "p" anchors. Each node's "p", "i" and
    /// "o" points must be finite and within ±100 on both axes. Subpaths are checked in order, so
    /// points in subpaths after the first accepted one are never looked at.
    /// </summary>
    private static bool HasDrawableCutPath(JsonElement path)
    {
        if (path.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return false;
        }

        if (!path.TryGetProperty("subpaths", out var subpaths) || subpaths.ValueKind != JsonValueKind.Array)
        {
            return false;
        }

        foreach (var subpath in subpaths.EnumerateArray())
        {
            // A subpath with no "n" array is skipped, not treated as a failure.
            if (!subpath.TryGetProperty("n", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            var anchorCount = 0;
            foreach (var node in nodes.EnumerateArray())
            {
                foreach (var name in new[] { "p", "i", "o" })
                {
                    var point = PointElement(node, name);
                    // One bad coordinate rejects the whole path. For example, a node with "p" at
                    // (120, 5) returns false even if another subpath is fine.
                    if (point is not null &&
                        (!double.IsFinite(point.Value.X) ||
                         !double.IsFinite(point.Value.Y) ||
                         Math.Abs(point.Value.X) > 100.0 ||
                         Math.Abs(point.Value.Y) > 100.0))
                    {
                        return false;
                    }
                }

                if (PointElement(node, "p") is not null)
                {
                    // Only "p" points count as anchors; "i" and "o" are checked for range but add
                    // nothing to the count.
                    anchorCount++;
                }
            }

            // For example, a subpath with nodes at (0,0) and (10,0) gives anchorCount 2, so true
            // is returned without reading further subpaths.
            if (anchorCount >= 2)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same handle lifecycle as RoundCutPathViaCore, but the result is not checked with
    /// HasDrawableCutPath, and exceptions are logged through Diag before null is returned.
    /// </summary>
    private static JsonElement? SmoothCutPathViaCore(JsonElement path)
    {
        long sourceHandle = 0;
        long smoothedHandle = 0;
        try
        {
            sourceHandle = BriroLia.NativeCore.Core.CutPathFromJson(path.GetRawText());
            if (sourceHandle <= 0)
            {
                return null;
            }

            smoothedHandle = BriroLia.NativeCore.Core.CutPathSmoothClosed(sourceHandle);
            if (smoothedHandle <= 0)
            {
                return null;
            }

            var smoothedJson = BriroLia.NativeCore.Core.MarshalAndFree(BriroLia.NativeCore.Core.CutPathToJson(smoothedHandle));
            if (string.IsNullOrWhiteSpace(smoothedJson))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(smoothedJson);
            // The root is cloned so it stays usable after doc is disposed.
            return doc.RootElement.Clone();
        }
        catch (Exception ex)
        {
            Diag($"[smooth-cut-path] {ex}");
            return null;
        }
        finally
        {
            if (sourceHandle > 0) BriroLia.NativeCore.Core.CutPathFree(sourceHandle);
            if (smoothedHandle > 0) BriroLia.NativeCore.Core.CutPathFree(smoothedHandle);
        }
    }

    /// <summary>
    /// Each click scales by a fixed 5%; two clicks down give 0.95 × 0.95 = 0.9025 of the starting
    /// size.
    /// </summary>
    private void ScaleCutLayerDown_Click(object sender, RoutedEventArgs e)
    {
        ScaleActiveCutLayer(0.95);
    }

    private void ScaleCutLayerUp_Click(object sender, RoutedEventArgs e)
    {
        ScaleActiveCutLayer(1.05);
    }

    /// <summary>
    /// Does nothing when there is no editable cut path. The transform notification is raised before
    /// the commit.
    /// </summary>
    private void ScaleActiveCutLayer(double factor)
    {
        if (CurrentEditableCutPath() is not { } editable)
        {
            return;
        }

        ScaleCutPath(editable, factor);

        State.NotifyTransformChanged();
        // Keeps the selected node's subpath and node indices, falling back to 0 and 0 when no node
        // is selected.
        CommitEditableCutPath(editable, State.SelectedCutPathNode?.SubpathIndex ?? 0, State.SelectedCutPathNode?.NodeIndex ?? 0);
    }

    private async void RenameSticker_Click(object sender, RoutedEventArgs e)
    {
        if (State.SelectedSticker is null) return;
        // A null, empty or whitespace answer leaves the name unchanged; any other answer is
        // trimmed before it is stored.
        var name = await PromptTextValueAsync(L10n.Text("Library.renameSticker", "Rename {item}", ("item", State.VocabStickerLower)), State.SelectedSticker.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        State.SelectedSticker.Name = name.Trim();
        SaveAutoLibrary();
        State.NotifyLibraryChanged();
    }

    private async void RenameGroup_Click(object sender, RoutedEventArgs e)
    {
        if (State.SelectedLibraryGroup is null) return;
        var name = await PromptTextValueAsync(T("Library.renameGroup", "Rename group"), State.SelectedLibraryGroup.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        State.SelectedLibraryGroup.Name = name.Trim();
        SaveAutoLibrary();
        State.NotifyLibraryChanged();
    }

    /// <summary>
    /// Removes the sticker from every group first, so RemoveEmptyLibraryGroups can drop any group
    /// this empties. Then it removes the sticker from the library and removes every placement that
    /// uses its Id.
    /// </summary>
    private void RemoveSticker_Click(object sender, RoutedEventArgs e)
    {
        var sticker = State.SelectedSticker;
        if (sticker is null) return;
        foreach (var group in State.LibraryGroups)
        {
            group.Stickers.Remove(sticker);
        }

        RemoveEmptyLibraryGroups();

        State.Stickers.Remove(sticker);
        // ToList takes a snapshot, so removing items from Placements does not change the sequence
        // being looped over.
        foreach (var item in State.Placements.Where(p => p.StickerId == sticker.Id).ToList())
        {
            State.Placements.Remove(item);
        }

        State.SelectedSticker = null;
        // The selection falls back to the first remaining placement, or to null when none remain.
        State.SelectedPlacement = State.Placements.FirstOrDefault();
        SaveAutoLibrary();
        State.NotifyLibraryChanged();
        RenderPlacements();
    }

    private void RemoveGroup_Click(object sender, RoutedEventArgs e)
    {
        var group = State.SelectedLibraryGroup;
        if (group is null) return;

        // The ids are gathered before the group is removed, so placements of every sticker in the
        // group can still be matched below.
        var ids = group.Stickers.Select(s => s.Id).ToHashSet();
        State.LibraryGroups.Remove(group);

        // The loop runs over a copy of the group's list while removing its stickers from
        // State.Stickers.
        foreach (var sticker in group.Stickers.ToList())
        {
            State.Stickers.Remove(sticker);
        }

        foreach (var item in State.Placements.Where(p => ids.Contains(p.StickerId)).ToList())
        {
            State.Placements.Remove(item);
        }

        State.SelectedLibraryGroup = null;
        State.SelectedSticker = null;
        State.SelectedPlacement = State.Placements.FirstOrDefault();
        SaveAutoLibrary();
        State.NotifyLibraryChanged();
        RenderPlacements();
    }

    /// <summary>
    /// Does nothing if the sticker is already in the selected group. Otherwise it appends the
    /// sticker at the end, using the group's current count as the index.
    /// </summary>
    private void MoveStickerToSelectedGroup_Click(object sender, RoutedEventArgs e)
    {
        var sticker = State.SelectedSticker;
        var group = State.SelectedLibraryGroup;
        if (sticker is null || group is null || group.Stickers.Contains(sticker))
        {
            return;
        }

        MoveStickerToGroup(sticker, group, group.Stickers.Count);
    }

    /// <summary>
    /// A tap both toggles the group open or closed and makes it the selected group.
    /// </summary>
    private void GroupHeader_Tapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: StickerGroupItem group })
        {
            group.IsExpanded = !group.IsExpanded;
            State.SelectedLibraryGroup = group;
        }
    }

    /// <summary>
    /// A right tap only selects the group, so context menu commands act on the header that was
    /// clicked.
    /// </summary>
    private void GroupHeader_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: StickerGroupItem group })
        {
            State.SelectedLibraryGroup = group;
        }
    }

    private async void RenameGroupContext_Click(object sender, RoutedEventArgs e)
    {
        if (State.SelectedLibraryGroup is not { } group) return;
        var name = await PromptTextValueAsync(T("Library.renameGroup", "Rename group"), group.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        group.Name = name.Trim();
        SaveAutoLibrary();
        State.NotifyLibraryChanged();
    }

    private async void SaveGroupAsLibrary_Click(object sender, RoutedEventArgs e)
    {
        // The group alone, as a library file of its own; the active library stays as it is.
        if (State.SelectedLibraryGroup is not { } group || group.Stickers.Count == 0) return;
        var picker = new FileSavePicker();
        // A desktop WinUI picker must be given the owner window handle before it can be shown.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
        picker.FileTypeChoices.Add(T("Library.briroLiaLibrary", "BriroLia Library"), new List<string> { ".stixlib" });
        picker.SuggestedFileName = group.Name;
        if (await picker.PickSaveFileAsync() is not { } file) return;
        // The package holds a single group built from the selected group's name, role and sticker
        // DTOs.
        var package = new StickerLibraryDto
        {
            Groups =
            {
                new StickerLibraryGroupDto
                {
                    Name = group.Name,
                    Role = StickerGroupItem.RoleValue(group.Role),
                    Stickers = group.Stickers.Select(BuildStickerDto).ToList()
                }
            }
        };
        await AtomicFile.WriteAllTextAsync(file, JsonSerializer.Serialize(package, JsonOptions()));
    }

    /// <summary>
    /// Does the same as RemoveGroup_Click: removes the group, its stickers and their placements,
    /// then clears the selection.
    /// </summary>
    private void RemoveGroupContext_Click(object sender, RoutedEventArgs e)
    {
        var group = State.SelectedLibraryGroup;
        if (group is null) return;

        var ids = group.Stickers.Select(s => s.Id).ToHashSet();
        State.LibraryGroups.Remove(group);
        foreach (var sticker in group.Stickers.ToList())
        {
            State.Stickers.Remove(sticker);
        }

        foreach (var item in State.Placements.Where(p => ids.Contains(p.StickerId)).ToList())
        {
            State.Placements.Remove(item);
        }

        State.SelectedLibraryGroup = null;
        State.SelectedSticker = null;
        State.SelectedPlacement = State.Placements.FirstOrDefault();
        SaveAutoLibrary();
        State.NotifyLibraryChanged();
        RenderPlacements();
    }

    private void StickerThumb_Tapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is Border border && border.Tag is StickerItem sticker)
        {
            SelectLibrarySticker(sticker);
        }
    }

    /// <summary>
    /// Clears the placement selection first, so that only the library sticker is selected.
    /// </summary>
    private void SelectLibrarySticker(StickerItem? sticker)
    {
        State.SelectedPlacement = null;
        State.SelectedSticker = sticker;
    }

    /// <summary>
    /// A double tap places the sticker on the sheet, while a single tap or a right tap only selects
    /// it.
    /// </summary>
    private void StickerThumb_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is Border border && border.Tag is StickerItem sticker)
        {
            PlaceStickerOnSheet(sticker);
        }
    }

    private void StickerThumb_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (sender is Border border && border.Tag is StickerItem sticker)
        {
            SelectLibrarySticker(sticker);
        }
    }

    /// <summary>
    /// The hover flag is stored on the sticker item itself, not on the Border.
    /// </summary>
    private void StickerThumb_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Border border && border.Tag is StickerItem sticker)
        {
            sticker.IsHovered = true;
        }
    }

    private void StickerThumb_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Border border && border.Tag is StickerItem sticker)
        {
            sticker.IsHovered = false;
        }
    }

    private async void RenameStickerContext_Click(object sender, RoutedEventArgs e)
    {
        var sticker = State.SelectedSticker;
        if (sticker is null) return;

        var name = await PromptTextValueAsync(L10n.Text("Library.renameSticker", "Rename {item}", ("item", State.VocabStickerLower)), sticker.Name);
        if (string.IsNullOrWhiteSpace(name)) return;
        sticker.Name = name.Trim();
        SaveAutoLibrary();
        State.NotifyLibraryChanged();
    }

    private async void SaveStickerAsFenralinContext_Click(object sender, RoutedEventArgs e)
    {
        if (State.SelectedSticker is { } sticker)
        {
            await ExportStickerAsync(sticker);
        }
    }

    /// <summary>
    /// Stops without any change if nothing is selected, the image file is gone, or tracing is
    /// unavailable.
    /// </summary>
    private async void RetraceCutPathContext_Click(object sender, RoutedEventArgs e)
    {
        if (State.SelectedSticker is not { } sticker)
        {
            return;
        }

        if (!File.Exists(sticker.FilePath))
        {
            return;
        }

        if (!await EnsureTracingAvailableAsync())
        {
            return;
        }

        var tracedPath = await TraceImageCutPathAsync(sticker.FilePath);

        // The snapshot is pushed after tracing but before any change, so an undo brings back the
        // old cut layers.
        PushUndoSnapshot();
        // If tracing returns null, a rectangle path is used instead, and the last argument is
        // false to show the layer did not come from a trace.
        var traceLayer = RuntimeCutLayer("Cut", "imageTrace", tracedPath ?? CreateRectanglePath(), State.CutMarginMm, tracedPath is not null);
        NormalizeCutLayer(traceLayer);
        // All existing cut layers are replaced by this single layer.
        sticker.CutLayers.Clear();
        sticker.CutLayers.Add(traceLayer);
        // The sticker's SVG data is rebuilt from the new layers, and then placements of the
        // sticker are synced to it.
        sticker.SvgPathData = FirstVisibleCutPath(sticker);
        State.SelectedCutLayer = traceLayer;
        SaveAutoLibrary();
        SyncStickerPlacements(sticker);
        State.RefreshSelectedCutLayers();
        RefreshCutPathNodes();
        RenderPlacements();
    }

    private void StickerContextFlyout_Opening(object sender, object e)
    {
        if (sender is not MenuFlyout flyout)
        {
            return;
        }

        // The move-to-group item is hidden unless there are at least two groups.
        var hasMultipleGroups = State.LibraryGroups.Count > 1;
        foreach (var item in flyout.Items)
        {
            if (item is MenuFlyoutItem menuItem && menuItem.Tag as string == "moveToGroup")
            {
                menuItem.Visibility = hasMultipleGroups ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Does the same as RemoveSticker_Click for the sticker chosen from the context menu.
    /// </summary>
    private void RemoveStickerContext_Click(object sender, RoutedEventArgs e)
    {
        var sticker = State.SelectedSticker;
        if (sticker is null) return;
        foreach (var group in State.LibraryGroups)
        {
            group.Stickers.Remove(sticker);
        }

        RemoveEmptyLibraryGroups();

        State.Stickers.Remove(sticker);
        foreach (var item in State.Placements.Where(p => p.StickerId == sticker.Id).ToList())
        {
            State.Placements.Remove(item);
        }

        State.SelectedSticker = null;
        State.SelectedPlacement = State.Placements.FirstOrDefault();
        SaveAutoLibrary();
        State.NotifyLibraryChanged();
        RenderPlacements();
    }

    private void RevealLibraryLocation_Click(object sender, RoutedEventArgs e)
    {
        var path = State.LibraryLocationPath;
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // The stored path goes through AppPackage.VisiblePath before any file or folder check.
        path = AppPackage.VisiblePath(path);
        if (File.Exists(path))
        {
            // explorer.exe's /select opens the folder with the file highlighted. If the file is
            // missing, its folder is opened instead; if neither exists, nothing happens.
            Process.Start("explorer.exe", $"/select,\"{path}\"");
            return;
        }

        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
        {
            Process.Start("explorer.exe", $"\"{dir}\"");
        }
    }

    /// <summary>
    /// Clears every library collection, every selection and both undo stacks. The persisted files
    /// are deleted only when deletePersistedFiles is true. Both paths end with the same count and
    /// library notifications.
    /// </summary>
    private void ResetLibraryState(bool deletePersistedFiles)
    {
        State.Stickers.Clear();
        State.LibraryGroups.Clear();
        State.Placements.Clear();
        State.SelectedSticker = null;
        State.SelectedLibraryGroup = null;
        State.SelectedPlacement = null;
        State.SelectedCutLayer = null;
        State.SelectedCutPathNode = null;
        State.SelectedCutLayers.Clear();
        State.SelectedCutPathNodes.Clear();
        State.SelectedPlacementIds.Clear();
        // The undo history is cleared as well, since its snapshots would refer to the library that
        // was just emptied.
        undoStack.Clear();
        redoStack.Clear();
        activeLibraryPath = null;
        UpdateLibraryLocationDisplay();

        if (!deletePersistedFiles)
        {
            State.NotifyLibraryCountsChanged();
            State.NotifyLibraryChanged();
            return;
        }

        var path = AutoLibraryPath();
        if (File.Exists(path))
        {
            File.Delete(path);
        }

        var pathFile = ActiveLibraryPathFile();
        if (File.Exists(pathFile))
        {
            File.Delete(pathFile);
        }

        State.NotifyLibraryCountsChanged();
        State.NotifyLibraryChanged();
    }

    /// <summary>
    /// Does nothing while the layout is locked or when no placement is selected. Otherwise it
    /// pushes an undo snapshot and then removes the placement.
    /// </summary>
    private void RemoveSelected_Click(object sender, RoutedEventArgs e)
    {
        if (State.LayoutLocked)
        {
            return;
        }

        if (State.SelectedPlacement is null)
        {
            return;
        }

        PushUndoSnapshot();
        State.RemoveSelectedPlacement();
    }

    private async void RemoveBackground_Click(object sender, RoutedEventArgs e)
    {
        if (State.SelectedSticker is { } sticker)
        {
            await RemoveStickerBackgroundAsync(sticker);
        }
    }

    private void ClearBackground_Click(object sender, RoutedEventArgs e)
    {
        // Removes the sheet's own image and stops using the global default.
        State.SheetBackgroundImagePath = null;
        State.BackgroundUsesGlobalDefault = false;
        ApplySheetBackground();
    }

    private void BackgroundColor_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void UseDefaultBackground_Click(object sender, RoutedEventArgs e)
    {
        // The default is used only if a path is set and the file exists; otherwise the sheet keeps
        // its current background.
        if (string.IsNullOrWhiteSpace(State.DefaultBackgroundPath) || !File.Exists(State.DefaultBackgroundPath))
        {
            return;
        }

        State.SheetBackgroundImagePath = null;
        // The sheet color is set to white alongside the global default image.
        State.SheetBackgroundColor = "#FFFFFF";
        State.BackgroundUsesGlobalDefault = true;
        ApplySheetBackground();
    }

    private void DefaultBackground_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox { SelectedItem: BackgroundLibraryItem item })
        {
            return;
        }

        // The choice is saved right away, but the sheet is redrawn only if it is currently using
        // the global default.
        State.DefaultBackgroundPath = item.Path;
        SaveBackgroundLibrary();

        if (State.BackgroundUsesGlobalDefault)
        {
            ApplySheetBackground();
        }
    }

    /// <summary>
    /// Duplicates every selected placement by calling ClonePlacement with 16, then selects the
    /// copies and not the originals.
    /// </summary>
    private void DuplicateSelected_Click(object sender, RoutedEventArgs e)
    {
        if (State.LayoutLocked)
        {
            return;
        }

        var originals = SelectedPlacements().ToList();
        if (originals.Count == 0)
        {
            return;
        }

        PushUndoSnapshot();
        // The copies are added one by one in selection order, and the last copy becomes the
        // primary selection.
        State.SelectedPlacementIds.Clear();
        PlacementItem? last = null;
        foreach (var original in originals)
        {
            var duplicate = ClonePlacement(original, 16);
            State.Placements.Add(duplicate);
            State.SelectedPlacementIds.Add(duplicate.Id);
            last = duplicate;
        }

        State.SelectedPlacement = last;
        // The id set is built again after SelectedPlacement is assigned, from the last
        // originals.Count entries of Placements, which are the copies just added. For example, 3
        // originals mean the final 3 placements are selected.
        State.SelectedPlacementIds.Clear();
        foreach (var d in State.Placements.TakeLast(originals.Count))
        {
            State.SelectedPlacementIds.Add(d.Id);
        }

        RenderPlacements();
    }
}
